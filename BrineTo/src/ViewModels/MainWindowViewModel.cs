/*
 * Runs the main window: a Prism view model that keeps the header fields, the Next/OK button and
 * the notification banner in step with three sources. Property changes on the shared
 * InstrumentData set the instrument name, the title, the connection flag and the status text for
 * each state. Protocol-engine events show, hide or relabel the Next button and the header.
 * Scheduled-task events from the event aggregator set or clear the notification. OKCommand acts on
 * whichever state is current, and two view commands swap the content region between the instrument
 * view and the log view on the UI dispatcher.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Unity;
using System;
using System.ComponentModel;
using System.Reflection;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.Common.Strings.Properties;
using BrineTo.DataModel;
using BranoTro.Common.UI;
using BranoTro.Common.OS;
using BranoTro.Common;
using BranoTro.Common.Event;
using BranoTro.InsProtocol;
using BranoTro.Common.Extensions;
using BranoTro.Common.Strings;
using BranoTro.InsControl;
using BranoTro.MessagingInterfaces;
using BranoTro.ExceptionHandler;
using log4net;
using BrineTo.UI;
using BranoTro.Experiment;

namespace BrineTo.ViewModels
{
    public class MainWindowViewModel : BaseViewModel
    {
        #region Private members
        /// <summary>
        /// Kept from the constructor so that the view commands can navigate ContentRegion later.
        /// </summary>
        private readonly IRegionManager _regionManager;
        /// <summary>
        /// Shared logger named "UI"; OnOkCommand writes its failures here.
        /// </summary>
        public static readonly ILog LCLog = LogManager.GetLogger("UI");

        /// <summary>
        /// Resolved from the application container on every access instead of being stored, as are
        /// InstrumentData, InstrumentControl and ProtocolEngine below.
        /// </summary>
        private IEventAggregator EventAggregator => UnityIoC.AppContainer.Resolve<IEventAggregator>();
        private string _title = "BranoTro Instrument";
        private string _instrumentName = String.Empty;
        private bool _isStandardView = true;
        private bool _showInstrumentHeader = true;
        private bool _showNextButton;
        private bool _enableNextButton;
        private bool _showUsername;
        private Temperature _setPointTemperature;
        private bool _isConnected;
        private bool _showNotification;
        private string _nextButtonLabel = BranoTroStrings.NextButtonLabel;
        private string _notification = "";
        private bool _isSimulated;
        private bool _simulatedCatridge;
        private bool _simulatedDoorOpened;
        /// <summary>
        /// Holds the experiment name in effect when the test button went down, so that releasing
        /// the button can put it back.
        /// </summary>
        private string _prev_experiement_name = String.Empty;
        private string _experimentName = String.Empty;
        private string _operator = String.Empty;


        /// <summary>
        /// The same object the constructor subscribes to for PropertyChanged; the handler reads
        /// every displayed value back from it.
        /// </summary>
        public InstrumentData InstrumentData => UnityIoC.AppContainer.Resolve<InstrumentData>();


        public IInstrumentControl InstrumentControl => UnityIoC.AppContainer.Resolve<InstrumentControl>();

        public ProtocolEngine ProtocolEngine => UnityIoC.AppContainer.Resolve<ProtocolEngine>();

        #endregion
        #region Public Properties        
        /// <summary>
        /// Read-only and set once in the constructor from the localized strings.
        /// </summary>
        public string StartedByLabel { get; }

        public string Title
        {
            get { return _title; }
            set
            {
                SetProperty(ref _title, value);
                OnPropertyChanged("Title");
            }
        }
        public string InstrumentName
        {
            get { return _instrumentName; }
            set
            {
                SetProperty(ref _instrumentName, value);
            }
        }

        public string NextButtonLabel
        {
            get { return _nextButtonLabel; }
            set
            {
                SetProperty(ref _nextButtonLabel, value);
            }
        }

        public bool IsStandardView
        {
            get { return _isStandardView; }
            set
            {
                SetProperty(ref _isStandardView, value);
            }
        }

        public bool ShowInstrumentHeader
        {
            get => _showInstrumentHeader;
            set
            {
                SetProperty(ref _showInstrumentHeader, value);
                OnPropertyChanged("ShowInstrumentHeader");
            }
        }

        public bool ShowNextButton
        {
            get { return _showNextButton; }
            set
            {
                SetProperty(ref _showNextButton, value);
            }
        }

        /// <summary>
        /// Besides holding the flag, this is the only input to CanDoOK, so changing it must refresh
        /// the command's enabled state.
        /// </summary>
        public bool EnableNextButton
        {
            get { return _enableNextButton; }
            set
            {
                SetProperty(ref _enableNextButton, value);
                // Makes Prism re-query CanDoOK so a bound button greys out or enables as soon as
                // this flag flips.
                OKCommand.RaiseCanExecuteChanged();
            }
        }

        public bool ShowNotification
        {
            get { return _showNotification; }
            set
            {
                SetProperty(ref _showNotification, value);
                // ShowNotificationInView is computed from this property and Notification, so it
                // gets its own change notice whenever either input changes.
                RaisePropertyChanged("ShowNotificationInView");
            }
        }

        public string Notification
        {
            get { return _notification; }
            set
            {
                SetProperty(ref _notification, value);
                RaisePropertyChanged("ShowNotificationInView");
            }
        }

        /// <summary>
        /// True only when the banner is switched on and has text. For example, ShowNotification
        /// true with Notification null (after OnTasksCompleted) gives false.
        /// </summary>
        public bool ShowNotificationInView => ShowNotification && !string.IsNullOrEmpty(Notification);

        /// <summary>
        /// Three display properties are computed from this value, so each is re-announced after it
        /// changes.
        /// </summary>
        public Temperature SetPointTemperature
        {
            get => _setPointTemperature;
            set
            {
                SetProperty(ref _setPointTemperature, value);
                OnPropertyChanged("SetPointTemperatureFormatted");
                OnPropertyChanged("HasTemperatureIcon");
                OnPropertyChanged("TemperatureIconID");
            }
        }

        public string SetPointTemperatureFormatted => _setPointTemperature.GetDisplayName();

        public bool HasTemperatureIcon =>

            !string.IsNullOrEmpty(SetPointTemperature.GetIconID());

        public string TemperatureIconID =>

            SetPointTemperature.GetIconID();

        public string ExperimentName
        {
            get => _experimentName;
            set
            {
                SetProperty(ref _experimentName, value);
            }
        }

        public string Operator
        {
            get { return _operator; }
            set
            {
                SetProperty(ref _operator, value);
                // Derives ShowUsername from the new text: "" gives false, while the "-"
                // placeholder used for a run with no user gives true.
                ShowUsername = (_operator != String.Empty) && (_operator != null);
            }
        }

        public bool ShowUsername

        {
            get { return _showUsername; }
            set
            {
                SetProperty(ref _showUsername, value);

            }
        }

        public bool IsConnected
        {
            get { return _isConnected; }
            set
            {
                SetProperty(ref _isConnected, value);
            }
        }

        /// <summary>
        /// Its can-execute test reads EnableNextButton, which is why that setter raises
        /// CanExecuteChanged.
        /// </summary>
        public DelegateCommand OKCommand { get; set; }
        public DelegateCommand ShowStandardViewCommand { get; set; }
        public DelegateCommand ShowLogsViewCommand { get; set; }

        public bool IsSimulated
        {
            get
            {
                return _isSimulated;
            }
            set
            {
                SetProperty(ref _isSimulated, value);
                OnPropertyChanged("IsSimulated");
            }
        }
        /// <summary>
        /// Writes its backing field directly, then pushes the value into the simulated instrument
        /// data before asking InstrumentControl to re-check cartridge presence, so the check runs
        /// against the value just written.
        /// </summary>
        public bool SimulatedCatridgeIn
        {
            get
            {
                return _simulatedCatridge;
            }
            set
            {
                _simulatedCatridge = value;
                OnPropertyChanged("SimulatedCatridgeIn");
                InstrumentData.SimulatedInstrumentData.CartridgeInserted = value;
                InstrumentControl.ValidateDeviceState(DeviceOperation.CartridgePresent);
            }
        }

        /// <summary>
        /// Follows the same order as SimulatedCatridgeIn: store the value, update the simulated
        /// door flag, then re-validate door access.
        /// </summary>
        public bool SimulatedDoorOpened
        {
            get
            {
                return _simulatedDoorOpened;
            }
            set
            {
                _simulatedDoorOpened = value;
                OnPropertyChanged("SimulatedDoorOpened");
                InstrumentData.SimulatedInstrumentData.DoorOpened = value;
                InstrumentControl.ValidateDeviceState(DeviceOperation.DoorAccess);
            }
        }

        #endregion

        /// <summary>
        /// The commands are created before anything can raise CanExecuteChanged. The subscriptions
        /// come after the initial property values are set, so state changes from the instrument,
        /// the task scheduler and the protocol engine drive the window from then on.
        /// </summary>
        public MainWindowViewModel(IRegionManager regionManager) : base(regionManager)
        {

            _regionManager = regionManager;

            IsStandardView = true;
            StartedByLabel = BranoTroStrings.StartedByLabel;
            OKCommand = new DelegateCommand(OnOkCommand, CanDoOK);
            ShowStandardViewCommand = new DelegateCommand(OnShowStandardViewCommand, CanDoShowStandard);
            ShowLogsViewCommand = new DelegateCommand(OnShowLogsViewCommand, CanDoShowLogs);

            Title = "BrineTo - " + Assembly.GetEntryAssembly()?.GetName().Version.ToString();
            // From here on, InstrumentData_PropertyChanged is the main path by which instrument
            // state reaches the header fields.
            InstrumentData.PropertyChanged += InstrumentData_PropertyChanged;

            // The added event carries the banner text; completed and cleared both empty it.
            EventAggregator.GetEvent<TaskAddedToScheduleEvent>().Subscribe(OnTasksAdded);
            EventAggregator.GetEvent<ScheduledTasksCompletionEvent>().Subscribe(OnTasksCompleted);
            EventAggregator.GetEvent<ScheduledTasksClearedEvent>().Subscribe(OnTasksCleared);

            ConfigureProtocolEngine();
        }

        #region Protocol Override Section

        /// <summary>
        /// Routes every protocol lifecycle and step event to one handler, which rebuilds the Next
        /// button and header from the event arguments. Thermal and display events go to separate
        /// handlers that only touch the set-point temperature.
        /// </summary>
        private void ConfigureProtocolEngine()
        {
            ProtocolEngine.ActiveOperationChanged += ProtocolEngine_ProtocolUpdated;
            ProtocolEngine.ActiveStepChanged += ProtocolEngine_ProtocolUpdated;
            ProtocolEngine.ProtocolStarted += ProtocolEngine_ProtocolUpdated;
            ProtocolEngine.ProtocolCompleted += ProtocolEngine_ProtocolUpdated;
            ProtocolEngine.ProtocolCancelled += ProtocolEngine_ProtocolUpdated;
            ProtocolEngine.ProtocolErrored += ProtocolEngine_ProtocolUpdated;
            ProtocolEngine.ProtocolChanged += ProtocolEngine_ProtocolUpdated;
            ProtocolEngine.ThermalRegulationEnded += ProtocolEngine_ThermalRegulationEnded;
            ProtocolEngine.UpdateDisplayInformation += ProtocolEngine_UpdateDisplayInformation;
        }

        /// <summary>
        /// Resets the set point to Invalid once temperature control stops, which refreshes the
        /// formatted text and icon properties through the SetPointTemperature setter.
        /// </summary>
        private void ProtocolEngine_ThermalRegulationEnded(object sender, ProtocolEngineEventArgs e)
        {
            SetPointTemperature = Temperature.Invalid;
        }

        /// <summary>
        /// Only the temperature half of the tuple is used; the string is ignored.
        /// </summary>
        private void ProtocolEngine_UpdateDisplayInformation(object sender, (Temperature, string) data)
        {
            this.SetPointTemperature = data.Item1;
        }

        /// <summary>
        /// Rebuilds the Next button and the header from the event. With no protocol, only the
        /// header is forced visible and the button is left as it was. If a protocol is set but
        /// Operation is null, nothing changes at all.
        /// </summary>
        private void ProtocolEngine_ProtocolUpdated(object sender, ProtocolEngineEventArgs e)
        {

            if (e.InstrumentProtocol == null)
            {
                ShowInstrumentHeader = true;
                return;
            }

            if (e.Operation != null)
            {
                // NoOperation returns before any field is touched, so the button and header keep
                // whatever the previous operation left.
                if (e.Operation?.InterfaceID == ProtocolOperation.NoOperationInterfaceID)
                {
                    // Do nothing for NoOperation.
                    // Keep the current state.
                    return;
                }
                else
                {
                    // The button is shown only when the next command is marked as handled on the
                    // instrument; a missing NextCommand counts as false and hides and disables it.
                    if (e.Operation.NextCommand?.OnInstrument ?? false)
                    {
                        EnableNextButton = e.Operation.NextCommand.Enabled;
                        ShowNextButton = true;

                        // An operation that carries a warning relabels the button as Continue
                        // instead of Next.
                        if (!string.IsNullOrWhiteSpace(e.Operation.OperationWarning))
                        {
                            NextButtonLabel = BranoTroStrings.ContinueButtonLabel;
                        }
                        else
                        {
                            NextButtonLabel = BranoTroStrings.NextButtonLabel;
                        }
                    }
                    else
                    {
                        EnableNextButton = false;
                        ShowNextButton = false;
                    }

                    // Only the sample-dispensing operation hides the instrument header; every
                    // other operation shows it.
                    if (e.Operation.InterfaceID == "DISPENSE_SAMPLES")
                    {
                        ShowInstrumentHeader = false;
                    }
                    else
                    {
                        ShowInstrumentHeader = true;
                    }
                }

            }
        }

        #endregion Protocol Override Section

        #region Event Handlers

        /// <summary>
        /// Runs on every InstrumentData property change, whatever the property. The name and the
        /// connection flag are recomputed each time; the other blocks react only to their own
        /// property name, and any state not listed below leaves the status fields untouched.
        /// </summary>
        private void InstrumentData_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Falls back to the IP address only when the name is null; an empty name is shown as
            // empty.
            InstrumentName = InstrumentData.InstrumentName ?? InstrumentData.IPAddress;

            // After an address arrives, the title switches from the version-only form to
            // "<IPAddress> - <version>", and the simulated flag is read from the system
            // configuration.
            if (e.PropertyName == "IPAddress")
            {
                Title = InstrumentData.IPAddress + " - " + Assembly.GetEntryAssembly()?.GetName().Version.ToString();
                IsSimulated = InstrumentControl.SystemConfig.NI6001.IsSimulated;
            }

            // The test button takes over the Next button: pressing it saves the current experiment
            // name and shows a prompt with an enabled OK button. Releasing it hides the button and
            // restores the saved name.
            if (e.PropertyName == "TestButton")
            {
                if (InstrumentData.TestButton)
                {
                    _prev_experiement_name = ExperimentName;
                    ExperimentName = "Press Button";
                    ShowNextButton = true;
                    EnableNextButton = true;
                    NextButtonLabel = BranoTroStrings.OKButtonLabel;
                }
                else
                {
                    ShowNextButton = false;
                    ExperimentName = _prev_experiement_name;
                }
            }

            // A null ActiveExperiment leaves the previous name, operator and set point in place. A
            // missing user shows as "-" and a missing name as "Unknown".
            if (e.PropertyName == "ActiveExperiment")
            {
                if (InstrumentData.ActiveExperiment != null)
                {
                    ExperimentName = InstrumentData.ActiveExperiment.ExperimentName ?? "Unknown";
                    Operator = String.IsNullOrEmpty(InstrumentData.ActiveExperiment.User) ? "-" : InstrumentData.ActiveExperiment.User;
                    SetPointTemperature = InstrumentData.ActiveExperiment.RunTemperature;
                }
            }


            // Connected is the default; only an explicit Disconnected server state clears it.
            this.IsConnected = true;
            if (InstrumentData.ServerConnectionState == ConnectionState.Disconnected)
            {
                this.IsConnected = false;
            }

            // Maps each instrument state to status text and button/banner visibility. Most states
            // clear the operator and the set point, but Unknown leaves the button, banner and
            // header as they were.
            if (e.PropertyName == "InstrumentState")
            {
                if (InstrumentData.InstrumentState == DataModel.InstrumentState.Initializing)
                {
                    SetPointTemperature = Temperature.Invalid;
                    ExperimentName = BranoTroStrings.STATUS_Initializing;
                    Operator = String.Empty;
                    ShowNextButton = false;
                    ShowNotification = false;
                }
                else if (InstrumentData.InstrumentState == DataModel.InstrumentState.PostRunHeating)
                {
                    ExperimentName = BranoTroStrings.STATUS_PostRunHeating;
                    Operator = String.Empty;
                    ShowNextButton = false;
                    ShowNotification = true;
                }
                else if (InstrumentData.InstrumentState == DataModel.InstrumentState.RunningScheduledTasks)
                {
                    ExperimentName = BranoTroStrings.STATUS_RunningScheduledTasks;
                    Operator = String.Empty;
                    ShowNextButton = false;
                    ShowNotification = false;
                }
                else if (InstrumentData.InstrumentState == DataModel.InstrumentState.Idle)
                {
                    SetPointTemperature = Temperature.Invalid;
                    ExperimentName = BranoTroStrings.STATUS_Ready;
                    Operator = String.Empty;
                    ShowNextButton = false;
                    ShowInstrumentHeader = true;
                    ShowNotification = true;
                }
                else if (InstrumentData.InstrumentState == DataModel.InstrumentState.RequiresCoreCalibration)
                {
                    SetPointTemperature = Temperature.Invalid;
                    ExperimentName = BranoTroStrings.STATUS_RequireCoreCalibration;
                    Operator = String.Empty;
                    ShowNextButton = false;
                    ShowInstrumentHeader = true;
                    ShowNotification = false;
                }
                else if (InstrumentData.InstrumentState == DataModel.InstrumentState.RequiresOpticalCalibration)
                {
                    SetPointTemperature = Temperature.Invalid;
                    ExperimentName = BranoTroStrings.STATUS_RequireOpticalCalibration;
                    Operator = String.Empty;
                    ShowNextButton = false;
                    ShowInstrumentHeader = true;
                    ShowNotification = false;
                }
                else if (InstrumentData.InstrumentState == DataModel.InstrumentState.Error)
                {
                    SetPointTemperature = Temperature.Invalid;
                    ExperimentName = BranoTroStrings.STATUS_Errored;
                    Operator = String.Empty;
                    // The reboot button appears only for fatal errors, although it is enabled for
                    // any error, so OnOkCommand's reboot branch is reachable only through a fatal
                    // error.
                    ShowNextButton = InstrumentData.ErrorSeverity == ErrorSeverities.Fatal;
                    NextButtonLabel = BranoTroStrings.RebootButtonLabel;
                    EnableNextButton = true;
                    ShowNotification = false;
                    // Forces the instrument view back into the content region so the error status
                    // is visible even if the log view was open.
                    OnShowStandardViewCommand();
                }
                else if (InstrumentData.InstrumentState == DataModel.InstrumentState.Unknown)
                {
                    SetPointTemperature = Temperature.Invalid;
                    ExperimentName = "Unknown";
                    Operator = String.Empty;
                }
                else if (InstrumentData.InstrumentState == DataModel.InstrumentState.CheckLocking)
                {
                    ExperimentName = String.Empty;
                    Operator = String.Empty;

                    ShowNextButton = true;
                    ShowNotification = false;
                    EnableNextButton = true;
                    NextButtonLabel = BranoTroStrings.UnlockedButtonLabel;
                }
                else if (InstrumentData.InstrumentState == DataModel.InstrumentState.Running)
                {
                    if (InstrumentData.ActiveExperiment != null)
                    {
                        ExperimentName = InstrumentData.ActiveExperiment.ExperimentName ?? "Unknown";
                        Operator = String.IsNullOrEmpty(InstrumentData.ActiveExperiment.User) ? "-" : InstrumentData.ActiveExperiment.User;
                        SetPointTemperature = InstrumentData.ActiveExperiment.RunTemperature;

                    }
                    ShowNotification = false;
                }
            }
            else if (e.PropertyName == "ConnectedApplication")
            {
                if (InstrumentData.ConnectedApplication == BranoTroApplicationType.DebugCommandConsole)
                {
                    OnShowLogsViewCommand();
                }
            }
        }

        #endregion



        #region Event Commands
        /// <summary>
        /// Mirrors EnableNextButton, so the OK command runs only while the Next button is enabled.
        /// </summary>
        private bool CanDoOK()
        {
            return EnableNextButton;
        }

        private bool CanDoShowStandard()
        {
            return true;
        }

        private bool CanDoShowLogs()
        {
            return true;
        }

        /// <summary>
        /// Picks the first matching case in a fixed order: lock check, then error reboot, then the
        /// active protocol step, then the test button. So a test-button press during a protocol
        /// goes to the protocol branch. Any exception is logged and swallowed.
        /// </summary>
        private void OnOkCommand()
        {
            try
            {
                if (InstrumentData.InstrumentState == DataModel.InstrumentState.CheckLocking)
                {
                    // Confirming the lock check moves the instrument on to initialization.
                    InstrumentData.InstrumentState = DataModel.InstrumentState.Initializing;
                }
                else if (InstrumentData.InstrumentState == DataModel.InstrumentState.Error)
                {
                    // Scheduled tasks are saved and cleared before the reboot is requested.
                    InstrumentControl.SaveAndClearScheduledTasks();

                    // Asks Windows to restart the machine after a 5-second delay.
                    var process = System.Diagnostics.Process.Start("shutdown.exe", "-r -t 5");
                }
                else if (InstrumentData.ActiveExperiment?.Protocol != null)
                {
                    ProtocolOperation operation = InstrumentData.ActiveExperiment.Protocol.GetActiveProtocolOperation();

                    // A protocol with no active operation makes the press a no-op.
                    if (operation == null)
                        return;

                    // A command that is missing or disabled sends nothing. Otherwise a continue
                    // request naming the operation's GUID goes to the instrument at its current IP
                    // address.
                    if (operation.NextCommand?.Enabled ?? false)
                    {
                        CommandMessage request = new CommandMessage(CommandType.CONTINUE_INSTRUMENT_PROTOCOL);
                        request.CommandParams.Add(ApiConstants.apiKeys[ParamsId.OPERATION_ID], operation.GUID.ToString());
                        request.TargetIPAddress = InstrumentData.IPAddress;

                        InstrumentControl.RunActions(request);
                    }
                }
                else if (InstrumentData.TestButton)
                {
                    // Records the press for whatever watches TestButtonPressed and hides the
                    // button until the next prompt.
                    ExperimentName = "Button Pressed";
                    ShowNextButton = false;
                    InstrumentData.TestButtonPressed = true;
                }
            }
            catch (Exception er)
            {
                string error = "Fail to run Next command.\n" + er.Message;
                LCLog.Error(error, er);
            }

        }

        /// <summary>
        /// Queues the navigation on the UI dispatcher at Render priority, so it runs on the UI
        /// thread after this call returns. IsStandardView is set first, in the same queued action,
        /// so bindings see the view flag change with the navigation.
        /// </summary>
        private void OnShowStandardViewCommand()
        {
            try
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
                {
                    IsStandardView = true;
                    _regionManager.RequestNavigate(RegionNames.ContentRegion, "InstrumentView");
                }));
            }
            catch (Exception er)
            {
                string error = "Fail to run Show Standard View command.\n" + er.Message;
            }
        }

        /// <summary>
        /// Works like the standard-view command but clears IsStandardView and navigates to the
        /// central control (log) view.
        /// </summary>
        private void OnShowLogsViewCommand()
        {
            try
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
                {
                    IsStandardView = false;
                    _regionManager.RequestNavigate(RegionNames.ContentRegion, "CentralControl");
                }));

            }
            catch (Exception er)
            {
                string error = "Fail to run Show Logs View command.\n" + er.Message;
            }
        }

        private void OnTasksAdded(string notification)
        {
            Notification = notification;
        }

        /// <summary>
        /// Setting null makes ShowNotificationInView false, hiding the banner without touching
        /// ShowNotification.
        /// </summary>
        private void OnTasksCompleted()
        {
            Notification = null;
        }

        private void OnTasksCleared()
        {
            Notification = null;
        }

        #endregion

    }
}
