/*
 * Shows a list of scan definitions in a list box and keeps an index of the current one. Next to
 * the list it shows four option combo boxes: lower jaw on transfer plate, preps on multi-die,
 * wax-up scanned both ways, and articulation option. Which combo boxes are visible, and which item
 * each preselects, depends on the selected definition. Each option's last choice is read from and
 * written to the user settings file. User changes raise events; subscribers to the multi-die and
 * articulation events can veto a change, which is then reverted. Handlers are detached while the
 * code sets selections itself, so the events fire only for user changes. When the list is
 * replaced, the control tries to reselect a definition resembling the one the user last selected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DentalBaseDotNet;
using DentalConfig;
using DentalScanner;
using solverenScanManager;
using solverenScanManager.Model;

namespace DentalCADScannerControls
{
    /// <summary>
    /// Interaction logic for ScanDefinitionSelector.xaml
    /// </summary>
    public partial class ScanDefinitionSelector : UserControl, IScanDefinitionSelector
    {
        /// <summary>
        /// Set in the constructor from the "/DebugScanManager" command-line switch. It is static,
        /// so every instance shares the last value set, and it gates the logging in
        /// ArticulationOption.
        /// </summary>
        internal static bool showDebugMessages;
        /// <summary>
        /// Index into ScanDefinitionList, where -1 means no current definition. The Current setter
        /// and the list box selection handler keep it in step with the list box SelectedIndex.
        /// </summary>
        int CurrentScanId = -1;
        /// <summary>
        /// Backing store for ScanDefinitionList and also the list box ItemsSource. It is replaced
        /// by that setter or by UpdateScanDefinitionList.
        /// </summary>
        IList<ExtendedScanDefinition> _scanDefinitionList;
        /// <summary>
        /// Null until AntagonistType is assigned. While it is null, the articulator-plate item is
        /// not offered, and the transfer plate option can be enabled only through the availability
        /// flag.
        /// </summary>
        AntagonistType? _antaType;

        #region ComboBox option items
        /// <summary>
        /// Item bound into the option combo boxes. Option is the value the selection stands for,
        /// and Icon, Label and Tooltip feed the item template and the combo tooltip.
        /// </summary>
        private class ComboboxItem<T>
        {
            /// <summary>
            /// Static per closed generic type, so ComboboxItem&lt;bool&gt; and
            /// ComboboxItem&lt;ArticulationOption&gt; each keep their own value. Items built before
            /// it is assigned get a null text colour.
            /// </summary>
            public static Brush DefaultTextColor;
            public ComboboxItem(T option, BitmapSource icon, string label, string tooltip = null, Visibility visibility = Visibility.Visible, Brush color = null)
            {
                Option = option;
                Icon = icon;
                Label = label;
                Tooltip = tooltip;
                Visibility = visibility;
                // An explicit colour wins; otherwise the shared default for this T is used.
                TextColor = color != null ? color : DefaultTextColor;
            }
            public virtual T Option { get; set; }
            public virtual BitmapSource Icon { get; set; }
            public virtual string Label { get; set; }
            public virtual string Tooltip { get; set; }
            public virtual Visibility Visibility { get; set; }
            public virtual Brush TextColor { get; set; }
        }

        /// <summary>
        /// Builds icon, label and tooltip from resource keys made from the enum name. For example,
        /// ArticulationOption.Neutral reads "ScanManager.ArtiOption.Neutral.Icon" and
        /// "ArtiOption.Neutral.Tooltip". Neutral is created collapsed, so it is never shown in the
        /// drop-down list, yet it can still be the selected item.
        /// </summary>
        private class ArticulationOptionComboItem : ComboboxItem<ArticulationOption>
        {
	        /// <summary>
	        /// Used only to look up the validation brush for Neutral. It must be assigned before
	        /// any item is built; the constructor does this, and the last constructed control wins
	        /// because the property is static.
	        /// </summary>
	        public static UserControl Control { get; set; }
            public ArticulationOptionComboItem(ArticulationOption option)
                : base(option, ConfigBase.Icon["ScanManager.ArtiOption." + option.ToString() + ".Icon"], ConfigBase.Translation["ArtiOption." + option.ToString() + ".Normalcase"], ConfigBase.Translation["ArtiOption." + option.ToString() + ".Tooltip"], option == ArticulationOption.Neutral ? Visibility.Collapsed : Visibility.Visible)
            {
                // Neutral overrides the default text colour with the "ControlsValidationBrush"
                // resource, when that resource is found.
                if (option == ArticulationOption.Neutral)
                {
                    TextColor = Control.TryFindResource("ControlsValidationBrush") as Brush;
                }
            }
        }
        #endregion

        /// <summary>
        /// InitializeComponent must run first so the combo boxes exist. The availability
        /// auto-properties still hold false at this point, since object initializers run after the
        /// constructor, so all three enabled flags start false. The text brushes and Control are
        /// assigned before the setup calls because item constructors read them.
        /// </summary>
        public ScanDefinitionSelector()
        {
            InitializeComponent();
            IsScanPrepsOnMultiDieOptionEnabled = ScanManagerScanPrepOnMultiDieOptionAvail;
            IsScanWaxupBothWayOptionEnabled = ScanManagerScanWaxupBothWayOptionAvail;
            IsScanLowerJawOnTransferPlateOptionEnabled = ScanManagerUseTransferPlateForArtiOptionAvail;
            // XAML bindings resolve against this control's own properties, such as the
            // Is...OptionEnabled flags.
            DataContext = this;
            showDebugMessages = Environment.CommandLine.Contains("/DebugScanManager");
            // The chained assignment fills the static default colour of both closed generic item
            // types at once.
            ComboboxItem<bool>.DefaultTextColor = ComboboxItem<ArticulationOption>.DefaultTextColor = TryFindResource("TextBrush") as Brush;
            ArticulationOptionComboItem.Control = this;
            // Only the prep and wax-up combos can be filled now. The transfer plate combo waits
            // for AntagonistType, and the articulation combo waits for
            // ScanManagerArticulatorOptionsAvail.
            SetupScanPrepOnMultiDieOptions();
            SetupScanWaxupFromBothWayOptions();
        }

        public event ScanDefinitionSelectionChangedHandler ScanDefinitionSelectionChanged;
        public event ScanPrepOnMultiDieOptionChangedHandler ScanPrepOnMultiDieOptionChanged;
        public event ScanWaxupBothWayOptionChangedHandler ScanWaxupBothWayOptionChanged;
        public event Action<IScanDefinitionSelector, bool> UseTransferPlateForArtiOptionChanged;
        /// <summary>
        /// Subscribers receive the new and then the previous option and return false to veto. With
        /// several subscribers, the delegate invocation yields only the last one's result.
        /// </summary>
        public event Func<IScanDefinitionSelector, ArticulationOption, ArticulationOption, bool> ArticulationOptionChanged;

        /// <summary>
        /// True when some definition lacks scan data and is not a CaptureImage definition. If only
        /// CaptureImage definitions remain unscanned, this is false even though GetNext still
        /// returns one of them.
        /// </summary>
        public bool HasNext
        {
            get
            {
                GetNextDefiniton2Scan();
                return HasUnscannedDefinitionsExceptPreview;
            }
        }
        /// <summary>
        /// Returns the first definition in list order without scan data, CaptureImage included.
        /// Returns null when the list is null or empty or every definition has data.
        /// </summary>
        public ExtendedScanDefinition GetNext()
        {
            return GetNextDefiniton2Scan();
        }
        public void SelectNext()
        {
            // Assigning SelectedItem goes through lbScanDefinitions_SelectionChanged while that
            // handler is attached. Null clears the selection when nothing is left to scan.
            lbScanDefinitions.SelectedItem = GetNextDefiniton2Scan();
            lbScanDefinitions.ScrollIntoView(lbScanDefinitions.SelectedItem);
        }

        public ExtendedScanDefinition Current
        {
            // Relies on CurrentScanId being -1 or a valid index into the current list.
            get
            {
                if (CurrentScanId == -1)
                    return null;
                return ScanDefinitionList[CurrentScanId];
            }
            // A null value or a value not in the list sets -1 and clears the list box selection.
            set
            {
                if (value == null)
                    CurrentScanId = -1;
                else if (!ScanDefinitionList.Contains(value))
                    CurrentScanId = -1;
                else
                    CurrentScanId = ScanDefinitionList.IndexOf(value);
                // Detached so this programmatic selection raises no ScanDefinitionSelectionChanged
                // and does not update lastSeenScanDef; UpdateScanOptions is called directly
                // instead.
                lbScanDefinitions.SelectionChanged -= lbScanDefinitions_SelectionChanged;
                lbScanDefinitions.SelectedIndex = CurrentScanId;
                if (value != null)
                {
                    lbScanDefinitions.ScrollIntoView(lbScanDefinitions.SelectedItem);
                }
                // Must follow the SelectedIndex assignment, because UpdateScanOptions reads the
                // list box SelectedItem.
                UpdateScanOptions();
                lbScanDefinitions.SelectionChanged += lbScanDefinitions_SelectionChanged;
            }
        }

        public IList<ExtendedScanDefinition> ScanDefinitionList
        {
            get
            {
                return _scanDefinitionList;
            }

            // Assigning null first makes the list box rebuild its items even when the same list
            // instance is assigned again; assigning an equal value to a dependency property raises
            // no change.
            set
            {
                _scanDefinitionList = value;
                lbScanDefinitions.ItemsSource = null;
                lbScanDefinitions.ItemsSource = _scanDefinitionList;
                // Reset here, but FindPreviouslySelectedScanDef may select an item below, and the
                // selection handler then sets the index again.
                CurrentScanId = -1;

                // First look for a prep scan. If we found at least one, then enable the option to select
                // for bundle scans the way how the scanner shall scan the teeth        
                var detectedPrepScanDefinition = _scanDefinitionList?.FirstOrDefault(e => e.ScanDataType == ScanDataType.Prep);
                var detectedScanPrepWithMultiDieOption = detectedPrepScanDefinition != null;
                // Enabled only when the availability flag is on and the list contains at least one
                // Prep definition. A null list gives a null search result, so the option is
                // disabled.
                IsScanPrepsOnMultiDieOptionEnabled = ScanManagerScanPrepOnMultiDieOptionAvail && detectedScanPrepWithMultiDieOption;

                // Now the same with the wax-up jobs. 
                var detectedWaxupScanDefinition = _scanDefinitionList?.FirstOrDefault(e => e.ScanDataType == ScanDataType.WaxUp);
                var detectedScanWaxupWithBothWayOption = detectedWaxupScanDefinition != null;
                // Only WaxUp definitions count here; a list with only WaxUpMounted definitions
                // leaves the option disabled.
                IsScanWaxupBothWayOptionEnabled = ScanManagerScanWaxupBothWayOptionAvail && detectedScanWaxupWithBothWayOption;

                // Must run after the list box has its new items, because it selects one of them.
                FindPreviouslySelectedScanDef();
            }
        }

        /// <summary>
        /// Write-only property. It stores the type, recomputes the enabled flag and rebuilds the
        /// transfer plate items.
        /// </summary>
        public AntagonistType AntagonistType
        {
            set
            {
                _antaType = value;
                // && binds tighter than ||. The option is enabled when the availability flag is
                // on, or when a type is known and is not an articulator type. For example, flag
                // false with an articulator type gives false; flag false with a non-articulator
                // type gives true.
                IsScanLowerJawOnTransferPlateOptionEnabled = ScanManagerUseTransferPlateForArtiOptionAvail || _antaType.HasValue && !_antaType.Value.IsArticulatorType();
                // The item list depends on _antaType, because the articulator-plate item is added
                // only for articulator types.
                SetupScanLowerJawOnTransferPlateOptions();
            }
        }
        public Treatment Treatment { get; set; }
        public DentalScannerBase Scanner { get; set; }

        #region Scan lower jaw on transfer plate option
        public bool ScanManagerUseTransferPlateForArtiOptionAvail { get; set; }
        /// <summary>
        /// Item 0 stands for true (transfer plate). Item 1, standing for false (articulator plate),
        /// exists only for articulator antagonist types. With no stored value, GetValueOrDefault
        /// gives false, which selects index 1.
        /// </summary>
        void SetupScanLowerJawOnTransferPlateOptions()
        {
            List<ComboboxItem<bool>> itemlist = new List<ComboboxItem<bool>>();
            itemlist.Add(new ComboboxItem<bool>(true, ConfigBase.Icon["ScanManager.ScanLowerJawOnTransferPlate.Icon"], ConfigBase.Translation["ScanManager.ScanLowerJawOnTransferPlate.Label"], ConfigBase.Translation["ScanManager.ScanLowerJawOnTransferPlate.Tooltip"]));
            if (_antaType.HasValue && _antaType.Value.IsArticulatorType())
                itemlist.Add(new ComboboxItem<bool>(false, ConfigBase.Icon["ScanManager.ScanLowerJawOnArticulatorPlate.Icon"], ConfigBase.Translation["ScanManager.ScanLowerJawOnArticulatorPlate.Label"], ConfigBase.Translation["ScanManager.ScanLowerJawOnArticulatorPlate.Tooltip"]));
            // Detached so restoring the stored choice neither raises
            // UseTransferPlateForArtiOptionChanged nor writes the value back.
            cbScanLowerJawOnTransferPlate.SelectionChanged -= cbScanLowerJawOnTransferPlate_SelectionChanged;
            cbScanLowerJawOnTransferPlate.ItemsSource = itemlist;
            ScanLowerJawOnTransferPlate = LoadScanLowerJawOnTransferPlateOptionFromConfig().GetValueOrDefault();
            cbScanLowerJawOnTransferPlate.SelectionChanged += cbScanLowerJawOnTransferPlate_SelectionChanged;
        }

        public bool IsScanLowerJawOnTransferPlateOptionEnabled { get; set; }

        /// <summary>
        /// Maps the selection to a bool by position, relying on the true item being first. Any
        /// index other than 0, including -1 for no selection, reads as false.
        /// </summary>
        public bool ScanLowerJawOnTransferPlate
        {
            get
            {
                return cbScanLowerJawOnTransferPlate.SelectedIndex == 0;
            }
            set
            {
                cbScanLowerJawOnTransferPlate.SelectedIndex = value ? 0 : 1;
            }
        }

        private void cbScanLowerJawOnTransferPlate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Reads the new value through the index-based property instead of the item's Option,
            // which gives the same result only while the true item stays at index 0.
            OnScanLowerJawOnTransferPlateOptionChanged(ScanLowerJawOnTransferPlate);
        }

        /// <summary>
        /// Subscribers cannot veto this option. The event is raised first, and then the value is
        /// persisted unconditionally.
        /// </summary>
        protected void OnScanLowerJawOnTransferPlateOptionChanged(bool newValue)
        {
            UseTransferPlateForArtiOptionChanged?.Invoke(this, newValue);
            SaveScanLowerJawOnTransferPlateOptionToConfig(newValue);
        }
        /// <summary>
        /// Returns null when the user settings file does not exist or the query yields null. The
        /// found flag is not consulted; only a null value counts as absent. The cast assumes the
        /// query returns a boxed bool for typeof(bool).
        /// </summary>
        private bool? LoadScanLowerJawOnTransferPlateOptionFromConfig()
        {
            bool? newValue = null;
            if (File.Exists(ConfigBase.ApplicationSettings.UserSettingsFileFullName))
            {
                bool found;
                var value = Setting.QueryUserConfigFile(ConfigBase.ApplicationSettings.UserSettingsFileFullName, "ApplicationSettingsProviderCAD", ScanLowerJawOnTransferPlateOptionConfigString, typeof(bool), out found);
                if (value != null)
                    newValue = (bool)value;
            }
            return newValue;
        }
        /// <summary>
        /// Settings key under "ApplicationSettingsProviderCAD" holding the last chosen transfer
        /// plate option.
        /// </summary>
        private const string ScanLowerJawOnTransferPlateOptionConfigString = "ScanManagerLastScanLowerJawOnTransferPlateOption";
        private void SaveScanLowerJawOnTransferPlateOptionToConfig(bool newValue)
        {
            Setting.WriteUserConfigFile(ConfigBase.ApplicationSettings.UserSettingsFileFullName, "ApplicationSettingsProviderCAD", ScanLowerJawOnTransferPlateOptionConfigString, newValue);
        }
        #endregion

        #region Scan prepared teeth on single die models option
        public bool ScanManagerScanPrepOnMultiDieOptionAvail { get; set; }
        /// <summary>
        /// Both items are always present: index 0 for multi-die (true) and index 1 for model
        /// (false). A missing stored value selects the model item.
        /// </summary>
        void SetupScanPrepOnMultiDieOptions()
        {
            List<ComboboxItem<bool>> itemlist = new List<ComboboxItem<bool>>();
            itemlist.Add(new ComboboxItem<bool>(true, ConfigBase.Icon["ScanManager.ScanPrepsOnMultiDie.Icon"], ConfigBase.Translation["ScanManager.ScanPrepsOnMultiDie.Label"], ConfigBase.Translation["ScanManager.ScanPrepsOnMultiDie.Tooltip"]));
            itemlist.Add(new ComboboxItem<bool>(false, ConfigBase.Icon["ScanManager.ScanPrepsOnModel.Icon"], ConfigBase.Translation["ScanManager.ScanPrepsOnModel.Label"], ConfigBase.Translation["ScanManager.ScanPrepsOnModel.Tooltip"]));
            cbScanPrepsOnMultiDie.SelectionChanged -= cbScanPrepsOnMultiDie_SelectionChanged;
            cbScanPrepsOnMultiDie.ItemsSource = itemlist;
            ScanPrepOnMultiDie = LoadScanPrepOnMultiDieOptionFromConfig().GetValueOrDefault();
            cbScanPrepsOnMultiDie.SelectionChanged += cbScanPrepsOnMultiDie_SelectionChanged;
        }
        public bool IsScanPrepsOnMultiDieOptionEnabled { get; set; }
        /// <summary>
        /// Same index convention as ScanLowerJawOnTransferPlate: only index 0 reads as true.
        /// </summary>
        public bool ScanPrepOnMultiDie
        {
            get
            {
                return cbScanPrepsOnMultiDie.SelectedIndex == 0;
            }
            set
            {
                cbScanPrepsOnMultiDie.SelectedIndex = value ? 0 : 1;
            }
        }

        private void cbScanPrepsOnMultiDie_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // On veto, the selection flips back between indexes 0 and 1. For example, if the user
            // picks index 1, a veto restores index 0. The handler is detached during the flip so
            // the revert does not re-enter this check.
            if (!OnScanPrepOnMultiDieOptionChanged(ScanPrepOnMultiDie))
            {
                cbScanPrepsOnMultiDie.SelectionChanged -= cbScanPrepsOnMultiDie_SelectionChanged;
                cbScanPrepsOnMultiDie.SelectedIndex = 1 - cbScanPrepsOnMultiDie.SelectedIndex;
                cbScanPrepsOnMultiDie.SelectionChanged += cbScanPrepsOnMultiDie_SelectionChanged;
            }
        }

        /// <summary>
        /// With no subscriber, the change is accepted. A veto skips the save, so the stored value
        /// keeps the last accepted choice.
        /// </summary>
        protected bool OnScanPrepOnMultiDieOptionChanged(bool newValue)
        {
            if (ScanPrepOnMultiDieOptionChanged != null && !ScanPrepOnMultiDieOptionChanged(this, newValue))
                return false;
            SaveScanPrepOnMultiDieOptionToConfig(newValue);
            return true;
        }
        /// <summary>
        /// Same lookup as the transfer plate loader, under the multi-die key; null means nothing is
        /// stored.
        /// </summary>
        private bool? LoadScanPrepOnMultiDieOptionFromConfig()
        {
            bool? newValue = null;
            if (File.Exists(ConfigBase.ApplicationSettings.UserSettingsFileFullName))
            {
                bool found;
                var value = Setting.QueryUserConfigFile(ConfigBase.ApplicationSettings.UserSettingsFileFullName, "ApplicationSettingsProviderCAD", ScanPrepOnMultiDieOptionConfigString, typeof(bool), out found);
                if (value != null)
                    newValue = (bool)value;
            }
            return newValue;
        }
        private const string ScanPrepOnMultiDieOptionConfigString = "ScanManagerLastScanPrepOnMultiDieOption";
        /// <summary>
        /// Called only after subscribers accept the change.
        /// </summary>
        private void SaveScanPrepOnMultiDieOptionToConfig(bool newValue)
        {
            Setting.WriteUserConfigFile(ConfigBase.ApplicationSettings.UserSettingsFileFullName, "ApplicationSettingsProviderCAD", ScanPrepOnMultiDieOptionConfigString, newValue);
        }
        #endregion

        #region Scan waxup from both via option
        public bool ScanManagerScanWaxupBothWayOptionAvail { get; set; }
        /// <summary>
        /// Item 0 is scanning the wax-up both ways (true) and item 1 is the normal scan (false).
        /// With nothing stored, the normal item is selected.
        /// </summary>
        void SetupScanWaxupFromBothWayOptions()
        {
            List<ComboboxItem<bool>> itemlist = new List<ComboboxItem<bool>>();
            itemlist.Add(new ComboboxItem<bool>(true, ConfigBase.Icon["ScanManager.ScanWaxupBothWay.Icon"], ConfigBase.Translation["ScanManager.ScanWaxupBothWay.Label"], ConfigBase.Translation["ScanManager.ScanWaxupBothWay.Tooltip"]));
            itemlist.Add(new ComboboxItem<bool>(false, ConfigBase.Icon["ScanManager.ScanWaxupNormal.Icon"], ConfigBase.Translation["ScanManager.ScanWaxupNormal.Label"], ConfigBase.Translation["ScanManager.ScanWaxupNormal.Tooltip"]));
            cbScanWaxupFromBothWay.SelectionChanged -= cbScanWaxupFromBothWay_SelectionChanged;
            cbScanWaxupFromBothWay.ItemsSource = itemlist;
            ScanWaxupFromBothWay = LoadScanWaxupBothWayOptionFromConfig().GetValueOrDefault();
            cbScanWaxupFromBothWay.SelectionChanged += cbScanWaxupFromBothWay_SelectionChanged;
        }
        public bool IsScanWaxupBothWayOptionEnabled { get; set; }
        /// <summary>
        /// Index 0 reads as true, and any other index, including none, reads as false.
        /// </summary>
        public bool ScanWaxupFromBothWay
        {
            get
            {
                return cbScanWaxupFromBothWay.SelectedIndex == 0;
            }
            set
            {
                cbScanWaxupFromBothWay.SelectedIndex = value ? 0 : 1;
            }
        }

        private void cbScanWaxupFromBothWay_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OnScanWaxupBothWayOptionChanged(ScanWaxupFromBothWay);
        }

        /// <summary>
        /// No veto for this option. Subscribers are notified, and then the value is stored
        /// unconditionally.
        /// </summary>
        protected void OnScanWaxupBothWayOptionChanged(bool newValue)
        {
            if (ScanWaxupBothWayOptionChanged != null)
                ScanWaxupBothWayOptionChanged(this, newValue);
            SaveScanWaxupBothWayOptionToConfig(newValue);
        }
        /// <summary>
        /// Null when the settings file is missing or the key yields no value.
        /// </summary>
        private bool? LoadScanWaxupBothWayOptionFromConfig()
        {
            bool? newValue = null;
            if (File.Exists(ConfigBase.ApplicationSettings.UserSettingsFileFullName))
            {
                bool found;
                var value = Setting.QueryUserConfigFile(ConfigBase.ApplicationSettings.UserSettingsFileFullName, "ApplicationSettingsProviderCAD", ScanWaxupBothWayOptionConfigString, typeof(bool), out found);
                if (value != null)
                    newValue = (bool)value;
            }
            return newValue;
        }
        private const string ScanWaxupBothWayOptionConfigString = "ScanManagerLastScanWaxupBothWayOption";
        private void SaveScanWaxupBothWayOptionToConfig(bool newValue)
        {
            Setting.WriteUserConfigFile(ConfigBase.ApplicationSettings.UserSettingsFileFullName, "ApplicationSettingsProviderCAD", ScanWaxupBothWayOptionConfigString, newValue);
        }
        #endregion

        #region Articulation options
        /// <summary>
        /// Null until assigned. SetupArticulationOption and UpdateScanOptions call Contains on it,
        /// so it must be assigned before either runs for a combined articulation definition.
        /// </summary>
        ArticulationOptionCollection _scanManagerArticulatorOptionsAvail;
        public ArticulationOptionCollection ScanManagerArticulatorOptionsAvail
        {
            get
            {
                return _scanManagerArticulatorOptionsAvail;
            }
            // Every assignment rebuilds the combo items. If ArticulatorWithPlatform is included,
            // Scanner must already be assigned, because the setup reads a scanner property for
            // that item.
            set
            {
                _scanManagerArticulatorOptionsAvail = value;
                SetupArticulationOption();
            }
        }
        /// <summary>
        /// Neutral is always item 0, and the other options follow in a fixed order when available.
        /// An item count above 2 therefore means at least two non-neutral choices.
        /// </summary>
        void SetupArticulationOption()
        {
            List<ArticulationOptionComboItem> itemlist = new List<ArticulationOptionComboItem>();
            itemlist.Add(new ArticulationOptionComboItem(ArticulationOption.Neutral));
            if (ScanManagerArticulatorOptionsAvail.Contains(ArticulationOption.ArticulatorWithPlatform))
            {
                var item = new ArticulationOptionComboItem(ArticulationOption.ArticulatorWithPlatform);
                // Only the icon switches between the with-platform and without-platform keys; the
                // label and tooltip keep the ArticulatorWithPlatform keys from the base
                // constructor.
                var key = Scanner.ScannerHasSpecialArticulatorJigInsertPosition ? "ArticulatorWithPlatform" : "ArticulatorWithoutPlatform";
                item.Icon = ConfigBase.Icon["ScanManager.ArtiOption." + key + ".Icon"];
                itemlist.Add(item);
            }
            if (ScanManagerArticulatorOptionsAvail.Contains(ArticulationOption.CentricBuildUpp))
            {
                var item = new ArticulationOptionComboItem(ArticulationOption.CentricBuildUpp);
                itemlist.Add(item);
            }
            if (ScanManagerArticulatorOptionsAvail.Contains(ArticulationOption.CentricBuildLow))
            {
                var item = new ArticulationOptionComboItem(ArticulationOption.CentricBuildLow);
                itemlist.Add(item);
            }
            cbArtiOptionForScanning.SelectionChanged -= cbArtiOptionForScanning_SelectionChanged;
            cbArtiOptionForScanning.ItemsSource = itemlist;
            // Restored with the handler detached, so no veto or save happens. If the stored option
            // has no item in this list, the selection is cleared, but _articulationOption still
            // holds the stored value.
            ArticulationOption = LoadArticulationOptionFromConfig();
            if (Scanner != null)
                Scanner.CurrentArticulationOption = ArticulationOption;
            cbArtiOptionForScanning.SelectionChanged += cbArtiOptionForScanning_SelectionChanged;
        }

        /// <summary>
        /// The getter and setter log through the viewer only when showDebugMessages is set.
        /// </summary>
        public ArticulationOption ArticulationOption
        {
            get
            {
                if (showDebugMessages)
                    Viewer.LogPrintf("ScanDefintionSelector: ArticulatorOption = " + _articulationOption.ToString());
                return _articulationOption;
            }
            set
            {
                if (showDebugMessages)
                    Viewer.LogPrintf("ScanDefintionSelector: ArticulatorOption set to " + value.ToString());
                // The field is updated before the combo is synced, so the getter reflects the new
                // value even when no matching item exists.
                _articulationOption = value;
                // ItemsSource is null until SetupArticulationOption has run; in that case, the
                // combo simply shows no selection.
                if (cbArtiOptionForScanning.ItemsSource != null)
                {
                    var comboItem = (cbArtiOptionForScanning.ItemsSource as List<ArticulationOptionComboItem>).FirstOrDefault(e => e.Option == _articulationOption);
                    // The selection and tooltip are reassigned only when they differ. An option
                    // missing from the list yields a null item, which clears the selection.
                    if (cbArtiOptionForScanning.SelectedItem != comboItem)
                    {
                        cbArtiOptionForScanning.SelectedItem = comboItem;
                        cbArtiOptionForScanning.ToolTip = comboItem?.Tooltip;
                    }
                }
                else
                {
                    cbArtiOptionForScanning.SelectedItem = null;
                    cbArtiOptionForScanning.ToolTip = null;
                }
            }
        }
        private const string ArticulationOptionConfigString = "ScanManagerLastArticulationOption";
        /// <summary>
        /// Neutral until a stored or chosen option replaces it.
        /// </summary>
        private ArticulationOption _articulationOption = ArticulationOption.Neutral;

        private void cbArtiOptionForScanning_SelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            // Clearing the selection, for example with the setter, is ignored and keeps the
            // current option.
            if (cbArtiOptionForScanning.SelectedItem != null)
            {
                var previousOption = _articulationOption;
                var item = cbArtiOptionForScanning.SelectedItem as ArticulationOptionComboItem;
                // Reselecting the current value reports Neutral as the previous option. For
                // example, current CentricBuildUpp and a selected CentricBuildUpp item gives new
                // CentricBuildUpp and previous Neutral.
                if (item != null && item.Option == _articulationOption)
                    previousOption = ArticulationOption.Neutral;
                _articulationOption = item != null ? item.Option : ArticulationOption.Neutral;
                cbArtiOptionForScanning.ToolTip = item != null ? item.Tooltip : "";

                // On veto, the previous option is restored through the property setter with the
                // handler detached. Only accepted changes are persisted.
                if (!OnArticulationOptionChanged(_articulationOption, previousOption))
                {
                    cbArtiOptionForScanning.SelectionChanged -= cbArtiOptionForScanning_SelectionChanged;
                    ArticulationOption = previousOption;
                    cbArtiOptionForScanning.SelectionChanged += cbArtiOptionForScanning_SelectionChanged;
                }
                else
                    SaveArticulationOptionToConfig(_articulationOption);
            }
        }

        protected bool OnArticulationOptionChanged(ArticulationOption newOption, ArticulationOption previousOption)
        {
            // With no subscriber, every change is accepted.
            return ArticulationOptionChanged == null || ArticulationOptionChanged(this, newOption, previousOption);
        }

        /// <summary>
        /// Returns Neutral when no settings file or value exists. A stored name that is not an
        /// ArticulationOption member makes Enum.Parse throw ArgumentException.
        /// </summary>
        private ArticulationOption LoadArticulationOptionFromConfig()
        {
            var newValue = ArticulationOption.Neutral;
            if (File.Exists(ConfigBase.ApplicationSettings.UserSettingsFileFullName))
            {
                bool found;
                var value = Setting.QueryUserConfigFile(ConfigBase.ApplicationSettings.UserSettingsFileFullName, "ApplicationSettingsProviderCAD", ArticulationOptionConfigString, typeof(string), out found);
                if (value != null)
                    newValue = (ArticulationOption)Enum.Parse(typeof(ArticulationOption), (string)value);
            }
            return newValue;
        }

        /// <summary>
        /// Stored as the enum name, which LoadArticulationOptionFromConfig parses back.
        /// </summary>
        private void SaveArticulationOptionToConfig(ArticulationOption option)
        {
            // The enum name goes through ToString, for example "CentricBuildLow".
            Setting.WriteUserConfigFile(ConfigBase.ApplicationSettings.UserSettingsFileFullName, "ApplicationSettingsProviderCAD", ArticulationOptionConfigString, option.ToString());
        }
        #endregion

        /// <summary>
        /// Returns the tooth numbers sorted ascending and joined with ", "; for example, {14, 11,
        /// 21} gives "11, 14, 21". A null or empty ToothNumber gives an empty string.
        /// </summary>
        internal string TeethToString(ExtendedScanDefinition scanDef)
        {
            string toothList = "";
            if (scanDef.ToothNumber != null)
            {
                var templist = scanDef.ToothNumber.ToList();
                templist.Sort();
                foreach (var zahn in templist)
                    toothList += zahn.ToString() + ", ";
                // Removes the trailing ", " left by the loop.
                if (toothList.Length > 0)
                    toothList = toothList.Substring(0, toothList.Length - 2);
            }
            return toothList;
        }

        /// <summary>
        /// Works in two passes. The first decides, from the selected definition, which combo boxes
        /// to show and which item each should preselect. The second applies those choices with each
        /// handler detached. With no selected definition, every option combo is collapsed.
        /// </summary>
        internal void UpdateScanOptions()
        {
            bool scanLowerJawOnTransferPlateOptionEnabled = false;
            ComboboxItem<bool> scanLowerJawOnTransferPlateComboItem = null;
            bool scanPrepsOnMultiDieOptionEnabled = false;
            ComboboxItem<bool> scanPrepsOnMultiDieComboItem = null;
            bool scanWaxupFromBothWayOptionEnabled = false;
            ComboboxItem<bool> scanWaxupFromBothWayComboItem = null;
            bool articulationOptionEnabled = false;
            ArticulationOptionComboItem scanArtiOptionForScanningComboItem = null;
            var scanDef = lbScanDefinitions.SelectedItem as ExtendedScanDefinition;
            if (scanDef != null)
            {
                // && binds tighter than ||: a lower-jaw-only Antagonist definition, or any
                // RegistrationArtiUpper definition, qualifies.
                if (scanDef.ScanDataType == ScanDataType.Antagonist && scanDef.OnlyLowerTeeth || scanDef.Strategy == ScanType.RegistrationArtiUpper)
                {
                    // Skipped when the articulation option is ArticulatorWithPlatform and the
                    // antagonist is an articulator type.
                    if (_articulationOption != ArticulationOption.ArticulatorWithPlatform || !(_antaType.HasValue && _antaType.Value.IsArticulatorType()))
                    {
                        // Builds the items on demand when AntagonistType has never been assigned.
                        if (cbScanLowerJawOnTransferPlate.ItemsSource == null)
                            SetupScanLowerJawOnTransferPlateOptions();
                        var itemProvider = cbScanLowerJawOnTransferPlate.ItemsSource as List<ComboboxItem<bool>>;
                        // Shown only when both items exist, that is, for articulator antagonist
                        // types, and only if the enabled flag is also set.
                        if (itemProvider.Count > 1)
                        {
                            scanLowerJawOnTransferPlateOptionEnabled = IsScanLowerJawOnTransferPlateOptionEnabled;
                            if (scanLowerJawOnTransferPlateOptionEnabled)
                            {
                                cbScanLowerJawOnTransferPlate.IsEnabled = true;
                                // Preselects the transfer plate item (true) when no
                                // RegistrationArtiUpper definition exists, and the
                                // articulator-plate item (false) otherwise.
                                var hasNoArtiRegisterScan = _scanDefinitionList.Count(e => e.Strategy == ScanType.RegistrationArtiUpper) == 0;
                                scanLowerJawOnTransferPlateComboItem = itemProvider.FirstOrDefault(e => e.Option == hasNoArtiRegisterScan);
                            }
                        }
                    }
                }
                if (scanDef.ScanDataType == ScanDataType.Prep)
                {
                    // Multi-die treatments never show this option.
                    if (Treatment == null || !Treatment.IsMultiDieTreatment)
                    {
                        if (cbScanPrepsOnMultiDie.ItemsSource == null)
                            SetupScanPrepOnMultiDieOptions();
                        scanPrepsOnMultiDieOptionEnabled = IsScanPrepsOnMultiDieOptionEnabled;

                        if (scanPrepsOnMultiDieOptionEnabled)
                        {
                            // Preselects multi-die when the list already contains a
                            // ScanMultiDiePrep definition, and the model item otherwise.
                            var hasMultiDieScanDefs = _scanDefinitionList.Count(e => e.Strategy == ScanType.ScanMultiDiePrep) > 0;
                            scanPrepsOnMultiDieComboItem = (cbScanPrepsOnMultiDie.ItemsSource as List<ComboboxItem<bool>>).FirstOrDefault(e => e.Option == hasMultiDieScanDefs);
                        }
                    }
                }
                // Both wax-up types show the option when it is enabled.
                if (scanDef.ScanDataType == ScanDataType.WaxUp || scanDef.ScanDataType == ScanDataType.WaxUpMounted)
                {
                    if (cbScanWaxupFromBothWay.ItemsSource == null)
                        SetupScanWaxupFromBothWayOptions();
                    scanWaxupFromBothWayOptionEnabled = IsScanWaxupBothWayOptionEnabled;

                    if (scanWaxupFromBothWayOptionEnabled)
                    {
                        // Preselects the both-ways item when any WaxUpMounted definition exists.
                        var hasWaxupBothScanDefs = _scanDefinitionList.Count(e => e.ScanDataType == ScanDataType.WaxUpMounted) > 0;
                        scanWaxupFromBothWayComboItem = (cbScanWaxupFromBothWay.ItemsSource as List<ComboboxItem<bool>>).FirstOrDefault(e => e.Option == hasWaxupBothScanDefs);
                    }
                }
                if (scanDef.Strategy == ScanType.ArtiRegisterCombined)
                {
                    var artiOptionList = (cbArtiOptionForScanning.ItemsSource as List<ArticulationOptionComboItem>);
                    // Visible only when, besides the collapsed Neutral item, at least two options
                    // exist.
                    articulationOptionEnabled = artiOptionList.Count > 2;
                    // ArticulatorWithPlatform is preselected when the definition writes to its
                    // registered raw path.
                    if (ScanManagerArticulatorOptionsAvail.Contains(ArticulationOption.ArticulatorWithPlatform) && scanDef.OutputFilename == scanDef.OutputFilenameRegisteredRaw)
                    {
                        scanArtiOptionForScanningComboItem = artiOptionList.FirstOrDefault(e => e.Option == ArticulationOption.ArticulatorWithPlatform);
                    }
                    // For the unregistered raw path of a file whose name contains "lowerjaw"
                    // (case-insensitive), a "VestibularScan" help image picks CentricBuildLow when
                    // available. Otherwise, CentricBuildUpp is picked when available, and if
                    // neither applies, the stored choice is used later.
                    if (ScanManagerArticulatorOptionsAvail.Contains(ArticulationOption.CentricBuildUpp) || ScanManagerArticulatorOptionsAvail.Contains(ArticulationOption.CentricBuildLow))
                    {
                        // Special cases when both RegArti (Upper or Lower) and Vestibular scan need registration scanning
                        if (scanDef.OutputFilename == scanDef.OutputFilenameUnregisteredRaw &&  // for the unregistered raw path name 
                            new FileInfo(scanDef.OutputFilename).Name.ToLowerInvariant().Contains("lowerjaw"))      // only consider the LowerJaw
                        {
                            if (scanDef.UserScanHelpImageString.Equals("VestibularScan") && ScanManagerArticulatorOptionsAvail.Contains(ArticulationOption.CentricBuildLow))
                            {
                                // register the FixedOcclusal scan by used help image string
                                scanArtiOptionForScanningComboItem = artiOptionList.FirstOrDefault(e => e.Option == ArticulationOption.CentricBuildLow);
                            }
                            else  if (ScanManagerArticulatorOptionsAvail.Contains(ArticulationOption.CentricBuildUpp))
                            {
                                scanArtiOptionForScanningComboItem = artiOptionList.FirstOrDefault(e => e.Option == ArticulationOption.CentricBuildUpp);
                            }
                        }
                    }
                }
            }

            // Each handler is reattached only inside its enabled branch, so a hidden combo stays
            // detached until this method or its setup method attaches it again.
            cbScanLowerJawOnTransferPlate.SelectionChanged -= cbScanLowerJawOnTransferPlate_SelectionChanged;
            cbScanLowerJawOnTransferPlate.Visibility = scanLowerJawOnTransferPlateOptionEnabled ? Visibility.Visible : Visibility.Collapsed;
            if (scanLowerJawOnTransferPlateOptionEnabled)
            {
                // Without a preselection from the first pass, the stored choice is used. If
                // nothing is stored, the combo shows no selection.
                if (scanLowerJawOnTransferPlateComboItem == null)
                {
                    var option = LoadScanLowerJawOnTransferPlateOptionFromConfig();
                    if (option.HasValue)
                        scanLowerJawOnTransferPlateComboItem = (cbScanLowerJawOnTransferPlate.ItemsSource as List<ComboboxItem<bool>>).FirstOrDefault(e => e.Option == option.Value);
                }
                cbScanLowerJawOnTransferPlate.SelectedItem = scanLowerJawOnTransferPlateComboItem;
                cbScanLowerJawOnTransferPlate.ToolTip = scanLowerJawOnTransferPlateComboItem?.Tooltip;
                cbScanLowerJawOnTransferPlate.SelectionChanged += cbScanLowerJawOnTransferPlate_SelectionChanged;
            }

            cbScanPrepsOnMultiDie.SelectionChanged -= cbScanPrepsOnMultiDie_SelectionChanged;
            cbScanPrepsOnMultiDie.Visibility = scanPrepsOnMultiDieOptionEnabled ? Visibility.Visible : Visibility.Collapsed;
            if (scanPrepsOnMultiDieOptionEnabled)
            {
                if (scanPrepsOnMultiDieComboItem == null)
                {
                    var option = LoadScanPrepOnMultiDieOptionFromConfig();
                    if (option.HasValue)
                        scanPrepsOnMultiDieComboItem = (cbScanPrepsOnMultiDie.ItemsSource as List<ComboboxItem<bool>>).FirstOrDefault(e => e.Option == option.Value);
                }
                cbScanPrepsOnMultiDie.SelectedItem = scanPrepsOnMultiDieComboItem;
                cbScanPrepsOnMultiDie.ToolTip = scanPrepsOnMultiDieComboItem?.Tooltip;
                cbScanPrepsOnMultiDie.SelectionChanged += cbScanPrepsOnMultiDie_SelectionChanged;
            }

            cbScanWaxupFromBothWay.SelectionChanged -= cbScanWaxupFromBothWay_SelectionChanged;
            cbScanWaxupFromBothWay.Visibility = scanWaxupFromBothWayOptionEnabled ? Visibility.Visible : Visibility.Collapsed;
            if (scanWaxupFromBothWayOptionEnabled)
            {
                if (scanWaxupFromBothWayComboItem == null)
                {
                    var option = LoadScanWaxupBothWayOptionFromConfig();
                    if (option.HasValue)
                        scanWaxupFromBothWayComboItem = (cbScanWaxupFromBothWay.ItemsSource as List<ComboboxItem<bool>>).FirstOrDefault(e => e.Option == option.Value);
                }
                cbScanWaxupFromBothWay.SelectedItem = scanWaxupFromBothWayComboItem;
                cbScanWaxupFromBothWay.ToolTip = scanWaxupFromBothWayComboItem?.Tooltip;
                cbScanWaxupFromBothWay.SelectionChanged += cbScanWaxupFromBothWay_SelectionChanged;
            }

            cbArtiOptionForScanning.SelectionChanged -= cbArtiOptionForScanning_SelectionChanged;
            cbArtiOptionForScanning.Visibility = articulationOptionEnabled ? Visibility.Visible : Visibility.Collapsed;
            if (articulationOptionEnabled)
            {
                if (scanArtiOptionForScanningComboItem == null)
                {
                    var option = LoadArticulationOptionFromConfig();
                    // The loader returns Neutral when nothing is stored, so the collapsed Neutral
                    // item can end up selected.
                    scanArtiOptionForScanningComboItem = (cbArtiOptionForScanning.ItemsSource as List<ArticulationOptionComboItem>).FirstOrDefault(e => e.Option == option);
                }
                cbArtiOptionForScanning.SelectedItem = scanArtiOptionForScanningComboItem;
                cbArtiOptionForScanning.ToolTip = scanArtiOptionForScanningComboItem?.Tooltip;
                // Only this path pushes a preselected option to the scanner; a null item leaves
                // the scanner's option unchanged.
                if (Scanner != null && scanArtiOptionForScanningComboItem != null)
                    Scanner.CurrentArticulationOption = scanArtiOptionForScanningComboItem.Option;
                cbArtiOptionForScanning.SelectionChanged += cbArtiOptionForScanning_SelectionChanged;
            }
        }

        /// <summary>
        /// After the list changes, selects the definition that best resembles lastSeenScanDef. The
        /// matching blocks run in sequence, and a later matching block overwrites an earlier
        /// result. Nothing happens when no definition was seen yet or the list is null, and nothing
        /// is selected when no match exists.
        /// </summary>
        internal void FindPreviouslySelectedScanDef()
        {
            var debug = false;
            if (lastSeenScanDef == null || _scanDefinitionList == null)
                return;

            ExtendedScanDefinition esd = null;

            // Projects teeth to their sorted numbers, so teeth sets compare regardless of order.
            Func<IList<Tooth>, List<int>> Sorted = inList =>
            {
                var l = inList.Select(t => t.Number).ToList();
                l.Sort();
                return l;
            };
            // Computed once for the last seen definition and compared with every candidate's
            // sorted teeth.
            var sortedTeeth = Sorted(lastSeenScanDef.Teeth);

            // Antagonists match on the same upper-only and lower-only flags, ignoring teeth.
            if (lastSeenScanDef.ScanDataType == ScanDataType.Antagonist)
            {
                // look for same antagonist type and copy same value ho/hu
                esd = _scanDefinitionList.FirstOrDefault(e => e.ScanDataType == ScanDataType.Antagonist && e.OnlyLowerTeeth == lastSeenScanDef.OnlyLowerTeeth && e.OnlyUpperTeeth == lastSeenScanDef.OnlyUpperTeeth);
            }
            // A RegistrationArtiUpper definition maps to a lower-jaw-only antagonist. This
            // overrides the antagonist match when both blocks apply.
            if (lastSeenScanDef.Strategy == ScanType.RegistrationArtiUpper)
            {
                // look for same antagonist type and copy same value ho/hu
                esd = _scanDefinitionList.FirstOrDefault(e => e.ScanDataType == ScanDataType.Antagonist && e.OnlyLowerTeeth == true && e.OnlyUpperTeeth == false);
            }
            // First tries an exact match: a Prep with the same jaw flags and the same teeth set.
            if (lastSeenScanDef.ScanDataType == ScanDataType.Prep)
            {
                esd = _scanDefinitionList.FirstOrDefault(e => e.ScanDataType == ScanDataType.Prep && e.OnlyLowerTeeth == lastSeenScanDef.OnlyLowerTeeth
                                                            && e.OnlyUpperTeeth == lastSeenScanDef.OnlyUpperTeeth && Sorted(e.Teeth).SequenceEqual(sortedTeeth));
                // For a ScanDie, the next try is a multi-die definition with the same jaw flags
                // that contains every tooth of the last one. After that, depending on the mix
                // setting, it is either a Prep sharing at least one tooth or any multi-die
                // definition with the same jaw flags.
                if (lastSeenScanDef.Strategy == ScanType.ScanDie)
                {
                    if (esd == null)
                        // look for same multi die types and copy same value ho/hu
                        esd = _scanDefinitionList.FirstOrDefault(e => e.Strategy == ScanType.ScanMultiDiePrep && e.OnlyLowerTeeth == lastSeenScanDef.OnlyLowerTeeth 
                                                && e.OnlyUpperTeeth == lastSeenScanDef.OnlyUpperTeeth && lastSeenScanDef.ToothNumber.All(tooth => e.ToothNumber.Contains(tooth)) );
                    if (esd == null)
                    {
                        // Prep on Single die scandefs, first look for same ho/hu compinations
                        if (DentalConfig.ConfigBase.ApplicationSettings.ScanManagerScanPrepOnMultiDieMixUpperWithLowerJawPreps )
                        {
                            // look for same single die types and partial same ho/hu
                            esd = _scanDefinitionList.FirstOrDefault(e => e.ScanDataType == ScanDataType.Prep  && e.OnlyLowerTeeth == lastSeenScanDef.OnlyLowerTeeth 
                                                                && e.OnlyUpperTeeth == lastSeenScanDef.OnlyUpperTeeth && lastSeenScanDef.ToothNumber.Any(tooth => e.ToothNumber.Contains(tooth)) );
                        }
                        else
                        {
                            esd = _scanDefinitionList.FirstOrDefault(e => e.Strategy == ScanType.ScanMultiDiePrep && e.OnlyLowerTeeth == lastSeenScanDef.OnlyLowerTeeth 
                                                                                        && e.OnlyUpperTeeth == lastSeenScanDef.OnlyUpperTeeth);

                        }
                    }
                }
                else
                {
                    // look for same single die types and same ho/hu, unless the exact match was found
                    if (esd == null)
                        esd = _scanDefinitionList.FirstOrDefault(e => e.ScanDataType == ScanDataType.Prep && e.OnlyLowerTeeth == lastSeenScanDef.OnlyLowerTeeth 
                                                                        && e.OnlyUpperTeeth == lastSeenScanDef.OnlyUpperTeeth && lastSeenScanDef.ToothNumber.Any(tooth => e.ToothNumber.Contains(tooth)) );
                    // With the mix setting on, the jaw flags are dropped, and any Prep sharing a
                    // tooth is accepted.
                    if (esd == null && DentalConfig.ConfigBase.ApplicationSettings.ScanManagerScanPrepOnMultiDieMixUpperWithLowerJawPreps)
                    {
                        esd = _scanDefinitionList.FirstOrDefault(e => e.ScanDataType == ScanDataType.Prep && lastSeenScanDef.ToothNumber.Any(tooth => e.ToothNumber.Contains(tooth)) );
                    }
                }
                // If every earlier try failed, any Prep is better than nothing, so the first one
                // in list order is taken.
                if (esd == null)
                {
                    // take the first prep scan
                    esd = _scanDefinitionList.FirstOrDefault(e => e.ScanDataType == ScanDataType.Prep);
                }
            }
            // Wax-up matches need a WaxUp (not WaxUpMounted) definition with the same jaw flags
            // and teeth; there is no looser fallback.
            if (lastSeenScanDef.ScanDataType == ScanDataType.WaxUp || lastSeenScanDef.ScanDataType == ScanDataType.WaxUpMounted)
            {
                esd = _scanDefinitionList.FirstOrDefault(e => e.ScanDataType == ScanDataType.WaxUp && e.OnlyLowerTeeth == lastSeenScanDef.OnlyLowerTeeth
                                                    && e.OnlyUpperTeeth == lastSeenScanDef.OnlyUpperTeeth && Sorted(e.Teeth).SequenceEqual(sortedTeeth));
            }
            // There is only one kind of combined registration scan to look for, so the first such
            // definition is taken.
            if (lastSeenScanDef.Strategy == ScanType.ArtiRegisterCombined)
            {
                esd = _scanDefinitionList.FirstOrDefault(e => e.Strategy == ScanType.ArtiRegisterCombined);
            }
            // Trace output is written only when the local debug flag is true.
            if (debug) Trace.WriteLine(string.Format("FindPreviouslySelectedScanDef: looking for:\nScanDataType={0}, ScanType={1}, Antagonist={2}, OnlyLowerTeeth={3}, OnlyUpperTeeth={4}, ScanOnTransferPlate={5}, TeethInBothJaws={6}\nTeeth={7}",
                lastSeenScanDef.ScanDataType, lastSeenScanDef.Strategy, lastSeenScanDef.Antagonist, lastSeenScanDef.OnlyLowerTeeth, lastSeenScanDef.OnlyUpperTeeth, lastSeenScanDef.ScanOnTransferPlate, lastSeenScanDef.TeethInBothJaws, TeethToString(lastSeenScanDef)));
            if (esd != null)
            {
                if (debug) Trace.WriteLine(string.Format("FindPreviouslySelectedScanDef: found:\nScanDataType={0}, ScanType={1}, Antagonist={2}, OnlyLowerTeeth={3}, OnlyUpperTeeth={4}, ScanOnTransferPlate={5}, TeethInBothJaws={6}\nTeeth={7}",
                    esd.ScanDataType, esd.Strategy, esd.Antagonist, esd.OnlyLowerTeeth, esd.OnlyUpperTeeth, esd.ScanOnTransferPlate, esd.TeethInBothJaws, TeethToString(esd)));
                // While the list box handler is attached, this selection updates CurrentScanId and
                // lastSeenScanDef and raises ScanDefinitionSelectionChanged.
                lbScanDefinitions.SelectedItem = esd;
                lbScanDefinitions.ScrollIntoView(lbScanDefinitions.SelectedItem);
            }
            else
            {
                if (debug) Trace.WriteLine("FindPreviouslySelectedScanDef: found: NONE!");
            }
        }

        /// <summary>
        /// Unlike the ScanDefinitionList setter, this does not reset CurrentScanId or recompute the
        /// multi-die and wax-up enabled flags. The explicit selection is applied first and is
        /// overridden whenever FindPreviouslySelectedScanDef finds a match.
        /// </summary>
        internal void UpdateScanDefinitionList(IList<ExtendedScanDefinition> scanDefNew, ExtendedScanDefinition selection)
        {
            _scanDefinitionList = scanDefNew;
            lbScanDefinitions.ItemsSource = null;
            lbScanDefinitions.ItemsSource = _scanDefinitionList;
            lbScanDefinitions.SelectedItem = selection;
            FindPreviouslySelectedScanDef();
        }

        /// <summary>
        /// See also: Current
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void lbScanDefinitions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared or out-of-range selection yields a null definition. The option combos then
            // keep their previous state, and the event is raised with null.
            CurrentScanId = lbScanDefinitions.SelectedIndex;

            ExtendedScanDefinition esd = null;
            if (ScanDefinitionList != null && CurrentScanId > -1 && ScanDefinitionList.Count > CurrentScanId)
            {
                esd = ScanDefinitionList[CurrentScanId];
                // Updated only for a real selection, so clearing the selection keeps the last
                // definition available for restoring later.
                lastSeenScanDef = esd;

                UpdateScanOptions();
            }
            OnScanDefinitionSelectionChanged(esd);

        }
        // we need to remember the last used Scan Definition to be able to restore it if filtering the same scan def
        // from the normalbuild / antibuild / transferplate buildup preview.
        ExtendedScanDefinition lastSeenScanDef;

        /// <summary>
        /// Scans in list order for the first definition whose ScanDataExists is false.
        /// </summary>
        private ExtendedScanDefinition GetNextDefiniton2Scan()
        {
            if (ScanDefinitionList == null || ScanDefinitionList.Count == 0)
                return null;
            return ScanDefinitionList.FirstOrDefault(item => ((item.ScanDataExists == false)));
        }
        private bool HasUnscannedDefinitionsExceptPreview
        {
            get
            {
                if (ScanDefinitionList == null || ScanDefinitionList.Count == 0)
                    return false;
                // CaptureImage definitions are excluded from this count.
                return ScanDefinitionList.Count(item => (item.ScanDataExists == false && item.ScanDataType != ScanDataType.CaptureImage)) > 0;
            }
        }
        /// <summary>
        /// Returns the list index of the next unscanned definition, or -1 when none remains.
        /// </summary>
        private int GetNextDefiniton2ScanId()
        {
            var esd = GetNextDefiniton2Scan();
            if (esd == null)
                return -1;
            return ScanDefinitionList.IndexOf(esd);
        }

        /// <summary>
        /// Raised for every selection change seen by the list box handler, including a null
        /// definition.
        /// </summary>
        protected void OnScanDefinitionSelectionChanged(ExtendedScanDefinition esd)
        {
            if (ScanDefinitionSelectionChanged != null)
                ScanDefinitionSelectionChanged(this, esd);
        }

    }

}
