// Stand-in for the host's scan manager configuration (DentalConfig.ScanManager, DentalConfig.Utils):
// project file naming and the scan definitions built from a treatment.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using solverenScanManager;
using solverenScanManager.Model;

namespace DentalConfig.ScanManager
{
    public enum Origin { Unknown, Scanned, PrePared }

    public static class OriginMethods
    {
        /// <summary>
        /// A definition written to its unregistered raw file is only scanned; otherwise prepared.
        /// </summary>
        public static Origin FromFilename(ExtendedScanDefinition scanDefinition)
        {
            return scanDefinition.OutputFilenameIsUnregistered == true ? Origin.Scanned : Origin.PrePared;
        }
    }

    public class ScanData
    {
        public Origin Origin { get; set; }
        public string TemporaryFilenameWithDir { get; set; }

        public void ChangeFileExtension(string newExtension)
        {
            TemporaryFilenameWithDir = Path.ChangeExtension(TemporaryFilenameWithDir, newExtension);
        }

        public override string ToString() { return Origin + ": " + TemporaryFilenameWithDir; }
    }

    /// <summary>
    /// The list of stored scan data of a treatment, saved as one line per entry.
    /// </summary>
    public class ScanManagerInfo
    {
        public string FileName { get; set; }
        public List<ScanData> Data { get; } = new List<ScanData>();

        public ScanData FindOrAddDataForScanDef(ExtendedScanDefinition scanDefinition, Origin origin)
        {
            ScanData data = Data.FirstOrDefault(d => d.Origin == origin && d.TemporaryFilenameWithDir == scanDefinition.OutputFilename);
            if (data == null)
                Data.Add(data = new ScanData { Origin = origin, TemporaryFilenameWithDir = scanDefinition.OutputFilename });
            return data;
        }

        public void RemoveData(ScanData data, bool deleteFile)
        {
            Data.Remove(data);
            if (deleteFile && data != null && File.Exists(data.TemporaryFilenameWithDir))
                File.Delete(data.TemporaryFilenameWithDir);
        }

        public void Save()
        {
            if (FileName != null)
                File.WriteAllLines(FileName, Data.Select(d => d.ToString()));
        }
    }

    public static class DentalProjectNaming
    {
        public const string MESH_EXT = ".stl";
        public const string POINT_CLOUD_EXT = ".xyz";
        public const string UpperJawMarker = "UpperJaw";
        public const string LowerJawMarker = "LowerJaw";

        public static bool ScannerHasZAxisOrientation { get; set; }
        public static AdditionalScanRegistrationType ScannerAdditionalScanRegistrationType { get; set; }

        public static string GetTextureModeExtension() { return ".ply"; }

        /// <summary>
        /// The file of one tooth's implant data: the jaw marker replaced by the tooth id.
        /// </summary>
        public static string ReplaceJawMarkerInFileNameByToothId(string fileName, int toothId)
        {
            string name = Path.GetFileName(fileName).Replace(UpperJawMarker, "Tooth" + toothId).Replace(LowerJawMarker, "Tooth" + toothId);
            return Path.Combine(Path.GetDirectoryName(fileName), Path.ChangeExtension(name, ".xml"));
        }
    }

    /// <summary>
    /// Builds the scan definitions of a treatment. Per jaw: each prep tooth marked for contact
    /// points as a contact point scan of its own; the other prep teeth as one multi-die scan
    /// (multi-die treatments, or when chosen) or one die scan each; the wax-up teeth, and when
    /// chosen also mounted; the implant teeth. A jaw without tooth jobs is scanned as antagonist;
    /// with an articulator, an upper-jaw registration unless the lower jaw is scanned on the
    /// transfer plate, and a combined articulator registration whose file follows the
    /// articulation option. Files lie in the treatment's folder.
    /// </summary>
    public static class ScanDefinitionGeneratorFactory
    {
        public static bool ArticulatorPlateScanningIncludeVestibulaer { get; set; }

        public static List<ExtendedScanDefinition> CreateScanDefinitions(Treatment treatment, DateTime? lastModificationDate,
            bool scanPrepOnMultiDie, bool scanWaxupBothWay, bool scanLowerJawOnTransferPlate, ArticulationOption articulationOption)
        {
            List<ExtendedScanDefinition> list = new List<ExtendedScanDefinition>();
            string baseName = Path.Combine(Path.GetDirectoryName(treatment.FullFileName), Path.GetFileNameWithoutExtension(treatment.FullFileName));
            foreach (bool upper in new[] { true, false })
            {
                List<Tooth> jawTeeth = upper ? treatment.TeethInUpperJaw : treatment.TeethInLowerJaw;
                string jaw = baseName + "-" + (upper ? DentalProjectNaming.UpperJawMarker : DentalProjectNaming.LowerJawMarker);
                list.AddRange(jawTeeth.Where(t => t.Kind == ScanDataType.Prep && t.ContactPoints).Select(t => new ExtendedScanDefinition(ScanDataType.Prep, ScanType.ContactPoint, new List<Tooth> { t }, upper, jaw + "-ContactPoint" + t.Number)));
                List<Tooth> preps = jawTeeth.Where(t => t.Kind == ScanDataType.Prep && !t.ContactPoints).ToList();
                if (preps.Count > 0 && (scanPrepOnMultiDie || treatment.IsMultiDieTreatment))
                    list.Add(new ExtendedScanDefinition(ScanDataType.Prep, ScanType.ScanMultiDiePrep, preps, upper, jaw + "-MultiDie"));
                else
                    list.AddRange(preps.Select(t => new ExtendedScanDefinition(ScanDataType.Prep, ScanType.ScanDie, new List<Tooth> { t }, upper, jaw + "-Die" + t.Number)));
                List<Tooth> waxups = jawTeeth.Where(t => t.Kind == ScanDataType.WaxUp).ToList();
                if (waxups.Count > 0)
                {
                    list.Add(new ExtendedScanDefinition(ScanDataType.WaxUp, ScanType.Full, waxups, upper, jaw + "-WaxUp"));
                    if (scanWaxupBothWay)
                        list.Add(new ExtendedScanDefinition(ScanDataType.WaxUpMounted, ScanType.Full, waxups, upper, jaw + "-WaxUpMounted"));
                }
                List<Tooth> implants = jawTeeth.Where(t => t.Kind == ScanDataType.Implant).ToList();
                if (implants.Count > 0)
                    list.Add(new ExtendedScanDefinition(ScanDataType.Implant, ScanType.ImplantScanWithPositionScan, implants, upper, jaw + "-Implant"));
                if (jawTeeth.Count == 0 && treatment.AntagonistType != AntagonistType.None)
                    list.Add(new ExtendedScanDefinition(ScanDataType.Antagonist, ScanType.Full, new List<Tooth>(), upper, jaw + "-Antagonist") { Antagonist = treatment.AntagonistType, ScanOnTransferPlate = !upper && scanLowerJawOnTransferPlate });
            }
            if (treatment.AntagonistType.IsArticulatorType())
            {
                if (!scanLowerJawOnTransferPlate)
                    list.Add(new ExtendedScanDefinition(ScanDataType.Antagonist, ScanType.RegistrationArtiUpper, new List<Tooth>(), true, baseName + "-" + DentalProjectNaming.UpperJawMarker + "-ArtiRegistration"));
                ExtendedScanDefinition combined = new ExtendedScanDefinition(ScanDataType.Antagonist, ScanType.ArtiRegisterCombined, new List<Tooth>(), false, baseName + "-" + DentalProjectNaming.LowerJawMarker + "-ArtiRegister");
                if (articulationOption == ArticulationOption.CentricBuildUpp || articulationOption == ArticulationOption.CentricBuildLow)
                    combined.OutputFilename = combined.OutputFilenameUnregisteredRaw;
                if (articulationOption == ArticulationOption.CentricBuildLow && ArticulatorPlateScanningIncludeVestibulaer)
                    combined.UserScanHelpImageString = "VestibularScan";
                list.Add(combined);
            }
            foreach (ExtendedScanDefinition definition in list)
            {
                definition.ScanDataExists = File.Exists(definition.OutputFilename)
                    && (lastModificationDate == null || File.GetLastWriteTime(definition.OutputFilename) >= lastModificationDate.Value);
            }
            return list;
        }
    }
}

namespace DentalConfig.Utils
{
    public static class ExceptionHelper
    {
        public static string GetExceptionMessageIncludingInnerExceptions(this Exception ex)
        {
            string message = ex.Message;
            for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
                message += Environment.NewLine + inner.Message;
            return message;
        }
    }

    public static class ListUtils
    {
        public static string ListAsString<T>(IEnumerable<T> list, string separator)
        {
            return string.Join(separator, list);
        }
    }
}
