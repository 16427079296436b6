/*
 * Shows and sets the scanner's camera preview and which camera it uses: ActiveCamera 1 for left, 2
 * for right and 0 for both. The Scanner setter swaps the state-change subscription. It disables
 * the control when there is no scanner or no camera preview, and otherwise syncs the toggle
 * buttons from the scanner. State changes sync them again, and the click handlers write straight
 * to the scanner.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DentalScanner;

namespace DentalCADScannerControls
{
    /// <summary>
    /// Interaction logic for ScannerCameraControl.xaml
    /// </summary>
    public partial class ScannerCameraControl : UserControl, IDisposable
    {
        #region Fields
        private DentalScannerBase _scanner;
        #endregion

        #region Public Members
        #region Scanner
        public DentalScannerBase Scanner
        {
            get { return _scanner; }
            set
            {
                // The old scanner is unsubscribed first, so only the current scanner updates this
                // control.
                if (_scanner != null)
                {
                    _scanner.DentalScannerStateChanged -= _scanner_DentalScannerStateChanged;
                }

                _scanner = value;
                // A scanner without camera preview is neither synced nor subscribed.
                if (_scanner == null || (_scanner != null && !_scanner.IsCameraPreviewAvailable))
                {
                    IsEnabled = false;
                }
                else
                {
                    IsEnabled = true;
                    UpdateUI();
                    _scanner.DentalScannerStateChanged += new DentalScannerStateChangedEventHandler(_scanner_DentalScannerStateChanged);
                }
            }
        }

        private void _scanner_DentalScannerStateChanged(DentalScannerBase scanner)
        {
            if (_scanner == scanner)
            {
                UpdateUI();
            }
        }

        private void UpdateUI()
        {
            // The toggles follow the scanner only in the Connected or Previewing state. In any
            // other state the control is disabled and every toggle is cleared.
            if (_scanner.State == ScannerState.Connected || _scanner.State == ScannerState.Previewing)
            {
                IsEnabled = true;
                this.buttonShowHideCameraView.IsChecked = _scanner.IsCameraPreviewActive;
                this.buttonLeftCamera.IsChecked = _scanner.ActiveCamera == 1;
                this.buttonRightCamera.IsChecked = _scanner.ActiveCamera == 2;
                this.buttonBothCamera.IsChecked = _scanner.ActiveCamera == 0;
            }
            else
            {
                IsEnabled = false;
                this.buttonShowHideCameraView.IsChecked = false;
                this.buttonLeftCamera.IsChecked = false;
                this.buttonRightCamera.IsChecked = false;
                this.buttonBothCamera.IsChecked = false;
            }
        }
        #endregion
        #endregion

        #region Constructor(s)
        public ScannerCameraControl()
        {
            InitializeComponent();
            
            DentalConfig.VisualTreeConfigurator.Walk(this);
        }
        #endregion

        #region UI handling
        private void buttonShowHideCameraView_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Turning the preview on or off also enables or disables the camera selector group.
            // The camera toggles are cleared while the preview is off.
            _scanner.IsCameraPreviewActive = buttonShowHideCameraView.IsChecked.GetValueOrDefault();
            gbCameraSelectorContainer.IsEnabled = buttonShowHideCameraView.IsChecked.GetValueOrDefault();
            if (_scanner.IsCameraPreviewActive)
            {
                this.buttonLeftCamera.IsChecked = _scanner.ActiveCamera == 1;
                this.buttonRightCamera.IsChecked = _scanner.ActiveCamera == 2;
                this.buttonBothCamera.IsChecked = _scanner.ActiveCamera == 0;
            }
            else
            {
                this.buttonLeftCamera.IsChecked = false;
                this.buttonRightCamera.IsChecked = false;
                this.buttonBothCamera.IsChecked = false;
            }
        }

        private void UpdateCameraId(int newId)
        {
            _scanner.ActiveCamera = newId;
        }

        private void buttonLeftCamera_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            _scanner.ActiveCamera = 1;
        }

        private void buttonRightCamera_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            _scanner.ActiveCamera = 2;
        }

        private void buttonBothCamera_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            _scanner.ActiveCamera = 0;
        }
        #endregion

        #region Dispose
        private bool isDisposed = false;
        public void Dispose()
        {
            if (!isDisposed)
            {
                // Unsubscribing keeps the scanner from calling UpdateUI on a disposed control.
                if (Scanner != null)
                {
                    Scanner.DentalScannerStateChanged -= _scanner_DentalScannerStateChanged;
                }
                isDisposed = true;
                GC.SuppressFinalize(this);
            }
        }
        #endregion
    }
}
