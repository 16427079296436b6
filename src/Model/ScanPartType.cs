namespace DentalCADScannerControls.Model
{
    /// <summary>
    /// What a captured part of a scan definition is for. The wizard and the steps append parts in
    /// this order of use: a preview for the region of interest, the scanned data for cutting, the
    /// single scans from the viewer, the data for meshing, the meshed result, the data for hole
    /// closing, the data for storing and the final stored data.
    /// </summary>
    public enum ScanPartType
    {
        Preview,
        ForCutting,
        SingleScanFromFiew,
        ForMesing,
        RawDataPart,
        MeshedPoints,
        ForHoleClosing,
        ForStoring,
        Final
    }

    /// <summary>
    /// The step the calibration wizard is in.
    /// </summary>
    public enum CalibrationWizardStep
    {
        None,
        CameraAjustment,
        Calibration,
        Finished
    }
}
