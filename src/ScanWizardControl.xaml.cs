/*
 * Drives the scanning of a loaded treatment, one scan definition after another. StartWizard builds
 * the definitions from the treatment and the selector's options and, when the scanner needs it,
 * runs the calibration wizard first. Next then starts the selected definition: StartDefinition
 * gets its step list from ScanStepOrder, RunStep creates each step control and adds the parts it
 * works on, and LaunchStep wires the step's events back here. A finished step leads to the next
 * one, a failure or Back ends the definition, and after the last definition WizardHasFinished is
 * raised. Whether a calibration or a step is running decides what Next and Back do.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DentalBaseDotNet;
using DentalCADScannerControls.Model;
using DentalConfig;
using DentalConfig.ScanManager;
using DentalConfig.Utils;
using DentalData;
using DentalScanner;
using MultiDiePlugin.Common;
using solverenScanManager;
using solverenScanManager.Model;

namespace DentalCADScannerControls
{
    /// <summary>
    /// The scan wizard: the list of scan definitions of the loaded treatment, and for the selected
    /// definition the steps that scan, edit, mesh and store it, one after the other in the control
    /// host. Runs the calibration wizard first when the scanner needs it.
    /// </summary>
    public partial class ScanWizardControl : UserControl, IScanWizard, IWizardControlsHost
    {
        /// <summary>
        /// Created once with this control as its host; Scene and SetScanner keep its scene and
        /// scanner the same as the wizard's.
        /// </summary>
        private readonly CalibrationWizardManager _calibrationManager;
        /// <summary>
        /// The parts captured per definition; starting a definition again hides its old parts and
        /// gives it a fresh collection, and StopWizard empties the map.
        /// </summary>
        private readonly Dictionary<ExtendedScanDefinition, ScanPartCollection> _capturedParts = new Dictionary<ExtendedScanDefinition, ScanPartCollection>();
        private DentalScannerBase _scanner;
        private Scene _scene;
        private Treatment _treatment;
        private DateTime? _lastModificationDate;
        /// <summary>
        /// While true, Next and Back go to the calibration wizard and a selection change doesn't
        /// touch Next; while false the calibration callbacks are ignored.
        /// </summary>
        private bool _calibrationRunning;
        private ExtendedScanDefinition _currentDefinition;
        /// <summary>
        /// The steps of the current definition and, in _stepIndex, the position of the running one.
        /// </summary>
        private List<ScanWizardStep> _steps;
        private int _stepIndex;
        /// <summary>
        /// Null between definitions; whether it is set decides what Next, Back and a selection
        /// change do.
        /// </summary>
        private IScanStepControl _currentStep;
        /// <summary>
        /// The tail part when an editing step was started; after that step finishes, its absence
        /// from the collection means the step removed it.
        /// </summary>
        private ScanPart _editedPart;
        /// <summary>
        /// Taken from each ScanTakingControl when it is detached and set when the
        /// single-scan-from-viewer step starts; handed to the next ScanTakingControl.
        /// </summary>
        private bool _userMightHaveTiltedAxes;
        private bool _useAllSpace;
        /// <summary>
        /// With _useAllSpace it decides the layout in UpdateDefinitionArea.
        /// </summary>
        private bool _presenterShown;

        public ScanWizardControl()
        {
            InitializeComponent();
            buttonBack.Content = ConfigBase.Translation["ScanManager.Back"];
            buttonNext.Content = ConfigBase.Translation["ScanManager.Next"];
            buttonNext.IsEnabled = false;

            _calibrationManager = new CalibrationWizardManager(this, null, null);
            _calibrationManager.WizardHasFinished += CalibrationManager_WizardHasFinished;
            _calibrationManager.WizardHasFailed += CalibrationManager_WizardHasFailed;

            scanDefinitionSelector.ScanDefinitionSelectionChanged += Selector_ScanDefinitionSelectionChanged;
            // Each option change rebuilds the definitions with the new value and the selector's
            // other current values. For the multi-die option the result is the handler's answer,
            // so a value that yields no definitions is refused; the waxup and transfer-plate
            // handlers return nothing, so their result is dropped.
            scanDefinitionSelector.ScanPrepOnMultiDieOptionChanged += (sender, newValue) => UpdateScanDefinitions(newValue, sender.ScanWaxupFromBothWay, sender.ScanLowerJawOnTransferPlate, sender.ArticulationOption);
            scanDefinitionSelector.ScanWaxupBothWayOptionChanged += (sender, newValue) => UpdateScanDefinitions(sender.ScanPrepOnMultiDie, newValue, sender.ScanLowerJawOnTransferPlate, sender.ArticulationOption);
            scanDefinitionSelector.UseTransferPlateForArtiOptionChanged += (sender, newValue) => UpdateScanDefinitions(sender.ScanPrepOnMultiDie, sender.ScanWaxupFromBothWay, newValue, sender.ArticulationOption);
            scanDefinitionSelector.ArticulationOptionChanged += Selector_ArticulationOptionChanged;

            VisualTreeConfigurator.Walk(this);
        }

        #region IScanWizard
        public event Action<Treatment, ScanWizardResult, int> WizardHasFinished;
        public event Action<ViewerObject, string> ScanStepWritesViewerObject;
        public event Action<bool> SleepModeRequested;

        public MultiDieHost MultiDie { get; } = new MultiDieHost();

        private IScanDefinitionSelector Selector
        {
            get { return scanDefinitionSelector; }
        }

        public Scene Scene
        {
            get { return _scene; }
            set
            {
                _scene = value;
                _calibrationManager.Scene = value;
            }
        }

        public void SetScanner(DentalScannerBase scanner)
        {
            _scanner = scanner;
            Selector.Scanner = scanner;
            _calibrationManager.Scanner = scanner;
        }

        /// <summary>
        /// No scanning is left when no treatment is loaded or every definition is scanned.
        /// </summary>
        public bool IsWizardFinished
        {
            // Example: with a treatment loaded and no definition left to select, HasNext is false
            // and the wizard counts as finished.
            get { return _treatment == null || !Selector.HasNext; }
        }

        public bool StartWizard(Treatment treatment, DateTime? lastModificationDate, out string errorMessage)
        {
            errorMessage = null;
            // Without a scanner nothing is set up and the caller gets the initialization error
            // text.
            if (_scanner == null)
            {
                errorMessage = ConfigBase.Translation["ScannerInializationFailed"];
                return false;
            }
            ApplicationSettingsProviderCAD settings = ConfigBase.ApplicationSettings;
            Selector.Scanner = _scanner;
            Selector.ScanManagerUseTransferPlateForArtiOptionAvail = settings.ScanManagerUseTransferPlateForArtiOptionAvail;
            Selector.ScanManagerScanPrepOnMultiDieOptionAvail = settings.ScanManagerScanPrepOnMultiDieOptionAvail;
            Selector.ScanManagerScanWaxupBothWayOptionAvail = settings.ScanManagerScanWaxupBothWayOptionAvail;
            Selector.Treatment = treatment;
            Selector.AntagonistType = treatment.AntagonistType;
            // Set after the scanner: building the articulation options asks the scanner.
            Selector.ScanManagerArticulatorOptionsAvail = settings.ScanManagerArticulatorOptionsAvail;

            // Built with the options the selector holds after the settings and the treatment above
            // were given to it.
            List<ExtendedScanDefinition> definitions = ScanDefinitionGeneratorFactory.CreateScanDefinitions(treatment, lastModificationDate,
                Selector.ScanPrepOnMultiDie, Selector.ScanWaxupFromBothWay, Selector.ScanLowerJawOnTransferPlate, Selector.ArticulationOption);
            // With no definitions, _treatment and the selector's list keep their earlier values
            // and the caller gets an error text.
            if (definitions.Count == 0)
            {
                errorMessage = ConfigBase.Translation["ScanManager.NoScanDefinitions"];
                return false;
            }

            _treatment = treatment;
            _lastModificationDate = lastModificationDate;
            Selector.ScanDefinitionList = definitions;
            Selector.SelectNext();
            ShowDefinitionList();
            ScannerUserSettings.ShowBrightnessControl(_scanner, ScannerUserSettings.CADWindow);

            // The list and Next stay disabled until the calibration wizard reports back through
            // the calibration handlers below.
            if (_scanner.NeedsCalibration)
            {
                _calibrationRunning = true;
                IsNextButtonEnabled = false;
                scanDefinitionSelector.IsEnabled = false;
                _calibrationManager.RunWizard();
            }
            return true;
        }

        /// <summary>
        /// Rejects a running step or calibration where it allows going back, stops a running scan,
        /// disposes the step, hides the captured parts and unloads the treatment.
        /// </summary>
        public void StopWizard()
        {
            // A running calibration is stepped back while its Back button is enabled, then
            // disposed.
            if (_calibrationRunning)
            {
                _calibrationRunning = false;
                if (IsBackButtonEnabled)
                    _calibrationManager.LaunchPreviousStep();
                _calibrationManager.Dispose();
            }
            if (_currentStep != null)
            {
                // Detached first, so nothing the step raises while being rejected or disposed
                // reaches this wizard.
                IScanStepControl step = DetachCurrentStep();
                if (IsBackButtonEnabled)
                    step.Reject();
                // A scan still running is stopped before the step is disposed.
                if (_scanner != null && !_scanner.IsStopped)
                    _scanner.StopScan();
                step.Dispose();
            }
            // Called with false: the parts of an unfinished definition are hidden and the list
            // comes back.
            EndDefinition(false);
            // Then the parts of every definition are hidden, finished ones included, before the
            // map is emptied.
            foreach (ScanPartCollection parts in _capturedParts.Values)
                parts.HideAll();
            _capturedParts.Clear();
            Selector.ScanDefinitionList = null;
            Selector.Treatment = null;
            _treatment = null;
            ScannerUserSettings.Cleanup();
        }

        public void Dispose()
        {
            StopWizard();
            _calibrationManager.Dispose();
        }

        /// <summary>
        /// Connects the scanner and moves it home while the connecting view is shown; the host's
        /// content is put back afterwards, also when connecting throws.
        /// </summary>
        public void ConnectToScannerAndMoveHome()
        {
            // The host's current children are copied so they can be put back after the connecting
            // view.
            List<UIElement> held = controlHost.Children.Cast<UIElement>().ToList();
            controlHost.Children.Clear();
            controlHost.Children.Add(new ConnectingToScannerControl());
            VisualTreeConfigurator.DoWPFRedrawEvents();
            try
            {
                using (new HourGlassHolder())
                {
                    _scanner.ConnectScanner();
                    _scanner.MoveHome();
                }
            }
            finally
            {
                controlHost.Children.Clear();
                foreach (UIElement element in held)
                    controlHost.Children.Add(element);
            }
        }
        #endregion

        #region IWizardControlsHost
        public Panel ControlHost
        {
            get { return controlHost; }
        }

        public bool IsBackButtonEnabled
        {
            get { return buttonBack.IsEnabled; }
            set { buttonBack.IsEnabled = value; }
        }

        public bool IsNextButtonEnabled
        {
            get { return buttonNext.IsEnabled; }
            set { buttonNext.IsEnabled = value; }
        }

        public Treatment Treatment
        {
            get { return _treatment; }
        }

        public bool UseAllSpace
        {
            get { return _useAllSpace; }
            set
            {
                _useAllSpace = value;
                UpdateDefinitionArea();
            }
        }

        public void EnforceShowImageInDefPresenter(string imageKey)
        {
            defPresenterImage.Source = ConfigBase.Icon[imageKey];
            defPresenterText.Text = "";
            _presenterShown = true;
            UpdateDefinitionArea();
        }

        public void EnforceShowImageWithJawsInDefPresenter(bool upperJaw, List<Tooth> teethInJaw, string imageKey)
        {
            // Example: the upper jaw with teeth 11 and 12 gives the translated upper-jaw text
            // followed by ": 11, 12".
            EnforceShowImageInDefPresenter(imageKey);
            defPresenterText.Text = ConfigBase.Translation[upperJaw ? "ScanManager.UpperJaw" : "ScanManager.LowerJaw"] + ": "
                + string.Join(", ", teethInJaw.Select(t => t.Number));
        }

        public void RestoreViewAfterEnforceImageInDefPresenter()
        {
            _presenterShown = false;
            UpdateDefinitionArea();
        }

        /// <summary>
        /// Example: UseAllSpace true collapses both the list and the presenter and stretches the
        /// host over rows 0 and 1; with UseAllSpace false and an enforced image, the presenter
        /// replaces the list and the host stays in row 1; with neither, the list shows.
        /// </summary>
        private void UpdateDefinitionArea()
        {
            scanDefinitionSelector.Visibility = _useAllSpace || _presenterShown ? Visibility.Collapsed : Visibility.Visible;
            defPresenter.Visibility = !_useAllSpace && _presenterShown ? Visibility.Visible : Visibility.Collapsed;
            Grid.SetRow(controlHost, _useAllSpace ? 0 : 1);
            Grid.SetRowSpan(controlHost, _useAllSpace ? 2 : 1);
        }
        #endregion

        #region The selector
        private void Selector_ScanDefinitionSelectionChanged(IScanDefinitionSelector sender, ExtendedScanDefinition selected)
        {
            // Next follows the selection only while no step or calibration runs; otherwise those
            // control it.
            if (_currentStep == null && !_calibrationRunning)
                IsNextButtonEnabled = selected != null;
        }

        private bool Selector_ArticulationOptionChanged(IScanDefinitionSelector sender, ArticulationOption newOption, ArticulationOption previousOption)
        {
            // The scanner gets the new option only when the rebuilt list isn't empty; false
            // refuses the option.
            if (!UpdateScanDefinitions(sender.ScanPrepOnMultiDie, sender.ScanWaxupFromBothWay, sender.ScanLowerJawOnTransferPlate, newOption))
                return false;
            if (_scanner != null)
                _scanner.CurrentArticulationOption = newOption;
            return true;
        }

        /// <summary>
        /// Builds the definitions again with the options and hands them to the selector. Returns
        /// false, and keeps the list, when the options yield no definitions.
        /// </summary>
        private bool UpdateScanDefinitions(bool scanPrepOnMultiDie, bool scanWaxupBothWay, bool scanLowerJawOnTransferPlate, ArticulationOption articulationOption)
        {
            // With no treatment loaded any option is accepted and nothing is rebuilt.
            if (_treatment == null)
                return true;
            List<ExtendedScanDefinition> definitions = ScanDefinitionGeneratorFactory.CreateScanDefinitions(_treatment, _lastModificationDate,
                scanPrepOnMultiDie, scanWaxupBothWay, scanLowerJawOnTransferPlate, articulationOption);
            if (definitions.Count == 0)
                return false;
            scanDefinitionSelector.UpdateScanDefinitionList(definitions, Selector.Current);
            return true;
        }
        #endregion

        #region Next and Back
        /// <summary>
        /// Next has three roles: the next calibration step, applying the running step, or starting
        /// the selected definition.
        /// </summary>
        private void buttonNext_Click(object sender, RoutedEventArgs e)
        {
            if (_calibrationRunning)
                _calibrationManager.LaunchNextStep();
            else if (_currentStep != null)
            {
                try
                {
                    // A throwing Apply is handled like a failure of the step, which ends the
                    // definition.
                    _currentStep.Apply();
                }
                catch (Exception ex)
                {
                    Step_ScanStepFailed(ex);
                }
            }
            else
                StartDefinition(Selector.Current);
        }

        /// <summary>
        /// Back rejects and ends a running step without scanning the definition to the end; with
        /// nothing running it asks for standby with a confirmation.
        /// </summary>
        private void buttonBack_Click(object sender, RoutedEventArgs e)
        {
            if (_calibrationRunning)
                _calibrationManager.LaunchPreviousStep();
            else if (_currentStep != null)
            {
                IScanStepControl step = DetachCurrentStep();
                step.Reject();
                step.Dispose();
                EndDefinition(false);
            }
            else if (SleepModeRequested != null)
                SleepModeRequested(true);
        }
        #endregion

        #region The steps of one definition
        private void StartDefinition(ExtendedScanDefinition definition)
        {
            // Nothing happens without a selection or a scanner.
            if (definition == null || _scanner == null)
                return;
            _scanner.DiscardScan();
            ScanPartCollection old;
            // A definition scanned before has its old parts hidden and gets an empty collection;
            // the steps then work only on the new one.
            if (_capturedParts.TryGetValue(definition, out old))
                old.HideAll();
            _capturedParts[definition] = new ScanPartCollection();
            _currentDefinition = definition;
            // Contact point scanning needs the setting, scanner support and a contact point
            // strategy, all three.
            bool contactPoint = ConfigBase.ApplicationSettings.ScanManagerContactPointScanningStepEnabled && _scanner.IsContactPointScanningSupported
                && definition.Strategy == ScanType.ContactPoint;
            bool implantLinking = definition.ScanDataType == ScanDataType.Implant && _scanner.IsImplantReferenceScanner;
            // Example: a scanner without a required region of interest and not a desktop one, and
            // a definition not stored as a point cloud with neither contact point nor implant
            // linking, give ScanTaking, Cutting, Meshing, HoleClosing and Storing; index 0 starts
            // scanning.
            _steps = ScanStepOrder.StepsOf(_scanner.IsRegionOfInterestSupportedAndRequired, contactPoint, _scanner.IsDesktopScanner, definition.StoreAsPointCloud, implantLinking);
            _stepIndex = 0;
            RunStep(_steps[0]);
        }

        /// <summary>
        /// Adds the part the step works on where the wizard provides it, then launches the step.
        /// </summary>
        private void RunStep(ScanWizardStep kind)
        {
            // Present because StartDefinition put it in the map before the first step.
            ScanPartCollection parts = _capturedParts[_currentDefinition];
            IScanStepControl step;
            switch (kind)
            {
                case ScanWizardStep.RegionOfInterest:
                    step = new RegionOfInterestSelectionControl();
                    break;
                case ScanWizardStep.ScanTaking:
                    step = new ScanTakingControl { UserMightHaveTiltedAxes = _userMightHaveTiltedAxes };
                    break;
                case ScanWizardStep.ContactPointScanning:
                    step = new ContactPointScanningControl();
                    break;
                case ScanWizardStep.SingleScanFromViewer:
                    // Starts a new part from the meshes of the newest part; RegionOfInterest,
                    // ScanTaking, ContactPointScanning and ImplantLinking add no part here.
                    AddPartOfNewestMeshes(parts, ScanPartType.SingleScanFromFiew);
                    _userMightHaveTiltedAxes = true;
                    step = new SingleScanFromViewerTakerControl();
                    break;
                case ScanWizardStep.Meshing:
                    AddPartOfNewestMeshes(parts, ScanPartType.ForMesing);
                    step = new MeshTriangulationControl();
                    break;
                case ScanWizardStep.HoleClosing:
                    AddPartOfNewestMeshes(parts, ScanPartType.ForHoleClosing);
                    step = new ScanDataEditProcessorControl();
                    break;
                case ScanWizardStep.ImplantLinking:
                    step = new ImplantPositionToToothLinkerControl();
                    break;
                case ScanWizardStep.Storing:
                    // When the tail is already a ForStoring part, no second one is added.
                    if (!parts.IsTailOfType(ScanPartType.ForStoring))
                        AddPartOfNewestMeshes(parts, ScanPartType.ForStoring);
                    step = new MeshStoreControl();
                    break;
                // Covers RegionOfInterestEditing and Cutting; the tail is recorded so
                // Step_ScanStepFinished can tell whether the step removed it.
                default:
                    _editedPart = parts.Tail;
                    step = new ScanDataEditProcessorControl();
                    break;
            }
            LaunchStep(step, parts);
        }

        private static void AddPartOfNewestMeshes(ScanPartCollection parts, ScanPartType type)
        {
            // The new part gets its own list holding the same mesh objects as the tail, or an
            // empty list when there is no part yet; hiding one of the parts therefore hides those
            // meshes in the other too.
            List<ViewerObject> newest = parts.Tail == null ? new List<ViewerObject>() : new List<ViewerObject>(parts.Tail.MeshData);
            parts.Add(new ScanPart(newest, type));
        }

        private void LaunchStep(IScanStepControl step, ScanPartCollection parts)
        {
            step.Scene = Scene;
            step.ScanDefinition2Scan = _currentDefinition;
            step.WizardControlsHost = this;
            step.CapturedScanParts = parts;
            step.Scanner = _scanner;
            step.ScanStepFinished += Step_ScanStepFinished;
            step.ScanStepFailed += Step_ScanStepFailed;
            step.ScanStepWritesViewerObject += Step_ScanStepWritesViewerObject;
            // Set before Launch, so a step that finishes or fails during Launch is detached like
            // any other.
            _currentStep = step;
            controlHost.Children.Clear();
            controlHost.Children.Add(step);
            // The list and the user settings stay locked while a step runs; EndDefinition unlocks
            // them.
            scanDefinitionSelector.IsEnabled = false;
            ScannerUserSettings.IsUserInputEnabled = false;
            try
            {
                step.Launch();
            }
            catch (Exception ex)
            {
                // A step that already finished or failed during Launch is no longer current, so
                // its exception is dropped here.
                if (_currentStep == step)
                    Step_ScanStepFailed(ex);
            }
        }

        /// <summary>
        /// Needs a current step. Unhooking its events means later events from it reach nothing
        /// here.
        /// </summary>
        private IScanStepControl DetachCurrentStep()
        {
            IScanStepControl step = _currentStep;
            step.ScanStepFinished -= Step_ScanStepFinished;
            step.ScanStepFailed -= Step_ScanStepFailed;
            step.ScanStepWritesViewerObject -= Step_ScanStepWritesViewerObject;
            _currentStep = null;
            ScanTakingControl scanTaking = step as ScanTakingControl;
            // Keeps the tilt flag from scan taking for the next ScanTakingControl.
            if (scanTaking != null)
                _userMightHaveTiltedAxes = scanTaking.UserMightHaveTiltedAxes;
            return step;
        }

        /// <summary>
        /// The next step follows; an editing step that removed the part it edited (continue
        /// scanning) is followed by scanning again.
        /// </summary>
        private void Step_ScanStepFinished()
        {
            DetachCurrentStep();
            // Example: with steps ScanTaking, Cutting, Meshing, HoleClosing, Storing, Cutting at
            // index 1 finishing after removing its edited part gives index 0, scanning again;
            // otherwise index 2, Meshing.
            bool editedPartRemoved = _editedPart != null && !_capturedParts[_currentDefinition].Contains(_editedPart);
            _editedPart = null;
            _stepIndex = ScanStepOrder.NextStepIndex(_steps, _stepIndex, editedPartRemoved);
            if (_stepIndex < _steps.Count)
            {
                RunStep(_steps[_stepIndex]);
                return;
            }

            // The definition is scanned: the next one is selected, or the wizard has finished.
            EndDefinition(true);
            // The definition list is handed over again with no selection, then the next definition
            // is selected or the wizard finishes successfully.
            scanDefinitionSelector.UpdateScanDefinitionList(Selector.ScanDefinitionList, null);
            if (Selector.HasNext)
                Selector.SelectNext();
            else
                FinishWizard(ScanWizardResult.Success);
        }

        /// <summary>
        /// A user cancel or a null exception ends the definition quietly: the step has told the
        /// user already. Any other failure is shown first.
        /// </summary>
        private void Step_ScanStepFailed(Exception ex)
        {
            // Ignored without a current step, so each step's failure is handled at most once.
            if (_currentStep == null)
                return;
            IScanStepControl step = DetachCurrentStep();
            if (ex != null && !(ex is ScannerUserCancelException))
                MultiMessageBox.Show(ex.GetExceptionMessageIncludingInnerExceptions(), "Ok");
            step.Dispose();
            EndDefinition(false);
        }

        private void Step_ScanStepWritesViewerObject(ViewerObject vo, string fileName, IScanStepControl sender)
        {
            if (ScanStepWritesViewerObject != null)
                ScanStepWritesViewerObject(vo, fileName);
        }

        /// <summary>
        /// Brings the definition list back. The parts of a definition that was not scanned to the
        /// end are hidden; the finished steps keep their data, which the stored parts show.
        /// </summary>
        private void EndDefinition(bool scanned)
        {
            // Finished definitions keep their parts visible; the null check lets StopWizard call
            // this with no definition running.
            if (!scanned && _currentDefinition != null)
                _capturedParts[_currentDefinition].HideAll();
            _currentDefinition = null;
            _editedPart = null;
            controlHost.Children.Clear();
            ScannerUserSettings.IsUserInputEnabled = true;
            ShowDefinitionList();
        }

        private void ShowDefinitionList()
        {
            scanDefinitionSelector.IsEnabled = true;
            UseAllSpace = false;
            RestoreViewAfterEnforceImageInDefPresenter();
            IsBackButtonEnabled = true;
            // Back stays enabled so that, with nothing running, it can request standby.
            IsNextButtonEnabled = Selector.Current != null;
        }

        private void FinishWizard(ScanWizardResult result)
        {
            ShowDefinitionList();
            // The articulation option is passed as its int value.
            if (WizardHasFinished != null)
                WizardHasFinished(_treatment, result, (int)Selector.ArticulationOption);
        }
        #endregion

        #region Calibration
        private void CalibrationManager_WizardHasFinished(bool skipScanning)
        {
            // Ignored once StopWizard or an earlier callback has ended the calibration.
            if (!_calibrationRunning)
                return;
            _calibrationRunning = false;
            // skipScanning ends the wizard successfully without scanning any definition; otherwise
            // the list is shown to start scanning.
            if (skipScanning)
                FinishWizard(ScanWizardResult.Success);
            else
                ShowDefinitionList();
        }

        /// <summary>
        /// A user cancel asks for standby; a real error is shown and ends the wizard as failed.
        /// </summary>
        private void CalibrationManager_WizardHasFailed(string message)
        {
            if (!_calibrationRunning)
                return;
            _calibrationRunning = false;
            // A user cancel asks for standby without confirmation and doesn't finish the wizard.
            if (message == CalibrationWizardManager.UserCancelationMarker)
            {
                if (SleepModeRequested != null)
                    SleepModeRequested(false);
                return;
            }
            // An empty message shows no box but still fails the wizard.
            if (!string.IsNullOrEmpty(message))
                MultiMessageBox.Show(message, "Ok");
            FinishWizard(ScanWizardResult.Fail);
        }
        #endregion
    }
}
