using System.Collections.Generic;
using System.Windows.Controls;
using solverenScanManager.Model;

namespace DentalCADScannerControls
{
    /// <summary>
    /// What a wizard step (or calibration step) needs from the wizard that hosts it.
    /// </summary>
    public interface IWizardControlsHost
    {
        /// <summary>
        /// The panel the step sits in.
        /// </summary>
        Panel ControlHost { get; }

        bool IsBackButtonEnabled { get; set; }

        bool IsNextButtonEnabled { get; set; }

        /// <summary>
        /// Gives the step the room of the definition list.
        /// </summary>
        bool UseAllSpace { get; set; }

        Treatment Treatment { get; }

        /// <summary>
        /// Shows the icon of the key in place of the definition list.
        /// </summary>
        void EnforceShowImageInDefPresenter(string imageKey);

        /// <summary>
        /// Shows the icon of the key with the teeth of the jaw in place of the definition list.
        /// </summary>
        void EnforceShowImageWithJawsInDefPresenter(bool upperJaw, List<Tooth> teethInJaw, string imageKey);

        /// <summary>
        /// Brings the definition list back.
        /// </summary>
        void RestoreViewAfterEnforceImageInDefPresenter();
    }
}
