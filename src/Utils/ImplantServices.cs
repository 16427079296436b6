using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using DentalBaseDotNet;
using DentalCADScannerControls.Model;
using DentalConfig;
using DentalScanner;
using solverenScanManager;

namespace DentalCADScannerControls.Utils
{
    /// <summary>
    /// Scan-abutment cylinder data and implant positions of a captured part. The cylinder data is
    /// kept on each mesh as mesh data under CylinderDataKey, as an XML list of ImplantReference.
    /// </summary>
    public static class ImplantServices
    {
        public const string CylinderDataKey = "ScanAbutmentCylinderData";

        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(List<ImplantReference>));

        /// <summary>
        /// The cylinder data written on the part's meshes; when there is none yet and the scanner
        /// is an implant-reference or implant-position scanner, what the scanner detects in those
        /// meshes.
        /// </summary>
        public static List<ImplantReference> TryGetCylinderDataFromScanDef(ExtendedScanDefinition scanDefinition, DentalScannerBase scanner, ScanPart part)
        {
            List<ImplantReference> result = ReadCylinderData(part);
            if (result.Count == 0 && part != null && part.MeshData != null && scanner != null && (scanner.IsImplantReferenceScanner || scanner.IsImplantPositionScanner))
                result.AddRange(scanner.DetectScanAbutments(part.MeshData));
            return result;
        }

        /// <summary>
        /// The implant positions of the part, each with its tooth: those written on the meshes, or
        /// when there are none and the scanner is an implant-position scanner, what the scanner
        /// detects, paired in order with the teeth of the definition.
        /// </summary>
        public static List<ImplantPositionWithTooth> TryGetImplantPositionsFromScanDef(ExtendedScanDefinition scanDefinition, DentalScannerBase scanner, ScanPart part)
        {
            List<ImplantPositionWithTooth> result = ReadCylinderData(part).Select(ir => new ImplantPositionWithTooth(ir, ir.ToothNumber)).ToList();
            if (result.Count > 0 || part == null || part.MeshData == null || scanner == null || !scanner.IsImplantPositionScanner)
                return result;

            List<ImplantReference> detected = scanner.DetectScanAbutments(part.MeshData);
            List<int> teeth = scanDefinition.ToothNumber ?? new List<int>();
            for (int i = 0; i < detected.Count && i < teeth.Count; i++)
                result.Add(new ImplantPositionWithTooth(detected[i], teeth[i]));
            return result;
        }

        /// <summary>
        /// Adds the reference, linked to the tooth, to the cylinder data of the mesh.
        /// </summary>
        public static void WriteScanAbutmentDataToViewerObject(ViewerObject vo, int toothNumber, ImplantReference ir)
        {
            List<ImplantReference> list = ReadCylinderData(vo);
            ir.ToothNumber = toothNumber;
            list.Add(ir);
            using (StringWriter writer = new StringWriter())
            {
                Serializer.Serialize(writer, list);
                vo.SetMeshData_String(CylinderDataKey, writer.ToString());
            }
        }

        public static void ClearCylinderData(ViewerObject vo)
        {
            vo.SetMeshData_String(CylinderDataKey, null);
        }

        /// <summary>
        /// The cylinder data written on the mesh; empty when there is none.
        /// </summary>
        public static List<ImplantReference> ReadCylinderData(ViewerObject vo)
        {
            string xml = vo.GetMeshData_String(CylinderDataKey);
            if (string.IsNullOrEmpty(xml))
                return new List<ImplantReference>();
            using (StringReader reader = new StringReader(xml))
            {
                return (List<ImplantReference>)Serializer.Deserialize(reader);
            }
        }

        private static List<ImplantReference> ReadCylinderData(ScanPart part)
        {
            if (part == null || part.MeshData == null)
                return new List<ImplantReference>();
            return part.MeshData.Where(vo => vo != null).SelectMany(ReadCylinderData).ToList();
        }
    }
}
