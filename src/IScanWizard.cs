using System;
using DentalBaseDotNet;
using DentalData;
using DentalScanner;
using MultiDiePlugin.Common;
using solverenScanManager.Model;

namespace DentalCADScannerControls
{
    /// <summary>
    /// How the wizard ended: every definition scanned, or a failure that stopped it.
    /// </summary>
    public enum ScanWizardResult
    {
        Success,
        Fail
    }

    /// <summary>
    /// The scan wizard as the scan window drives it.
    /// </summary>
    public interface IScanWizard : IDisposable
    {
        /// <summary>
        /// Raised with the treatment, the result and the articulation option chosen (as int).
        /// </summary>
        event Action<Treatment, ScanWizardResult, int> WizardHasFinished;

        /// <summary>
        /// Raised before a step writes a viewer object to the file.
        /// </summary>
        event Action<ViewerObject, string> ScanStepWritesViewerObject;

        /// <summary>
        /// Raised when the wizard wants the window to go to standby; the flag asks for a
        /// confirmation first.
        /// </summary>
        event Action<bool> SleepModeRequested;

        bool IsWizardFinished { get; }

        MultiDieHost MultiDie { get; }

        Scene Scene { get; set; }

        bool StartWizard(Treatment treatment, DateTime? lastModificationDate, out string errorMessage);

        void SetScanner(DentalScannerBase scanner);

        void StopWizard();
    }
}
