/*
 * Checks that implant references written onto a mesh with ImplantServices can be read back through
 * a scan definition and a scan part, and that clearing them leaves nothing to find. Each test
 * builds an upper-jaw implant definition from FDI tooth numbers, writes onto a ViewerObject inside
 * a ScanPart and reads with null as the second argument. A null part must give empty lists.
 */
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalCADScannerControls.Model;
using DentalCADScannerControls.Utils;
using DentalConfig;
using solverenScanManager;
using solverenScanManager.Model;
using Xunit;

namespace DentalCADScannerControls.Tests
{
    // The scanner stand-in holds a WPF Dispatcher, so these tests pass no scanner: they read what is written on the meshes.
    public class ImplantServicesTests
    {
        /// <summary>
        /// Every tooth gets Kind Implant, and true marks the definition as upper jaw.
        /// </summary>
        private static ExtendedScanDefinition ImplantDefinition(params int[] teeth)
        {
            return new ExtendedScanDefinition(ScanDataType.Implant, ScanType.ImplantScanWithPositionScan,
                teeth.Select(n => new Tooth { Number = n, Kind = ScanDataType.Implant }).ToList(), true, "job-UpperJaw-Implant");
        }

        [Fact]
        public void ReferencesLinkedToTeethComeBackWithTheirTeethUntilCleared()
        {
            ExtendedScanDefinition definition = ImplantDefinition(14, 16);
            ViewerObject target = new ViewerObject(null);
            // Only target gets references below; the second mesh in the part stays empty.
            ScanPart part = new ScanPart(new List<ViewerObject> { target, new ViewerObject(null) }, ScanPartType.ForStoring);

            ImplantServices.WriteScanAbutmentDataToViewerObject(target, 16, new ImplantReference { Position = new Vec3(1, 2, 3) });
            ImplantServices.WriteScanAbutmentDataToViewerObject(target, 14, new ImplantReference { Position = new Vec3(7, 8, 9) });

            List<ImplantReference> stored = ImplantServices.TryGetCylinderDataFromScanDef(definition, null, part);
            // Expects write order (16, then 14), not the definition's tooth order (14, 16);
            // stored[1] is tooth 14, so its x is 7.
            Assert.Equal(new[] { 16, 14 }, stored.Select(ir => ir.ToothNumber));
            Assert.Equal(7, stored[1].Position.x);
            Assert.Equal(new[] { 16, 14 }, ImplantServices.TryGetImplantPositionsFromScanDef(definition, null, part).Select(ip => ip.ToothNumber));

            // After clearing, both the direct read and the lookup through the definition must be
            // empty.
            ImplantServices.ClearCylinderData(target);
            Assert.Empty(ImplantServices.ReadCylinderData(target));
            Assert.Empty(ImplantServices.TryGetCylinderDataFromScanDef(definition, null, part));
        }

        [Fact]
        public void NoPartGivesEmptyLists()
        {
            Assert.Empty(ImplantServices.TryGetCylinderDataFromScanDef(ImplantDefinition(11), null, null));
            Assert.Empty(ImplantServices.TryGetImplantPositionsFromScanDef(ImplantDefinition(11), null, null));
        }
    }
}
