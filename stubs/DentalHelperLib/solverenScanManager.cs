// Stand-in for the host's scan manager contracts and model (solverenScanManager): the treatment,
// its teeth and the scan definitions the host builds from it.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using DentalBaseDotNet;
using DentalScanner;
using solverenScanManager.Model;

namespace solverenScanManager
{
    public delegate void ScanFinishedEventHandler(string projectName, bool success, string errors, int option);
    public delegate void ScannerManagerOnBeforeWritingScanToFile(string scannerName, string fileName, ViewerObject vo);
    public delegate void TreatmentChangedEventHandler(string oldDentalProjectFileName, string newDentalProjectFileName);

    /// <summary>
    /// What the CAD program uses of its scan manager.
    /// </summary>
    public interface ScannerManager
    {
        event ScanFinishedEventHandler ScanFinished;
        event ScannerManagerOnBeforeWritingScanToFile OnBeforeWritingScanToFile;
        event TreatmentChangedEventHandler TreatmentChanged;
        int ScannerManagerVersion1 { get; }
        bool CloseProject(bool askForConfirmation);
        bool AutoConnectToScannerIfRequired();
        bool LoadProject(string dentalProjectFileName);
        DateTime? TrialExpireDate { get; set; }
        bool? IsDesktopScanner { get; }
        DevelopmentState? ScannerDevelopmentState { get; }
        bool RequiredScansAlreadyExecuted { get; }
        DentalScannerBase Scanner { get; }
        Window CADWindow { get; set; }
        Window SolverenWindow { get; }
        string TreatmentPath { get; }
        string ScannerName { get; }
        object[] ScannerArguments { get; set; }
    }

    public class DowngradableScanInfo
    {
        public bool WasRenamed { get; set; }
        public string OriginalFilename { get; set; }

        /// <summary>
        /// The stand-in renames no scans, so there is no file to move back.
        /// </summary>
        public void UndoRename()
        {
            WasRenamed = false;
        }
    }

    /// <summary>
    /// One scan to take for a treatment: what is scanned (data type, strategy, teeth and jaw) and
    /// the file it is stored in.
    /// </summary>
    public class ExtendedScanDefinition : INotifyPropertyChanged
    {
        public ExtendedScanDefinition(ScanDataType scanDataType, ScanType strategy, List<Tooth> teeth, bool upperJaw, string outputFilenameBase)
        {
            ScanDataType = scanDataType;
            Strategy = strategy;
            Teeth = teeth;
            OnlyUpperTeeth = upperJaw;
            OnlyLowerTeeth = !upperJaw;
            OutputFilenameRegisteredRaw = outputFilenameBase + DentalConfig.ScanManager.DentalProjectNaming.MESH_EXT;
            OutputFilenameUnregisteredRaw = outputFilenameBase + "-unregistered" + DentalConfig.ScanManager.DentalProjectNaming.MESH_EXT;
            OutputFilename = OutputFilenameRegisteredRaw;
            UserScanHelpImageString = "";
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ScanDataType ScanDataType { get; private set; }
        public ScanType Strategy { get; private set; }
        public IList<Tooth> Teeth { get; private set; }
        public List<int> ToothNumber { get { return Teeth.Select(t => t.Number).ToList(); } }
        public bool OnlyUpperTeeth { get; private set; }
        public bool OnlyLowerTeeth { get; private set; }
        public bool TeethInBothJaws { get { return false; } }
        public object Antagonist { get; set; }
        public bool ScanOnTransferPlate { get; set; }
        public bool StoreAsPointCloud { get; set; }
        public bool IsImpressionScan { get; set; }
        public bool FurtherScansRequiredInSameModel { get; set; }
        public string OutputFilename { get; set; }
        public string OutputFilenameRegisteredRaw { get; private set; }
        public string OutputFilenameUnregisteredRaw { get; private set; }
        public bool? OutputFilenameIsUnregistered { get { return OutputFilename == OutputFilenameUnregisteredRaw; } }
        public string Debug_FileName { get { return Path.GetFileName(OutputFilename); } }
        public string UserScanHelpImageString { get; set; }
        public DentalConfig.ScanManager.ScanData ScanData { get; set; }
        public DowngradableScanInfo DowngradableScan { get; set; }

        private bool _scanDataExists;
        public bool ScanDataExists
        {
            get { return _scanDataExists; }
            set { _scanDataExists = value; TriggerPropertyChange("ScanDataExists"); }
        }

        public void TriggerPropertyChange(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The host runs nothing after a stored scan in the stand-in.
        /// </summary>
        public void PerformPostScanOperations() { }

        public override string ToString()
        {
            string teeth = ToothNumber.Count == 0 ? "" : " " + string.Join(", ", ToothNumber);
            return (ScanDataExists ? "[x] " : "[ ] ") + ScanDataType + " / " + Strategy + (OnlyUpperTeeth ? " (upper jaw)" : " (lower jaw)") + teeth;
        }
    }
}

namespace solverenScanManager.Model
{
    public enum AdditionalScanRegistrationType { ManualReferenceDesign, MergeMissingScanWithNextFrameBasedOnScanRecords }
    public enum AntagonistType { None, Model, Articulator }
    public enum ArticulationOption { Neutral, ArticulatorWithPlatform, CentricBuildUpp, CentricBuildLow }
    public enum ScanDataType { File, Prep, WaxUp, WaxUpMounted, Implant, Antagonist, CaptureImage, Mesh, QualityControl }
    public enum ScanType { Full, Bite, Preview, Infinite, ArchRecord, ContactPoint, ImplantPosition, ImplantScanWithPositionScan, ImplantPositionByModel, BookScanFromViewAngle, RegistrationArtiUpper, ArtiRegisterCombined, ScanMultiDiePrep, ScanDie }

    public static class AntagonistTypeExtensions
    {
        public static bool IsArticulatorType(this AntagonistType type)
        {
            return type == AntagonistType.Articulator;
        }
    }

    public class ArticulationOptionCollection : List<ArticulationOption> { }

    public static class ScanTypeCollection
    {
        public static List<ScanType> Registration { get; } = new List<ScanType> { ScanType.Bite, ScanType.RegistrationArtiUpper, ScanType.ArtiRegisterCombined };
    }

    /// <summary>
    /// A tooth job of the treatment, by its FDI number.
    /// </summary>
    public class Tooth
    {
        public int Number { get; set; }
        public ScanDataType Kind { get; set; }
        public bool ContactPoints { get; set; }
        public bool IsUpperJaw { get { return Number / 10 % 4 == 1 || Number / 10 % 4 == 2; } }
    }

    public class Treatment
    {
        public string FullFileName { get; set; }
        public AntagonistType AntagonistType { get; set; }
        public bool IsMultiDieTreatment { get; set; }
        public List<Tooth> Teeth { get; } = new List<Tooth>();
        public List<Tooth> TeethInUpperJaw { get { return Teeth.Where(t => t.IsUpperJaw).ToList(); } }
        public List<Tooth> TeethInLowerJaw { get { return Teeth.Where(t => !t.IsUpperJaw).ToList(); } }
    }
}
