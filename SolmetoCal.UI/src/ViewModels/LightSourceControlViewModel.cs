/*
 * Drives a light-source panel for the active instrument. It resolves the central controller and
 * shared system data from the application container, finds the session for the active instrument,
 * and sends open, turn-on and turn-off command messages to that session's IP address. Opening is a
 * two-step exchange: the open command only sends a request, and the later
 * LightsourceInitReturnEvent reply sets IsOpenOK. That flag disables the open button and enables
 * the light commands through ObservesCanExecute. Each action also appends a line to the session's
 * LightSourceStatusText.
 */
using Unity;
using Prism.Commands;
using log4net;
using Prism.Regions;
using System;
using System.Linq;
using System.Collections.ObjectModel;
using Misc = BranoTro.Common;
using BranoTro.DataModel;
using BranoTro.DataModel.Event;
using BranoTro.CntControl;
using SolmetoCal.DataModel;
using BranoTro.MessagingInterfaces;
using BrineTo.DataModel;

namespace SolmetoCal.UI.ViewModels
{
    // Declared inside the namespace so that UI means BranoTro.Common.UI, not SolmetoCal.UI.
    using UI = BranoTro.Common.UI;
    public class LightSourceControlViewModel : BaseViewModel
    {
        private readonly ILog LCLog = LogManager.GetLogger("UI");
        private readonly IRegionManager _regionManager;
        private CentralControl _centralController;
        private bool _isOpenOK;
        private bool _enableOpen;
        private string _openCloseButtonLabel = "Open";
        private SessionInsData _sessionInsData;
        private ObservableCollection<Light> _lightTypes = new ObservableCollection<Light>();
        private Light _mySelectedItem;
        public bool IsOpenOK
        {
            get
            {
                return _isOpenOK;
            }
            set
            {
                SetProperty(ref _isOpenOK, value);
                // EnableOpen is kept as the inverse of IsOpenOK, so a successful open disables the
                // open button. This line runs even when SetProperty finds the value unchanged.
                EnableOpen = !_isOpenOK;
            }
        }

        public bool EnableOpen
        {
            get
            {
                return _enableOpen;
            }
            set
            {
                SetProperty(ref _enableOpen, value);
            }
        }

        public DelegateCommand OpenCloseButtonCommand { get; set; }
        public DelegateCommand ExecTurnOnCommand { get; set; }
        public DelegateCommand ExecTurnOffCommand { get; set; }

        public string OpenCloseButtonLabel
        {
            get
            {
                return _openCloseButtonLabel;
            }
            set
            {
                SetProperty(ref _openCloseButtonLabel, value);
            }
        }

        public CentralSystemData SystemData
        {
            // Resolved from the container on every read rather than cached.
            get { return Misc.UnityIoC.AppContainer.Resolve<CentralSystemData>(); }
        }

       
        public SessionInsData SessionInsData
        {
            get { return _sessionInsData; }
            set
            {
                SetProperty(ref _sessionInsData, value);
            }
        }

        public ObservableCollection<Light> LightTypeList
        {
            get { return _lightTypes; }
        }

        public Light MySelectedLight
        {
            get { return _mySelectedItem; }

            set
            {
                _mySelectedItem = value;
                SetProperty(ref _mySelectedItem, value);
            }
        }

        public LightSourceControlViewModel(IRegionManager regionManager) : base(regionManager)
        {
            Title = "Light Source";
            this._regionManager = regionManager;
            _centralController = Misc.UnityIoC.AppContainer.Resolve<CentralControl>();
            // ObservesCanExecute re-queries CanExecute whenever EnableOpen raises PropertyChanged,
            // so the button state follows the flag without manual RaiseCanExecuteChanged calls.
            OpenCloseButtonCommand = new DelegateCommand(OnOpenCloseCommand).ObservesCanExecute(() => EnableOpen);
            // The turn-on and turn-off commands both depend only on IsOpenOK, so they stay
            // disabled until the instrument reports the light source as open.
            ExecTurnOnCommand = new DelegateCommand(OnTurnOnLight, CanTurnOnLight).ObservesCanExecute(() => IsOpenOK);
            ExecTurnOffCommand = new DelegateCommand(OnTurnOffLight, CanTurnOffLight).ObservesCanExecute(() => IsOpenOK);
            // Handles the instrument's asynchronous reply to OpenLightSource; Destroy removes this
            // subscription.
            EventAggregator.GetEvent<LightsourceInitReturnEvent>().Subscribe(OnOpenLightSourceDeviceReturn);

            // Setting false runs the IsOpenOK setter, which sets EnableOpen to true, so the open
            // button starts enabled.
            IsOpenOK = false;
            // May be null when no session matches the active instrument ID; OnOpenCloseCommand
            // repeats the lookup before using it.
            SessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID == _centralController.ActiveInstrumentID);

            InitCommands();
            LCLog.Debug("LightSourceControlViewModel created");
        }

        public override void Destroy()
        {
            base.Destroy();

            EventAggregator.GetEvent<LightsourceInitReturnEvent>().Unsubscribe(OnOpenLightSourceDeviceReturn);

        }

        private void InitCommands()
        {
            _lightTypes.Add(new Light() { Name = "Green", Index = 0, Wavelength = 524 });
            _lightTypes.Add(new Light() { Name = "Blue", Index = 1, Wavelength = 479 });
            _lightTypes.Add(new Light() { Name = "Yellow", Index = 2, Wavelength = 565 });
            // Selecting Green by default keeps MySelectedLight non-null before any turn-on command
            // serializes it.
            MySelectedLight = _lightTypes[0];
        }

        private bool CanInitDIO()
        {
            return true;
        }

        private void OnOpenCloseCommand()
        {
            try
            {
                // Looked up again on each press so the request targets whichever instrument is
                // active at that moment.
                SessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID == _centralController.ActiveInstrumentID);
                if (SessionInsData == null || !SessionInsData.IsConnected)
                {
                    UI.ToastNotifications.ShowWarningToast(@"Please connect instrument first.", true);
                    return;
                }

                LCLog.Debug("OnOpenCloseCommand");
                // With the default label this appends "Open Device" plus a newline to the
                // session's status log.
                SessionInsData.LightSourceStatusText += _openCloseButtonLabel + " Device\n";

                CommandMessage command = new CommandMessage(CommandType.OpenLightSource);
                command.TargetIPAddress = SessionInsData.IPAddress;

                // Only sends the request; whether the device opened is learned later in
                // OnOpenLightSourceDeviceReturn.
                _centralController.SendToInstrument(command);

            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so a failed send leaves the view model
                // in its current state.
                LCLog.Error("OnOpenCloseCommand error: " + ex.Message, ex);
            }
        }

        private bool CanTurnOnLight()
        {
            return IsOpenOK;
        }

        private void OnTurnOnLight()
        {
            try
            {
                LCLog.Debug("OnTurnOnLight");

                // Reachable only while IsOpenOK is true, which follows an open request that found
                // a connected session.
                SessionInsData.LightSourceStatusText += "Turn on light " + MySelectedLight.Name + "\n";
                CommandMessage command = new CommandMessage(CommandType.TurnOnLight);

                // The selected light is sent as JSON under the parameter key mapped from
                // ParamsId.LIGHT.
                command.CommandParams.Add(BranoTro.MessagingInterfaces.ApiConstants.apiKeys[ParamsId.LIGHT], Misc.Serialization.ToJson(MySelectedLight));
                command.TargetIPAddress = SessionInsData.IPAddress;

                _centralController.SendToInstrument(command);

            }
            catch (Exception ex)
            {
                LCLog.Error("OnTurnOnLight error: " + ex.Message, ex);
            }
        }

        private bool CanTurnOffLight()
        {
            return IsOpenOK;
        }

        private void OnTurnOffLight()
        {
            try
            {
                LCLog.Debug("OnTurnOffLight");

                SessionInsData.LightSourceStatusText += "Turn off all light.\n";

                // Unlike turn-on, this carries no light parameter and switches off every light.
                CommandMessage command = new CommandMessage(CommandType.TurnOffAllLight);
                command.TargetIPAddress = SessionInsData.IPAddress;

                _centralController.SendToInstrument(command);

            }
            catch (Exception ex)
            {
                LCLog.Error("OnTurnOffLight error: " + ex.Message, ex);
            }
        }


  
        protected void OnOpenLightSourceDeviceReturn(object value)
        {
            // The event payload must be a boxed bool; any other type throws InvalidCastException
            // here.
            bool open = (bool)value;
            // True disables the open button and enables the light commands; false does the
            // reverse.
            IsOpenOK = open;
           
        }
    }
}
