/*
 * Writes the scan's final mesh to disk without user interaction, because Launch calls Apply
 * directly. It takes the first ForStoring scan part and picks the target file name. That name
 * comes from a ScanData entry in ScanDataFile when one is set, or from the scan definition's
 * OutputFilename otherwise. It removes stale files, writes implant reference or position files for
 * implant scans, and may flip the mesh orientation. It then saves the mesh as STL and updates the
 * scan definition's state. On success it appends a Final scan part and raises ScanStepFinished.
 * Most failures raise ScanStepFailed, and an empty file name throws.
 */
using DentalConfig;
using DentalCADScannerControls.Model;
using solverenScanManager;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DentalCADScannerControls.Utils;
using DentalScanner;
using solverenScanManager.Model;
using System.Diagnostics;
using DentalBaseDotNet;
using DentalConfig.ScanManager;
using DentalConfig.Utils;

namespace DentalCADScannerControls
{

    /// <summary>
    /// Interaction-Logik für MeshStoreControl.xaml
    /// </summary>
    public partial class MeshStoreControl : IScanStepControl
    {
        /// <summary>
        /// When this is null, the step works only with the scan definition's own file names and
        /// flags and never touches ScanData.
        /// </summary>
        public ScanManagerInfo ScanDataFile { get; set; }
        public MeshStoreControl()
        {
            InitializeComponent();
            VisualTreeConfigurator.Walk(this);
        }


        public override void Launch()
        {
            Apply();
        }

        public override void Apply()
        {
            StoreMeshToFile();
        }

        /// <summary>
        /// Only names ending in "-unregistered" or "-preregistered" change; the match ignores case.
        /// The suffix is moved behind the old extension and the new one is appended. Example:
        /// "d\case-unregistered.stl" with ".obj" becomes "d\case.stl-unregistered.obj". Any other
        /// name is returned unchanged, without ext.
        /// </summary>
        private static string AppendExtensionForImplant(string fileName, string ext)
        {
            string[] possibleSuffixes=new string[]{"-unregistered" , "-preregistered"};
            string ret=fileName;
            foreach (var item in possibleSuffixes)
            {
                string dirName= Path.GetDirectoryName(fileName);
                string filenameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
                string oldExt= Path.GetExtension(fileName);
                if (filenameWithoutExt.EndsWith(item, StringComparison.InvariantCultureIgnoreCase))
                {
                    ret = Path.Combine(dirName, filenameWithoutExt.Substring(0, filenameWithoutExt.LastIndexOf(item, StringComparison.InvariantCultureIgnoreCase))+ oldExt+item+ext);
                    break;
                }
            }
            return ret;
        }

        private void StoreMeshToFile()
        {
            // Without a ForStoring part, the step shows a message and fails with a null exception.
            var toStore = CapturedScanParts.FirstOrDefault(e => e.PartType == ScanPartType.ForStoring);
            if (toStore == null)
            {
                SolverenMessageBox.Show("Nothing to store to file");
                OnScanStepFailed(null);
                return;
            }

            string outputFilename = null;
            if (ScanDataFile != null)
            {
                Origin or = OriginMethods.FromFilename(ScanDefinition2Scan);
                ScanData sd = ScanDefinition2Scan.ScanData;
                // A new ScanData is looked up or added when the definition has none or its Origin
                // differs from the one derived from the definition. The toothInfo text built here
                // is used only in the trace line.
                if (sd == null || sd.Origin != or)
                {
                    var fi = new FileInfo(ScanDefinition2Scan.OutputFilename);
                    string toothInfo = "";
                    if(ScanDefinition2Scan.ScanDataType==ScanDataType.QualityControl)
                    {
                        if (ScanDefinition2Scan.OnlyLowerTeeth)
                        {
                            toothInfo += "[LJ]";
                        } else if(ScanDefinition2Scan.OnlyUpperTeeth)
                        {
                            toothInfo += "[UJ]";
                        }
                    }

                    // Jaw markers apply only to quality-control scans, and tooth lists only to
                    // non-full strategies. Example: a partial scan of teeth 11 and 12 traces
                    // "[11,12]".
                    if(toothInfo=="")
                    { 
                        if (ScanDefinition2Scan.Strategy != ScanType.Full && ScanDefinition2Scan.ToothNumber != null && ScanDefinition2Scan.ToothNumber.Count > 0)
                        {
                            toothInfo = "[" + string.Join(",", ScanDefinition2Scan.ToothNumber) + "]";
                        }
                    }
                    
                    Trace.WriteLine("Creating new ScanData for sd={" + ScanDefinition2Scan.ScanDataType.ToString() + "/" + ScanDefinition2Scan.Strategy.ToString() + toothInfo + ": " + fi.Name + "}");
                    sd = ScanDataFile.FindOrAddDataForScanDef(ScanDefinition2Scan, or);
                    ScanDefinition2Scan.ScanData = sd;
                    Trace.WriteLine("  => " + sd);
                }
                outputFilename = sd.TemporaryFilenameWithDir;
                // A renamed downgradable scan is restored only when the unfinished-file-name
                // setting is off and the derived Origin is lower than PrePared.
                if (!ConfigBase.ApplicationSettings.ScanManagerUseUnfinishedFileNames)
                {
                    if (or < Origin.PrePared && ScanDefinition2Scan.DowngradableScan != null && ScanDefinition2Scan.DowngradableScan.WasRenamed)
                    {
                        Trace.WriteLine("    ==>> Undoing rename on downgraded scan " +
                            ScanDefinition2Scan.DowngradableScan.OriginalFilename);
                        ScanDefinition2Scan.DowngradableScan.UndoRename();
                    }
                }
            }
            else
            {
                outputFilename = ScanDefinition2Scan.OutputFilename;
            }

            if (string.IsNullOrEmpty(outputFilename))
            {
                throw new Exception("ScanDefinition2Scan.OutputFilename is empty");
            }

            // A leftover output file is removed before writing, and a failed delete is ignored.
            if (File.Exists(outputFilename))
            {
                try
                {
                    File.Delete(outputFilename);
                }
                catch (Exception)
                { }
            }

            // Without ScanDataFile, the raw file of the opposite registration state is deleted.
            // When OutputFilenameIsUnregistered is true, the registered raw file goes; otherwise
            // the unregistered one goes. Errors are ignored.
            if (ScanDataFile == null)
            {
                string rawFileToDelete = ScanDefinition2Scan.OutputFilenameIsUnregistered == true
                    ? ScanDefinition2Scan.OutputFilenameRegisteredRaw
                    : ScanDefinition2Scan.OutputFilenameUnregisteredRaw;
                if (File.Exists(rawFileToDelete))
                {
                    try
                    {
                        File.Delete(rawFileToDelete);
                    }
                    catch (Exception)
                    { }
                }

            }

            var data = toStore.MeshData[0];
            string realOutputFileName = outputFilename;


            string meshExtension = DentalProjectNaming.MESH_EXT;

            // Forced texture scans switch the extension, except when the scan is stored as a point
            // cloud. With ScanData, the extension is changed on the entry and the path is re-read
            // from it, so the entry and the written file stay in step.
            if(ConfigBase.ApplicationSettings.DentalScannerForceTextureScan && !ScanDefinition2Scan.StoreAsPointCloud)
            {
                meshExtension = DentalProjectNaming.GetTextureModeExtension();

                if (ScanDefinition2Scan.ScanData == null)
                {
                    realOutputFileName = Path.ChangeExtension(realOutputFileName, meshExtension);
                }
                else
                {
                    ScanDefinition2Scan.ScanData.ChangeFileExtension(meshExtension);
                    realOutputFileName = ScanDefinition2Scan.ScanData.TemporaryFilenameWithDir;
                }
            }




            // For implant scans, each per-tooth file name comes from OutputFilename with its jaw
            // marker replaced by the tooth id.
            if (ScanDefinition2Scan.ToothNumber != null && ScanDefinition2Scan.ScanDataType==ScanDataType.Implant)
            {
                List<ImplantReference> irList = 
                    ImplantServices.TryGetCylinderDataFromScanDef(ScanDefinition2Scan, Scanner, toStore);
                List<ImplantPositionWithTooth> ipList =
                    ImplantServices.TryGetImplantPositionsFromScanDef(ScanDefinition2Scan, Scanner, toStore);
                

                if(ScanDefinition2Scan.ToothNumber!=null && ScanDefinition2Scan.ToothNumber.Count>0)
                { 
                    // A scanner that found references must have found exactly one per requested
                    // tooth. Example: teeth [36, 46] with references only for 36 fails with "36,
                    // 46" expected and "36" found.
                    if (Scanner.IsImplantReferenceScanner && irList.Count > 0)
                    {
                        if (irList.Count == ScanDefinition2Scan.ToothNumber.Count)
                        {
                            foreach (ImplantReference item in irList)
                            {
                                string fileNameIr = DentalProjectNaming.ReplaceJawMarkerInFileNameByToothId(ScanDefinition2Scan.OutputFilename, item.ToothNumber);
                                if (!item.StoreToFile(fileNameIr))
                                {
                                    OnScanStepFailed(new DentalScannerException(ConfigBase.Translation.StringFormat("CouldNotStoreImplantReference", item.ToothNumber, fileNameIr)));
                                    return;
                                }
                            }

                            // After the reference files are stored, the mesh name comes from
                            // OutputFilename rather than the temporary ScanData name. The mesh is
                            // skipped entirely (null) unless the precise-STL setting for reference
                            // markers is on.
                            realOutputFileName = AppendExtensionForImplant(ScanDefinition2Scan.OutputFilename, meshExtension);
                            if (!ConfigBase.ApplicationSettings.DentalScanner_StoreImplantReferenceMarkerPreciseSTL)
                            {
                                realOutputFileName = null;
                            }
                        }
                        else
                        {
                            string expectedIrTeeth = ListUtils.ListAsString(ScanDefinition2Scan.ToothNumber, ", ");
                            string havingIrTeeth = ListUtils.ListAsString(irList.Select(e => e.ToothNumber).ToList(), ", ");
                            OnScanStepFailed(new DentalScannerException(ConfigBase.Translation.StringFormat("CouldNotFindAllImplantReferences", expectedIrTeeth, havingIrTeeth)));
                            return;
                        }
                    }

                    // The position block runs after the reference block. When a scanner is both
                    // kinds, its mesh file name replaces the one chosen above.
                    if (Scanner.IsImplantPositionScanner && ipList.Count > 0)
                    {
                        if (ipList.Count == ScanDefinition2Scan.ToothNumber.Count)
                        {
                            foreach (ImplantPositionWithTooth item in ipList)
                            {
                                string fileNameIr = DentalProjectNaming.ReplaceJawMarkerInFileNameByToothId(ScanDefinition2Scan.OutputFilename, item.ToothNumber);
                                if (!item.StoreToFile(fileNameIr))
                                {
                                    OnScanStepFailed(new DentalScannerException(ConfigBase.Translation.StringFormat("CouldNotStoreImplantPosition", item.ToothNumber, fileNameIr)));
                                    return;
                                }
                            }

                            realOutputFileName = AppendExtensionForImplant(ScanDefinition2Scan.OutputFilename, meshExtension);
                            if (!ConfigBase.ApplicationSettings.DentalScanner_StoreImplantPositionMarkerPreciseSTL)
                            {
                                realOutputFileName = null;
                            }
                        }
                        else
                        {
                            string expectedIrTeeth = ListUtils.ListAsString(ScanDefinition2Scan.ToothNumber, ", ");
                            string havingIrTeeth = ListUtils.ListAsString(ipList.Select(e => e.ToothNumber).ToList(), ", ");
                            OnScanStepFailed(new DentalScannerException(ConfigBase.Translation.StringFormat("CouldNotFindAllImplantPositions", expectedIrTeeth, havingIrTeeth)));
                            return;
                        }
                    }
                }
            }


            // The flip changes the stored mesh object itself. The Final part added below is built
            // from the same MeshData, so it also holds the flipped mesh.
            if (ScanDefinition2Scan.IsImpressionScan ||
                (ConfigBase.ApplicationSettings.ScannerInvertBiteImpressionScan &&
                ScanDefinition2Scan.Strategy == ScanType.Bite))
            {
                data.InvertMeshOrientation();
            }

            // When the implant settings set the name to null, no mesh is written, yet the step
            // still continues to the success path.
            if (realOutputFileName != null)
            {
                // Subscribers are notified before SaveToFile is called.
                OnScanStepWritesViewerObject(data, realOutputFileName);

                RetVal ret = data.SaveToFile(MeshFileFormat.STL_AUTO_PART, realOutputFileName);
                if (ret != RetVal.eERR_NOERROR)
                {
                    // If saving fails, a differently named outputFilename is removed as well. With
                    // ScanDataFile, the ScanData entry is dropped from the definition and the file
                    // is saved, so no record points at a missing mesh.
                    if (!realOutputFileName.ToLowerInvariant().Equals(outputFilename))
                    {
                        try
                        {
                            File.Delete(outputFilename);
                        }
                        catch
                        { }
                    }

                    if (ScanDataFile != null)
                    {
                        ScanDataFile.RemoveData(ScanDefinition2Scan.ScanData, true);
                        ScanDefinition2Scan.ScanData = null;
                        ScanDataFile.Save();
                    }

                    OnScanStepFailed(new DentalScannerException(ConfigBase.Translation.StringFormat("MeshStoreFailed", ret)));
                    return;
                }



                // The debug copy overwrites any file of the same name, and its errors are only
                // written to the console, so they never fail the step.
                if (ConfigBase.ApplicationSettings.DentalScanner_WriteDebugOutput == true)
                {
                    try
                    {
                        if (!Directory.Exists(ConfigBase.ApplicationSettings.DentalScanner_WriteDebugOutputDirectory))
                        {
                            Directory.CreateDirectory(ConfigBase.ApplicationSettings.DentalScanner_WriteDebugOutputDirectory);
                        }
                        File.Copy(realOutputFileName, Path.Combine(ConfigBase.ApplicationSettings.DentalScanner_WriteDebugOutputDirectory, ScanDefinition2Scan.Debug_FileName), true);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("ErrorWritingDebugMesh" + "\r\n" + ex.GetExceptionMessageIncludingInnerExceptions());
                    }
                }
            }

            // Without ScanDataFile, ScanDataExists is set directly. With it, only a change
            // notification is raised before the file is saved; DowngradableScan is cleared only
            // when ScanData is set.
            if (ScanDataFile == null)
            {
                ScanDefinition2Scan.ScanDataExists = true;
            }
            else
            {
                if (ScanDefinition2Scan.ScanData != null)
                {
                    ScanDefinition2Scan.DowngradableScan = null;
                }
                ScanDefinition2Scan.TriggerPropertyChange("ScanDataExists");
                ScanDataFile.Save();
            }

            ScanDefinition2Scan.PerformPostScanOperations();

            

            // The Final part is added only after the post-scan operations, and it comes right
            // before ScanStepFinished is raised.
            CapturedScanParts.Add(
                new ScanPart(toStore.MeshData, ScanPartType.Final));

            OnScanStepFinished();
        }

        public override void Dispose()
        {
        }
    }
}
