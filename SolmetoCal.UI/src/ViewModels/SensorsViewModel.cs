/*
 * Runs the component commissioning tests for one connected instrument: the door and cartridge
 * sensors, the status LED, the LCD backlight and responsiveness, the clamp, the chassis fan and
 * the blower fan. Every test command is gated on one shared CanDoTest flag. Each test flips the
 * flag off when it starts and back on when it ends, so only one test runs at a time and the page
 * will not close while one is running. Requests go to the instrument through the central
 * controller, and replies come back as aggregator events whose handlers post onto the UI
 * dispatcher and advance small per-test state flags. A finished test asks for a username and
 * comment and stores a result record built from the instrument's serial, name, core serial and
 * software version. OnInitialize has to succeed first, because it loads the blower fan protocol
 * and opens the test gate.
 */
using BranoTro.Common.DataModel;
using BranoTro.Common.UI;
using BranoTro.DataModel.Event;
using BranoTro.MessagingInterfaces;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Unity;
using Unity.Resolution;

using MB = System.Windows.MessageBoxImage;

using BranoTro.Common;
using BranoTro.Common.OS;

using static SolmetoCal.UI.Extensions.DialogServiceExtensions;
using SolmetoCal.Controls;
using BranoTro.CntControl;
using BranoTro.DataModel;
using SolmetoCal.DataModel.Results;
using System.Windows.Forms;
using Label = System.Windows.Forms.Label;
using Timer = System.Windows.Forms.Timer;
using Color = System.Drawing.Color;
using AnchorStyles = System.Windows.Forms.AnchorStyles;
using Application = System.Windows.Application;
using SolmetoCal.UI.ViewModels.Calibration;
using BrineTo.DataModel;

namespace SolmetoCal.UI.ViewModels
{
    /// <summary>
    /// Test state lives in plain fields. Most reply handlers change it only inside
    /// Dispatcher.BeginInvoke callbacks. The brightness reply is the exception: it runs where it is
    /// published and only stores one int.
    /// </summary>
    public class SensorsViewModel : BaseCalibrationViewModel
    {
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Resolved from the container in the constructor and read only by OnInitialize, to load
        /// the blower fan page parameters.
        /// </summary>
        private CalManager _calManager;
        #region Private data members
        /// <summary>
        /// True from the start of the clamp test until SaveClampResults or a start-up exception
        /// clears it. Clamp replies that arrive while it is false are ignored.
        /// </summary>
        private bool _commissioningTesting = false;
        /// <summary>
        /// _testingOpening and _testingClosing are the two phases of the door test. Opening is set
        /// when the user is asked to open the door, and closing is set once the open reading has
        /// been confirmed. With both false, door replies only update DoorStateSensor.
        /// </summary>
        private bool _testingOpening = false;
        private bool _testingClosing = false;
        /// <summary>
        /// _testingIn and _testingOut play the same roles for the cartridge test: insert first,
        /// then remove.
        /// </summary>
        private bool _testingIn = false;
        private bool _testingOut = false;
        /// <summary>
        /// Running AND of every clamp reply in the current test. It starts true and
        /// SaveClampResults sets it back to true, so each run begins from a pass.
        /// </summary>
        private bool _clampTestResult = true;
        /// <summary>
        /// Record which clamp direction has succeeded. The clamp test saves once both are set, or
        /// as soon as any step fails.
        /// </summary>
        private bool _testingClampOpenDone = false;
        private bool _testingClampCloseDone = false;
        
        /// <summary>
        /// Idle button captions, keyed by the same test names that ToggleButtonLabel switches on. A
        /// test restores its caption from here when it ends. Indexing a name that is not in the
        /// table throws KeyNotFoundException.
        /// </summary>
        private static Dictionary<string, string> _defaultButtonLabels = new Dictionary<string, string> {
            { "Door", "Test Door" },
            { "Cartridge", "Test Cartridge" },
            { "Brightness", "Test Brightness" },
            { "Responsiveness", "Test Responsiveness" },
            { "LED", "Test" },
            { "Clamp", "Test" },
            { "Fan", "Test" },
            { "BlowerFan", "Test" }
        };

        /// <summary>
        /// The IsInitialized setter keeps these two opposite, so the Initialize command is enabled
        /// only until initialization succeeds.
        /// </summary>
        private bool _isInitialized;
        private bool _enableInit;

        /// <summary>
        /// Last sensor states reported by the instrument. They stay Invalid until the first reply
        /// arrives.
        /// </summary>
        private DoorState _DoorState = DoorState.Invalid;
        private CartridgeState _CartridgeState = CartridgeState.Invalid;

        private string _ProgressTitle = "";


        private string _doorLabel;
        private string _cartridgeLabel;
        private string _clampLabel;
        private string _fanLabel;
        private string _blowerFanLabel;
        /// <summary>
        /// Protocol read from the JSON file named in the BlowerFanTestParameters page parameters.
        /// OnInitialize stops before opening the test gate while this is null.
        /// </summary>
        private TemperatureControlProtocol _blowerFanProtocol;
        private string _blowerFanTestProgress = "";
        /// <summary>
        /// True from the blower fan test start until its completion event has been handled.
        /// </summary>
        private bool _blowerFanTesting = false;
        private string _ledLabel;
        private string _brightnessLabel;
        private string _responsivenessLabel;

        /// <summary>
        /// Backlight level from the last successful brightness reply, and -1 until one arrives. The
        /// brightness test sends this value back at its end to restore the screen.
        /// </summary>
        private int _startingBrightness = -1;

        private static Timer popupTimer = new Timer();
        #endregion

        #region Observer Properties
        /// <summary>
        /// Setting this also drives EnableInit to the opposite value. The constructor sets it
        /// false, so the Initialize command starts out enabled.
        /// </summary>
        public bool IsInitialized
        {
            get => _isInitialized;
            set
            {
                SetProperty(ref _isInitialized, value);
                EnableInit = !_isInitialized;
            }
        }
        public bool EnableInit
        {
            get => _enableInit;
            set => SetProperty(ref _enableInit, value);
        }

        public DelegateCommand InitializeCommand { get; set; }


        /// <summary>
        /// All read and test commands observe CanDoTest. They are therefore disabled together
        /// before initialization and while any test is running.
        /// </summary>
        public DelegateCommand ReadDoorCommand { get; set; }
        public DelegateCommand ReadCrtgCommand { get; set; }
        public DelegateCommand TestDoorCommand { get; set; }
        public DelegateCommand TestCartridgeCommand { get; set; }
        public DelegateCommand TestLEDCommand { get; set; }
        public DelegateCommand TestBrightnessCommand { get; set; }
        public DelegateCommand TestResponsivenessCommand { get; set; }
        public DelegateCommand TestClampCommand { get; set; }
        public DelegateCommand TestFanCommand { get; set; }
        public DelegateCommand TestBlowerFanCommand { get; set; }

        /// <summary>
        /// Bound sensor readout. It is updated on every door reply, whether a test is running or
        /// not.
        /// </summary>
        public DoorState DoorStateSensor
        {
            get => _DoorState;
            set => SetProperty(ref _DoorState, value);
        }
        public CartridgeState CartridgeStateSensor
        {
            get => _CartridgeState;
            set => SetProperty(ref _CartridgeState, value);
        }
        public string ProgressTitle
        {
            get => _ProgressTitle;
            set => SetProperty(ref _ProgressTitle, value);
        }
        public string DoorLabel
        {
            get => _doorLabel;
            set => SetProperty(ref _doorLabel, value);
        }
        public string CartridgeLabel
        {
            get => _cartridgeLabel;
            set => SetProperty(ref _cartridgeLabel, value);
        }
        public string ClampLabel
        {
            get => _clampLabel;
            set => SetProperty(ref _clampLabel, value);
        }
        public string FanLabel
        {
            get => _fanLabel;
            set => SetProperty(ref _fanLabel, value);
        }
          public string BlowerFanLabel
        {
            get => _blowerFanLabel;
            set => SetProperty(ref _blowerFanLabel, value);
        }
        /// <summary>
        /// Shows a starting message, then the name of the next protocol step as steps complete,
        /// then the completion status of the run.
        /// </summary>
        public string BlowerFanTestProgress
        {
            get => _blowerFanTestProgress;
            set => SetProperty(ref _blowerFanTestProgress, value);
        }
        public string LEDLabel
        {
            get => _ledLabel;
            set => SetProperty(ref _ledLabel, value);
        }
        public string BrightnessLabel
        {
            get => _brightnessLabel;
            set => SetProperty(ref _brightnessLabel, value);
        }
        public string ResponsivenessLabel
        {
            get => _responsivenessLabel;
            set => SetProperty(ref _responsivenessLabel, value);
        }
        #endregion
        /// <summary>
        /// Private gate behind every read and test command. Tests change it only through
        /// ToggleButtonEnable, so each start has to be matched by exactly one end for the buttons
        /// to come back.
        /// </summary>
        private bool CanDoTest
        {
            get => _canDoTest;
            set => SetProperty(ref _canDoTest, value);
        }
        private bool _canDoTest;
        /// <summary>
        /// Modal WinForms window shown during the LCD responsiveness test while the user presses OK
        /// on the instrument screen. The same instance is reused for every run and is hidden when
        /// the result event arrives.
        /// </summary>
        private Form popupDisplay = new Form
        {
            Text = "LCD Responsiveness Commissioning Test",
            ShowIcon = false,
            BackColor = Color.White,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimizeBox = false,
            MaximizeBox = false,
            StartPosition = FormStartPosition.CenterParent
        };

        /// <summary>
        /// Instruction text placed inside popupDisplay. Fill docking plus padding lets the
        /// auto-sizing window grow around the text.
        /// </summary>
        private Label label = new Label
        {
            Text = "Press the OK button on the LCD screen.",
            Anchor = AnchorStyles.None,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Dock = DockStyle.Fill,
            AutoSize = true,
            Padding = new System.Windows.Forms.Padding(20)
        };

        /// <summary>
        /// Resolves the calibration manager and central controller from the application container,
        /// builds the commands, sets the idle captions and subscribes to the instrument reply
        /// events. SessionInsData becomes the entry in SystemData.ListInsData whose InstrumentID
        /// matches the controller's active instrument. It is null when none matches, and
        /// OnInitialize then declines to start.
        /// </summary>
        public SensorsViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager)
        {
            _calManager = (CalManager)UnityIoC.AppContainer.Resolve(typeof(CalManager), new ResolverOverride[] { });

            _dialogService = dialogService;

            Title = "Component Tests";

            _regionManager = regionManager;

            _centralController = (CentralControl)UnityIoC.AppContainer.Resolve(typeof(CentralControl), new ResolverOverride[] { });

            #region Command Initialization
            // ObservesCanExecute re-evaluates the command whenever the observed property raises a
            // change notification, which SetProperty does on each real change.
            InitializeCommand = new DelegateCommand(OnInitialize).ObservesCanExecute(() => EnableInit);

            ReadDoorCommand = new DelegateCommand(OnReadDoor).ObservesCanExecute(() => CanDoTest);
            ReadCrtgCommand = new DelegateCommand(OnReadCrtg).ObservesCanExecute(() => CanDoTest);
            TestDoorCommand = new DelegateCommand(OnTestDoor).ObservesCanExecute(() => CanDoTest);
            TestLEDCommand = new DelegateCommand(OnTestLED).ObservesCanExecute(() => CanDoTest);
            TestCartridgeCommand = new DelegateCommand(OnTestCartridge).ObservesCanExecute(() => CanDoTest);
            TestResponsivenessCommand = new DelegateCommand(OnResponsivenessTestCommand).ObservesCanExecute(() => CanDoTest);
            TestBrightnessCommand = new DelegateCommand(OnBrightnessTestCommand).ObservesCanExecute(() => CanDoTest);
            TestClampCommand = new DelegateCommand(OnClampTestCommand).ObservesCanExecute(() => CanDoTest);
            TestFanCommand = new DelegateCommand(OnFanTestCommand).ObservesCanExecute(() => CanDoTest);
            TestBlowerFanCommand = new DelegateCommand(OnBlowerFanTestCommand).ObservesCanExecute(() => CanDoTest);

            // Captions are written to the backing fields rather than the properties, so no change
            // notifications are raised while the object is still being built.
            _doorLabel = _defaultButtonLabels["Door"];
            _cartridgeLabel = _defaultButtonLabels["Cartridge"];
            _clampLabel = _defaultButtonLabels["Clamp"];
            _fanLabel = _defaultButtonLabels["Fan"];
            _blowerFanLabel = _defaultButtonLabels["BlowerFan"];
            _ledLabel = _defaultButtonLabels["LED"];
            _brightnessLabel = _defaultButtonLabels["Brightness"];
            _responsivenessLabel = _defaultButtonLabels["Responsiveness"];
            #endregion

            // Each subscription made here is removed in Destroy. The handlers post their work to
            // the UI dispatcher themselves, so they do not depend on the thread the event is
            // published on.
            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Subscribe(OnSelectedInstrumentChanged);
            EventAggregator.GetEvent<DoorStateReturnEvent>().Subscribe(OnDoorStateReturn);
            EventAggregator.GetEvent<CartridgeStateReturnEvent>().Subscribe(OnCartridgeStateReturn);
            EventAggregator.GetEvent<LCDTestResponsivenessReturnEvent>().Subscribe(OnTestResponsivenessReturn);
            EventAggregator.GetEvent<LCDBrightnessPercentReturnEvent>().Subscribe(OnGetBrightnessReturn);
            EventAggregator.GetEvent<ClampOpenClampReturnEvent>().Subscribe(OnClampOpenReturn);
            EventAggregator.GetEvent<ClampCloseClampReturnEvent>().Subscribe(OnClampCloseReturn);
            EventAggregator.GetEvent<IsClampedReturnEvent>().Subscribe(GetClampStateReturn);
            // subscribe to TEC protocol step completion events so blower fan test progress can be updated
            EventAggregator.GetEvent<TecRunProtocolStepCompletionReturnEvent>().Subscribe(OnProtocolStepCompletionReturn);
            EventAggregator.GetEvent<TecRunProtocolCompletionReturnEvent>().Subscribe(OnProtocolCompletionReturn);

            // Goes through the setter, so this also enables the Initialize command.
            IsInitialized = false;

            SessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID == _centralController.ActiveInstrumentID);
            LCLog.Debug("SensorsViewModel created");
        }

        /// <summary>
        /// Removes the same ten subscriptions the constructor made, so the aggregator stops calling
        /// into a destroyed page.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();

            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Unsubscribe(OnSelectedInstrumentChanged);
            EventAggregator.GetEvent<DoorStateReturnEvent>().Unsubscribe(OnDoorStateReturn);
            EventAggregator.GetEvent<CartridgeStateReturnEvent>().Unsubscribe(OnCartridgeStateReturn);
            EventAggregator.GetEvent<LCDTestResponsivenessReturnEvent>().Unsubscribe(OnTestResponsivenessReturn);
            EventAggregator.GetEvent<LCDBrightnessPercentReturnEvent>().Unsubscribe(OnGetBrightnessReturn);
            EventAggregator.GetEvent<ClampOpenClampReturnEvent>().Unsubscribe(OnClampOpenReturn);
            EventAggregator.GetEvent<ClampCloseClampReturnEvent>().Unsubscribe(OnClampCloseReturn);
            EventAggregator.GetEvent<IsClampedReturnEvent>().Unsubscribe(GetClampStateReturn);
            EventAggregator.GetEvent<TecRunProtocolStepCompletionReturnEvent>().Unsubscribe(OnProtocolStepCompletionReturn);
            EventAggregator.GetEvent<TecRunProtocolCompletionReturnEvent>().Unsubscribe(OnProtocolCompletionReturn);
        }

        /// <summary>
        /// Blocks closing while a test runs. For example, after initialization with a test in
        /// progress, CanDoTest is false and IsInitialized is true, so a warning is shown and false
        /// is returned. Before initialization, or when no test is running, closing is allowed.
        /// </summary>
        public override bool CanClose()
        {
            if (!CanDoTest && IsInitialized)
                ToastNotifications.ShowWarningToast("Test in progress.  Please wait for completion before closing.");

            return CanDoTest || !IsInitialized;
        }

        #region Start Command Handlers
        /// <summary>
        /// Requires a connected instrument. It loads the blower fan protocol and, only if that
        /// works, sets IsInitialized and opens the CanDoTest gate. Any earlier return leaves every
        /// test command disabled.
        /// </summary>
        private void OnInitialize()
        {
            try
            {
                // A null SessionInsData means no instrument matched the active ID when the page
                // was built.
                if ((SessionInsData == null) || !SessionInsData.IsConnected)
                {
                    ToastNotifications.ShowWarningToast("Please Connect instrument first.");
                    return;
                }

                LCLog.Debug("OnInitialize component tests");

                //Update test log
                SessionInsData.SensorsText += "Initialize Component Tests:\n";

                // load the blower fan test protocol
                var calParams = this._calManager.LoadPageParameters("BlowerFanTestParameters");
                _blowerFanProtocol = null;
                string protocolPath = null;
                // An empty parameter set leaves protocolPath null, which the next check treats the
                // same as a missing file.
                if (calParams.Any())
                {
                    protocolPath = BranoTroEnvironment.GetApplicationFilePath(
                        BranoTroPath.ProgramData, 
                        calParams["ProtocolFileName"]
                    );
                }

                // A missing path and a missing file both fall through with _blowerFanProtocol
                // still null.
                if (!string.IsNullOrEmpty(protocolPath) && File.Exists(protocolPath))
                {
                    _blowerFanProtocol = Serialization.FromJsonFile<TemperatureControlProtocol>(protocolPath);
                }
                
                // Returning here leaves IsInitialized false, so the Initialize command stays
                // enabled for another attempt.
                if (_blowerFanProtocol == null)
                {
                    ToastNotifications.ShowErrorToast("Get Blower Fan Test Protocol Error. running.xml in the ProgramData folder is likely out of date.");
                    return;
                }

                IsInitialized = true;
                // The gate opens only here. From now on ToggleButtonEnable flips it at the start
                // and end of each test.
                CanDoTest = IsInitialized;
            }
            catch (Exception ex)
            {
                LCLog.Error("OnInitialize component test error: " + ex.Message, ex);
            }
        }
        
        /// <summary>
        /// Flips the flag instead of setting it, so calls must come in start/end pairs: one when a
        /// test starts and one when it finishes or is abandoned.
        /// </summary>
        void ToggleButtonEnable()
        {
            CanDoTest = !CanDoTest;
        }
        
        /// <summary>
        /// A name that is not listed leaves every caption unchanged.
        /// </summary>
        void ToggleButtonLabel(string test, string label)
        {
            switch (test)
            {
                case "Door":
                    DoorLabel = label;
                    break;
                case "Cartridge":
                    CartridgeLabel = label;
                    break;
                case "Brightness":
                    BrightnessLabel = label;
                    break;
                case "Responsiveness":
                    ResponsivenessLabel = label;
                    break;
                case "LED":
                    LEDLabel = label;
                    break;
                case "Clamp":
                    ClampLabel = label;
                    break;
                case "Fan":
                    FanLabel = label;
                    break;
                case "BlowerFan":
                    BlowerFanLabel = label;
                    break;
            }
        }

        /// <summary>
        /// Sends a one-off door read. The reply returns through DoorStateReturnEvent to
        /// OnDoorStateReturn, which also drives the door test when its phase flags are set. Any
        /// exception while building or sending the request is logged and not raised.
        /// </summary>
        void OnReadDoor()
        {
            try
            {
                LCLog.Debug("OnReadDoor");

                //Update test log
                SessionInsData.SensorsText += "Read Door:" + "\n";

                CommandMessage cm = new CommandMessage(CommandType.ReadDoorRequest);
                cm.TargetIPAddress = SessionInsData.IPAddress;

                _centralController.SendToInstrument(cm);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnReadDoor error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Cartridge counterpart of OnReadDoor. The reply goes to OnCartridgeStateReturn.
        /// </summary>
        void OnReadCrtg()
        {
            try
            {
                LCLog.Debug("OnReadCrtg");

                //Update test log
                SessionInsData.SensorsText += "Read Cartridge:" + "\n";

                CommandMessage cm = new CommandMessage(CommandType.ReadCrtgRequest);
                cm.TargetIPAddress = SessionInsData.IPAddress;

                _centralController.SendToInstrument(cm);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnReadCrtg error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Clears both door phases, so that a new test or a reply error starts from a known state.
        /// </summary>
        void ResetDoorTestStates()
        {
            _testingOpening = false;
            _testingClosing = false;
        }

        void ResetCrtgTestStates()
        {
            _testingIn = false;
            _testingOut = false;
        }

        /// <summary>
        /// Starts the door test. After confirmation it disables the buttons, asks the user to open
        /// the door and sends a read with _testingOpening set. The rest of the test runs in
        /// OnDoorStateReturn as replies arrive. Declining the first dialog returns before any
        /// toggle, which keeps the gate balanced.
        /// </summary>
        void OnTestDoor()
        {
            if (!_dialogService.ShowYesNoDialog("Do you want to run a door sensor commissioning test. Proceed?",
                                           "Test Door Sensor", MB.None)) // Present Run Test Dialog
                return;

            ToggleButtonEnable();
            ToggleButtonLabel("Door", "Testing...");

            LCLog.Debug("OnTestDoor");
            //Update test log
            SessionInsData.SensorsText += "Test Door Sensors:\n";

            // reset test states and run new test
            ResetDoorTestStates();

            try
            {
                _dialogService.ShowOkDialog("Please open the door and then select ok", "Door Sensor Test", MB.None);
                // The flag is set after the user dismisses the prompt and before the read goes
                // out, so the reply is read as the open-door check.
                _testingOpening = true;
                OnReadDoor();
            }
            catch (Exception ex)
            {
                LCLog.Error("OnTestDoor error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Cartridge version of OnTestDoor: confirm, disable the buttons, ask for insertion, then
        /// read with _testingIn set. OnCartridgeStateReturn finishes the test.
        /// </summary>
        void OnTestCartridge()
        {
            if (!_dialogService.ShowYesNoDialog("Do you want to run a cartridge sensor commissioning test. Proceed?",
                                           "Test Cartridge Sensor", MB.None)) // Present Run Test Dialog
                return;

            ToggleButtonEnable();
            ToggleButtonLabel("Cartridge", "Testing...");

            LCLog.Debug("OnTestCartridge");
            //Update test log
            SessionInsData.SensorsText += "Test Cartridge Sensor:\n";

            ResetCrtgTestStates();

            try
            {
                _dialogService.ShowOkDialog("Please insert cartridge and then select ok", "Cartridge Sensor Test", MB.None);
                _testingIn = true;
                OnReadCrtg();
            }
            catch (Exception ex)
            {
                LCLog.Error("OnTestCartridge error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Door test state machine, run on the UI dispatcher. For example, the user opens the door
        /// and the reply is Open with _testingOpening set, so the user is asked to close the door,
        /// another read is sent and the opening phase is cleared. The next reply is Closed with
        /// _testingClosing set, so a pass is saved and the buttons return. A Closed reading in the
        /// opening phase, or an Open reading in the closing phase, saves a failure and ends the
        /// test.
        /// </summary>
        void OnDoorStateReturn((bool bOK, DoorState doorState) data)
        {
            bool bOK = data.bOK;
            const string title = "Door Sensor Commissioning Test";

            LCLog.Debug(string.Format("OnDoorStateReturn status: {0}", bOK));

            //Update GUI
            Application.Current.Dispatcher.BeginInvoke((System.Action)(() =>
            {
                DoorStateSensor = data.doorState;

                // Outside a test only DoorStateSensor changes, so plain Read Door presses do not
                // affect test state.
                if (_testingOpening || _testingClosing)
                {
                    // A failed reply abandons the test and re-enables the buttons. A good reply
                    // with a state other than Open or Closed is only logged, and the phase flags
                    // stay as they are for a later reply.
                    if (bOK)
                    {
                        if (data.doorState == DoorState.Open)
                        {
                            if (_testingOpening)
                            {
                                // Closing is set before the next read goes out, and opening is
                                // cleared further down before this callback returns. The reply to
                                // that read is handled by a later dispatcher callback, so it sees
                                // only the closing phase.
                                _testingClosing = true;
                                _dialogService.ShowOkDialog("Please close door and then press OK", title, MB.None);
                                OnReadDoor();
                            }
                            else
                            {
                                SaveDoorTestResult(false);
                                ToastNotifications.ShowErrorToast("Door Sensor Commissioning Test Failed - Sensor reporting door open when expected to be closed");
                                ToggleButtonEnable();
                                ToggleButtonLabel("Door", _defaultButtonLabels["Door"]);
                            }
                            // Covers both branches. In the failure branch the flag is already
                            // false.
                            _testingOpening = false;
                        }
                        else if (data.doorState == DoorState.Closed)
                        {
                            if (_testingClosing)
                            {
                                // Pass path: the door was read Open after the first prompt and
                                // Closed after the second.
                                SaveDoorTestResult(true);
                                ToastNotifications.ShowInfoToast(title + ": Door Commissioning Test Successfully Completed");
                            }
                            else
                            {
                                SaveDoorTestResult(false);
                                ToastNotifications.ShowErrorToast("Door Sensor Commissioning Test Failed - Sensor reporting door closed when expected to be open.");
                            }

                            ToggleButtonEnable();
                            ToggleButtonLabel("Door", _defaultButtonLabels["Door"]);
                            _testingClosing = false;
                        }
                        else
                            LCLog.Debug(string.Format("Unexpected state: {0}", DoorStateSensor));
                    }
                    else
                    {
                        LCLog.Error("Error returned from Door Sensor");
                        ResetDoorTestStates();
                        ToggleButtonEnable();
                        ToggleButtonLabel("Door", _defaultButtonLabels["Door"]);
                    }
                }
            }), DispatcherPriority.Render);
        }

        /// <summary>
        /// Offers to save through TryGetUsernameFromPopup; declining stores nothing. The record
        /// carries the instrument serial, name, core serial and software version. The core serial
        /// is null when the configuration or its core is missing.
        /// </summary>
        private void SaveDoorTestResult(bool success)
        {
            if (!TryGetUsernameFromPopup(out string username, out string comment, $"Door test is finished. Test Passed = {success}\nSave result?", passed: success))
                return;

            SolmetoCalResults.AddOrUpdate(new DoorSensorTestResult(
                SessionInsData.InstrumentProductInfo.InstrumentSN,
                SessionInsData.InstrumentProductInfo.InstrumentName,
                SessionInsData.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                SessionInsData.InstrumentProductInfo.SoftwareVersion,
                username,
                success,
                comment));
        }

        /// <summary>
        /// Same save flow as SaveDoorTestResult, for the cartridge record. Here the comment is
        /// passed before the pass flag.
        /// </summary>
        private void SaveCartridgeTestResult(bool success)
        {
            if (!TryGetUsernameFromPopup(out string username, out string comment, $"Cartridge test is finished. Test Passed = {success}\nSave result?", passed: success))
                return;

            SolmetoCalResults.AddOrUpdate(new CartridgeSensorTestResult(
                SessionInsData.InstrumentProductInfo.InstrumentSN,
                SessionInsData.InstrumentProductInfo.InstrumentName,
                SessionInsData.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                SessionInsData.InstrumentProductInfo.SoftwareVersion,
                username,
                comment,
                success));
        }

        /// <summary>
        /// Mirrors OnDoorStateReturn. In while inserting moves on to the removal phase, and Out
        /// while removing passes. Out while inserting, or In while removing, saves a failure. A
        /// reply error resets both phases and re-enables the buttons.
        /// </summary>
        void OnCartridgeStateReturn((bool bOK, CartridgeState crtgState) data)
        {
            bool bOK = data.bOK;
            const string title = "Cartridge Sensor Commissioning Test";

            LCLog.Debug(string.Format("OnCartridgeStateReturn status: {0}", bOK));

            //Update GUI
            Application.Current.Dispatcher.BeginInvoke((System.Action)(() =>
            {
                CartridgeStateSensor = data.crtgState;

                if (_testingIn || _testingOut)
                {
                    if (bOK)
                    {
                        if (data.crtgState == CartridgeState.In)
                        {
                            if (_testingIn)
                            {
                                // Out is set before the next read, and In is cleared below before
                                // this callback returns, so the next reply is checked only against
                                // the removal phase.
                                _testingOut = true;
                                _dialogService.ShowOkDialog("Please remove cartridge and then press OK", title, MB.None);
                                OnReadCrtg();
                            }
                            else
                            {
                                SaveCartridgeTestResult(false);
                                ToastNotifications.ShowErrorToast("Cartridge Sensor Commissioning Test Failed - Sensor reporting cartridge in when expected to be out");
                                ToggleButtonEnable();
                                ToggleButtonLabel("Cartridge", _defaultButtonLabels["Cartridge"]);
                            }
                            _testingIn = false;
                        }
                        else if (data.crtgState == CartridgeState.Out)
                        {
                            if (_testingOut)
                            {
                                SaveCartridgeTestResult(true);
                                ToastNotifications.ShowInfoToast(title + ": Cartridge Sensor Commissioning Test Successfully Completed");
                            }
                            else
                            {
                                SaveCartridgeTestResult(false);
                                ToastNotifications.ShowErrorToast("Cartridge Sensor Commissioning Test Failed - Sensor reporting cartridge out when expected to be in");
                            }

                            ToggleButtonEnable();
                            ToggleButtonLabel("Cartridge", _defaultButtonLabels["Cartridge"]);
                            _testingOut = false;
                        }
                        else
                            LCLog.Debug(string.Format("Unexpected state: {0}", CartridgeStateSensor));
                    }
                    else
                    {
                        LCLog.Error("Error returned from Cartridge Sensor");
                        ResetCrtgTestStates();
                        ToggleButtonEnable();
                        ToggleButtonLabel("Cartridge", _defaultButtonLabels["Cartridge"]);
                    }
                }
            }), DispatcherPriority.Render);
        }

        /// <summary>
        /// Sets the Status LED to the specified RGB color, with values range from 0-255.
        /// </summary>
        /// <param name="r">The value for red, with range 0-255</param>
        /// <param name="g">The value for green, with range 0-255</param>
        /// <param name="b">The value for blue, with range 0-255</param>
        public void OnSetLEDColour(int r, int g, int b)
        {
            try
            {
                LCLog.Debug("OnSetLEDColour");
                //Update test log
                SessionInsData.LEDText += $"Set LED to: {r}, {g}, {b}\n";

                // Each channel is sent as a decimal string under its NUI color key. Values are not
                // range-checked here, and each call also appends a line to LEDText.
                CommandMessage cm = new CommandMessage(CommandType.SetV2StatusLEDColour);
                cm.TargetIPAddress = SessionInsData.IPAddress;

                cm.CommandParams.Add(ApiConstants.apiKeys[ParamsId.redColorNUI], r.ToString());
                cm.CommandParams.Add(ApiConstants.apiKeys[ParamsId.greenColorNUI], g.ToString());
                cm.CommandParams.Add(ApiConstants.apiKeys[ParamsId.blueColorNUI], b.ToString());

                _centralController.SendToInstrument(cm);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnSetLEDColour error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Runs commissioning test for the Status LED.
        /// Prompts user to confirm various LED colors are displaying properly a set periods of time.
        /// </summary>
        private void OnTestLED()
        {
            // Colors are checked in the order off, red, green, blue, white. The first No ends the
            // chain with result false, and only five Yes answers give a pass.
            try
            {
                bool result = false;

                // Reading this chain throws when InstrumentConfiguration or StatusLED is null.
                // That ends the test in the catch before any dialog or toggle.
                _ = SessionInsData.InstrumentConfiguration.StatusLED.StatusLEDTypeAndColors;

                LCLog.Debug("OnTestLED");
                //Update test log
                SessionInsData.SensorsText += "Running Commissioning Test:" + "\n";

                // confirm desire to run test
                if (!_dialogService.ShowYesNoDialog("Start Front Panel Status LED Commissioning Test?",
                                           "Status LED Commissioning Test", MB.None))
                    return;

                // The toggle comes after confirmation, so declining returns with the gate
                // untouched.
                ToggleButtonEnable();
                ToggleButtonLabel("LED", "Testing...");

                // perform test
                _dialogService.ShowOkDialog("Please assess all colors for uniformity and brightness, and select No if either isn't of sufficient quality",
                                        "Status LED Commissioning Test", MB.None);

                OnSetLEDColour(0, 0, 0);
                // Gives the instrument a second to apply the color before the question is asked.
                // The wait blocks the calling thread.
                Thread.Sleep(1000);

                if (_dialogService.ShowYesNoDialog("Is the Status LED Off?", "Status LED Commissioning Test"))
                {
                    OnSetLEDColour(255, 0, 0);
                    Thread.Sleep(1000);
                    if (_dialogService.ShowYesNoDialog("Is the Status LED Red?", "Status LED Commissioning Test"))
                    {
                        OnSetLEDColour(0, 255, 0);
                        Thread.Sleep(1000);
                        if (_dialogService.ShowYesNoDialog("Is the Status LED Green?", "Status LED Commissioning Test"))
                        {
                            OnSetLEDColour(0, 0, 255);
                            Thread.Sleep(1000);
                            if (_dialogService.ShowYesNoDialog("Is the Status LED Blue?", "Status LED Commissioning Test"))
                            {
                                OnSetLEDColour(255, 255, 255);
                                Thread.Sleep(1000);
                                if (_dialogService.ShowYesNoDialog("Is the Status LED White?", "Status LED Commissioning Test"))
                                {
                                    result = true;
                                }
                            }
                        }
                    }
                }

                // save results
                if (TryGetUsernameFromPopup(out var username, out var comment, 
                    result ? "Front Panel Status LED Commissioning Test Passed" : "Front Panel Status LED Commissioning Test Failed",
                    "Status LED Commissioning Test",
                    passed: result))
                {   
                    // Stored only when the operator confirms in the popup. The pass flag comes
                    // from the color chain above.
                    SolmetoCalResults.AddOrUpdate<LedStatusTestResults>(new LedStatusTestResults(
                        SessionInsData?.InstrumentProductInfo?.InstrumentSN,
                        SessionInsData?.InstrumentProductInfo?.InstrumentName,
                        SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                        SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
                        username, comment,  result));
                }

                // reset buttons
                ToggleButtonEnable();
                // The preceding toggle re-enables every test command, and this restores the idle
                // caption.
                ToggleButtonLabel("LED", _defaultButtonLabels["LED"]);

                SessionInsData.SensorsText += string.Format("Finished LED Commissioning Test with result:{0}\n", result);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnTestLED exception: " + ex.Message, ex);
            }
        }

        void OnDimCommand()
        {
            try
            {
                LCLog.Debug("OnDimCommand");
                CommandMessage cm = new CommandMessage(CommandType.LCDBacklightDown);
                cm.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(cm);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnDimCommand error: " + ex.Message, ex);
            }
        }

        void OnBrightenCommand()
        {
            try
            {
                LCLog.Debug("OnBrightenCommand");
                CommandMessage cm = new CommandMessage(CommandType.LCDBacklightUp);
                cm.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(cm);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnBrightenCommand error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Sends the backlight level as the SetVal parameter. The brightness test calls it with 50,
        /// 10 and 90, and then with _startingBrightness.
        /// </summary>
        void OnSetBrightness(int value)
        {
            try
            {
                LCLog.Debug("OnSetBrightness");
                CommandMessage cm = new CommandMessage(CommandType.LCDSetBrightnessPercent);
                cm.CommandParams.Add(ApiConstants.apiKeys[ParamsId.SetVal], value.ToString());
                cm.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(cm);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnSetBrightness error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Only requests the level. The value arrives later in OnGetBrightnessReturn and is kept in
        /// _startingBrightness.
        /// </summary>
        void OnGetBrightness()
        {
            try
            {
                LCLog.Info("OnGetBrightness");
                //Update test log
                SessionInsData.LCDText += "OnGetBrightness:" + "\n";

                CommandMessage cm = new CommandMessage(CommandType.LCDGetBrightnessPercent);
                cm.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(cm);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnGetBrightness error: " + ex.Message);
            }
        }

        /// <summary>
        /// Not marshalled to the dispatcher, because it only writes one int. A failed reply keeps
        /// the previous value.
        /// </summary>
        void OnGetBrightnessReturn((bool bOK, int value) data)
        {
            if (data.bOK)
            {
                _startingBrightness = data.value;
            }
            else
                LCLog.Error("Error returned from LCD Backlight");
        }

        /// <summary>
        /// Backlight test. It requests the current level, sets 50 then 10 with half-second pauses,
        /// and asks whether the screen dimmed. On Yes it sets 90 and asks whether the screen
        /// brightened. Two Yes answers give a pass. Whatever the answers, the saved level is sent
        /// back afterwards.
        /// </summary>
        private void OnBrightnessTestCommand()
        {
            try
            {
                bool result = false;

                LCLog.Debug("OnTestCommand");

                // confirm desire to run test
                if (!_dialogService.ShowYesNoDialog("Start LCD Backlight Commissioning Test?",
                                           "LCD Backlight Commissioning Test", MB.None))
                    return;

                ToggleButtonEnable();
                ToggleButtonLabel("Brightness", "Testing...");

                //Update test log
                SessionInsData.SensorsText += "Running Commissioning Test:" + "\n";

                // run the test
                OnGetBrightness();
                // The level request goes out just before these sets. The restore below uses
                // whatever _startingBrightness holds when it runs, so it depends on the reply
                // having arrived by then.
                OnSetBrightness(50);
                Thread.Sleep(500);
                OnSetBrightness(10);
                Thread.Sleep(500);
                if (_dialogService.ShowYesNoDialog("Did the LCD screen dim?",
                                           "LCD Backlight Commissioning Test", MB.None))
                {
                    OnSetBrightness(90);
                    Thread.Sleep(500);
                    if (_dialogService.ShowYesNoDialog("Did the LCD screen brighten?",
                                            "LCD Backlight Commissioning Test", MB.None))
                        result = true;
                }
                // Restores the screen to the level captured before the test, or the initial -1 if
                // no reply has come in.
                OnSetBrightness(_startingBrightness);

                // save results
                if (TryGetUsernameFromPopup(out var username, out var comment, 
                    result ? "Front Panel LCD Backlights Commissioning Test Passed" : "Front Panel LCD Backlights Commissioning Test Failed",
                    "LCD Backlight Commissioning Test",
                    passed: result))
                {   
                    // Stored only after the operator confirms in the popup.
                    SolmetoCalResults.AddOrUpdate<LCDBacklightTestResult>(new LCDBacklightTestResult(
                        SessionInsData?.InstrumentProductInfo?.InstrumentSN,
                        SessionInsData?.InstrumentProductInfo?.InstrumentName,
                        SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                        SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
                        username, comment, result));
                }
                // The log line is written whether or not the result was saved.
                SessionInsData.SensorsText += string.Format("Finished Commissioning Test with result:{0}\n", result);

                // clear the buttons
                ToggleButtonEnable();
                ToggleButtonLabel("Brightness", _defaultButtonLabels["Brightness"]);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnLCDTestCommand exception: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Responsiveness test. It sends the test request, disables the buttons and then shows the
        /// modal popup asking the user to press OK on the LCD. Unlike the other tests, there is no
        /// confirmation dialog. The result arrives through LCDTestResponsivenessReturnEvent at
        /// OnTestResponsivenessReturn, which closes out the test.
        /// </summary>
        private void OnResponsivenessTestCommand()
        {
            try
            {
                LCLog.Info("OnLCDResponsivenessTestCommand");
                //Update test log
                SessionInsData.SensorsText += "Running Commissioning Test:" + "\n";

                OnTestResponsiveness();
                
                ToggleButtonEnable();
                ToggleButtonLabel("Responsiveness", "Testing...");
                // ShowDialog blocks this command until the popup is dismissed.
                InitializeTestInfoWindow();
            }
            catch (Exception ex)
            {
                LCLog.Error("OnLCDTestCommand exception: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Only sends the request. The outcome comes back as an event, not as a return value.
        /// </summary>
        void OnTestResponsiveness()
        {
            try
            {
                LCLog.Info("OnTestResponsiveness");
                //Update test log
                SessionInsData.SensorsText += "OnTestResponsiveness:" + "\n";

                CommandMessage cm = new CommandMessage(CommandType.LCDTestResponsiveness);
                cm.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(cm);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnTestResponsiveness error: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds the instruction label and shows popupDisplay modally on the calling thread.
        /// </summary>
        private void InitializeTestInfoWindow()
        {
            popupDisplay.Controls.Add(label);
            popupDisplay.ShowDialog();
        }

        /// <summary>
        /// Hides the popup, then offers to save the pass flag the instrument reported. Only
        /// data.result decides the recorded outcome.
        /// </summary>
        private void OnTestResponsivenessReturn((bool bOK, bool result) data)
        {
            //Update GUI
            Application.Current.Dispatcher.BeginInvoke((System.Action)(() =>
            {
                popupDisplay.Hide();

                // save results
                if (TryGetUsernameFromPopup(out var username, out var comment, 
                    data.result ? "Front Panel LCD Responsiveness Commissioning Test Passed" : "Front Panel LCD Responsiveness Commissioning Test Failed",
                    "LCD Responsiveness Commissioning Test",
                    passed: data.result))
                {
                    SolmetoCalResults.AddOrUpdate<LCDResponsivenessTestResult>(new LCDResponsivenessTestResult(
                        SessionInsData?.InstrumentProductInfo?.InstrumentSN,
                        SessionInsData?.InstrumentProductInfo?.InstrumentName,
                        SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                        SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
                        username, comment, data.result));
                }
                SessionInsData.SensorsText += string.Format("Finished Commissioning Test with result:{0}\n", data.result);

                // Matches the toggle in OnResponsivenessTestCommand and hands the gate back to the
                // other tests.
                ToggleButtonEnable();
                ToggleButtonLabel("Responsiveness", _defaultButtonLabels["Responsiveness"]);
            }), DispatcherPriority.Render);
        }

        /// <summary>
        /// Clamp test start. It marks the test active and asks whether the clamp is closed, and
        /// GetClampStateReturn chooses the first move from the answer. Declining returns before the
        /// flag or toggle is touched.
        /// </summary>
        void OnClampTestCommand()
        {
            try
            {
                LCLog.Debug("OnTesClamp");
                //Update test log
                SessionInsData.SensorsText += "Running Commissioning Test:" + "\n";

                // confirm desire to run test
                if (!_dialogService.ShowYesNoDialog("Start Clamp Commissioning Test?",
                                           "Clamp Commissioning Test", MB.None))
                    return;

                // Set before the state request is sent, so the reply is not ignored.
                _commissioningTesting = true;
                GetClampState();
                ToggleButtonEnable();
                ToggleButtonLabel("Clamp", "Testing...");
            }
            catch (Exception ex)
            {
                // Cleared so that later clamp replies are ignored after a failed start.
                _commissioningTesting = false;
                LCLog.Error("OnTestClamp exception: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Single exit of the clamp test, reached after both moves succeed or on the first failure.
        /// It appends the outcome to the sensor log, offers to save, then resets every clamp field
        /// to its starting value and re-enables the buttons.
        /// </summary>
        void SaveClampResults()
        {
            //Update test log
            SessionInsData.SensorsText += string.Format("Finished Clamp Commissioning Test with result:{0}\n", _clampTestResult);

            // save results
            if (TryGetUsernameFromPopup(out var username, out var comment, 
                _clampTestResult ? "Clamp Commissioning Test Passed" : "Clamp Commissioning Test Failed",
                "Clamp Commissioning Test",
                passed: _clampTestResult))
            {
                SolmetoCalResults.AddOrUpdate<ClampTestResult>(new ClampTestResult(
                    SessionInsData?.InstrumentProductInfo?.InstrumentSN,
                    SessionInsData?.InstrumentProductInfo?.InstrumentName,
                    SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                    SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
                    username, comment, _clampTestResult));

                ToastNotifications.ShowInfoToast("Test: Clamp Commissioning test result saved."); 
            }
            
            // clear the buttons
            _commissioningTesting = false;
            // Back to the neutral start of the AND chain for the next run.
            _clampTestResult = true;
            _testingClampOpenDone = false;
            _testingClampCloseDone = false;
            ToggleButtonEnable();
            ToggleButtonLabel("Clamp", _defaultButtonLabels["Clamp"]);
        }

        /// <summary>
        /// The IsClamped reply goes to GetClampStateReturn.
        /// </summary>
        void GetClampState()
        {
            CommandMessage cm = new CommandMessage(CommandType.IsClamped);
            cm.TargetIPAddress = SessionInsData.IPAddress;
            _centralController.SendToInstrument(cm);
        }

        /// <summary>
        /// Uses the larger of the configured clamping and unclamping speeds. For example, clamping
        /// 30 and unclamping 50 send 50 as SetVal1. OnClampCloseReturn handles the outcome of this
        /// move.
        /// </summary>
        void clamp()
        {
            LCLog.Debug("OnClamp");

            CommandMessage cm = new CommandMessage(CommandType.ClampRequest);

            int commandSpeed = Math.Max(_sessionInsData.InstrumentConfiguration.Clamp.ClampingSpeed,
                                       _sessionInsData.InstrumentConfiguration.Clamp.UnclampingSpeed);

            cm.CommandParams.Add(ApiConstants.apiKeys[ParamsId.SetVal1], commandSpeed.ToString());
            cm.TargetIPAddress = _sessionInsData.IPAddress;
            _centralController.SendToInstrument(cm);
        }

        /// <summary>
        /// Same speed rule as clamp(). OnClampOpenReturn handles the outcome of this move.
        /// </summary>
        void unclamp()
        {
            LCLog.Debug("OnUnclamp");
            CommandMessage cm = new CommandMessage(CommandType.UnclampRequest);

            int commandSpeed = Math.Max(_sessionInsData.InstrumentConfiguration.Clamp.ClampingSpeed,
                                       _sessionInsData.InstrumentConfiguration.Clamp.UnclampingSpeed);

            cm.CommandParams.Add(ApiConstants.apiKeys[ParamsId.SetVal1], commandSpeed.ToString());
            cm.TargetIPAddress = _sessionInsData.IPAddress;
            _centralController.SendToInstrument(cm);
        }

        /// <summary>
        /// First step of the clamp test. A good reply sets _clampTestResult to true and moves the
        /// clamp away from its current position: clamped leads to unclamp, open leads to clamp. A
        /// failed reply sets the result to false and saves at once.
        /// </summary>
        void GetClampStateReturn((bool bOK, bool bClamped) data)
        {
            //Update GUI
            Application.Current.Dispatcher.BeginInvoke((System.Action)(() =>
            {
                if (_commissioningTesting)
                {
                    LCLog.Debug(string.Format("OnClampStateReturn status: {0}", data.bOK));
                    
                    _clampTestResult = data.bOK;
                    if (data.bOK)
                    {
                        if (data.bClamped)
                        {
                            unclamp();
                        }
                        else
                        {
                            clamp();
                        }
                    }
                    else
                    {
                        SaveClampResults();
                    }
                }
            }), DispatcherPriority.Render);
        }

        void OnClampOpenReturn(bool result)
        {
            //Update GUI
            Application.Current.Dispatcher.BeginInvoke((System.Action)(() =>
            {
                if (_commissioningTesting)
                {
                    LCLog.Debug(string.Format("OnClampOpenReturn status: {0}", result));

                    // Any failed move makes the test result false for the rest of the run.
                    _clampTestResult &= result;
                    if (result)
                    {
                        SessionInsData.SensorsText += "Successfully unclamped\n";

                        _testingClampOpenDone = true;
                        // The unclamp is done; if the clamp move has not happened yet, clamp next
                        // and wait for its reply. For example, starting clamped the order is
                        // unclamp, clamp, save pass, so the clamp ends where it began.
                        if (!_testingClampOpenDone || !_testingClampCloseDone)
                        {
                            clamp();
                            return;
                        }                    
                    }
                    // Reached on a failed unclamp, or once both directions are done.
                    SaveClampResults();
                } 
            }), DispatcherPriority.Render);
        }

        void OnClampCloseReturn(bool result)
        {
            //Update GUI
            Application.Current.Dispatcher.BeginInvoke((System.Action)(() =>
            {
                if (_commissioningTesting)
                {
                    LCLog.Debug(string.Format("OnClampCloseReturn status: {0}", result));

                    // Folds the clamp outcome into the running result, as in the open handler.
                    _clampTestResult &= result;
                    if (result)
                    {
                        SessionInsData.SensorsText += "Successfully clamped\n";

                        _testingClampCloseDone = true;
                        // Mirror of the open handler. For example, starting unclamped the order is
                        // clamp, unclamp, save, which leaves the clamp unclamped again.
                        if (!_testingClampOpenDone || !_testingClampCloseDone)
                        {
                            unclamp();
                            return;
                        }                    
                    }
                    SaveClampResults();
                }
            }), DispatcherPriority.Render);
        }

        /// <summary>
        /// Prompts user to assess whether the chassis fan is running on the noradiator and carries out test.
        /// </summary>
        private void OnFanTestCommand()
        {
            try
            {
                // A single question decides the result: Yes passes and No fails. The confirm
                // dialog comes first, so declining leaves the gate untouched.
                bool result = false;
                
                LCLog.Debug("OnFanTestCommand");
                //Update test log
                SessionInsData.SensorsText += "Running Commissioning Test:" + "\n";

                //do you want to test
                if (!_dialogService.ShowYesNoDialog("Start Chassis Fan Commissioning Test?",
                                           "Fan Commissioning Test", MB.None))
                    return;

                ToggleButtonEnable();
                ToggleButtonLabel("Fan", "Testing...");

                // perform test
                if (_dialogService.ShowYesNoDialog("Is the Chassis Fan running?",
                                           "Fan Commissioning Test", MB.None))
                    result = true;

                // save results
                if (TryGetUsernameFromPopup(out var username, out var comment, 
                    result ? "Chassis Fan Commissioning Test Passed" : "Chassis Fan Commissioning Test Failed",
                    "Chassis Fan Commissioning Test",
                    passed: result))
                {   
                    SolmetoCalResults.AddOrUpdate<FanTestResults>(new FanTestResults(
                        SessionInsData?.InstrumentProductInfo?.InstrumentSN,
                        SessionInsData?.InstrumentProductInfo?.InstrumentName,
                        SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                        SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
                        username, comment,  result));
                }

                // clear the buttons
                ToggleButtonEnable();
                ToggleButtonLabel("Fan", _defaultButtonLabels["Fan"]);

                SessionInsData.SensorsText += string.Format("Finished Chassis Fan Commissioning Test with result:{0}\n", result);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnFanTestCommand exception: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Blower fan test start. It checks the core, confirms, disables the buttons and sends the
        /// loaded protocol to the instrument. Step events update the progress text, and
        /// OnProtocolCompletionReturn ends the test.
        /// </summary>
        private void OnBlowerFanTestCommand()
        {
            try
            {
                //do you want to test
                if (SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledCoreConfig?.ThermalControlUnit?.HasThermalControl == false)
                {
                    // This blocks only when HasThermalControl is explicitly false. If any link in
                    // the chain is null, the comparison is null == false, which is false, so the
                    // test goes ahead.
                    ToastNotifications.ShowWarningToast("Blower fan testing requires a thermal core.");
                    return;
                }

                if (!_dialogService.ShowYesNoDialog("Start Blower Fan Commissioning Test?",
                                           "Commissioning Test", MB.Question))
                    return;

                ToggleButtonEnable();
                // Set right after the toggle, so the completion handler re-enables the buttons
                // exactly once.
                _blowerFanTesting = true;

                // request tec test
                CommandMessage cm = new CommandMessage(CommandType.TecRunProtocol);
                // The loaded protocol is sent as a JSON payload, together with the closed-loop
                // protocol type, run step-wise so each finished step reaches OnProtocolStepCompletionReturn.
                cm.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ProtocolType], ((int)TemperatureProtocolType.LoopClosedProtocol).ToString());
                cm.CommandParams.Add(ApiConstants.apiKeys[ParamsId.TemperatureProtocolRunStepWiseApiKey], true.ToString());
                // _blowerFanProtocol is non-null here, because this command can only be enabled
                // after OnInitialize has loaded it.
                cm.CommandParams.Add(ApiConstants.apiKeys[ParamsId.TemperatureProtocolStringApiKey], Serialization.ToJson(_blowerFanProtocol));
                cm.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(cm);

                // reset progress label with starting protocol so last loop closed results are cleared
                BlowerFanTestProgress = "Starting blower fan test...";

                LCLog.Debug("OnBlowerFanTestCommand");
                SessionInsData.SensorsText += "Running Blower Fan Commissioning Test:" + "\n";
            }
            catch (Exception ex)
            {
                LCLog.Error("OnFanTestCommand exception: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Shows which step comes next by finding the finished step in the loaded protocol by name.
        /// For example, with steps A, B and C, finishing A shows "Running: B". Finishing C, the
        /// last step, or a step whose name is not in the list, leaves the text unchanged.
        /// </summary>
        private void OnProtocolStepCompletionReturn((bool bOK, ExecutedThermalStep execdStep, List<ExecutedThermalStep> execdSteps) data)
        {
            // these UI updates indicate we've seem to no longer be on the UI thread and these otherwise cause issues
            Application.Current.Dispatcher.BeginInvoke((System.Action)(() =>
            {
                if (_blowerFanProtocol == null)
                    return;

                ThermalStep nextStep = null;
                // With duplicate step names FindIndex returns the first match, so progress follows
                // the first step of that name.
                int thisIndex = _blowerFanProtocol.ThermalSteps.FindIndex(x => x.Name == data.execdStep.ModelStep.Name);

                if (thisIndex >= 0 && thisIndex < _blowerFanProtocol.ThermalSteps.Count - 1)
                {
                    nextStep = _blowerFanProtocol.ThermalSteps[thisIndex + 1];
                }

                if (nextStep != null)
                {
                    BlowerFanTestProgress = "Running: " + nextStep.Name;
                }

            }), DispatcherPriority.Render);
        }

        /// <summary>
        /// Ends the blower fan test. It clears the flag, re-enables the buttons, reports the
        /// outcome and offers to save a result built from the executed protocol.
        /// </summary>
        private void OnProtocolCompletionReturn((bool bOK, ExecutedTemperatureControlProtocol tecrun) data)
        {
            // these UI updates indicate we've seem to no longer be on the UI thread and these otherwise cause issues
            Application.Current.Dispatcher.BeginInvoke((System.Action)(() =>
            {
                // This toggles the state that was disabled in OnBlowerFanTestCommand. Completion
                // events for protocols not started by OnBlowerFanTestCommand are ignored.
                if (!_blowerFanTesting)
                    return;
                _blowerFanTesting = false;
                ToggleButtonEnable();

                // display a little toast to indicate completion vs aborted vs error
                string completionStatus;
                // Three outcomes: completed without error, not completed, or completed with an
                // error. Only the not-completed text contains the lowercase word "error", so only
                // that case raises an error toast below.
                if (data.tecrun.IsCompleted && data.tecrun.NoError)
                    completionStatus = "Test Protocol completed.";
                else if (!data.tecrun.IsCompleted)
                    completionStatus = "Test Protocol aborted due to error.";
                else // completion but with an error during execution
                    completionStatus = "Test Protocol completed with deviation.";

                // The toast is chosen from the text, so changing these status strings changes
                // which toast appears.
                if (completionStatus.Contains("error"))
                    ToastNotifications.ShowErrorToast(completionStatus);
                else
                    ToastNotifications.ShowInfoToast(completionStatus);

                BlowerFanTestProgress = completionStatus;

                // save results
                BlowerFanTestResults response = new BlowerFanTestResults
                (
                    SessionInsData?.InstrumentProductInfo?.InstrumentSN,
                    SessionInsData?.InstrumentProductInfo?.InstrumentName,
                    SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                    SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
                    string.Empty, string.Empty, data.tecrun
                );

                // The record above, built with an empty username and comment, supplies the
                // evaluation for the prompt text and the pass flag. Evaluate is called on it
                // twice.
                if (TryGetUsernameFromPopup(out var username, out var comment, 
                    $"{completionStatus}\nTest results = {response.Evaluate()}", 
                    "Blower Fan Test",
                    noDialog: true,
                    passed: response.Evaluate() == EvalResult.Pass))
                {
                    // Rebuilt with the operator's username and comment once they confirm. The
                    // executed protocol is the same one that was evaluated.
                    response = new BlowerFanTestResults(
                        SessionInsData?.InstrumentProductInfo?.InstrumentSN,
                        SessionInsData?.InstrumentProductInfo?.InstrumentName,
                        SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                        SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
                        username, comment, data.tecrun
                    );

                    SolmetoCalResults.AddOrUpdate(response);
                }

            }), DispatcherPriority.Render);
        }

        #endregion
        #region Base viewmodel method
        /// <summary>
        /// Base page hooks that this page leaves empty.
        /// </summary>
        protected override void OnInitSystem()
        {
        }
        protected override void OnHomeAll()
        {
        }
        protected override void OnLiveImage()
        {
        }
        protected override void OnAutoFocus()
        {
        }
        #endregion
    }
}
