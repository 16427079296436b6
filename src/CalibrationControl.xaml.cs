/*
 * Runs the scanner calibration step of the wizard. Launch disables Back and Next, flushes pending
 * redraws and queues DoCalibration on the dispatcher, so the control is painted before calibration
 * starts. DoCalibration sets up the progress bar in one of two ways: as a 0 to 1 bar fed by the
 * scanner's progress event, or as indeterminate when the scanner reports no progress. It then
 * calls Calibrate and reports the outcome through the inherited OnScanStepFinished or
 * OnScanStepFailed. The progress handler stays attached only while Calibrate runs.
 */
using System;
using System.Windows.Threading;
using DentalScanner;
using System.Windows.Controls;
using DentalData;
using System.Windows;
using DentalConfig;
using System.Windows.Media.Animation;
using DentalGUIHelper;
using DentalConfig.Utils;
using DentalCADScannerControls.Model;

namespace DentalCADScannerControls
{
    /// <summary>
    /// Interaction logic for CalibrationControl.xaml
    /// </summary>
    public partial class CalibrationControl : IScanStepControl
    {
        public CalibrationControl()
        {
            InitializeComponent();

            // The cancel button starts hidden, and nothing in this class makes it visible again.
            buttonCancelCalibration.Visibility = Visibility.Hidden;

            VisualTreeConfigurator.Walk(this);
        }


        public override void Launch()
        {
            WizardControlsHost.IsBackButtonEnabled = false;
            WizardControlsHost.IsNextButtonEnabled = false;

            VisualTreeConfigurator.DoWPFRedrawEvents();
            // BeginInvoke returns at once, so Launch finishes (and the caller's hourglass is
            // released) before DoCalibration runs on the UI thread.
            Dispatcher.BeginInvoke(new Action(DoCalibration));
        }

        private void DoCalibration()
        {
            bool success = false;
            Exception exception = null;

            if (Scanner.IsCalibrationProgressSupported)
            {
                // The scanner's progress value is written straight into Value, so the range 0 to 1
                // treats it as a fraction: 0.5 shows a half-filled bar.
                progressBarCalibrationProgress.IsIndeterminate = false;
                progressBarCalibrationProgress.Minimum = 0.0;
                progressBarCalibrationProgress.Maximum = 1.0;
                progressBarCalibrationProgress.Value = 0.0;

                Scanner.DentalScannerScanProgressChanged += Scanner_DentalScannerScanProgressChanged;
            }
            else
            {
                progressBarCalibrationProgress.IsIndeterminate = true;
                progressBarIndeterminant.Visibility = Visibility.Collapsed;
            }

            try
            {
                // Any result other than success becomes a translated DentalScannerException, so
                // the failure path below never gets a null exception.
                if (Scanner.Calibrate() == DentalScanner.CalibrationState.DentalScannerCalibrationSucceeded)
                {
                    success = true;
                }
                else
                {
                    exception = new DentalScanner.DentalScannerException(ConfigBase.Translation["ScanManager.OperationFailed"]);
                }
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            finally
            {
                // remove event handler
                if (Scanner.IsCalibrationProgressSupported)
                {
                    Scanner.DentalScannerScanProgressChanged -= Scanner_DentalScannerScanProgressChanged;
                }
            }

            // Reporting happens after the finally block, so the progress handler is already
            // detached when the host reacts to the result.
            if (success)
            {
                OnScanStepFinished();
            }
            else
            {
                OnScanStepFailed(exception);
            }
        }

        private void Scanner_DentalScannerScanProgressChanged(DentalScannerBase scanner, double newValue)
        {
            // Progress raised for any scanner instance other than this step's Scanner is ignored.
            if (scanner != Scanner)
                return;

            progressBarCalibrationProgress.Value = newValue;
        }

        public override void Dispose()
        {

        }

        private void buttonCancelCalibration_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}
