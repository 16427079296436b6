/*
 * Lets the user assign each detected implant marker to one of the scan definition's tooth numbers.
 * Launch colours the requested teeth as "to link", selects the first one and creates a clickable
 * ImplantPositionMarker for each implant reference found in the last scan part. Clicking a tooth
 * selects it, and clicking a marker links that marker to the selected tooth and moves the
 * selection on. Next is enabled once no tooth is left unlinked. Apply writes the links into the
 * mesh, appends a ForStoring scan part and finishes the step. The private Linker holds the
 * implant-to-tooth map that all of these handlers share.
 */
using DentalConfig;
using DentalCADScannerControls.Model;
using DentalCADScannerControls.Utils;
using solverenScanManager;
using solverenScanManager.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using WPFToothSelectionControlv2;
using DentalConfig;

namespace DentalCADScannerControls
{
    /// <summary>
    /// Interaction-Logik für ImplantPositionToToothLinkerControl.xaml
    /// </summary>
    public partial class ImplantPositionToToothLinkerControl : IScanStepControl
    {

        /// <summary>
        /// Keeps implant-to-tooth links keyed by implant, so an implant has at most one tooth. The
        /// class itself does not stop two implants from sharing a tooth; marker_LeftMouseDown
        /// prevents that by unlinking the tooth's previous implant before linking a new one.
        /// </summary>
        private class Linker
        {
            public Linker(List<int> teeth2Link)
            {
                _toothNumber2Link = teeth2Link;
            }

            /// <summary>
            /// Relinking an implant that is already in the map overwrites its tooth instead of
            /// adding a second entry.
            /// </summary>
            public void Link(int toothNumber, ImplantReference ir)
            {
                if (_implant2ToothList.Keys.Contains(ir))
                {
                    _implant2ToothList[ir] = toothNumber;
                    return;
                }
                _implant2ToothList.Add(ir, toothNumber);
            }

            /// <summary>
            /// Drops the implant's link, so its tooth falls back to unlinked.
            /// </summary>
            public void Unlink(ImplantReference ir)
            {
                _implant2ToothList.Remove(ir);
            }

            public bool IsToothLinked(int toothNumber)
            {
                return _implant2ToothList.ContainsValue(toothNumber);
            }

            /// <summary>
            /// Does a linear search over the values and returns the first implant linked to the
            /// tooth, or null when the tooth has none.
            /// </summary>
            public ImplantReference GetImplantReference(int toothNumber)
            {
                foreach (var item in _implant2ToothList)
                {
                    if (item.Value == toothNumber)
                    {
                        return item.Key;
                    }
                }
                return null;
            }


            /// <summary>
            /// Tooth number 0 serves as the "not found" value from TryGetValue, so a link to tooth
            /// 0 would also come back as null.
            /// </summary>
            public int? GetLinkedTooth(ImplantReference ir)
            {
                int ret = 0;
                _implant2ToothList.TryGetValue(ir, out ret);
                if (ret == 0)
                {
                    return null;
                }
                return ret;
            }

            /// <summary>
            /// Returns the first requested tooth in list order that no implant maps to.
            /// FirstOrDefault yields 0 when every tooth is linked, and that becomes null. Example:
            /// with teeth [11, 21] and only 11 linked, the result is 21.
            /// </summary>
            public int? GetFirstUnlinked()
            {
                int ret = _toothNumber2Link.Except(_implant2ToothList.Values).FirstOrDefault();
                if (ret == 0)
                    return null;
                return ret;
            }

            /// <summary>
            /// Returns a copy, so callers that enumerate it cannot change the linker's map.
            /// </summary>
            public IDictionary<ImplantReference, int> LinkedData => new Dictionary<ImplantReference, int>(_implant2ToothList);

            private bool IsAllLinked
            {
                get
                {
                    return _toothNumber2Link.Except(_implant2ToothList.Values).Count() == 0;
                }
            }

            private Dictionary<ImplantReference, int> _implant2ToothList =
                   new Dictionary<ImplantReference, int>();

            private List<int> _toothNumber2Link = new List<int>();
        }

        private bool isDisposed;
        private const string IR_CURRENT = "ImplantReference.Current";
        private const string IR_LINKED = "ImplantReference.Linked";
        private const string IR_TOLINK = "ImplantReference.ToLink";
        /// <summary>
        /// Maps each implant reference to its on-screen marker. marker_LeftMouseDown uses it to
        /// recolour the marker of an implant that loses its tooth.
        /// </summary>
        private Dictionary<ImplantReference, ImplantPositionMarker> _helperObjects =
            new Dictionary<ImplantReference, ImplantPositionMarker>();
        public ImplantPositionToToothLinkerControl()
        {
            InitializeComponent();
            VisualTreeConfigurator.Walk(this);

        }

        /// <summary>
        /// Disposes every marker and drops the selection and the linker. After this,
        /// marker_LeftMouseDown and Apply cannot run until Launch is called again.
        /// </summary>
        public override void Reject()
        {

            foreach (var item in _helperObjects.Values)
            {
                item.Dispose();
            }
            _currentlyClicked = null;
            _helperObjects.Clear();
            _linker = null;
            WizardControlsHost.UseAllSpace = false;
        }

        public override void Dispose()
        {
            if (!isDisposed)
            {
                isDisposed = true;
                GC.SuppressFinalize(this);
            }
        }

        public override void Launch()
        {

            _helperObjects.Clear();

            WizardControlsHost.IsBackButtonEnabled = true;
            WizardControlsHost.IsNextButtonEnabled = false;
            WizardControlsHost.UseAllSpace = true;



            // HideExceptLast is called on CapturedScanParts before the markers below are created
            // from the last part (CapturedScanParts.Tail).
            CapturedScanParts.HideExceptLast();
            tsc.ResetToDefault();
            tsc.RemoveLegend(ConfigBase.Translation[IR_CURRENT]);
            tsc.RemoveLegend(ConfigBase.Translation[IR_LINKED]);
            tsc.RemoveLegend(ConfigBase.Translation[IR_TOLINK]);
            // Removing the handler before adding it keeps exactly one subscription when Launch
            // runs more than once.
            tsc.ToothClicked -= new ToothClickedHandler(tsc_ToothClicked);
            tsc.ToothClicked += new ToothClickedHandler(tsc_ToothClicked);

            if (ScanDefinition2Scan.OnlyUpperTeeth)
            {
                tsc.DisplayMode = JawDisplayMode.UppperJaw;
            }
            else if (ScanDefinition2Scan.OnlyLowerTeeth)
            {
                tsc.DisplayMode = JawDisplayMode.LowerJaw;
            }
            else
            {
                tsc.DisplayMode = JawDisplayMode.BothJaws;
            }


            var dict = new Dictionary<string, Color>();
            dict.Add(ConfigBase.Translation[IR_CURRENT], ConfigBase.ColorParams.GetColorWPF(IR_CURRENT));
            dict.Add(ConfigBase.Translation[IR_LINKED], ConfigBase.ColorParams.GetColorWPF(IR_LINKED));
            dict.Add(ConfigBase.Translation[IR_TOLINK], ConfigBase.ColorParams.GetColorWPF(IR_TOLINK));
            tsc.ShowUnusedLegends = true;
            tsc.AddLegendBunch(dict);
            // Per-tooth legend updating is switched off while the loop colours the teeth, and one
            // explicit UpdateLegend call follows the loop.
            tsc.UpdateLegendOnColorChange = false;
            foreach (var item in ScanDefinition2Scan.ToothNumber)
            {
                tsc[item + ""].ColorKey = ConfigBase.Translation[IR_TOLINK];
            }
            tsc.UpdateLegendOnColorChange = true;
            tsc.UpdateLegend();

            // The linker is built before the first tooth is selected because tsc_ToothClicked asks
            // it whether a previously selected tooth is linked. GetFirstUnlinked().Value needs at
            // least one non-zero tooth number; otherwise it throws InvalidOperationException.
            _linker = new Linker(new List<int>(ScanDefinition2Scan.ToothNumber));
            tsc_ToothClicked(new ToothEventArgs(_linker.GetFirstUnlinked().Value));
            // The markers start in the "to link" colour. Their LeftMouseDown events drive all
            // linking from here on.
            var irList = ImplantServices.TryGetCylinderDataFromScanDef(ScanDefinition2Scan, Scanner, CapturedScanParts.Tail);
            foreach (var item in irList)
            {
                ImplantPositionMarker marker = new ImplantPositionMarker(Scene, item, ConfigBase.ColorParams.GetColor(IR_TOLINK));
                _helperObjects.Add(item, marker);
                marker.LeftMouseDown += new LeftMouseDownHandler(marker_LeftMouseDown);
            }
        }


        /// <summary>
        /// Clicks on teeth outside the scan definition are ignored. Otherwise the previous
        /// selection is recoloured as linked or to-link, and the clicked tooth becomes current and
        /// gets the advice text.
        /// </summary>
        void tsc_ToothClicked(ToothEventArgs e)
        {
            int toothVal = e.ToothNumber;
            if (!ScanDefinition2Scan.ToothNumber.Contains(toothVal))
            {
                return;
            }
                

            if (_currentlyClicked != null)
            {
                tsc[_currentlyClicked + ""].ColorKey =
                    ConfigBase.Translation[
                    _linker.IsToothLinked(_currentlyClicked.Value) ? 
                    IR_LINKED : IR_TOLINK];
            }
            _currentlyClicked = toothVal;
            tsc[toothVal + ""].ColorKey = ConfigBase.Translation[IR_CURRENT];
            tbStepAdvice.Text = ConfigBase.Translation.StringFormat("ImplantReferenceToothLinkingAdvice", toothVal);

        }


        /// <summary>
        /// Writes into the last mesh that carries scan-abutment data, or into the first mesh of the
        /// last part when none does. The old cylinder data is cleared first so that only the
        /// current links remain.
        /// </summary>
        public override void Apply()
        {
            var lastData = CapturedScanParts.Tail.GetLastContaingScanAbutments();
            if (lastData == null)
            {
                lastData = CapturedScanParts.Tail.MeshData[0];
            }
            ImplantServices.ClearCylinderData(lastData);
            foreach (var item in _linker.LinkedData)
            {
                ImplantServices.WriteScanAbutmentDataToViewerObject(lastData, item.Value, item.Key);
            }


            // The new ForStoring part shares the last part's MeshData, so it carries the data just
            // written. MeshStoreControl picks up the first such part.
            CapturedScanParts.Add(
                new ScanPart(CapturedScanParts.Tail.MeshData, ScanPartType.ForStoring));

            WizardControlsHost.UseAllSpace = false;
            // Reject runs only after the links have been read, because it sets _linker to null.
            Reject();
            OnScanStepFinished();
        }



        private int? _currentlyClicked = null;

        private Linker _linker = null;

        /// <summary>
        /// Example with teeth [11, 21]. With 11 selected, clicking marker A links A to 11, labels A
        /// "11" and moves the selection to 21. Clicking A again with 21 selected recolours tooth 11
        /// as to-link, relinks A to 21 and moves the selection back to 11. It needs a selected
        /// tooth, which Launch always sets.
        /// </summary>
        void marker_LeftMouseDown(ImplantPositionMarker marker)
        {
            if (marker == null)
            {
                return;
            }
            // If the selected tooth already has an implant, that implant's marker is reset. The
            // implant is unlinked only when it is not the marker being clicked, and Link below
            // overwrites the clicked marker's own entry anyway.
            ImplantReference ir = _linker.GetImplantReference(_currentlyClicked.Value);
            if (ir != null)
            {
                _helperObjects[ir].Color = ConfigBase.ColorParams.GetColor(IR_TOLINK);
                _helperObjects[ir].Text = "";
                if (ir != marker.ImplantReference)
                {
                    _linker.Unlink(ir);
                }
            }
           
            ImplantReference irNew = marker.ImplantReference;
            // Because each implant keeps one tooth, moving it to the selected tooth turns its old
            // tooth back to to-link.
            int? linkedTooth = _linker.GetLinkedTooth(irNew);
            if (linkedTooth != null)
            {
                tsc[linkedTooth.Value + ""].ColorKey = ConfigBase.Translation[IR_TOLINK];
            }
            _linker.Link(_currentlyClicked.Value, irNew);
            marker.Color = ConfigBase.ColorParams.GetColor(IR_LINKED);
            marker.Text = _currentlyClicked + "";
            tsc[_currentlyClicked + ""].ColorKey = ConfigBase.Translation[IR_LINKED];
            // When no tooth is left unlinked, Next is enabled. Otherwise Next stays disabled and
            // the next unlinked tooth is selected automatically.
            int? next = _linker.GetFirstUnlinked();
            if (next == null)
            {
                tbStepAdvice.Text = ConfigBase.Translation["ImplantReferenceToothLinkingDoneAdvice"];
                WizardControlsHost.IsNextButtonEnabled = true;
            }
            else
            {
                WizardControlsHost.IsNextButtonEnabled = false;
                tsc_ToothClicked(new ToothEventArgs(next.Value));
            }
                
        }
    }
}
