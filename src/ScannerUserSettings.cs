/*
 * Holds one brightness control at a time and places it in the navigation bar of the application's
 * main window. ShowBrightnessControl works only when that window implements ICADWindow. It first
 * restores the bar and disposes any earlier control, then builds a dock layout: the new control
 * and a tools button at the top, and the default view buttons at the bottom. IsUserInputEnabled
 * gives access to the control's IsEnabled, and Cleanup restores the bar and disposes the control.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using DentalConfig;
using DentalScanner;

namespace DentalCADScannerControls
{
    public class ScannerUserSettings
    {
        private static Window _cadWindow;
        public static Window CADWindow
        {
            get { return _cadWindow; }
            set { _cadWindow = value; }
        }


        private static ScannerBrightnessControl _control = null;

        public static ScannerBrightnessControl BrightnessControl
        {
            get { return _control; }
        }

        public static void ShowBrightnessControl(DentalScannerBase scanner, Window parent)
        {
            ICADWindow cadMainWindow = System.Windows.Application.Current.MainWindow as ICADWindow;
            if (cadMainWindow != null)
            {
                // Restoring the bar and disposing the old control first keeps an earlier control
                // from staying subscribed to its scanner.
                if(_control != null)
                {
                    cadMainWindow.RestoreNavigationBarContent();
                    _control.Dispose();
                }
                _control = new ScannerBrightnessControl() { Scanner = scanner };

                DockPanel container = new DockPanel();
                StackPanel outerLeft = new StackPanel();
                outerLeft.Orientation = System.Windows.Controls.Orientation.Vertical;
                outerLeft.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                outerLeft.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                outerLeft.Children.Add(_control);
                outerLeft.Children.Add(cadMainWindow.CreateToolsButton());

                StackPanel bottoomRight = new StackPanel();
                bottoomRight.Orientation = System.Windows.Controls.Orientation.Vertical;
                bottoomRight.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                bottoomRight.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                bottoomRight.Children.Add(cadMainWindow.CreateDefaultViewButtons());

                container.Children.Add(outerLeft);
                container.Children.Add(bottoomRight);
                DockPanel.SetDock(outerLeft, Dock.Top);
                DockPanel.SetDock(bottoomRight, Dock.Bottom);

                cadMainWindow.SetNavigationBarContent(container);
            }
        }

        /// <summary>
        /// With no control shown, this reads false and any value set is ignored.
        /// </summary>
        public static bool IsUserInputEnabled
        {
            get
            {
                if (_control == null) return false;
                return _control.IsEnabled;
            }
            set
            {
                if (_control == null) return;
                _control.IsEnabled = value;
            }
        }

        static void w_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
        }

        /// <summary>
        /// Does nothing when no control is shown. The control is disposed and cleared even if the
        /// main window is not an ICADWindow.
        /// </summary>
        public static void Cleanup()
        {
            if (_control != null)
            {
                ICADWindow cadMainWindow = System.Windows.Application.Current.MainWindow as ICADWindow;
                if (cadMainWindow != null)
                {
                    cadMainWindow.RestoreNavigationBarContent();
                }
                _control.Dispose();
                _control = null;
            }
        }
    }
}
