/*
 * Drives the calibration wizard as a small state machine over CalibrationWizardStep. RunWizard
 * snapshots the host panel's children, resets to None and shows the first step control. When a
 * step raises ScanStepFinished, RunWizard(false) shows the next control from GetNextControl; when
 * none is left, DiscardScan is called and WizardHasFinished is raised. A step failure, or Back
 * through LaunchPreviousStep, raises WizardHasFailed with a translated message or
 * UserCancelationMarker. Both endings put the snapshotted children back into the host panel. Step
 * events are unsubscribed from the current control before the next one is shown.
 */
using System;
using System.Collections.Generic;
using DentalConfig;
using DentalConfig.Utils;
using System.Windows;
using DentalData;
using DentalBaseDotNet;
using DentalScanner;
using System.Threading;
using System.Windows.Threading;
using System.Windows.Controls;
using DentalCADScannerControls.Model;

namespace DentalCADScannerControls
{
    /// <summary>
    /// skipScanning is always false when raised from this class.
    /// </summary>
    public delegate void WizardHasFinishedHandler(bool skipScanning);
    public delegate void WizardHasFailedHandler(string message);

    public class CalibrationWizardManager : IDisposable
    {
        public event WizardHasFinishedHandler WizardHasFinished;
        public event WizardHasFailedHandler WizardHasFailed;

        public const string RENDER_MATERIAL_NAME = "ScanMaterial";
        /// <summary>
        /// Passed as the failure message for user cancellations and for Back, so subscribers can
        /// tell a cancel from an error by comparing strings.
        /// </summary>
        public const string UserCancelationMarker = "ScannerUserCancelException";

        private IWizardControlsHost WizardControlsHost { get; set; }
        public Scene Scene { get; set; }
        public DentalScannerBase Scanner { get; set; }

        /// <summary>
        /// Dispose disposes every control held here and then clears it.
        /// </summary>
        private Dictionary<ScanPartType, IScanStepControl> _controlCache = new Dictionary<ScanPartType, IScanStepControl>();

        private IScanStepControl _scanStepControl;

        /// <summary>
        /// Starts at None. GetNextControl advances it and Dispose sets it back to None.
        /// </summary>
        private CalibrationWizardStep _currentStep = CalibrationWizardStep.None;
        public CalibrationWizardStep CurrentStep
        {
            get { return _currentStep; }
            private set
            {
                _currentStep = value;
            }
        }

        /// <summary>
        /// False until calibration has been passed. For example, during CameraAjustment it returns
        /// false, and once the step is Finished it returns true.
        /// </summary>
        public bool CanContinueOffline
        {
            get
            {
                switch (CurrentStep)
                {
                    case CalibrationWizardStep.None:
                    case CalibrationWizardStep.CameraAjustment:
                    case CalibrationWizardStep.Calibration:
                        return false;
                    default:
                        return true;
                }
            }
        }

        public CalibrationWizardManager(IWizardControlsHost wizardHostControl, Scene scene, DentalScannerBase scanner)
        {
           
            this.Scene = scene;
            this.WizardControlsHost = wizardHostControl;
            this.Scanner = scanner;
 
        }

        /// <summary>
        /// Next is routed to the active step's Apply, and the step decides whether to raise
        /// ScanStepFinished. Does nothing when no step has been attached.
        /// </summary>
        public void LaunchNextStep()
        {
            if (_scanStepControl != null)
            {
                _scanStepControl.Apply();
            }
        }

        /// <summary>
        /// Back ends the whole wizard as a user cancel instead of returning to an earlier step: the
        /// step rejects, its handlers are detached, and WizardHasFailed gets the marker.
        /// </summary>
        public void LaunchPreviousStep()
        {
            if (_scanStepControl != null)
            {
                _scanStepControl.Reject();
            }
            DetachScanStepControl();
           
            OnWizardHasFailed(CalibrationWizardManager.UserCancelationMarker);
        }

        /// <summary>
        /// Snapshot of the host panel's children taken by the public RunWizard and put back by
        /// RestoreOnFinished. It is null until RunWizard is first called.
        /// </summary>
        List<UIElement> _coll;

        public void RunWizard()
        {
            _coll = new List<UIElement>();
            foreach(UIElement elem in WizardControlsHost.ControlHost.Children)
            {
                _coll.Add(elem);
            }

            // Passing true returns CurrentStep to None, so the first step is chosen again.
            RunWizard(true);
        }

        private void RunWizard(bool reset)
        {
            // Steps advancing after a finished step pass false, so CurrentStep keeps its value and
            // GetNextControl moves forward.
            if(reset)
                Dispose(); // reset everything

            WizardControlsHost.RestoreViewAfterEnforceImageInDefPresenter();

            WizardControlsHost.ControlHost.Children.Clear();
            VisualTreeConfigurator.DoWPFRedrawEvents();
            // GetNextControl changes CurrentStep as a side effect, so it is called exactly once
            // per shown step.
            IScanStepControl nextControl = GetNextControl();
            
            if (nextControl != null)
            {
                WizardControlsHost.ControlHost.Children.Add(nextControl);
                VisualTreeConfigurator.DoWPFRedrawEvents();

                // Attach to next step events
                nextControl.ScanStepFinished += nextControl_ScanStepFinished;
                nextControl.ScanStepFailed += nextControl_ScanStepFailed;

                // Recorded before Launch, so a failure raised during Launch reports this control's
                // type name and detaches its handlers.
                _scanStepControl = nextControl;
                nextControl.VerticalAlignment = System.Windows.VerticalAlignment.Center;

                // Five redraw passes with a 10 ms sleep each hold the UI thread for about 50 ms
                // before the window is activated.
                for (int i = 0; i < 5; i++)
                {
                    VisualTreeConfigurator.DoWPFRedrawEvents();
                    Thread.Sleep(10); // let the app window restore and repaint its content
                }

                FocusOrActivate();
                try
                {
                    using (new HourGlassHolder())
                    {
                        nextControl.Launch();
                    }
                }
                catch (Exception ex)
                {
                    // An exception thrown by Launch is handled the same way as a ScanStepFailed
                    // raised by the step itself.
                    nextControl_ScanStepFailed(ex);
                }
            }
            else
            {
                // A null control means CurrentStep has just become Finished.
                Scanner.DiscardScan();
                 OnWizardHasFinished();
            }

            
        }

        /// <summary>
        /// Activates the window that hosts the panel and then the application's main window. When
        /// these differ, the main window is activated last.
        /// </summary>
        private void FocusOrActivate()
        {
            if (WizardControlsHost is null || WizardControlsHost.ControlHost is null)
                return;

            var window = Window.GetWindow(WizardControlsHost.ControlHost);

            if (window != null)
            {
                window.Activate();
                window.Focus();
            }

            Application.Current.MainWindow.Activate();
            Application.Current.MainWindow.Focus();
        }

        protected void OnWizardHasFinished()
        {
            // Restoring comes before the event, so subscribers already see the original panel
            // children.
            RestoreOnFinished();

            if (WizardHasFinished != null)
                WizardHasFinished(false);
        }

        protected void OnWizardHasFailed(string message)
        {
            RestoreOnFinished();

            if (WizardHasFailed != null)
                WizardHasFailed(message);
        }

        private void RestoreOnFinished()
        {

            WizardControlsHost.ControlHost.Children.Clear();
            if(_coll != null)
            {
                foreach (UIElement elem in _coll)
                {
                    WizardControlsHost.ControlHost.Children.Add(elem);
                }
            }
        }

        /// <summary>
        /// Maps the exception to the message for WizardHasFailed. A cancel exception gives the
        /// marker. A DentalScannerException gives a translated text with the step's type name and
        /// the message chain. A null exception gives the same text with an empty detail. Any other
        /// exception goes to ErrorReporting, and the message stays null.
        /// </summary>
        private void nextControl_ScanStepFailed(Exception ex)
        {
            string msg = null;
            if(ex != null)
            {
                if(ex is ScannerUserCancelException)
                {
                    msg = CalibrationWizardManager.UserCancelationMarker;
                }
                else if (ex is DentalScannerException)
                {
                    msg = ConfigBase.Translation.StringFormat("ScanManagerUnknownError", _scanStepControl == null ? "null" : _scanStepControl.GetType().Name, ex.GetExceptionMessageIncludingInnerExceptions());
                }
                else
                {
                    ErrorReporting.HandleException(new DentalScannerException("SingleScanFailed:" + this.Scanner.ScannerName + ":" + (this._scanStepControl == null ? "" : _scanStepControl.GetType().Name), ex));
                }
            }
            else
            {
                msg = ConfigBase.Translation.StringFormat("ScanManagerUnknownError", _scanStepControl == null ? "null" : _scanStepControl.GetType().Name, "");
            }

            // The handlers are detached and the step disposed before the failure is raised.
            DetachScanStepControl();
            _scanStepControl.Dispose();
            _scanStepControl = null;
            OnWizardHasFailed(msg);
        }

        /// <summary>
        /// The next step is shown at once. With ScanManagerAutoRun set and Next enabled after its
        /// Launch, Next is also pressed automatically.
        /// </summary>
        private void nextControl_ScanStepFinished()
        {
            DetachScanStepControl();

            RunWizard(false);

            if(_scanStepControl != null)
            {
                if (Config.ApplicationSettings.ScanManagerAutoRun)
                {
                    if(this.WizardControlsHost.IsNextButtonEnabled)
                    {
                        LaunchNextStep();
                    }
                }
            }
        }


        /// <summary>
        /// Only unsubscribes; _scanStepControl keeps its reference.
        /// </summary>
        private void DetachScanStepControl()
        {
            if (this._scanStepControl != null)
            {
                this._scanStepControl.ScanStepFinished -= nextControl_ScanStepFinished;
                this._scanStepControl.ScanStepFailed -= nextControl_ScanStepFailed;
            }
        }

        /// <summary>
        /// The order is camera adjustment, which appears only if the scanner supports it, then
        /// calibration, then null, which marks the wizard finished. Each call advances CurrentStep.
        /// </summary>
        IScanStepControl GetNextControl()
        {
            // Every new control gets the same Scene, Scanner and host. Once Finished, every
            // further call keeps Finished and returns null.
            if (CurrentStep == CalibrationWizardStep.None && Scanner.ScannerSupportsModelAdjustmentOverCamera)
            {
                CameraAjustmentControl cac = new CameraAjustmentControl()
                {
                    Scene = this.Scene,
                    Scanner = this.Scanner,
                    WizardControlsHost = WizardControlsHost
                };

                CurrentStep = CalibrationWizardStep.CameraAjustment;
                return cac;
            }
            else if (CurrentStep == CalibrationWizardStep.None || CurrentStep == CalibrationWizardStep.CameraAjustment)
            {
                CalibrationControl cc = new CalibrationControl()
                {
                    Scene = this.Scene,
                    Scanner = this.Scanner,
                    WizardControlsHost = WizardControlsHost
                };

                CurrentStep = CalibrationWizardStep.Calibration;
                return cc;
            }
            else
            {
                CurrentStep = CalibrationWizardStep.Finished;
                return null;
            }
        }

        /// <summary>
        /// Afterwards the manager can be used again, and the next RunWizard starts from None.
        /// </summary>
        public void Reset()
        {
            Dispose();
        }

        /// <summary>
        /// Does not touch the host panel or the event subscribers.
        /// </summary>
        public void Dispose()
        {
            CurrentStep = CalibrationWizardStep.None;

            if (_controlCache != null)
            {
                foreach (IScanStepControl control in _controlCache.Values)
                {
                    control.Dispose();
                }
                _controlCache.Clear();
            }
        }
    }
}
