/*
 * Runs one wizard step that lets the user add contact-point scans to the model and then hand the
 * collected data on. Launch enables navigation and forces the contact-point image. Each add-scan
 * click starts an infinite mesh scan through the embedded scan control. The scan control's finish
 * event undoes that wiring and stores a successful result in the last captured part. Apply reads
 * the scanner's current cloud, adds it as a cutting part, restores the view and reports the step
 * finished; the finish button raises a separate event.
 */
using DentalConfig;
using DentalConfig.Utils;
using DentalScanner;
using solverenScanManager.Model;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using DentalBaseDotNet;
using DentalCADScannerControls.Model;
using Environment = System.Environment;

namespace DentalCADScannerControls
{
    public partial class ContactPointScanningControl : IScanStepControl, IDisposable
    {
        /// <summary>
        /// Both arrows are kept only while a scan is starting or running. If the start fails they
        /// are disposed; when the scan ends they are given to the viewer with a removal delay and
        /// released here.
        /// </summary>
        private ArrowObject prevArrow;
        private ArrowObject newArrow;
        private bool isDisposed;

        public ContactPointScanningControl()
        {
            InitializeComponent();
            VisualTreeConfigurator.Walk(this);

            this.scanActControl.Visibility = Visibility.Collapsed;
        }

#region IScanStepControl Members

        public override void Launch()
        {
            this.WizardControlsHost.IsBackButtonEnabled = true;
            this.WizardControlsHost.IsNextButtonEnabled = true;
            WizardControlsHost.EnforceShowImageInDefPresenter("scanManagerContactPoints");
        }

        public override void Apply()
        {
            // Check if we can finish now
            List<ViewerObject> cumulatedScans = null;
            // If reading the cloud throws, Apply stops after raising OnScanStepFailed. Reset and
            // OnScanStepFinished do not run, so the enforced image stays in place.
            try
            {
                cumulatedScans = this.GetCurrentPointCloudFromScanner();
            }
            catch (Exception ex)
            {
                this.OnScanStepFailed(new DentalScannerException(ConfigBase.Translation["ErrorGettingAdditionalScans"], ex));
                return;
            }

            if (cumulatedScans != null)
            {
                foreach (ViewerObject vo in cumulatedScans)
                {
                    // Accelerators are built only for objects that have triangles. Objects with a
                    // TriangleCount of 0 are added unchanged.
                    if (vo.TriangleCount > 0)
                    {
                        vo.InitMeshAccelerators();
                    }
                }

                // When the scanner returns null, no part is added, but the view is still reset and
                // the step still finishes.
                this.CapturedScanParts.Add(new ScanPart(cumulatedScans, ScanPartType.ForCutting));
            }

            Reset();

            OnScanStepFinished();
        }

        public override void Reject()
        {
            Reset();
        }

        public void Reset()
        {
            WizardControlsHost.RestoreViewAfterEnforceImageInDefPresenter();
        }

#endregion

#region Eventhandler

        private void buttonAddScan_Click(object sender, RoutedEventArgs e)
        {
            DentalScanDescription nextScan = new DentalScanDescription();
            nextScan.ScanDefinition = this.ScanDefinition2Scan;
            nextScan.ScanType = solverenScanManager.Model.ScanType.Infinite;
            nextScan.ScanDataType = solverenScanManager.Model.ScanDataType.Mesh;
            nextScan.FurtherScansRequiredInSameModel = ScanDefinition2Scan.FurtherScansRequiredInSameModel;
            nextScan.Teeth = ScanDefinition2Scan.Teeth;

            // The scan control gets its scene, definition and scanner before AttachToScanner. The
            // handler is subscribed before StartScan so it is already in place when the scan
            // reports completion.
            this.scanActControl.Scene = this.Scene;
            this.scanActControl.ScanDefinition2Scan = this.ScanDefinition2Scan;
            this.scanActControl.Scanner = this.Scanner;
            this.scanActControl.AttachToScanner();
            this.scanActControl.ScanFinished += new ScanFinishedHandler(scanActControl_ScanFinished);

            if (!this.Scanner.StartScan(nextScan))
            {
                // Removing a newly created delegate works because delegate removal matches on
                // target and method. Without this removal, the next click would add a second
                // subscription, and the handler would then run twice per scan.
                this.scanActControl.ScanFinished -= new ScanFinishedHandler(scanActControl_ScanFinished);
                SolverenMessageBox.Show(ConfigBase.Translation["ScanFromThisViewNotPossible"]);
                if (this.newArrow != null)
                {
                    this.newArrow.Dispose();
                }
                this.newArrow = null;
                if (this.prevArrow != null)
                {
                    this.prevArrow.Dispose();
                }
                this.prevArrow = null;
            }
            else
            {
                // While a scan runs, navigation is blocked and the add button is replaced by the
                // scan control. scanActControl_ScanFinished restores all four settings.
                this.WizardControlsHost.IsNextButtonEnabled = false;
                this.WizardControlsHost.IsBackButtonEnabled = false;
                this.buttonAddScan.Visibility = Visibility.Collapsed;
                this.scanActControl.Visibility = Visibility.Visible;
            }
        }

        private void scanActControl_ScanFinished(ScanState scanState, object addInfoOrNull)
        {
            // Detaching and unsubscribing first leaves the control unwired, so the next add-scan
            // click can wire it again exactly once.
            this.scanActControl.DetachFromScanner();
            this.scanActControl.ScanFinished -= new ScanFinishedHandler(scanActControl_ScanFinished);

            this.WizardControlsHost.IsNextButtonEnabled = true;
            this.WizardControlsHost.IsBackButtonEnabled = true;

            this.buttonAddScan.Visibility = Visibility.Visible;
            this.scanActControl.Visibility = Visibility.Collapsed;

            this.buttonAddScan.Visibility = Visibility.Visible;

            // The arrows are not disposed here. With the 2000 setting, the viewer removes each one
            // two seconds later, and clearing the fields hands ownership over.
            if (this.newArrow != null)
            {
                this.newArrow.NumberOfMillisecondsUntilObjectIsRemovedFromViewer = 2000;
                this.newArrow = null;
            }
            if (this.prevArrow != null)
            {
                this.prevArrow.NumberOfMillisecondsUntilObjectIsRemovedFromViewer = 2000;
                this.prevArrow = null;
            }
            
            string message = null;

            switch (scanState)
            {
                case ScanState.Fail:
                    message = ConfigBase.Translation["ContactPointScanFailed"];
                    // A failure that carries an exception adds that exception's messages, inner
                    // ones included, on a new line below the translated text.
                    if (addInfoOrNull is Exception)
                    {
                        message += Environment.NewLine + ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(addInfoOrNull as Exception);
                    }
                    MultiMessageBox.Show(message, new string[] { "Ok" });
                    break;

                case ScanState.Success:
                    // A successful scan replaces the mesh data of CapturedScanParts.Tail instead
                    // of adding a new part. A null result is reported with the same message as a
                    // failed scan.
                    List<ViewerObject> scanResult = null;
                    scanResult = this.GetCurrentPointCloudFromScanner();
                    if (scanResult != null)
                    {
                        this.CapturedScanParts.Tail.MeshData = scanResult;
                    }
                    else
                    {
                        message = ConfigBase.Translation["ContactPointScanFailed"];;
                        MultiMessageBox.Show(message, new string[] { "Ok" });
                    }
                    break;
            }
        }

#endregion
        
#region Events

		public event ContactPointScanFinishedHandler ContactPointScanFinished;

		protected virtual void OnContactPointScanFinished()
		{
			// This event is raised only by the finish button, and the null check skips it when
			// nothing is subscribed.
			if (ContactPointScanFinished != null)
				ContactPointScanFinished();
		}

        private void buttonFinish_Click(object sender, RoutedEventArgs e)
        {
            OnContactPointScanFinished();
        }

        #endregion

        #region IDisposable Members

        public override void Dispose()
        {
            // The flag turns repeated calls into no-ops. Dispose only suppresses finalization and
            // releases nothing else.
            if (!this.isDisposed)
            {
                this.isDisposed = true;
                GC.SuppressFinalize(this);
            }
        }

#endregion
    }
}
