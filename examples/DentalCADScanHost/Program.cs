/*
 * Starts a WPF application with a CAD window and a scan window owned by it. Main reads a scanner
 * name and an optional treatment file from the arguments and creates the Scene they share. It
 * shows CadWindow, then sets up the scan window as a ScannerManager with the CAD window, the scene
 * and the scanner name. Once the scan window is loaded, it connects a scanner if the manager has
 * one and loads the treatment file, closing the project when loading fails. CadWindow keeps one
 * button per scene marker and rebuilds them whenever the marker collection changes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DentalCADScannerControls;
using DentalConfig;
using DentalData;
using DentalScanner;
using solverenScanManager;

namespace DentalCADScanHost
{
    /// <summary>
    /// Stands for the CAD window: it holds the scene grid the scan window is placed over and a
    /// navigation bar the scan manager puts its brightness control into. The scene area shows a
    /// button for each implant marker of the scene; its click is the viewer's click on the marker.
    /// </summary>
    public class CadWindow : Window, ICADWindow
    {
        private readonly DockPanel _navigationBar = new DockPanel { Width = 220 };
        private readonly WrapPanel _markerButtons = new WrapPanel { VerticalAlignment = VerticalAlignment.Bottom };
        private readonly Scene _scene;

        public CadWindow(Scene scene)
        {
            Title = "CAD";
            Width = 1200;
            Height = 800;
            // RegisterName below needs a name scope on the window; without this one, registering
            // "sceneGrid" would fail.
            NameScope.SetNameScope(this, new NameScope());
            Grid sceneGrid = new Grid();
            RegisterName("sceneGrid", sceneGrid);
            sceneGrid.Children.Add(_markerButtons);
            _scene = scene;
            _scene.Markers.CollectionChanged += (s, e) => ShowMarkerButtons();
            DockPanel root = new DockPanel();
            DockPanel.SetDock(_navigationBar, Dock.Left);
            root.Children.Add(_navigationBar);
            root.Children.Add(sceneGrid);
            Content = root;
        }

        private void ShowMarkerButtons()
        {
            // Clears and recreates every button, so buttons of removed markers disappear and each
            // label uses the marker's current Text.
            _markerButtons.Children.Clear();
            foreach (ImplantPositionMarker marker in _scene.Markers)
            {
                Button button = new Button { Content = "Marker: " + marker.Text, Margin = new Thickness(4), Padding = new Thickness(8, 2, 8, 2) };
                button.Click += (s, e) =>
                {
                    marker.ViewerClick();
                    // Rebuilt after the click so the labels show the marker texts as they are
                    // after ViewerClick.
                    ShowMarkerButtons();
                };
                _markerButtons.Children.Add(button);
            }
        }

        public UIElement CreateToolsButton() { return new Button { Content = "Tools" }; }

        public UIElement CreateDefaultViewButtons() { return new Button { Content = "Default view" }; }

        /// <summary>
        /// Replaces whatever the bar held; RestoreNavigationBarContent leaves it empty.
        /// </summary>
        public void SetNavigationBarContent(UIElement content)
        {
            _navigationBar.Children.Clear();
            _navigationBar.Children.Add(content);
        }

        public void RestoreNavigationBarContent()
        {
            _navigationBar.Children.Clear();
        }
    }

    public static class Program
    {
        /// <summary>
        /// DentalCADScanHost [treatment.xml] [--scanner=NAME]
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Example: "--scanner=Foo" yields the name "Foo"; without such an argument
            // DentalScannerBase.StandInScannerName is used.
            string scannerArgument = args.FirstOrDefault(a => a.StartsWith("--scanner="));
            string scannerName = scannerArgument == null ? DentalScannerBase.StandInScannerName : scannerArgument.Substring("--scanner=".Length);
            // The first argument not starting with "--" is the treatment file; with none it stays
            // null and no project is loaded.
            string treatmentFile = args.FirstOrDefault(a => !a.StartsWith("--"));

            // Closing the CAD window ends the application, scan window included.
            Application app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            Scene scene = new Scene();
            CadWindow cadWindow = new CadWindow(scene);
            app.MainWindow = cadWindow;
            cadWindow.Show();

            // Owned by the CAD window, so it stays in front of it and closes with it.
            DentalCADScanWindow scanWindow = new DentalCADScanWindow { Owner = cadWindow, Width = 360, Height = 640 };
            ScannerManager scanManager = scanWindow;
            scanManager.CADWindow = cadWindow;
            scanManager.ScannerArguments = new object[] { scene, scannerName };
            scanManager.ScanFinished += (projectName, success, errors, option) =>
                Console.WriteLine("ScanFinished: " + projectName + " success=" + success + " errors=" + errors + " option=" + option);
            // The host's start work waits for the window to be loaded: LoadProject needs it.
            scanWindow.Loaded += (s, e) =>
            {
                if (scanManager.Scanner != null)
                    scanManager.AutoConnectToScannerIfRequired();
                // A treatment file that fails to load closes the project with false.
                if (treatmentFile != null && !scanManager.LoadProject(treatmentFile))
                    scanManager.CloseProject(false);
            };
            scanWindow.Show();
            app.Run();
        }
    }
}
