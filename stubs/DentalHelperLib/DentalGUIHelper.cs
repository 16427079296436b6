// Stand-in for the host's GUI helper controls (DentalGUIHelper), the undo/redo information
// (DentalHelperLib) and the multi-die plug-in handle (MultiDiePlugin.Common). Plain WPF controls.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DentalBaseDotNet;

namespace DentalGUIHelper
{
    public class DockableWindow : Window, IDisposable
    {
        public DockableWindow()
        {
            Closed += (s, e) => Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing) { }
    }

    public class ExostyleProgressBar : ProgressBar { }

    public class BizzySpinner : ProgressBar
    {
        public bool Spin
        {
            get { return IsIndeterminate; }
            set { IsIndeterminate = value; }
        }
    }

    public class ImageAndTextButton : Button { }

    public class ImageAndTextToggleButton : ToggleButton { }

    /// <summary>
    /// A described slider; Value is null until the user sets it.
    /// </summary>
    public class ValueSlider : StackPanel
    {
        private readonly TextBlock _description = new TextBlock();
        private readonly Slider _slider = new Slider { Minimum = 0, Maximum = 10, Width = 120 };
        private bool _isSet;

        public ValueSlider()
        {
            Children.Add(_description);
            Children.Add(_slider);
            _slider.ValueChanged += (s, e) => _isSet = true;
        }

        public string Description
        {
            get { return _description.Text; }
            set { _description.Text = value; }
        }

        public double? Value { get { return _isSet ? _slider.Value : (double?)null; } }
    }
}

namespace DentalHelperLib
{
    public delegate void UndoRedoActionSuccessEventHandler(UndoRedoControlInformation sender, bool undoFailed_otherwise_redo_failed);

    /// <summary>
    /// The parts an undo/redo control works on.
    /// </summary>
    public class UndoRedoControlInformation
    {
        public List<ViewerObject> Parts { get; } = new List<ViewerObject>();

        public event UndoRedoActionSuccessEventHandler OnUndoRedoActionSuccessEvent;

        public void AddPart(ViewerObject part, bool p2)
        {
            Parts.Add(part);
        }

        public void RaiseActionSuccess(bool undo)
        {
            if (OnUndoRedoActionSuccessEvent != null)
                OnUndoRedoActionSuccessEvent(this, undo);
        }
    }
}

namespace MultiDiePlugin.Common
{
    public interface IMultiDie
    {
        IList<int> GetInvalidDieIds(List<int> requestedDieIds);
    }

    /// <summary>
    /// The handle of the multi-die plug-in: loaded when the settings name a plug-in. Its dies are
    /// the FDI tooth numbers.
    /// </summary>
    public class MultiDieHost : IMultiDie
    {
        public bool IsMultiDieInstanceLoaded { get { return !string.IsNullOrEmpty(MultiDiePluginName); } }

        public string MultiDiePluginName { get { return DentalConfig.ConfigBase.ApplicationSettings.MultiDiePluginName; } }

        /// <summary>
        /// The requested ids that are no FDI tooth number: quadrants 1-4 with teeth 1-8, and the
        /// milk teeth, quadrants 5-8 with teeth 1-5.
        /// </summary>
        public IList<int> GetInvalidDieIds(List<int> requestedDieIds)
        {
            return requestedDieIds.FindAll(id => id / 10 < 1 || id / 10 > 8 || id % 10 < 1 || id % 10 > (id / 10 <= 4 ? 8 : 5));
        }
    }
}
