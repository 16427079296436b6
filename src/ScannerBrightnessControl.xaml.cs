/*
 * Gives the user a brightness slider, camera-preview and auto-brightness buttons for the current
 * scanner. The brightness is kept under a registry key named after the scanner. The Scanner setter
 * swaps the state-change subscription and sets which buttons are visible. The saved brightness is
 * applied once, either when the setter runs or on the first state change that shows the scanner
 * present. Moving the slider writes the value to the scanner, stores it, and starts a 500 ms timer
 * that refreshes the camera image once. Two guard flags stop values the code itself writes to the
 * slider from being sent back or stored again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DentalConfig;
using DentalConfig.ScanManager;
using DentalConfig.Utils;
using DentalGUIHelper;
using DentalScanner;
using solverenScanManager.Model;
using System.Windows.Threading;

namespace DentalCADScannerControls
{
    /// <summary>
    /// Interaction logic for ScannerBrightnessControl.xaml
    /// </summary>
    public partial class ScannerBrightnessControl : UserControl, IDisposable
    {
        public ScannerBrightnessControl()
        {
            InitializeComponent();

            DataContext = this;

            VisualTreeConfigurator.Walk(this);

            // Tick stops the timer, so each Start leads to at most one forced camera image
            // refresh.
            _timer.Interval = TimeSpan.FromMilliseconds(500);
            _timer.Tick += new EventHandler(OnTimerTick);
        }

        private DispatcherTimer _timer = new DispatcherTimer();

        public Button AdvancedOptionButton
        {
            get { return btnAdvancedOptions; }
        }

        /// <summary>
        /// Set when the scanner is already present at assignment, or later by
        /// OnScannerStateChanged. This makes sure the saved brightness is applied only once per
        /// assignment.
        /// </summary>
        private bool _wasConnectedWhenSet;

        /// <summary>
        /// Set while UpdateUI copies the scanner's brightness into the slider. The value still
        /// reaches the scanner but is not written to the registry.
        /// </summary>
        private bool _ignoreBrightnessUpdate;
        /// <summary>
        /// Set while auto-brightness updates the slider. The ValueChanged handler then does
        /// nothing, because the value is already stored.
        /// </summary>
        private bool _ignoreSliderValueChange;

        #region DentalScanner
        private DentalScannerBase _scanner;

        public DentalScannerBase Scanner
        {
            get { return _scanner; }
            set
            {
                // The old scanner is unsubscribed before the swap, so a replaced scanner no longer
                // drives this control.
                if (_scanner != null)
                {
                    _scanner.DentalScannerStateChanged -= OnScannerStateChanged;
                }

                _scanner = value;

                // Only a non-null scanner with brightness support is subscribed and synced. For a
                // null scanner or one without brightness, the buttons are hidden and the slider is
                // disabled.
                if (_scanner != null && _scanner.HasBrightness)
                {
                    this.toggleButtonCameraOnOff.Visibility = _scanner.IsCameraPreviewAvailable ? Visibility.Visible : Visibility.Collapsed;
                    this.btnAutoBrightness.Visibility = _scanner.IsCameraPreviewAvailable && _scanner.IsAutomaticBrightnessAdjustmentSupported ? Visibility.Visible : Visibility.Collapsed;
                    this.scannerBrightnessSlider.IsEnabled = true;

                    if (_scanner.IsCameraPreviewAvailable)
                    {
                        this.toggleButtonCameraOnOff.IsChecked = _scanner.IsCameraPreviewActive;
                    }
                    _scanner.DentalScannerStateChanged += OnScannerStateChanged;


                    _wasConnectedWhenSet = _scanner.IsScannerPresent;
                    if (_wasConnectedWhenSet) SetLastStoredBrightness();


                    UpdateUI();
                }
                else
                {
                    this.toggleButtonCameraOnOff.IsChecked = false;
                    this.toggleButtonCameraOnOff.Visibility = Visibility.Collapsed;
                    this.btnAutoBrightness.Visibility = Visibility.Collapsed;
                    this.scannerBrightnessSlider.IsEnabled = false;
                }
            }
        }

        void OnScannerStateChanged(DentalScannerBase scanner)
        {
            if (scanner == _scanner)
            {
                // The first event that shows a scanner present, when it was absent at assignment,
                // applies the saved brightness.
                if (!_wasConnectedWhenSet && scanner.IsScannerPresent)
                {
                    _wasConnectedWhenSet = true;
                    SetLastStoredBrightness();
                }
                UpdateUI();
            }
        }

        private void SetLastStoredBrightness()
        {
            string m_sKey = string.Format(@"Software\DentalCAD\Scanners\{0}",_scanner.ScannerName);
            RegistryEditorBase m_reg = new RegistryEditorBase(m_sKey);
            // If no value is stored, the scanner's current brightness stays as it is.
            Double? brightness = m_reg.GetDouble("Brightness");
            if(brightness.HasValue)
            {
                _scanner.Brightness = brightness.Value;
            }
        }

        /// <summary>
        /// The control is enabled with white text only in the Connected or Previewing state.
        /// Otherwise it is disabled and grey.
        /// </summary>
        private void UpdateUI()
        {
            if (_scanner.State == ScannerState.Connected || _scanner.State == ScannerState.Previewing)
            {
                IsEnabled = true;
                Foreground = Brushes.White;
            }
            else
            {
                IsEnabled = false;
                Foreground = Brushes.Gray;
            }


            _ignoreBrightnessUpdate = true;
            double brightness = _scanner.Brightness;
            // A NaN or negative brightness leaves the slider where it was.
            if (!double.IsNaN(brightness) && brightness >= 0)
            {
                this.scannerBrightnessSlider.Value = brightness;
            }
            _ignoreBrightnessUpdate = false;

            if (_scanner.IsCameraPreviewAvailable)
            {
                this.toggleButtonCameraOnOff.IsChecked = _scanner.IsCameraPreviewActive;
            }
        }

        private void OnTimerTick(object sender, EventArgs e)
        {
            // This null check makes a tick that arrives after Dispose do nothing.
            if (_timer != null)
            {
                _timer.Stop();
                _scanner.ForceCameraImageUpdate(false);
            }
        }

        private void scannerBrightnessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Changes are ignored with no scanner, with a scanner that has no brightness, or while
            // auto-brightness is updating the slider.
            if (_scanner != null && _scanner.HasBrightness && !_ignoreSliderValueChange)
            {
                _scanner.Brightness = e.NewValue;
                if (!_ignoreBrightnessUpdate)
                    UpdateStoredBrightness();

                _timer.Start();
            }
        }

        private void UpdateStoredBrightness()
        {
            string m_sKey = string.Format(@"Software\DentalCAD\Scanners\{0}", _scanner.ScannerName);
            RegistryEditorBase m_reg = new RegistryEditorBase(m_sKey);
            m_reg.SetDouble("Brightness", _scanner.Brightness);
        }
        #endregion

        private void toggleButtonCameraOnOff_Click(object sender, RoutedEventArgs e)
        {
            if (_scanner != null && _scanner.IsCameraPreviewAvailable)
            {
                _scanner.IsCameraPreviewActive = toggleButtonCameraOnOff.IsChecked.GetValueOrDefault();
            }
        }

        #region IDisposable
        private bool isDisposed = false;
        public void Dispose()
        {
            if (!isDisposed)
            {
                if (_timer != null)
                {

                    _timer.Stop();
                    _timer = null;
                }
                if (Scanner != null)
                {
                    Scanner.DentalScannerStateChanged -= OnScannerStateChanged;
                }
                isDisposed = true;
                GC.SuppressFinalize(this);
            }
        }
        #endregion

        private bool _doMouseWheelUseLargeChange = false;
        /// <summary>
        /// Chooses whether one wheel notch moves the slider by LargeChange or by SmallChange.
        /// </summary>
        public bool DoMouseWheelUseLargeChange
        {
            get { return _doMouseWheelUseLargeChange; }
            set { _doMouseWheelUseLargeChange = value; }
        }

        private void scannerBrightnessSlider_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Only the sign of Delta counts, and the result is clamped to the slider range. For
            // example, with a value of 50, a SmallChange of 1 and a Delta of -120, the slider goes
            // to 49.
            if (e.Delta == 0) return;
            double correction = (e.Delta < 0) ? -1 : 1;
            double increase_block = DoMouseWheelUseLargeChange ? scannerBrightnessSlider.LargeChange : scannerBrightnessSlider.SmallChange;
            scannerBrightnessSlider.Value = Math.Min(Math.Max(scannerBrightnessSlider.Value + (increase_block * correction), scannerBrightnessSlider.Minimum), scannerBrightnessSlider.Maximum);
        }

        private void btnAutoBrightness_Click(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            // The scanner adjusts itself behind an hourglass cursor. The new value is then stored
            // and shown only if it is a valid, non-negative number.
            using (new HourGlassHolder())
            {
                Scanner.AutoAdjustBrightness();
            }

            _ignoreSliderValueChange = true;
            double brightness = _scanner.Brightness;
            if (!double.IsNaN(brightness) && brightness >= 0)
            {
                UpdateStoredBrightness();
                this.scannerBrightnessSlider.Value = brightness;
            }
            _ignoreSliderValueChange = false;
        }
    }
}
