/*
 * Declares two static routed UI commands, each with display text, a name and Commands as owner
 * type, for controls to bind to.
 */
using System.Windows.Input;

namespace DentalCADScannerControls
{
    public class Commands
    {
        public static RoutedUICommand ScanToothDieSeparatly = new RoutedUICommand("scan tooth die separatly", "ScanToothDieSeparatly", typeof(Commands));

        public static RoutedUICommand StartRegionOfInterestScan = new RoutedUICommand("start region of interest scan", "StartRegionOfInterestScan", typeof(Commands));
    }
}
