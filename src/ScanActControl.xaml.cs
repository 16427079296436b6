/*
 * Shows a scanner's live scan state in a WPF user control and relays its scan results to a
 * ScanFinished event. A caller sets Scanner, which configures the progress bar and visible panels,
 * and then calls AttachToScanner to subscribe to the scanner's events. Progress, finish and
 * failure events come in through the handlers, and finish and failure are raised onward as
 * ScanFinished with a ScanState. For intra-oral scanners, the pause/resume command, the hardware
 * buttons and state changes all lead to the same DoPauseScan and DoResumeScan steps.
 * DetachFromScanner, called by the Scanner setter and by Dispose, removes the subscriptions.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalGUIHelper;
using DentalScanner;
using solverenScanManager;
using MaterialDesignThemes.Wpf;

namespace DentalCADScannerControls
{
    /// <summary>
    /// Control to show a "active" representation of a scanner depending on its state.
    /// </summary>
    public partial class ScanActControl : UserControl, IScanActCtrl, IDisposable
    {
        /// <summary>
        /// Current scanner. Replacing it through the Scanner setter detaches the old one first, so
        /// events from a previous scanner stop reaching this control.
        /// </summary>
        private DentalScannerBase _scanner = null;
        private bool isDisposing = false;
        /// <summary>
        /// Time of the last hardware button event. It starts at MinValue, so the first press is
        /// never debounced.
        /// </summary>
        private DateTime _lastClickTime = DateTime.MinValue;

        /// <summary>
        /// Set only by the cancel button after a successful StopScan. The finish handler reads it
        /// to report Cancel instead of Success, and both result handlers reset it.
        /// </summary>
        private bool scanCanceled;


        public ScanActControl()
            : base()
        {
            this.InitializeComponent();
            VisualTreeConfigurator.Walk(this);

            // remove the original command bindings that are defined in XAML
            this.CommandBindings.Clear();

            // bind the application commands to the mapped methods
            this.CommandBindings.Add(new CommandBinding(SingleScanCommands.PauseOrResumeScan, ExecutePauseOrResumeScan, CanExecutePauseOrResumeScan));
            this.CommandBindings.Add(new CommandBinding(SingleScanCommands.ClearScanResults, ExecuteClearScanResults, CanExecuteClearScanResults));

        }

        public bool Pause()
        {
            // With no scanner there is nothing to pause, so this reports success.
            if (null == Scanner)
                return true;
            return Scanner.PauseScan();
        }

        public bool Cancel()
        {
            return false;
        }

        public bool Resume()
        {
            return false;
        }

        public DentalScannerBase Scanner
        {
            get
            {
                return _scanner;
            }
            // The setter only updates the UI for the new scanner. AttachToScanner must still be
            // called to receive its events.
            set
            {
                if (null != _scanner)
                    DetachFromScanner();
                _scanner = value;
                if (null != _scanner)
                    ConfigureUIForScanner();
            }
        }
        public Scene Scene { get; set; }

        public ExtendedScanDefinition ScanDefinition2Scan { get; set; }

        public void AttachToScanner()
        {
            if (null != _scanner)
            {
                _scanner.DentalScannerScanFinished += _scanner_DentalScannerScanFinished;
                _scanner.DentalScannerScanFailed += _scanner_DentalScannerScanFailed;
                _scanner.DentalScannerScanProgressChanged += _scanner_DentalScannerScanProgressChanged;
                // State and button events are only subscribed for intra-oral scanners, matching
                // the scan actions panel shown only for them.
                if (_scanner.IsIntraOralScanner)
                {
                    _scanner.DentalScannerStateChanged += _Scanner_DentalScannerStateChanged;
                    Scanner.DentalScannerButtonEvent += _scanner_DentalScannerButtonEvent;
                    FocusOrActivate();
                }
            }

        }

        /// <summary>
        /// Activates the hosting window if there is one, then the main window, so the main window
        /// is the last one activated.
        /// </summary>
        private void FocusOrActivate()
        {
            Window myOwnWindow = Window.GetWindow(this);
            if (null != myOwnWindow)
            {
                myOwnWindow.Activate();
                myOwnWindow.Focus();
            }
            Application.Current.MainWindow.Activate();
            Application.Current.MainWindow.Focus();
        }

        public void DetachFromScanner()
        {
            if (null != _scanner)
            {
                _scanner.DentalScannerScanFinished -= _scanner_DentalScannerScanFinished;
                _scanner.DentalScannerScanFailed -= _scanner_DentalScannerScanFailed;
                _scanner.DentalScannerScanProgressChanged -= _scanner_DentalScannerScanProgressChanged;
                // Uses the same intra-oral test as AttachToScanner so that it removes exactly the
                // handlers that were added.
                if (_scanner.IsIntraOralScanner)
                {
                    _scanner.DentalScannerStateChanged -= _Scanner_DentalScannerStateChanged;
                    _scanner.DentalScannerButtonEvent -= _scanner_DentalScannerButtonEvent;
                }
            }
        }

        void _scanner_DentalScannerScanProgressChanged(DentalScannerBase scanner, double newValue)
        {
            // Progress from any scanner other than the current one is ignored.
            if (scanner != _scanner)
                return;
            // When progress events are supported, the bar runs from 0 to 1, so a value of 0.25
            // fills a quarter of it.
            this.progressBarScanProgress.Value = newValue;
        }

        private void _scanner_DentalScannerScanFailed(DentalScannerBase scanner, DentalScanDescription dentalScanDescr, Exception exception, object possibleAdditionalInformation)
        {
            OnScanFinished(ScanState.Fail, exception);
            scanCanceled = false;
        }

        private void _scanner_DentalScannerScanFinished(DentalScannerBase scanner, DentalScanDescription dentalScanDescr)
        {
            // A normal finish reports Success with no extra data. After a user cancel it reports
            // Cancel with a ScannerUserCancelException.
            OnScanFinished(scanCanceled
                ? ScanState.Cancel
                : ScanState.Success, scanCanceled
                    ? new ScannerUserCancelException()
                    : null);
            scanCanceled = false;
        }

        /// <summary>
        /// Event type used to subscribe to scan finished events.
        /// </summary>
        public event ScanFinishedHandler ScanFinished;

        /// <summary>
        /// Raised, when the scan finished with success or fail.
        /// </summary>
        protected void OnScanFinished(ScanState state, object addInfoOrNull)
        {
            if (ScanFinished != null)
                ScanFinished(state, addInfoOrNull);
        }


        private void ConfigureUIForScanner()
        {
            if (Scanner.IsProgressEventSupported)
            {
                // Fixed range 0 to 1, so scanner progress values are treated as fractions.
                this.progressBarScanProgress.IsIndeterminate = false;
                this.progressBarScanProgress.Minimum = 0.0;
                this.progressBarScanProgress.Maximum = 1.0;
                this.progressBarScanProgress.Value = 0.0;
            }
            else
            {
                this.progressBarScanProgress.IsIndeterminate = true;
                this.progressBarIndeterminant.Visibility = Visibility.Collapsed;
            }
            // Desktop and intra-oral scanners each show only their own control panel.
            controlContainer.Visibility = Scanner.IsDesktopScanner ? Visibility.Visible : Visibility.Collapsed;

            scanActionsContainer.Visibility = Scanner.IsIntraOralScanner ? Visibility.Visible : Visibility.Collapsed;
        }

        private void buttonCancelScan_Click(object sender, RoutedEventArgs e)
        {
            bool success = false;
            // The HourGlassHolder is disposed as soon as StopScan returns.
            using (new HourGlassHolder())
            {
                success = Scanner.StopScan();
            }
            if (success)
            {
                scanCanceled = true;
                // The scanner's own finish event is not waited for here. The handler is called
                // directly so that ScanFinished reports Cancel right away.
                _scanner_DentalScannerScanFinished(null,null);
            }
        }

        private void _Scanner_DentalScannerStateChanged(DentalScannerBase scanner)
        {
            UpdatePauseResumeButtonState();
        }

        private void UpdatePauseResumeButtonState()
        {
            // Any state other than Working offers Resume and shows the pause tip. A null scanner
            // shows Pause with the button unchecked.
            if (Scanner != null && Scanner.State != ScannerState.Working)
            {
                labelPauseResume.Text = ConfigBase.Translation["ScanManager.ResumeScan"];
                imagePauseResumeScan.Source = ConfigBase.Icon["scanManagerResumeScan"];
                pauseTipContainer.Visibility = Visibility.Visible;
            }
            else
            {
                labelPauseResume.Text = ConfigBase.Translation["ScanManager.PauseScan"];
                imagePauseResumeScan.Source = ConfigBase.Icon["scanManagerPauseScan"];
                pauseTipContainer.Visibility = Visibility.Hidden;
            }

            this.buttonPauseResumeScan.IsChecked = Scanner == null ? false : Scanner.State != ScannerState.Working;

            FocusOrActivate();
        }

        private void ExecutePauseOrResumeScan(object sender, ExecutedRoutedEventArgs e)
        {
            // Working means a press pauses; every other state tries to resume.
            if (Scanner.State == ScannerState.Working)
                DoPauseScan();
            else
                DoResumeScan();
        }

        private void CanExecuteClearScanResults(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (Scanner != null && Scanner.IsIntraOralScanner && Scanner.State == ScannerState.ScanIsAvailable);
        }

        private void CanExecutePauseOrResumeScan(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (Scanner != null && Scanner.IsIntraOralScanner);
            e.CanExecute = true;
        }


        private void ExecuteClearScanResults(object sender, ExecutedRoutedEventArgs e)
        {
            Scanner.DiscardScan();
        }

        private void DoPauseScan()
        {
            Scanner.PauseScan();
        }

        private void DoResumeScan()
        {
            // Resuming is only attempted when the scanner is not already working.
            if (Scanner.State != ScannerState.Working)
            {
                // When this setting is on, recorded scan data is replayed in place of a real scan
                // start.
                if (Config.ApplicationSettings.ScanManagerUseRecordedScanDataForScanning)
                {
                    Scanner.SimulateScanningForDebugging();
                    return;
                }
                DentalScanDescription desc = null;
                // Without a ScanDefinition2Scan, the scan starts with a null description.
                if (null != ScanDefinition2Scan)
                {
                    desc = new DentalScanDescription
                    {
                        ScanType = ScanDefinition2Scan.Strategy,
                        ScanDataType = ScanDefinition2Scan.ScanDataType,
                        Teeth = ScanDefinition2Scan.Teeth
                    };
                }
                // A start failure is shown to the user and not rethrown, so a button or command
                // press never throws from here.
                try
                {
                    Scanner.StartScan(desc);
                }
                catch (Exception ex)
                {
                    SolverenMessageBox.Show(ConfigBase.Translation["ScanManager.ErrorResumeScan"] + Environment.NewLine + ex.Message, "", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void _scanner_DentalScannerButtonEvent(DentalScannerBase scanner, ScannerKey key, bool? downEvent_false_upEvent_true)
        {
            DateTime now = DateTime.Now;
            // Debounce: a press that comes sooner than the configured time after the previous
            // press is dropped, and it still restarts the timer. For example, with a 500 ms
            // setting, presses at 0, 300 and 700 ms handle only the first, because 700 − 300 = 400
            // is still under 500.
            if ((now - _lastClickTime).Ticks / TimeSpan.TicksPerMillisecond < ConfigBase.ApplicationSettings.IgnoreButtonClickAfterClickForMilliseconds)
            {
                _lastClickTime = now;
                return;
            }
            _lastClickTime = now;

            // The check comes after the debounce, so presses from another scanner still update the
            // timer.
            if (scanner != Scanner)
                return;

            switch (key)
            {
                case ScannerKey.PauseResumeButton:
                    if (Scanner.State == ScannerState.Working)
                        DoPauseScan();
                    else
                        DoResumeScan();
                    break;
                case ScannerKey.ScanButton:
                    // The scan button starts or resumes from ScanIsAvailable or
                    // NothingScannedInCurrentSession and pauses while Working. Any other state
                    // shows a notification.
                    if (Scanner.State == ScannerState.ScanIsAvailable || Scanner.State == ScannerState.NothingScannedInCurrentSession)
                        DoResumeScan();
                    else if (Scanner.State == ScannerState.Working)
                        DoPauseScan();
                    else
                        SolverenNotification.Show("InvalidState " + key.ToString(), ConfigBase.Translation["Title.Information"], MessageBoxImage.Information, isCancelable: true);
                    break;
            }
        }

        public void Dispose()
        {
            // The flag makes repeated Dispose calls detach only once. _scanner itself is kept.
            if (!isDisposing)
            {
                isDisposing = true;
                DetachFromScanner();
            }
        }
    }
}
