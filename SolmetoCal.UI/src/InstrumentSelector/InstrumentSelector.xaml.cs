/*
 * User control that lists instruments with the serial number as key and "Name - Serial" as display
 * text, and exposes the chosen serial through the SerialNumber dependency property. The
 * constructor resolves its services from the Unity container and subscribes to the
 * instrument-connected and settings-updated events. It then starts a background load that fills
 * the list from the results service and adds every instrument the central controller reports as
 * connected. Each event and each connected instrument passes through AddUpdateInstrument, which
 * changes the list on the control's dispatcher, replacing an entry with the same serial or
 * appending a new one. Destroy is the only place the event subscriptions are dropped.
 */
using BranoTro.CntControl;
using BranoTro.DataModel.Event;
using Prism.Events;
using Prism.Navigation;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BranoTro.Common;
using SolmetoCal.DataModel.Results;
using Unity;

namespace SolmetoCal.UI.InstrumentSelector
{
    /// <summary>
    /// Interaction logic for InstrumentSelector.xaml
    /// </summary>
    public partial class InstrumentSelector : UserControl, INotifyPropertyChanged, IDestructible
    {

        /// <summary>
        /// Registered with no metadata or default value; holds the serial number key of the
        /// selected instrument.
        /// </summary>
        public static readonly DependencyProperty SerialNumberProperty =
          DependencyProperty.Register("SerialNumber", typeof(string), typeof(InstrumentSelector));

        public string SerialNumber
        {
            get => (string)GetValue(SerialNumberProperty);
            set => SetValue(SerialNumberProperty, value);
        }

        public ObservableCollection<KeyValuePair<string, string>> Instruments
        {
            get => _instruments;
            set => SetField(ref _instruments, value);
        }
        private ObservableCollection<KeyValuePair<string, string>> _instruments = new ObservableCollection<KeyValuePair<string, string>>();

        private readonly CentralControl _centralController;
        private readonly ISolmetoCalResults _solmetoCalResultsService;
        private readonly IEventAggregator _eventAggregator;
        private readonly Dispatcher _dispatcher;

        public InstrumentSelector()
        {
            _centralController = UnityIoC.AppContainer.Resolve<CentralControl>();
            _solmetoCalResultsService = UnityIoC.AppContainer.Resolve<ISolmetoCalResults>();
            // Captures the dispatcher of the thread that constructs the control;
            // AddUpdateInstrument uses it to apply list changes coming from event and background
            // threads.
            _dispatcher = Dispatcher.CurrentDispatcher;
            _eventAggregator = UnityIoC.AppContainer.Resolve<IEventAggregator>();
            _eventAggregator.GetEvent<ConnectInstrumentEvent>().Subscribe(OnConnectedInstrument);
            _eventAggregator.GetEvent<BranoTro.DataModel.Event.InstrumentUserSettingsUpdatedEvent>().Subscribe(OnInstrumentUserSettingsUpdated);

            // The load runs on the thread pool, so construction does not wait for it; any failure,
            // including the service call, is logged and shown as an error toast instead of being
            // thrown.
            Task.Run(
              async () =>
              {
                  try
                  {
                      await LoadDataAsync();
                  }
                  catch (Exception ex)
                  {
                      log4net.LogManager.GetLogger("UI").Error("InstrumentSelector: loading instruments failed", ex);
                      BranoTro.Common.UI.ToastNotifications.ShowErrorToast("Instrument list could not be loaded: " + ex.Message);
                  }
              });

            InitializeComponent();
        }

        private async Task LoadDataAsync()
        {
            var instruments = await _solmetoCalResultsService.GetInstruments();
            // ToDictionary throws if two instruments share a serial number, which ends the load in
            // the constructor's catch before the connected instruments are merged.
            Instruments = new ObservableCollection<KeyValuePair<string, string>>(instruments.ToDictionary(i => i.SerialNumber, i => $"{i.Name} - { i.SerialNumber}"));

            // Connected instruments are merged after the list is replaced, so an instrument
            // already in the list gets its display text refreshed instead of being added twice.
            foreach (var instrumentId in _centralController.SystemData.KnownInstrumentList.Where(x => x.IsConnected).Select(x => x.InstrumentID))
            {
                AddUpdateInstrument(instrumentId);
            }
        }

        #region Events
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        private void OnConnectedInstrument(Guid instrumentId)
        {
            AddUpdateInstrument(instrumentId);
        }

        private void OnInstrumentUserSettingsUpdated(Guid instrumentId)
        {
            AddUpdateInstrument(instrumentId);
        }

        private void AddUpdateInstrument(Guid instrumentId)
        {
            // Empty ids are ignored, as are sessions with no session data or no serial number.
            if (instrumentId == Guid.Empty) return;

            var sessionData = _centralController.GetInstrumentSessionData(instrumentId);
            var serialNumber = sessionData?.InstrumentProductInfo.InstrumentSN;

            if (string.IsNullOrEmpty(serialNumber))
            {
                return;
            }

            // Invoke is synchronous, so the calling thread waits until the UI thread has applied
            // the change.
            _dispatcher.Invoke(
                new Action(() =>
                {
                    var newInstrument = new KeyValuePair<string, string>(serialNumber, $"{sessionData.InstrumentProductInfo.InstrumentName} - { serialNumber}");
                    // When no entry matches, the result is the default pair with a null Key, which
                    // is what the check below tests.
                    var instrument = Instruments.FirstOrDefault(x => x.Key.Equals(serialNumber));

                    if (instrument.Key != null)
                    {
                        var serialNumberValue = SerialNumber; // Save the selected instrument value
                        Instruments[Instruments.IndexOf(instrument)] = newInstrument;
                        SetValue(SerialNumberProperty, serialNumberValue); // Force the new default value to the saved value
                    }
                    else 
                    {
                        // A new serial number is appended at the end of the list.
                        Instruments.Add(newInstrument);
                    }
                }));
        }
        #endregion
        #region INotifyPropertyChanged implementation
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Equal values raise no PropertyChanged; for the collection this is reference
            // equality, so assigning a new collection always notifies.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
        #endregion
        public void Destroy()
        {
            _eventAggregator.GetEvent<ConnectInstrumentEvent>().Unsubscribe(OnConnectedInstrument);
            _eventAggregator.GetEvent<BranoTro.DataModel.Event.InstrumentUserSettingsUpdatedEvent>().Unsubscribe(OnInstrumentUserSettingsUpdated);
        }
    }
}
