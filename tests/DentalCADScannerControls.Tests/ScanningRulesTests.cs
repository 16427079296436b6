/*
 * Tests for the scan wizard's step order and for building scan descriptions. ScanStepOrder.StepsOf
 * turns five boolean flags into an ordered list of steps, and NextStepIndex picks where to go next
 * from a given index. ScanManagerHelper turns an extended scan definition into a description,
 * either a regular one or a preview.
 */
using System.Collections.Generic;
using DentalCADScannerControls.Utils;
using DentalScanner;
using solverenScanManager;
using solverenScanManager.Model;
using Xunit;
using static DentalCADScannerControls.ScanWizardStep;

namespace DentalCADScannerControls.Tests
{
    public class ScanningRulesTests
    {
        [Fact]
        public void ADesktopScannerScansFromTheViewerBeforeCuttingAndClosesHolesBeforeStoring()
        {
            // Only the third flag is set, which adds SingleScanFromViewer after ScanTaking and
            // HoleClosing before Storing.
            Assert.Equal(new[] { ScanTaking, SingleScanFromViewer, Cutting, Meshing, HoleClosing, Storing },
                ScanStepOrder.StepsOf(false, false, true, false, false));
        }

        [Fact]
        public void OptionalStepsTakeTheirPlaces()
        {
            // With every flag set except the third, the two region steps come first,
            // ContactPointScanning follows ScanTaking and ImplantLinking comes just before
            // Storing.
            Assert.Equal(new[] { RegionOfInterest, RegionOfInterestEditing, ScanTaking, ContactPointScanning, Cutting, Meshing, ImplantLinking, Storing },
                ScanStepOrder.StepsOf(true, true, false, true, true));
        }

        [Fact]
        public void ContinueScanningAfterCuttingScansAgainAndAnAppliedCutGoesOn()
        {
            List<ScanWizardStep> steps = ScanStepOrder.StepsOf(true, false, false, false, false);
            int cutting = steps.IndexOf(Cutting);
            // Passing true from the Cutting index jumps back to ScanTaking, while passing false
            // moves on to Meshing.
            Assert.Equal(steps.IndexOf(ScanTaking), ScanStepOrder.NextStepIndex(steps, cutting, true));
            Assert.Equal(steps.IndexOf(Meshing), ScanStepOrder.NextStepIndex(steps, cutting, false));
        }

        [Fact]
        public void TheScanDescriptionCarriesTheDefinitionAndThePreviewIsAPreviewScan()
        {
            List<Tooth> teeth = new List<Tooth> { new Tooth { Number = 36 } };
            ExtendedScanDefinition definition = new ExtendedScanDefinition(ScanDataType.Prep, ScanType.ScanDie, teeth, false, "job-LowerJaw-Die36")
            {
                FurtherScansRequiredInSameModel = false
            };

            DentalScanDescription description = ScanManagerHelper.ToScanDescription(definition);
            // The description keeps references to the same definition and teeth list, as
            // Assert.Same checks, rather than copies of them.
            Assert.Same(definition, description.ScanDefinition);
            Assert.Equal(ScanType.ScanDie, description.ScanType);
            Assert.Equal(ScanDataType.Prep, description.ScanDataType);
            Assert.Same(teeth, description.Teeth);
            Assert.False(description.FurtherScansRequiredInSameModel);

            // The preview keeps the same definition but has Preview as its scan type.
            DentalScanDescription preview = ScanManagerHelper.CreatePreviewScanDescription(definition);
            Assert.Equal(ScanType.Preview, preview.ScanType);
            Assert.Same(definition, preview.ScanDefinition);
        }
    }
}
