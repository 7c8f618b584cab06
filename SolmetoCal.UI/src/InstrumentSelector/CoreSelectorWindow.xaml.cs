/*
 * Provides a WPF user control that holds a bindable SerialNumber dependency property and a Cores
 * list of serial-number pairs. The constructor resolves its services from the application Unity
 * container. It records the dispatcher of the constructing thread, then starts a background load
 * before building the XAML content. That load asks the results service for cores and replaces the
 * whole Cores collection. The replacement goes through SetField, which raises PropertyChanged so
 * bindings on Cores pick up the new list.
 */
using BranoTro.CntControl;
using BranoTro.Common;
using BranoTro.Common.UI;
using SolmetoCal.DataModel;
using SolmetoCal.DataModel.Results;
using Prism.Events;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Unity;

namespace SolmetoCal.UI.InstrumentSelector
{
    public partial class CoreSelector : UserControl, INotifyPropertyChanged, Prism.Navigation.IDestructible
    {
        /// <summary>
        /// Registered with no metadata, so the default value is null until a binding or caller sets
        /// it.
        /// </summary>
        public static readonly DependencyProperty SerialNumberProperty = DependencyProperty.Register(
            "SerialNumber", typeof(string), typeof(CoreSelector));

        public string SerialNumber
        {
            get => (string)GetValue(SerialNumberProperty);
            set => SetValue(SerialNumberProperty, value);
        }

        public ObservableCollection<KeyValuePair<string, string>> Cores
        {
            get => _cores;
            set => SetField(ref _cores, value);
        }

        private ObservableCollection<KeyValuePair<string, string>> _cores = new ObservableCollection<KeyValuePair<string, string>>();

        private readonly CentralControl _centralController;
        private readonly ISolmetoCalResults _solmetoCalResultsService;
        private readonly IEventAggregator _eventAggregator;
        private readonly Dispatcher _dispatcher;

        /// <summary>
        /// The load is started before InitializeComponent, so Cores may be replaced before or after
        /// the visual tree exists. Either way the PropertyChanged raised by the setter refreshes
        /// the binding.
        /// </summary>
        public CoreSelector()
        {
            _centralController = UnityIoC.AppContainer.Resolve<CentralControl>();
            _solmetoCalResultsService = UnityIoC.AppContainer.Resolve<ISolmetoCalResults>();
            _dispatcher = Dispatcher.CurrentDispatcher;
            _eventAggregator = UnityIoC.AppContainer.Resolve<IEventAggregator>();
            // Task.Run moves LoadDataAsync to a thread-pool thread, and the constructor does not
            // wait for it to finish.
            Task.Run(async () => await LoadDataAsync());
            InitializeComponent();
        }
        private async Task LoadDataAsync()
        {
            // The Cores setter below is reached on that thread-pool thread.
            var cores = await _solmetoCalResultsService.GetCores();
            
            // Each core becomes a pair whose key and value are both its serial number.
            // ToDictionary throws if two cores share a serial number or one has a null key.
            Cores = new ObservableCollection<KeyValuePair<string, string>>(cores.ToDictionary(i => i.SerialNumber, i => i.SerialNumber ?? ""));
        }


        public void Destroy()
        {

        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public event PropertyChangedEventHandler PropertyChanged;
  

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Writes the field and raises PropertyChanged only on a real change. Assigning the same
        /// collection instance returns false and notifies nobody.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
