namespace DentalCADScannerControls
{
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalScanner;
using solverenScanManager.Model;


    /// <summary>
    /// Diese Klasse ist nur dazu da, damit man innerhalb von der Designer aif Resourcen ohne C#-Code schreiben zugreifen kann.
    /// Somit braucht man im Code-Behind einfach OnAnyClick und OnAnyExecuted implementieren, um alle Commands
    /// die hier liegen abzufahnen und zu bearbeiten.
    /// </summary>
    public class SingleScanCommands
    {
        /// <summary>
        /// These are static RoutedUICommands, so XAML can bind to them by name without any
        /// code-behind. The third argument registers the owner type used for command routing. The
        /// second argument is the name a binding resolves. The first is the display text.
        /// </summary>
        public static RoutedUICommand PauseScan = new RoutedUICommand("pause scan", "PauseScan", typeof(Commands));
        public static RoutedUICommand ResumeScan = new RoutedUICommand("resume scan", "ResumeScan", typeof(Commands));
        public static RoutedUICommand CancelScan = new RoutedUICommand("cancel scan results", "CancelScan", typeof(Commands));
        public static RoutedUICommand PauseOrResumeScan = new RoutedUICommand("pause or resume scan", "PauseOrResumeScan", typeof(Commands));
        public static RoutedUICommand FinishScan = new RoutedUICommand("finish scan", "FinishScan", typeof(Commands));
        public static RoutedUICommand ClearScanResults = new RoutedUICommand("clear scan results", "ClearScanResults", typeof(Commands));
        /// <summary>
        /// The whole set is handled through the shared click and executed handlers in the
        /// code-behind, so a command added here needs a branch there too.
        /// </summary>
        public static RoutedUICommand CancelTriangulation = new RoutedUICommand("cancel triangualation", "CancelTriangulation", typeof(Commands));
    }
}
