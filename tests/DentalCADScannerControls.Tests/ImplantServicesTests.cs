using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalCADScannerControls.Model;
using DentalCADScannerControls.Utils;
using DentalConfig;
using DentalScanner;
using solverenScanManager;
using solverenScanManager.Model;
using Xunit;

namespace DentalCADScannerControls.Tests
{
    public class ImplantServicesTests
    {
        private static ViewerObject Mesh(double x)
        {
            ViewerObject vo = new ViewerObject(null);
            vo.Vertices.Add(new Vec3(x, 0, 0));
            vo.Vertices.Add(new Vec3(x + 2, 2, 2));
            return vo;
        }

        private static ExtendedScanDefinition ImplantDefinition(params int[] teeth)
        {
            return new ExtendedScanDefinition(ScanDataType.Implant, ScanType.ImplantScanWithPositionScan,
                teeth.Select(n => new Tooth { Number = n, Kind = ScanDataType.Implant }).ToList(), true, "job-UpperJaw-Implant");
        }

        private static DentalScannerBase Scanner(bool implantReference, bool implantPosition)
        {
            DentalScannerBase scanner = DentalScannerBase.CreateDentalScannerInstance(DentalScannerBase.StandInScannerName);
            scanner.IsImplantReferenceScanner = implantReference;
            scanner.IsImplantPositionScanner = implantPosition;
            return scanner;
        }

        [Fact]
        public void LinkedReferencesAreFoundAgainWithTheirTeethOnTheStoringPart()
        {
            ExtendedScanDefinition definition = ImplantDefinition(14, 16);
            DentalScannerBase scanner = Scanner(true, false);
            List<ViewerObject> meshes = new List<ViewerObject> { Mesh(0), Mesh(10) };
            ScanPartCollection parts = new ScanPartCollection();
            parts.Add(new ScanPart(meshes, ScanPartType.ForHoleClosing));

            // What the linker step does: detect, link each reference to a tooth, write, add ForStoring.
            List<ImplantReference> detected = ImplantServices.TryGetCylinderDataFromScanDef(definition, scanner, parts.Tail);
            Assert.Equal(2, detected.Count);
            Assert.Null(parts.Tail.GetLastContaingScanAbutments());
            ViewerObject target = meshes[0];
            ImplantServices.ClearCylinderData(target);
            ImplantServices.WriteScanAbutmentDataToViewerObject(target, 16, detected[0]);
            ImplantServices.WriteScanAbutmentDataToViewerObject(target, 14, detected[1]);
            parts.Add(new ScanPart(parts.Tail.MeshData, ScanPartType.ForStoring));

            // What the store step then finds.
            ScanPart toStore = parts.First(p => p.PartType == ScanPartType.ForStoring);
            Assert.Same(target, toStore.GetLastContaingScanAbutments());
            List<ImplantReference> stored = ImplantServices.TryGetCylinderDataFromScanDef(definition, scanner, toStore);
            Assert.Equal(new[] { 16, 14 }, stored.Select(ir => ir.ToothNumber));
            Assert.Equal(detected[1].Position.x, stored[1].Position.x);
            Assert.Equal(new[] { 16, 14 }, ImplantServices.TryGetImplantPositionsFromScanDef(definition, scanner, toStore).Select(ip => ip.ToothNumber));

            ImplantServices.ClearCylinderData(target);
            Assert.Empty(ImplantServices.ReadCylinderData(target));
        }

        [Fact]
        public void OnlyTheMatchingScannerKindDetectsWhatIsNotWrittenYet()
        {
            ExtendedScanDefinition definition = ImplantDefinition(24, 25);
            ScanPart part = new ScanPart(new List<ViewerObject> { Mesh(0), Mesh(5), Mesh(9) }, ScanPartType.ForStoring);

            Assert.Empty(ImplantServices.TryGetCylinderDataFromScanDef(definition, Scanner(false, true), part));
            Assert.Empty(ImplantServices.TryGetImplantPositionsFromScanDef(definition, Scanner(true, false), part));

            // Three detected positions, two teeth: paired in order, the surplus left out.
            List<ImplantPositionWithTooth> positions = ImplantServices.TryGetImplantPositionsFromScanDef(definition, Scanner(false, true), part);
            Assert.Equal(new[] { 24, 25 }, positions.Select(p => p.ToothNumber));
        }

        [Fact]
        public void NoPartGivesEmptyLists()
        {
            DentalScannerBase scanner = Scanner(true, true);
            Assert.Empty(ImplantServices.TryGetCylinderDataFromScanDef(ImplantDefinition(11), scanner, null));
            Assert.Empty(ImplantServices.TryGetImplantPositionsFromScanDef(ImplantDefinition(11), scanner, null));
        }
    }
}
