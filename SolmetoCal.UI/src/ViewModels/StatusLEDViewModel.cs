/*
 * Drives a status LED calibration panel. The colour buttons stay disabled until InitializeCommand
 * has checked for a connected session and sent an LED initialization command. The red, green,
 * blue, white and off buttons each load fixed RGB values and 100% into the Custom fields, then
 * reuse OnSetCustomColour to log and send an explicit colour command. Colour-by-type handlers
 * instead send a status-type name and let the instrument choose the colour. Every handler appends
 * to the session's LEDText log, targets the session's IP address through CentralControl, and
 * catches and logs its own exceptions.
 */
using SolmetoCal.UI.ViewModels.Calibration;
using BranoTro.Common.DataModel;
using BranoTro.Common;
using BranoTro.Common.UI;
using BranoTro.CntControl;
using BranoTro.DataModel;
using BranoTro.MessagingInterfaces;
using Prism.Commands;
using Prism.Common;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Linq;
using System.Globalization;
using Prism.Events;
using Unity;
using BranoTro.DataModel.Event;

namespace SolmetoCal.UI.ViewModels
{
    /// <summary>
    /// Test and Calibration LED panel
    /// </summary>
    /// <seealso cref="SolmetoCal.UI.ViewModels.Calibration.BaseCalibrationViewModel" />
    public class StatusLEDViewModel : BaseCalibrationViewModel
    {

        private readonly IDialogService _dialogService;
        /// <summary>
        /// Initializes a new instance of the <see cref="StatusLEDViewModel"/> class.
        /// </summary>
        /// <param name="regionManager">The region manager.</param>
        public StatusLEDViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager)
        {
            _dialogService = dialogService;
            Title = "Status LED";
            _centralController = UnityIoC.AppContainer.Resolve<CentralControl>();
            // InitializeCommand follows IsNotInitialized while the colour commands follow
            // IsInitialized. The IsInitialized setter keeps the two flags opposite, so before
            // initialization only Initialize is enabled, and afterwards only the colour commands
            // are.
            InitializeCommand = new DelegateCommand(OnInitialize).ObservesCanExecute(() => this.IsNotInitialized);
            SetColourRedCommand = new DelegateCommand(OnSetColourRed).ObservesCanExecute(() => IsInitialized);
            SetColourGreenCommand = new DelegateCommand(OnSetColourGreen).ObservesCanExecute(() => IsInitialized);
            SetColourBlueCommand = new DelegateCommand(OnSetColourBlue).ObservesCanExecute(() => IsInitialized);
            SetColourWhiteCommand = new DelegateCommand(OnSetColourWhite).ObservesCanExecute(() => IsInitialized);
            SetColourOffCommand = new DelegateCommand(OnSetColourOff).ObservesCanExecute(() => IsInitialized);
            // The command parameter is expected to carry an LEDColorType name, which
            // OnSetColourByType parses.
            SetColourByTypeCommand = new DelegateCommand<object>(OnSetColourByType).ObservesCanExecute(() => IsInitialized);
            SetColourCustomColorCommand = new DelegateCommand(OnSetCustomColour).ObservesCanExecute(() => IsInitialized);
            // This is the only aggregator subscription here, and Destroy removes it.
            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Subscribe(OnSelectedInstrumentChanged);
            // This runs the setter even though the field is already false, because the setter sets
            // IsNotInitialized to true; that assignment is what first enables the Initialize
            // button.
            IsInitialized = false;
            // The session can be null here if no entry matches the active ID. OnInitialize repeats
            // the lookup before it sends anything.
            SessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID == _centralController.ActiveInstrumentID);
            LCLog.Debug("StatusLEDViewModel created");
        }
        public bool IsInitialized
        {
            get => _isInitialized;
            set
            {
                SetProperty(ref _isInitialized, value);
                // Keeps IsNotInitialized the inverse of IsInitialized so that both command groups
                // re-evaluate together.
                IsNotInitialized = !IsInitialized;
            }
        }
        public bool IsNotInitialized
        {
            get => _isNotInitialized;
            set => SetProperty(ref _isNotInitialized, value);
        }
        public DelegateCommand InitializeCommand { get; set; }
        public DelegateCommand SetColourRedCommand { get; set; }
        public DelegateCommand SetColourGreenCommand { get; set; }
        public DelegateCommand SetColourBlueCommand { get; set; }
        public DelegateCommand SetColourWhiteCommand { get; set; }
        public DelegateCommand SetColourOffCommand { get; set; }
        public DelegateCommand<object> SetColourByTypeCommand { get; set; }
        public DelegateCommand SetColourCustomColorCommand { get; set; }

        /// <summary>
        /// Each RGB component is sent as its integer text without clamping, unlike ValuePercent
        /// below.
        /// </summary>
        public int CustomRed { get { return _customRed; } set { SetProperty(ref _customRed, value); } }
        public int CustomGreen { get { return _customGreen; } set { SetProperty(ref _customGreen, value); } }
        public int CustomBlue { get { return _customBlue; } set { SetProperty(ref _customBlue, value); } }
        public int ValuePercent
        {
            get
            {
                return _valuePercent;
            }
            set
            {
                // Clamps the brightness percent into 0..100: 150 is stored as 100, and -5 is
                // stored as 0.
                if (value > 100)
                {
                    value = 100;
                }
                else if (value < 0)
                {
                    value = 0;
                }
                SetProperty(ref _valuePercent, value);
            }
        }
        private int _valuePercent = 100;

        public override void Destroy()
        {
            base.Destroy();
            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Unsubscribe(OnSelectedInstrumentChanged);
        }

        #region Command Methods
        /// <summary>
        /// reset LED display
        /// </summary>
        private void OnInitialize()
        {
            try
            {
                // A fresh lookup picks up the currently active instrument. A missing or
                // disconnected session stops with a warning before any command is sent, and
                // IsInitialized stays false.
                SessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID == _centralController.ActiveInstrumentID);
                if (SessionInsData == null || !SessionInsData.IsConnected)
                {
                    ToastNotifications.ShowWarningToast("Please connect instrument first.", true);
                    return;
                }
                LCLog.Debug("OnInitialize LED");
                SessionInsData.LEDText += "Initialize:\n";                
                CommandMessage cmsg = new CommandMessage(CommandType.CALI_LED_INITIALIZATION);
                cmsg.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(cmsg);
                // The flag is set as soon as the message has been handed to SendToInstrument; no
                // reply is awaited. If sending throws, this line is skipped and the colour
                // commands stay disabled.
                IsInitialized = true;
            }
            catch (Exception ex)
            {
                LCLog.Error("OnInitialiseLED error: " + ex.Message, ex);
            }
        }
        /// <summary>
        /// set LED color to red
        /// </summary>
        private void OnSetColourRed()
        {
            try
            {
                LCLog.Debug("OnSetColourRed");
                // LEDText therefore gets two lines per press, this one and the "Set To Custom"
                // line written by OnSetCustomColour.
                SessionInsData.LEDText += $"Set To Red:\n";
                CustomRed = 255;
                CustomGreen = 0;
                CustomBlue = 0;
                ValuePercent = 100;
                // The colour is sent by the shared custom-colour path, so red goes out as 255, 0,
                // 0 with value "1".
                OnSetCustomColour();
            }
            catch (Exception ex)
            {
                LCLog.Error("OnSetColourRed error: " + ex.Message, ex);
            }
        }
        /// <summary>
        /// set LED color to green
        /// </summary>
        private void OnSetColourGreen()
        {
            try
            {
                LCLog.Debug("OnSetColourGreen");
                SessionInsData.LEDText += $"Set To Green:\n";
                CustomRed = 0;
                CustomGreen = 255;
                CustomBlue = 0;
                ValuePercent = 100;
                // Same path as red, with only the green component at 255.
                OnSetCustomColour();
            }
            catch (Exception ex)
            {
                LCLog.Error("OnSetColourGreen error: " + ex.Message, ex);
            }
        }
        /// <summary>
        /// set LED color to blue
        /// </summary>
        private void OnSetColourBlue()
        {
            try
            {
                LCLog.Debug("OnSetColourBlue");
                SessionInsData.LEDText += $"Set To Blue:\n";
                CustomRed = 0;
                CustomGreen = 0;
                CustomBlue = 255;
                ValuePercent = 100;
                // Same path as red, with only the blue component at 255.
                OnSetCustomColour();
            }
            catch (Exception ex)
            {
                LCLog.Error("OnSetColourBlue error: " + ex.Message, ex);
            }
        }
        /// <summary>
        /// set LED color to white
        /// </summary>
        private void OnSetColourWhite()
        {
            try
            {
                LCLog.Debug("OnSetColourWhite");
                SessionInsData.LEDText += $"Set To White:\n";
                CustomRed = 255;
                CustomGreen = 255;
                CustomBlue = 255;
                ValuePercent = 100;
                // All three components at 255 produce white through the same custom-colour
                // message.
                OnSetCustomColour();
            }
            catch (Exception ex)
            {
                LCLog.Error("OnSetColourWhite error: " + ex.Message, ex);
            }
        }
        /// <summary>
        /// turn off LED display
        /// </summary>
        private void OnSetColourOff()
        {
            try
            {
                LCLog.Debug("OnSetColourOff");
                SessionInsData.LEDText += $"Set To Off:\n";
                // Off is expressed as black at 100%, not as a separate command, so it goes through
                // CALI_LED_SET_COLOR like the other colours.
                CustomRed = 0;
                CustomGreen = 0;
                CustomBlue = 0;
                ValuePercent = 100;
                OnSetCustomColour();
            }
            catch (Exception ex)
            {
                LCLog.Error("OnSetColourOff error: " + ex.Message, ex);
            }
        }
        /// <summary>
        /// set the LED display to a custom colour
        /// </summary>
        public void OnSetCustomColour()
        {
            try
            {
                LCLog.Debug("OnSetCustomColour");
                // The log records the values exactly as they will be sent, which makes it easy to
                // compare them with what the instrument shows.
                SessionInsData.LEDText += $"Set To Custom: {CustomRed}, {CustomGreen}, {CustomBlue} at {ValuePercent}%\n";
                CommandMessage cmsg = new CommandMessage(CommandType.CALI_LED_SET_COLOR);
                cmsg.TargetIPAddress = SessionInsData.IPAddress;
                cmsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CALI_LED_RED], CustomRed.ToString());
                cmsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CALI_LED_GREEN], CustomGreen.ToString());
                cmsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CALI_LED_BLUE], CustomBlue.ToString());
                //percent converted to fraction
                cmsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CALI_LED_VALUE], (ValuePercent / 100.0).ToString(CultureInfo.InvariantCulture));
                _centralController.SendToInstrument(cmsg);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnSetCustomColour error: " + ex.Message, ex);
            }
        }
        /// <summary>
        /// set the LED display to Colour type, working, done, error etc. using the SystemData definitions
        /// </summary>
        /// <param name="parameter">The parameter.</param>
        private void OnSetColourByType(object parameter)
        {
            try
            {
                // parameter.ToString() must match an LEDColorType name. A name that does not match
                // throws, and a null parameter throws; in both cases the catch below logs it
                // before any field changes.
                LEDColorType colorType = (LEDColorType)Enum.Parse(typeof(LEDColorType), parameter.ToString());
                // This takes the first configured entry for the type; if the instrument
                // configuration has none, First throws and nothing is sent.
                var colorTypeAndValue = SessionInsData.InstrumentConfiguration.StatusLED.StatusLEDTypeAndColors.Where(c => c.DisplayType == colorType).First();
                CustomRed = colorTypeAndValue.Red;
                CustomGreen = colorTypeAndValue.Green;
                CustomBlue = colorTypeAndValue.Blue;
                // DisplayValue is treated as a fraction and truncated toward zero: 0.5 becomes 50,
                // 0.756 becomes 75, and anything above 1 is clamped to 100 by the ValuePercent
                // setter.
                ValuePercent = (int)(colorTypeAndValue.DisplayValue * 100);
                LCLog.Debug("OnSetColourByType");
                SessionInsData.LEDText += $"Set To Colour: {colorType}:\n";
                // The Custom fields above only show the configured colour on screen. This message
                // carries just the type name, so the instrument applies its own colour for that
                // status.
                CommandMessage cmsg = new CommandMessage(CommandType.CALI_LED_SET_LED_STATUS);
                
                cmsg.TargetIPAddress = SessionInsData.IPAddress;
                // Interpolating the enum gives its member name, so a parsed Error is sent as
                // "Error".
                cmsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CALI_LEDSTATUS_TYPE], $"{colorType}");
                _centralController.SendToInstrument(cmsg);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnSetColourByType error: " + ex.Message, ex);
            }
        }
        /// <summary>
        /// set the LED display to Initialization
        /// </summary>
        private void OnSetColourInitialization()
        {
            try
            {
                LCLog.Debug("OnSetColourInitialization");
                SessionInsData.LEDText += $"Set To Colour Initialization:\n";
                // Unlike OnSetColourByType, this sends the status type directly and leaves the
                // Custom RGB and ValuePercent fields unchanged.
                CommandMessage cmsg = new CommandMessage(CommandType.CALI_LED_SET_LED_STATUS);
                cmsg.TargetIPAddress = SessionInsData.IPAddress;
                cmsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CALI_LEDSTATUS_TYPE], $"{LEDColorType.Initialization}");
                _centralController.SendToInstrument(cmsg);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnSetColourInitialization error: " + ex.Message, ex);
            }
        }
        /// <summary>
        /// set the LED display to Idle
        /// </summary>
        private void OnSetColourIdle()
        {
            try
            {
                LCLog.Debug("OnSetColourIdle");
                SessionInsData.LEDText += $"Set To Colour Idle:\n";
                CommandMessage cmsg = new CommandMessage(CommandType.CALI_LED_SET_LED_STATUS);
                cmsg.TargetIPAddress = SessionInsData.IPAddress;
                // Same status-type message as Initialization, naming Idle.
                cmsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CALI_LEDSTATUS_TYPE], $"{LEDColorType.Idle}");
                _centralController.SendToInstrument(cmsg);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnSetColourIdle error: " + ex.Message, ex);
            }
        }
        /// <summary>
        /// set the LED display to Selection
        /// </summary>
        private void OnSetColourSelection()
        {
            try
            {
                LCLog.Debug("OnSetColourSelection");
                SessionInsData.LEDText += $"Set To Colour Selection:\n";
                CommandMessage cmsg = new CommandMessage(CommandType.CALI_LED_SET_LED_STATUS);
                cmsg.TargetIPAddress = SessionInsData.IPAddress;
                // Same status-type message, naming Selection.
                cmsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CALI_LEDSTATUS_TYPE], $"{LEDColorType.Selection}");
                _centralController.SendToInstrument(cmsg);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnSetColourSelection error: " + ex.Message, ex);
            }
        }
        /// <summary>
        /// set the LED display to Error
        /// </summary>
        private void OnSetColourError()
        {
            try
            {
                LCLog.Debug("OnSetColourError");
                SessionInsData.LEDText += $"Set To Colour Error:\n";
                CommandMessage cmsg = new CommandMessage(CommandType.CALI_LED_SET_LED_STATUS);
                cmsg.TargetIPAddress = SessionInsData.IPAddress;
                // Same status-type message, naming Error.
                cmsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CALI_LEDSTATUS_TYPE], $"{LEDColorType.Error}");
                _centralController.SendToInstrument(cmsg);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnSetColourError error: " + ex.Message, ex);
            }
        }
        /// <summary>
        /// set the LED display to Running
        /// </summary>
        private void OnSetColourRunning()
        {
            try
            {
                LCLog.Debug("OnSetColourRunning");
                SessionInsData.LEDText += $"Set To Colour Running:\n";
                CommandMessage cmsg = new CommandMessage(CommandType.CALI_LED_SET_LED_STATUS);
                cmsg.TargetIPAddress = SessionInsData.IPAddress;
                // Same status-type message, naming Running.
                cmsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CALI_LEDSTATUS_TYPE], $"{LEDColorType.Running}");
                _centralController.SendToInstrument(cmsg);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnSetColourRunning error: " + ex.Message, ex);
            }
        }
        /// <summary>
        /// set the LED display to Reaching for sample
        /// </summary>
        private void OnSetColourReaching()
        {
            try
            {
                LCLog.Debug("OnSetColourReaching");
                SessionInsData.LEDText += $"Set To Colour Reaching:\n";
                CommandMessage cmsg = new CommandMessage(CommandType.CALI_LED_SET_LED_STATUS);
                cmsg.TargetIPAddress = SessionInsData.IPAddress;
                // The log text says "Reaching", but the enum member sent is ReachingForSample.
                cmsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CALI_LEDSTATUS_TYPE], $"{LEDColorType.ReachingForSample}");
                _centralController.SendToInstrument(cmsg);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnSetColourReaching error: " + ex.Message, ex);
            }
        }

        #endregion
        /// <summary>
        /// Both flags default to false; the constructor's IsInitialized assignment sets
        /// _isNotInitialized to true.
        /// </summary>
        bool _isInitialized;
        bool _isNotInitialized;
        /// <summary>
        /// The RGB fields start at 0 until a colour handler or the bound inputs set them.
        /// </summary>
        private int _customRed;
        private int _customGreen;
        private int _customBlue;

        /// <summary>
        /// These base-class hooks take no action for this panel.
        /// </summary>
        protected override void OnInitSystem()
        {}
        protected override void OnHomeAll()
        {}
        protected override void OnLiveImage()
        {}
        protected override void OnAutoFocus()
        {}
    }
}
