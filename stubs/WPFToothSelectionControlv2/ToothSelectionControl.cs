// Stand-in for the host's tooth chart (WPFToothSelectionControlv2): one button per FDI tooth of
// the shown jaws, a colour key per tooth and a legend of colour keys.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;

namespace WPFToothSelectionControlv2
{
    public enum JawDisplayMode { UppperJaw, LowerJaw, BothJaws }

    public delegate void ToothClickedHandler(ToothEventArgs e);

    public class ToothEventArgs
    {
        public ToothEventArgs(int toothNumber) { ToothNumber = toothNumber; }
        public int ToothNumber { get; private set; }
    }

    public class ToothItem
    {
        private readonly ToothSelectionControl _owner;
        internal ToothItem(ToothSelectionControl owner) { _owner = owner; }

        private string _colorKey;
        public string ColorKey
        {
            get { return _colorKey; }
            set { _colorKey = value; _owner.OnToothColorChanged(); }
        }
    }

    public class ToothSelectionControl : UserControl
    {
        private static readonly int[] Upper = { 18, 17, 16, 15, 14, 13, 12, 11, 21, 22, 23, 24, 25, 26, 27, 28 };
        private static readonly int[] Lower = { 48, 47, 46, 45, 44, 43, 42, 41, 31, 32, 33, 34, 35, 36, 37, 38 };
        private readonly Dictionary<string, ToothItem> _teeth = new Dictionary<string, ToothItem>();
        private readonly Dictionary<string, Color> _legends = new Dictionary<string, Color>();
        private readonly StackPanel _legendPanel = new StackPanel { Orientation = Orientation.Horizontal };
        private readonly WrapPanel _teethPanel = new WrapPanel();
        private JawDisplayMode _displayMode = JawDisplayMode.BothJaws;

        public ToothSelectionControl()
        {
            StackPanel root = new StackPanel();
            root.Children.Add(_teethPanel);
            root.Children.Add(_legendPanel);
            Content = root;
            foreach (int n in Upper.Concat(Lower))
                _teeth[n.ToString()] = new ToothItem(this);
            Rebuild();
        }

        public event ToothClickedHandler ToothClicked;

        public bool ShowUnusedLegends { get; set; }
        public bool UpdateLegendOnColorChange { get; set; } = true;

        public JawDisplayMode DisplayMode
        {
            get { return _displayMode; }
            set { _displayMode = value; Rebuild(); }
        }

        public ToothItem this[string toothId] { get { return _teeth[toothId]; } }

        public void AddLegendBunch(Dictionary<string, Color> legends)
        {
            foreach (var legend in legends)
                _legends[legend.Key] = legend.Value;
            UpdateLegend();
        }

        public void RemoveLegend(string legend)
        {
            _legends.Remove(legend);
            UpdateLegend();
        }

        public void ResetToDefault()
        {
            foreach (ToothItem tooth in _teeth.Values)
                tooth.ColorKey = null;
        }

        public void UpdateLegend()
        {
            _legendPanel.Children.Clear();
            foreach (var legend in _legends.Where(l => ShowUnusedLegends || _teeth.Values.Any(t => t.ColorKey == l.Key)))
                _legendPanel.Children.Add(new TextBlock { Text = legend.Key, Foreground = new SolidColorBrush(legend.Value), Margin = new System.Windows.Thickness(4) });
            Rebuild();
        }

        internal void OnToothColorChanged()
        {
            if (UpdateLegendOnColorChange)
                UpdateLegend();
        }

        private void Rebuild()
        {
            _teethPanel.Children.Clear();
            IEnumerable<int> shown = _displayMode == JawDisplayMode.UppperJaw ? Upper : _displayMode == JawDisplayMode.LowerJaw ? Lower : Upper.Concat(Lower);
            foreach (int n in shown)
            {
                ToothItem tooth = _teeth[n.ToString()];
                Button b = new Button { Content = n.ToString(), Width = 28, Margin = new System.Windows.Thickness(1) };
                Color color;
                if (tooth.ColorKey != null && _legends.TryGetValue(tooth.ColorKey, out color))
                    b.Background = new SolidColorBrush(color);
                b.Click += (s, e) => { if (ToothClicked != null) ToothClicked(new ToothEventArgs(n)); };
                _teethPanel.Children.Add(b);
            }
        }
    }
}
