/*
 * Drives the EMC calibration page by sending commands to the active instrument through the central
 * controller and reacting to replies that come back as aggregator events. The user must first
 * initialise the system; the init reply sets the readiness flags, loads the TEC parameters when
 * the core has thermal control, and asks the instrument whether the core is clamped. On a core
 * with thermal control, the EMC commands stay unavailable until the TEC start reply (ramping mode)
 * or the temperature-reached reply (maintaining mode) enables them. Most button states are private
 * flags ANDed with IsSystemInitOK. The constructor subscribes to every reply event, and Destroy
 * unsubscribes each one.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using JetBrains.Annotations;
using BranoTro.Common;
using BranoTro.Common.UI;
using BranoTro.CntControl;
using BranoTro.DataModel;
using BranoTro.DataModel.Event;
using BranoTro.MessagingInterfaces;
using SolmetoCal.Controls;

using SolmetoCal.UI.Extensions;
using BrineTo.DataModel;
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;

using SolmetoCal.UI.Views.Calibration;
using Unity;

namespace SolmetoCal.UI.ViewModels.Calibration
{
    public class EMCViewModel : BaseCalibrationViewModel
    {
        #region Fields

        /// <summary>
        /// Anchor for the status log: each completion message is inserted directly after this text,
        /// so the newest result appears first.
        /// </summary>
        private static readonly string _statusTextTemplate = "Latest:\n";

        private string _EMCStatusText = _statusTextTemplate;

        /// <summary>
        /// Resolved from the container during field initialisation, which runs before the
        /// constructor body.
        /// </summary>
        private CalManager calManager = ((CalManager)UnityIoC.AppContainer.Resolve(typeof(CalManager)));

        private readonly IDialogService _dialogService;

        /// <summary>
        /// Raw clamp-button flag; IsClampButtonOK exposes it ANDed with IsSystemInitOK, so the
        /// button stays off until init succeeds.
        /// </summary>
        private bool _clampButtonOK;

        private bool _TECOK;
        private bool _emcOk;
        private bool _enableStartButton;
        private bool _enableStopButton;
        private bool _isClamped;

        /// <summary>
        /// Backs RampingChecked and starts false, while maintainingChecked starts true, so
        /// maintaining mode is the initial choice.
        /// </summary>
        private bool rampingChecked;

        /// <summary>
        /// Both TEC panels start hidden; only a successful init reply decides which one becomes
        /// visible.
        /// </summary>
        private Visibility _tecVisible = Visibility.Hidden;
        private Visibility _noneTecVisible = Visibility.Hidden;
        private string _clampActionLabel = "Clamp";

        private bool _enableTECParameters;

        #endregion

        public DelegateCommand EMCStartCommand { get; set; }
        public DelegateCommand EMCStopCommand { get; set; }

        public DelegateCommand TEC_EMCStartCommand { get; set; }
        public DelegateCommand TEC_EMCStopCommand { get; set; }

        public DelegateCommand ClampCoreActionCommand { get; set; }

        #region Properties

        public string EMCStatusText
        {
            get => _EMCStatusText;
            set => SetProperty(ref _EMCStatusText, value);
        }

        public bool IsClampButtonOK
        {
            // Whatever was last assigned, the getter reports false until system init has
            // succeeded.
            get => _clampButtonOK && IsSystemInitOK;
            set => SetProperty(ref _clampButtonOK, value);
        }

        public bool IsTECOK
        {
            get => _TECOK && IsSystemInitOK;
            set => SetProperty(ref _TECOK, value);
        }

        public bool IsEmcOK
        {
            get => _emcOk && IsSystemInitOK;
            set => SetProperty(ref _emcOk, value);
        }

        public Visibility IsTECVisible
        {
            get => _tecVisible;
            set
            {
                SetProperty(ref _tecVisible, value);
                // SetProperty notifies only when the value differs; this extra raise notifies the
                // view even when the same value is assigned again.
                RaisePropertyChanged(nameof(IsTECVisible));
            }
        }

        public Visibility IsNoneTECVisible
        {
            get => _noneTecVisible;
            set
            {
                SetProperty(ref _noneTecVisible, value);
                RaisePropertyChanged(nameof(IsNoneTECVisible));
            }
        }
        
        public bool EnableStartButton
        {
            get => _enableStartButton && IsSystemInitOK;
            set
            {
                SetProperty(ref _enableStartButton, value);
                // Keeps Stop as the inverse of Start in the backing fields. Setting Start to false
                // therefore marks a run as in progress, and CanClose reads that through
                // EnableStopButton.
                EnableStopButton = !_enableStartButton;
            }
        }

        public bool EnableStopButton
        {
            get => _enableStopButton && IsSystemInitOK;
            set => SetProperty(ref _enableStopButton, value);
        }

        public string ClampActionLabel
        {
            get => _clampActionLabel;
            set => SetProperty(ref _clampActionLabel, value);
        }

        public bool IsClamped
        {
            get => _isClamped;
            // Plain setter with no change notification; the visible clamp state is carried by
            // ClampActionLabel instead.
            set => _isClamped = value;
        }

        #endregion

        #region Constructor
        public EMCViewModel(IRegionManager regionManager, IDialogService dialogService)
            : base(regionManager)
        {
            _dialogService = dialogService;
            Title = "EMC";
            _regionManager = regionManager;

            _centralController = ((CentralControl)UnityIoC.AppContainer.Resolve(typeof(CentralControl)));

            // ObservesCanExecute re-queries each command when the observed property raises a
            // change. EMC start and stop share IsEmcOK, and TEC start and stop share IsTECOK, so
            // each pair is enabled or disabled together.
            InitSystemCommand = new DelegateCommand(OnInitSystem).ObservesCanExecute(() => EnableSystemInit);
            EMCStartCommand = new DelegateCommand(OnEMCStart).ObservesCanExecute(() => IsEmcOK);
            EMCStopCommand = new DelegateCommand(OnEMCStop).ObservesCanExecute(() => IsEmcOK);
            TEC_EMCStartCommand = new DelegateCommand(OnTEC_EMCStart).ObservesCanExecute(() => IsTECOK);
            TEC_EMCStopCommand = new DelegateCommand(OnTEC_EMCStop).ObservesCanExecute(() => IsTECOK);

            ClampCoreActionCommand = new DelegateCommand(OnClampCoreActionCommand).ObservesCanExecute(() => IsClampButtonOK);

            // Every subscription added here has a matching Unsubscribe in Destroy; a new reply
            // handler needs both.
            EventAggregator.GetEvent<CalSystemInitReturnEvent>().Subscribe(OnSystemInitReturn);

            EventAggregator.GetEvent<EMCStartReturnEvent>().Subscribe(OnEMCStartReturn);
			EventAggregator.GetEvent<EMCCompletedEvent>().Subscribe(OnEMCCompletedReturn);

			EventAggregator.GetEvent<ClampOpenClampReturnEvent>().Subscribe(OnOpenClampReturn);
            EventAggregator.GetEvent<ClampCloseClampReturnEvent>().Subscribe(OnCloseClampReturn);
            EventAggregator.GetEvent<IsClampedReturnEvent>().Subscribe(OnIsClampedReturn);

            EventAggregator.GetEvent<EMCTecStartReturnEvent>().Subscribe(OnTEC_EMCStartReturn);
            EventAggregator.GetEvent<EMCTecReachTempReturnEvent>().Subscribe(OnTEC_EMCTempReturn);

            IsTECVisible = Visibility.Hidden;
            IsNoneTECVisible = Visibility.Hidden;

            // Picks the session data whose InstrumentID matches the controller's active instrument
            // and is null when none matches. Only OnInitSystem checks for null, and most other
            // handlers dereference it directly.
            SessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID == _centralController.ActiveInstrumentID);

            LCLog.Debug("EMCViewModel created");
        }
        #endregion

        #region Public Methods
        public override void Destroy()
        {
            base.Destroy();

            EventAggregator.GetEvent<CalSystemInitReturnEvent>().Unsubscribe(OnSystemInitReturn);

            EventAggregator.GetEvent<EMCStartReturnEvent>().Unsubscribe(OnEMCStartReturn);
			EventAggregator.GetEvent<EMCCompletedEvent>().Unsubscribe(OnEMCCompletedReturn);

			EventAggregator.GetEvent<ClampOpenClampReturnEvent>().Unsubscribe(OnOpenClampReturn);
            EventAggregator.GetEvent<ClampCloseClampReturnEvent>().Unsubscribe(OnCloseClampReturn);
            EventAggregator.GetEvent<IsClampedReturnEvent>().Unsubscribe(OnIsClampedReturn);

            EventAggregator.GetEvent<EMCTecStartReturnEvent>().Unsubscribe(OnTEC_EMCStartReturn);
            EventAggregator.GetEvent<EMCTecReachTempReturnEvent>().Unsubscribe(OnTEC_EMCTempReturn);
        }

        public override bool CanClose()
        {
            // Before init, nothing can be running, so closing is always allowed.
            if (!IsSystemInitOK)
            {
                return true;
            }
            // A true Stop flag means a run was started and has not completed or been stopped, so
            // closing is refused with a warning.
            if (EnableStopButton)
            {
                ToastNotifications.ShowWarningToast("EMC testing is in progress.  Please wait for completion before closing.", true);
                return false;
            }
            return true;
        }
        #endregion

        #region Private Methods

        protected override void OnInitSystem()
        {
            try
            {
                // Init needs a connected instrument; without one the request is not sent and no
                // init reply will arrive.
                if (SessionInsData == null || !SessionInsData.IsConnected)
                {
                    ToastNotifications.ShowWarningToast("Please Connect instrument first.", true);
                    return;
                }
                LCLog.Debug("OnInitSystem");
                SessionInsData.CalibrationText += "Init System.\n";

                // The result comes back asynchronously as CalSystemInitReturnEvent and is handled
                // in OnSystemInitReturn.
                calManager.OnInitCalSystem(CalibrateType.EMC);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnInitSystem error: " + ex.Message, ex);
            }
        }

        protected void OnSystemInitReturn([NotNull] (bool ret, CalibrateType type, ScanPoint4D _) data)
        {
            // The init reply event is shared with other calibration types, so only EMC replies are
            // acted on here.
            if (data.type == CalibrateType.EMC)
            {
                IsSystemInitOK = data.ret;
                if (!IsSystemInitOK)
                {
                    ToastNotifications.ShowErrorToast("EMC Test System initialization error", false);
                    return;
                }
                SessionInsData.CalibrationText += $"OnSystemInitReturn: IsSystemInitOK=> {IsSystemInitOK}\n";
                // The TEC commands are available only when the core has thermal control; the saved
                // TEC parameters are loaded and unlocked in that case alone.
                IsTECOK = SessionInsData.InstrumentConfiguration.MgCore.HasThermalControl;
                if (IsTECOK)
                {
                    GetWorkflowParameters();
                    EnableTECParameters = true;
                }
                // Start on and, through its setter, Stop off.
                EnableStartButton = IsSystemInitOK;
                IsTECVisible = SessionInsData.InstrumentConfiguration.MgCore.HasThermalControl ? Visibility.Visible : Visibility.Hidden;
                IsNoneTECVisible = SessionInsData.InstrumentConfiguration.MgCore.HasThermalControl ? Visibility.Hidden : Visibility.Visible;
                // Without thermal control, EMC can start right away. With it, EMC stays off until
                // the TEC replies set IsEmcOK.
                IsEmcOK = !IsTECOK && IsSystemInitOK;
                // Query clamped status
                var cmdMsg = new CommandMessage(CommandType.GetCCIsClampedReq);
                cmdMsg.TargetIPAddress = SessionInsData.IPAddress;
                // The reply arrives as IsClampedReturnEvent; OnIsClampedReturn sets the label and
                // first enables the clamp button.
                _centralController.SendToInstrument(cmdMsg);
            }
        }

        private void OnClampCoreActionCommand()
        {
            try
            {
                LCLog.Debug("OnClampCoreActionCommand");
                // Disables the clamp button until the open or close reply re-enables it, so the
                // user cannot send another clamp action while one is pending.
                IsClampButtonOK = false;
                if (IsClamped)
                {
                    _calibrationManager.OnUnclamp();
                    ClampActionLabel = "Unclamping";
                }
                else
                {
                    _calibrationManager.OnClamp();
                    ClampActionLabel = "Clamping";
                }
            }
            catch (Exception ex)
            {
                LCLog.Error("OnClampCoreActionCommand error: " + ex.Message, ex);
            }
        }

        private void GetWorkflowParameters()
        {
            try
            {
                // Reads the saved "TECParamsEMC" values, and any missing key keeps its current
                // default. double.Parse uses the current culture. A value that fails to parse
                // jumps to the catch, so keys before it keep their new values and keys after it
                // keep their defaults.
                var parameters = calManager.LoadPageParameters("TECParamsEMC");
                if (parameters.ContainsKey("MainTemp"))
                {
                    MainTemp = double.Parse(parameters["MainTemp"]);
                }

                if (parameters.ContainsKey("ACTemp"))
                {
                    ACTemp = double.Parse(parameters["ACTemp"]);
                }

                if (parameters.ContainsKey("TempThreshold"))
                {
                    TempThreshold = double.Parse(parameters["TempThreshold"]);
                }

                if (parameters.ContainsKey("TempTimeout"))
                {
                    TempTimeout = double.Parse(parameters["TempTimeout"]);
                }
                if (parameters.ContainsKey("MainSpeed"))
                {
                    MainSpeed = double.Parse(parameters["MainSpeed"]);
                }
                if (parameters.ContainsKey("ACSpeed"))
                {
                    ACSpeed = double.Parse(parameters["ACSpeed"]);
                }
            }
            catch (Exception ex)
            {
                LCLog.Error($"GetWorkflowParameters : error occured while reading configure file: {ex}");
                ToastNotifications.ShowErrorToast($"GetWorkflowParameters : error occured while reading configure file: {ex}", false);
            }
        }

        /// <summary>
        /// Sends an EMC start command to the instrument
        /// </summary>
        private void OnEMCStart()
        {
            try
            {
                LCLog.Debug("OnEMCStart");
                // EMC needs two preconditions: a clamped core, as last reported by the clamp
                // replies, and detected fiducials. Otherwise a dialog explains which one is
                // missing.
                if (IsClamped)
                {
                    if (SessionInsData.InstrumentConfiguration.MgCore.DetectedFiducials != null)
                    {
                        // Assignment rather than append, so starting a run clears the earlier
                        // session log.
                        SessionInsData.CalibrationText = "Start EMC\n";
                        var cmdMsg = new CommandMessage(CommandType.EMCStartReq);
                        cmdMsg.TargetIPAddress = SessionInsData.IPAddress;
                        _centralController.SendToInstrument(cmdMsg);
                        // Clears the controller's stop flag once the start request has been sent.
                        _centralController.StopEMC = false;
                    }
                    else
                    {
                        _dialogService.ShowOkDialog("Core Module Fiducial Calibration must be completed before starting EMC workflow", "EMC Workflow", MessageBoxImage.Error);
                    }
                }
                else
                {
                    _dialogService.ShowOkDialog("Core Module must be clamped before starting EMC workflow", "EMC Workflow", MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                LCLog.Error("OnEMCStart error: " + ex.Message, ex);
            }
        }

		private void OnEMCStop()
        {
            try
            {
                LCLog.Debug("OnEMCStop");
                SessionInsData.CalibrationText += "Stop EMC\n";
                // No message is sent to the instrument from here; the run is halted through the
                // controller's StopEMC flag. TEC and Start are re-enabled straight away.
                _centralController.StopEMC = true;
                IsTECOK = true;
                EnableStartButton = true;
            }
            catch (Exception ex)
            {
                LCLog.Error("OnEMCStop error: " + ex.Message, ex);
            }
        }

        private void OnEMCStartReturn(object value)
        {
            // The payload is unboxed as bool, so any other type throws InvalidCastException. A
            // successful start disables TEC and Start, which enables Stop; a failed start leaves
            // Start available.
            var retStart = (bool)value;
            IsTECOK = !retStart;
            EnableStartButton = !retStart;

            LCLog.Debug($"OnEMCStartReturn status: {retStart}");
        }

        private void OnEMCCompletedReturn((bool ret, bool imageOK, bool clampOK, bool statusLEDsOK, bool sensorsOK, bool pumpsOK, bool tecOK) data)
        {
            var ret = data.ret;
            // Completion ends the run: Start is re-enabled (Stop off), and TEC availability
            // returns to what the hardware supports.
            EnableStartButton = true;
            IsTECOK = SessionInsData.InstrumentConfiguration.MgCore.HasThermalControl;

            LCLog.Debug($"OnEMCCompletedReturn status: {ret}");
            var message = "";
            if (ret)
            {
                var hasTec = SessionInsData.InstrumentConfiguration.MgCore.HasThermalControl;
                // The TEC result counts only on a core with thermal control. For example, with ret
                // true, all other results OK, tecOK false and no thermal control, the message
                // stays empty, and inserting it leaves the status text unchanged.
                if (!(data.imageOK && data.clampOK && data.statusLEDsOK && data.sensorsOK && data.pumpsOK)|| (!data.tecOK && hasTec))
                {
                    message += $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - EMC Workflow Had Failures\n";
                    message += $"{(data.imageOK ? "" : "\tImaging: Failed\n")}";
                    message += $"{(data.clampOK ? "" : "\tClamp: Failed\n")}";
                    message += $"{(data.statusLEDsOK ? "" : "\tStatusLEDs: Failed\n")}";
                    message += $"{(data.sensorsOK ? "" : "\tSensors: Failed\n")}";
                    message += $"{(data.pumpsOK ? "" : "\tPumps: Failed\n")}";
                    if (hasTec)
                    {
                        message += $"{(data.tecOK ? "" : "\tTECs: Failed\n")}";
                    }
                }
            }
            else
            {
                // A false ret is reported as a timeout, whatever the individual results say.
                message += $"\n{DateTime.Now:yyyy-MM-dd HH:mm:ss} - EMC Workflow Timed Out\n";
            }

            // Count() is the LINQ character count of the template, which is 8. With the text
            // "Latest:\nA" and a new message "B", the message is inserted at index 8, giving
            // "Latest:\nBA".
            EMCStatusText = EMCStatusText.Insert(EMCStatusText.IndexOf(_statusTextTemplate) + _statusTextTemplate.Count(), message);
        }

        private void OnTEC_EMCStart()
        {
            try
            {
                // Validation depends on the selected mode; see CheckParametersValid.
                if (!CheckParametersValid(MaintainingChecked))
                {
                    ToastNotifications.ShowErrorToast("Not all parameters provided are valid.", false);
                    return;
                }
                LCLog.Debug("OnTEC_EMCStart");
                SessionInsData.CalibrationText += "Start TEC\n";
                var cmdMsg = new CommandMessage(CommandType.EMCTecTestReq);
                // All values are sent as strings using the current culture's ToString. The mode is
                // RampInit unless maintaining mode is selected.
                cmdMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CAL_TEC_MIN_MAIN_TEMP], MainTemp.ToString());
                cmdMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CAL_TEC_MIN_AC_TEMP], ACTemp.ToString());
                cmdMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.MainSpeedSP], MainSpeed.ToString());
                cmdMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.AmbientSpeedSP], ACSpeed.ToString());
                cmdMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CAL_TEC_TEMP_THRESHOLD], TempThreshold.ToString());
                cmdMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.EMCMode], TecEMCMode.RampInit.ToString());
                if (MaintainingChecked)
                {
                    // The timeout is entered in minutes and sent in milliseconds: 1.0 becomes
                    // 1.0*60*1000 = 60000.
                    cmdMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.Timeout], (TempTimeout*60*1000).ToString());
                    // The indexer replaces the EMCMode entry added above instead of adding a
                    // second entry with the same key.
                    cmdMsg.CommandParams[ApiConstants.apiKeys[ParamsId.EMCMode]] = TecEMCMode.MaintainInit.ToString();
                }
                cmdMsg.TargetIPAddress = SessionInsData.IPAddress;

                _centralController.SendToInstrument(cmdMsg);

                // Locks the TEC inputs while the TEC runs. OnTEC_EMCStop, or a failed temperature
                // reply, unlocks them again.
                EnableTECParameters = false;
            }
            catch (Exception ex)
            {
                LCLog.Error("OnTEC_EMCStart error: " + ex.Message, ex);
            }
        }

        private bool CheckParametersValid(bool isMaintaining)
        {
			// Every mode rejects NaN in the temperatures, speeds and threshold. Maintaining mode
			// also rejects a NaN timeout.
			var isValid = !double.IsNaN(MainTemp) && !double.IsNaN(ACTemp) && !double.IsNaN(MainSpeed) &&
			       !double.IsNaN(ACSpeed) && !double.IsNaN(TempThreshold);
			if (isMaintaining)
			{
				isValid &= !double.IsNaN(TempTimeout);
			}
			else
            {
                // Ramping mode needs both temperatures below 1.0 and both speeds at least 7000.
                // With the defaults (10.0 and 10.0, 7000 and 2100), ramping fails on both
                // temperatures and on ACSpeed, while maintaining mode passes.
                isValid &= MainTemp < 1.0 && ACTemp < 1.0; // Ramping to ambient
                isValid &= MainSpeed >= 7000 && ACSpeed >= 7000;
            }

            return isValid ;

        }

        private void OnTEC_EMCStartReturn((bool ret, string errorDescr) data)
        {
            // EMC becomes available from the start reply only in ramping mode. In maintaining mode
            // it waits for the temperature-reached reply.
            IsEmcOK = data.ret && RampingChecked;
            var message = "TEC error on initialization: " + data.errorDescr;
            if (data.ret)
            {
                message = "TEC Initialized";
                if (RampingChecked)
                {
                    message += ", EMC workflow can be started.";
				}

				// Applies in either mode after a successful start. Start off means Stop on, so
				// CanClose refuses to close while the TEC runs.
				TempStatus = "Ramping";
				EnableStartButton = false;
			}

			// The dialog is marshalled to the UI thread. Invoke is synchronous, so the event's
			// calling thread waits until the delegate returns.
			Application.Current.Dispatcher.Invoke(() => { _dialogService.ShowOkDialog(message, "", MessageBoxImage.None); });

			LCLog.Debug($"OnTEC_EMCStartReturn status: {data.ret}");
        }

	    private void OnTEC_EMCTempReturn((bool ret, string message) data)
	    {
		    // Starts from the failure text and status and replaces both when the temperatures are
		    // reached. Success enables EMC and keeps the TEC inputs locked; failure unlocks them.
		    var message = "TEC error reaching temperatures: " + data.message;
		    TempStatus = "Not reached";
		    IsEmcOK = data.ret;
		    EnableTECParameters = !data.ret;
			if (data.ret)
		    {
			    TempStatus = "Reached";
				message = "TEC temperatures reached.";
			}

			Application.Current.Dispatcher.Invoke(() => { _dialogService.ShowOkDialog(message, "", MessageBoxImage.None); });
		}

		private void OnTEC_EMCStop()
        {
            try
            {
                LCLog.Debug("OnTEC_EMCStop");
                SessionInsData.CalibrationText += "Stop TEC\n";
                var cmdMsg = new CommandMessage(CommandType.EMCTecStopReq);
                cmdMsg.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(cmdMsg);
                // Stopping the TEC disables EMC, unlocks the parameters and re-enables Start,
                // which also turns Stop off.
                IsEmcOK = false;
                EnableTECParameters = true;
                EnableStartButton = true;
            }
            catch (Exception ex)
            {
                LCLog.Error("OnTEC_EMCStop error: " + ex.Message, ex);
            }
        }

        #region Open Close Clamp
        protected void OnOpenClampReturn(bool bOK)
        {
            // BeginInvoke queues the update on the UI thread at Render priority and returns
            // without waiting.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!bOK)
                {
                    ToastNotifications.ShowErrorToast("Unclamp Core failed! Make sure that the instrument door is closed or a cartridge is present.", false);
                    // A failed unclamp leaves IsClamped true and restores the label that offers to
                    // unclamp again.
                    ClampActionLabel = "Unclamp";
                }
                else
                {
                    IsClamped = false;
                    ClampActionLabel = "Clamp";
                }
                // Whether the action succeeded or failed, the clamp button is re-enabled here.
                IsClampButtonOK = true;
            }), DispatcherPriority.Render);
        }

        protected void OnCloseClampReturn(bool bOK)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!bOK)
                {
                    ToastNotifications.ShowErrorToast("Clamp Core failed! Make sure that the instrument door is closed or a cartridge is inserted.", false);
                    // A failed clamp leaves IsClamped false and restores the label that offers to
                    // clamp again.
                    ClampActionLabel = "Clamp";
                }
                else
                {
                    IsClamped = true;
                    ClampActionLabel = "Unclamp";
                }
                IsClampButtonOK = true;
            }), DispatcherPriority.Render);
        }

        protected void OnIsClampedReturn((bool bOK, bool bClamped) data)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // A failed query changes nothing. After init, the clamp button then stays disabled
                // until a clamp or unclamp reply arrives.
                if (data.bOK)
                {
                    IsClamped = data.bClamped;
                    ClampActionLabel = IsClamped ? "Unclamp" : "Clamp";
                    IsClampButtonOK = true;
                }
            }), DispatcherPriority.Render);
        }
        #endregion Open Close Clamp

	    #endregion Private Methods

        #region TEC values
        /// <summary>
        /// Defaults used when the saved parameters lack a key. They pass maintaining-mode
        /// validation but not ramping-mode validation.
        /// </summary>
        private double _mainTemp = 10.0;
        private double _acTemp = 10.0;
        private double _tempThreshold = 0.5;
        private double _mainSpeed = 7000;
        private double _acSpeed = 2100;
        
        private double _tempTimeout = 1.0;
        /// <summary>
        /// Maintaining mode is the initial selection, so the timeout field starts visible.
        /// </summary>
        private bool maintainingChecked = true;

        private string _tempStatus = "None";

        public double MainTemp
        {
            get => _mainTemp;
            set => SetProperty(ref _mainTemp, value);
        }

        public double ACTemp
        {
            get => _acTemp;
            set => SetProperty(ref _acTemp, value);
        }

        public double TempThreshold
        {
            get => _tempThreshold;
            set => SetProperty(ref _tempThreshold, value);
        }

        public double MainSpeed
        {
            get => _mainSpeed;
            set => SetProperty(ref _mainSpeed, value);
        }

        public double ACSpeed
        {
            get => _acSpeed;
            set => SetProperty(ref _acSpeed, value);
        }

        public double TempTimeout
        {
            get => _tempTimeout;
            set => SetProperty(ref _tempTimeout, value);
        }

        /// <summary>
        /// Depends only on MaintainingChecked. Both mode setters raise its change, because
        /// switching either option can flip it.
        /// </summary>
        public Visibility TimeoutVisibility => MaintainingChecked ? Visibility.Visible : Visibility.Hidden;
        
        public bool RampingChecked
        {
            get => rampingChecked;
            set
            {
                SetProperty(ref rampingChecked, value);
                RaisePropertyChanged(nameof(TimeoutVisibility));
            }
        }
        public bool MaintainingChecked
        {
            get => maintainingChecked;
            set
            {
                SetProperty(ref maintainingChecked, value);
                RaisePropertyChanged(nameof(TimeoutVisibility));
            }
        }

        public string TempStatus
        {
            get => _tempStatus;
            set => SetProperty(ref _tempStatus, value);
        }

        

        /// <summary>
        /// Toggled by the TEC commands and replies to lock the TEC inputs while the TEC runs and
        /// unlock them when it stops or fails.
        /// </summary>
        public bool EnableTECParameters
        {
            get => _enableTECParameters;
            set => SetProperty(ref _enableTECParameters, value);
        }
        #endregion

        #region Disabled Methods
        // The EMC runs drive the instrument themselves; the base view's home, live-image and
        // autofocus buttons do nothing here.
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
