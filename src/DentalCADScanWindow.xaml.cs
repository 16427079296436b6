/*
 * Hosts the scan workflow window: it builds a scanner plugin instance from the argument array,
 * hands it to the wizard control `swc` and the stand-by control, and switches between those two
 * views as projects are loaded and closed. `SourceInitialized` (or a later `ScannerArguments`
 * assignment once loaded) creates the scanner, while `LoadProject` → `CloseProject` →
 * `LoadTreatmentAndStartWizard` reads a treatment file and starts the wizard on it. The current
 * scanner, wizard, treatment and path are held in fields shared by these paths, and replacing the
 * scanner or wizard disposes the previous one. Outcomes flow out through `ScanFinished`,
 * `TreatmentChanged` and `OnBeforeWritingScanToFile`, with `ScanFinished` also used to report
 * scanner setup failures.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalConfig.Utils;
using DentalCADScannerControls.Utils;
using DentalGUIHelper;
using DentalScanner;
using solverenScanManager;
using solverenScanManager.Model;
using MultiDiePlugin.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;

namespace DentalCADScannerControls {

    public partial class DentalCADScanWindow : DockableWindow, ScannerManager {

        /// <summary>
        /// Raised with a project path, a success flag, an error text and an option value; both
        /// `OnScanFinished` overloads feed it.
        /// </summary>
        public event ScanFinishedEventHandler ScanFinished;
        /// <summary>
        /// Overload for setup or abort results that carry a message; it always passes -1 as the
        /// option, unlike the wizard path, which forwards the wizard's option.
        /// </summary>
        protected void OnScanFinished(string projectName, bool res, string errors) {
            if (ScanFinished != null)
                ScanFinished(projectName, res, errors, -1);
        }

        /// <summary>
        /// Version of scanManager-interface, that this module was built for.
        /// A mismatch between the versions will create a warning on startup, some features may not be available.
        /// </summary>
        public int ScannerManagerVersion1 {
            // `GetScanner` rejects any plugin whose base or derived interface version is lower
            // than this value.
            get { return 3; }
        }

        #region Trial Version Support

        /// <summary>
        /// Trial date set from outside; the public getter merges it with the scanner's own trial
        /// date.
        /// </summary>
        private DateTime? _TrialExpireDate = null;

        #endregion

        /// <summary>
        /// Set in `SourceInitialized`; `LocationChanged` ignores moves until it is true.
        /// </summary>
        private bool alreadyRendered;
        /// <summary>
        /// Keeps the disposing branch of `Dispose` from running a second time.
        /// </summary>
        private bool isDisposed;
        public event ScannerManagerOnBeforeWritingScanToFile OnBeforeWritingScanToFile;
        public event TreatmentChangedEventHandler TreatmentChanged;

        /// <summary>
        /// To be triggered when the scanmanager is wants to open another project in the same process instance.
        /// </summary>
        /// <param name="oldDentalProjectFileName">file name of old project or null if no project was oppenened before.</param>
        /// <param name="newDentalProjentFileName">file name of new project to be opened.</param>
        protected void OnTreatmentChanged(string oldDentalProjectFileName, string newDentalProjectFileName) {
            if (TreatmentChanged != null)
                TreatmentChanged(oldDentalProjectFileName, newDentalProjectFileName);
        }

        /// <summary>
        /// Backing field of `TreatmentPath`; null while the window is in stand-by.
        /// </summary>
        private string _TreatmentPath = null;
        /// <summary>
        /// Scanner argument array; index 0 is the scene, index 1 the scanner name, index 2 a
        /// network path and index 3 a port.
        /// </summary>
        private object[] _ScannerPluginDLLArguments = null;
        /// <summary>
        /// Set by `Window_Closing` so that `swc_WizardCompleted` and `Shutdown` do not call `Close`
        /// on a window that is already closing.
        /// </summary>
        private bool _windowIsClosing = false;

        /// <summary>
        /// may close treatment if confirmed by user
        /// </summary>
        /// <param name="askForConfirmation"></param>
        /// <returns>true if closed</returns>
        public bool CloseProject(bool askForConfirmation) {
            // Captured before the path is cleared so that `TreatmentChanged` can report which
            // project was closed.
            string oldProjectName = TreatmentPath;

            // Confirmation is asked only when a treatment is loaded and the wizard has not
            // finished; otherwise the project closes without a prompt.
            if (askForConfirmation && Treatment != null && ScanWizard != null) {
                if (!ScanWizard.IsWizardFinished)
                    if (MultiMessageBox.Show("ScanManager.ConfirmCloseProject", new string[] { "ScanManager.ConfirmCloseProject.Yes", "ScanManager.ConfirmCloseProject.No" }) != 0) {
                        return false;
                    }
            }

            // Hands the current scanner to the stand-by control before the view switches back to
            // it.
            standByControl.Scanner = this.Scanner;
            TreatmentPath = null;
            Treatment = null;
            // The wizard is stopped after the treatment is cleared, and the stand-by view then
            // replaces it.
            swc.StopWizard();
            this.swc.Visibility = System.Windows.Visibility.Hidden;
            this.standByControl.Visibility = System.Windows.Visibility.Visible;

            // No event is raised when nothing was open, so a close in stand-by stays silent.
            if (!String.IsNullOrEmpty(oldProjectName))
                OnTreatmentChanged(oldProjectName, null);
            return true;
        }

        /// <summary>
        /// Returns true only when an auto-connect attempt was made, not whether it succeeded.
        /// </summary>
        public bool AutoConnectToScannerIfRequired() {
            if (swc == null)
                return false;

            // All three must hold: the setting is on, the plugin supports auto-connect and no
            // scanner is present yet.
            if (ConfigBase.ApplicationSettings.ScanManagerIsAutoConnectEnabled && Scanner.IsAutoConnectSupported && !Scanner.IsScannerPresent) {
                // The connect call runs on the wizard control, so while in stand-by that control
                // is shown for the duration and the stand-by view is restored in `finally`, even
                // if connecting throws.
                bool standbyIsVisible = this.standByControl.Visibility == Visibility.Visible;
                if (standbyIsVisible) {
                    this.standByControl.Visibility = Visibility.Hidden;
                    this.swc.Visibility = Visibility.Visible;
                }
                try {
                    swc.ConnectToScannerAndMoveHome();
                }
                finally {
                    if (standbyIsVisible) {
                        this.standByControl.Visibility = Visibility.Visible;
                        this.swc.Visibility = Visibility.Hidden;
                    }
                }
                return true;
            }
            return false;
        }

        /// <returns>true if already loaded or successfully loaded</returns>
        public bool LoadProject(string dentalProjectFileName) {
            // The wizard and scanner are only prepared once the window has been shown, so an
            // earlier call is rejected with an exception.
            if (!IsLoaded)
                throw new InvalidOperationException("LoadProject call is only allowed after Window.Show() call");

            // Closing asks the user first; declining leaves the current project loaded and this
            // call returns false.
            if (!CloseProject(true)) {
                return false;
            }

            string errorMessage = "";
            this.standByControl.Visibility = System.Windows.Visibility.Hidden;
            this.swc.Visibility = System.Windows.Visibility.Visible;

            // On failure in single-instance mode the window returns to stand-by and closes the
            // half-opened project without a prompt; in other modes the wizard view stays visible
            // and the caller decides.
            if (!LoadTreatmentAndStartWizard(dentalProjectFileName, out errorMessage)) {
                if (ConfigBase.ApplicationSettings.IsSingleInstanceModeActivated) {

                    this.standByControl.Visibility = System.Windows.Visibility.Visible;
                    this.swc.Visibility = System.Windows.Visibility.Hidden;
                    this.CloseProject(false);
                }

                // An empty message means the failure was already reported elsewhere, so no box is
                // shown.
                if (!String.IsNullOrEmpty(errorMessage))
                    MultiMessageBox.Show(errorMessage, new String[] { "Ok" });
                return false;
            }

            this.standByControl.Visibility = System.Windows.Visibility.Hidden;
            this.swc.Visibility = System.Windows.Visibility.Visible;
            return true;
        }

        /// <summary>
        /// Treatment the wizard was started with; set only after `StartWizard` succeeds and cleared
        /// by `CloseProject`.
        /// </summary>
        private Treatment Treatment {
            get;
            set;
        }

        /// <summary>
        /// Returns null if no Trial usage.
        /// </summary>
        public DateTime? TrialExpireDate {
            get
            {
                // Null when no scanner has been created yet.
                var scannerDate = _scanner?.TrialExpireDate;

                // Returns whichever of the two dates is earlier, ignoring a null one. For example,
                // set = day 10 and scanner = day 5 gives day 5; set = day 10 and scanner = null
                // gives day 10.
                if (_TrialExpireDate == null)
                    return scannerDate;

                if (scannerDate == null || scannerDate.Value > _TrialExpireDate.Value)
                    return _TrialExpireDate;

                return scannerDate;
            }
            set {
                _TrialExpireDate = value;
            }
        }

        /// <summary>
        /// null if scanner was not yet initialized
        /// </summary>
        public bool? IsDesktopScanner {
            // Null until a scanner plugin has been created in `SourceInitialized` or by
            // `ScannerArguments`.
            get {
                if (this.Scanner != null)
                    return Scanner.IsDesktopScanner;
                return null;
            }
        }

        /// <summary>
        /// Null if Scanner was not initialized yet. (not loaded)
        /// </summary>
        public DevelopmentState? ScannerDevelopmentState {
            get {
                if (this.Scanner != null)
                    return Scanner.ScannerDevelopmentState;
                return null;
            }
        }

        /// <summary>
        /// Returns true if wizard-tooth-scan was completed before MainJobScanStep.
        /// Otherwise returns false.
        /// </summary>
        public bool RequiredScansAlreadyExecuted {
            // True only when both a wizard and a scanner exist, the wizard has finished and the
            // scanner reports it is stopped.
            get {
                return ScanWizard != null && Scanner != null && ScanWizard.IsWizardFinished && Scanner.IsStopped;
            }
        }
        
        /// <summary>
        /// Scanner plugin has to be stopped already
        /// </summary>
        private DentalScannerBase _scanner;
        /// <summary>
        /// Replacing the scanner disposes the previous instance; assigning the same instance again
        /// does not.
        /// </summary>
        public DentalScannerBase Scanner {
            get { return _scanner; }
            private set {
                if (_scanner != null && _scanner != value)
                    _scanner.Dispose();

                _scanner = value;
                // Defaults used when the scanner is cleared: no Z-axis orientation and
                // `ManualReferenceDesign` registration.
                bool hasZAxisOrientation = false;
                AdditionalScanRegistrationType additionalScanRegistrationType = AdditionalScanRegistrationType.ManualReferenceDesign;

                if (_scanner != null) {
                    hasZAxisOrientation = _scanner.HasZAxisOrientation;
                    additionalScanRegistrationType = _scanner.AdditionalScansAreUnregistered;

                    // The scanner raises its GUI events on this window's dispatcher.
                    _scanner.DispatcherToTriggerGUIEventsOn = this.Dispatcher;
                }
                // These values are written to static project-naming settings, so every scanner
                // change, including setting it to null, updates them for the whole process.
                DentalConfig.ScanManager.DentalProjectNaming.ScannerHasZAxisOrientation = hasZAxisOrientation;

                DentalConfig.ScanManager.DentalProjectNaming.ScannerAdditionalScanRegistrationType = additionalScanRegistrationType;
            }
        }

        public Window CADWindow {
            get;
            set;
        }

        IScanWizard _scanWizardControl = null;

        /// <summary>
        /// Replacing the wizard stops it, detaches the three handlers attached in
        /// `LoadTreatmentAndStartWizard` and disposes it; `Dispose` sets this to null to tear the
        /// wizard down.
        /// </summary>
        private IScanWizard ScanWizard {
            get {
                return _scanWizardControl;
            }
            set {

                if (_scanWizardControl != null && _scanWizardControl != value) {
                    _scanWizardControl.StopWizard();

                    _scanWizardControl.WizardHasFinished -= new Action<Treatment, ScanWizardResult, int>(ScanWizard_WizardHasFinished);
                    _scanWizardControl.ScanStepWritesViewerObject -= new Action<ViewerObject, string>(ScanWizard_ScanStepWritesViewerObject);
                    _scanWizardControl.SleepModeRequested -= new Action<bool>(ScanWizard_SleepModeRequested);
                    _scanWizardControl.Dispose();
                }

                _scanWizardControl = value;
            }
        }

        public Window SolverenWindow {
            get {
                return this;
            }
        }

        /// <summary>
        /// With the no-transparency setting, the rounded clipping and margin are removed and window
        /// transparency is turned off.
        /// </summary>
        public DentalCADScanWindow() {
            this.InitializeComponent();
            if (ConfigBase.ApplicationSettings.ScanManagerNoTransparancy) {
                this.clippingContainer.UniformCornerRadius = 0;
                this.clippingContainer.Margin = new Thickness(0);
                this.AllowsTransparency = false;

            }

            // The title may later get a trial notice appended in `SourceInitialized`.
            this.Title = ProductName;

            this.SourceInitialized += new EventHandler(DentalCADScanWindow_SourceInitialized);
            LocationChanged += new EventHandler(DentalCADScanWindow_LocationChanged);

            //bind to translation changer

            VisualTreeConfigurator.OnVisualTreeConfiguratorWalk += new VisualTreeConfiguratorWalkEventHandler(VisualTreeConfigurator_OnVisualTreeConfiguratorWalk);
            // Runs the configurator over the freshly built tree right after the handler is
            // attached.
            VisualTreeConfigurator.Walk(this);




            // Picking a project in stand-by loads it through `LoadProject`.
            standByControl.ProjectSelected += new Action<string>(standByControl_ProjectSelected);

            //set brushes
            System.Windows.Media.Brush b = Appearance.ScanManagerWindowBackground;
            // The brush is optional; without it the controls keep the background set in XAML.
            if (b != null) {
                swc.Background = b;
                standByControl.Background = b;
            }

            b = Appearance.ScanManagerWindowBorder;


            // Binds the foreground to the `BlackBrush` resource by reference, so it follows later
            // resource changes.
            if (ConfigBase.ApplicationSettings.AutoStyleTextBlock)
                this.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "BlackBrush");
        }

        /// <summary>
        /// Whatever the failure path in `LoadProject`, a failed load ends here in the stand-by
        /// view.
        /// </summary>
        void standByControl_ProjectSelected(string dentalProjectFileName) {
            if (!LoadProject(dentalProjectFileName)) {
                this.standByControl.Visibility = System.Windows.Visibility.Visible;
                this.swc.Visibility = System.Windows.Visibility.Hidden;
            }

        }

        void VisualTreeConfigurator_OnVisualTreeConfiguratorWalk(System.Windows.DependencyObject walkingThisObjectRightNow, bool if_true_started_otherwise_stoped) {
        }

        /// <summary>
        /// True if the object belongs to this window, or if it or any ancestor reached via `Parent`
        /// (falling back to `TemplatedParent`) is a type from this assembly.
        /// </summary>
        bool ControlIsDefinedInDentalCADScannerControls(DependencyObject depObj) {
            FrameworkElement fwEl = (depObj as FrameworkElement);
            if (Window.GetWindow(depObj) == this)
                return true;

            while (fwEl != null) {
                Type elementType = fwEl.GetType();

                // Compares against the assembly this method runs from, which is this control
                // library.
                if (elementType.Assembly == Assembly.GetExecutingAssembly())
                    return true;

                fwEl = fwEl.Parent as FrameworkElement ?? fwEl.TemplatedParent as FrameworkElement;
            }

            return false;
        }

        void DentalCADScanWindow_LocationChanged(object sender, EventArgs e) {
            // Moves that happen before a scanner exists, or before the window is loaded and its
            // source initialized, are ignored.
            if (Scanner == null)
                return; //appears while swc initialized.

            if (!IsLoaded || !alreadyRendered)
                return;

            try {
                //we don't have a direct hooK to the -VieweriHost-?
                System.Windows.Point screenPosOfVieweriHost = (this.Owner.FindName("sceneGrid") as FrameworkElement).PointToScreen(new System.Windows.Point(0, 0));
                System.Windows.Point pos = this.PointToScreen(new System.Windows.Point(0, 0));
                // Position relative to the viewer area plus this window's size. For example,
                // window at screen (500,300) and grid at (100,100) with size 400×600 gives
                // (400,200,400,600).
                System.Drawing.Rectangle rel_pos = new System.Drawing.Rectangle(
                    (int)(pos.X - screenPosOfVieweriHost.X),
                    (int)(pos.Y - screenPosOfVieweriHost.Y),
                    (int)this.ActualWidth,
                    (int)this.ActualHeight
                    );
                this.Scanner.ScanWizardPositionInViewer = rel_pos;
            } catch (Exception ex) {
                // Any failure here, such as a missing owner or grid, is shown in a message box
                // instead of being thrown.
                SolverenMessageBox.Show(ex.ToString());
            }
        }

        void DentalCADScanWindow_SourceInitialized(object sender, EventArgs e) {
            // Enables `LocationChanged` handling from now on.
            alreadyRendered = true;

            string errorMessage = "";
            //trial-expiry date
            var trial_expire_date = this.TrialExpireDate;

            // The wizard is assigned before the scanner is created so that later setup steps can
            // pass the scanner to it.
            ScanWizard = swc;

            if (trial_expire_date != null) {
                DateTime trial_expire_date2 = trial_expire_date.Value;

                // Rounds remaining days up. For example, 2.3 days left gives 3; 0.4 days past
                // expiry gives -0.4, which rounds to 0 and does not throw; the check fails only
                // from a full day past the date.
                int trial_days_left = (int)Math.Ceiling((trial_expire_date2 - DateTime.Now).TotalDays);

                // An expired trial aborts setup with an exception rather than through
                // `ScanFinished`.
                if (trial_days_left < 0)
                    throw new DentalScannerPluginInvalidInstallationException("Scanner Plugin Trial Version Expired: " + this.ScannerName + " on " + trial_expire_date2.ToString());
                // Appends the date in invariant `yyyy-MM-dd` form and the day count to this
                // window's title and, if set, the CAD window's title.
                string s = " - Scanner Trial Version, expires on " + trial_expire_date2.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " (" + trial_days_left.ToString() + " days)";
                var currentWindow = System.Windows.Window.GetWindow(this);

                if (currentWindow != null)
                    currentWindow.Title += s;
                if (CADWindow != null)
                    CADWindow.Title += s;
            }

            // Creates the scanner from the argument array; failures come back as a null scanner or
            // a non-empty message, not as exceptions.
            Scanner = this.GetScanner(_ScannerPluginDLLArguments, out errorMessage);

            // Runs even if scanner creation failed, since it depends only on the scene in the
            // arguments.
            this.UpdateBackgroundImage();

            //3.7
            if (Scanner == null || !String.IsNullOrEmpty(errorMessage)) {
                OnScanFinished(TreatmentPath, false, errorMessage);
                return;
            }

            ScanWizard.SetScanner(Scanner);
            standByControl.Scanner = Scanner;

            //3.7, On Startup. Assumption: In single instance mode, we may only call once.
            if (ConfigBase.ApplicationSettings.ScanManagerIntraOralOnly && !Scanner.IsIntraOralScanner) {
                // In intraoral-only mode a non-intraoral scanner is reported as a failed scan with
                // a translated message, and the rest of setup is skipped.
                OnScanFinished(TreatmentPath, false, ConfigBase.Translation["IntraoralScannerRequired"]);
                return;
            }

            // Sets a static option on the scan definition factory, so it applies process-wide once
            // a usable scanner is set up.
            DentalConfig.ScanManager.ScanDefinitionGeneratorFactory.ArticulatorPlateScanningIncludeVestibulaer = true;

        }

        /// <summary>
        /// Order matters: the wizard is torn down before the scanner is disposed, and the static
        /// plugin resources are cleaned up last.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && !isDisposed) {
                // The configurator event is static, so the handler must be removed here or the
                // window would stay referenced.
                VisualTreeConfigurator.OnVisualTreeConfiguratorWalk -= new VisualTreeConfiguratorWalkEventHandler(VisualTreeConfigurator_OnVisualTreeConfiguratorWalk); //unregister only 1x since static
                ScanWizard = null;
                this.isDisposed = true;
                this.Scanner = null;
                DentalScannerBase.CleanUpResources();
                GC.SuppressFinalize(this);
            }
            base.Dispose(disposing);
        }

        string ProductName {
            get {
                // Vendor product name plus the entry assembly's build number, and a 64-bit tag
                // when running as a 64-bit process.
                return ConfigBase.ApplicationSettings.VendorProductName + " [Engine build " + Assembly.GetEntryAssembly().GetName().Version.Build.ToString() + "]"
                    + (ConfigBase.Is64Bit ? " [<64-Bit>] " : "");
            }
        }

        /// <summary>
        /// Treats the entry assembly's build number as a count of days after a fixed start date and
        /// formats the result as year-month-day.
        /// </summary>
        public static String BuildDate {
            get {
                DateTime scanmanager_build_start_date = new DateTime(2000, 1, 1);
                DateTime build_date = scanmanager_build_start_date.AddDays(Assembly.GetEntryAssembly().GetName().Version.Build);
                string build_date_str = build_date.Year.ToString() + "-";
                // Single-digit months and days get a leading zero, so month 3 becomes "03".
                if (build_date.Month.ToString().Length < 2)
                    build_date_str += "0";
                build_date_str += build_date.Month.ToString() + "-";
                if (build_date.Day.ToString().Length < 2)
                    build_date_str += "0";
                build_date_str += build_date.Day.ToString();

                return build_date_str;
            }
        }


        public string TreatmentPath {
            get {
                return _TreatmentPath;
            }
            // Also mirrored into application settings, so the current path is visible there as
            // well and is cleared with it.
            private set {
                _TreatmentPath = value;

                ConfigBase.ApplicationSettings.ScanManagerCurrentlyLoadedTreatmentPath = value;
            }
        }

        /// <summary>
        /// Checks if the scan manager has file create permissions for the folder of the given filepath.
        /// The filepath is not checked whether the file is writeable, only if the user has write permissions for the parent directory.
        /// </summary>
        /// <param name="treatmentFileName"></param>
        /// <returns></returns>
        private bool ValidateTreatmentPathIsWriteable(string treatmentFileName) {
            // Only the parent directory is checked; a bare file name with no directory falls back
            // to the application directory.
            string treatment_dir = System.IO.Path.GetDirectoryName(treatmentFileName);

            if (string.IsNullOrEmpty(treatment_dir))
                treatment_dir = ConfigBase.ApplicationSettings.AppDir;

            return ConfigBase.CheckDirectoryWritePermissions(treatment_dir, false);
        }

        /// <summary>
        /// Steps run in this order: read the file, check write permission, take the modification
        /// time, require teeth, filter multi-die teeth, attach wizard handlers and start the
        /// wizard. The first failing step sets `errorMessage` and returns false without touching
        /// the current treatment state.
        /// </summary>
        private bool LoadTreatmentAndStartWizard(string treatmentPath, out string errorMessage) {
            errorMessage = "";
            Treatment treatment = null;
            try {
                // Read errors become a translated message that contains the path and the exception
                // text.
                treatment = TreatmentServices.LoadTreatmentFromFile(treatmentPath);
            } catch (Exception ex) {
                errorMessage = String.Format(ConfigBase.Translation["TreatmentDataReadFailed"], treatmentPath, ex.Message);
                return false;
            }

            if (!ValidateTreatmentPathIsWriteable(treatmentPath)) {
                errorMessage = ConfigBase.Translation.StringFormat("ScanManager.NoWritePermissionForJobFolder", treatmentPath);
                return false;
            }

            // Taken before the wizard starts and passed to it with the treatment.
            DateTime? lastModificationDate = FileUtil.GetLastModificationDate(treatmentPath);

            // A treatment with no tooth jobs is rejected before any multi-die handling.
            if (treatment.Teeth == null || treatment.Teeth.Count == 0) {
                errorMessage = ConfigBase.Translation["ScanManager.ToothJobsMissing"];
                return false;
            }

            if (treatment.IsMultiDieTreatment) {
                // Multi-die treatments need the plugin loaded; the message differs depending on
                // whether a plugin name is configured at all.
                if (!ScanWizard.MultiDie.IsMultiDieInstanceLoaded) {
                    errorMessage = String.IsNullOrEmpty(ScanWizard.MultiDie.MultiDiePluginName) ?
                        ConfigBase.Translation["ScanManager.MultiDiePluginNotSpecified"] : //can occure if file was edited and Type was deleted in
                        String.Format(ConfigBase.Translation["ScanManager.MultiDiePluginNotLoaded"], ScanWizard.MultiDie.MultiDiePluginName);
                    return false;
                }
                // Collects tooth numbers and asks the plugin which of them are not valid die ids.
                var requestedToothJobIds = treatment.Teeth.Select(t => t.Number).ToList();

                IList<int> invalidToothIds = ((IMultiDie)ScanWizard.MultiDie).GetInvalidDieIds(requestedToothJobIds);

                // 3.2: there may also be teeth ids are invalid )?!). -> this should remove only the worng one's.

                var removedToothJobs = treatment.Teeth.Where(t => invalidToothIds.Contains(t.Number)).ToList();
                // Filtering starts from the die ids that the multi-die plugin rejects.
                // removedToothJobs is taken before RemoveAll, so it holds the rejected tooth jobs.
                treatment.Teeth.RemoveAll(t => invalidToothIds.Contains(t.Number));


                // Example: teeth 11, 12 and 21 with invalid set {11, 12, 21} leave no teeth and
                // give the full-mismatch message; invalid set {21} leaves two teeth but one was
                // removed, so the next check returns the partial-mismatch message.
                if (treatment.Teeth == null || treatment.Teeth.Count == 0) {
                    errorMessage = ConfigBase.Translation["ScanManager.MultiDieMismatchFull"];
                    return false;
                }

                // The wizard starts only when the plugin accepted every requested tooth.
                if (removedToothJobs.Count() > 0) {
                    errorMessage = ConfigBase.Translation["ScanManager.MultiDieMismatch"];
                    return false;
                }
            }

            //sometimes: changed ScanManagerSetupPlugin - assembly to a older one without multijob support but project has different setting
            if (ConfigBase.ApplicationSettings.ScanManagerScanPrepOnMultiDieOptionAvail && !this.ScanWizard.MultiDie.IsMultiDieInstanceLoaded)
                ConfigBase.ApplicationSettings.ScanManagerScanPrepOnMultiDieOptionAvail = false;

            if (ScanWizard == null) {
                // Draws a text marker in the scanner's viewer instead of showing a dialog.
                Scanner.ViewerForScannerRendering.AddTextMarker(new Vec3() { x = -100.0, y = 50.0, z = 0.0 }, "No Scan Wizard", 30.0, System.Drawing.Color.Beige);
                return false;
            }

            // Detaching before attaching keeps each handler attached once, even when several
            // projects are loaded one after another.
            ScanWizard.WizardHasFinished -= new Action<Treatment, ScanWizardResult, int>(ScanWizard_WizardHasFinished);
            ScanWizard.WizardHasFinished += new Action<Treatment, ScanWizardResult, int>(ScanWizard_WizardHasFinished);
            ScanWizard.ScanStepWritesViewerObject -= new Action<ViewerObject, string>(ScanWizard_ScanStepWritesViewerObject);
            ScanWizard.ScanStepWritesViewerObject += new Action<ViewerObject, string>(ScanWizard_ScanStepWritesViewerObject);

            ScanWizard.SleepModeRequested -= new Action<bool>(ScanWizard_SleepModeRequested);
            ScanWizard.SleepModeRequested += new Action<bool>(ScanWizard_SleepModeRequested);
            // The scene is taken from argument index 0; a non-scene value gives null.
            ScanWizard.Scene = ScannerArguments[0] as DentalData.Scene;

            // The CAD window is written to static scanner user settings before the wizard starts.
            ScannerUserSettings.CADWindow = this.CADWindow;
            // Path, treatment and `TreatmentChanged` are updated only after the wizard has started
            // successfully.
            if (ScanWizard.StartWizard(treatment, lastModificationDate, out errorMessage)) {
                this.Treatment = treatment;

                string oldTreatmentPath = TreatmentPath;
                TreatmentPath = treatmentPath;
                OnTreatmentChanged(oldTreatmentPath, treatmentPath);

                return true;
            }
            return false;
        }

        /// <summary>
        /// The wizard's sleep request closes the project, asking first if the wizard says so.
        /// </summary>
        private void ScanWizard_SleepModeRequested(bool askForConfirmation) {
            this.CloseProject(askForConfirmation);
        }

        /// <summary>
        /// Forwards each scan file write to `OnBeforeWritingScanToFile` with the scanner name,
        /// target file and viewer object.
        /// </summary>
        private void ScanWizard_ScanStepWritesViewerObject(ViewerObject vobj, string filename) {
            //5.6:
            if (OnBeforeWritingScanToFile != null)
                OnBeforeWritingScanToFile(Scanner.ScannerName, filename, vobj);
        }

        /// <summary>
        /// Two-argument form that forwards with an option of -1.
        /// </summary>
        private void ScanWizard_WizardHasFinished(Treatment obj, ScanWizardResult res) {
            ScanWizard_WizardHasFinished(obj, res, -1);
        }
        /// <summary>
        /// Handler attached to the wizard's `WizardHasFinished` event; it forwards the option
        /// unchanged.
        /// </summary>
        private void ScanWizard_WizardHasFinished(Treatment obj, ScanWizardResult res, int option) {
            this.OnScanFinished(obj, res, option);
        }

        /// <summary>
        /// Reports the treatment's full file name (or null), success only for
        /// `ScanWizardResult.Success`, and no error text.
        /// </summary>
        protected void OnScanFinished(Treatment treatment, ScanWizardResult res, int option) {
            if (ScanFinished != null)
                ScanFinished(treatment == null ? null : treatment.FullFileName, res == ScanWizardResult.Success, null, option);
        }
        /// <summary>
        /// Does nothing once the window is already closing, so `Close` is not re-entered.
        /// </summary>
        private void swc_WizardCompleted() {
            if (_windowIsClosing)
                return;
            Close();
        }
        private void miAboutApp_Click(object sender, RoutedEventArgs e) {
            SolverenMessageBox.Show(@"Developed by welnodor GmbH" + Environment.NewLine + @"Copyright © 2015 welnodor GmbH" + Environment.NewLine + @"scanManager engine build " + Assembly.GetEntryAssembly().GetName().Version.Build.ToString() + " (" + BuildDate + ")");
        }

        /// <summary>
        /// Validates the name from argument index 1, creates the plugin and checks both of its
        /// interface versions, then initializes its network interface and viewer. Errors are
        /// returned in `errorMessage` and any created instance is disposed, so the caller receives
        /// either a usable scanner or null.
        /// </summary>
        private DentalScannerBase GetScanner(object[] argumentsOrNull, out string errorMessage) {
            DentalScannerBase scanner = null;
            errorMessage = null;



            try {
                if (String.IsNullOrEmpty(this.ScannerName))
                    throw new Exception("Empty Scanner Name");
                // Names not allowed by the scanner helper are rejected before any instance is
                // created.
                if (!DentalScannerHelper.IsAllowedScannerName(this.ScannerName))
                    throw new Exception("ScannerName " + this.ScannerName + " is not possible in this version.");


                scanner = DentalScannerBase.CreateDentalScannerInstance(this.ScannerName);
                if (scanner == null)
                    throw new NullReferenceException("CreateDentalScannerInstance failed, scanner=null");


                // Either version lower than `ScannerManagerVersion1` counts as an invalid
                // installation and is also passed to error reporting.
                if (scanner.ScannerManagerVersion1Base < this.ScannerManagerVersion1) {
                    throw new DentalScannerPluginInvalidInstallationException("Scanner base version mismatch");
                }

                if (scanner.ScannerManagerVersion1Derived < this.ScannerManagerVersion1) {
                    throw new DentalScannerPluginInvalidInstallationException("Scanner derived version mismatch");
                }

            } catch (DentalScannerPluginInvalidInstallationException ex) {
                ErrorReporting.HandleException(new DentalScannerPluginInvalidInstallationException("Scanner plugin is invalid: " + this.ScannerName, ex), true);
                errorMessage = ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex);
                if (scanner != null) {
                    scanner.Dispose();
                    scanner = null;
                }
            } catch (Exception ex) {
                errorMessage = ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex);
                if (scanner != null) {
                    scanner.Dispose();
                    scanner = null;
                }
            }

            if (scanner != null) {
                try {
                    // Network setup runs only when the plugin supports it and a path is present at
                    // index 2; the port comes from index 3, or 0 when absent.
                    if (scanner.IsScannerNetworkPossible && ScannerArguments.Length > 2) {
                        if (ConfigBase.ApplicationSettings.DentalScanner_ShowAPIDebugMessages)
                            MessageBox.Show("scanner.InitScannerInterface:" + this.ScannerName + ". Arg2=" + (string)ScannerArguments[2] + "Arg3= " + ((int)(ScannerArguments.Length > 3 ? ScannerArguments[3] : 0)));

                        // A failed network setup only sets the message and the scanner is still
                        // returned; callers treat the non-empty message as failure.
                        if (!scanner.InitScannerInterfaceParameters(this.ScannerName, (string)ScannerArguments[2], (int)(ScannerArguments.Length > 3 ? ScannerArguments[3] : 0)))
                            errorMessage = ConfigBase.Translation["ScannerInializationFailed"];
                    }

                    if (ConfigBase.ApplicationSettings.DentalScanner_ShowAPIDebugMessages)
                        MessageBox.Show("scanner.InitializeScannerViewer:" + this.ScannerName);

                    // The viewer is initialized with the scene at index 0, which may be null.
                    scanner.InitializeScannerViewer(ScannerArguments[0] as DentalData.Scene);


                } catch (DentalScanner.DentalScannerException ex) {
                    if (ConfigBase.ApplicationSettings.DentalScanner_ShowAPIDebugMessages)
                        MessageBox.Show("scanner.InitializeScanner* failed for " + this.ScannerName + ". " + Environment.NewLine + ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex));

                    if (scanner != null) {
                        scanner.Dispose();
                        scanner = null;
                    }
                    errorMessage = ConfigBase.Translation["ScannerInializationFailed"] + Environment.NewLine + ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex);
                    return null;


                } catch (Exception ex) {
                    ErrorReporting.HandleException(new Exception("scanner.InitializeScannerViewer failed for " + this.ScannerName + ".", ex), false);
                    if (scanner != null)
                        try {
                            scanner.Dispose();
                            scanner = null;
                        } catch (Exception) { }

                    return null;
                }

                if (ConfigBase.ApplicationSettings.DentalScanner_ShowAPIDebugMessages)
                    MessageBox.Show("scanner.InitializeScanner* succeeded for " + this.ScannerName);
            }

            return scanner;
        }

        #region Scanner Plugin .dll-initialization

        /// <summary>
        /// Null until arguments with at least two entries are set, or when index 1 is not a string.
        /// </summary>
        public string ScannerName {
            get {
                if (_ScannerPluginDLLArguments == null || _ScannerPluginDLLArguments.Length < 2)
                    return null;
                return _ScannerPluginDLLArguments[1] as String;
            }
        }

        /// <summary>
        /// First argument should be a valid viewer (or null if scanner doesnt need one)
        /// Arguments[1] is usually a scanner display-name.
        /// Arguments[2] is usually the last active-directory-path or null if no network available.
        /// Arguments[3] is the port on where the scanner connects to. If unknown, use 0.
        /// Null if not yet initialized.
        /// </summary>
        public object[] ScannerArguments {
            get {
                return _ScannerPluginDLLArguments;
            }
            // Once the window is loaded, assigning arguments rebuilds the scanner at once; before
            // that, `SourceInitialized` builds it.
            set {
                _ScannerPluginDLLArguments = value;
                string errorMessage;
                if (IsLoaded) {
                    Scanner = GetScanner(_ScannerPluginDLLArguments, out errorMessage);

                    //3.7
                    if (Scanner == null || !String.IsNullOrEmpty(errorMessage)) {
                        OnScanFinished(TreatmentPath, false, errorMessage);
                        return;
                    }

                    ScanWizard.SetScanner(Scanner);
                    standByControl.Scanner = Scanner;

                    this.UpdateBackgroundImage();
                }
            }

        }
        #endregion

        /// <summary>
        /// Null when there are no arguments or index 0 is not a scene.
        /// </summary>
        private DentalData.Scene Scene {
            get {
                if (_ScannerPluginDLLArguments == null || _ScannerPluginDLLArguments.Length < 1)
                    return null;
                return _ScannerPluginDLLArguments[0] as DentalData.Scene;
            }
        }

        /// <summary>
        /// Places the scanner background bitmap on the scene; it does nothing when there is no
        /// scene or no such bitmap.
        /// </summary>
        private void UpdateBackgroundImage() {
            var scene = Scene;
            if (scene != null) {
                Bitmap image = ConfigBase.Icon.GetBitmap("BackgroundImageScanner", false, null);
                if (image == null) return;
                scene.SetOverlayOrUnderlayImagePosition(false, DentalData.Config.ApplicationSettings.BackgroundImagePosition, image);
            }
        }

        /// <summary>
        /// Marks the window as closing so that later `Close` calls from the wizard or `Shutdown`
        /// are skipped.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e) {
            _windowIsClosing = true;
        }

        private void bSettings_Click(object sender, RoutedEventArgs e) {
        }

        /// <summary>
        /// Stand-by means no project is loaded and the project picker is visible.
        /// </summary>
        private bool IsInStandBy {

            get {
                return this.standByControl.Visibility == System.Windows.Visibility.Visible;
            }
        }
        /// <summary>
        /// In stand-by the close icon hides the application to the tray. Otherwise the user picks
        /// cancel (0), stand-by or abort (1), or close (2).
        /// </summary>
        private void CloseIcon_MouseDown(object sender, RoutedEventArgs e) {
            if (IsInStandBy) {
                DentalConfig.TrayNotifier.Instance.HideApplicationToTray();
                return;
            }

            bool singleInstanceMode = DentalConfig.ConfigBase.ApplicationSettings.IsSingleInstanceModeActivated;
            switch (DentalConfig.MultiMessageBox.Show("ScanManager.ReallyAbortWizard", new String[] { "ScanManager.CancelAbortWizard", singleInstanceMode ? "ScanManager.GotoStandby" : "ScanManager.AbortWizard", "ScanManager.Close" })) {
                case 1:
                    // In single-instance mode, option 1 closes the project with confirmation and
                    // then hides to the tray; declining the confirmation keeps the project open.
                    if (singleInstanceMode) {
                        if (!this.CloseProject(true))
                            return;
                        DentalConfig.TrayNotifier.Instance.HideApplicationToTray();
                        return;
                    }

                    // Outside single-instance mode, aborting is reported as an unsuccessful scan
                    // with a null project name.
                    OnScanFinished(null, false, null);
                    return;
                case 2:
                    this.Shutdown();
                    return;
            }
        }
        /// <summary>
        /// Closes the window and then shuts down the whole application, unless the window is
        /// already closing.
        /// </summary>
        private void Shutdown() {
            if (_windowIsClosing)
                return;
            Close();
            Application.Current.Shutdown();
        }
    }
}
