/*
 * Tests for scan parts and their collection, using xUnit. The Mesh helper builds each viewer
 * object that the tests put into parts. The checks cover which part counts as the newest, how
 * hiding and showing parts changes the viewer state of meshes that parts share, vertex counting
 * and disposal, and finding the mesh that holds scan-abutment data.
 */
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalCADScannerControls.Model;
using DentalCADScannerControls.Utils;
using DentalConfig;
using Xunit;

namespace DentalCADScannerControls.Tests
{
    public class ScanPartCollectionTests
    {
        /// <summary>
        /// Adds one vertex per step along the x axis, so a part's vertex count is the sum of the
        /// counts passed here.
        /// </summary>
        private static ViewerObject Mesh(int vertices)
        {
            ViewerObject vo = new ViewerObject(null);
            for (int i = 0; i < vertices; i++)
                vo.Vertices.Add(new Vec3(i, 0, 0));
            return vo;
        }

        [Fact]
        public void TailIsTheNewestPartAndNullWhenEmpty()
        {
            ScanPartCollection parts = new ScanPartCollection();
            Assert.Null(parts.Tail);
            Assert.False(parts.IsTailOfType(ScanPartType.ForCutting));

            parts.Add(new ScanPart(Mesh(1), ScanPartType.ForCutting));
            ScanPart preview = new ScanPart(Mesh(1), ScanPartType.Preview);
            parts.Add(preview);
            Assert.Same(preview, parts.Tail);
            // The tail matches because it has any one of the listed types: Preview is the second
            // argument.
            Assert.True(parts.IsTailOfType(ScanPartType.ForHoleClosing, ScanPartType.Preview));
            Assert.False(parts.IsTailOfType(ScanPartType.ForCutting));

            // Once the newest part is removed, the earlier ForCutting part becomes the tail again.
            parts.Remove(preview);
            Assert.True(parts.IsTailOfType(ScanPartType.ForCutting));
        }

        [Fact]
        public void ShowingAPartIsNotUndoneByHidingAnotherThatSharesItsMeshes()
        {
            List<ViewerObject> shared = new List<ViewerObject> { Mesh(3) };
            ViewerObject older = Mesh(2);
            ScanPartCollection parts = new ScanPartCollection();
            parts.Add(new ScanPart(older, ScanPartType.ForCutting));
            parts.Add(new ScanPart(shared, ScanPartType.ForMesing));
            parts.Add(new ScanPart(shared, ScanPartType.RawDataPart));

            // The RawDataPart holds the same mesh list and is hidden here, but the shared mesh
            // stays in the viewer because the ForMesing part shows it.
            parts.HideExcept(ScanPartType.ForMesing);
            Assert.True(shared[0].IsAddedToViewer);
            Assert.False(older.IsAddedToViewer);

            parts.Add(new ScanPart(shared, ScanPartType.ForStoring));
            // This Final part reuses the older mesh, so that mesh is held by both a part that gets
            // hidden and the part that gets shown.
            parts.Add(new ScanPart(new List<ViewerObject> { older }, ScanPartType.Final));
            // The tail is the Final part, so its mesh stays in the viewer even though the
            // ForCutting part also holds it, while the shared mesh is removed.
            parts.HideExceptLast();
            Assert.True(older.IsAddedToViewer);
            Assert.False(shared[0].IsAddedToViewer);

            parts.HideAll();
            Assert.DoesNotContain(parts.SelectMany(p => p.MeshData), vo => vo.IsAddedToViewer);
        }

        [Fact]
        public void APartCountsTheVerticesOfAllItsMeshesAndDisposesThem()
        {
            ScanPart part = new ScanPart(new List<ViewerObject> { Mesh(3), Mesh(4) }, ScanPartType.ForCutting);
            // The count spans every mesh in the part: 3 + 4 = 7.
            Assert.Equal(7, part.VerticesCount);

            part.Dispose();
            Assert.All(part.MeshData, vo => Assert.True(vo.IsDisposed));
        }
    
        [Fact]
        public void TheLastMeshWithCylinderDataHoldsThePartsScanAbutments()
        {
            List<ViewerObject> meshes = new List<ViewerObject> { Mesh(1), Mesh(1), Mesh(1) };
            ScanPart part = new ScanPart(meshes, ScanPartType.ForStoring);
            // None of the meshes carries scan-abutment data yet, so the lookup finds nothing.
            Assert.Null(part.GetLastContaingScanAbutments());

            ImplantServices.WriteScanAbutmentDataToViewerObject(meshes[0], 21, new ImplantReference());
            ImplantServices.WriteScanAbutmentDataToViewerObject(meshes[1], 22, new ImplantReference());
            // Meshes 0 and 1 both carry data and mesh 2 does not, so the last one in list order
            // that has data is returned.
            Assert.Same(meshes[1], part.GetLastContaingScanAbutments());
        }
    }
}
