/*
 * Backs the setup step where the user picks a run protocol for the current cartridge type,
 * optionally a custom levitation duration, and a run temperature offered by the selected
 * instrument. Choices are written into SystemData.SetupExperimentData. Change events on that
 * object only mark work as stale: a cartridge change means the protocol list must be rebuilt, and
 * an instrument IP change means the temperature list must be rebuilt. Both rebuilds happen lazily
 * in OnNavigatedTo. Choosing a protocol refilters the temperatures, and choosing either a protocol
 * or a temperature stores the pair again through SetInstrumentProtocol. The step is Complete when
 * a protocol is stored and there is no levitation-duration error.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Windows;
using BranoTro.Common;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.Common.Strings.Properties;
using BranoTro.DataModel;
using BranoTro.UI.ViewModels;
using BrineTo.DataModel;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace BranoTro.UI.ViewModels.Setup
{
    class ProtocolAndTemperatureViewModel : BaseViewModel
    {
        private InstrumentProtocol _selectedProtocol = null;
        private TemperatureControlParameters _selectedTemperature = null;
        private bool _showLevitationDuration = false;
        /// <summary>
        /// One-shot flag, set after a protocol rebuild. The next selected protocol that allows a
        /// user duration loads its default minutes into LevitationDuration; the flag is then
        /// cleared, so later reselections keep the user's value.
        /// </summary>
        private bool _resetCustomLevitationDuration = false;
        /// <summary>
        /// Raw error value; the LevitationDurationHasError getter can hide it.
        /// </summary>
        private bool _levitationDurationHasError = false;

        private ObservableCollection<InstrumentProtocol> _instrumentProtocols = new ObservableCollection<InstrumentProtocol>();
        private ObservableCollection<TemperatureControlParameters> _temperatures = new ObservableCollection<TemperatureControlParameters>();

        private bool _updateCartridgeDefinition = true;
        private bool _updateTemperatures = true;
        private string _whyOptionsAreNotAvailable = "";

        public ProtocolAndTemperatureViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager, dialogService)
        {
            Title = BranoTroStrings.ExperimentSetup_ProtocolStepTabLabel;
            ExperimentSetup_ProtocolStepTitle = BranoTroStrings.ExperimentSetup_ProtocolStepTitle;
            ExperimentSetup_RunProtocolLabel = BranoTroStrings.ExperimentSetup_ProtocolStepTabLabel;
            ExperimentSetup_LevitationDurationLabel = BranoTroStrings.ExperimentSetup_LevitationDurationLabel;
            MinShorthandAddonLabel = BranoTroStrings.MinShorthandAddonLabel;
            ExperimentSetup_RunTemperatureLabel = BranoTroStrings.ExperimentSetup_RunTemperatureLabel;

            State = ViewStepStates.Incomplete;

            _updateCartridgeDefinition = true;
            _updateTemperatures = true;

            // Sets flags only; nothing is recomputed until the next navigation to this step.
            SystemData.SetupExperimentData.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(SystemData.SetupExperimentData.CartridgeDefinition))
                {
                    State = ViewStepStates.Incomplete;
                    _updateCartridgeDefinition = true;
                }
                else if (e.PropertyName == nameof(SystemData.SetupExperimentData.InstrumentIPAddress))
                {
                    _updateTemperatures = true;
                }
            };

            LCLog.Debug("Step Protocol created");
        }

        /// <summary>
        /// Protocols are rebuilt before temperatures. State here is based only on the stored
        /// protocol, not on the levitation error.
        /// </summary>
        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            if (_updateCartridgeDefinition)
            {
                _updateCartridgeDefinition = false;
                UpdateProtocols(SystemData.SetupExperimentData.CartridgeDefinition?.CartridgeType);
                _resetCustomLevitationDuration = true;
                State = (SystemData.SetupExperimentData.Protocol != null) ? ViewStepStates.Complete : ViewStepStates.Incomplete;
            }

            if (_updateTemperatures)
            {
                UpdateTemperatures();
                // The flag is cleared after the rebuild, unlike the cartridge flag, which is
                // cleared before it.
                _updateTemperatures = false;
            }
        }

        public string ExperimentSetup_ProtocolStepTitle { get; }
        public string ExperimentSetup_RunProtocolLabel { get; }
        public string ExperimentSetup_LevitationDurationLabel { get; }
        public string MinShorthandAddonLabel { get; }
        public string ExperimentSetup_RunTemperatureLabel { get; }

        public ObservableCollection<TemperatureControlParameters> Temperatures
        {
            get => _temperatures;

            private set
            {
                _temperatures = value;
                RaisePropertyChanged();
            }
        }

        public TemperatureControlParameters SelectedTemperature
        {
            get => _selectedTemperature;
            set
            {
                _selectedTemperature = value;
                if (value != null)
                {
                    // store temprature in SystemData
                    SystemData.SetupExperimentData.RunTemperature = value.ProtocolTemperature;
                }
                else
                {
                    // Invalid marks "no run temperature" in the shared data.
                    SystemData.SetupExperimentData.RunTemperature = Temperature.Invalid;
                }
                OnPropertyChanged(nameof(SelectedTemperature));
                // The protocol is stored again with the new temperature; with no selection it is
                // stored with Temperature.IdleByTemperature, while RunTemperature holds Temperature.Invalid.
                SystemData.SetupExperimentData.SetInstrumentProtocol(SelectedProtocol, SelectedTemperature != null ? SelectedTemperature.ProtocolTemperature : Temperature.IdleByTemperature);
            }
        }

        public string WhyOptionsAreNotAvailable
        {
            get => _whyOptionsAreNotAvailable;
            set
            {
                _whyOptionsAreNotAvailable = value;
                OnPropertyChanged(nameof(WhyOptionsAreNotAvailable));
            }
        }

        public ObservableCollection<InstrumentProtocol> InstrumentProtocols
        {
            get => _instrumentProtocols;

            private set
            {
                _instrumentProtocols = value;
                RaisePropertyChanged();
            }
        }

        public InstrumentProtocol SelectedProtocol
        {
            get => _selectedProtocol;
            set
            {
                _selectedProtocol = value;

                // The duration field is shown only for protocols that allow a user override.
                ShowLevitationDuration = value != null && value.UserDurationOverride;

                if (_resetCustomLevitationDuration && value != null && value.UserDurationOverride)
                {
                    LevitationDuration = value.LevitationDurationMinutes;
                    _resetCustomLevitationDuration = false;
                }

                OnPropertyChanged(nameof(LevitationDuration));                
                OnPropertyChanged(nameof(SelectedProtocol));
                // Refilters temperatures against the new protocol. If exactly one option remains,
                // this may set SelectedTemperature, which itself stores the protocol. The next
                // line then stores it again with the final temperature.
                UpdateTemperatures();
                SystemData.SetupExperimentData.SetInstrumentProtocol(SelectedProtocol, SelectedTemperature != null ? SelectedTemperature.ProtocolTemperature : Temperature.IdleByTemperature);
                // Uses the getter, so an error recorded while a non-overridable protocol is
                // selected does not block completion.
                State = (SystemData.SetupExperimentData.Protocol != null && !LevitationDurationHasError) ? ViewStepStates.Complete : ViewStepStates.Incomplete;
            }
        }
        public bool ShowLevitationDuration
        {
            get => _showLevitationDuration;
            set
            {
                _showLevitationDuration = value;
                OnPropertyChanged(nameof(ShowLevitationDuration));
            }
        }

        /// <summary>
        /// The setter ignores null, so clearing the input leaves the previously stored minutes in
        /// the setup data.
        /// </summary>
        public int? LevitationDuration
        {
            get
            {
                return SystemData.SetupExperimentData?.ProtocolLevitationStepDurationMin;
            }
            set
            {
                if (SystemData.SetupExperimentData != null)
                {
                    if (value != null)
                    {
                        SystemData.SetupExperimentData.ProtocolLevitationStepDurationMin = (int)value;
                        OnPropertyChanged(nameof(LevitationDuration));
                    }
                }
            }
        }

        public bool LevitationDurationHasError
        {
            // The error counts only when no protocol is selected or the selected one allows an
            // override; a hidden field cannot block the step.
            get => _levitationDurationHasError && (_selectedProtocol == null || _selectedProtocol.UserDurationOverride);
            set
            {
                _levitationDurationHasError = value;
                SystemData.SetupExperimentData.ProtocolLevitationDurationHasError = value;
                OnPropertyChanged(nameof(LevitationDurationHasError));
                // Raises SelectedProtocol as well so bindings that depend on the protocol
                // re-evaluate with the new error state.
                OnPropertyChanged(nameof(SelectedProtocol));
                State = (SystemData.SetupExperimentData.Protocol != null && !LevitationDurationHasError) ? ViewStepStates.Complete : ViewStepStates.Incomplete;
            }
        }

        public string LevitationDurationValidRange
        {
            get
            {
                // The range 0 to 120 is only formatted into the message shown to the user; nothing
                // here enforces it.
                return String.Format(BranoTroStrings.ValidLevitationDuration, 0, 120);
            }
        }


        /// <summary>
        /// Keeps the order of GetExperimentProtocols. A null cartridge type is passed through to
        /// Contains unchanged.
        /// </summary>
        private void UpdateProtocols(string cartridgeType)
        {
            InstrumentProtocols.Clear();
            foreach (InstrumentProtocol p in SystemData.GetExperimentProtocols())
            {
                if (p.CartridgeTypes.Contains(cartridgeType))
                {
                    InstrumentProtocols.Add(p);
                }
            }
        }

        private void UpdateTemperatures()
        {
            ObservableCollection<TemperatureControlParameters> tmpParam = new ObservableCollection<TemperatureControlParameters>();
            //get instrument and add it's data:
            SessionInsData instrument = SystemData.ConnectedInstrumentList.ToList().Find(x => x.IPAddress == SystemData.SetupExperimentData.InstrumentIPAddress);


            // The instrument is looked up by the setup IP address; if none matches, or it has no
            // options, the list is left empty.
            foreach (TemperatureControlParameters p in instrument?.InstrumentConfiguration?.MgCore?.GetAvailableTemperatureOptions ?? Enumerable.Empty<TemperatureControlParameters>())
            {

                if (p.IsActive)
                {
                    // Keeps only active options allowed by the selected protocol. A missing
                    // protocol, or a null compatible-temperature list, allows every option.
                    if (SelectedProtocol == null || (SelectedProtocol.CompatibleRunTemperatures == null || SelectedProtocol.CompatibleRunTemperatures.Contains(p.ProtocolTemperature)))
                    {
                        // Writes the instrument's ambient temperature onto the option object
                        // itself, even if the list is not replaced afterwards.
                        p.CurrAmbientTemperature = instrument.InstrumentAmbientTemperature;
                        tmpParam.Add(p);
                    }
                }

            }
            // The bound list is replaced only when the sequence of temperatures differs, so an
            // unchanged set does not reset the view.
            if (!SameTmpOptions(Temperatures, tmpParam))
            {
                Temperatures = tmpParam;
            }

            // A single option is auto-selected only if its ambient is within range. Otherwise
            // FirstOrDefault yields null and the selection is cleared.
            if (Temperatures.Count == 1)
            {
                SelectedTemperature = Temperatures.FirstOrDefault(x => x.AmbientWithinRange == true);
            }

            UpdateAvailability();
        }

        private void UpdateAvailability()
        {
            string text = "";

            // Counts the options whose ambient is out of range; those are the ones named in the
            // message.
            int numOutOfRange = Temperatures.Where(x => x.AmbientWithinRange == false).ToList().Count;
            // Builds an English list. For out-of-range options A, B and C, count 1 gives "A",
            // count 2 gives "A, B", and the last gives "A, B and C". Two options give "A and B".
            if (numOutOfRange > 1)
            {
                string names = "";
                int count = 0;
                foreach (TemperatureControlParameters para in Temperatures)
                {
                    if (!para.AmbientWithinRange)
                    {
                        count++;
                        if (count == 1)
                        {
                            names = para.Name;
                        }
                        else if (count != numOutOfRange)
                        {
                            names = names + ", " + para.Name;
                        }
                        else
                        {
                            names = names + " and " + para.Name;
                        }
                    }
                }

                text = string.Format(BranoTroStrings.TemperatureOptionsAreNotAvailableReason, names);
            }
            else if (numOutOfRange == 1)
            {
                TemperatureControlParameters param = Temperatures.FirstOrDefault(x => x.AmbientWithinRange == false);
                text = string.Format(BranoTroStrings.TemperatureOptionIsNotAvailableReason, param.Name);
            }


            // Ends up empty when every option is within range, which clears any earlier message.
            WhyOptionsAreNotAvailable = text;

        }

        /// <summary>
        /// Compares by position and ProtocolTemperature only. The same temperatures in a different
        /// order count as different, and a change in other fields counts as the same.
        /// </summary>
        private bool SameTmpOptions(ObservableCollection<TemperatureControlParameters> item1, ObservableCollection<TemperatureControlParameters> item2)
        {
            if (ReferenceEquals(item1, item2))
            {
                return true;
            }

            if (item1 == null || item2 == null)
            {
                return false;
            }
            if (item1.Count != item2.Count)
            {
                return false;
            }

            for (int i = 0; i < item1.Count; i++)
            {
                if (item1[i].ProtocolTemperature != item2[i].ProtocolTemperature)
                {
                    return false;
                }
            }

            return true;
        }

    }
}
