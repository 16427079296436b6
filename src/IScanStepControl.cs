/*
 * Provides the common base for wizard scan-step controls. Subclasses read Scene,
 * ScanDefinition2Scan, CapturedScanParts, Scanner and WizardControlsHost in Launch and Apply, so
 * the host must set these properties before calling them. A step reports its outcome through
 * ScanStepFinished or ScanStepFailed, which it raises through the protected On… helpers. It can
 * also announce a mesh it is about to write through ScanStepWritesViewerObject.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using solverenScanManager;
using DentalData;
using DentalCADScannerControls.Model;
using DentalScanner;
using DentalBaseDotNet;
namespace DentalCADScannerControls
{
    public delegate void ScanStepFinishedHandler();
    public delegate void ScanStepFailedHandler(Exception ex);


    public class IScanStepControl : UserControl, IDisposable
    {
       
        public event ScanStepFinishedHandler ScanStepFinished;


        public event ScanStepFailedHandler ScanStepFailed;

        /// <summary>
        /// Launch, Apply and Reject only show a message box here, so each step control in this
        /// document overrides the ones it uses.
        /// </summary>
        public virtual void Launch()
        {
            System.Windows.MessageBox.Show("Reimplement Launch");
        }

        public virtual void Apply()
        {
            System.Windows.MessageBox.Show("Reimplement Apply");
        }

        public virtual void Reject()
        {
            System.Windows.MessageBox.Show("Reimplement Reject");
        }

        public Scene Scene
        {
            get;
            set;
        }

        public ExtendedScanDefinition ScanDefinition2Scan
        {
            get;
            set;
        }

        public IWizardControlsHost WizardControlsHost { get; set; }


        public event ScanStepWritesViewerObjectHandler ScanStepWritesViewerObject;
        
        /// <summary>
        /// Passes this control as the third argument after the object and file name, and does
        /// nothing when no handler is subscribed.
        /// </summary>
        public void OnScanStepWritesViewerObject(ViewerObject vo, string fileName)
        {
            if (ScanStepWritesViewerObject != null)
            {
                ScanStepWritesViewerObject(vo, fileName, this);
            }
        }

        public bool UserInteractionRequired
        {
            get;
            set;
        }


        public ScanPartCollection CapturedScanParts { get; set; }


        public DentalScannerBase Scanner { get; set; }


        protected void OnScanStepFinished()
        {
            if (ScanStepFinished != null)
            {
                ScanStepFinished();
            }
        }

        protected void OnScanStepFailed(Exception ex)
        {
            if (ScanStepFailed != null)
            {
                ScanStepFailed(ex);
            }
        }



        public virtual void Dispose()
        {
        }


        /// <summary>
        /// Throws DentalScannerException when the scanner has no raw models. Otherwise it calls
        /// UpdateRawModelColoring first and then returns the scanner's own CurrentRawModels list.
        /// </summary>
        protected List<ViewerObject> GetCurrentPointCloudFromScanner()
        {
            if (Scanner.CurrentRawModels == null)
            {
                throw new DentalScannerException("CurrentRawModels==null");
            }
            Scanner.UpdateRawModelColoring();
            return Scanner.CurrentRawModels;
        }

    }
}
