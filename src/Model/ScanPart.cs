using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalCADScannerControls.Utils;

namespace DentalCADScannerControls.Model
{
    /// <summary>
    /// One captured part of a scan definition: the meshes of that part and what they are for.
    /// Several parts may share the same mesh list (a ForStoring and the Final part do).
    /// </summary>
    public class ScanPart : IDisposable
    {
        public ScanPart(List<ViewerObject> meshData, ScanPartType partType)
        {
            MeshData = meshData;
            PartType = partType;
        }

        public ScanPart(ViewerObject meshData, ScanPartType partType)
            : this(new List<ViewerObject> { meshData }, partType)
        {
        }

        public List<ViewerObject> MeshData { get; set; }

        public ScanPartType PartType { get; private set; }

        /// <summary>
        /// The vertices of all meshes of this part.
        /// </summary>
        public int VerticesCount
        {
            get { return MeshData == null ? 0 : MeshData.Where(vo => vo != null).Sum(vo => vo.VertexCount); }
        }

        /// <summary>
        /// The last mesh that holds scan-abutment cylinder data, or null.
        /// </summary>
        public ViewerObject GetLastContaingScanAbutments()
        {
            if (MeshData == null)
                return null;
            return MeshData.LastOrDefault(vo => vo != null && ImplantServices.ReadCylinderData(vo).Count > 0);
        }

        public void Dispose()
        {
            if (MeshData == null)
                return;
            foreach (ViewerObject vo in MeshData)
            {
                if (vo != null)
                    vo.Dispose();
            }
        }
    }
}
