/*
 * Runs the core magnet and cartridge position test page. Once an instrument is connected,
 * OnInitSystem checks the core and asks the calibration manager to initialise; the init reply
 * enables homing and focus and turns the cameras on. The clamp command and the clamp replies keep
 * IsClamped and the button label in step with the instrument. The auto command is refused until
 * the core is clamped. Its replies bring per-notch progress, a final list to evaluate and save, or
 * a failure message. While AutoProgressTitle is non-empty, CanClose refuses to close the page.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using BranoTro.Common;
using BranoTro.Common.Extensions;
using BranoTro.MessagingInterfaces;
using BranoTro.DataModel.Event;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using SolmetoCal.DataModel.Results;
using BrineTo.DataModel;
using System.Security.Principal;
using BranoTro.CntControl;
using Prism.Services.Dialogs;
using System.Windows.Threading;
using System.Drawing.Imaging;
using System.Reflection;
using BranoTro.Common.UI;
using System.Windows.Resources;
using BranoTro.ImageProcessing;
using System.Windows.Controls;
using SolmetoCal.UI.Views.Calibration;

using ParameterModel = SolmetoCal.UI.ViewModels.ParameterModel;

namespace SolmetoCal.UI.ViewModels.Calibration
{
    /// <summary>
    /// Page view model that runs the test commands, turns the instrument's replies into page state,
    /// and saves the evaluated results through SolmetoCalResults.
    /// </summary>
    public class CoreMagnetCartridgeTestViewModel : BaseCalibrationViewModel
    {
        /// <summary>
        /// Starts the automatic magnet and cartridge detection, and is enabled only while
        /// IsSystemInitOK is true.
        /// </summary>
        public DelegateCommand AutoMCommand { get; set; }
        public DelegateCommand ClampCoreActionCommand { get; set; }
        public DelegateCommand HomeXYZCommand { get; set; }
        /// <summary>
        /// Result rows built by UpdateResultDataTable: one "Core Magnets" header row followed by
        /// one row per notch pair.
        /// </summary>
        public ObservableCollection<ParameterModel> Datatable
        {
            get { return _datatable; }
            set { SetProperty(ref _datatable, value); }
        }

        private readonly IDialogService _dialogService;

        private ObservableCollection<ParameterModel> _datatable = new ObservableCollection<ParameterModel>();
        /// <summary>
        /// A non-empty value marks a detection run in progress, and CanClose checks this to block
        /// closing.
        /// </summary>
        private string _autoProgressTitle = "";
        private string _autoProgress = "";

        private string _clampActionLabel = "Clamp";
        private string _HomingXYZLabel = "Home XYZ";
        /// <summary>
        /// Read from the page parameters after init and sent with the auto command so the
        /// instrument knows whether to keep its focus stack images.
        /// </summary>
        private bool _saveFocusStackImages = false;
        /// <summary>
        /// Last clamp state reported by the instrument, or assumed after a successful clamp or
        /// unclamp reply.
        /// </summary>
        private bool _isClamped = false;
        /// <summary>
        /// Starts false, so the clamp command stays disabled until a clamp reply or a successful
        /// IsClamped reply sets it to true.
        /// </summary>
        private bool _clampButtonOK = false;
        private bool _homingButtonOK = false;
        public string AutoProgressTitle
        {
            get { return _autoProgressTitle; }
            set
            {
                SetProperty(ref _autoProgressTitle, value);
            }
        }
        public string AutoProgress
        {
            get { return _autoProgress; }
            set
            {
                SetProperty(ref _autoProgress, value);
            }
        }
        public string ClampActionLabel
        {
            get { return _clampActionLabel; }
            set
            {
                SetProperty(ref _clampActionLabel, value);
            }
        }

        public string HomingXYZLabel
        {
            get { return _HomingXYZLabel; }
            set
            {
                SetProperty(ref _HomingXYZLabel, value);
            }
        }
        public bool IsClamped
        { 
            get => _isClamped;
            set => _isClamped = value;
        }
        public bool IsClampButtonOK
        {
            // The command is enabled only when both the local flag and system init are true, so a
            // failed init disables clamping even after a clamp reply.
            get { return _clampButtonOK & IsSystemInitOK; }
            set
            {
                SetProperty(ref _clampButtonOK, value);
            }
        }
        public bool IsHomingButtonOK
        { 
            get { return _homingButtonOK & IsSystemInitOK; }
            set
            {
                SetProperty(ref _homingButtonOK, value);
                RaisePropertyChanged();
            }
        }
        /// <summary>
        /// Sets up the commands with ObservesCanExecute, so Prism re-checks CanExecute whenever the
        /// observed property raises a change, and subscribes each reply handler that drives the
        /// page.
        /// </summary>
        public CoreMagnetCartridgeTestViewModel(IRegionManager regionManager, IDialogService dialogService) : 
            base(regionManager)
        {
            _dialogService = dialogService;

            Title = "Core Cartridge Flatness Test";
            LCLog.Debug("CoreCartridgeViewModel created");
            _regionManager = regionManager;
            // Fixes the page's light selection to the green entry, using index 0.
            _light = new BrineTo.DataModel.Light() { Name = "Green", Index = 0, Wavelength = 524 };

            AutoMCommand = new DelegateCommand(OnAutoMCCommand).ObservesCanExecute(() => IsSystemInitOK);
            ClampCoreActionCommand = new DelegateCommand(OnClampCoreActionCommand).ObservesCanExecute(() => IsClampButtonOK);
            HomeXYZCommand = new DelegateCommand(OnHomeXYZCommand).ObservesCanExecute(() => IsHomingButtonOK);

            // Subscribe Event
            EventAggregator.GetEvent<InstrumentConfigurationReturnEvent>().Subscribe(OnInstrumentConfigurationChanged);
            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Subscribe(OnSelectedInstrumentChanged);
            EventAggregator.GetEvent<CalSystemInitReturnEvent>().Subscribe(OnSystemInitReturn);
            EventAggregator.GetEvent<CalibrationMagnetCartridgeReturnEvent>().Subscribe(OnAutoMCReturn);
            EventAggregator.GetEvent<ClampOpenClampReturnEvent>().Subscribe(OnOpenClampReturn);
            EventAggregator.GetEvent<ClampCloseClampReturnEvent>().Subscribe(OnCloseClampReturn);
            EventAggregator.GetEvent<IsClampedReturnEvent>().Subscribe(OnIsClampedReturn);
            EventAggregator.GetEvent<XYZStageHomeAllReturnEvent>().Subscribe(OnXYZHomeAllReturn);
        }

        /// <summary>
        /// Unsubscribes exactly the handlers that the constructor subscribed, so no instrument
        /// reply reaches the view model after it is destroyed.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();

            // Unubscribe Event
            EventAggregator.GetEvent<InstrumentConfigurationReturnEvent>().Unsubscribe(OnInstrumentConfigurationChanged);
            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Unsubscribe(OnSelectedInstrumentChanged);
            EventAggregator.GetEvent<CalSystemInitReturnEvent>().Unsubscribe(OnSystemInitReturn);
            EventAggregator.GetEvent<CalibrationMagnetCartridgeReturnEvent>().Unsubscribe(OnAutoMCReturn);
            EventAggregator.GetEvent<ClampOpenClampReturnEvent>().Unsubscribe(OnOpenClampReturn);
            EventAggregator.GetEvent<ClampCloseClampReturnEvent>().Unsubscribe(OnCloseClampReturn);
            EventAggregator.GetEvent<IsClampedReturnEvent>().Unsubscribe(OnIsClampedReturn);
            EventAggregator.GetEvent<XYZStageHomeAllReturnEvent>().Unsubscribe(OnXYZHomeAllReturn);
        }
        /// <summary>
        /// Closing is always allowed before init, so a page that never reached the instrument can
        /// be closed. After init, closing is refused only while a detection run has set
        /// AutoProgressTitle.
        /// </summary>
        public override bool CanClose()
        {
            if (!IsSystemInitOK) return true;
            if (!string.IsNullOrEmpty(AutoProgressTitle))
            {
                ToastNotifications.ShowWarningToast("Test is in progress.  Please wait for completion before closing.", true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The checks run in order and each one returns early with a warning toast: first the
        /// instrument must be connected, then the core must be calibrated, then the core must not
        /// be a magnet-offset test type. Any exception is logged and not rethrown.
        /// </summary>
        protected override void OnInitSystem()
        {
            try
            {
                if ((SessionInsData == null) || !SessionInsData.IsConnected)
                {
                    ToastNotifications.ShowWarningToast("Please Connect instrument first.", true);
                    return;
                }
                var configuration = SessionInsData.InstrumentConfiguration;
                if (!configuration.MgCore.IsCalibrated)
                {
                    ToastNotifications.ShowWarningToast("Core calibration is not completed yet.", true);
                    return;
                }
                // When InstalledCoreConfig is null, the ?? makes this false, so a missing core
                // config passes this check.
                if (configuration.MgCore.InstalledCoreConfig?.IsMagnetOffsetTestCoreType() ?? false)
                {
                    ToastNotifications.ShowWarningToast(Title + " only support regular core type.", true);
                    return;
                }

                LCLog.Debug("OnInitSystem");
                SessionInsData.CalibrationText += "Init System.\n";
                CalibrateType = CalibrateType.CoreMagnetCartridge;
                // The result comes back through CalSystemInitReturnEvent and is handled in
                // OnSystemInitReturn.
                _calibrationManager.OnInitCalSystem(CalibrateType.CoreMagnetCartridge);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnInit CoreCartridgeTest error: " + ex.Message, ex);
            }
        }
        /// <summary>
        /// The init event is shared by all calibration types, so replies for other types are
        /// ignored. For this type, the init result turns live image off and sets focus and homing
        /// availability.
        /// </summary>
        protected void OnSystemInitReturn((Boolean IsOK, CalibrateType CalibrateType, ScanPoint4D ScanPoint) data)
        {
            if (data.CalibrateType == CalibrateType.CoreMagnetCartridge)
            {
                IsSystemInitOK = data.IsOK;
                IsLiveImage = false;
                IsFocusSliderEnabled = IsSystemInitOK;
                IsHomingButtonOK = IsSystemInitOK;
                SessionInsData.CalibrationText += $"OnSystemInitReturn: IsSystemInitOK=> {IsSystemInitOK}\n";
                if (IsSystemInitOK)
                {
                    // Turning the cameras on, loading the device list and reading the page
                    // parameters happen on the UI dispatcher, and only after a successful init.
                    Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        var camerasOnCommand = new CommandMessage(CommandType.CamerasOn);
                        camerasOnCommand.TargetIPAddress = SessionInsData.IPAddress;
                        _centralController.SendToInstrument(camerasOnCommand);
                        GetDeviceList();
                        UpdateInstrumentData();
                        UpdateParameters();
                    }), DispatcherPriority.Render);
                }
            }
        }
        /// <summary>
        /// Configuration change events are received but not acted on here.
        /// </summary>
        protected void OnInstrumentConfigurationChanged(object obj)
        {
        }
        /// <summary>
        /// Forwards to the base homing routine with this page's calibrate type.
        /// </summary>
        protected override void OnHomeAll()
        {
            base.OnHomeAll(_calibrateType);
        }
        /// <summary>
        /// Unclamp reply. On failure IsClamped stays unchanged and the label goes back to
        /// "Unclamp", because the core is still clamped. On success the state becomes unclamped. In
        /// both cases the button is re-enabled, which undoes the disable in
        /// OnClampCoreActionCommand.
        /// </summary>
        protected void OnOpenClampReturn(bool bOK)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (!bOK)
                {
                    BranoTro.Common.UI.ToastNotifications.ShowErrorToast("Unclamp Core failed! Make sure that the instrument door is closed or a cartridge is present.", false);
                    ClampActionLabel = "Unclamp";
                }
                else
                {
                    IsClamped = false;
                    ClampActionLabel = "Clamp";
                }
                IsClampButtonOK = true;
            }), DispatcherPriority.Render);
        }
        /// <summary>
        /// Clamp reply, the mirror of OnOpenClampReturn. On failure the state is left unchanged and
        /// the label reads "Clamp". On success IsClamped becomes true and the label reads
        /// "Unclamp".
        /// </summary>
        protected void OnCloseClampReturn(bool bOK)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (!bOK)
                {
                    BranoTro.Common.UI.ToastNotifications.ShowErrorToast("Clamp Core failed! Make sure that the instrument door is closed or a cartridge is inserted.", false);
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
        /// <summary>
        /// Clamp state query reply. Only a successful reply updates the state and label and enables
        /// the clamp button. A failed reply leaves everything as it was, including a disabled
        /// button.
        /// </summary>
        protected void OnIsClampedReturn((bool BOK, bool IsClamped) data)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (data.BOK)
                {
                    IsClamped = data.IsClamped;
                    ClampActionLabel = IsClamped ? "Unclamp" : "Clamp";
                    IsClampButtonOK = true;
                }
            }), DispatcherPriority.Render);
        }
        /// <summary>
        /// The label is reset and homing re-enabled whether homing succeeded or not, so the user
        /// can retry after the error toast.
        /// </summary>
        protected void OnXYZHomeAllReturn(Boolean bOK)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (!bOK)
                {
                    BranoTro.Common.UI.ToastNotifications.ShowErrorToast("XYZ Homing Failed!", false);
                }
                HomingXYZLabel = "Home XYZ";
                IsHomingButtonOK = true;
            }), DispatcherPriority.Render);
        }
        protected override void OnAutoFocus()
        {
            //no need
        }
        protected override void OnLiveImage()
        {
            //no need
        }
        protected override void UpdateDataTable(SystemConfig config)
        {
            //no need
        }
        /// <summary>
        /// Reads the "CoreMagnetCartridgeTest" page parameters. When the set is empty, the previous
        /// flag value is kept. Otherwise the flag is reset to false before parsing, so a missing
        /// key or an unparsable value such as "yes" leaves it false. bool.Parse throws on such a
        /// value, and the exception is logged here.
        /// </summary>
        private void UpdateParameters()
        {
            try
            {
                var parameters = _calibrationManager.LoadPageParameters("CoreMagnetCartridgeTest");
                if (parameters.Any())
                {
                    _saveFocusStackImages = false;
                    if (parameters.ContainsKey("SaveFocusStackImages"))
                    {
                        _saveFocusStackImages = bool.Parse(parameters["SaveFocusStackImages"]);
                    }
                }
            }
            catch (Exception ex)
            {
                LCLog.Error($"UpdateParameters : error occured while reading configure file: {ex}");
            }
        }
        /// <summary>
        /// Rebuilds the table from scratch, and a null list leaves it empty. For example, a pair
        /// with PairID 3, gap 1.23456 and offset -0.0004 gives the row "Notch #3" with the value
        /// "Magnet Gap: 1.235 / Cartridge Offset: -0.000". The row's evaluation text comes from
        /// EvaluateAll, keyed by PairID, and is empty when that pair has no entry.
        /// </summary>
        private void UpdateResultDataTable(List<CoreMagnetCartridgePositions> all_dccs)
        {
            Datatable.Clear();
            if (all_dccs == null) return;

            Datatable.Add(new ParameterModel("Core Magnets", "TextBox", "", "Positions", true));
            var cartridgeTestResult = new CoreMagnetCartridgeTestResult(SessionInsData.InstrumentProductInfo.InstrumentSN,
                    SessionInsData.InstrumentProductInfo.InstrumentName, SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                    SessionInsData?.InstrumentProductInfo?.SoftwareVersion, null, null, all_dccs);
            var evaluate_result = cartridgeTestResult.EvaluateAll();

            foreach (var dcc in all_dccs)
            {
                var magnet_gap = dcc.TopBottomMagnetGap.ToString("0.000");
                var offset = dcc.CoreCartridgeOffset.ToString("0.000");

                string value = $"Magnet Gap: " + magnet_gap + " / Cartridge Offset: " + offset;
                var title = "Notch #" + dcc.PairID;
                Datatable.Add(new ParameterModel(title, "TextBox", value, title, true,
                    evaluate_result.ContainsKey(dcc.PairID) ? evaluate_result[dcc.PairID].GetEnumDesc() : ""));
            }

        }
        /// <summary>
        /// Toggles the clamp based on the last known state. The button stays disabled until the
        /// matching reply handler re-enables it. If the manager call throws, the button stays
        /// disabled.
        /// </summary>
        private void OnClampCoreActionCommand()
        {
            try
            {
                LCLog.Debug("OnClampCoreActionCommand");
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
        /// <summary>
        /// The label and button change only after the send succeeds, so a throwing send leaves
        /// homing enabled. OnXYZHomeAllReturn restores both.
        /// </summary>
        private void OnHomeXYZCommand()
        {
            try
            {
                LCLog.Debug("OnHomeXYZCommand");
                var homingCommand = new CommandMessage(CommandType.XYZStageHomeAll);
                homingCommand.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(homingCommand);
                HomingXYZLabel = "Homing...";
                IsHomingButtonOK = false;
                SessionInsData.CalibrationText += $"HomeXYZ.\n";
            }
            catch (Exception ex)
            {
                LCLog.Error("OnHomeCommand error: " + ex.Message, ex);
            }
        }
        /// <summary>
        /// Item1 carries a progress update for one found pair, Item2 carries the final list of
        /// positions, and when both are null Item3 holds the failure text. With Item1 set, the
        /// progress reads like "Found 3 of 8", using the pair's ID and the installed core's notch
        /// pair count.
        /// </summary>
        private void OnAutoMCReturn((CoreMagnetCartridgePositions, List<CoreMagnetCartridgePositions>,string) data)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                var configuration = SessionInsData.InstrumentConfiguration;
                if (data.Item1 != null)
                {
                    AutoProgress = "Found " + data.Item1.PairID + " of " + $"{configuration.MgCore.InstalledCoreConfig.MagnetNotchPairs.Count}";
                }
                if (data.Item2 != null)
                {
                    LCLog.Debug(string.Format("OnAutoMagentCartridgeReturn: Mangnet Cartridge data received {0}", data.Item2.Count));
                    // Clearing the progress strings ends the in-progress state, so CanClose allows
                    // closing again even if the user then declines to save.
                    AutoProgressTitle = "";
                    AutoProgress = "";
                    var cartridgeTestResult = new CoreMagnetCartridgeTestResult(SessionInsData.InstrumentProductInfo.InstrumentSN,
                        SessionInsData.InstrumentProductInfo.InstrumentName, SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                        SessionInsData?.InstrumentProductInfo?.SoftwareVersion, "", "", data.Item2);
                    var message = "Automated core magnets are successfully detected.\n" +
                                  $"Values are within tolerance = {cartridgeTestResult.Evaluate()}" +
                                  $"\nDo you want to save the results?";
                    // The last argument is true when the overall evaluation failed. Declining the
                    // popup returns before the table is filled or anything is saved.
                    if (!TryGetUsernameFromPopup(out var username, out var notes, message,
                            "Auto Core Magnet Detection",
                            false, false, cartridgeTestResult.Evaluate() == EvalResult.Fail))
                    {
                        return;
                    }
                    UpdateResultDataTable(data.Item2);
                    cartridgeTestResult.Username = username;
                    cartridgeTestResult.Notes = notes;
                    // The result is saved only after the username and notes from the popup are
                    // attached, and the current image is saved with it.
                    SolmetoCalResults.AddOrUpdate(cartridgeTestResult, SessionInsData.CurrentLxImage);
                    ToastNotifications.ShowInfoToast($"Core Magnet and Cartridge results are saved to history " +
                        $"{SessionInsData.InstrumentProductInfo.InstrumentName}.", true);
                }
                // Failure path: the progress strings are cleared, and if the user confirms the
                // popup, a result with null positions is saved along with the entered username and
                // notes.
                if ((data.Item1 == null) && (data.Item2 == null)) 
                {
                    AutoProgressTitle = "";
                    AutoProgress = "";
                    var message = "Auto Magnet Core and Cartridge Detection failed: " + data.Item3;
                    if (!TryGetUsernameFromPopup(out var username, out var notes, message,
                            "Auto Magnet and Cartridge Detection",
                            false, false, false))
                    {
                        return;
                    }
                    SolmetoCalResults.AddOrUpdate(
                        new CoreMagnetCartridgeTestResult(SessionInsData.InstrumentProductInfo.InstrumentSN,
                            SessionInsData.InstrumentProductInfo.InstrumentName, SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                            SessionInsData?.InstrumentProductInfo?.SoftwareVersion, username, notes, null), SessionInsData.CurrentLxImage);
                }
            }), DispatcherPriority.Render);
        }
        /// <summary>
        /// Refuses to start until the core is clamped. The flag is sent as "True" or "False" under
        /// the ExternalUse key. The progress strings are set only after a successful send, so a
        /// throwing send does not leave the page blocked from closing.
        /// </summary>
        private void OnAutoMCCommand()
        {
            if (!IsClamped)
            {
                ToastNotifications.ShowWarningToast("Please insert a cartridge and clamp the core.", true);
                return;
            }
            try
            {
                LCLog.Debug("Auto Core Magnet Core and Cartridge Detection");
                SessionInsData.CalibrationText += "Core Module Magnet Core and Cartridge Position Detection.\n";
                var autoMCCommand = new CommandMessage(CommandType.MagentCartridgeAutoCalibrate);
                autoMCCommand.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ExternalUse],_saveFocusStackImages.ToString());
                autoMCCommand.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(autoMCCommand);
                AutoProgressTitle = "Progress : ";
                AutoProgress = "...";
            }
            catch (Exception ex)
            {
                LCLog.Error("Auto Core Magnet and Cartridge Detection error: " + ex.Message, ex);
            }
        }


    }
}
