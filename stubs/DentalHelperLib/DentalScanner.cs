// Stand-in for the host's scanner plug-in layer and the scanner device (DentalScanner). Three
// stand-in scanners, chosen by plug-in name: a desktop scanner, an intra-oral scanner and a
// desktop implant scanner. A scan yields a small grid of points of a dome, meshing triangulates
// that grid. Events are raised on the GUI dispatcher the window sets.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using DentalBaseDotNet;
using DentalData;
using solverenScanManager;
using solverenScanManager.Model;

namespace DentalScanner
{
    public enum CalibrationState { DentalScannerCalibrationSucceeded, DentalScannerCalibrationFailed }
    public enum CameraMode { Default, Texture }
    public enum DevelopmentState { Released, Beta }
    public enum ScannerKey { ButtonViewer, PauseResumeButton, ScanButton }
    public enum ScannerState { Disconnected, Connected, Previewing, Working, ScanIsAvailable, NothingScannedInCurrentSession }

    public delegate void DentalScannerButtonEventHandler(DentalScannerBase scanner, ScannerKey key, bool? downEvent_false_upEvent_true);
    public delegate void DentalScannerScanFailedEventHandler(DentalScannerBase scanner, DentalScanDescription description, Exception exception, object possibleAdditionalInformation);
    public delegate void DentalScannerScanFinishedEventHandler(DentalScannerBase scanner, DentalScanDescription description);
    public delegate void DentalScannerScanProgressChangedEventHandler(DentalScannerBase scanner, double newValue);
    public delegate void DentalScannerStateChangedEventHandler(DentalScannerBase scanner);

    public class DentalScannerException : Exception
    {
        public DentalScannerException(string message) : base(message) { }
        public DentalScannerException(string message, Exception inner) : base(message, inner) { }
    }

    public class DentalScannerPluginInvalidInstallationException : Exception
    {
        public DentalScannerPluginInvalidInstallationException(string message) : base(message) { }
        public DentalScannerPluginInvalidInstallationException(string message, Exception inner) : base(message, inner) { }
    }

    public class DentalScannerObjectHolderNotFoundException : Exception { }
    public class DentalScannerObjectHolderOrientationException : Exception { }

    public class ScannerUserCancelException : Exception
    {
        public ScannerUserCancelException() : base("Cancelled by the user") { }
    }

    public class DentalScanDescription
    {
        public ExtendedScanDefinition ScanDefinition { get; set; }
        public ScanType ScanType { get; set; }
        public ScanDataType ScanDataType { get; set; }
        public IList<Tooth> Teeth { get; set; }
        public bool FurtherScansRequiredInSameModel { get; set; }
        public Matrix4 PredefinedViewMatrix { get; set; }
    }

    public class PolygonSelection
    {
        public PolygonSelection() { }
        public PolygonSelection(List<PolygonSelectionClick> clicks) { Clicks = new List<PolygonSelectionClick>(clicks); }

        public List<PolygonSelectionClick> Clicks { get; set; } = new List<PolygonSelectionClick>();
        public Vec3 Normal { get; set; }
        public bool Include { get; set; }
        public bool NeedsInversion { get; set; }
        public bool IsEntireObjectSelection { get { return Clicks.Count == 0; } }
    }

    public class PolygonSelectionGroup
    {
        public List<PolygonSelection> Selections { get; set; } = new List<PolygonSelection>();
    }

    /// <summary>
    /// The history of applied selections, with undo and redo.
    /// </summary>
    public class PolygonSelectionInformation
    {
        private readonly List<PolygonSelectionGroup> _groups = new List<PolygonSelectionGroup>();
        private int _count;

        public void AddPolygonSelection(List<PolygonSelection> selections)
        {
            _groups.RemoveRange(_count, _groups.Count - _count);
            _groups.Add(new PolygonSelectionGroup { Selections = new List<PolygonSelection>(selections) });
            _count = _groups.Count;
        }

        public PolygonSelectionGroup GetCurrent() { return _count == 0 ? null : _groups[_count - 1]; }
        public List<PolygonSelectionGroup> GetPolygonSelectionGroups() { return _groups.Take(_count).ToList(); }
        public void Undo() { if (_count > 0) _count--; }
        public void Redo() { if (_count < _groups.Count) _count++; }
        public void Reset() { _groups.Clear(); _count = 0; }
    }

    public class DentalScannerBase : IDisposable
    {
        public const string PolygonSelectionMarkerOnViewerObject = "PolygonSelection";
        public const string StandInScannerName = "StandInDesktopScanner";
        public const string StandInIntraOralScannerName = "StandInIntraOralScanner";
        public const string StandInImplantScannerName = "StandInImplantScanner";
        private const int GridSize = 8;
        public static readonly string[] KnownScannerNames = { StandInScannerName, StandInIntraOralScannerName, StandInImplantScannerName };

        private bool _isCameraPreviewActive;

        protected DentalScannerBase(string scannerName)
        {
            ScannerName = scannerName;
        }

        /// <summary>
        /// The stand-in scanner for a known plug-in name, else null. The desktop scanner needs
        /// calibration until it is calibrated and adjusts the model over its camera; the
        /// intra-oral scanner needs a region of interest, scans contact points and goes on
        /// scanning with edited data; the implant scanner detects scan abutments.
        /// </summary>
        public static DentalScannerBase CreateDentalScannerInstance(string scannerName)
        {
            switch (scannerName)
            {
                case StandInScannerName:
                    return new DentalScannerBase(scannerName) { NeedsCalibration = true, ScannerSupportsModelAdjustmentOverCamera = true };
                case StandInIntraOralScannerName:
                    return new DentalScannerBase(scannerName)
                    {
                        IsDesktopScanner = false,
                        IsIntraOralScanner = true,
                        IsRegionOfInterestSupportedAndRequired = true,
                        IsContactPointScanningSupported = true,
                        IsScanningWithEditedDataSupported = true
                    };
                case StandInImplantScannerName:
                    return new DentalScannerBase(scannerName) { IsImplantReferenceScanner = true, IsImplantPositionScanner = true };
                default:
                    return null;
            }
        }

        public static void CleanUpResources() { }

        public static void SetRenderMaterial(ViewerObject vo)
        {
            vo.ColorDiffuse = System.Drawing.Color.Beige;
        }

        public event DentalScannerButtonEventHandler DentalScannerButtonEvent;
        public event DentalScannerScanFailedEventHandler DentalScannerScanFailed;
        public event DentalScannerScanFinishedEventHandler DentalScannerScanFinished;
        public event DentalScannerScanProgressChangedEventHandler DentalScannerScanProgressChanged;
        public event DentalScannerStateChangedEventHandler DentalScannerStateChanged;

        public string ScannerName { get; private set; }
        public int ScannerManagerVersion1Base { get { return 3; } }
        public int ScannerManagerVersion1Derived { get { return 3; } }
        public DevelopmentState ScannerDevelopmentState { get { return DevelopmentState.Released; } }
        public DateTime? TrialExpireDate { get { return null; } }
        public Dispatcher DispatcherToTriggerGUIEventsOn { get; set; }
        public Scene ViewerForScannerRendering { get; private set; }
        public System.Drawing.Rectangle ScanWizardPositionInViewer { get; set; }
        public ScannerState State { get; private set; } = ScannerState.Disconnected;
        public bool IsStopped { get { return State != ScannerState.Working; } }
        public List<ViewerObject> CurrentRawModels { get; private set; } = new List<ViewerObject>();
        public List<PolygonSelectionGroup> SelectionByPolygon { get; private set; }
        public ArticulationOption CurrentArticulationOption { get; set; }
        public AdditionalScanRegistrationType AdditionalScansAreUnregistered { get; set; } = AdditionalScanRegistrationType.ManualReferenceDesign;

        public bool NeedsCalibration { get; set; }
        public bool IsScannerPresent { get; private set; }
        public bool IsDesktopScanner { get; set; } = true;
        public bool IsIntraOralScanner { get; set; }
        public bool IsImplantPositionScanner { get; set; }
        public bool IsImplantReferenceScanner { get; set; }
        public bool IsRegionOfInterestSupportedAndRequired { get; set; }
        public bool IsContactPointScanningSupported { get; set; }
        public bool IsScanningWithEditedDataSupported { get; set; }
        public bool ScannerSupportsModelAdjustmentOverCamera { get; set; }
        public bool ScannerAllowScanAgainAutomatically { get; set; }
        public bool ScannerHasSpecialArticulatorJigInsertPosition { get; set; }
        public bool HasZAxisOrientation { get; set; }
        public bool IsAutoConnectSupported { get; set; } = true;
        public bool IsScannerNetworkPossible { get; set; }
        public bool IsProgressEventSupported { get { return true; } }
        public bool IsMeshingProgressSupported { get { return true; } }
        public bool IsCalibrationProgressSupported { get { return true; } }
        public bool HasBrightness { get { return true; } }
        public bool IsAutomaticBrightnessAdjustmentSupported { get { return true; } }
        public bool IsCameraPreviewAvailable { get { return true; } }

        /// <summary>
        /// A connected scanner that is not scanning is Previewing while the preview is on.
        /// </summary>
        public bool IsCameraPreviewActive
        {
            get { return _isCameraPreviewActive; }
            set
            {
                _isCameraPreviewActive = value;
                if (State == ScannerState.Connected || State == ScannerState.Previewing)
                    SetState(IdleState);
            }
        }

        public int ActiveCamera { get; set; }
        public double Brightness { get; set; } = 0.5;
        public CameraMode CameraMode { get; set; }
        public CameraMode DefaultCameraMode { get { return CameraMode.Default; } }
        public List<CameraMode> ScannerSupportedCameraAjustmentModes { get { return new List<CameraMode> { CameraMode.Default, CameraMode.Texture }; } }
        public bool UseRawModelColoring { get; set; }
        public bool HasScanOrScanBackup { get { return CurrentRawModels.Count > 0; } }

        public bool InitScannerInterfaceParameters(string scannerName, string lastActiveDirectory, int port) { return true; }

        public void InitializeScannerViewer(Scene scene)
        {
            ViewerForScannerRendering = scene;
        }

        public void ConnectScanner()
        {
            IsScannerPresent = true;
            SetState(IdleState);
        }

        /// <summary>
        /// The stand-in has no axes to move: it only needs to be connected.
        /// </summary>
        public void MoveHome()
        {
            if (!IsScannerPresent)
                throw new DentalScannerException("Scanner not connected: " + ScannerName);
        }

        /// <summary>
        /// Starts a scan, which adds a grid of points to the raw models later on the GUI
        /// dispatcher; a preview starts them anew, DiscardScan empties them. The scan then
        /// finishes, except on the intra-oral scanner, which goes on scanning until it is paused
        /// or stopped; there only a preview and the extra scans (Infinite, from a view angle)
        /// finish by themselves.
        /// </summary>
        public bool StartScan(DentalScanDescription description)
        {
            if (State == ScannerState.Working)
                return false;
            if (!IsScannerPresent)
                ConnectScanner();
            ScanType? type = description == null ? (ScanType?)null : description.ScanType;
            bool finishes = !IsIntraOralScanner || type == ScanType.Preview || type == ScanType.Infinite || type == ScanType.BookScanFromViewAngle;
            SetState(ScannerState.Working);
            RunOnGui(() =>
            {
                if (State != ScannerState.Working)
                    return;
                if (type == ScanType.Preview)
                    CurrentRawModels = new List<ViewerObject>();
                RaiseProgress(0.5);
                CurrentRawModels.Add(CreateGridScan(CurrentRawModels.Count));
                RaiseProgress(1.0);
                if (!finishes)
                    return;
                SetState(AfterScanState);
                if (DentalScannerScanFinished != null)
                    DentalScannerScanFinished(this, description);
            });
            return true;
        }

        public void SimulateScanningForDebugging()
        {
            StartScan(null);
        }

        public bool StopScan()
        {
            if (State != ScannerState.Working)
                return false;
            SetState(AfterScanState);
            return true;
        }

        public bool PauseScan()
        {
            return StopScan();
        }

        public void DiscardScan()
        {
            CurrentRawModels = new List<ViewerObject>();
            if (!IsScannerPresent)
                SetState(ScannerState.Disconnected);
            else
                SetState(IsIntraOralScanner ? ScannerState.NothingScannedInCurrentSession : IdleState);
        }

        /// <summary>
        /// Fills the target from the raw models: their points, and when meshing, the triangles of
        /// each scanned grid.
        /// </summary>
        public void CreateModel(ViewerObject target, bool mesh, AsyncOperationWatchDog watchDog)
        {
            target.ClearMesh();
            List<ViewerObject> raw = CurrentRawModels;
            if (watchDog != null)
                watchDog.MainStepCount = raw.Count;
            for (int i = 0; i < raw.Count; i++)
            {
                if (watchDog != null)
                {
                    if (watchDog.CancellationPending)
                        throw new ScannerUserCancelException();
                    watchDog.ProgressMainStep = i;
                }
                int offset = target.VertexCount;
                target.Vertices.AddRange(raw[i].Vertices);
                if (mesh && raw[i].VertexCount == GridSize * GridSize)
                {
                    for (int r = 0; r + 1 < GridSize; r++)
                        for (int c = 0; c + 1 < GridSize; c++)
                        {
                            int a = offset + r * GridSize + c;
                            target.Triangles.AddRange(new[] { a, a + 1, a + GridSize, a + 1, a + GridSize + 1, a + GridSize });
                        }
                }
            }
        }

        /// <summary>
        /// One scan abutment per scanned grid found in the meshes, also when meshing has merged
        /// the grids: at the centre of the grid's points, along Z.
        /// </summary>
        public List<DentalConfig.ImplantReference> DetectScanAbutments(IList<ViewerObject> meshes)
        {
            return meshes.Where(m => m != null).SelectMany(m => m.Vertices)
                .GroupBy(v => (int)Math.Floor((v.x + GridSize / 2.0) / GridSize)).OrderBy(g => g.Key)
                .Select(g => new DentalConfig.ImplantReference { Position = new Vec3(g.Average(v => v.x), g.Average(v => v.y), g.Max(v => v.z)), Axis = Vec3.AxisZ }).ToList();
        }

        public CalibrationState Calibrate()
        {
            if (!IsScannerPresent)
                ConnectScanner();
            RaiseProgress(0.5);
            RaiseProgress(1.0);
            NeedsCalibration = false;
            return CalibrationState.DentalScannerCalibrationSucceeded;
        }

        /// <summary>
        /// The cut data becomes the raw models that further scans add to. The mesh handed in is
        /// the first of the current raw models, which the editing step has cut in place; each of
        /// them is copied, as the step's part and its meshes go away.
        /// </summary>
        public void ApplyCutToPointCloud(ViewerObject vo)
        {
            CurrentRawModels = CurrentRawModels.Select(raw =>
            {
                ViewerObject cut = new ViewerObject(ViewerForScannerRendering);
                cut.Vertices.AddRange(raw.Vertices);
                return cut;
            }).ToList();
        }

        public void SetSelectionByPolygon(List<PolygonSelectionGroup> selectionGroups)
        {
            SelectionByPolygon = selectionGroups;
        }

        public void SetCameraMode(CameraMode mode, Rect drawArea)
        {
            CameraMode = mode;
        }

        public void AutoAdjustBrightness()
        {
            Brightness = 0.5;
        }

        public bool? IsScannableFromCurrentView(Matrix4 viewMatrix) { return true; }
        public Matrix4 GetNearestScannableView(Matrix4 viewMatrix) { return viewMatrix; }

        // Device motion, camera image and colouring of the raw models: nothing to do without a
        // device and a renderer.
        public void ClearRegionOfInterest() { }
        public void RestoreScanBackup() { }
        public void ForceCameraImageUpdate(bool p) { }
        public void ResetAxisPositions(bool p) { }
        public void SetViewFromFront(bool p) { }
        public void SetViewFromTop(bool p) { }
        public void UpdateRawModelColoring() { }

        public void Dispose()
        {
            IsScannerPresent = false;
            State = ScannerState.Disconnected;
        }

        private ViewerObject CreateGridScan(int index)
        {
            ViewerObject vo = new ViewerObject(ViewerForScannerRendering);
            for (int r = 0; r < GridSize; r++)
                for (int c = 0; c < GridSize; c++)
                {
                    double x = c - GridSize / 2.0 + index * GridSize, y = r - GridSize / 2.0;
                    vo.Vertices.Add(new Vec3(x, y, 10.0 - 0.1 * ((x - index * GridSize) * (x - index * GridSize) + y * y)));
                }
            return vo;
        }

        private ScannerState IdleState
        {
            get { return _isCameraPreviewActive ? ScannerState.Previewing : ScannerState.Connected; }
        }

        private ScannerState AfterScanState
        {
            get { return IsIntraOralScanner ? ScannerState.ScanIsAvailable : IdleState; }
        }

        private void SetState(ScannerState state)
        {
            State = state;
            if (DentalScannerStateChanged != null)
                DentalScannerStateChanged(this);
        }

        private void RaiseProgress(double value)
        {
            if (DentalScannerScanProgressChanged != null)
                DentalScannerScanProgressChanged(this, value);
        }

        private void RunOnGui(Action action)
        {
            if (DispatcherToTriggerGUIEventsOn != null)
                DispatcherToTriggerGUIEventsOn.BeginInvoke(DispatcherPriority.Background, action);
            else
                action();
        }
    }
}
