/*
 * Declares the scan definition list the wizard selects from, the handlers of its events and the
 * scan options that rebuild the list. Two events let their subscriber veto a change by returning
 * false: the multi-die option and the articulation option. The Avail properties say which options
 * are offered; ScanLowerJawOnTransferPlate, ScanPrepOnMultiDie, ScanWaxupFromBothWay and
 * ArticulationOption hold the chosen values.
 */
using System;
using System.Collections.Generic;
using DentalScanner;
using solverenScanManager;
using solverenScanManager.Model;

namespace DentalCADScannerControls
{
    public delegate void ScanDefinitionSelectionChangedHandler(IScanDefinitionSelector sender, ExtendedScanDefinition selected);

    /// <summary>
    /// Returns false to veto the new option.
    /// </summary>
    public delegate bool ScanPrepOnMultiDieOptionChangedHandler(IScanDefinitionSelector sender, bool newValue);

    public delegate void ScanWaxupBothWayOptionChangedHandler(IScanDefinitionSelector sender, bool newValue);

    /// <summary>
    /// The list of scan definitions the user picks from, with the scan options that change it.
    /// </summary>
    public interface IScanDefinitionSelector
    {
        event ScanDefinitionSelectionChangedHandler ScanDefinitionSelectionChanged;
        event ScanPrepOnMultiDieOptionChangedHandler ScanPrepOnMultiDieOptionChanged;
        event ScanWaxupBothWayOptionChangedHandler ScanWaxupBothWayOptionChanged;
        event Action<IScanDefinitionSelector, bool> UseTransferPlateForArtiOptionChanged;
        /// <summary>
        /// Gets the selector, the new option and the previous one; returning false refuses the new
        /// option.
        /// </summary>
        event Func<IScanDefinitionSelector, ArticulationOption, ArticulationOption, bool> ArticulationOptionChanged;

        bool HasNext { get; }
        ExtendedScanDefinition GetNext();
        void SelectNext();
        ExtendedScanDefinition Current { get; set; }
        IList<ExtendedScanDefinition> ScanDefinitionList { get; set; }

        /// <summary>
        /// Write-only: the wizard sets it from the treatment when it starts.
        /// </summary>
        AntagonistType AntagonistType { set; }
        Treatment Treatment { get; set; }
        DentalScannerBase Scanner { get; set; }

        bool ScanManagerUseTransferPlateForArtiOptionAvail { get; set; }
        bool ScanManagerScanPrepOnMultiDieOptionAvail { get; set; }
        bool ScanManagerScanWaxupBothWayOptionAvail { get; set; }
        ArticulationOptionCollection ScanManagerArticulatorOptionsAvail { get; set; }

        bool ScanLowerJawOnTransferPlate { get; set; }
        bool ScanPrepOnMultiDie { get; set; }
        bool ScanWaxupFromBothWay { get; set; }
        ArticulationOption ArticulationOption { get; set; }
    }
}
