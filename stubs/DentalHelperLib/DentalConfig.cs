// Stand-in for the host's configuration library (DentalConfig): settings, translations, icons,
// colours, the user settings file, message boxes and treatment loading. Plain behaviour only: no
// translations and no art ship with it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;
using DentalBaseDotNet;
using DentalData;
using solverenScanManager.Model;

namespace DentalConfig
{
    public delegate void VisualTreeConfiguratorWalkEventHandler(DependencyObject walkingThisObjectRightNow, bool started);
    public delegate void LeftMouseDownHandler(ImplantPositionMarker marker);

    /// <summary>
    /// The application settings, reached as ConfigBase.ApplicationSettings and as
    /// DentalData.Config.ApplicationSettings. The defaults offer what the scan manager offers:
    /// auto-connect, the scan options, every articulation option, the contact point step, a
    /// multi-die plug-in and the precise-STL mesh of both implant scanner kinds.
    /// </summary>
    public class ApplicationSettingsProviderCAD
    {
        public string AppDir { get; set; } = AppContext.BaseDirectory;
        public string UserSettingsFileFullName { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DentalCADScanner", "user.config");
        public string VendorProductName { get; set; } = "DentalCAD Scanner";
        public string MultiDiePluginName { get; set; } = "StandInMultiDie";
        public string ScanManagerCurrentlyLoadedTreatmentPath { get; set; }
        public bool AutoStyleTextBlock { get; set; }
        public bool IsSingleInstanceModeActivated { get; set; }
        public bool DentalScannerForceTextureScan { get; set; }
        public bool DentalScanner_ShowAPIDebugMessages { get; set; }
        public bool DentalScanner_StoreImplantPositionMarkerPreciseSTL { get; set; } = true;
        public bool DentalScanner_StoreImplantReferenceMarkerPreciseSTL { get; set; } = true;
        public bool? DentalScanner_WriteDebugOutput { get; set; } = false;
        public string DentalScanner_WriteDebugOutputDirectory { get; set; } = Path.Combine(Path.GetTempPath(), "DentalCADScannerDebug");
        public int IgnoreButtonClickAfterClickForMilliseconds { get; set; } = 500;
        public int BackgroundImagePosition { get; set; }
        public bool MeshEditPolygonSelectionCloseHolesByCurvature { get; set; }
        public bool ScanManagerAllowScanAgainAutomatically { get; set; }
        public bool ScanManagerAutoRun { get; set; }
        public bool ScanManagerContactPointScanningStepEnabled { get; set; } = true;
        public bool ScanManagerIntraOralOnly { get; set; }
        public bool ScanManagerIsAutoConnectEnabled { get; set; } = true;
        public bool ScanManagerKeepUseSingleScanColoringAfterScanning { get; set; }
        public bool ScanManagerNoTransparancy { get; set; }
        public bool ScanManagerScanPrepOnMultiDieMixUpperWithLowerJawPreps { get; set; }
        public bool ScanManagerScanPrepOnMultiDieOptionAvail { get; set; } = true;
        public bool ScanManagerScanWaxupBothWayOptionAvail { get; set; } = true;
        public bool ScanManagerUseTransferPlateForArtiOptionAvail { get; set; } = true;
        public ArticulationOptionCollection ScanManagerArticulatorOptionsAvail { get; set; } = new ArticulationOptionCollection { ArticulationOption.ArticulatorWithPlatform, ArticulationOption.CentricBuildUpp, ArticulationOption.CentricBuildLow };
        public bool ScanManagerUseRecordedScanDataForScanning { get; set; }
        public bool ScanManagerUseSingleScanColoring { get; set; }
        public bool ScanManagerUseUnfinishedFileNames { get; set; }
        public bool ScannerInvertBiteImpressionScan { get; set; }
    }

    public class ApplicationSettingsProviderBase
    {
        public static string CommandLine { get { return Environment.CommandLine; } }
    }

    /// <summary>
    /// Returns the key itself: no translations ship with the stand-in.
    /// </summary>
    public class TranslationTable
    {
        public string this[string key] { get { return key; } }

        public string StringFormat(string key, params object[] args)
        {
            return args.Length == 0 ? key : key + " " + string.Join(" ", args);
        }
    }

    /// <summary>
    /// No art ships with the stand-in: every icon is null.
    /// </summary>
    public class IconTable
    {
        public BitmapSource this[string key] { get { return null; } }
        public System.Drawing.Bitmap GetBitmap(string key, bool p2, object p3) { return null; }
    }

    /// <summary>
    /// A fixed colour per key, derived from the key's characters.
    /// </summary>
    public class ColorParamsTable
    {
        public System.Drawing.Color GetColor(string key)
        {
            int h = key.Aggregate(17, (a, c) => a * 31 + c) & 0xFFFFFF;
            return System.Drawing.Color.FromArgb(255, (h >> 16) & 0xFF, (h >> 8) & 0xFF, h & 0xFF);
        }

        public System.Windows.Media.Color GetColorWPF(string key)
        {
            System.Drawing.Color c = GetColor(key);
            return System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B);
        }
    }

    public class ConfigBase
    {
        public static ApplicationSettingsProviderCAD ApplicationSettings { get; } = new ApplicationSettingsProviderCAD();
        public static TranslationTable Translation { get; } = new TranslationTable();
        public static IconTable Icon { get; } = new IconTable();
        public static ColorParamsTable ColorParams { get; } = new ColorParamsTable();
        public static bool Is64Bit { get { return Environment.Is64BitProcess; } }

        /// <summary>
        /// Tries to create and delete a file in the folder.
        /// </summary>
        public static bool CheckDirectoryWritePermissions(string directory, bool p2)
        {
            try
            {
                string probe = Path.Combine(directory, Path.GetRandomFileName());
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public static class Appearance
    {
        public static Brush ScanManagerWindowBackground { get { return Brushes.WhiteSmoke; } }
        public static Brush ScanManagerWindowBorder { get { return Brushes.Gray; } }
    }

    /// <summary>
    /// The user settings file: an XML file of sections holding key/value entries.
    /// </summary>
    public static class Setting
    {
        public static object QueryUserConfigFile(string fileName, string section, string key, Type type, out bool found)
        {
            found = false;
            if (!File.Exists(fileName))
                return null;
            XElement entry = XDocument.Load(fileName).Root.Elements("section")
                .Where(s => (string)s.Attribute("name") == section)
                .Elements("add").FirstOrDefault(a => (string)a.Attribute("key") == key);
            if (entry == null)
                return null;
            found = true;
            return Convert.ChangeType((string)entry.Attribute("value"), type, CultureInfo.InvariantCulture);
        }

        public static void WriteUserConfigFile(string fileName, string section, string key, object value)
        {
            XDocument doc = File.Exists(fileName) ? XDocument.Load(fileName) : new XDocument(new XElement("settings"));
            XElement sectionElement = doc.Root.Elements("section").FirstOrDefault(s => (string)s.Attribute("name") == section);
            if (sectionElement == null)
                doc.Root.Add(sectionElement = new XElement("section", new XAttribute("name", section)));
            XElement entry = sectionElement.Elements("add").FirstOrDefault(a => (string)a.Attribute("key") == key);
            if (entry == null)
                sectionElement.Add(entry = new XElement("add", new XAttribute("key", key)));
            entry.SetAttributeValue("value", Convert.ToString(value, CultureInfo.InvariantCulture));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
            doc.Save(fileName);
        }
    }

    /// <summary>
    /// Values under a key of the current user's registry.
    /// </summary>
    public class RegistryEditorBase
    {
        private readonly string _subKey;

        public RegistryEditorBase(string subKey) { _subKey = subKey; }

        public double? GetDouble(string name)
        {
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(_subKey))
            {
                object value = key == null ? null : key.GetValue(name);
                double result;
                return value != null && double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : (double?)null;
            }
        }

        public void SetDouble(string name, double value)
        {
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(_subKey))
                key.SetValue(name, value.ToString(CultureInfo.InvariantCulture));
        }
    }

    public static class FileUtil
    {
        public static DateTime? GetLastModificationDate(string fileName)
        {
            return File.Exists(fileName) ? File.GetLastWriteTime(fileName) : (DateTime?)null;
        }
    }

    /// <summary>
    /// Reads a treatment file:
    /// &lt;treatment antagonist="Model" multiDie="false"&gt;&lt;tooth number="11" kind="Prep"/&gt;...&lt;/treatment&gt;
    /// A prep tooth may carry contactPoints="true".
    /// </summary>
    public static class TreatmentServices
    {
        public static Treatment LoadTreatmentFromFile(string fileName)
        {
            XElement root = XDocument.Load(fileName).Root;
            if (root == null || root.Name != "treatment")
                throw new InvalidDataException("Not a treatment file: " + fileName);
            Treatment treatment = new Treatment
            {
                FullFileName = Path.GetFullPath(fileName),
                AntagonistType = (AntagonistType)Enum.Parse(typeof(AntagonistType), (string)root.Attribute("antagonist") ?? "None"),
                IsMultiDieTreatment = (bool?)root.Attribute("multiDie") ?? false
            };
            foreach (XElement tooth in root.Elements("tooth"))
            {
                treatment.Teeth.Add(new Tooth
                {
                    Number = (int)tooth.Attribute("number"),
                    Kind = (ScanDataType)Enum.Parse(typeof(ScanDataType), (string)tooth.Attribute("kind") ?? "Prep"),
                    ContactPoints = (bool?)tooth.Attribute("contactPoints") ?? false
                });
            }
            return treatment;
        }
    }

    public static class DentalScannerHelper
    {
        public static bool IsAllowedScannerName(string scannerName)
        {
            return DentalScanner.DentalScannerBase.KnownScannerNames.Contains(scannerName);
        }
    }

    public static class ErrorReporting
    {
        public static void HandleException(Exception ex, bool showToUser = false)
        {
            Trace.WriteLine("ErrorReporting: " + ex);
        }
    }

    public static class SolverenMessageBox
    {
        public static void Show(string text) { MessageBox.Show(text); }
        public static void Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon) { MessageBox.Show(text, caption, button, icon); }
    }

    public static class SolverenNotification
    {
        public static void Show(string text, string title, MessageBoxImage image, bool isCancelable)
        {
            MessageBox.Show(text, title, isCancelable ? MessageBoxButton.OKCancel : MessageBoxButton.OK, image);
        }
    }

    /// <summary>
    /// A small dialog with one button per option; returns the index of the chosen one, or -1
    /// when the dialog is closed without a choice.
    /// </summary>
    public static class MultiMessageBox
    {
        public static int Show(string message, params string[] buttons)
        {
            int result = -1;
            Window dialog = new Window { SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterScreen, Title = "" };
            StackPanel panel = new StackPanel { Margin = new Thickness(12) };
            panel.Children.Add(new TextBlock { Text = message, Margin = new Thickness(0, 0, 0, 12) });
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
            for (int i = 0; i < buttons.Length; i++)
            {
                int index = i;
                Button b = new Button { Content = buttons[i], Margin = new Thickness(4), Padding = new Thickness(8, 2, 8, 2) };
                b.Click += (s, e) => { result = index; dialog.Close(); };
                row.Children.Add(b);
            }
            panel.Children.Add(row);
            dialog.Content = panel;
            dialog.ShowDialog();
            return result;
        }
    }

    /// <summary>
    /// Shows the wait cursor while it lives.
    /// </summary>
    public class HourGlassHolder : IDisposable
    {
        private readonly Cursor _previous = Mouse.OverrideCursor;

        public HourGlassHolder() { Mouse.OverrideCursor = Cursors.Wait; }

        public void Dispose() { Mouse.OverrideCursor = _previous; }
    }

    public class TrayNotifier
    {
        public static TrayNotifier Instance { get; } = new TrayNotifier();

        /// <summary>
        /// There is no tray icon in the stand-in: the main window is minimised.
        /// </summary>
        public void HideApplicationToTray()
        {
            if (Application.Current != null && Application.Current.MainWindow != null)
                Application.Current.MainWindow.WindowState = WindowState.Minimized;
        }
    }

    public static class VisualTreeConfigurator
    {
        public static event VisualTreeConfiguratorWalkEventHandler OnVisualTreeConfiguratorWalk;

        /// <summary>
        /// Tells the listeners that a walk over the element starts and ends.
        /// </summary>
        public static void Walk(DependencyObject root)
        {
            if (OnVisualTreeConfiguratorWalk != null)
            {
                OnVisualTreeConfiguratorWalk(root, true);
                OnVisualTreeConfiguratorWalk(root, false);
            }
        }

        /// <summary>
        /// Lets the dispatcher process everything down to the priority, so the window redraws.
        /// </summary>
        public static void DoWPFRedrawEvents(DispatcherPriority priority = DispatcherPriority.Render, bool p2 = false)
        {
            Dispatcher.CurrentDispatcher.Invoke(priority, new Action(() => { }));
        }
    }

    /// <summary>
    /// The CAD main window, into whose navigation bar the scan manager puts its controls.
    /// </summary>
    public interface ICADWindow
    {
        UIElement CreateToolsButton();
        UIElement CreateDefaultViewButtons();
        void SetNavigationBarContent(UIElement content);
        void RestoreNavigationBarContent();
    }

    /// <summary>
    /// Cylinder data of a scan abutment, linked to a tooth.
    /// </summary>
    public class ImplantReference
    {
        public int ToothNumber { get; set; }
        public Vec3 Position { get; set; }
        public Vec3 Axis { get; set; }

        public bool StoreToFile(string fileName)
        {
            return ImplantFile.Store(this, fileName);
        }
    }

    /// <summary>
    /// An implant position paired with a tooth.
    /// </summary>
    public class ImplantPositionWithTooth
    {
        public ImplantPositionWithTooth() { }

        public ImplantPositionWithTooth(ImplantReference position, int toothNumber)
        {
            Position = position;
            ToothNumber = toothNumber;
        }

        public ImplantReference Position { get; set; }
        public int ToothNumber { get; set; }

        public bool StoreToFile(string fileName)
        {
            return ImplantFile.Store(this, fileName);
        }
    }

    internal static class ImplantFile
    {
        public static bool Store(object data, string fileName)
        {
            try
            {
                using (StreamWriter writer = new StreamWriter(fileName))
                    new XmlSerializer(data.GetType()).Serialize(writer, data);
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                return false;
            }
        }
    }

    /// <summary>
    /// The viewer's marker of a scan abutment: on its scene while it lives. The viewer raises
    /// LeftMouseDown when it is clicked.
    /// </summary>
    public class ImplantPositionMarker : IDisposable
    {
        public ImplantPositionMarker(Scene scene, ImplantReference ir, System.Drawing.Color color)
        {
            Scene = scene;
            ImplantReference = ir;
            Color = color;
            if (scene != null)
                scene.Markers.Add(this);
        }

        public event LeftMouseDownHandler LeftMouseDown;

        public Scene Scene { get; private set; }
        public ImplantReference ImplantReference { get; private set; }
        public System.Drawing.Color Color { get; set; }
        public string Text { get; set; }

        /// <summary>
        /// The viewer's left click on the marker.
        /// </summary>
        public void ViewerClick()
        {
            if (LeftMouseDown != null)
                LeftMouseDown(this);
        }

        public void Dispose()
        {
            if (Scene != null)
                Scene.Markers.Remove(this);
        }
    }
}
