/*
 * Shows one instrument's identity, core details and temperature options, and lets the user rename
 * the instrument. The constructor and OnNavigatedTo both copy a SessionInsData into bound
 * properties through UpdateFromViewModel. The MachineName setter re-checks the name on every
 * change and publishes the message. Next checks the name again with exit wording, writes a changed
 * name back to the session data, then either attempts a connection or pushes user settings, and
 * finally empties InstrumentRegion. Cancel empties the region without writing anything, and
 * _defaultTemperature carries the chosen temperature across reloads.
 */
using BranoTro.DataModel;
using BranoTro.Common;
using BranoTro.Common.Strings.Properties;
using BranoTro.Common.UI;
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Prism.Ioc;
using BrineTo.DataModel;

namespace BranoTro.UI.ViewModels.Instruments
{
    /// <summary>
    /// Edits to MachineName stay in this view model until Next copies them into the held
    /// SessionInsData.
    /// </summary>
    internal class EditViewModel : BaseViewModel
    {
        private SessionInsData _insData;
        /// <summary>
        /// Remembers the ProtocolTemperature of the last non-null selection so that reloading the
        /// list reselects the matching option; before any selection it holds the type's default
        /// value.
        /// </summary>
        private Temperature _defaultTemperature;
        private bool _isConnected;
        private bool _supportsThermalRegulation;
        private bool _isIPDefined;

        public SessionInsData InstrumentData { get { return _insData; } }

        public DelegateCommand NextCommand { get; private set; }

        public DelegateCommand CancelCommand { get; private set; }

        private string _machineName = string.Empty;
        private string _machineNameError = string.Empty;
        private string _machineSN = string.Empty;
        private string _ipAddress = string.Empty;
        private string _coreName = string.Empty;
        private string _coreSN = string.Empty;
        /// <summary>
        /// This is the text shown before data is loaded; the constructor overwrites it through
        /// UpdateFromViewModel.
        /// </summary>
        private string _coreCalibrationTime = "Not yet";

        private ObservableCollection<TemperatureControlParameters> _temperatures = new ObservableCollection<TemperatureControlParameters>();
        private TemperatureControlParameters _selectedTemperature;
        private bool _temperatureOptionsAvailable;

        public EditViewModel(IRegionManager regionManager, IDialogService dialogService, SessionInsData insData)
            : base(regionManager, dialogService)
        {
            IPAddress = null;
            _insData = insData;

            // CanNext returns true, so the button's enabled state never depends on the name;
            // validation happens inside Next instead.
            NextCommand = new DelegateCommand(Next, CanNext);
            CancelCommand = new DelegateCommand(Cancel);
            LCLog.Debug("EditViewModel created");

            // Runs after _insData is assigned, because every property it fills reads from that
            // object.
            UpdateFromViewModel();
        }

        public string MachineName
        {
            get { return _machineName; }
            set
            {
                // The value is stored even when invalid, so the view keeps what was typed while
                // MachineNameError explains the problem.
                _machineName = value;

                string out_msg;
                // Non-exit mode is used here, so an empty name produces the "will reset to" notice
                // rather than the "reset to" one; the returned flag is not needed for display.
                CheckNameError(_machineName, out out_msg);
                MachineNameError = out_msg;

                OnPropertyChanged("MachineName");
            }
        }

        public string MachineNameError
        {
            get { return _machineNameError; }
            set
            {
                _machineNameError = value;
                OnPropertyChanged("MachineNameError");
            }
        }

        public string MachineSN
        {
            get { return _machineSN; }
            set
            {
                _machineSN = value;
                OnPropertyChanged("MachineSN");
            }
        }

        public string IPAddress
        {
            get { return _ipAddress; }
            set
            {
                _ipAddress = value;
                OnPropertyChanged("IPAddress");
            }
        }

        public string CoreName
        {
            get { return _coreName; }
            set
            {
                _coreName = value;
                OnPropertyChanged("CoreName");
            }
        }

        public string CoreSN
        {
            get { return _coreSN; }
            set
            {
                _coreSN = value;
                // Null or empty input becomes the NA resource text, so after any set the getter
                // never returns an empty string.
                if (string.IsNullOrEmpty(_coreSN))
                {
                    _coreSN = BranoTroStrings.NA;
                }

                OnPropertyChanged("CoreSN");
            }
        }

        public string CoreCalibrationTime
        {
            get { return _coreCalibrationTime; }
            set
            {
                _coreCalibrationTime = value;
                // UpdateFromViewModel passes null when there is no core or no calibration time,
                // which this turns into the NotYet resource text.
                if (string.IsNullOrEmpty(_coreCalibrationTime))
                {
                    _coreCalibrationTime = BranoTroStrings.NotYet;
                }

                OnPropertyChanged("CoreCalibrationTime");
            }
        }

        public bool SupportsThermalRegulation
        {
            get { return _supportsThermalRegulation; }
            private set
            {
                _supportsThermalRegulation = value;
                OnPropertyChanged("SupportsThermalRegulation");
            }
        }

        public string IPAddressLabel { get { return BranoTroStrings.IPAddressLabel; } }
        
        public bool IsConnected
        {
            get { return _isConnected; }
            set
            {
                _isConnected = value;
                OnPropertyChanged("IsConnected");
            }
        }

        public bool IsIPDefined
        {
            get { return _isIPDefined; }
            set
            {
                _isIPDefined = value;
                OnPropertyChanged("IsIPDefined");
            }
        }

        public bool IsEnabled { get { return _isConnected; } }
		
        public ObservableCollection<TemperatureControlParameters> Temperatures
        {
            get { return _temperatures; }
            private set
            {
                _temperatures = value;
                RaisePropertyChanged("Temperatures");
            }
        }

        public TemperatureControlParameters SelectedTemperature
        {
            get { return _selectedTemperature; }
            set
            {
                _selectedTemperature = value;
                // A null selection leaves _defaultTemperature unchanged, so clearing the list does
                // not lose the preferred temperature.
                if (value != null) _defaultTemperature = value.ProtocolTemperature;
                OnPropertyChanged("SelectedTemperature");
            }
        }

        public bool TemperatureOptionsAvailable
        {
            get { return _temperatureOptionsAvailable; }
            set
            {
                _temperatureOptionsAvailable = value;
                OnPropertyChanged("TemperatureOptionsAvailable");
            }
        }
        /// <summary>
        /// Reads the held session data into the bound properties and rebuilds the temperature list,
        /// selecting the option that matches _defaultTemperature or else the first option.
        /// </summary>
        private void UpdateFromViewModel()
        {
            IPAddress = _insData.IPAddress;
            IsConnected = _insData.IsConnected;
            IsIPDefined = _insData.IsIPDefined;
            // A blank or whitespace name is displayed as the literal N/A; assigning through the
            // setter also runs the name check.
            MachineName = string.IsNullOrWhiteSpace(_insData.InstrumentProductInfo.InstrumentName) ? "N/A" : _insData.InstrumentProductInfo.InstrumentName;
            MachineSN = string.IsNullOrWhiteSpace(_insData.InstrumentProductInfo.InstrumentSN) ? "N/A" : _insData.InstrumentProductInfo.InstrumentSN;
            
            // The null-conditional chain covers a missing core or core config; the second read
            // after the check only runs when the first found a non-blank name.
            CoreName = string.IsNullOrWhiteSpace(_insData.InstrumentConfiguration.MgCore?.InstalledCoreConfig?.Name) ? "N/A" : _insData.InstrumentConfiguration.MgCore.InstalledCoreConfig.Name;
            CoreSN = string.IsNullOrWhiteSpace(_insData.InstrumentConfiguration.MgCore?.InstalledSerialNumber) ? "N/A" : _insData.InstrumentConfiguration.MgCore.InstalledSerialNumber;
            // The "g" format gives the short date and short time in the current culture.
            CoreCalibrationTime = _insData.InstrumentConfiguration.MgCore?.CalibrationTime?.ToString("g");
            // Comparing with true turns a null from a missing configuration or core into false.
            SupportsThermalRegulation = _insData.InstrumentConfiguration?.MgCore?.HasThermalControl == true;

            // Clearing keeps the same collection instance, so existing bindings see the removals
            // and additions.
            Temperatures.Clear();

            var availableTemps = _insData.InstrumentConfiguration?.MgCore?.GetAvailableTemperatureOptions;
            if (availableTemps != null)
            {
                foreach (var temperature in availableTemps)
                {
                    // Inactive options are never listed; if several active options match
                    // _defaultTemperature, the last one becomes the selection.
                    if (temperature.IsActive)
                    {
                        Temperatures.Add(temperature);
                        if (temperature.ProtocolTemperature == _defaultTemperature)
                        {
                            SelectedTemperature = temperature;
                        }
                    }
                }
            }

            if (SelectedTemperature == null)
            {
                // With an empty list FirstOrDefault yields null, so nothing is selected.
                SelectedTemperature = Temperatures.FirstOrDefault();
            }

            TemperatureOptionsAvailable = Temperatures.Count > 0;
        }

        public bool CanNext()
        {
            return true;
        }

        private void Next()
        {
            string err_msg = "";
            // Exit mode gives the "reset to" wording; the message appears as an info toast both
            // for an empty name and for forbidden characters.
            bool has_bad_chars = CheckNameError(MachineName, out err_msg, true);
            if (!string.IsNullOrEmpty(err_msg))
            {
                ToastNotifications.ShowInfoToast(err_msg);
            }

            // Forbidden characters abort the step: nothing is written and the view stays open.
            if (has_bad_chars)
            {
                return;
            }

            string newName;
            // An empty name restores InstrumentOriginalName, which matches the reset notice the
            // user has just seen.
            if (string.IsNullOrEmpty(MachineName))
            {
                newName = _insData.InstrumentProductInfo.InstrumentOriginalName;
            }
            else
            {
                newName = MachineName;
            }

            // An unchanged name skips the write, the change notification and any connect or
            // settings call.
            if (_insData.InstrumentProductInfo.InstrumentName != newName)
            {
                _insData.InstrumentProductInfo.InstrumentName = newName;
                _insData.InstrumentProductInfoChanged();
                // A disconnected instrument gets a connection attempt; a connected one has its
                // user settings pushed instead.
                if (!IsConnected)
                {
                    // Try to connect.
                    CentralControl.ConnectInstrument(_insData.InstrumentID);
                }
                else
                {
                    CentralControl.UpdateInstrumentUserSettings(_insData.InstrumentID);
                }


            }

            NextCommand.RaiseCanExecuteChanged();
            // Removing every view from the region closes this screen whether or not the name
            // changed.
            RegionManager.Regions["InstrumentRegion"].RemoveAll();
        }

        private void Cancel()
        {
            // Edits to MachineName are discarded here because nothing is copied back into
            // _insData.
            IsViewEnabled = true;
            RegionManager.Regions["InstrumentRegion"].RemoveAll();
        }

        /// <summary>
        /// Returns true only when the name contains a forbidden character; an empty name returns
        /// false but still sets a reset notice, and exit_check selects which notice wording is
        /// used.
        /// </summary>
        private bool CheckNameError(string name, out string err_msg, bool exit_check = false)
        {
            bool has_bad_chars = false;
            err_msg = "";
            if (string.IsNullOrEmpty(name))
            {
                if (exit_check)
                {
                    err_msg = string.Format(BranoTroStrings.InstrumentNameResetTo, _insData.InstrumentProductInfo.InstrumentOriginalName);
                }
                else
                {
                    err_msg = string.Format(BranoTroStrings.InstrumentNameWillResetTo, _insData.InstrumentProductInfo.InstrumentOriginalName);
                }
            }
            else
            {
                // check the name.
                string[] invalid_chars = { @"\", @"/", ":", @"*", @"?", "\"", @"<", @">", @"|" };
                // Builds the list of forbidden characters shown to the user; for example, "a:b"
                // contains ":" and gets a message listing all nine characters.
                string invalid_chars_str = invalid_chars[0] ?? "";
                bool is_invlaid = name.Contains(invalid_chars[0]);
                // The loop starts at 1 because index 0 was already checked, and it does not stop
                // at the first match so that the displayed list is always complete.
                for (int i = 1; i < invalid_chars.Length; i++)
                {
                    if (name.Contains(invalid_chars[i]))
                    {
                        is_invlaid = true;
                    }
                    invalid_chars_str = invalid_chars_str + ", " + invalid_chars[i];
                }

                if (is_invlaid)
                {
                    err_msg = string.Format(BranoTroStrings.InstrumentNameCharacterError, invalid_chars_str);
                }
                has_bad_chars = is_invlaid;
            }

            return has_bad_chars;
        }

        /// <summary>
        /// Replaces the instrument with the navigation argument. A missing argument keeps the
        /// current instrument, and the view is then not refreshed.
        /// </summary>
        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            // navigation argument
            var activeInstrument = (SessionInsData)navigationContext.Parameters["ActiveInstrument"];
            // The direct cast above throws InvalidCastException if the parameter holds another
            // type; a null result leaves the current data and view untouched.
            if (activeInstrument != null)
            {
                _insData = activeInstrument;
                UpdateFromViewModel();
            }
        }
    }
}
