using DentalConfig;
using System.Windows;
using System.Windows.Controls;

namespace DentalCADScannerControls
{
    /// <summary>
    /// Description for ConnectingToScannerControl.
    /// </summary>
    public partial class ConnectingToScannerControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Initializes a new instance of the ConnectingToScannerControl class.
        /// </summary>
        public ConnectingToScannerControl()
        {
            // The walk runs after InitializeComponent, once the named elements from the XAML
            // exist, so that VisualTreeConfigurator can set up the visual tree.
            this.InitializeComponent();

            VisualTreeConfigurator.Walk(this);
        }
    }
}
