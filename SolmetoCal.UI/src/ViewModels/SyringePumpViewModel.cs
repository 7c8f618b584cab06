/*
 * Drives a syringe pump page that opens the instrument's pump device and then sends init, read,
 * terminate and single pump commands through CentralControl. Opening is a round trip:
 * OnOpenCloseCommand sends the request, and the result returns as TecanOpenDeviceReturnEvent,
 * whose flag sets IsOpenOK. That one flag enables the four pump commands and disables the open
 * button. Pump and command choices come from fixed lists, and changing either one refills
 * CommandParameter from the instrument's stored syringe pump data. Each action appends a line to
 * the session's TecanPumpText and addresses its message to the session's IP address.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using BranoTro.DataModel;
using Prism.Regions;
using Prism.Events;
using log4net;
using BranoTro.CntControl;
using BranoTro.MessagingInterfaces;
using Prism.Commands;
using BranoTro.DataModel.Event;
using BranoTro.Common;
using BrineTo.DataModel;
using BranoTro.Common.UI;
using System.Linq.Expressions;
using Unity;

namespace SolmetoCal.UI.ViewModels
{
    /// <summary>
    /// CommandId serves twice: as the case key in UpdateCommandParameter and, cast to ParamsId, as
    /// the parameter key in OnExecCommand, so each ID must name a ParamsId entry.
    /// </summary>
    public class PumpCommand
    {
        public int CommandId { get; set; }
        public string CommandName { get; set; }
        public string CommandTooltip { get; set; }
    }

    /// <summary>
    /// PumpId is 1-based. UpdateCommandParameter subtracts one to index the pump data arrays, while
    /// OnExecCommand sends the ID unchanged.
    /// </summary>
    public class PumpType
    {
        public int PumpId { get; set; }
        public string PumpName { get; set; }
        public string CommandTooltip { get; set; }
    }

    public class SyringePumpViewModel : BaseViewModel
    {
        private readonly IRegionManager _regionManager;
        private CentralControl _centralController;
        private readonly ILog LCLog = LogManager.GetLogger("UI");

        private bool _isOpenOK;
        public bool IsOpenOK
        {
            get
            {
                return _isOpenOK;
            }
            // Every set also writes the inverse into EnableOpen, so the open button and the pump
            // commands are never enabled at the same time.
            set
            {
                SetProperty(ref _isOpenOK, value);
                EnableOpen = !_isOpenOK;
            }
        }

        private bool _enableOpen;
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
        public DelegateCommand InitAllPumps { get; set; }
        public DelegateCommand ReadAllCommand { get; set; }
        public DelegateCommand ExecButtonCommand { get; set; }
        public DelegateCommand TerminateAllCommand { get; set; }


        private string _openCloseButtonLabel = "Open";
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
            get { return UnityIoC.AppContainer.Resolve<CentralSystemData>(); }
        }

        private SessionInsData _sessionInsData;
        public SessionInsData SessionInsData
        {
            get
            {
                return _sessionInsData;
            }
            set { SetProperty(ref _sessionInsData, value); }
        }

        public MimeliaDeviceModel SelectedDevice { get; set; }

        private ObservableCollection<PumpCommand> pumpCommands = new ObservableCollection<PumpCommand>();
        public ObservableCollection<PumpCommand> PumpCommands
        {
            get { return pumpCommands; }
        }

        /// <summary>
        /// The setters of this property and SelectedPump compare references and refill
        /// CommandParameter instead of calling SetProperty. Picking the same item again therefore
        /// keeps any text the user typed.
        /// </summary>
        private PumpCommand _mySelectedItem;
        public PumpCommand MySelectedCommand
        {
            get
            {
                return _mySelectedItem;
            }
            set
            {
                if (_mySelectedItem != value)
                {
                    _mySelectedItem = value;
                    UpdateCommandParameter();
                }
            }
        }

        private PumpType _myPumpType;
        public PumpType SelectedPump
        {
            get
            {
                return _myPumpType;
            }
            set
            {
                if (_myPumpType != value)
                {
                    _myPumpType = value;
                    UpdateCommandParameter();
                }
            }
        }

        private ObservableCollection<PumpType> _pumpTypes = new ObservableCollection<PumpType>();
        public ObservableCollection<PumpType> PumpTypes
        {
            get { return _pumpTypes; }
        }

        /// <summary>
        /// Editable text that OnExecCommand sends as the command's value. UpdateCommandParameter
        /// prefills it whenever the selection changes.
        /// </summary>
        private string _cmdParameter;
        public string CommandParameter
        {
            get
            {
                return _cmdParameter;
            }
            set
            {
                SetProperty(ref _cmdParameter, value);
            }
        }


        public SyringePumpViewModel(IRegionManager regionManager) : base(regionManager)
        {
            Title = "Pump-Tecan";

            _regionManager = regionManager;

            _centralController = UnityIoC.AppContainer.Resolve<CentralControl>();

            // Each command observes one flag, so its button refreshes whenever that flag changes.
            // The four pump commands also pass a Can method that returns the same IsOpenOK.
            OpenCloseButtonCommand = new DelegateCommand(OnOpenCloseCommand)
                .ObservesCanExecute(() => EnableOpen);

            InitAllPumps = new DelegateCommand(OnInitPump, CanInitPump)
                .ObservesCanExecute(() => IsOpenOK);

            ReadAllCommand = new DelegateCommand(OnReadPump, CanReadPump)
                .ObservesCanExecute(() => IsOpenOK);

            ExecButtonCommand = new DelegateCommand(OnExecCommand, CanExecCommand)
                .ObservesCanExecute(() => IsOpenOK);

            TerminateAllCommand = new DelegateCommand(OnTerminateCommand, CanTerminateAll)
                .ObservesCanExecute(() => IsOpenOK);

            EventAggregator.GetEvent<TecanOpenDeviceReturnEvent>().Subscribe(OnOpenDeviceReturn);
            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Subscribe(OnSelectedInstrumentChanged);

            // Set explicitly even though the field already starts false, because the setter turns
            // EnableOpen on as a side effect. Without this line the open button would start
            // disabled.
            IsOpenOK = false;
            // Looked up before InitCommands so the first selections can fill CommandParameter from
            // this instrument's data.
            SessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID == _centralController.ActiveInstrumentID);

            InitCommands();

            LCLog.Debug("SyringePumpViewModel created");
        }

        public override void Destroy()
        {
            base.Destroy();
            EventAggregator.GetEvent<TecanOpenDeviceReturnEvent>().Unsubscribe(OnOpenDeviceReturn);
            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Unsubscribe(OnSelectedInstrumentChanged);
        }

        private void InitCommands()
        {
            pumpCommands.Add(new PumpCommand() { CommandId = 41, CommandName = "Aspirate UL", CommandTooltip = "tooltip" });
            pumpCommands.Add(new PumpCommand() { CommandId = 40, CommandName = "Dispense UL", CommandTooltip = "tooltip" });
            pumpCommands.Add(new PumpCommand() { CommandId = 36, CommandName = "Query", CommandTooltip = "tooltip" });
            pumpCommands.Add(new PumpCommand() { CommandId = 29, CommandName = "Set Backlash", CommandTooltip = "tooltip" });
            pumpCommands.Add(new PumpCommand() { CommandId = 30, CommandName = "Set Pump Position", CommandTooltip = "tooltip" });
            pumpCommands.Add(new PumpCommand() { CommandId = 31, CommandName = "Set Top Speed", CommandTooltip = "tooltip" });
            pumpCommands.Add(new PumpCommand() { CommandId = 32, CommandName = "Set Top Speed UL Per Min", CommandTooltip = "tooltip" });
            pumpCommands.Add(new PumpCommand() { CommandId = 33, CommandName = "Set Valve Position Bypass", CommandTooltip = "tooltip" });
            pumpCommands.Add(new PumpCommand() { CommandId = 34, CommandName = "Set Valve Position Input", CommandTooltip = "tooltip" });
            pumpCommands.Add(new PumpCommand() { CommandId = 35, CommandName = "Set Valve Position Output", CommandTooltip = "tooltip" });

            _pumpTypes.Add(new PumpType() { PumpId = 1, PumpName = "Pump 1" });
            _pumpTypes.Add(new PumpType() { PumpId = 2, PumpName = "Pump 2" });

            // The pump is selected before the command, so the first UpdateCommandParameter call
            // finds no command and clears the text. The second call, from MySelectedCommand, fills
            // it: Pump 1 with Aspirate UL (41) gives the text of positionUL[0].
            SelectedPump = _pumpTypes[0];

            MySelectedCommand = pumpCommands[0];
        }

        /// <summary>
        /// A missing selection, session or pump data blanks the text. Otherwise the command chooses
        /// the array and the pump chooses the element: Pump 2 with Set Top Speed (31) gives index 1
        /// and the text of topSpeed[1]. The three valve commands share valvePosition, and both
        /// volume commands share positionUL. Query (36) has no case, so it leaves the previous text
        /// in place. This runs only on a selection change, not when pump data is refreshed.
        /// </summary>
        private void UpdateCommandParameter()
        {
            if (SelectedPump == null || MySelectedCommand == null || SessionInsData == null || SessionInsData.TheSyringePumpData == null)
            {
                CommandParameter = "";
                return;
            }

            int index = SelectedPump.PumpId - 1;
            var data = SessionInsData.TheSyringePumpData;
            switch (MySelectedCommand.CommandId)
            {
                case 29:
                    CommandParameter = $"{data.backlash[index]}";
                    break;
                case 30:
                    CommandParameter = $"{data.position[index]}";
                    break;
                case 31:
                    CommandParameter = $"{data.topSpeed[index]}";
                    break;
                case 32:
                    CommandParameter = $"{data.topSpeedUlPerMin[index]}";
                    break;
                case 33:
                case 34:
                case 35:
                    CommandParameter = $"{data.valvePosition[index]}";
                    break;
                case 40:
                case 41:
                    CommandParameter = $"{data.positionUL[index]}";
                    break;
            }
        }

        private void OnOpenCloseCommand()
        {
            try
            {
                // Checked before anything is logged or sent, so an unconnected instrument gets
                // only a warning toast. The reply arrives later through OnOpenDeviceReturn, which
                // sets IsOpenOK.
                if (SessionInsData == null || !SessionInsData.IsConnected)
                {
                    ToastNotifications.ShowWarningToast("Please connect instrument first.", true);
                    return;
                }

                LCLog.Debug("OnOpenCloseCommand");
                // The log line is built from the button's current label followed by " Device".
                SessionInsData.TecanPumpText += OpenCloseButtonLabel + " Device\n";

                var message = new CommandMessage(CommandType.cmdOpenCloseTecan);
                message.TargetIPAddress = SessionInsData.IPAddress;

                this._centralController.SendToInstrument(message);

            }
            catch (Exception e)
            {
                LCLog.Error("OnInitDIO error: " + e.Message, e);
            }
        }

        private bool CanInitPump()
        {
            return IsOpenOK;
        }

        private void OnInitPump()
        {
            try
            {
                LCLog.Debug("OnInitPump");
                SessionInsData.TecanPumpText += "OnInitPump:\n";

                var message = new CommandMessage(CommandType.cmdInitPump);
                message.TargetIPAddress = SessionInsData.IPAddress;

                this._centralController.SendToInstrument(message);

            }
            catch (Exception e)
            {
                LCLog.Error("OnInitPump error: " + e.Message, e);
            }
        }

        private bool CanReadPump()
        {
            return IsOpenOK;
        }

        private void OnReadPump()
        {
            try
            {
                LCLog.Debug("OnReadPump");
                SessionInsData.TecanPumpText += "Read all pump data\n";

                var message = new CommandMessage(CommandType.cmdReadPumpData);
                message.TargetIPAddress = SessionInsData.IPAddress;

                this._centralController.SendToInstrument(message);

            }
            catch (Exception e)
            {
                LCLog.Error("OnReadPump error: " + e.Message, e);
            }
        }

        private bool CanExecCommand()
        {
            return IsOpenOK;
        }

        /// <summary>
        /// The message carries two parameters: the 1-based pump number under the pump-index key,
        /// and CommandParameter under the key whose ParamsId equals the command's ID. Aspirate UL
        /// on Pump 1 thus sends "1" and the prefilled or edited text under ParamsId 41.
        /// </summary>
        private void OnExecCommand()
        {
            try
            {
                LCLog.Debug("OnExecCommand");
                SessionInsData.TecanPumpText += "Run command " + MySelectedCommand.CommandName + "\n";

                var message = new CommandMessage(CommandType.cmdPumpExec);
                message.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PumpIndex_26], $"{SelectedPump.PumpId}");
                message.CommandParams.Add(ApiConstants.apiKeys[(ParamsId)MySelectedCommand.CommandId], CommandParameter);
                message.TargetIPAddress = SessionInsData.IPAddress;

                this._centralController.SendToInstrument(message);

            }
            catch (Exception e)
            {
                LCLog.Error("OnWriteDIO error: " + e.Message, e);
            }
        }

        /// <summary>
        /// Writes to MimeliaMotorText rather than TecanPumpText, and asks CentralControl for the
        /// device list of the instrument's address directly instead of building a CommandMessage.
        /// </summary>
        void GetDeviceList()
        {
            try
            {
                LCLog.Debug("GetDeviceList");
                SessionInsData.MimeliaMotorText += "Get devices list\n";

                _centralController.GetDeviceList(SessionInsData.IPAddress);

            }
            catch (Exception e)
            {
                LCLog.Error("GetDeviceList error: " + e.Message, e);
            }
        }

        private bool CanTerminateAll()
        {
            return IsOpenOK;
        }

        /// <summary>
        /// Sends a terminate request with no parameters. As in the other handlers, any exception is
        /// logged rather than shown.
        /// </summary>
        private void OnTerminateCommand()
        {
            try
            {
                LCLog.Debug("OnTerminateCommand");
                SessionInsData.TecanPumpText += "OnTerminate all move command \n";

                var message = new CommandMessage(CommandType.cmdTerminatePump);
                message.TargetIPAddress = SessionInsData.IPAddress;

                this._centralController.SendToInstrument(message);

            }
            catch (Exception e)
            {
                LCLog.Error("OnTerminateCommand error: " + e.Message, e);
            }
        }

        /// <summary>
        /// The Guid argument is ignored; the record is found by the controller's active instrument,
        /// or is null if none matches. CommandParameter is not refilled here.
        /// </summary>
        protected void OnSelectedInstrumentChanged(Guid instrumentID)
        {
            SessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID == _centralController.ActiveInstrumentID);
        }

        /// <summary>
        /// Receives the open result. IsOpenOK's setter then flips EnableOpen, and through
        /// ObservesCanExecute it switches every pump command on or off.
        /// </summary>
        protected void OnOpenDeviceReturn(bool bOK)
        {
            IsOpenOK = bOK;
        }
    }
}
