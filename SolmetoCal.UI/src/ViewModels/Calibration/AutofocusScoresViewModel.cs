using BranoTro.Common.DataModel;
using BrineTo.DataModel;
using SolmetoCal.Controls;
using SolmetoCal.DataModel;
using SolmetoCal.Hardware;
using SolmetoCal.UI.Extensions;
using BranoTro.DataModel.Event;
using BranoTro.CntControl;
using BranoTro.Common;
using BranoTro.DataModel;
using BranoTro.Common.UI;
using BranoTro.CtConnector;
using BranoTro.MessagingInterfaces;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SolmetoCal.UI.Views.Calibration;
using System.Windows.Threading;
using Unity;

namespace SolmetoCal.UI.ViewModels.Calibration
{
    /// <summary>
    /// This class is the view model for the AutofocusScoresView.xaml view.  It is the main view 
    /// for the Autofocus Scores Check tab in the Calibration panel.
    /// 
    /// It allows the user to perform a range scan over Autofocus Scores values vs position data.
    /// </summary>
    public class AutofocusScoresViewModel : BaseCalibrationViewModel
    {
        #region Declarations

        // This is the dialog service.  It is used to display messages to the user.
        private readonly IDialogService _dialogService;

        private CalManager calManager = (CalManager)BranoTro.Common.UnityIoC.AppContainer.Resolve(typeof(CalManager));

        // This is the AutofocusScoresView that will display the graph.  It is assigned when the view is created.
        private AutofocusScoresView _autofocusScoresView;

        private string _defaultChartTitle = "Autofocus Scores Data";

        // This is the Graph Title.
        private string _chartTitle;

        // This is the flag indicating whether to scan a 100um range.
        // If false, the scan is a 25um range.
        private bool _step100um;

        // Path to save images
        private string _imagesPath = "";

        // Flag to indicate whether to save images from the focus stack to disk
        protected bool _saveImages;

        /// <summary>
        /// IC35364: The Test button will trigger the test.  The Test button will be disabled while the test is running.
        /// </summary>
        private string _TestLabel = "Test";
        private bool _testButtonOK = true;

        // Chart data to display
        private ObservableCollection<LineChartData> _chartData;

        #endregion

        #region Properties

        /// <summary>
        /// This command is used to perform the calibration initialization.
        /// </summary>
        public DelegateCommand InitCommand { get; set; }

        /// <summary>
        /// This is the command bound to the UI button.  It is used to perform the test.
        /// </summary>
        public DelegateCommand TestCommand { get; set; }

        /// <summary>
        /// This command is used to store the view object when the chart is loaded.
        /// </summary>
        public DelegateCommand<AutofocusScoresView> ChartLoadedCommand { get; set; }

        /// <summary>
        /// IC35364: The Test button will trigger the test.  The Test button will be disabled while the test is running.
        /// </summary>
        public string TestLabel
        {
            get
            {
                return _TestLabel;
            }
            set
            {
                SetProperty(ref _TestLabel, value, nameof(TestLabel));
            }
        }

        /// <summary>
        /// IC35364: The Test button will trigger the test.  The Test button will be disabled while the test is running.
        /// </summary>
        public bool IsTestButtonOK
        {
            get
            {
                // The button is enabled only while both the local flag and system init are true.
                // CanClose reads this combined value to tell whether a test is running.
                return (_testButtonOK & IsSystemInitOK);
            }
            set
            {
                SetProperty(ref _testButtonOK, value, nameof(IsTestButtonOK));
                // SetProperty already raises the change only when the value differs. This extra
                // raise always fires, so bound controls and the ObservesCanExecute on TestCommand
                // re-query even when the flag is unchanged.
                RaisePropertyChanged(nameof(IsTestButtonOK));


            }
        }

        /// <summary>
        /// This property is the title of the graph.
        /// </summary>
        public string ChartTitle
        {
            get
            {
                return _chartTitle;
            }
            set
            {
                SetProperty(ref _chartTitle, value, nameof(ChartTitle));
            }
        }

        /// <summary>
        /// This property is used to store the UI state of the 100um checkbox.
        /// </summary>
        public bool Checked100um
        {
            get
            {
                return _step100um;
            }
            set
            {
                SetProperty(ref _step100um, value, nameof(Checked100um));
            }
        }

        /// <summary>
        /// This property is used to store the UI state of the 25um checkbox.
        /// </summary>
        public bool Checked25um
        {
            get
            {
                return !_step100um;
            }
            set
            {
                // Both checkboxes share one field: checking 25um stores false in _step100um.
                // Because of this, the two radio-style options can never both be true.
                SetProperty(ref _step100um, !value, nameof(Checked25um));
            }
        }

        /// <summary>
        /// This property is used to store the UI state of the Save Images checkbox.
        /// </summary>
        public bool SaveImages
        {
            get
            {
                return _saveImages;
            }
            set
            {
                SetProperty(ref _saveImages, value, nameof(SaveImages));
            }
        }

        /// <summary>
        /// Chart data for line chart. The chart is bound to the ChartData property of this view model.
        /// </summary>
        public ObservableCollection<LineChartData> ChartData
        {
            get
            {
                return _chartData;
            }
            set
            {
                SetProperty(ref _chartData, value, nameof(ChartData));
            }
        }

        #endregion

        /// <summary>
        /// Constructor for the AutofocusScoresViewModel class.  The constructor takes the
        /// IRegionManager and IDialogService as parameters.  The IDialogService is used to
        /// display messages to the user.  The constructor also subscribes to the system init,
        /// focus scores and focus stack events.
        /// </summary>
        /// <param name="regionManager">The region manager.  Required by base class</param>
        /// <param name="dialogService">The dialog service.</param>
        public AutofocusScoresViewModel(IRegionManager regionManager, IDialogService dialogService)
            : base(regionManager)
        {
            _dialogService = dialogService;

            this.Title = "Autofocus Scores Check";

            ChartTitle = _defaultChartTitle;

            _light = new Light() { Name = "Green", Index = 0, Wavelength = 524 };

            _regionManager = regionManager;

            _centralController = (CentralControl)BranoTro.Common.UnityIoC.AppContainer.Resolve(typeof(CentralControl));

            InitSystemCommand = new DelegateCommand(OnInitSystem).ObservesCanExecute(() => EnableSystemInit);
            TestCommand = new DelegateCommand(OnTestStart).ObservesCanExecute(() => IsTestButtonOK);
            ChartLoadedCommand = new DelegateCommand<AutofocusScoresView>(OnChartLoaded);
            EventAggregator.GetEvent<CalSystemInitReturnEvent>().Subscribe(OnSystemInitReturn);
            EventAggregator.GetEvent<AutoFocusScoresReturnEvent>().Subscribe(OnTestCompletedReturn);
            EventAggregator.GetEvent<FocusStackCompleteEvent>().Subscribe(OnFocusStackComplete);

            UpdateParameters();

            // get the instrument with the active ID

            SessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID == _centralController.ActiveInstrumentID);

            LCLog.Debug("AutofocusScoresViewModel created");
        }

        /// <summary>
        /// DelegateCommand to handle loaded event for line chart
        /// </summary>
        /// <param name="view"></param>
        private void OnChartLoaded(AutofocusScoresView view)
        {
            _autofocusScoresView = view;
        }


        /// <summary>
        /// This method is used to destroy the view model.  It is called when the view is closed.
        /// The method unsubscribes from the focus scores and focus stack events.
        /// </summary>
        public override void Destroy()
        {
            // The init event subscription is not removed here, unlike the scores and focus stack
            // subscriptions.
            base.Destroy();
            EventAggregator.GetEvent<AutoFocusScoresReturnEvent>().Unsubscribe(OnTestCompletedReturn);
            EventAggregator.GetEvent<FocusStackCompleteEvent>().Unsubscribe(OnFocusStackComplete);
        }

        /// <summary>
        /// Can be closed if focus score test measurement not running.
        /// </summary>
        /// <returns></returns>
        public override bool CanClose()
        {
            // Closing is always allowed before init, because no test can start without a
            // successful init.
            if (!IsSystemInitOK)
            {
                return true;
            }

            // Closing is refused while a test runs, so the completion handler still has a live
            // view to render into and to save the chart from.
            if (IsTestButtonOK == false)
            {
                ToastNotifications.ShowWarningToast("Focusing score calculation is in progress.  Please wait for completion before closing.", true);
                return false;
            }

            return true;
        }



        private void UpdateParameters()
        {
        }

        #region Step Methods

        /// <summary>
        /// This method uses the CalManager to initialize the calibration system.
        /// </summary>
        protected override void OnInitSystem()
        {
            try
            {
                // A connected instrument is required, because init and the test both send commands
                // to SessionInsData.IPAddress.
                if (SessionInsData == null || SessionInsData.InstrumentConnectionState != ConnectionState.Connected)
                {
                    ToastNotifications.ShowWarningToast("Please Connect instrument first.", true);

                    return;
                }

                LCLog.Debug("OnInitSystem");

                calManager.OnInitCalSystem(CalibrateType.AutofocusScores);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnInitSystem error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Handles the result of the calibration system initialization.
        /// </summary>
        /// <param name="data"></param>
        protected void OnSystemInitReturn((bool status, CalibrateType calibrateType,ScanPoint4D devicePosition) data)
        {
            if (data.calibrateType == CalibrateType.AutofocusScores)
            {
                // Only init results for this calibration type are handled, because other
                // calibration screens share the same event.
                IsSystemInitOK = data.status;

                // A failed init also disables the Test button.
                IsTestButtonOK = IsSystemInitOK;
            }
        }

        #endregion

        #region Test methods

        /// <summary>
        /// This method is called when the user presses the Test button. It starts the scan.
        /// </summary>
        private void OnTestStart()
        {
            try
            {
                if (!_dialogService.ShowOkCancelDialog(
                    "This operation scans the entire focus range.  Proceed?",
                    "Calculate Focus Scores",
                     MessageBoxImage.None))

                {
                    return;
                }

                LCLog.Debug("OnTestStart");

                ChartTitle = "Autofocus Scores";

                SystemConfig config = SessionInsData.InstrumentConfiguration;

                // The fiducial exposure time is used only when it is positive. Otherwise the
                // previous _defaultExpValue stays in effect.
                if (config.PeriscopeReticleConfig.FiducialDetectionExposureTime > 0.0)
                {
                    _defaultExpValue = config.PeriscopeReticleConfig.FiducialDetectionExposureTime;
                }
                    
                ExpValue = _defaultExpValue;
                

                // If no light matches the configured name, the previously set light is kept, which
                // is initially Green at index 0.
                Light light = config.LightSource.GetLightByName(config?.PeriscopeReticleConfig?.FiducialDetectionLightSource);
                if (light != null)
                    _light = light;

                //Focus range items

                //Minimum position
                MinFocusValue = config.Focus.LowerLimit;

                //Maximum position
                MaxFocusValue = config.Focus.UpperLimit;

                // Values for focus scan performed using the AF button on UI Fine Focus Knob

                CommandMessage commandMessage =
                    new CommandMessage(CommandType.StartAutofocus);

                AutoFocusParameters focusParams = new AutoFocusParameters()
                {
                    FocusMotorType = FocusMotorType.Piezo,

                    StepSize = _step100um ? 0.1 : 0.025,
                    StartPosition = 0,
                    MaxPosition = MaxFocusValue,
                    MinPosition = MinFocusValue,
                    ROI = null,
                    LightName = _light.Name,
                    ExposureTime = ExpValue,
                    CalibrateType = CalibrateType.AutofocusScores
                };

                // The autofocus options travel as JSON under the shared API key. The save-images
                // flag travels as the bool's string form, "True" or "False".
                commandMessage.CommandParams.Add(
                    ApiConstants.apiKeys[ParamsId.CAL_DATA],
                    focusParams.ToJson());

                // add this flag to save the image to disk
                commandMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.INS_DEBUG_MODE],
                    SaveImages.ToString());

                commandMessage.TargetIPAddress = SessionInsData.IPAddress;

                _centralController.SendToInstrument(commandMessage);

                // The UI switches to the running state only after the command has been sent. If
                // SendToInstrument throws, the catch logs the error and leaves the button enabled.
                TestLabel = "Testing...";
                IsTestButtonOK = false;

                // _imagesPath is set after the command is sent. Both the chart save and the focus
                // stack image save rely on it being assigned before the instrument's return events
                // are handled.
                string basePath = RunningConfigManager.GetApplicationHistoryLocation();
                string testPath = RunningConfigManager.GetHistoryRelativeTestPath("AutofocusScoresTest", SessionInsData?.InstrumentProductInfo?.InstrumentSN);
                _imagesPath = System.IO.Path.Combine(basePath, testPath);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnTestStart error: " + ex.Message, ex);
            }
        }
        /// <summary>
        /// Saves the current chart image to the given path (will create directory as necessary).  Returns the full path to final saved image.
        /// </summary>
        /// <param name="basePath">Base path for history save folder.</param>
        /// <returns>Full path to saved file.</returns>
        private string SaveChartImage(string basePath)
        {
            // CreateDirectory does nothing when the folder already exists, so repeated tests reuse
            // the same folder. They overwrite image.png there.
            System.IO.Directory.CreateDirectory(basePath);
            string imgPath = System.IO.Path.Combine(basePath, "image.png");
            (int Width, int Height) imgSize = Constants.DefaultChartImageSizeWh;
            using (var b = new System.Drawing.Bitmap(imgSize.Width, imgSize.Height))
            {
                // This requires OnChartLoaded to have run, which stores the view; otherwise
                // _autofocusScoresView is null here.
                _autofocusScoresView.LineChart.Render(b);
                b.Save(imgPath, System.Drawing.Imaging.ImageFormat.Png);
            }
            return imgPath;
        }



        /// <summary>
        /// This method handles the AutoFocusScoresReturn event.  It verifies that the test is complete,
        /// checks the results, and displays a message to the user.
        /// </summary>
        private void OnTestCompletedReturn((bool status, Dictionary<double, double> varianceScores, Dictionary<double, double> laplacianScores) data)
        {
            bool bOK = data.status;

            LCLog.Debug(String.Format("OnTestCompletedReturn status: {0}", bOK));

            void uiAction()
            {
                // The button is restored before any result check, so a failed or flat result never
                // leaves the Test button disabled. The same restore also unblocks CanClose.
                TestLabel = "Test";
                IsTestButtonOK = true;

                if (bOK)
                {
                    // Max and Min throw on an empty sequence, so a successful status with an empty
                    // score dictionary raises an exception inside the dispatched action. The
                    // button state has already been restored above by that point.
                    double maxVarianceScore = data.varianceScores.Values.ToList().Max();
                    double minVarianceScore = data.varianceScores.Values.ToList().Min();
                    double maxLapScore = data.laplacianScores.Values.ToList().Max();
                    double minLapScore = data.laplacianScores.Values.ToList().Min();

                    // A zero range would make the normalization below divide by zero, and a flat
                    // curve gives no focus information anyway. The test is therefore reported as
                    // failed, and no chart is drawn or saved.
                    if ((maxVarianceScore - minVarianceScore) == 0)
                    {
                        _dialogService.ShowOkDialog(
                            $"No variation in the Variance scores: {maxVarianceScore}",
                            "Autofocus Scores Test",
                            MessageBoxImage.Error);

                        ToastNotifications.ShowErrorToast("Autofocus Scores Test failed", false);

                        return;
                    }
                    if ((maxLapScore - minLapScore) == 0)
                    {
                        _dialogService.ShowOkDialog(
                            $"No variation in the Laplacian scores: {maxLapScore}",
                            "Autofocus Scores Test",
                            MessageBoxImage.Error);

                        ToastNotifications.ShowErrorToast("Autofocus Scores Test failed", false);

                        return;
                    }

                    ObservableCollection<LineChartData> chartData = new ObservableCollection<LineChartData>();

                    foreach (KeyValuePair<double, double> step in data.varianceScores)
                    {
                        // Dividing by (max - min) maps each score into 0..1, with the lowest score
                        // at 0 and the highest at 1. For example, with min 200 and max 1200, a
                        // score of 700 plots as (700 - 200) / 1000 = 0.5. This puts the variance
                        // and Laplacian curves on one axis even though their raw magnitudes
                        // differ.
                        double adjustedScore = (step.Value - minVarianceScore) / (maxVarianceScore - minVarianceScore);

                        LCLog.Debug(String.Format("Variance: {0}, {1}, {2} , {3}", step.Key, adjustedScore, maxVarianceScore, minVarianceScore));

                        chartData.Add(new LineChartData("VarianceScore", step.Key, (step.Value - minVarianceScore) / (maxVarianceScore - minVarianceScore)));
                    }

                    foreach (KeyValuePair<double, double> step in data.laplacianScores)
                    {
                        double adjustedScore = (step.Value - minLapScore) / (maxLapScore - minLapScore);

                        LCLog.Debug(String.Format("Laplacian: {0}, {1}, {2}, {3}", step.Key, adjustedScore, maxLapScore, minLapScore));

                        chartData.Add(new LineChartData("LaplacianScore", step.Key, (step.Value - minLapScore) / (maxLapScore - minLapScore)));

                    }
                    ChartData = chartData;

                    // save the chart image

                    SaveChartImage(_imagesPath);

                    ToastNotifications.ShowInfoToast("Autofocus Scores Test result saved", true);
                }
                else
                {
                    ToastNotifications.ShowErrorToast("Autofocus Scores Test failed", false);
                }
            }

            // The EventAggregator subscription is handled in a thread that was not created by
            // the UI, so we need to marshal the call back to the UI thread.
            // Failure to do this will result in IL-55070 where we see crashes on machines
            // with slower GUI hardware.
            Application.Current.Dispatcher.BeginInvoke(
                (Action)uiAction,
                DispatcherPriority.Render);

        }

        protected void OnFocusStackComplete(bool result)
        {
            // This try/catch only covers queuing the action. Exceptions thrown inside the
            // dispatched lambda are not caught here.
            try
            {
                LCLog.Debug($"OnFocusStackComplete");

                // The EventAggregator subscription is handled in a thread that was not created by
                // the UI, so we need to marshal the call back to the UI thread.
                // Failure to do this will result in IL-55070 where we see crashes on machines
                // with slower GUI hardware.
                Application.Current.Dispatcher.BeginInvoke(
                    (Action)(() =>
                    {
                        if (result)
                        {
                            // Each image is written under its channel display name. Images with
                            // the same display name within one stack would overwrite each other on
                            // disk.
                            foreach (LxImage image in SessionInsData.CurrentFocusStack)
                            {
                                // ensure folder exists
                                System.IO.Directory.CreateDirectory(_imagesPath);

                                // Null entries in the focus stack are skipped rather than failing
                                // the whole save.
                                if (image != null)
                                {
                                    // save image

                                    image.SaveImageData(_imagesPath, image.ChannelInfo.ImageDisplayName);
                                }
                            }
                        }
                    }),
                    DispatcherPriority.Render);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnFocusStackComplete error: " + ex.Message, ex);
            }
        }

        #endregion



        #region Disabled Methods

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
