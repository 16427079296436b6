using System.Collections.Generic;

namespace DentalCADScannerControls
{
    /// <summary>
    /// The steps the wizard runs for one scan definition.
    /// </summary>
    public enum ScanWizardStep
    {
        RegionOfInterest,
        RegionOfInterestEditing,
        ScanTaking,
        ContactPointScanning,
        SingleScanFromViewer,
        Cutting,
        Meshing,
        HoleClosing,
        ImplantLinking,
        Storing
    }

    public static class ScanStepOrder
    {
        /// <summary>
        /// The steps of one definition, in order: the region of interest and its editing when the
        /// scanner requires it, scanning, contact point scanning when it applies, single scans
        /// from the viewer on a desktop scanner, cutting, meshing, hole closing unless the data is
        /// stored as a point cloud, implant linking when it applies, and storing.
        /// </summary>
        public static List<ScanWizardStep> StepsOf(bool regionOfInterest, bool contactPoint, bool desktopScanner, bool storeAsPointCloud, bool implantLinking)
        {
            List<ScanWizardStep> steps = new List<ScanWizardStep>();
            if (regionOfInterest)
                steps.AddRange(new[] { ScanWizardStep.RegionOfInterest, ScanWizardStep.RegionOfInterestEditing });
            steps.Add(ScanWizardStep.ScanTaking);
            if (contactPoint)
                steps.Add(ScanWizardStep.ContactPointScanning);
            if (desktopScanner)
                steps.Add(ScanWizardStep.SingleScanFromViewer);
            steps.Add(ScanWizardStep.Cutting);
            steps.Add(ScanWizardStep.Meshing);
            if (!storeAsPointCloud)
                steps.Add(ScanWizardStep.HoleClosing);
            if (implantLinking)
                steps.Add(ScanWizardStep.ImplantLinking);
            steps.Add(ScanWizardStep.Storing);
            return steps;
        }

        /// <summary>
        /// The index of the step after the finished one: scanning again when the finished step
        /// removed the part it edited to continue scanning, else the next in order.
        /// </summary>
        public static int NextStepIndex(List<ScanWizardStep> steps, int finished, bool editedPartRemoved)
        {
            return editedPartRemoved ? steps.IndexOf(ScanWizardStep.ScanTaking) : finished + 1;
        }
    }
}
