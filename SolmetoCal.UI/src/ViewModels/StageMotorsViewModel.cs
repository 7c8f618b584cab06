/*
 * Drives a motor-stage control panel: each button builds one CommandMessage addressed to the
 * active instrument's IP address, sends it through the shared CentralControl, and appends a line
 * describing the action to SessionInsData.MimeliaMotorText. The open/close command must run first,
 * because it looks up the active instrument's session data that the other handlers read, and those
 * handlers are enabled only after an open reply. Replies arrive as event-aggregator events. The
 * open reply sets IsOpenOK and, on success, requests the device list; a failed movement reply
 * raises an error toast on the UI dispatcher. Command handlers log exceptions and do not rethrow
 * them.
 */
using log4net;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using BranoTro.CntControl;
using BranoTro.Common;
using BranoTro.Common.UI;
using BranoTro.DataModel;
using BranoTro.DataModel.Event;
using BranoTro.MessagingInterfaces;
using SolmetoCal.DataModel;
using BrineTo.DataModel;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using Unity;


namespace SolmetoCal.UI.ViewModels
{
    /// <summary>
    /// View model for the stage panel. Every action command is enabled only while IsOpenOK is true,
    /// and IsOpenOK is set by the open-device reply event and cleared when a close is sent. The
    /// open/close command is gated by EnableOpen.
    /// </summary>
    public class StageMotorsViewModel : BaseViewModel
    {
        private readonly IRegionManager _regionManager;
        private readonly IDialogService _dialogService;

        /// <summary>
        /// Resolved once in the constructor. It supplies ActiveInstrumentID and carries every
        /// outgoing message and the device-list request.
        /// </summary>
        private CentralControl _centralController;

        private readonly ILog LCLog = LogManager.GetLogger("UI");

        private bool _isOpenOK;
        /// <summary>
        /// The commands built with ObservesCanExecute watch this property's change notification, so
        /// each assignment re-evaluates whether the action buttons are enabled.
        /// </summary>
        public bool IsOpenOK
        {
            get { return _isOpenOK; }
            set
            {
                SetProperty(ref _isOpenOK, value);
                // The open/close button stays enabled in both states and its label follows IsOpenOK,
                // so an open device can be closed again.
                this.EnableOpen = true;
                // For example, an open reply of true makes the label "Close", and setting false
                // after a close makes it "Open" again.
                this.OpenCloseButtonLabel = _isOpenOK ? "Close" : "Open";
            }
        }

        private bool _enableOpen;
        /// <summary>
        /// The field starts false, so the open/close button is disabled until the constructor's
        /// IsOpenOK assignment sets this to true; nothing here sets it back to false.
        /// </summary>
        public bool EnableOpen
        {
            get { return _enableOpen; }
            set { SetProperty(ref _enableOpen, value); }
        }

        #region COMMAND

        public DelegateCommand OpenCloseButtonCommand { get; set; }
        public DelegateCommand SendStringCommand { get; set; }
        public DelegateCommand HomeAllCommand { get; set; }
        public DelegateCommand StopAllCommand { get; set; }
        public DelegateCommand MoveToMinPositionCommand { get; set; }
        public DelegateCommand JogToMinPositionCommand { get; set; }
        public DelegateCommand StopDeviceCommand { get; set; }
        public DelegateCommand JogToMaxPositionCommand { get; set; }
        public DelegateCommand MoveToMaxPositionCommand { get; set; }
        public DelegateCommand HomeDeviceCommand { get; set; }
        public DelegateCommand SetVelocityCommand { get; set; }

        #endregion

        #region PROPERTY

        private string _openCloseButtonLabel = "Open";
        public string OpenCloseButtonLabel
        {
            get { return _openCloseButtonLabel; }
            set { SetProperty(ref _openCloseButtonLabel, value); }
        }

        /// <summary>
        /// These three are bound text inputs and are forwarded as raw strings without parsing or
        /// range checks, so an empty MovementStr sends "" for max and "-" for min.
        /// </summary>
        public string CommandStr { get; set; }
        public string MovementStr { get; set; }
        public string VelocityStr { get; set; }

        /// <summary>
        /// True sends jog distances as STEPS, false as MILIMETERS.
        /// </summary>
        public bool BooleanProperty { get; set; } = true;

        /// <summary>
        /// Resolved from the container on every read rather than cached, so each lookup sees the
        /// container's current instance.
        /// </summary>
        public CentralSystemData SystemData
        {
            get => UnityIoC.AppContainer.Resolve<CentralSystemData>();
        }

        /// <summary>
        /// Assigned by the open/close command and by an instrument change. The other handlers
        /// dereference it without a null check; if it is null, the resulting exception is caught
        /// and logged and nothing is sent.
        /// </summary>
        private SessionInsData _sessionInsData;
        public SessionInsData SessionInsData
        {
            get => _sessionInsData;
            set { SetProperty(ref _sessionInsData, value); }
        }

        /// <summary>
        /// Per-device commands read DeviceNumber from it. If it is null, the NullReferenceException
        /// lands in the handler's catch and no message goes out.
        /// </summary>
        public MimeliaDeviceModel SelectedDevice
        {
            get;
            set;
        }

        #endregion

        public StageMotorsViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager)
        {
            Title = "Stage-Mimelia";
            this._regionManager = regionManager;
            this._dialogService = dialogService;

            // This resolution happens once, so the view model keeps using this instance for its
            // whole lifetime.
            _centralController = UnityIoC.AppContainer.Resolve<CentralControl>();

            // Only open/close is gated by EnableOpen. Each other command observes IsOpenOK, and
            // its Can method returns the same value, so both give one answer.
            this.OpenCloseButtonCommand = new DelegateCommand(this.OnOpenCloseCommand).ObservesCanExecute(() => this.EnableOpen);
            this.SendStringCommand = new DelegateCommand(this.OnSendCommand, this.CanSendCommand).ObservesCanExecute(() => this.IsOpenOK);
            this.StopAllCommand = new DelegateCommand(this.OnStopAll, this.CanStopAll).ObservesCanExecute(() => this.IsOpenOK);
            this.HomeAllCommand = new DelegateCommand(this.OnHomeAll, this.CanHomeAll).ObservesCanExecute(() => this.IsOpenOK);
            this.JogToMinPositionCommand = new DelegateCommand(this.OnJogToMinPosition, this.CanJogToMinPosition).ObservesCanExecute(() => this.IsOpenOK);
            this.JogToMaxPositionCommand = new DelegateCommand(this.OnJogToMaxPosition, this.CanJogToMaxPosition).ObservesCanExecute(() => this.IsOpenOK);
            this.HomeDeviceCommand = new DelegateCommand(this.OnHomeDevice, this.CanJHomeDevice).ObservesCanExecute(() => this.IsOpenOK);
            this.StopDeviceCommand = new DelegateCommand(this.OnStopDevice, this.CanStopDevice).ObservesCanExecute(() => this.IsOpenOK);
            this.MoveToMaxPositionCommand = new DelegateCommand(this.OnMoveToMaxPosition, this.CanMoveToMaxPosition).ObservesCanExecute(() => this.IsOpenOK);
            this.MoveToMinPositionCommand = new DelegateCommand(this.OnMoveToMinPosition, this.CanMoveToMinPosition).ObservesCanExecute(() => this.IsOpenOK);
            this.SetVelocityCommand = new DelegateCommand(this.OnSetVelocity, this.CanSetVelocity).ObservesCanExecute(() => this.IsOpenOK);



            // The three subscriptions are the only inbound path. Destroy removes exactly these
            // delegates, so the handler names must stay in step.
            this.EventAggregator.GetEvent<XYZStageOpenDeviceReturnEvent>().Subscribe(this.OnOpenDeviceReturn);
            this.EventAggregator.GetEvent<XYZStageMovementReturnEvent>().Subscribe(this.OnXYZMoveReturn);
            this.EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Subscribe(this.OnSelectedInstrumentChanged);

            // Trace: EnableOpen is false here, this assignment runs the setter, EnableOpen becomes
            // true and the label is set to "Open", so only the open/close button starts enabled.
            this.IsOpenOK = false;
            // Default velocity text, so a set-velocity press without editing sends "5".
            this.VelocityStr = "5";
            LCLog.Debug("StageMotorsViewModel created");
        }

        public override void Destroy()
        {
            base.Destroy();
            // Unsubscribing the same method groups stops the aggregator from calling handlers on a
            // destroyed view model.
            this.EventAggregator.GetEvent<XYZStageOpenDeviceReturnEvent>().Unsubscribe(this.OnOpenDeviceReturn);
            this.EventAggregator.GetEvent<XYZStageMovementReturnEvent>().Unsubscribe(this.OnXYZMoveReturn);
            this.EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Unsubscribe(this.OnSelectedInstrumentChanged);
        }

        #region Command

        private void OnOpenCloseCommand()
        {
            try
            {
                // The lookup runs again on each press, so the session data follows whichever
                // instrument is active at click time.
                SessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID == _centralController.ActiveInstrumentID);

                // A missing or disconnected instrument stops here with a warning, before any text
                // is appended or any message is sent.
                if (SessionInsData == null || SessionInsData.IsConnected == false)
                {
                    ToastNotifications.ShowWarningToast("Please connect instrument first.", true);
                    return;
                }

                LCLog.Debug($"OnOpenCloseCommand");
                // The label is logged as it stands; the IsOpenOK setter toggles it.
                SessionInsData.MimeliaMotorText += $"{OpenCloseButtonLabel} Device\n";

                // An open device is closed; the close reply is not routed back to this screen, so
                // the device counts as closed once the command is sent.
                bool close = IsOpenOK;
                // When IsOpenOK is false, the open type is chosen. A second press before the open
                // reply arrives therefore sends another open.
                CommandMessage msg = new CommandMessage(close ? CommandType.XYZ_STAGE_CLOSE : CommandType.MimeliaMotorsOpenClose);
                msg.TargetIPAddress = SessionInsData.IPAddress;

                // The open result arrives later through XYZStageOpenDeviceReturnEvent, not from
                // this call.
                _centralController.SendToInstrument(msg);
                // The reset runs after the send, so if SendToInstrument throws, IsOpenOK stays
                // true and the device still counts as open.
                if (close) IsOpenOK = false;
            }
            catch (Exception ex)
            {
                // Failures in the lookup or the send are logged and swallowed. The user sees no
                // toast for them.
                LCLog.Error($"OnInitDIO error: {ex.Message}", ex);
            }
        }

        private bool CanSendCommand()
        {
            return IsOpenOK;
        }

        private void OnSendCommand()
        {
            try
            {
                LCLog.Debug($"OnSendCommand");
                SessionInsData.MimeliaMotorText += $"OnSendCommand: {CommandStr}\n";

                CommandMessage msg = new CommandMessage(CommandType.MimeliaMotorsSendCommand);
                // The typed text is sent verbatim under the PortCommand key, with no validation.
                msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PortCommand], CommandStr);
                msg.TargetIPAddress = SessionInsData.IPAddress;

                _centralController.SendToInstrument(msg);
            }
            catch (Exception ex)
            {
                LCLog.Error($"OnChangeIO error: {ex.Message}", ex);
            }
        }

        private bool CanHomeAll()
        {
            return IsOpenOK;
        }

        private void OnHomeAll()
        {
            try
            {
                LCLog.Debug($"OnHomeAll");
                SessionInsData.MimeliaMotorText += $"Home all axis\n";

                // No device-number parameter is added, unlike the per-device commands further
                // down.
                CommandMessage msg = new CommandMessage(CommandType.MimeliaMotorsHomeAll);
                msg.TargetIPAddress = SessionInsData.IPAddress;

                _centralController.SendToInstrument(msg);
            }
            catch (Exception ex)
            {
                LCLog.Error($"OnReadDIO error: {ex.Message}", ex);
            }
        }

        private bool CanStopAll()
        {
            return IsOpenOK;
        }

        private void OnStopAll()
        {
            try
            {
                LCLog.Debug($"OnStopAll");
                // The toast appears before the message is built, so it shows even if the send then
                // fails.
                ToastNotifications.ShowInfoToast("Stopping stage movement...", true);
                SessionInsData.MimeliaMotorText += $"Stop all movement\n";

                CommandMessage msg = new CommandMessage(CommandType.MimeliaMotorsStopAll);
                msg.TargetIPAddress = SessionInsData.IPAddress;

                _centralController.SendToInstrument(msg);
            }
            catch (Exception ex)
            {
                LCLog.Error($"OnWriteDIO error: {ex.Message}", ex);
            }
        }

        private void GetDeviceList()
        {
            try
            {
                LCLog.Debug($"GetDeviceList");
                SessionInsData.MimeliaMotorText += $"Get devices list\n";

                // The device list is requested through the controller instead of a CommandMessage.
                // It is called only after a successful open reply.
                _centralController.GetDeviceList(SessionInsData.IPAddress);
            }
            catch (Exception ex)
            {
                LCLog.Error($"GetDeviceList error: {ex.Message}", ex);
            }
        }

        private bool CanJogToMinPosition()
        {
            return IsOpenOK;
        }

        private void OnJogToMinPosition()
        {
            try
            {
                LCLog.Debug($"OnJogToMinPosition");
                // The text is appended before SelectedDevice is dereferenced, so the line is
                // logged even when a null device then makes the send fail.
                SessionInsData.MimeliaMotorText += $"OnJogToMinPosition move {MovementStr}\n";

                CommandMessage msg = new CommandMessage(CommandType.MimeliaMotorsJogDevice);
                msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.MimeliaDeviceNumber], SelectedDevice.DeviceNumber.ToString());
                // For example, BooleanProperty true gives MovementType.STEPS, sent as its enum
                // name "STEPS".
                MovementType t = BooleanProperty ? MovementType.STEPS : MovementType.MILIMETERS;
                msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.MovementType], t.ToString());
                // In both modes a leading "-" is prefixed to express the min direction, e.g. "2.5"
                // becomes "-2.5". A value that is already negative would become "--2.5".
                msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.MovementValue], $"-{MovementStr}");
                msg.TargetIPAddress = SessionInsData.IPAddress;

                _centralController.SendToInstrument(msg);
            }
            catch (Exception ex)
            {
                LCLog.Error($"OnJogToMinPosition error: {ex.Message}", ex);
            }
        }

        private bool CanJogToMaxPosition()
        {
            return IsOpenOK;
        }

        private void OnJogToMaxPosition()
        {
            try
            {
                LCLog.Debug($"OnJogToMaxPosition");
                SessionInsData.MimeliaMotorText += $"OnJogToMaxPosition move {MovementStr}\n";

                CommandMessage msg = new CommandMessage(CommandType.MimeliaMotorsJogDevice);
                msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.MimeliaDeviceNumber], SelectedDevice.DeviceNumber.ToString());

                MovementType t = BooleanProperty ? MovementType.STEPS : MovementType.MILIMETERS;
                msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.MovementType], t.ToString());
                // The value goes out unchanged, for example "2.5" stays "2.5", so max direction is
                // the sign as typed, while the min jog adds a leading minus.
                msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.MovementValue], MovementStr);
                msg.TargetIPAddress = SessionInsData.IPAddress;

                _centralController.SendToInstrument(msg);
            }
            catch (Exception ex)
            {
                LCLog.Error($"OnJogToMinPosition error: {ex.Message}", ex);
            }
        }

        private bool CanJHomeDevice()
        {
            return IsOpenOK;
        }

        private void OnHomeDevice()
        {
            try
            {
                LCLog.Debug($"OnHomeDevice");
                // SelectedDevice is read while building the text, so a null device throws before
                // anything is appended.
                SessionInsData.MimeliaMotorText += $"OnHomeDevice at device:{SelectedDevice.DeviceNumber}\n";

                CommandMessage msg = new CommandMessage(CommandType.MimeliaMotorsHomeDevice);
                msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.MimeliaDeviceNumber], SelectedDevice.DeviceNumber.ToString());

                msg.TargetIPAddress = SessionInsData.IPAddress;

                _centralController.SendToInstrument(msg);
            }
            catch (Exception ex)
            {
                LCLog.Error($"OnHomeDevice error: {ex.Message}", ex);
            }
        }

        private bool CanStopDevice()
        {
            return IsOpenOK;
        }

        private void OnStopDevice()
        {
            try
            {
                LCLog.Debug($"OnStopDevice");
                SessionInsData.MimeliaMotorText += $"OnStopDevice at device: {SelectedDevice.DeviceNumber}\n";
                ToastNotifications.ShowInfoToast($"Stopping device {SelectedDevice.DeviceNumber} movement", true);

                // The same command type as stop-all is used, with the device-number parameter
                // added to it.
                CommandMessage msg = new CommandMessage(CommandType.MimeliaMotorsStopAll);
                msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.MimeliaDeviceNumber], SelectedDevice.DeviceNumber.ToString());
                msg.TargetIPAddress = SessionInsData.IPAddress;

                _centralController.SendToInstrument(msg);
            }
            catch (Exception ex)
            {
                LCLog.Error($"OnStopDevice error: {ex.Message}", ex);
            }
        }

        private bool CanMoveToMaxPosition()
        {
            return IsOpenOK;
        }

        private void OnMoveToMaxPosition()
        {
            try
            {
                LCLog.Debug($"OnMoveToMaxPosition");
                SessionInsData.MimeliaMotorText += $"OnMoveToMaxPosition at device: {SelectedDevice.DeviceNumber}\n";

                // Only the device number is sent, with no distance or movement type, unlike the
                // jog commands.
                CommandMessage msg = new CommandMessage(CommandType.MimeliaMotorsMoveToMax);
                msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.MimeliaDeviceNumber], SelectedDevice.DeviceNumber.ToString());
                msg.TargetIPAddress = SessionInsData.IPAddress;

                _centralController.SendToInstrument(msg);
            }
            catch (Exception ex)
            {
                LCLog.Error($"OnMoveToMaxPosition error: {ex.Message}", ex);
            }
        }

        private bool CanMoveToMinPosition()
        {
            return IsOpenOK;
        }

        private void OnMoveToMinPosition()
        {
            try
            {
                LCLog.Debug($"OnMoveToMinPosition");
                SessionInsData.MimeliaMotorText += $"OnMoveToMinPosition at device: {SelectedDevice.DeviceNumber}\n";

                // Mirrors the max move: only the device number and the min command type are sent.
                CommandMessage msg = new CommandMessage(CommandType.MimeliaMotorsMoveToMin);
                msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.MimeliaDeviceNumber], SelectedDevice.DeviceNumber.ToString());
                msg.TargetIPAddress = SessionInsData.IPAddress;

                _centralController.SendToInstrument(msg);
            }
            catch (Exception ex)
            {
                LCLog.Error($"OnJogToMinPosition error: {ex.Message}", ex);
            }
        }

        private bool CanSetVelocity()
        {
            return IsOpenOK;
        }

        private void OnSetVelocity()
        {
            try
            {
                LCLog.Debug($"OnSetVelocity");
                // The text always says mm/s, whatever BooleanProperty is set to.
                SessionInsData.MimeliaMotorText += $"OnSetVelocity at device: {SelectedDevice.DeviceNumber} with {VelocityStr} mm/s\n";

                CommandMessage msg = new CommandMessage(CommandType.MimeliaMotorsSetVelocity);
                // An empty string leaves the velocity parameter out, but the device number is
                // still added and the message is still sent.
                if (VelocityStr != string.Empty)
                {
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.Velocity], VelocityStr);
                }
                msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.MimeliaDeviceNumber], SelectedDevice.DeviceNumber.ToString());
                msg.TargetIPAddress = SessionInsData.IPAddress;

                _centralController.SendToInstrument(msg);
            }
            catch (Exception ex)
            {
                LCLog.Error($"OnJogToMinPosition error: {ex.Message}", ex);
            }
        }
        #endregion

        protected void OnNIInitDIOReturn(object obj)
        {
        }

        protected void OnSelectedInstrumentChanged(Guid instrumentID)
        {
            // The lookup keys on the controller's ActiveInstrumentID rather than the instrumentID
            // argument. IsOpenOK is left as it was.
            SessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID == _centralController.ActiveInstrumentID);
        }

        protected void OnOpenDeviceReturn(bool bOK)
        {
            // Going through the setter updates the label and EnableOpen and re-evaluates every
            // IsOpenOK-gated command. A false reply keeps the action buttons disabled.
            this.IsOpenOK = bOK;
            if (IsOpenOK)
            {
                // The device list is requested only after a successful open, since the instrument
                // needs an open device for it.
                GetDeviceList();
            }
        }

        protected void OnXYZMoveReturn(bool result)
        {
            // BeginInvoke queues the check on the application's UI dispatcher at Render priority
            // and returns without waiting, so the toast is shown on the UI thread.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!result)
                {
                    // A successful result produces no notification. Only failures are surfaced.
                    ToastNotifications.ShowErrorToast("XYZ Stage movement failed!", false);
                }

                return;
            }), DispatcherPriority.Render);
        }
    }
}
