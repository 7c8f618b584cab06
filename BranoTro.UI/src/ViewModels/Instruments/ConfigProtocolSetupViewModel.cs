/*
 * Collects an operator name and, optionally, a choice among protocol variants, then builds and
 * starts a configuration run. OnNavigatedTo reads the instrument, the protocol name, an optional
 * selection list and its title from the navigation parameters. The list's presence decides whether
 * a choice is shown, and its first entry is preselected. Next is enabled once an operator is
 * entered and, if choices are shown, one is selected. Next then clears the setup regions, looks up
 * the protocol and a matching cartridge configuration, fills an ExperimentData by protocol name,
 * starts it and navigates to the runs view. Failures are logged and shown as an error toast.
 */
using System;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using BranoTro.Common;
using System.Collections.ObjectModel;
using BranoTro.DataModel;
using BranoTro.Experiment;
using System.Linq;
using BranoTro.Common.Event;
using BranoTro.Common.UI;
using BranoTro.Common.Strings.Properties;
using BranoTro.Common.OS;
using BranoTro.Common.DataModel;


namespace BranoTro.UI.ViewModels.Instruments
{
    /// <summary>
    /// Pairs the label shown to the user with the protocol name that Next looks up when this entry
    /// is selected.
    /// </summary>
    public class ConfigProtocolSelection
    {
        public string SelectionLabel { get; set; }
        public string ProtocolName { get; set; }
        public ConfigProtocolSelection(string label, string name)
        {
            SelectionLabel = label;
            ProtocolName = name;
        }
    }
    public class ConfigProtocolSetupViewModel : BaseViewModel
    {
        private SessionInsData _insData;
        public SessionInsData InstrumentData { get { return _insData; } }


        public DelegateCommand NextCommand { get; private set; }
        public DelegateCommand CancelCommand { get; private set; }

        /// <summary>
        /// Set in OnNavigatedTo and used by Next only when no selection item is chosen, so
        /// navigation must happen before Next runs.
        /// </summary>
        private string _configProtocolName = "";
        private string _operator = "";
        private string _protocolNotes = "";
        private string _selectionTitle = "";
        private bool _showSelection;
        private ObservableCollection<ConfigProtocolSelection> _selectionItems;
        private ConfigProtocolSelection _selectedItem;


        public ConfigProtocolSetupViewModel(IRegionManager regionManager, IDialogService dialogService, SessionInsData insData) : base(regionManager, dialogService)
        {
            _insData = insData;
            NextCommand = new DelegateCommand(Next, CanNext);
            CancelCommand = new DelegateCommand(Cancel);
        }
        public string Operator
        {
            get { return _operator; }
            set
            {
                _operator = value;
                OnPropertyChanged("Operator");
                // CanNext reads Operator, so the command must re-query its enabled state on each
                // change.
                NextCommand.RaiseCanExecuteChanged();
            }
        }
        public string ProtocolNotes
        {
            get { return _protocolNotes; }
            set
            {
                _protocolNotes = value;
                OnPropertyChanged("ProtocolNotes");
            }
        }
        public string SelectionTitle
        {
            get { return _selectionTitle; }
            set
            {
                _selectionTitle = value;
                OnPropertyChanged("SelectionTitle");
            }
        }

        public bool ShowSelection
        {
            get
            {
                return _showSelection;
            }
            set
            {
                _showSelection = value;
                OnPropertyChanged("ShowSelection");
            }
        }
        public ObservableCollection<ConfigProtocolSelection> SelectionItems
        {
            get { return _selectionItems; }
            private set
            {
                _selectionItems = value;
                RaisePropertyChanged("SelectionItems");
            }
        }
        public ConfigProtocolSelection SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                _selectedItem = value;
                RaisePropertyChanged("SelectedItem");
                NextCommand.RaiseCanExecuteChanged();
            }
        }

        public bool CanNext()
        {
            // Example: an empty Operator gives false. Operator "A" with no selection list gives
            // true. Operator "A" with a list but nothing selected gives false.
            return !String.IsNullOrEmpty(Operator) && (!ShowSelection || SelectedItem != null);
        }

        private void Next()
        {
            try
            {
                // Both regions are cleared before any lookup, so they stay cleared even if a later
                // step throws into the catch.
                RegionManager.Regions["InstrumentRegion"].RemoveAll();
                RegionManager.Regions["SettingsRegion"].RemoveAll();

                string protocol_name = _configProtocolName;
                // A selected entry overrides the navigated name. For example, navigating with name
                // "X" and selecting an entry whose ProtocolName is "Core Calibration" looks up
                // "Core Calibration".
                if (SelectedItem != null)
                {
                    protocol_name = SelectedItem.ProtocolName;
                }
                // When no protocol has this name, protocol is null and the next line throws, which
                // lands in the catch below.
                var protocol = SystemData.GetConfigurationProtocols().FirstOrDefault(x => x.Name == protocol_name);

                // The query is lazy. It runs at configs.First(), which throws when no
                // configuration has one of the protocol's cartridge types.
                var configs = SystemData.GetCartridgeConfigurations().Where(x => protocol.CartridgeTypes.Contains(x.CartridgeType));

                ExperimentData data = new ExperimentData
                {
                    ExperimentGuid = Guid.NewGuid(),
                    User = Operator,
                    RunTemperature = Temperature.Ambient,
                    InstrumentIPAddress = _insData.IPAddress,
                };
                data.SetCartridgeConfiguration(configs.First(), null);
                data.InstrumentInfo = _insData.InstrumentProductInfo;
                // Null when either the instrument configuration or its core entry is missing; the
                // Core Calibration name is then formatted with a null serial.
                data.CoreSN = _insData.InstrumentConfiguration?.MgCore?.InstalledSerialNumber;


                data.SetInstrumentProtocol(protocol, Temperature.Ambient);
                // Names are matched exactly, and each known name sets its own experiment name,
                // type and barcode. Any other name throws before StartExperiment, so no run
                // starts.
                if (protocol_name == "Shipping Preparation")
                {
                    data.ExperimentName = protocol.Name;
                    data.ExperimentType = ExperimentType.Shipping;
                    data.Barcode = "Transport Cartridge";
                }

                else if (protocol_name == "Shipping Preparation (No Core)")
                {
                    data.ExperimentName = protocol.Name;
                    data.ExperimentType = ExperimentType.Shipping;
                    data.Barcode = "None";
                }
                else if (protocol_name == "Core Calibration")
                {
                    data.ExperimentName = string.Format(BranoTroStrings.CoreCalibrationRunName, data.CoreSN);
                    data.ExperimentType = ExperimentType.CoreCalibration;
                    data.Barcode = "None";
                }
                else
                {
                    throw new Exception("Unknown Configuration Protocol " + protocol_name);
                }

                // The run is started first, then the instrument is marked active, then the runs
                // view is shown. A throw between these steps leaves the earlier ones done.
                CentralControl.StartExperiment(data);
                CentralControl.UpdateActiveInstrument(_insData.InstrumentID);

                RegionManager.RequestNavigate("ContentRegion", "RunsView");

            }
            catch (Exception ex)
            {

                // Every exception from lookup through navigation ends here. This includes the
                // unknown-protocol throw and missing protocol or configuration.
                LCLog.Error("Failed to start the shipping protocol: " + ex.Message, ex);
                ToastNotifications.ShowErrorToast(BranoTroStrings.ERROR_FailedToStartProtocol, false);
            }

        }

        private void Cancel()
        {
            IsViewEnabled = true;
            RegionManager.Regions["InstrumentRegion"].RemoveAll();
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Replaces the instrument data injected through the constructor with the one passed by
            // the navigator.
            _insData = (SessionInsData)navigationContext.Parameters["ActiveInstrument"];
            // This parameter is dereferenced without a null check, so it must be supplied.
            // SelectionTitle, read with ?., may be absent.
            _configProtocolName = navigationContext.Parameters["ConfigProtocolName"].ToString();
            Title = String.Format(BranoTroStrings.ProtocolSetupTitle, _configProtocolName);
            // The cast yields null when no Selections parameter is passed, which hides the choice
            // below.
            SelectionItems = (ObservableCollection<ConfigProtocolSelection>)navigationContext.Parameters["Selections"];
            SelectionTitle = navigationContext.Parameters["SelectionTitle"]?.ToString();
           
            // ShowSelection is set before SelectedItem because only the SelectedItem setter
            // refreshes NextCommand, and CanNext reads both.
            ShowSelection = SelectionItems != null;
            if (ShowSelection)
            {
                // An empty list gives null here, leaving Next disabled until the user picks an
                // entry.
                SelectedItem = SelectionItems.FirstOrDefault();
            }
            else
            {
                SelectedItem = null;
            }

            // The shipping note depends on the navigated name, not on a later selection.
            if (_configProtocolName == "Shipping Preparation" ||
                _configProtocolName == "Shipping Preparation (No Core)")
            {
                ProtocolNotes = String.Format(BranoTroStrings.CoreCalibrationRedoMessageForProtocol, _configProtocolName);
            }
            else
            {
                ProtocolNotes = "";
            }
        }
    }
}
