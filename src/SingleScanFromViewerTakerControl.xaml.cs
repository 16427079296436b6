/*
 * Drives a wizard step in which the user turns the 3D scene to an angle and takes a single scan
 * from that view. Launch starts a timer that watches the scene's view matrix and shows a warning
 * whenever the scanner calls the current view not scannable. It also draws implant position
 * markers for position scans. Both scan buttons hand a scan description to the scanner, lock the
 * wizard, and wait for scanActControl_ScanFinished, which restores the view and stores the new
 * mesh. Apply, Reject, Reset and Dispose stop the timer and remove the markers, so Launch must run
 * before the buttons are used.
 */
namespace DentalCADScannerControls
{
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using System.Drawing;
using DentalData;
using DentalCADScannerControls;
using DentalScanner;
using DentalBaseDotNet;
using DentalConfig;
using System.Windows.Media.Media3D;
using solverenScanManager.Model;
using System.Xml.Serialization;
using Path = System.IO.Path;
using Color = System.Drawing.Color;
using System.Windows.Controls.Primitives;
using DentalCADScannerControls.Model;
using DentalCADScannerControls.Utils;
using DentalGUIHelper;



    /// <summary>
    /// Interaction logic for SingleScanFromViewerTakerControl.xaml
    /// </summary>
    public partial class SingleScanFromViewerTakerControl : IScanStepControl
    {
        #region Private class members

        /// <summary>
        /// Created anew on each Launch and set to null by StopTimer; the scan buttons and the
        /// finish handler call Stop and Start on it, so they rely on Launch having run since the
        /// last StopTimer.
        /// </summary>
        private DispatcherTimer _timer;

        /// <summary>
        /// Owns one marker per implant reference of the tail scan part; DestroyScanAbutmentMarkers
        /// disposes them and clears the dictionary before each rebuild, so Add never meets a key
        /// left from an earlier pass.
        /// </summary>
        private Dictionary<ImplantReference, ImplantPositionMarker> _helperObjects = new Dictionary<ImplantReference, ImplantPositionMarker>();
        /// <summary>
        /// Set only when a scan had to move to the nearest scannable view; disposed at once if the
        /// scan cannot start, otherwise given a removal delay after the scan.
        /// </summary>
        ArrowObject prevArrow;
        ArrowObject newArrow;

        /// <summary>
        /// Starts as zero, which the tick rejects anyway, so the first valid view always differs
        /// from it and gets checked.
        /// </summary>
        Matrix4 _lastViewerMatrix = Matrix4.Zero;
        /// <summary>
        /// The user's own view before a scan started; RestoreViewMatrix puts it back, undoing any
        /// jump to the nearest scannable view.
        /// </summary>
        private Matrix4 prevViewMatrix = Matrix4.Zero;

        #endregion


        public event SingleScanTakingFinishedHandler SingleScanTakingFinished;

        #region Constructor

        public SingleScanFromViewerTakerControl()
        {
            InitializeComponent();
            VisualTreeConfigurator.Walk(this);
            // The scan progress control stays hidden until a scan really starts and is hidden
            // again by the finish handler.
            scanActControl.Visibility = Visibility.Collapsed;
        }

        #endregion


        #region IScanStepControl implementation

        public override void Launch()
        {
            // Checked means single coloring, i.e. raw model coloring off; Apply and the toggle's
            // click handler keep this inverse mapping.
            this.toggleButtonMakeSingleColor.IsChecked = !(Scanner.UseRawModelColoring);
            WizardControlsHost.IsBackButtonEnabled = true;
            WizardControlsHost.IsNextButtonEnabled = true;

            // The button needs both the application setting and the scanner's own capability; the
            // finish handler repeats the same test.
            bool scanAgainVisible = ConfigBase.ApplicationSettings.ScanManagerAllowScanAgainAutomatically && this.Scanner.ScannerAllowScanAgainAutomatically;
            this.buttonScanAgainAutomatically.Visibility = scanAgainVisible ? Visibility.Visible : Visibility.Collapsed;

            _timer = new DispatcherTimer();
            _timer.Interval = new TimeSpan(300);
            // For file-based scan data no tick handler is attached, so no view check runs.
            if (ScanDefinition2Scan.ScanDataType != ScanDataType.File)
                _timer.Tick += new EventHandler(_timer_Tick);
            
            GrabAndDisplayScanAdaptersIfRequired();

            _timer.Start();
        }

        /// <summary>
        /// Called on Launch and after each successful single scan, so it first disposes the old
        /// markers before building new ones from the tail part.
        /// </summary>
        private void GrabAndDisplayScanAdaptersIfRequired()
        {
            // this methods grabs scan adapters if required, orients them and finally displays the adapter markers within the 3D-viewer
            DestroyScanAbutmentMarkers();
            
            // Stays false unless an implant position scan yields a marker count different from the
            // tooth count; when true it also disables Next.
            bool scanWarningVisible = false;
            if (this.Scanner.IsImplantPositionScanner && ScanDefinition2Scan.Strategy == ScanType.ImplantScanWithPositionScan)
            {
                // Tail will return the corresponding Cylinder-Datas:
                List<ImplantReference> cylinderDatas = ImplantServices.TryGetCylinderDataFromScanDef(ScanDefinition2Scan, this.Scanner, this.CapturedScanParts.Tail);

                if (cylinderDatas != null)
                {
                    foreach (ImplantReference cylinderData in cylinderDatas)
                    {
                        var helperObject = new ImplantPositionMarker(this.Scene, cylinderData, Color.Aqua);
                        _helperObjects.Add(cylinderData, helperObject);
                    }
                }

                this.scanAbutmentWarningContainer.Visibility = Visibility.Visible;
                // A null result counts as zero scanned adapters and adds no markers.
                int numberOfScannedScanAdaptors = cylinderDatas == null ? 0 : cylinderDatas.Count;
                // Example: 3 teeth in the definition and 2 cylinder datas give the mismatch text
                // with 2 and 3, and Next stays disabled until a later scan yields 3.
                if (numberOfScannedScanAdaptors != ScanDefinition2Scan.Teeth.Count)
                {
                    this.tbScanAbutmentWarning.Text = ConfigBase.Translation.StringFormat("ScanManager.ScanAdapterNumberMismatch", numberOfScannedScanAdaptors, ScanDefinition2Scan.Teeth.Count);
                    scanWarningVisible = true;
                }
            }

            // Only scanWarningVisible decides the final visibility, so the container is hidden for
            // other strategies or scanners and when counts match.
            this.scanAbutmentWarningContainer.Visibility = scanWarningVisible ? Visibility.Visible : Visibility.Collapsed;
            WizardControlsHost.IsNextButtonEnabled = !scanWarningVisible;
        }

        /// <summary>
        /// Zero, NaN or infinite matrices and an unchanged view are skipped, so the scanner is
        /// queried only after the user really moved the view.
        /// </summary>
        private void _timer_Tick(object sender, EventArgs e)
        {
            Matrix4 currentMatrix = Scene.ViewMatrix;

            if (currentMatrix.isZero || currentMatrix.isNaN_Or_Infinity || currentMatrix == _lastViewerMatrix)
                return;


            _lastViewerMatrix = currentMatrix;
            // A null answer from the scanner counts as not scannable and shows the warning.
            bool isCurrentViewValid = (Scanner.IsScannableFromCurrentView(currentMatrix) ?? false);
            this.scanWarningContainer.Visibility = !isCurrentViewValid ? Visibility.Visible : Visibility.Collapsed;
        }



        /// <summary>
        /// If the tail is a single scan from view, the scanner's current point cloud is appended as
        /// a ForCutting part before coloring is reset and the step reports finished.
        /// </summary>
        public override void Apply()
        {
            StopTimer(); //No need to observe the viewer

            if (this.CapturedScanParts.IsTailOfType(ScanPartType.SingleScanFromFiew))
            {
                List<ViewerObject> currentScanMeshes = null;
                try
                {
                    currentScanMeshes = GetCurrentPointCloudFromScanner();
                }
                catch (Exception ex)
                {
                    // Returns before coloring or markers are touched, so a failed read leaves the
                    // step as it was apart from the stopped timer.
                    OnScanStepFailed(new DentalScannerException(ConfigBase.Translation["ErrorGettingAdditionalScans"], ex));
                    return;
                }

                if (currentScanMeshes != null)
                {
                    // Meshes without triangles stay in the part but get no accelerators.
                    foreach (ViewerObject mesh in currentScanMeshes)
                        if (mesh.TriangleCount > 0)
                            mesh.InitMeshAccelerators();
                    CapturedScanParts.Add(new ScanPart(currentScanMeshes, ScanPartType.ForCutting));
                }
            }

            // The toggle ends unchecked, with raw coloring on, only when both settings are true;
            // keep=true and use=false give !true || !false = true, so checked and raw coloring
            // off.
            this.toggleButtonMakeSingleColor.IsChecked = !ConfigBase.ApplicationSettings.ScanManagerKeepUseSingleScanColoringAfterScanning
                                                            ||
                                                         !ConfigBase.ApplicationSettings.ScanManagerUseSingleScanColoring;
            Scanner.UseRawModelColoring = !(this.toggleButtonMakeSingleColor.IsChecked ?? false);

            Scanner.UpdateRawModelColoring();

            DestroyScanAbutmentMarkers();

            OnScanStepFinished();
        }

        /// <summary>
        /// With no markers it only hides the adapter warning.
        /// </summary>
        private void DestroyScanAbutmentMarkers()
        {
            foreach (ImplantPositionMarker helper in _helperObjects.Values)
                helper.Dispose();

            this.scanAbutmentWarningContainer.Visibility = Visibility.Collapsed;
            _helperObjects.Clear();
        }


        /// <summary>
        /// Does nothing once _timer is null, so several teardown paths may call it; afterwards only
        /// Launch makes a new timer.
        /// </summary>
        private void StopTimer()
        {
            if (_timer != null)
            {
                _timer.Tick -= new EventHandler(_timer_Tick);
                _timer.Stop();
                _timer = null;
            }
        }

        /// <summary>
        /// Coloring returns to the single-scan setting alone, not the keep-after-scanning rule
        /// Apply uses; captured scan parts stay untouched.
        /// </summary>
        public override void Reject()
        {
            StopTimer(); //No need to observe the viewer
            DestroyScanAbutmentMarkers();

            this.toggleButtonMakeSingleColor.IsChecked = !ConfigBase.ApplicationSettings.ScanManagerUseSingleScanColoring;
            Scanner.UseRawModelColoring = ConfigBase.ApplicationSettings.ScanManagerUseSingleScanColoring;
            Scanner.UpdateRawModelColoring();
        }


        /// <summary>
        /// Unlike Reject, it leaves the scanner's coloring flag as it is and only unchecks the
        /// toggle.
        /// </summary>
        public void Reset()
        {
            StopTimer(); //No need to observe the viewer
            DestroyScanAbutmentMarkers();
            this.toggleButtonMakeSingleColor.IsChecked = false;
        }


        #endregion

        /// <summary>
        /// Starts a hand-controlled scan from the viewer's angle; if the scanner rejects that view,
        /// the scene jumps to the nearest scannable one and arrows mark both directions.
        /// </summary>
        private void buttonAddScan_Click(object sender, RoutedEventArgs e)
        {
            DentalScanDescription dentalScanDescription = new DentalScanDescription();
            dentalScanDescription.ScanDefinition = ScanDefinition2Scan;
            dentalScanDescription.ScanType = ScanType.BookScanFromViewAngle; //Wichtig, dieses ScanType ist eines mit einem handcontrol.
            dentalScanDescription.FurtherScansRequiredInSameModel = ScanDefinition2Scan.FurtherScansRequiredInSameModel;

            this.scanActControl.Scene = Scene;
            this.scanActControl.ScanDefinition2Scan = ScanDefinition2Scan;
            this.scanActControl.Scanner = Scanner;
            this.scanActControl.AttachToScanner();
            // Subscribed before StartScan and removed again if the start fails, so each started
            // scan leaves one subscription for the finish handler to remove.
            this.scanActControl.ScanFinished += scanActControl_ScanFinished;

            Matrix4 currentMatrix = Scene.ViewMatrix;

            //here we encode the current view so that DentalScscanner could store it in this matrix inf order
            //to be able to automatically render it later on...
            dentalScanDescription.PredefinedViewMatrix = currentMatrix;
            // Saved before any jump so the user gets their own view back after the scan.
            this.prevViewMatrix = currentMatrix;

            if (!(Scanner.IsScannableFromCurrentView(currentMatrix) ?? false) && ScanDefinition2Scan.ScanDataType != ScanDataType.File)
            {
                // The view direction is the Z axis sent through the transposed matrix, normalized
                // to length 1.
                Vec3 prevNormal = currentMatrix.Transposed.MultDirMatrix(Vec3.AxisZ).GetNormalized();
                Matrix4 newView = Scanner.GetNearestScannableView(currentMatrix);
                Vec3 newNormal = newView.Transposed.MultDirMatrix(Vec3.AxisZ).GetNormalized();
                // Arrows are anchored at the center of the first raw model's bounding box, so at
                // least one raw model must exist here.
                Vec3 viewCenter = Scanner.CurrentRawModels[0].BoundingBox.Center;

                // The green arrow, stored in prevArrow, starts 5 units out along the new
                // direction, the red one, stored in newArrow, along the old; with center (0,0,0)
                // and new direction (0,0,1) the green start is (0,0,5).
                this.prevArrow = Scene.AddArrowMarker(newNormal * 5.0 + viewCenter, viewCenter, Color.Green);
                this.prevArrow.DrawStyle3D = DrawStyle3D.Normal;
                this.newArrow = Scene.AddArrowMarker(prevNormal * 5.0 + viewCenter, viewCenter, Color.Red);
                this.newArrow.DrawStyle3D = DrawStyle3D.Normal;

                Scene.ViewMatrix = newView;

                // Replaces the view stored above, so the scan uses the view actually shown.
                dentalScanDescription.PredefinedViewMatrix = newView;

                Scene.ZoomToFullScene();
                Scene.EnforceDrawNow();
            }

            bool success =  Scanner.StartScan(dentalScanDescription);
            // A failed start undoes the subscription, arrows and view jump, and leaves the wizard
            // buttons enabled.
            if (!success)
            {
                this.scanActControl.ScanFinished -= scanActControl_ScanFinished;
                SolverenNotification.Show(ConfigBase.Translation["ScanFromThisViewNotPossible"], "Title.Information", MessageBoxImage.Information, true);
                if (newArrow != null)
                    newArrow.Dispose();
                newArrow = null;
                if (prevArrow != null)
                    prevArrow.Dispose();
                prevArrow = null;

                this.RestoreViewMatrix();
                return;
            }

            // Only after a successful start are the timer stopped and the buttons locked or
            // hidden; the finish handler reverses each step.
            _timer.Stop(); //No need to observe the viewer

            WizardControlsHost.IsNextButtonEnabled = false;
            WizardControlsHost.IsBackButtonEnabled = false;
            toggleButtonMakeSingleColor.Visibility = Visibility.Collapsed;
            buttonAddScan.Visibility = Visibility.Collapsed;
            buttonScanAgainAutomatically.Visibility = Visibility.Collapsed;
            scanActControl.Visibility = Visibility.Visible;
        }

        private void RestoreViewMatrix()
        {
            Scene.ViewMatrix = prevViewMatrix;
            Scene.EnforceDrawNow();
        }

        /// <summary>
        /// Rescans with the definition's own strategy; no view check or arrows are involved, but
        /// the view is still saved for restoring.
        /// </summary>
        private void buttonScanAgainAutomatically_Click(object sender, RoutedEventArgs e)
        {
            DentalScanDescription dign = new DentalScanDescription();
            dign.ScanDefinition = ScanDefinition2Scan;
            dign.ScanType = ScanDefinition2Scan.Strategy;
            dign.FurtherScansRequiredInSameModel = ScanDefinition2Scan.FurtherScansRequiredInSameModel;

            scanActControl.Scene = Scene;
            scanActControl.ScanDefinition2Scan = ScanDefinition2Scan;
            scanActControl.Scanner = Scanner;
            scanActControl.AttachToScanner();
            scanActControl.ScanFinished += scanActControl_ScanFinished;

            this.prevViewMatrix = Scene.ViewMatrix;

            bool success = Scanner.StartScan(dign);
            if (!success)
            {
                this.scanActControl.ScanFinished -= scanActControl_ScanFinished;
                SolverenNotification.Show(ConfigBase.Translation["RescanningAbutmentFailed"], "Title.Information", MessageBoxImage.Information, true);
                return;
            }
            _timer.Stop(); //No need to observe the viewer

            WizardControlsHost.IsNextButtonEnabled = false;
            WizardControlsHost.IsBackButtonEnabled = false;
            toggleButtonMakeSingleColor.Visibility = Visibility.Collapsed;
            buttonAddScan.Visibility = Visibility.Collapsed;
            buttonScanAgainAutomatically.Visibility = Visibility.Collapsed;
            scanActControl.Visibility = Visibility.Visible;
            return;
        }

        /// <summary>
        /// Handles the end of a scan started by either button: it detaches, restores the saved
        /// view, resumes view polling and re-enables the wizard before acting on the state.
        /// </summary>
        void scanActControl_ScanFinished(ScanState scanState, object addInfoOrNull)
        {
            scanActControl.DetachFromScanner();
            scanActControl.ScanFinished -= scanActControl_ScanFinished;

            RestoreViewMatrix();

            _timer.Start(); //Back to observing the viewer

            WizardControlsHost.IsNextButtonEnabled = true;
            WizardControlsHost.IsBackButtonEnabled = true;
            toggleButtonMakeSingleColor.Visibility = Visibility.Visible;
            buttonAddScan.Visibility = Visibility.Visible;
            scanActControl.Visibility = Visibility.Collapsed;

            bool scanAgainVisible = ConfigBase.ApplicationSettings.ScanManagerAllowScanAgainAutomatically && this.Scanner.ScannerAllowScanAgainAutomatically;
            this.buttonScanAgainAutomatically.Visibility = scanAgainVisible ? Visibility.Visible : Visibility.Collapsed;
            buttonAddScan.Visibility = Visibility.Visible;

            // The arrows are not disposed here but removed by the viewer after 2000 ms; clearing
            // the fields lets the next scan start without any.
            if (newArrow != null)
            {
                newArrow.NumberOfMillisecondsUntilObjectIsRemovedFromViewer = 2000;
                newArrow = null;
            }
            if (prevArrow != null)
            {
                prevArrow.NumberOfMillisecondsUntilObjectIsRemovedFromViewer = 2000;
                prevArrow = null;
            }

            string message = null;
            // States other than Success and Fail show nothing.
            switch (scanState)
            {
                case ScanState.Success:
                    // The failure text is prepared first so it can be shown when the scanner
                    // returns no data; otherwise the tail gets the new meshes and markers are
                    // rebuilt.
                    if (CapturedScanParts.IsTailOfType(ScanPartType.SingleScanFromFiew))
                    {
                        message = ConfigBase.Translation["SingleScanCaptureFailed"];
                        List<ViewerObject> newScannedData = GetCurrentPointCloudFromScanner();
                        if(newScannedData != null)
                        {
                            CapturedScanParts.Tail.MeshData = newScannedData;

                            GrabAndDisplayScanAdaptersIfRequired();
                        }
                        else
                        {
                            // Let the guys see the real error of a failed scan!
                            MultiMessageBox.Show(message, "Ok");
                        }
                    }
                    if(CapturedScanParts.IsTailOfType(ScanPartType.ForCutting))
                    {
                        // if for cutting is the last scan part => remove the last scan!
                        CapturedScanParts.Remove(CapturedScanParts.Tail);
                    }
                    break;
                case ScanState.Fail:
                    message = ConfigBase.Translation["SingleScanCaptureFailed"];
                    // Object holder errors show only their own message; other exceptions are
                    // appended with their inner exceptions under the generic text, and a failure
                    // without an exception shows the generic text alone.
                    if (addInfoOrNull is Exception)
                    {
                        if (addInfoOrNull is DentalScannerObjectHolderNotFoundException || addInfoOrNull is DentalScannerObjectHolderOrientationException)
                            message = (addInfoOrNull as Exception).Message;
                        else
                            message += Environment.NewLine + DentalConfig.Utils.ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(addInfoOrNull as Exception);
                    }
                    // Let the guys see the real error of a failed scan!
                    MultiMessageBox.Show(message, "Ok");
                    break;
            }
        }

        protected virtual void OnSingleScanTakingFinished()
        {
            // The local copy keeps the null check and the call on the same delegate.
            SingleScanTakingFinishedHandler temp = SingleScanTakingFinished;
            if (temp != null) temp();
        }

        private void buttonFinish_Click(object sender, RoutedEventArgs e)
        {
            OnSingleScanTakingFinished();
        }

        private void togleButtonMakeSingleColor_Click(object sender, RoutedEventArgs e)
        {
            // A null toggle state counts as unchecked, which turns raw coloring on.
            Scanner.UseRawModelColoring = !(this.toggleButtonMakeSingleColor.IsChecked ?? false);
            Scanner.UpdateRawModelColoring();
        }

        #region IDisposable Members

        bool isDisposed = false;
        /// <summary>
        /// The flag makes later calls do nothing; GC.SuppressFinalize stops any finalizer from
        /// running for this object.
        /// </summary>
        public override void Dispose()
        {
            if (!isDisposed)
            {
                StopTimer(); //No need to observe the viewer
                DestroyScanAbutmentMarkers();

                isDisposed = true;
                GC.SuppressFinalize(this);
            }
        }

        #endregion
    }
}
