using System;
using System.Windows;
using System.Windows.Controls;
using DentalConfig;
using DentalScanner;

namespace DentalCADScannerControls
{
    /// <summary>
    /// The view shown while no treatment is loaded: the waiting scanner with its camera controls,
    /// and a button to pick the treatment file to load.
    /// </summary>
    public partial class StandbyControl : UserControl
    {
        public StandbyControl()
        {
            InitializeComponent();
            buttonOpenTreatment.Content = ConfigBase.Translation["ScanManager.OpenTreatment"];
            VisualTreeConfigurator.Walk(this);
        }

        /// <summary>
        /// Raised with the treatment file the user picked.
        /// </summary>
        public event Action<string> ProjectSelected;

        private DentalScannerBase _scanner;
        public DentalScannerBase Scanner
        {
            get { return _scanner; }
            set
            {
                _scanner = value;
                tbScannerName.Text = value == null ? "" : value.ScannerName;
                scannerCameraControl.Scanner = value;
            }
        }

        private void buttonOpenTreatment_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = ConfigBase.Translation["ScanManager.OpenTreatment"],
                Filter = ConfigBase.Translation["ScanManager.TreatmentFiles"] + " (*.xml)|*.xml|*.*|*.*"
            };
            if (dialog.ShowDialog(Window.GetWindow(this)) == true && ProjectSelected != null)
                ProjectSelected(dialog.FileName);
        }
    }
}
