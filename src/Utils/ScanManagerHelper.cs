using DentalScanner;
using solverenScanManager;
using solverenScanManager.Model;

namespace DentalCADScannerControls.Utils
{
    /// <summary>
    /// Turns scan definitions into the descriptions the scanner scans.
    /// </summary>
    public static class ScanManagerHelper
    {
        /// <summary>
        /// The description for scanning the definition: its strategy as scan type, its data type,
        /// its teeth and whether further scans follow in the same model.
        /// </summary>
        public static DentalScanDescription ToScanDescription(ExtendedScanDefinition scanDefinition)
        {
            return new DentalScanDescription
            {
                ScanDefinition = scanDefinition,
                ScanType = scanDefinition.Strategy,
                ScanDataType = scanDefinition.ScanDataType,
                Teeth = scanDefinition.Teeth,
                FurtherScansRequiredInSameModel = scanDefinition.FurtherScansRequiredInSameModel
            };
        }

        /// <summary>
        /// The same definition scanned as a quick preview, from which the user selects the region
        /// of interest.
        /// </summary>
        public static DentalScanDescription CreatePreviewScanDescription(ExtendedScanDefinition scanDefinition)
        {
            DentalScanDescription description = ToScanDescription(scanDefinition);
            description.ScanType = ScanType.Preview;
            return description;
        }
    }
}
