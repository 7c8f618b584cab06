/*
 * Drives an LCD backlight calibration panel. Each button handler appends a line to the session's
 * LCDText log and sends one CommandMessage to the active instrument's IP address through
 * CentralControl. Replies come back as aggregator events. An open-device reply sets IsOpenOK,
 * which disables the open/close button and enables the dim, brighten and set-brightness buttons. A
 * brightness reply overwrites BrightnessParameter. The session data is found by matching the
 * active instrument ID in SystemData.ListInsData, both at construction and again on each
 * open/close press.
 */
using SolmetoCal.UI.ViewModels.Calibration;
using BranoTro.Common;
using BranoTro.Common.DataModel;
using BranoTro.Common.UI;
using BranoTro.CntControl;
using BranoTro.DataModel;
using BranoTro.DataModel.Event;
using BranoTro.MessagingInterfaces;
using Prism.Commands;
using Prism.Common;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Linq;
using System.Windows;
using Unity;

namespace SolmetoCal.UI.ViewModels
{
    public class LCDBacklightViewModel : BaseCalibrationViewModel
    {
        private string _openCloseButtonLabel = "Open";
        private bool _isInitialized;
        private bool _isOpenOK;
        /// <summary>
        /// Starts false, so the open/close button is disabled until the constructor's IsOpenOK
        /// assignment runs the setter.
        /// </summary>
        private bool _enableOpen;
        private readonly IDialogService _dialogService;
        public LCDBacklightViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager)
        {
            Title = "LCD Backlight";
            _dialogService = dialogService;
            _regionManager = regionManager;
            _centralController = UnityIoC.AppContainer.Resolve<CentralControl>();
            // Prism re-queries CanExecute whenever the observed property raises PropertyChanged.
            // The open/close button follows EnableOpen and the other three follow IsOpenOK, and
            // the IsOpenOK setter keeps the two flags opposite, so exactly one group is enabled at
            // a time.
            OpenCloseButtonCommand = new DelegateCommand(OnOpenCloseCommand).ObservesCanExecute(() => this.EnableOpen);
            SetBrightnessCommand = new DelegateCommand(OnSetBrightness).ObservesCanExecute(() => IsOpenOK);
            DimCommand = new DelegateCommand(OnDimCommand).ObservesCanExecute(() => IsOpenOK);
            BrightCommand = new DelegateCommand(OnBrightenCommand).ObservesCanExecute(() => IsOpenOK);
            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Subscribe(OnSelectedInstrumentChanged);
            EventAggregator.GetEvent<LCDOpenDeviceReturnEvent>().Subscribe(OnOpenDeviceReturn);
            EventAggregator.GetEvent<LCDBrightnessPercentReturnEvent>().Subscribe(OnGetBrightnessReturn);
            // This runs the setter even though _isOpenOK is already false, because the setter
            // assigns EnableOpen unconditionally; that assignment is what first enables the
            // open/close button.
            IsOpenOK = false;
            // FirstOrDefault yields null when no entry has the active instrument ID. The dim,
            // brighten and set handlers use SessionInsData without a null check, so in that case
            // they throw, and their catch blocks only log the error.
            SessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID == _centralController.ActiveInstrumentID);
            LCLog.Debug("LCDBacklightViewModel created");
        }
        public bool IsInitialized
        {
            get => _isInitialized;
            set => SetProperty(ref _isInitialized, value);
        }
        public DelegateCommand OpenCloseButtonCommand { get; set; }
        public DelegateCommand DimCommand { get; set; }
        public DelegateCommand BrightCommand { get; set; }
        public DelegateCommand BrightnessTestCommand { get; set; }
        public DelegateCommand ResponsivenessTestCommand { get; set; }
        public DelegateCommand SetBrightnessCommand { get; set; }
        public string OpenCloseButtonLabel { get { return _openCloseButtonLabel; } set { SetProperty(ref _openCloseButtonLabel, value); } }
        private string _brightnessParameter = "50";

        public bool IsOpenOK
        {
            get { return _isOpenOK; }
            set { SetProperty(ref _isOpenOK, value);
                // Keeps EnableOpen the inverse of IsOpenOK. For example, a successful open reply
                // (true) sets EnableOpen to false, while a failed one (false) leaves the
                // open/close button usable.
                EnableOpen = !_isOpenOK;
            }
        }
        public bool EnableOpen
        {
            get { return _enableOpen; }
            set { SetProperty(ref _enableOpen, value); }
        }
        public string BrightnessParameter
        {
            get => _brightnessParameter;
            set
            {
                SetProperty(ref _brightnessParameter, value);
                RaisePropertyChanged(nameof(BrightnessParameter));
            }
        }

        public override void Destroy()
        {
            base.Destroy();
            // Mirrors the three subscriptions made in the constructor; any subscription added
            // there needs a matching Unsubscribe here.
            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Unsubscribe(OnSelectedInstrumentChanged);
            EventAggregator.GetEvent<LCDOpenDeviceReturnEvent>().Unsubscribe(OnOpenDeviceReturn);
            EventAggregator.GetEvent<LCDBrightnessPercentReturnEvent>().Unsubscribe(OnGetBrightnessReturn);
        }
        #region Command Methods
        /// <summary>
        /// mark the LCD as initialized
        /// </summary>
        private void OnInitialize()
        {
            try
            {
                LCLog.Debug("OnInitialize");
                // Only the local log and the IsInitialized flag change here; nothing is sent to
                // the instrument. If SessionInsData is null, the exception is logged and
                // IsInitialized stays unchanged.
                SessionInsData.LCDText += "Initialize:\n";
                IsInitialized = true;
            }
            catch (Exception ex)
            {
                LCLog.Error("OnInitialise LCD error: " + ex.Message, ex);
            }
        }
        private void OnOpenCloseCommand()
        {
            try
            {
                // The session is looked up again so that a change of active instrument since
                // construction is picked up. A null or disconnected session stops here with a
                // warning, before anything is logged or sent.
                SessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID == _centralController.ActiveInstrumentID);
                if (SessionInsData == null || !SessionInsData.IsConnected)
                {
                    ToastNotifications.ShowWarningToast("Please connect instrument first.", true);
                    return;
                }
                LCLog.Debug("OnOpenCloseCommand");
                // The current button label is what gets logged, so with the default label the log
                // reads "Open Device".
                SessionInsData.LCDText += _openCloseButtonLabel + " Device\n";
                // The same command type is sent whether the label says open or close, and no
                // parameter tells the instrument which one is meant.
                CommandMessage cmsg = new CommandMessage(CommandType.CALI_LCD_OPEN_CLOSE);
                cmsg.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(cmsg);                
            }
            catch (Exception ex)
            {
                LCLog.Error("OnOpenCloseCommand error: " + ex.Message, ex);
            }
        }
        private void OnDimCommand()
        {
            try
            {
                LCLog.Debug("OnDimCommand");
                SessionInsData.LCDText += "OnDimCommand:\n";
                // Dim and brighten carry no parameters; only the command type and target address
                // are set.
                CommandMessage cmsg = new CommandMessage(CommandType.CALI_LCD_DIM_SCREEN);
                cmsg.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(cmsg);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnDimCommand error: " + ex.Message, ex);
            }
        }
        private void OnBrightenCommand()
        {
            try
            {
                LCLog.Debug("OnBrightenCommand");
                SessionInsData.LCDText += "OnBrightenCommand:\n";
                CommandMessage cmsg = new CommandMessage(CommandType.CALI_LCD_BOOST_SCREEN);
                cmsg.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(cmsg);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnBrightenCommand error: " + ex.Message, ex);
            }
        }

        private void OnSetBrightness()
        {
            try
            {
                LCLog.Debug("OnSetBrightness");
                SessionInsData.LCDText += "OnSetBrightness: " + BrightnessParameter + "%\n";
                CommandMessage cmsg = new CommandMessage(CommandType.CALI_LCD_SET_LCD_BRIGHTNESS);
                // Trim strips surrounding whitespace, so " 75 " is sent as "75", while the log
                // line above keeps the untrimmed text. No numeric or range check is made before
                // sending, and a null BrightnessParameter throws and is caught below.
                cmsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CALI_LCD_BRIGHTNESS_PERCENT], BrightnessParameter.Trim());
                cmsg.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(cmsg);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnSetBrightness error: " + ex.Message, ex);
            }
        }
        private void OnGetBrightness()
        {
            try
            {
                LCLog.Info("OnGetBrightness");
                SessionInsData.LCDText += "OnGetBrightness:\n";
                // No value is returned here; any reply comes through
                // LCDBrightnessPercentReturnEvent to OnGetBrightnessReturn.
                CommandMessage cmsg = new CommandMessage(CommandType.CALI_LCD_GET_LCD_BRIGHTNESS);
                cmsg.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(cmsg);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnGetBrightness error: " + ex.Message);
            }
        }
        private void OnGetBrightnessReturn((bool succeeded, int value) data)
        {
            // On success the reported percent replaces the field, so (true, 80) sets "80". On
            // failure the field keeps its previous text and only an error is logged.
            if (data.succeeded) { 
            BrightnessParameter = data.value.ToString();
            }
            else
            {
                LCLog.Error("Error returned from LCD Backlight");
            }

        }

        #endregion
        protected void OnOpenDeviceReturn(bool bOK)
        {
            // The instrument's open reply drives both button groups through the IsOpenOK setter.
            IsOpenOK = bOK;
        }
        /// <summary>
        /// These base-class hooks take no action for this panel.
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

    }
}
