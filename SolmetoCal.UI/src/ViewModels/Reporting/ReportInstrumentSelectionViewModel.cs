/*
 * Drives a dialog that lists instruments for the user to tick and returns the chosen ones. On
 * open, the list is refilled from the results service and sorted by display name. OK collects the
 * ticked entries and closes with an OK result carrying them under "SelectedInstruments", while
 * Cancel closes with no parameters. Pressing OK with nothing ticked shows a message box and keeps
 * the dialog open.
 */
using SolmetoCal.DataModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using SolmetoCal.DataModel.Results;
using BranoTro.Common;
using log4net;
using Prism.Regions;
using Unity;
using Prism.Commands;
using Prism.Common;
using Prism.Services.Dialogs;

namespace SolmetoCal.UI.ViewModels.Reporting
{
    public class ReportInstrumentSelectionViewModel : BaseViewModel, IDialogAware
    {
        private readonly ILog LCLog = LogManager.GetLogger("UI");

        private readonly ISolmetoCalResults _solmetoCalResults;

        /// <summary>
        /// The dialog service listens to this event to close the dialog; with no handler attached,
        /// invoking it does nothing.
        /// </summary>
        public event Action<IDialogResult> RequestClose;

        public DelegateCommand OkCommand { get; private set; }
        public DelegateCommand CancelCommand { get; private set; }
        private ObservableCollection<InstrumentForDisplay> _instruments = new ObservableCollection<InstrumentForDisplay>();
        /// <summary>
        /// Apart from the dialog parameters, the chosen instruments stay readable here after OK;
        /// Cancel empties the list.
        /// </summary>
        public List<InstrumentDto> SelectedInstruments { get; set; } = new List<InstrumentDto>();

        public ObservableCollection<InstrumentForDisplay> Instruments
        {
            get => _instruments;
            set
            {
                _instruments = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Instruments"));
            }
        }


        public ReportInstrumentSelectionViewModel(IRegionManager regionManager)
            : base(regionManager)
        {           
            _solmetoCalResults = UnityIoC.AppContainer.Resolve<ISolmetoCalResults>();
           
                        
            OkCommand = new DelegateCommand(OnOkCommand);
            CancelCommand = new DelegateCommand(OnCancelCommand);
         
            LCLog.Debug("ReportInstrumentSelectionViewModel created");
        }

        private async Task InitData()
        {
            // Cleared first so that reopening the dialog does not duplicate entries from an
            // earlier load.
            Instruments.Clear();
            var results = await _solmetoCalResults.GetInstruments();
            // Ordered by DisplayName, so "B2" and "A1" are listed as "A1", "B2".
            foreach (InstrumentDto d in results.OrderBy(i => i.DisplayName))
            {               
                Instruments.Add(new InstrumentForDisplay(d));
            }
        }

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        /// <summary>
        /// The dialog is already showing when the load starts; rows appear once GetInstruments
        /// completes.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            await InitData();
        }

        private void OnCancelCommand()
        {
            SelectedInstruments.Clear();
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }
        private void OnOkCommand()
        {
            // Clear acts on the old list, which the next line replaces with a new one holding the
            // ticked rows in display order.
            SelectedInstruments.Clear();
            SelectedInstruments = Instruments.Where(i => i.IsSelected).Select(i => i.InstrumentDto).ToList();
            // With nothing ticked, the method returns without raising RequestClose, so the dialog
            // stays open for another try.
            if (SelectedInstruments == null || SelectedInstruments?.Count == 0)
            {
                System.Windows.MessageBox.Show("Please select instrument(s).", "Select Instrument");
                return;
            }
            // The key must match the one ReportListViewModel reads back with GetValue.
            var parameters = new DialogParameters
            {
                { "SelectedInstruments", SelectedInstruments}

            };
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
        }
    }
}
