/*
 * Runs one scan step of a wizard and turns the scanner's result into a captured scan part. Launch
 * hands the scene, scan definition and scanner to scanActControl and subscribes to its
 * ScanFinished event. It then either replays recorded data or chooses a view, may reset tilted
 * axes, and starts the scan. Every outcome goes through scanActControl_ScanFinished: it restores a
 * flag Launch may have overridden, unsubscribes, and reports success or failure to the base step.
 * For intra-oral scanners, Apply stops the scan itself and sends a Success into that same handler;
 * Reject and Dispose only detach.
 */
using System;
using System.Windows;
using System.IO;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalConfig;
using DentalConfig.ScanManager;
using DentalConfig.Utils;
using DentalScanner;
using solverenScanManager.Model;

namespace DentalCADScannerControls
{
    /// <summary>
    /// Interaction logic for ScanTakingControl.xaml
    /// </summary>
    public partial class ScanTakingControl : IScanStepControl
    {
        public ScanTakingControl()
        {
            InitializeComponent();
            VisualTreeConfigurator.Walk(this);
        }

        public override void Reject()
        {
            scanActControl.ScanFinished -= scanActControl_ScanFinished;
            scanActControl.DetachFromScanner();
        }

        #region IDisposable
        private bool isDisposed = false;
        public override void Dispose()
        {
            if (!isDisposed)
            {
                isDisposed = true;
                scanActControl.ScanFinished -= scanActControl_ScanFinished;
                scanActControl.DetachFromScanner();
                GC.SuppressFinalize(this);
            }
        }
        #endregion

        private bool? _furtherScansRequiredBackup = null;

        public bool UserMightHaveTiltedAxes { get; set; }

        public override void Launch()
        {
            // Back and Next are enabled only for intra-oral scanners, which matches Apply, since
            // Apply only stops a scan for that kind of scanner.
            WizardControlsHost.IsBackButtonEnabled = Scanner.IsIntraOralScanner;
            WizardControlsHost.IsNextButtonEnabled = Scanner.IsIntraOralScanner;
            CapturedScanParts.HideAll();

            scanActControl.Scene = Scene;
            scanActControl.ScanDefinition2Scan = ScanDefinition2Scan;
            scanActControl.Scanner = Scanner;
            scanActControl.AttachToScanner();
            scanActControl.ScanFinished += scanActControl_ScanFinished;

            // A scan starts only from a stopped scanner. In any other state the step fails at once
            // with the translated "ScannerNotStopped" message.
            if (Scanner.IsStopped)
            {
                // When recorded scan data is configured, the scanner only simulates a scan. No
                // description is built, no view or axes are set, and the start result is not
                // checked.
                if (DentalData.Config.ApplicationSettings.ScanManagerUseRecordedScanDataForScanning)
                {
                    Scanner.SimulateScanningForDebugging();
                }
                else
                {
                    DentalScanner.DentalScanDescription description = Utils.ScanManagerHelper.ToScanDescription(ScanDefinition2Scan);
                    // Arch records are viewed from the front. Every other scan type is viewed from
                    // the top.
                    if (description.ScanType == ScanType.ArchRecord)
                    {
                        Scanner.SetViewFromFront(true);
                    }
                    else
                    {
                        Scanner.SetViewFromTop(true);
                    }

                    // Axes are reset only on desktop scanners, only when a definition is present,
                    // and only when its strategy is not a registration type. Clearing the flag
                    // keeps later steps from resetting the axes again.
                    if (Scanner.IsDesktopScanner && UserMightHaveTiltedAxes && ScanDefinition2Scan != null && !ScanTypeCollection.Registration.Contains(ScanDefinition2Scan.Strategy))
                    {
                        Scanner.ResetAxisPositions(false);
                        UserMightHaveTiltedAxes = false;
                    }
                    bool started = false;
					try
					{
                        // For contact-point scans, the definition's own
                        // FurtherScansRequiredInSameModel is saved and replaced by the
                        // description's value for the time of the scan.
                        // scanActControl_ScanFinished writes the saved value back.
                        if (ConfigBase.ApplicationSettings.ScanManagerContactPointScanningStepEnabled && Scanner.IsContactPointScanningSupported && description.ScanType == ScanType.ContactPoint)
                        {
                            _furtherScansRequiredBackup = ScanDefinition2Scan.FurtherScansRequiredInSameModel;
                            ScanDefinition2Scan.FurtherScansRequiredInSameModel = description.FurtherScansRequiredInSameModel;
                        }
                        started = Scanner.StartScan(description);
					}
					catch (Exception ex)
					{
                        // Scanner exceptions are shown to the user with the scanner name. Any
                        // other exception is wrapped and passed to ErrorReporting.
                        if (ex is DentalScannerException)
                        {
                            SolverenMessageBox.Show(ConfigBase.Translation.StringFormat("StartScanFailed", Scanner == null ? "null" : Scanner.ScannerName, ex.GetExceptionMessageIncludingInnerExceptions()));
                        }
                        else
                        {
                            ErrorReporting.HandleException(new DentalScannerException("ScartScanFailed " + Scanner.ScannerName, ex), false);
                        }
                        started = false;
					}
                    // On a failed start, the handler is called directly with Cancel. The step then
                    // fails as a user cancel, and any saved flag value is still restored.
                    if (!started)
                    {
                        scanActControl.DetachFromScanner();
                        scanActControl.ScanFinished -= scanActControl_ScanFinished;
                        scanActControl_ScanFinished(ScanState.Cancel, null);
                    }
                }
            }
            else
            {
                OnScanStepFailed(new DentalScannerException(ConfigBase.Translation["ScannerNotStopped"]));
            }
        }

        /// <summary>
        /// Receives the end of a scan, whether from scanActControl, from a failed start in Launch,
        /// or from Apply. It must run before the step reports its result, because the saved flag
        /// value is restored here.
        /// </summary>
        private void scanActControl_ScanFinished(ScanState scanState, object addInfoOrNull)
        {
            if (_furtherScansRequiredBackup != null)
            {
                ScanDefinition2Scan.FurtherScansRequiredInSameModel = _furtherScansRequiredBackup.Value;
            }

            // Unsubscribing and detaching first means one scan is reported once. The
            // retrieval-error branch below attaches again on purpose.
            scanActControl.ScanFinished -= scanActControl_ScanFinished;
            scanActControl.DetachFromScanner();

            switch (scanState)
            {
                case ScanState.Cancel: OnScanStepFailed(new ScannerUserCancelException()); break;
                case ScanState.Success:
                {
                    List<ViewerObject> scan_results = null;
                    try
                    {
                        scan_results = GetCurrentPointCloudFromScanner();
                    }
                    catch (Exception ex)
                    {
                        // If the point cloud cannot be read, desktop scanners and scanners whose
                        // name contains "testscanner" fail the step. Other scanners show the
                        // error, subscribe and attach again, so the step stays open for another
                        // try.
                        if (Scanner.IsDesktopScanner || Scanner.ScannerName.ToLowerInvariant().Contains("testscanner"))
                        {
                            OnScanStepFailed(ex);
                        }
                        else
                        {
                            SolverenMessageBox.Show(ConfigBase.Translation.StringFormat("ScanDataRetrievalError", ex.Message));
                            scanActControl.ScanFinished += scanActControl_ScanFinished;
                            scanActControl.AttachToScanner();
                        }
                        return;
                    }
                    // A debug copy is written only for a single object that has vertices but no
                    // triangles, and only when debug output is enabled.
                    if (scan_results.Count == 1 && scan_results[0].TriangleCount == 0 && scan_results[0].VertexCount > 0 && ConfigBase.ApplicationSettings.DentalScanner_WriteDebugOutput.GetValueOrDefault())
                    {
                        // The copy is only written when CustomerID is 0, or when neither
                        // CustomerPPU nor CustomerOutputEncrypted is set.
                        if (Viewer.CustomerID == 0 || (!Viewer.CustomerPPU && !Viewer.CustomerOutputEncrypted))
                        {
                            try
                            {
                                if (!Directory.Exists(ConfigBase.ApplicationSettings.DentalScanner_WriteDebugOutputDirectory))
                                {
                                    Directory.CreateDirectory(ConfigBase.ApplicationSettings.DentalScanner_WriteDebugOutputDirectory);
                                }
                                // The file name is the definition's Debug_FileName with the
                                // point-cloud extension, and it is saved as binary STL into the
                                // debug directory, which is created first if needed.
                                string debugPointCloudFile = Path.Combine(ConfigBase.ApplicationSettings.DentalScanner_WriteDebugOutputDirectory, Path.ChangeExtension(ScanDefinition2Scan.Debug_FileName, DentalProjectNaming.POINT_CLOUD_EXT));
                                scan_results[0].SaveToFile(MeshFileFormat.BinarySTL, debugPointCloudFile);
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("ErrorStoringDebugPointCloud\r\n" + ex.GetExceptionMessageIncludingInnerExceptions());
                            }
                        }
                    }
                    // The whole result list becomes one ForCutting scan part. It is added before
                    // the step reports that it has finished.
                    Model.ScanPart sp = new Model.ScanPart(scan_results, Model.ScanPartType.ForCutting);
                    CapturedScanParts.Add(sp);

                    OnScanStepFinished();
                    break;
                }
                // Any other state fails the step with addInfoOrNull, which is passed as null when
                // it is not an Exception.
                default: OnScanStepFailed(addInfoOrNull as Exception); break;
            }
        }

        /// <summary>
        /// Only intra-oral scanners act here. StopScan runs behind an hourglass cursor, and its
        /// result is then handled as a Success, just as a finished scan would be.
        /// </summary>
        public override void Apply()
		{
            if (Scanner.IsIntraOralScanner)
            {
                using (new HourGlassHolder())
                {
                    Scanner.StopScan();
                }
                scanActControl_ScanFinished(ScanState.Success, null);
            }
        }
    }
}
