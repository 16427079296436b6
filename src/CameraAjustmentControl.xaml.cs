/*
 * Lets the user choose a scanner camera mode as a wizard step. Launch records the scanner's
 * current mode for later restore, builds one radio button per supported mode from a XAML template
 * (adding the default mode if it is missing), and switches to the default mode. Every switch goes
 * through SetCameraMode, which hides the buttons, shows a spinner and disables Back and Next. It
 * then runs DoSetCameraMode inline, or on the thread pool when the command line contains
 * /SetCameraModeAsync; DoSetCameraMode restores the UI through the Dispatcher. Apply and Reject
 * both restore the recorded mode and unhook the owner window's resize handler, and Apply then
 * reports the step finished.
 */
using System;
using System.Windows.Controls;
using DentalScanner;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Collections.Generic;
using System.Linq;
using DentalConfig;
using DentalConfig.Utils;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Threading;
using DentalGUIHelper;
using DentalData;
using DentalCADScannerControls.Model;

namespace DentalCADScannerControls
{
    /// <summary>
    /// Interaction logic for CameraAjustmentControl.xaml
    /// </summary>
    public partial class CameraAjustmentControl : IScanStepControl
    {
        /// <summary>
        /// The scanner's mode at Launch. CleanUpAndRestore sets it back using setModeOnly.
        /// </summary>
        CameraMode _presetCameraMode;
        /// <summary>
        /// Changes only after the scanner call succeeds, so after a failed switch it still holds
        /// the last working mode.
        /// </summary>
        CameraMode _currCameraMode;
        // Set by Apply, so a switch that finishes afterwards leaves Back and Next disabled.
        bool _applied;
            
        /// <summary>
        /// Maps each mode to its button so a failed switch can re-check the previous button. Launch
        /// rebuilds it and CleanUpAndRestore clears it.
        /// </summary>
        private Dictionary<CameraMode, RadioButton> _cameraModeButtonMapping = new Dictionary<CameraMode, RadioButton>();

        /// <summary>
        /// Parsed once per mode. The image and label named in it are found by FindName and filled
        /// with the icon and text, and the label's foreground follows its radio button.
        /// </summary>
        private const string buttonLayout =
      "<RadioButton GroupName=\"scanModeGroup\" Margin=\"2,2,2,2\" Name=\"buttonImpressionMode\" Height=\"42\" Width=\"170\">\n" +
      "                        <Grid>\n" +
      "                            <Grid.ColumnDefinitions>\n" +
      "                                <ColumnDefinition Width=\"40\"></ColumnDefinition>\n" +
      "                                <ColumnDefinition Width=\"130\"></ColumnDefinition>\n" +
      "                            </Grid.ColumnDefinitions>\n" +
      "                            <Image Name=\"image\" Height=\"32\" Width=\"32\" Grid.Column=\"0\"/>\n" +
      "                            <Label Name=\"label\" Foreground=\"{Binding RelativeSource={RelativeSource FindAncestor, AncestorType={x:Type RadioButton}}, Path=Foreground}\" Height=\"25\" Grid.Column=\"1\" HorizontalAlignment=\"Center\"/>\n" +
      "                        </Grid>\n" +
      "                </RadioButton>";

        public CameraAjustmentControl()
        {
            InitializeComponent();

            VisualTreeConfigurator.Walk(this);
        }

        public override void Launch()
        {
            // Cleared so that switches in a relaunched step can enable Back and Next again.
            _applied = false;
            WizardControlsHost.IsBackButtonEnabled = true;
            WizardControlsHost.IsNextButtonEnabled = true;

            cameraModeContainer.Children.Clear();
            _cameraModeButtonMapping.Clear();
            List<CameraMode> supportedCameraModes = Scanner.ScannerSupportedCameraAjustmentModes;

            // backup preset mode
            this._presetCameraMode = Scanner.CameraMode;

            this._currCameraMode = Scanner.DefaultCameraMode;

            // The default mode is put first when the scanner's list lacks it, so the preselected
            // mode has a button to check.
            if (!supportedCameraModes.Contains(_currCameraMode))
                supportedCameraModes.Insert(0, _currCameraMode);

            foreach (CameraMode cameraMode in supportedCameraModes)
            {
                RadioButton rb = GetButtonForCameraMode(cameraMode);
                if (rb != null)
                {
                    cameraModeContainer.Children.Add(rb);
                    _cameraModeButtonMapping.Add(cameraMode, rb);
                }
            }

            VisualTreeConfigurator.Walk(cameraModeContainer);

            // The default mode is applied to the scanner, not just preselected.
            SetCameraMode(_currCameraMode);

       
            // Resizing the owner window re-sends the current mode, so the camera image area is
            // recomputed for the new layout.
            Window owner = CADWindow;
            if (owner != null)
            {
                owner.SizeChanged += Owner_SizeChanged;
            }

        }

        public override void Apply()
        {
            _applied = true;
            CleanUpAndRestore();
            // SetCameraMode inside CleanUpAndRestore disables both buttons, and because _applied
            // is set the completed switch does not re-enable them; they are also cleared here
            // directly.
            WizardControlsHost.IsBackButtonEnabled = false;
            WizardControlsHost.IsNextButtonEnabled = false;
            OnScanStepFinished();
        }

        /// <summary>
        /// Restores the preset mode without reporting anything; the manager then ends the wizard.
        /// </summary>
        public override void Reject()
        {
            CleanUpAndRestore();
        }

        public override void Dispose()
        {

        }

        private void Owner_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            SetCameraMode(_currCameraMode);
        }

        /// <summary>
        /// Picks the scene area right of this control's window, in scene coordinates. With the
        /// scene at screen X 200 and width 1000, and the window at Left 0 with width 400: x = 410
        /// and width = 200 + 1000 - 410 = 790, giving Rect(210, 0, 790, Scene.Height). If x falls
        /// left of the scene, the whole scene is used. With no window, it falls back to a 100×100
        /// square at the scene's top right.
        /// </summary>
        private Rect ComputeCameraImageDrawAreaInViewer()
        {
            Rect rect = new Rect(Scene.Width - 100, 0, 100, 100);

            Window owner = Window.GetWindow(this);
            if (owner != null)
            {
                System.Drawing.Point StartPoint;
                StartPoint = Scene.PointToScreen(new System.Drawing.Point(0, 0));

                double x = owner.Left + owner.ActualWidth + 10;
                double y = 0;
                if (x < StartPoint.X)
                {
                    double ww = (Scene.Width);
                    rect = new Rect(0, y, ww, Scene.Height);
                }
                else
                {
                    double ww = StartPoint.X + Scene.Width - x;
                    rect = new Rect(x - StartPoint.X, y, ww, Scene.Height);
                }
            }

            return rect;
        }

        private RadioButton GetButtonForCameraMode(CameraMode cameraMode)
        {
            // Text, tooltip and icon are looked up by keys built from the mode's name.
            var text = ConfigBase.Translation[string.Format("ScanManager.CameraMode.{0}", cameraMode)];

            var toolTip = ConfigBase.Translation[string.Format("ScanManager.CameraMode.{0}.ToolTip", cameraMode)];
            var icon = DentalConfig.ConfigBase.Icon[string.Format("ScanManager.CameraMode.{0}.Icon", cameraMode)];
            ParserContext context = new ParserContext();

            // The template string declares no namespaces, so the default and x prefixes are mapped
            // here before parsing.
            context.XmlnsDictionary.Add("", "http://schemas.microsoft.com/winfx/2006/xaml/presentation");
            context.XmlnsDictionary.Add("x", "http://schemas.microsoft.com/winfx/2006/xaml");

            var pb = System.Windows.Markup.XamlReader.Parse(buttonLayout, context) as RadioButton;
            pb.ToolTip = toolTip;
            // The Tag carries the mode for rb_Click, and the button is checked only if it matches
            // the current mode when it is built.
            pb.Tag = cameraMode;
            pb.Click += rb_Click;
            pb.IsChecked = (cameraMode == this._currCameraMode);

            var image = pb.FindName("image") as Image;
            if (image != null)
            {
                image.BeginInit();
                image.Source = icon;
                image.EndInit();
            }

            var label = pb.FindName("label") as Label;
            if (label != null)
            {
                label.Content = text;
            }

            VisualTreeConfigurator.Walk(pb);
            return pb;
        }

        private void rb_Click(object sender, RoutedEventArgs e)
        {
            RadioButton rb = sender as RadioButton;

            if (rb == null)
                return;

            // Only buttons whose Tag holds a CameraMode trigger a switch.
            if (rb.Tag is CameraMode)
            {
                SetCameraMode((CameraMode)rb.Tag);
            }
        }

        private void SetCameraMode(CameraMode mode)
        {
            SetCameraMode(mode, false);
        }

        /// <summary>
        /// When setModeOnly is true, only Scanner.CameraMode is assigned. Otherwise
        /// Scanner.SetCameraMode also gets the draw area, which is computed here on the UI thread.
        /// </summary>
        private void SetCameraMode(CameraMode mode, bool setModeOnly)
        {
            this.cameraModeContainer.Visibility = System.Windows.Visibility.Hidden;
            this.indicator.Visibility = Visibility.Visible;
            this.indicator.Spin = true;

            bool finished = false;
            WizardControlsHost.IsBackButtonEnabled = false;
            WizardControlsHost.IsNextButtonEnabled = false;

            Args arg = new Args() { cameraMode = mode, setCameraModeOnly = setModeOnly, rect = ComputeCameraImageDrawAreaInViewer() };

            VisualTreeConfigurator.DoWPFRedrawEvents();

            // On the async path, finished means only that the work was queued, and
            // DoSetCameraMode's finally restores the UI later.
            if (ApplicationSettingsProviderBase.CommandLine.Contains("/SetCameraModeAsync"))
            {
                try
                {
                    finished = ThreadPool.QueueUserWorkItem(DoSetCameraMode, arg);
                }
                catch (Exception)
                {
                    finished = false;
                }
            }
            else
            {
                DoSetCameraMode(arg);
                finished = true;
            }

            // This is reached only when queuing returned false or threw. In that case
            // DoSetCameraMode never runs, so the buttons and spinner are restored here.
            if (!finished)
            {
                this.cameraModeContainer.Visibility = System.Windows.Visibility.Visible;
                this.indicator.Visibility = Visibility.Collapsed;
                this.indicator.Spin = false;
            }
    
        }

        /// <summary>
        /// Runs on the UI thread or on a pool thread. Its UI changes go through Dispatcher.Invoke,
        /// which runs inline when already on the UI thread.
        /// </summary>
        void DoSetCameraMode(object o)
        {
            // Captured before the switch so the failure path can re-check the previous mode's
            // button.
            var prevMode = _currCameraMode;
            var arg = (Args)o;
            try
            {
           
                if(arg.setCameraModeOnly)
                {
                    Scanner.CameraMode = arg.cameraMode;
                }
                else
                {
                    Scanner.SetCameraMode(arg.cameraMode, arg.rect);
                }
       
                _currCameraMode = arg.cameraMode;
            }
            catch (Exception ex)
            {
                string text = ConfigBase.Translation.StringFormat("ScanManager.CameraAjustmentModeSwitchFailed", arg.cameraMode, ex.GetExceptionMessageIncludingInnerExceptions());
                // When the switch fails, the previously selected button is checked again;
                // _currCameraMode keeps its old value. Both run on the UI thread.
                Dispatcher.Invoke(new Action(() =>
                {
                    SolverenMessageBox.Show(text);
                    if (_cameraModeButtonMapping.ContainsKey(prevMode))
                        _cameraModeButtonMapping[prevMode].IsChecked = true;
                }));
            }
            finally
            {
                // The buttons reappear and the spinner stops whatever the outcome. Back and Next
                // are re-enabled only while Apply has not run.
                Dispatcher.Invoke(new Action(() =>
                {
                    //restore the state, if the task did something async
                    this.cameraModeContainer.Visibility = System.Windows.Visibility.Visible;
                    this.indicator.Visibility = Visibility.Collapsed;
                    this.indicator.Spin = false;
                    if (!_applied)
                    {
                        WizardControlsHost.IsBackButtonEnabled = true;
                        WizardControlsHost.IsNextButtonEnabled = true;
                    }
                }));
            }
           
        }
        private void CleanUpAndRestore()
        {
            // also restore the preset mode, even if nothing was selected.
            SetCameraMode(_presetCameraMode, true);

            _cameraModeButtonMapping.Clear();

            // CADWindow is found through this control's window, so the handler is unhooked only
            // while the control is still inside a window.
            Window owner = CADWindow;
            if (owner != null)
            {
                owner.SizeChanged -= Owner_SizeChanged;
            }
        }

        /// <summary>
        /// Returns null when the control is not in a window. Otherwise it returns that window's
        /// Owner, which may itself be null.
        /// </summary>
        private Window CADWindow
        {
            get
            {
                Window win = Window.GetWindow(this);
                if (win == null)
                    return null;

                // the second level is where all the controls are hosted
                return win.Owner;
            }
        }

        /// <summary>
        /// Bundles the switch inputs so they can pass as the single state object of
        /// QueueUserWorkItem.
        /// </summary>
        private class Args
        {
            public CameraMode cameraMode;
            public Rect rect;
            public bool setCameraModeOnly;
        }
    }
}
