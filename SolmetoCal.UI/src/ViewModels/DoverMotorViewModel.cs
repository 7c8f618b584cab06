/*
 * Backs the focus motor panel. Each command appends a line to the session's FocusMotorText and
 * sends a CommandMessage to the active instrument's IP address through CentralControl. Replies
 * come back as event-aggregator events. A FocusOpenDeviceReturnEvent sets IsOpenOK, which enables
 * the home, enable, disable and move commands and turns off the open button. Other failed replies
 * are shown as toasts. A change of selected instrument resets IsOpenOK and reloads the session.
 * Destroy must unsubscribe the same four handlers that the constructor subscribes.
 */
using BranoTro.CntControl;
using BranoTro.DataModel;
using BranoTro.DataModel.Event;
using BranoTro.Common.UI;
using BranoTro.MessagingInterfaces;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Unity;
using System.Linq.Expressions;
using BranoTro.Common;
using log4net;

namespace SolmetoCal.UI.ViewModels
{
    public class DoverMotorViewModel : BaseViewModel
    {
        readonly ILog LCLog = LogManager.GetLogger("UI");

        private readonly IRegionManager _regionManager;
        private readonly IDialogService _dialogService;
        private CentralControl _centralController;
        /// <summary>
        /// This text is put at the start of the "Device" line that OnOpenCloseCommand appends to
        /// FocusMotorText.
        /// </summary>
        private string _openCloseButtonLabel = "Open";
        private bool _isOpenOK;
        private bool _enableOpen;

        public bool IsOpenOK
        {
            get { return _isOpenOK; }
            // EnableOpen is kept as the inverse, so a successful open disables the open button and
            // enables the motor commands. It is set after SetProperty, so IsOpenOK's change
            // notification fires first.
            set
            {
                SetProperty(ref _isOpenOK, value);
                EnableOpen = !IsOpenOK;
            }
        }

        public bool EnableOpen
        {
            get { return _enableOpen; }
            set
            {
                SetProperty(ref _enableOpen, value);
            }
        }

        public DelegateCommand OpenCloseButtonCommand { get; set; }
        public DelegateCommand HomeAxisCommand { get; set; }
        public DelegateCommand EnableMotorCommand { get; set; }
        public DelegateCommand DisableMotorCommand { get; set; }
        public DelegateCommand MoveMotorCommand { get; set; }

        /// <summary>
        /// Picks the movement mode in OnMoveMotor: true sends Absolute, false sends Relative.
        /// </summary>
        public bool BooleanProperty { get; set; } = true;

        public string OpenCloseButtonLabel
        {
            get { return _openCloseButtonLabel; }
            set
            {
                SetProperty(ref _openCloseButtonLabel, value);
            }
        }

        /// <summary>
        /// Resolved from the container on every access and not cached.
        /// </summary>
        public CentralSystemData SystemData
        {
            get
            {
                return UnityIoC.AppContainer.Resolve<CentralSystemData>();
            }
        }

        private SessionInsData _sessionInsData;
        public SessionInsData SessionInsData
        {
            get { return _sessionInsData; }
            set
            {
                SetProperty(ref _sessionInsData, value);
            }
        }

        /// <summary>
        /// The defaults are sent as text. OnMoveMotor trims them before adding them to the command.
        /// </summary>
        private string _velocityParameter = "5";
        private string _distanceParameter = "1.0";
        public string VelocityParameter
        {
            get { return _velocityParameter; }
            set
            {
                SetProperty(ref _velocityParameter, value);
            }
        }

        public string DistanceParameter
        {
            get { return _distanceParameter; }
            set
            {
                SetProperty(ref _distanceParameter, value);
            }
        }

        public DoverMotorViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager)
        {
            Title = "Focus-Dover";
            _regionManager = regionManager;
            _dialogService = dialogService;
            _centralController = UnityIoC.AppContainer.Resolve<CentralControl>();

            // ObservesCanExecute ties each command's availability to the observed property and
            // re-queries it whenever that property changes.
            OpenCloseButtonCommand = (new DelegateCommand(OnOpenCloseCommand)).ObservesCanExecute(() => EnableOpen);
            HomeAxisCommand = (new DelegateCommand(OnHomeAxis, CanHomeAxis)).ObservesCanExecute(() => IsOpenOK);
            EnableMotorCommand = (new DelegateCommand(OnEnableMotor, CanEnableMotor)).ObservesCanExecute(() => IsOpenOK);
            DisableMotorCommand = (new DelegateCommand(OnDisableMotor, CanDisableMotor)).ObservesCanExecute(() => IsOpenOK);
            MoveMotorCommand = (new DelegateCommand(OnMoveMotor, CanMoveMotor)).ObservesCanExecute(() => IsOpenOK);

            EventAggregator.GetEvent<FocusOpenDeviceReturnEvent>().Subscribe(OnOpenDeviceReturn);
            EventAggregator.GetEvent<FocusMoveDeviceReturnEvent>().Subscribe(OnMoveDeviceReturn);
            EventAggregator.GetEvent<FocusCommandReturnEvent>().Subscribe(OnCommandReturn);
            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Subscribe(OnSelectedInstrumentChanged);

            // _isOpenOK is already false, so SetProperty raises nothing, but the setter still sets
            // EnableOpen to true, which enables the open button.
            IsOpenOK = false;

            // Null when no session matches the active instrument. OnOpenCloseCommand checks for
            // this before sending.
            SessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID == _centralController.ActiveInstrumentID);

            LCLog.Debug("DoverMotorViewModel created");
        }

        public override void Destroy()
        {
            base.Destroy();

            EventAggregator.GetEvent<FocusOpenDeviceReturnEvent>().Unsubscribe(OnOpenDeviceReturn);
            EventAggregator.GetEvent<FocusMoveDeviceReturnEvent>().Unsubscribe(OnMoveDeviceReturn);
            EventAggregator.GetEvent<FocusCommandReturnEvent>().Unsubscribe(OnCommandReturn);
            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Unsubscribe(OnSelectedInstrumentChanged);
        }

        private bool CanInitDIO()
        {
            return true;
        }

        /// <summary>
        /// The open request carries no parameters, only the target IP. The reply arrives later
        /// through OnOpenDeviceReturn.
        /// </summary>
        private void OnOpenCloseCommand()
        {
            try
            {
                if (SessionInsData == null || !SessionInsData.IsConnected)
                {
                    ToastNotifications.ShowWarningToast("Please connect instrument first.", true);
                    return;
                }
                LCLog.Debug("OnOpenCloseCommand");
                SessionInsData.FocusMotorText += OpenCloseButtonLabel + " Device\n";
                CommandMessage cm = new CommandMessage(CommandType.FocusOpenDevice);
                cm.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(cm);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnOpenCloseCommand error: " + ex.Message, ex);
            }
        }

        private bool CanHomeAxis() { return IsOpenOK; }
        /// <summary>
        /// Unlike the open command, there is no null or connection check here. The command is
        /// reachable only while IsOpenOK is true, and any exception is caught and logged.
        /// </summary>
        private void OnHomeAxis()
        {
            try
            {
                LCLog.Debug("OnHomeAxis");
                SessionInsData.FocusMotorText += "Home Axis:\n";
                CommandMessage cm = new CommandMessage(CommandType.FocusTriggerOperation);
                cm.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(cm);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnHomeAxis error: " + ex.Message, ex);
            }
        }

        private bool CanEnableMotor() { return IsOpenOK; }
        private void OnEnableMotor()
        {
            try
            {
                LCLog.Debug("OnEnableMotor");
                SessionInsData.FocusMotorText += "Enable motor\n";
                CommandMessage cm = new CommandMessage(CommandType.FocusEnableMotor);
                cm.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(cm);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnCloseClamp error: " + ex.Message, ex);
            }
        }

        private bool CanDisableMotor() { return IsOpenOK; }
        private void OnDisableMotor()
        {
            try
            {
                LCLog.Debug("OnDisableMotor");
                SessionInsData.FocusMotorText += "Disable motor\n";
                CommandMessage cm = new CommandMessage(CommandType.FocusDisableMotor);
                cm.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(cm);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnDisableMotor error: " + ex.Message, ex);
            }
        }

        private bool CanMoveMotor() { return IsOpenOK; }
        /// <summary>
        /// Example: with the defaults and BooleanProperty true, the log line reads "Move the motor
        /// vel=5, Absolute pos=1.0".
        /// </summary>
        private void OnMoveMotor()
        {
            try
            {
                LCLog.Debug("OnMoveMotor");
                MovementType mType = BooleanProperty ? MovementType.Absolute : MovementType.Relative;
                SessionInsData.FocusMotorText += String.Format("Move the motor vel={0}, {1} pos={2}\n",
                    VelocityParameter, mType, DistanceParameter);
                CommandMessage cm = new CommandMessage(CommandType.FocusMovement);
                // The logged text uses the untrimmed values, but the values sent are trimmed, so "
                // 5 " goes out as "5".
                cm.CommandParams.Add(ApiConstants.apiKeys[ParamsId.Velocity], VelocityParameter.Trim());
                cm.CommandParams.Add(ApiConstants.apiKeys[ParamsId.DestinationDistance], DistanceParameter.Trim());
                cm.CommandParams.Add(ApiConstants.apiKeys[ParamsId.MovementType], mType.ToString());

                cm.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(cm);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnMoveMotor error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Any open device belonged to the previous instrument, so IsOpenOK is cleared to disable
        /// the motor commands until a new open succeeds. The session is looked up by the
        /// controller's ActiveInstrumentID.
        /// </summary>
        protected void OnSelectedInstrumentChanged(Guid instrumentID)
        {
            IsOpenOK = false;
            SessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID == _centralController.ActiveInstrumentID);
        }

        /// <summary>
        /// A false reply leaves the motor commands disabled and the open button enabled.
        /// </summary>
        protected void OnOpenDeviceReturn(bool bOK)
        {
            IsOpenOK = bOK;
        }

        private void OnMoveDeviceReturn(bool bOK)
        {
            // The toast is shown through the application dispatcher at Render priority. A
            // successful reply shows nothing.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, new System.Action(() =>
            {
                if (!bOK)
                {
                    ToastNotifications.ShowErrorToast("Focus Stage movement failed!", false);
                }
                return;
            }));
        }

        private void OnCommandReturn(bool bOK)
        {
            // Same as the movement reply: only a failure produces a toast, posted through the
            // dispatcher.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, new System.Action(() =>
            {
                if (!bOK)
                {
                    ToastNotifications.ShowErrorToast("Focus Command execution failed!", false);
                }
                return;
            }));
        }
    }
}
