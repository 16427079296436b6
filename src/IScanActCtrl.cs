using DentalBaseDotNet;

namespace DentalCADScannerControls
{
    /// <summary>
    /// How a scan run ended.
    /// </summary>
    public enum ScanState
    {
        Success,
        Fail,
        Cancel
    }

    public delegate void ScanFinishedHandler(ScanState scanState, object addInfoOrNull);

    public delegate void ScanStepWritesViewerObjectHandler(ViewerObject vo, string fileName, IScanStepControl sender);

    public delegate void ContactPointScanFinishedHandler();

    public delegate void SingleScanTakingFinishedHandler();

    /// <summary>
    /// Control of a running scan.
    /// </summary>
    public interface IScanActCtrl
    {
        bool Pause();
        bool Cancel();
        bool Resume();
    }
}
