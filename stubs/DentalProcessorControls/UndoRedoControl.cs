// Stand-in for the host's undo/redo control (DentalProcessorControls): two buttons that report
// an undo or redo on the information object.
using System.Windows.Controls;
using DentalHelperLib;

namespace DentalProcessorControls
{
    public class UndoRedoControl : UserControl
    {
        public UndoRedoControl()
        {
            Button undo = new Button { Content = "Undo" };
            Button redo = new Button { Content = "Redo" };
            undo.Click += (s, e) => { if (UndoRedoControlInformation != null) UndoRedoControlInformation.RaiseActionSuccess(true); };
            redo.Click += (s, e) => { if (UndoRedoControlInformation != null) UndoRedoControlInformation.RaiseActionSuccess(false); };
            StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(undo);
            panel.Children.Add(redo);
            Content = panel;
        }

        public UndoRedoControlInformation UndoRedoControlInformation { get; set; }
    }
}
