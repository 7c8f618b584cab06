/*
 * Runs a fiducial screening test on the active instrument and shows a result for each fiducial.
 * OnInitSystem checks that the instrument is connected and optically calibrated, sets
 * CalibrateType to FidJigTest and asks CalManager to initialize. The matching init reply enables
 * the start button and places the optical-centre overlay. OnStart sends a DoFiducialJigScreening
 * command with the grid and start settings, picks the image folder and clears the results. Replies
 * arrive through aggregator events subscribed in the constructor and removed in Destroy: each
 * detected fiducial fills a Pass or Fail slot, the list reply re-enables the button, and a
 * successful stack reply saves the images.
 */
using BranoTro.Common;
using BranoTro.CntControl;
using BranoTro.Common.UI;
using BranoTro.DataModel;
using BranoTro.DataModel.Event;
using BranoTro.MessagingInterfaces;
using SolmetoCal.Controls;
using SolmetoCal.DataModel;
using SolmetoCal.UI.Extensions;
using BrineTo.DataModel;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Unity;
using Prism.Mvvm;
using Unity.Lifetime;

namespace SolmetoCal.UI.ViewModels.Calibration
{
	public class FidJigViewModel : BaseCalibrationViewModel
	{
		#region Members

        /// <summary>
        /// Folder for saved stack images. It stays empty until OnStart builds it from the history
        /// location and the instrument serial, and OnImageStackComplete writes there.
        /// </summary>
        private string _imagesPath = "";

        /// <summary>
        /// Kept only for the error dialog that OnStart shows when the calibration core is not
        /// installed, because the base constructor is not given it.
        /// </summary>
        private readonly IDialogService _dialogService;

        /// <summary>
        /// Resolved from the application container during field initialization, before the
        /// constructor body runs. OnInitSystem uses it to start system initialization.
        /// </summary>
        CalManager calManager = UnityIoC.AppContainer.Resolve<CalManager>();

        private string _FidJigStatusText = "";

        private string _TestLabel = "Start Test";
        private bool _testButtonOK = true;

        /// <summary>
        /// Overlay rectangle for the optical-centre fiducial, in the same units as the detected
        /// imaging offset. All four values are set together in OnSystemInitReturn.
        /// </summary>
        private double _originDrawingActualX;
        private double _originDrawingActualY;
        private double _originDrawingActualWidth;
        private double _originDrawingActualHeight;

        private double _centerX;
        private double _centerY;

        private double _actualCenterX;
        private double _actualCenterY;

        #endregion

        #region Properties 
        public double OriginDrawingActualX { get { return this._originDrawingActualX; } set { SetProperty(ref this._originDrawingActualX, value); } }
        public double OriginDrawingActualY { get { return this._originDrawingActualY; } set { SetProperty(ref this._originDrawingActualY, value); } }
        public double OriginDrawingActualWidth { get { return this._originDrawingActualWidth; } set { SetProperty(ref this._originDrawingActualWidth, value); } }
        public double OriginDrawingActualHeight { get { return this._originDrawingActualHeight; } set { SetProperty(ref this._originDrawingActualHeight, value); } }

        public double CenterX { get { return this._centerX; } set { SetProperty(ref this._centerX, value); } }
        public double CenterY { get { return this._centerY; } set { SetProperty(ref this._centerY, value); } }

        /// <summary>
        /// Each assignment calls UpdateCurrentDataTable, even when the value is unchanged, because
        /// the SetProperty result is ignored.
        /// </summary>
        public double ActualCenterX { get { return this._actualCenterX; } set { SetProperty(ref this._actualCenterX, value); UpdateCurrentDataTable(); } }
        public double ActualCenterY { get { return this._actualCenterY; } set { SetProperty(ref this._actualCenterY, value); UpdateCurrentDataTable(); } }

        public DelegateCommand StartCommand { get; set; }

        public string TestLabel
        {
            get { return _TestLabel; }

            set
            {
                SetProperty(ref _TestLabel, value);
            }
        }

        public bool IsTestButtonOK
        {

            // The button is enabled only while both the local flag and IsSystemInitOK hold. A
            // failed init reply therefore keeps it off, even after a finished run sets the flag
            // back to true.
            get { return _testButtonOK && IsSystemInitOK; }

            set
            {
                SetProperty(ref _testButtonOK, value); 
                // StartCommand observes this property, so this notification is what makes it
                // re-query CanExecute. It is raised even when the stored flag did not change,
                // since IsSystemInitOK may have.
                RaisePropertyChanged("IsTestButtonOK");

            }
        }

        public string FidJigStatusText
        {
            get { return _FidJigStatusText; }

            set
            {
                SetProperty(ref _FidJigStatusText, value);
            }
        }

        /// <summary>
        /// Number of grid columns, sent as ColumnCount. Together with zParameter as RowCount, the
        /// defaults give a 10 by 8 grid.
        /// </summary>
        private int _xParameter = 10;
        public int xParameter
        {
            get { return _xParameter; }

            set
            {
                SetProperty(ref _xParameter, value);
            }
        }

        private int _zParameter = 8;
        public int zParameter
        {
            get { return _zParameter; }

            set
            {
                SetProperty(ref _zParameter, value);
            }
        }

        /// <summary>
        /// Step between grid positions along X, sent as XDelta. zIncrement is sent the same way as
        /// ZDelta.
        /// </summary>
        private double _xIncrement = 10.0;
        public double xIncrement
        {
            get { return _xIncrement; }

            set
            {
                SetProperty(ref _xIncrement, value);
            }
        }

        private double _zIncrement = 9.0;
        public double zIncrement
        {
            get { return _zIncrement; }

            set
            {
                SetProperty(ref _zIncrement, value);
            }
        }

        private double _matchingScore = 0.9;
        public double MatchingScore
        {
            get { return _matchingScore; }

            set
            {
                SetProperty(ref _matchingScore, value);
            }
        }

        private double _deviationMM = 0.05;
        public double DeviationMM
        {
            get { return _deviationMM; }

            set
            {
                SetProperty(ref _deviationMM, value);
            }
        }

        /// <summary>
        /// Start position components. OnStart packs them as Point3D(X, Y, Z) JSON, so the argument
        /// order there must stay X, Y, Z.
        /// </summary>
        private double _startXPos = 10.0;
        public double StartXPos
        {
            get { return _startXPos; }

            set
            {
                SetProperty(ref _startXPos, value);
            }
        }

        private double _startZPos = 10.0;
        public double StartZPos
        {
            get { return _startZPos; }

            set
            {
                SetProperty(ref _startZPos, value);
            }
        }

        private double _startYPos = 13.0;
        public double StartYPos
        {
            get { return _startYPos; }

            set
            {
                SetProperty(ref _startYPos, value);
            }
        }

       /// <summary>
       /// One result slot per fiducial, indexed by the fiducial Index minus one. ResetResults
       /// returns a fresh list with the same number of empty entries, and both lists must stay the
       /// same length.
       /// </summary>
       private ObservableCollection<string> _fiducialStatus = new ObservableCollection<string>(new List<string>()
       {
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
    });
        public ObservableCollection<string> FiducialStatus {
            get { return _fiducialStatus; }

            set
            {
                SetProperty(ref _fiducialStatus, value);
            }
        }

        #endregion

        #region Constructors
        /// <summary>
        /// Only the region manager goes to the base constructor; the dialog service is stored here.
        /// </summary>
        public FidJigViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager)
        {
            _dialogService = dialogService;

            Title = "Fiducial Screening";
            _regionManager = regionManager;
            _centralController = UnityIoC.AppContainer.Resolve<CentralControl>();
            InitSystemCommand = new DelegateCommand(OnInitSystem).ObservesCanExecute(() => EnableSystemInit);

            // The Start button's enabled state follows IsTestButtonOK through ObservesCanExecute.
            StartCommand = new DelegateCommand(OnStart).ObservesCanExecute(() => IsTestButtonOK);

            // Handlers are registered with the aggregator here, and each one is matched by an
            // Unsubscribe call in Destroy.
            EventAggregator.GetEvent<CalSystemInitReturnEvent>().Subscribe(OnSystemInitReturn);
            EventAggregator.GetEvent<DetectedFiducialReturnEvent>().Subscribe(OnDetectedFiducialReturn);

            EventAggregator.GetEvent<DetectedFiducialListReturnEvent>().Subscribe(OnDetectedFiducialListReturn);

            EventAggregator.GetEvent<FiducialJigStackCompleteEvent>().Subscribe(OnImageStackComplete);
     
            // Binds the screen to whichever instrument is active when the view model is built.
            // This is null when no entry matches, which OnInitSystem reports as "not connected".
            SessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID == _centralController.ActiveInstrumentID);

            LCLog.Debug("FidJigViewModel created");
        }
        #endregion

        #region Public Methods 

        public override void Destroy()
        {
            base.Destroy();

            // Removes the four subscriptions made in the constructor, so the aggregator stops
            // calling this instance's handlers after teardown.
            EventAggregator.GetEvent<CalSystemInitReturnEvent>().Unsubscribe(OnSystemInitReturn);
            EventAggregator.GetEvent<DetectedFiducialReturnEvent>().Unsubscribe(OnDetectedFiducialReturn);

            EventAggregator.GetEvent<DetectedFiducialListReturnEvent>().Unsubscribe(OnDetectedFiducialListReturn);

            EventAggregator.GetEvent<FiducialJigStackCompleteEvent>().Unsubscribe(OnImageStackComplete);

        }

        #endregion

        #region Protected Methods 

        protected void OnImageStackComplete(bool result)
        {
            try
            {
                LCLog.Debug("OnImageStackComplete");

                // Work is queued on the UI thread. This try only covers the queuing, so an
                // exception raised inside the queued action is not caught here.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
                {
                    // save all images in the stack
                    if (result == true)
                    {
                        // A false result saves nothing. Each non-null image is written under its
                        // channel display name. CreateDirectory does nothing when the folder
                        // exists, so repeating it per image has no further effect.
                        foreach (var img in SessionInsData.CurrentFiducialJigStack)
                        {
      
                            Directory.CreateDirectory(_imagesPath);

                            if (img != null)
                            {
                                img.SaveImageData(_imagesPath, img.ChannelInfo.ImageDisplayName, null);
                            }
                        }

                    }
                }));
            }
            catch (Exception ex)
            {
                LCLog.Error("OnImageStackComplete error: " + ex.Message, ex);
            }
        }

        protected override void OnInitSystem()
        {
            try
            {
                // Guards run in order: first a missing session or disconnected instrument, then
                // missing optical calibration. Either case stops with a warning toast and sends no
                // init request.
                if (SessionInsData == null || !SessionInsData.IsConnected)
                {
                    ToastNotifications.ShowWarningToast("Please Connect instrument first.", true);
                    return;
                }

                if (SessionInsData.InstrumentConfiguration.IsSystemCalibrated == false)
                {
                    ToastNotifications.ShowWarningToast("Optical calibration is not completed yet.", true);
                    return;
                }

                LCLog.Debug("OnInitSystem");
                // The type must be set before the request, because the init reply and the fiducial
                // replies are all matched against CalibrateType.
                CalibrateType = CalibrateType.FidJigTest;

                calManager.OnInitCalSystem(CalibrateType);

            }
            catch (Exception ex)
            {
                LCLog.Error("OnInitSystem error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Only replies for FidJigTest are used; replies for other types are ignored.
        /// </summary>
        protected void OnSystemInitReturn((bool status, CalibrateType type, ScanPoint4D devicePosition) data)
        {
            // Configuration is read before the type check, so it is read for replies of every
            // type.
            var config = SessionInsData.InstrumentConfiguration;
            var periConfig = config.PeriscopeReticleConfig;
            var bottomConfig = config.BottomReticleConfig;

            if (data.type == CalibrateType.FidJigTest)
            {
                // The reply status drives both the init flag and the button, so a failed init
                // leaves Start disabled.
                IsSystemInitOK = data.status;
                IsTestButtonOK = IsSystemInitOK;


                ActualCenterX = bottomConfig.DetectedOpticalCenterFiducial.DetectedImagingOffset.X;
                ActualCenterY = bottomConfig.DetectedOpticalCenterFiducial.DetectedImagingOffset.Y;

                // For Vis Overlay
                OriginDrawingActualWidth = bottomConfig.OpticalCenterFiducial.ImageSize.Width / periConfig.PixelResolution;
                // Overlay size is the fiducial image size divided by the pixel resolution, and the
                // origin is moved back by half of that size so the box is centred on the detected
                // offset. For example, width 200 with resolution 0.5 gives 400, and offset X 10
                // gives origin X 10 - 200 = -190.
                OriginDrawingActualHeight = bottomConfig.OpticalCenterFiducial.ImageSize.Height / periConfig.PixelResolution;
                OriginDrawingActualX = bottomConfig.DetectedOpticalCenterFiducial.DetectedImagingOffset.X - (this.OriginDrawingActualWidth / 2.0);
                OriginDrawingActualY = bottomConfig.DetectedOpticalCenterFiducial.DetectedImagingOffset.Y - (this.OriginDrawingActualHeight / 2.0);
            }
        }

        private void OnStart()
        {
            // Screening is refused unless the installed core config reports the optical
            // calibration core type. This check and its dialog sit outside the try.
            if(!SessionInsData.InstrumentConfiguration.MgCore.InstalledCoreConfig.IsOpticalCalibrationCoreType())
            {
                _dialogService.ShowOkDialog("The Calibration Core must be installed to perform fiducial screening.", "Optical Calibration", MessageBoxImage.Error);
                return;
            }

            try
            {
                LCLog.Debug("OnStart");

                var cmd = new CommandMessage(CommandType.DoFiducialJigScreening);


                // Grid settings go as strings: columns from xParameter, rows from zParameter, and
                // the module from the CalibrateType that OnInitSystem set. Doubles are formatted
                // with ToString(), so the current culture decides the decimal separator.
                cmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ColumnCount], xParameter.ToString());
                cmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.RowCount], zParameter.ToString());
                cmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CalibrateModule], CalibrateType.ToString());

                cmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.StartPosition], new Point3D(StartXPos, StartYPos, StartZPos).ToJson());
                cmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.XDelta], xIncrement.ToString());
                cmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ZDelta], zIncrement.ToString());

                cmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.IsCoreInstalled], DeviationMM.ToString());
                cmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.YFOffset], MatchingScore.ToString());
   

                // The command is addressed to the session instrument's IP and handed to the
                // central controller.
                cmd.TargetIPAddress = SessionInsData.IPAddress;

                _centralController.SendToInstrument(cmd);

                //Image folder location

                var dataLocation = RunningConfigManager.GetApplicationHistoryLocation();
                // The image folder combines the history location with a FiducialJigTest path built
                // from the instrument serial. The serial is passed as null when product info is
                // absent.
                var testLocation = RunningConfigManager.GetHistoryRelativeTestPath("FiducialJigTest", SessionInsData?.InstrumentProductInfo?.InstrumentSN);
                _imagesPath = Path.Combine(dataLocation, testLocation);

                // Clearing the results and disabling StartCommand keeps the button off until
                // OnDetectedFiducialListReturn restores it. An exception earlier in the method
                // skips these steps and leaves the button enabled.
                FiducialStatus = ResetResults();
                TestLabel = "Testing...";
                IsTestButtonOK = false;
            }
            catch (Exception ex)
            {
                LCLog.Error("OnStart error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Builds a new list rather than clearing the old one, so assigning it to FiducialStatus
        /// raises a single property change for the binding.
        /// </summary>
        private ObservableCollection<string> ResetResults()
        {
            return new ObservableCollection<string>(new List<string>()
            {
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            ""
            });
        }
        private void OnDetectedFiducialReturn((DetectedFiducial fiducial, CalibrateType type) data)
        {
            // Replies of another calibration type are dropped with an error toast and do not touch
            // the results.
            if(this.CalibrateType != data.type)
            {
                ToastNotifications.ShowErrorToast($"Expected to received calibration type {CalibrateType.ToString()} return message.  Not return message from type {data.type}.", false);
                return;
            }

            DetectedFiducial fiducial = data.fiducial;

            LCLog.Debug($"DetectedFiducial {fiducial.Index}");

            // Index is one-based, so fiducial 1 fills slot 0, and an index of 0 or beyond the list
            // length throws inside the queued action. A missing DetectedPosition marks the slot
            // Fail; any position marks it Pass.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                if (fiducial.DetectedPosition == null)
                {
                    this.FiducialStatus[(int)fiducial.Index - 1] = "Fail";
                }
                else
                {
                    this.FiducialStatus[(int)fiducial.Index - 1] = "Pass";
                }

            }));
        }

        /// <summary>
        /// The result flag and the fiducial list are not read here; this reply only ends the run.
        /// </summary>
        private void OnDetectedFiducialListReturn((bool result, List<DetectedFiducial> fiducials, CalibrateType type) data)
        {
            if (this.CalibrateType != data.type)
            {
                ToastNotifications.ShowErrorToast($"Expected to received calibration type {CalibrateType.ToString()} return message.  Not return message from type {data.type}.", false);
                return;
            }

            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {

                // Restores the idle label and flag. The button becomes active again only if
                // IsSystemInitOK is still true.
                TestLabel = "Start Test";
                IsTestButtonOK = true;

                ToastNotifications.ShowInfoToast("Fiducial Screening Finished", true);
            }));
        }


        /// <summary>
        /// These hooks are overridden with empty bodies, so they do nothing on this screen.
        /// </summary>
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
