/*
 * Backs the setup step where the user enters the experiment name, who started it and notes, and
 * picks an instrument. Each entry is written straight into the shared
 * SystemData.SetupExperimentData rather than kept here. Two handlers on that object's
 * PropertyChanged work together: a lambda marks the step stale when the cartridge definition
 * changes, and SetupExperimentData_PropertyChanged recomputes completion, checks for name clashes
 * and rebuilds the instrument list. The refresh is deferred to OnNavigatedTo, where
 * UpdateCartridgeDefinition clears the text fields and replays a cartridge-change event so the
 * list is rebuilt.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

using BranoTro.Common.Strings.Properties;
using BranoTro.DataModel;
using BranoTro.UI.ViewModels.Instruments;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace BranoTro.UI.ViewModels.Setup
{
    class ParametersAndInstrumentViewModel : BaseViewModel
    {
        private InstrumentViewModel _selectedInstrument = null;
        private string _experimentNameError;

        private ObservableCollection<InstrumentViewModel> _instrumentVMs = new ObservableCollection<InstrumentViewModel>();
        /// <summary>
        /// Starts true so the first navigation to this step runs UpdateCartridgeDefinition. While
        /// it is true, SetupExperimentData_PropertyChanged returns without doing anything.
        /// </summary>
        private bool _updateCartridgeDefinition = true;

        public ParametersAndInstrumentViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager, dialogService)
        {
            Title = BranoTroStrings.ExperimentSetup_InstrumentStepTabLabel;
            State = ViewStepStates.Incomplete;

            ExperimentSetup_InstrumentStepTitle = BranoTroStrings.ExperimentSetup_InstrumentStepTitle;
            ExperimentSetup_ExperimentNameLabel = BranoTroStrings.ExperimentSetup_ExperimentNameLabel;
            ExperimentSetup_ExperimentStartedByLabel = BranoTroStrings.ExperimentSetup_ExperimentStartedByLabel;
            ExperimentSetup_ExperimentNotesLabel = BranoTroStrings.ExperimentSetup_ExperimentNotesLabel;
            ExperimentSetup_InstrumentLabel = BranoTroStrings.ExperimentSetup_InstrumentLabel;

            // Only raises the stale flag; the real refresh waits until the user navigates back to
            // this step. Until then, the named handler below ignores every change.
            SystemData.SetupExperimentData.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(SystemData.SetupExperimentData.CartridgeDefinition))
                {
                    State = ViewStepStates.Incomplete;
                    _updateCartridgeDefinition = true;
                }
            };

            SystemData.SetupExperimentData.PropertyChanged += SetupExperimentData_PropertyChanged;

            LCLog.Debug("Step Instrument created");
        }


        /// <summary>
        /// Entered fields survive navigation unless the cartridge changed since the last visit,
        /// because only then is the flag set.
        /// </summary>
        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            if (_updateCartridgeDefinition)
            {
                UpdateCartridgeDefinition();
            }
        }

        public string ExperimentSetup_InstrumentStepTitle { get; }
        public string ExperimentSetup_ExperimentNameLabel { get; }
        public string ExperimentSetup_ExperimentStartedByLabel { get; }
        public string ExperimentSetup_ExperimentNotesLabel { get; }
        public string ExperimentSetup_InstrumentLabel { get; }

        public ObservableCollection<InstrumentViewModel> Instruments
        {
            get => _instrumentVMs;

            private set
            {
                _instrumentVMs = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// The backing field is set first, then the instrument's details are copied into the shared
        /// setup data. Assigning null clears the field but leaves the IP, instrument info and core
        /// serial stored by an earlier selection.
        /// </summary>
        public InstrumentViewModel SelectedInstrument
        {
            get => _selectedInstrument;
            set
            {
                _selectedInstrument = value;

                SetSelectedInstrument(value);

                OnPropertyChanged(nameof(SelectedInstrument));
            }
        }

        public string ExperimentName
        {
            get => SystemData.SetupExperimentData.ExperimentName;
            set
            {
                SystemData.SetupExperimentData.ExperimentName = value;
                OnPropertyChanged(nameof(ExperimentName));
            }
        }

        /// <summary>
        /// Does nothing for null. CoreSN becomes null when any link in the configuration chain is
        /// missing.
        /// </summary>
        public void SetSelectedInstrument(InstrumentViewModel insVM)
        {
            if (insVM != null)
            {
                SelectedInstrumentIP = insVM.IPAddress;
                SystemData.SetupExperimentData.InstrumentInfo = insVM.InstrumentData.InstrumentProductInfo;
                SystemData.SetupExperimentData.CoreSN = insVM.InstrumentData.InstrumentConfiguration?.MgCore?.InstalledSerialNumber;
                CentralControl.UpdateActiveInstrument(insVM.InstrumentData.InstrumentID);
            }
        }

        public string SelectedInstrumentIP
        {
            get => SystemData.SetupExperimentData.InstrumentIPAddress;
            set
            {
                SystemData.SetupExperimentData.InstrumentIPAddress = value;
                OnPropertyChanged(nameof(SelectedInstrumentIP));
            }
        }

        public string ExperimentNameError
        {
            get => _experimentNameError;
            set
            {
                _experimentNameError = value;
                OnPropertyChanged(nameof(ExperimentNameError));
            }
        }

        public string StartedBy
        {
            get => SystemData.SetupExperimentData.User;
            set
            {
                SystemData.SetupExperimentData.User = value;
                OnPropertyChanged(nameof(StartedBy));
            }
        }

        public string ExperimentNotes
        {
            get => SystemData.SetupExperimentData.Notes;
            set
            {
                SystemData.SetupExperimentData.Notes = value;
                OnPropertyChanged(nameof(ExperimentNotes));
            }
        }

        private void SetupExperimentData_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_updateCartridgeDefinition) // new step
            {
                return;
            }

            // Completion needs a non-null IP, a non-empty name and user, and a cartridge
            // definition; notes are optional. The IP is only null-checked, so an empty string
            // still counts.
            State = (SystemData.SetupExperimentData.InstrumentIPAddress != null &&
                !string.IsNullOrEmpty(SystemData.SetupExperimentData.ExperimentName) &&
                    !string.IsNullOrEmpty(SystemData.SetupExperimentData.User) &&
                        SystemData.SetupExperimentData.CartridgeDefinition != null) ?
                ViewStepStates.Complete : ViewStepStates.Incomplete;

            // The name is upper-cased before the lookup, so "run1" clashes with a running "RUN1"
            // only if the running names are stored upper-case. A whitespace-only name never raises
            // the error.
            if (!string.IsNullOrWhiteSpace(SystemData.SetupExperimentData.ExperimentName) &&
                                SystemData.GetRunningExperimentNames().Contains(SystemData.SetupExperimentData.ExperimentName.ToUpper()))
            {
                ExperimentNameError = BranoTroStrings.ERROR_ExperimentNameInUse;
            }
            else
            {
                ExperimentNameError = String.Empty;
            }


            // Rebuilt only for cartridge-change events, including the synthetic one sent by
            // UpdateCartridgeDefinition.
            if (e.PropertyName == nameof(SystemData.SetupExperimentData.CartridgeDefinition))
            {
                // Taken before the clear, which may reset the bound selection.
                InstrumentViewModel previousInstrument = SelectedInstrument;
                Instruments.Clear();


                // Only connected instruments are listed. An instrument is prohibited when a
                // cartridge is defined and its compatible-cartridge list is missing at any level
                // or lacks the cartridge type. With no cartridge defined, nothing is prohibited.
                foreach (SessionInsData instrument in SystemData.ConnectedInstrumentList.Where(x => x.InstrumentConnectionState == BrineTo.DataModel.ConnectionState.Connected))
                {
                    InstrumentViewModel insVM = new InstrumentViewModel(RegionManager, DialogService, instrument);

                    // check if cartridge is compatible with this instrument
                    if (SystemData.SetupExperimentData.CartridgeDefinition != null &&
                        !(instrument.InstrumentConfiguration?.MgCore?.InstalledCoreConfig?.CompatibleCartridges?.
                            Contains(SystemData.SetupExperimentData.CartridgeDefinition.CartridgeType) == true))
                    {
                        insVM.SelectionProhibited = true;
                        insVM.ReasonNoSelect = BranoTroStrings.IncompatibleCartridgeSelection;
                    }
                    // Adds through the field, which is the same collection exposed as Instruments,
                    // so bound views see each addition.
                    _instrumentVMs.Add(insVM);
                }
                // select pre-existing instrument
                bool instrumentStillInList = false;
                // The list was just rebuilt with new view models, so the previous selection is
                // matched by instrument ID and replaced by its new view model.
                foreach (InstrumentViewModel ivm in _instrumentVMs)
                {
                    // A previous selection is restored only if its new view model is idle or
                    // post-run heating and not prohibited.
                    if (ivm.IsIdle || ivm.IsPostRunHeating)
                    {
                        if (!ivm.SelectionProhibited && previousInstrument != null &&
                            Equals(ivm.InstrumentData.InstrumentID, previousInstrument.InstrumentData.InstrumentID))
                        {
                            instrumentStillInList = true;
                            SelectedInstrument = ivm;
                        }
                    }
                }


                if (!instrumentStillInList)
                {
                    int countInstrumentsWithTM = _instrumentVMs.Where(x => x.HasTemperatureControl).ToList().Count;
                    // Auto-selection runs only when all listed instruments have temperature
                    // control or none do. For example, with 3 instruments of which 1 has it, the
                    // count is 1, which is neither 0 nor 3, so nothing is picked. An empty list
                    // gives 0, and the selection becomes null.
                    if (countInstrumentsWithTM == 0 || _instrumentVMs.Count == countInstrumentsWithTM)
                    {
                        // get idle instrument
                        SelectedInstrument = _instrumentVMs.FirstOrDefault(x => x.IsIdle && !x.SelectionProhibited);

                        // An idle instrument is preferred; one in post-run heating is the
                        // fallback.
                        if (SelectedInstrument == null)
                        {
                            SelectedInstrument = _instrumentVMs.FirstOrDefault<InstrumentViewModel>(x => x.IsPostRunHeating && !x.SelectionProhibited);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// The flag is cleared first so that the replayed event below, and any change events raised
        /// by clearing the fields, are not discarded by the handler's early return.
        /// </summary>
        private void UpdateCartridgeDefinition()
        {
            _updateCartridgeDefinition = false;
            ExperimentName = "";
            StartedBy = "";
            ExperimentNotes = "";
            // The sender is passed as null; the handler does not read it.
            SetupExperimentData_PropertyChanged(null, new System.ComponentModel.PropertyChangedEventArgs(nameof(SystemData.SetupExperimentData.CartridgeDefinition)));
        }

    }
}
