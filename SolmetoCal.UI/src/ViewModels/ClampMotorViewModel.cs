/*
 * View model for a clamp motor panel that opens the device link, opens or closes the clamp at a
 * set velocity, and builds and sends single TMCL commands to the active instrument through
 * CentralControl. Each request becomes a CommandMessage aimed at the session's IP address and also
 * appends a line to SessionInsData.ClampMotorText. Replies come back later as event-aggregator
 * events, whose handlers set IsOpenOK and IsClamped or show error toasts. IsOpenOK is the main
 * gate: the clamp and execute commands follow it, and the open/close button follows its inverse
 * through EnableOpen. Choosing a command rebuilds the type, motor and value fields that
 * OnExecCommand later reads.
 */
using log4net;
using BranoTro.CntControl;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using BranoTro.Common;
using BranoTro.DataModel;
using BranoTro.DataModel.Event;
using BranoTro.MessagingInterfaces;
using BranoTro.Common.UI;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Unity;

namespace SolmetoCal.UI.ViewModels
{
    public class ClampMotorViewModel : BaseViewModel
    {
        #region Definitions

        /// <summary>
        /// Every debug trace and every exception caught by the command handlers below is written to
        /// the logger named "UI".
        /// </summary>
        private readonly ILog LCLog = LogManager.GetLogger("UI");

        private readonly IRegionManager _regionManager;
        private readonly IDialogService _dialogService;

        /// <summary>
        /// Resolved once in the constructor from the application container. It supplies
        /// ActiveInstrumentID for the session lookup and sends every outgoing CommandMessage.
        /// </summary>
        private CentralControl _centralController;

        #endregion

        #region Properties

        private bool _isOpenOK;
        public bool IsOpenOK
        {
            get => _isOpenOK;
            // Setting IsOpenOK always sets EnableOpen to the opposite value. After a successful
            // open, the open/close button disables and the clamp and execute commands enable;
            // setting it false reverses both.
            set
            {
                SetProperty(ref _isOpenOK, value, nameof(IsOpenOK));
                EnableOpen = !_isOpenOK;
            }
        }
        
        private bool _enableOpen;
        public bool EnableOpen
        {
            get => _enableOpen;
            set => SetProperty(ref _enableOpen, value, nameof(EnableOpen));
        }

        /// <summary>
        /// OnOpenCloseCommand reads this backing field directly to build its log line, so the
        /// default gives the text "Open Device".
        /// </summary>
        private string _openCloseButtonLabel = "Open";
        public DelegateCommand OpenCloseButtonCommand { get; set; }
        public DelegateCommand CloseClampCommand { get; set; }
        public DelegateCommand ExecButtonCommand { get; set; }
        public DelegateCommand OpenClampCommand { get; set; }

        public string OpenCloseButtonLabel
        {
            get => _openCloseButtonLabel;
            set => SetProperty(ref _openCloseButtonLabel, value, nameof(OpenCloseButtonLabel));
        }

        /// <summary>
        /// Resolved from the container on each access rather than cached, so every session lookup
        /// reads the container's current CentralSystemData.
        /// </summary>
        public CentralSystemData SystemData => UnityIoC.AppContainer.Resolve<CentralSystemData>();

        private SessionInsData _sessionInsData;
        public SessionInsData SessionInsData
        {
            get => _sessionInsData;
            set => SetProperty(ref _sessionInsData, value, nameof(SessionInsData));
        }


        /// <summary>
        /// Read-only collection that InitCommands fills once in the constructor; the view chooses
        /// from it through MySelectedCommand.
        /// </summary>
        private ObservableCollection<TMCLCommand> _tmclCommands = new ObservableCollection<TMCLCommand>();
        public ObservableCollection<TMCLCommand> TMCLCommands
        {
            get => _tmclCommands;
        }

        private TMCLCommand _mySelectedItem;
        public TMCLCommand MySelectedCommand
        {
            get => _mySelectedItem;
            // UpdateCommandParameter runs after every assignment, even when the same item is set
            // again. It rebuilds the type, motor and value fields for the new command.
            set
            {
                SetProperty(ref _mySelectedItem, value, nameof(MySelectedCommand));
                UpdateCommandParameter();
            }
        }

        private TMCLType _mySelectedType;
        public TMCLType MySelectedType
        {
            get => _mySelectedType;
            set => SetProperty(ref _mySelectedType, value, nameof(MySelectedType));
        }

        private ObservableCollection<TMCLType> _tmclTypes = new ObservableCollection<TMCLType>();
        public ObservableCollection<TMCLType> TMCLTypes
        {
            get => _tmclTypes;
            set => SetProperty(ref _tmclTypes, value, nameof(TMCLTypes));
        }

        private TMCLMotor _mySelectedMotor;
        public TMCLMotor MySelectedMotor
        {
            get => _mySelectedMotor;
            set => SetProperty(ref _mySelectedMotor, value, nameof(MySelectedMotor));
        }

        private ObservableCollection<TMCLMotor> _tmclMotors = new ObservableCollection<TMCLMotor>();
        public ObservableCollection<TMCLMotor> TMCLMotors
        {
            get => _tmclMotors;
            set => SetProperty(ref _tmclMotors, value, nameof(TMCLMotors));
        }

        private string _cmdParameter;
        /// <summary>
        /// An empty string here means OnExecCommand sends no value parameter at all.
        /// </summary>
        public string ValueParameter
        {
            get => _cmdParameter;
            set => SetProperty(ref _cmdParameter, value, nameof(ValueParameter));
        }

        /// <summary>
        /// Trimmed and sent as the value parameter by both OnOpenClamp and OnCloseClamp, so " 500 "
        /// goes out as "500".
        /// </summary>
        private string _velocityParameter = "500";
        public string VelocityParameter
        {
            get => _velocityParameter;
            set => SetProperty(ref _velocityParameter, value, nameof(VelocityParameter));
        }

        private bool _isTypeEnable;
        public bool IsTypeSelectable
        {
            get => _isTypeEnable;
            set => SetProperty(ref _isTypeEnable, value, nameof(IsTypeSelectable));

        }

        private bool _isMotorEnable;
        public bool IsMotorSelectable
        {
            get => _isMotorEnable;
            set => SetProperty(ref _isMotorEnable, value, nameof(IsMotorSelectable));

        }

        private bool _isValueEnable;
        public bool IsValueSelectable
        {
            get => _isValueEnable;
            set => SetProperty(ref _isValueEnable, value, nameof(IsValueSelectable));
        }

        private bool _isClamped;
        public bool IsClamped
        {
            get => _isClamped;
            set => SetProperty(ref _isClamped, value, nameof(IsClamped));
        }
        #endregion


        /// <summary>
        /// The commands are created before any state is set, so the later IsOpenOK assignment
        /// already drives their enabled state.
        /// </summary>
        public ClampMotorViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager)
        {
            Title = "Clamp-Trinamic";
            _regionManager = regionManager;
            _dialogService = dialogService;

            _centralController = UnityIoC.AppContainer.Resolve<CentralControl>();

            // Create Commands 
            OpenCloseButtonCommand = new DelegateCommand(OnOpenCloseCommand).ObservesCanExecute(() => EnableOpen);
            // ObservesCanExecute re-queries the can-execute state whenever IsOpenOK raises
            // PropertyChanged, so these three commands enable and disable together with IsOpenOK.
            OpenClampCommand = new DelegateCommand(OnOpenClamp, CanOpenClamp).ObservesCanExecute(() => IsOpenOK);
            CloseClampCommand = new DelegateCommand(OnCloseClamp, CanCloseClamp).ObservesCanExecute(() => IsOpenOK);
            ExecButtonCommand = new DelegateCommand(OnExecCommand, CanExecCommand).ObservesCanExecute(() => IsOpenOK);

            // Subscribe the events
            EventAggregator.GetEvent<ClampOpenDeviceReturnEvent>().Subscribe(OnOpenDeviceReturn);
            EventAggregator.GetEvent<ClampOpenClampReturnEvent>().Subscribe(OnOpenClampReturn);
            EventAggregator.GetEvent<ClampCloseClampReturnEvent>().Subscribe(OnCloseClampReturn);
            EventAggregator.GetEvent<ClampCommandReturnEvent>().Subscribe(OnCommandReturn);
            EventAggregator.GetEvent<IsClampedReturnEvent>().Subscribe(OnIsClampedReturn);

            //Subscribe Properties from MainVM
            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Subscribe(OnSelectedInstrumentChanged);

            // _isOpenOK is already false, so SetProperty raises nothing here. The setter still
            // runs EnableOpen = true, and without this line the open/close button would start
            // disabled because _enableOpen defaults to false.
            IsOpenOK = false;
            // The result is null when no entry matches the active instrument ID.
            // OnOpenCloseCommand checks for that case and shows a warning.
            SessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID == _centralController.ActiveInstrumentID);

            // Selecting the first command (ID 53) inside InitCommands already fills Motor 0,
            // enables the motor and value fields and sets the value to "0".
            InitCommands();

            // These lines override the flags InitCommands just set, so the motor and type pickers
            // start disabled while Motor 0 stays selected.
            IsMotorSelectable = false;
            IsTypeSelectable = false;

            LCLog.Debug("ClampMotorViewModel created");
        }

        /// <summary>
        /// Removes the same six handlers the constructor subscribed, so a destroyed instance no
        /// longer reacts to replies or to instrument changes.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();

            // Unsubscribe the events
            EventAggregator.GetEvent<ClampOpenDeviceReturnEvent>().Unsubscribe(OnOpenDeviceReturn);
            EventAggregator.GetEvent<ClampOpenClampReturnEvent>().Unsubscribe(OnOpenClampReturn);
            EventAggregator.GetEvent<ClampCloseClampReturnEvent>().Unsubscribe(OnCloseClampReturn);
            EventAggregator.GetEvent<ClampCommandReturnEvent>().Unsubscribe(OnCommandReturn);
            EventAggregator.GetEvent<IsClampedReturnEvent>().Unsubscribe(OnIsClampedReturn);

            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Unsubscribe(OnSelectedInstrumentChanged);
        }

        #region Private methods

        private void InitCommands()
        {
            // Each CommandId is sent as the command parameter by OnExecCommand and is matched by a
            // case in UpdateCommandParameter. A new entry needs a matching case there, or it gets
            // no type, motor or value fields.
            TMCLCommands.Add(new TMCLCommand {  CommandId=53, CommandName="ROR rotate right "});
            TMCLCommands.Add(new TMCLCommand { CommandId = 54, CommandName = "ROL rotate left" });
            TMCLCommands.Add(new TMCLCommand { CommandId = 55, CommandName = "MST motor stop" });
            TMCLCommands.Add(new TMCLCommand { CommandId = 56, CommandName = "MVP move to position" });
            TMCLCommands.Add(new TMCLCommand { CommandId = 57, CommandName = "SAP set axis parameter" });
            TMCLCommands.Add(new TMCLCommand { CommandId = 58, CommandName = "GAP get axis parameter" });
            TMCLCommands.Add(new TMCLCommand { CommandId = 59, CommandName = "STAP store axis parameter" });
            TMCLCommands.Add(new TMCLCommand { CommandId = 60, CommandName = "RSAP restore axis parameter" });
            TMCLCommands.Add(new TMCLCommand { CommandId = 61, CommandName = "SGP set global parameter" });
            TMCLCommands.Add(new TMCLCommand { CommandId = 62, CommandName = "GGP get global parameter" });
            TMCLCommands.Add(new TMCLCommand { CommandId = 63, CommandName = "STGP store global parameter" });
            TMCLCommands.Add(new TMCLCommand { CommandId = 64, CommandName = "RSGP restore global parameter" });
            TMCLCommands.Add(new TMCLCommand { CommandId = 65, CommandName = "RFS reference search" });

            MySelectedCommand = TMCLCommands[0];
        }

        /// <summary>
        /// A null selection only clears ValueParameter and leaves the lists and flags as they were.
        /// </summary>
        private void UpdateCommandParameter()
        {
            if (MySelectedCommand == null)
            {
                ValueParameter = "";
                return;
            }

            // Everything is reset before the switch so that no type, motor or value from the
            // previous command reaches OnExecCommand, which adds each of these only when it is
            // set.
            IsTypeSelectable = false;
            IsMotorSelectable = false;
            IsValueSelectable = false;
            TMCLTypes.Clear();
            TMCLMotors.Clear();
            MySelectedMotor = null;
            MySelectedType = null;
            ValueParameter = "";

            // For example, ID 56 produces three move types with ABS selected, Motor 0, value "0"
            // and all three fields enabled. ID 55 gives only Motor 0 and an empty value, so
            // executing it sends just the command and motor IDs. An ID with no case leaves
            // everything cleared.
            switch(MySelectedCommand.CommandId)
            {
                case 53:
                case 54:
                    CreateMotors();
                    IsValueSelectable=true;
                    ValueParameter = "0";
                    break;

                case 55:
                    CreateMotors();
                    break;

                case 56:
                    TMCLTypes.Add(new TMCLType { TypeId = 0, TypeName = "ABS absolute" });
                    TMCLTypes.Add(new TMCLType { TypeId = 1, TypeName = "REL relative" });
                    TMCLTypes.Add(new TMCLType { TypeId = 2, TypeName = "COORD coordinate" });
                    MySelectedType = TMCLTypes[0];
                    IsTypeSelectable = true;
                    IsValueSelectable = true;
                    ValueParameter = "0";
                    CreateMotors();
                    break;

                case 57:
                    CreateAxisParameters();
                    CreateMotors();
                    IsValueSelectable = true;
                    ValueParameter = "0";
                    break;

                case 58:
                case 59:
                case 60:
                    CreateAxisParameters();
                    CreateMotors();
                    break;

                case 61:
                    // The global-parameter commands list banks instead of motors, and the chosen
                    // bank ID travels in the same motor parameter slot.
                    CreateAxisParameters();
                    CreateBanks();
                    IsValueSelectable = true;
                    ValueParameter = "0";
                    break;

                case 62:
                case 63:
                case 64:
                    CreateAxisParameters();
                    CreateBanks();
                    break;

                case 65:
                    TMCLTypes.Add(new TMCLType { TypeId = 0, TypeName = "START – start ref. search" });
                    TMCLTypes.Add(new TMCLType { TypeId = 1, TypeName = "STOP – abort ref. search" });
                    TMCLTypes.Add(new TMCLType { TypeId = 2, TypeName = "STATUS – get status" });
                    MySelectedType = TMCLTypes[0];
                    IsTypeSelectable = true;
                    CreateMotors();
                    IsValueSelectable = true;
                    ValueParameter = "0";
                    break;
            }
        }

        /// <summary>
        /// Adds 14 entries (IDs 0 to 13), selects ID 0 and enables the type picker. The callers
        /// cleared TMCLTypes beforehand, so the list never holds duplicates when reached from
        /// UpdateCommandParameter.
        /// </summary>
        private void CreateAxisParameters()
        {
            TMCLTypes.Add(new TMCLType { TypeId = 0, TypeName = "Target (next) position" });
            TMCLTypes.Add(new TMCLType { TypeId = 1, TypeName = "Actual position" });
            TMCLTypes.Add(new TMCLType { TypeId = 2, TypeName = "Target (next) speed" });
            TMCLTypes.Add(new TMCLType { TypeId = 3, TypeName = "Actual speed" });
            TMCLTypes.Add(new TMCLType { TypeId = 4, TypeName = "Maximum positioning speed" });
            TMCLTypes.Add(new TMCLType { TypeId = 5, TypeName = "Maximum acceleration" });
            TMCLTypes.Add(new TMCLType { TypeId = 6, TypeName = "Absolute max. current" });
            TMCLTypes.Add(new TMCLType { TypeId = 7, TypeName = "Standby current" });
            TMCLTypes.Add(new TMCLType { TypeId = 8, TypeName = "Target pos. reached" });
            TMCLTypes.Add(new TMCLType { TypeId = 9, TypeName = "Ref. switch status" });
            TMCLTypes.Add(new TMCLType { TypeId = 10, TypeName = "Right limit switch status" });
            TMCLTypes.Add(new TMCLType { TypeId = 11, TypeName = "Left limit switch status" });
            TMCLTypes.Add(new TMCLType { TypeId = 12, TypeName = "Right limit switch disable" });
            TMCLTypes.Add(new TMCLType { TypeId = 13, TypeName = "Left limit switch disable" });

            MySelectedType = TMCLTypes[0];
            IsTypeSelectable = true;
        }

        /// <summary>
        /// Fills the motor list with four banks (IDs 0 to 3) and selects Bank 0;
        /// UpdateCommandParameter uses it for command IDs 61 to 64.
        /// </summary>
        private void CreateBanks()
        {
            TMCLMotors.Add(new TMCLMotor { MotorId = 0, MotorName = "Bank 0" });
            TMCLMotors.Add(new TMCLMotor { MotorId = 1, MotorName = "Bank 1" });
            TMCLMotors.Add(new TMCLMotor { MotorId = 2, MotorName = "Bank 2" });
            TMCLMotors.Add(new TMCLMotor { MotorId = 3, MotorName = "Bank 3" });

            MySelectedMotor = TMCLMotors[0];
            IsMotorSelectable = true;

        }

        /// <summary>
        /// Adds a single entry, Motor 0, and selects it. This relies on the caller having cleared
        /// TMCLMotors first, because a second call without clearing would add a duplicate Motor 0.
        /// </summary>
        private void CreateMotors()
        {
            TMCLMotors.Add( new TMCLMotor { MotorId=0, MotorName ="Motor 0" });
            MySelectedMotor = TMCLMotors[0];
            IsMotorSelectable = true;
        }

        private bool CanInitDIO()
        {
            return true;
        }

        #endregion


        #region Command Methods
        
        /// <summary>
        /// Sends TMCLOpenCloseDevice with no parameters. The outcome arrives later through
        /// ClampOpenDeviceReturnEvent in OnOpenDeviceReturn, which sets IsOpenOK.
        /// </summary>
        private void OnOpenCloseCommand()
        {
            try
            {
                // Without a connected session, a warning toast is shown and nothing is logged or
                // sent.
                if ((SessionInsData == null) || (!SessionInsData.IsConnected))
                {
                    ToastNotifications.ShowWarningToast("Please Connect instrument first.", true);
                    return;
                }

                LCLog.Debug("OnOpenCloseCommand");

                SessionInsData.ClampMotorText += _openCloseButtonLabel + " Device"+"\n";

                CommandMessage commandMessage = new CommandMessage(CommandType.TMCLOpenCloseDevice);
                commandMessage.TargetIPAddress = SessionInsData.IPAddress;

                _centralController.SendToInstrument(commandMessage);
            }
            catch (Exception excp)
            {
                LCLog.Error($"OnOpenCloseCommand error: {excp.Message}", excp);
            }
        }

        private bool CanOpenClamp()
        {
            return IsOpenOK;
        }

        /// <summary>
        /// Sends TMCLOpenClamp with the trimmed velocity. IsClamped changes only when
        /// OnOpenClampReturn reports success, not when the request is sent.
        /// </summary>
        private void OnOpenClamp()
        {
            try
            {
                LCLog.Debug("OnOpenClamp");

                SessionInsData.ClampMotorText += $"Open the clamp:\n";

                CommandMessage commandMessage = new CommandMessage(CommandType.TMCLOpenClamp);
                // A null VelocityParameter makes Trim throw here; the catch below logs it and
                // nothing is sent.
                commandMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ParamValue], VelocityParameter.Trim());
                commandMessage.TargetIPAddress = SessionInsData.IPAddress;

                _centralController.SendToInstrument(commandMessage);
            }
            catch (Exception excp)
            {
                LCLog.Error($"OnOpenClamp error: {excp.Message}", excp);
            }
        }

        private bool CanCloseClamp()
        {
            return IsOpenOK;
        }

        /// <summary>
        /// Mirrors OnOpenClamp with TMCLCloseClamp, and its reply is handled by OnCloseClampReturn.
        /// </summary>
        private void OnCloseClamp()
        {
            try
            {
                LCLog.Debug("OnCloseClamp");

                SessionInsData.ClampMotorText += $"Close the clamp\n";

                CommandMessage commandMessage = new CommandMessage(CommandType.TMCLCloseClamp);
                commandMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ParamValue], VelocityParameter.Trim());
                commandMessage.TargetIPAddress = SessionInsData.IPAddress;

                _centralController.SendToInstrument(commandMessage);
            }
            catch (Exception excp)
            {
                LCLog.Error($"OnCloseClamp error: {excp.Message}", excp);
            }
        }

        private bool CanExecCommand()
        {
            return IsOpenOK;
        }

        /// <summary>
        /// The command ID is always sent, while type, motor and value are each added only when set.
        /// For example, ROL with value "100" sends command 54, motor 0 and value "100", with no
        /// type.
        /// </summary>
        private void OnExecCommand()
        {
            try
            {
                LCLog.Debug("OnExecCommand");

                // The log line uses CommandName as stored, including the trailing space in the ROR
                // entry.
                SessionInsData.ClampMotorText += $"Run command " + MySelectedCommand.CommandName + "\n";

                CommandMessage commandMessage = new CommandMessage(CommandType.TMCLRunCommand);
                commandMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ParamCommand], $"{MySelectedCommand.CommandId}");
                if (MySelectedType != null)
                {
                    commandMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ParamType], $"{MySelectedType.TypeId}");
                }
                if (MySelectedMotor != null)
                {
                    commandMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ParamMotor], $"{MySelectedMotor.MotorId}");
                }

                // Commands such as MST or GAP leave ValueParameter empty, so no value key is added
                // for them.
                if (ValueParameter != string.Empty)
                {
                    commandMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ParamValue], ValueParameter.Trim());
                }
                commandMessage.TargetIPAddress = SessionInsData.IPAddress;

                _centralController.SendToInstrument(commandMessage);
            }
            catch (Exception excp)
            {
                LCLog.Error($"OnExecCommand error: {excp.Message}", excp);
            }
        }

        #endregion


        #region Event development methods

        /// <summary>
        /// Looks the session up by the controller's ActiveInstrumentID and may set SessionInsData
        /// to null when no entry matches.
        /// </summary>
        protected void OnSelectedInstrumentChanged(Guid instrumentID)
        {
            SessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID == _centralController.ActiveInstrumentID);
        }

        /// <summary>
        /// Unlike the other reply handlers, this one updates IsOpenOK directly rather than through
        /// the dispatcher. On success it sends TMCLIsClamped, whose reply in OnIsClampedReturn sets
        /// the initial IsClamped state.
        /// </summary>
        protected void OnOpenDeviceReturn(bool bOK)
        {
            IsOpenOK = bOK;

            if (IsOpenOK)
            {
                CommandMessage s_commandMessage = new CommandMessage(CommandType.TMCLIsClamped);
                s_commandMessage.TargetIPAddress = SessionInsData.IPAddress;

                _centralController.SendToInstrument(s_commandMessage);
            }
        }

        protected void OnOpenClampReturn(bool bOK)
        {
            // BeginInvoke queues the update on the UI dispatcher at Render priority and returns at
            // once. A failure shows a toast and leaves IsClamped as it was.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                if (!bOK)
                {
                    ToastNotifications.ShowErrorToast("Unclamp Core failed! Make sure that the instrument door is closed or a cartridge is present.",false);
                    return;
                }

                IsClamped = false;
            }));
        }

        protected void OnCloseClampReturn(bool bOK)
        {
            // On success the clamp is recorded as closed; on failure the previous IsClamped value
            // is kept.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                if (!bOK)
                {
                    ToastNotifications.ShowErrorToast("Clamp Core failed! Make sure that the instrument door is closed or a cartridge is inserted.",false);
                    return;
                }

                IsClamped = true;
            }));

        }

        /// <summary>
        /// Only failures are reported to the user; a successful command reply produces no visible
        /// change.
        /// </summary>
        protected void OnCommandReturn(bool bOK)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                if (!bOK)
                {
                    ToastNotifications.ShowErrorToast("Clamp Command Execution failed!", false);
                }
            }));
        }

        /// <summary>
        /// IsBoolOK tells whether the state query itself succeeded, and IsClamped is applied only
        /// then; a failed query keeps the previous value.
        /// </summary>
        protected void OnIsClampedReturn((bool IsBoolOK, bool IsClamped) data)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                if (data.IsBoolOK)
                {
                    IsClamped = data.IsClamped;
                }
                
            }));

        }
        #endregion
    }
}
