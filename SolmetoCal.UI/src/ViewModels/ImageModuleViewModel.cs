/*
 * Drives the imaging module screen by turning button presses into CommandMessages addressed to the
 * selected instrument's IP and passing them to the central controller's SendToInstrument. Replies
 * come back later as aggregator events. The init and capture replies set IsImageInitOK, which the
 * home, run and abort commands observe for their enabled state. Camera-data replies are copied
 * into the Datatable rows by reflection, matching property names to row keys, and
 * PrepareCameraSettings reads the same rows back into a settings object for OnSetCameraData. Each
 * action and reply appends a line to the instrument's CameraStatusText, which serves as the
 * screen's running log.
 */
using Unity;
using Prism.Commands;
using log4net;
using Prism.Regions;
using System;
using System.Linq;
using System.Collections.ObjectModel;
using Misc = BranoTro.Common;
using BranoTro.DataModel;
using BranoTro.DataModel.Event;
using BranoTro.CntControl;
using SolmetoCal.DataModel;
using BranoTro.MessagingInterfaces;
using BrineTo.DataModel;
using BranoTro.Common;
using System.Windows.Input;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Reflection;

namespace SolmetoCal.UI.ViewModels
{
    // Declared inside the namespace so that UI means BranoTro.Common.UI, not SolmetoCal.UI.
    using UI = BranoTro.Common.UI;
    /// <summary>
    /// Imaging module screen. Initialise is always available, and home, run and abort are enabled
    /// only after the camera reports success. The parameter table shows camera data and is the
    /// source for the settings that get sent.
    /// </summary>
    public class ImageModuleViewModel : BaseViewModel
    {
        /// <summary>
        /// Uses the same "UI" logger name as the light source screen, so both screens write to one
        /// log stream.
        /// </summary>
        private readonly ILog LCLog = LogManager.GetLogger("UI");
        private readonly IRegionManager _regionManager;
        /// <summary>
        /// Resolved once in the constructor. Every send goes through it, and its ActiveInstrumentID
        /// chooses the first session.
        /// </summary>
        private CentralControl _centralController;
        /// <summary>
        /// InitData adds the rows and nothing here removes them. Lookups use FirstOrDefault by Key,
        /// so with a duplicate key only the first row would ever be read or updated.
        /// </summary>
        private ObservableCollection<ParameterModel> _datatable = new ObservableCollection<ParameterModel>();
        /// <summary>
        /// The Can methods read this field directly. Assign through IsImageInitOK instead, so the
        /// change notification reaches the observing commands.
        /// </summary>
        private bool _isImageInitOK;
        /// <summary>
        /// Set from the active instrument at construction and replaced on every
        /// SelectedInstrumentChangedEvent.
        /// </summary>
        private SessionInsData _sessionInsData;


        public CentralSystemData SystemData
        {
            // Resolved from the container on each read, and nothing is cached in this class.
            get { return Misc.UnityIoC.AppContainer.Resolve<CentralSystemData>(); }
        }

        public DelegateCommand InitImageCommand { get; set; }
        public DelegateCommand ImageHomeCommand { get; set; }
        public DelegateCommand InitializeRunCommand { get; set; }
        public DelegateCommand AbortRunCommand { get; set; }

        /// <summary>
        /// The reflection helpers read through this property while InitData writes to the field, so
        /// they differ only if the setter assigns a new collection.
        /// </summary>
        public ObservableCollection<ParameterModel> Datatable
        {
            get
            {
                return _datatable;
            }
            set
            {
                SetProperty(ref _datatable, value);

            }
        }

        /// <summary>
        /// After construction, only the two camera reply handlers and OnSelectedInstrumentChanged
        /// assign this.
        /// </summary>
        public bool IsImageInitOK
        {
            get
            {
                return _isImageInitOK;
            }
            set
            {
                SetProperty(ref _isImageInitOK, value);

            }
        }

        public SessionInsData SessionInsData
        {
            get { return _sessionInsData; }
            set
            {
                SetProperty(ref _sessionInsData, value);
            }
        }

        public ImageModuleViewModel(IRegionManager regionManager) : base(regionManager)
        {
            Title = "Imaging";
            this._regionManager = regionManager;
            _centralController = Misc.UnityIoC.AppContainer.Resolve<CentralControl>();
            // Unlike the light screen, this view follows instrument selection through the event.
            // Every handler then uses whichever instrument was selected last.
            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Subscribe(OnSelectedInstrumentChanged);

            // Destroy unsubscribes exactly these handlers plus the instrument event, so any
            // subscription added here needs a matching Unsubscribe there.
            EventAggregator.GetEvent<CameraInitReturnEvent>().Subscribe(OnCameraInitReturn);
            EventAggregator.GetEvent<CameraImageCaptureReturnEvent>().Subscribe(OnCameraImageCaptureReturn);
            EventAggregator.GetEvent<CameraGetDataReturnEvent>().Subscribe(OnGetCameraDataReturn);
            // No property is observed and CanInitImage returns true, so Initialise stays enabled
            // whatever the camera state is, including after a successful init.
            InitImageCommand = new DelegateCommand(OnInitImage, CanInitImage);
            // ObservesCanExecute makes Prism re-query CanHomeImage whenever IsImageInitOK raises a
            // change, so the button follows the last camera reply without manual
            // RaiseCanExecuteChanged calls.
            ImageHomeCommand = new DelegateCommand(OnHomeImage, CanHomeImage).ObservesCanExecute(() => IsImageInitOK);
            InitializeRunCommand = new DelegateCommand(OnInitializeRun, CanInitializeRun).ObservesCanExecute(() => IsImageInitOK);
            AbortRunCommand = new DelegateCommand(OnAbortRun, CanAbortRun).ObservesCanExecute(() => IsImageInitOK);
            LCLog.Debug("ImageModuleViewModel created");

            // The result is null when no instrument matches. Every command and reply handler then
            // throws a NullReferenceException on SessionInsData, and only the command handlers
            // catch it.
            SessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID == _centralController.ActiveInstrumentID);


            // The rows must exist before a data reply arrives, because the reply handlers only
            // update rows they find and never add any.
            InitData();



            // This runs after the commands are created, so their ObservesCanExecute sees the
            // disabled state from the start.
            IsImageInitOK = false;
        }

        public override void Destroy()
        {
            // Base cleanup runs first. Then the four constructor subscriptions are removed, so
            // later events no longer reach this instance.
            base.Destroy();
            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Unsubscribe(OnSelectedInstrumentChanged);
            EventAggregator.GetEvent<CameraInitReturnEvent>().Unsubscribe(OnCameraInitReturn);
            EventAggregator.GetEvent<CameraImageCaptureReturnEvent>().Unsubscribe(OnCameraImageCaptureReturn);
            EventAggregator.GetEvent<CameraGetDataReturnEvent>().Unsubscribe(OnGetCameraDataReturn);
        }
        /// <summary>
        /// Each Key must equal a property name on SolmetoCameraCaptureSettings or
        /// SolmetoCameraAttributes, because the reflection mapping matches rows by exact name. Rows
        /// with other keys are never filled or sent. Values are placeholders until the camera
        /// returns its data.
        /// </summary>
        private void InitData()
        {
            _datatable.Add(new ParameterModel("ModelName", "TextBox", "Lanlevan", "Model", true, null));
            _datatable.Add(new ParameterModel("SerialNumber", "TextBox", "123-45", "S/N", true, null));
            _datatable.Add(new ParameterModel("SensorWidth", "TextBox", "4096", "Sensor Width(pixels)", true, null));
            _datatable.Add(new ParameterModel("SensorHeight", "TextBox", "2160", "Sensor Height(pixels)", true, null));
            _datatable.Add(new ParameterModel("ImageWidth", "TextBox", "4096", "Image Width(pixels)", false, null));
            _datatable.Add(new ParameterModel("ImageHeight", "TextBox", "2160", "Image Height(pixels)", false, null));
            // The starting text is the Bgra32 name, one of the two options set below, so the combo
            // box opens on a listed choice.
            ParameterModel pixelTypes = new ParameterModel("PixelType", "ComboBox", CameraPixelType.Bgra32.ToString(), "Pixel Depth(bits)", false, null);
            // The options are the enum names as text, so a string property receives the same name
            // that was displayed.
            pixelTypes.SelectionOptions = new string[] { CameraPixelType.Mono8.ToString(), CameraPixelType.Bgra32.ToString() };
            _datatable.Add(pixelTypes);
            _datatable.Add(new ParameterModel("Gain", "TextBox", "1", "Gain", false, null));
            _datatable.Add(new ParameterModel("ExposureTime", "TextBox", "30", "Exposure(us)", false, null));
            _datatable.Add(new ParameterModel("GrabbingElapsedMilliseconds", "TextBox", "100", "Refresh Period(ms)", false, null));
        }
        #region ImageCommand
        private bool CanInitImage()
        {
            return true;
        }


        private void OnInitImage()
        {
            try
            {
                LCLog.Debug("OnInitImage");
                // The status line is appended before sending, so it appears even when the send
                // then throws and is only logged.
                SessionInsData.CameraStatusText += "Initialize Image module.\n";
                CommandMessage command = new CommandMessage(CommandType.InitializeCameraModule);
                // Nothing here changes IsImageInitOK. It changes only when a reply event arrives.
                command.TargetIPAddress = SessionInsData.IPAddress;

                _centralController.SendToInstrument(command);

            }
            catch (Exception ex)
            {
                LCLog.Error("OnInitCamera error: " + ex.Message, ex);
            }
        }


        private bool CanHomeImage()
        {
            // Reads the field, which holds the same value as the property because SetProperty
            // stores it before raising the notification.
            return _isImageInitOK;
        }


        private void OnHomeImage()
        {
            try
            {
                LCLog.Debug("OnHomeImage");

                SessionInsData.CameraStatusText += "Home image module\n";
                CommandMessage command = new CommandMessage(CommandType.ImageModuleHome);
                command.TargetIPAddress = SessionInsData.IPAddress;

                _centralController.SendToInstrument(command);

            }
            catch (Exception ex)
            {
                LCLog.Error("OnHomeImage error: " + ex.Message, ex);
            }
        }

        private bool CanInitializeRun()
        {
            return _isImageInitOK;
        }


        private void OnInitializeRun()
        {
            try
            {
                LCLog.Debug("OnInitializeRun");

                // The run command is sent only while the guard allows it. A false init or a failed
                // capture reply disables it again.
                SessionInsData.CameraStatusText += "Initialize Image module run.\n";
                CommandMessage command = new CommandMessage(CommandType.InitializeImageModuleRun);
                command.TargetIPAddress = SessionInsData.IPAddress;

                _centralController.SendToInstrument(command);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnInitializeRun error: " + ex.Message, ex);
            }
        }

        private bool CanAbortRun()
        {
            return _isImageInitOK;
        }


        private void OnAbortRun()
        {
            try
            {
                LCLog.Debug("OnAbortRun");

                // Abort shares the same guard as run, so once IsImageInitOK turns false a running
                // operation can no longer be aborted from this screen.
                SessionInsData.CameraStatusText += "Image module run abort.\n";
                CommandMessage command = new CommandMessage(CommandType.AbortImageModuleRun);
                command.TargetIPAddress = SessionInsData.IPAddress;

                _centralController.SendToInstrument(command);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnAbortRun error: " + ex.Message, ex);
            }
        }
        #endregion

        protected void OnGetCameraDataReturn(object obj)
        {
            // A payload of any other type still appends the status line but updates no rows.
            if (obj is SolmetoCameraCaptureSettings)
            {
                // After the cast, the static type chooses the overload, so each payload fills rows
                // through its own type's properties.
                SetCameraReadData(obj as SolmetoCameraCaptureSettings);
            }

            if (obj is SolmetoCameraAttributes)
            {
                SetCameraReadData(obj as SolmetoCameraAttributes);
            }



            SessionInsData.CameraStatusText += "OnGetCameraDataReturn\n";
        }
        private void SetCameraReadData(SolmetoCameraCaptureSettings data)
        {
            // GetProperties lists the public properties, and each name is looked up as a row Key.
            // Renaming either the property or the key silently stops that row from updating.
            PropertyInfo[] props = typeof(SolmetoCameraCaptureSettings).GetProperties();

            foreach (var prop in props)
            {
                // Properties with no matching row are skipped. Null values keep the row's previous
                // text instead of clearing it.
                ParameterModel param = Datatable.FirstOrDefault(x => x.Key == prop.Name);
                if (param != null)
                {
                    // GetValue is called once for the null test and again for the text. Any
                    // non-null value, whatever its type, is stored as its ToString text.
                    if (prop.GetValue(data) != null)
                        param.Value = prop.GetValue(data).ToString();
                }

            }
        }

        private void SetCameraReadData(SolmetoCameraAttributes data)
        {
            // Same mapping as the overload above but over SolmetoCameraAttributes, so either
            // payload can fill any row whose key matches one of its properties.
            PropertyInfo[] props = typeof(SolmetoCameraAttributes).GetProperties();

            foreach (var prop in props)
            {
                ParameterModel param = Datatable.FirstOrDefault(x => x.Key == prop.Name);
                if (param != null)
                {
                    if (prop.GetValue(data) != null)
                        param.Value = prop.GetValue(data).ToString();
                }

            }
        }

        /// <summary>
        /// Builds the settings from the table rows. Only float, int and string properties are set,
        /// and every other type keeps its default. Numbers are parsed with the invariant culture,
        /// so "30.5" is accepted but "30,5" throws FormatException, and the caller catches it, so
        /// nothing is sent.
        /// </summary>
        private SolmetoCameraCaptureSettings PrepareCameraSettings()
        {
            // Starts from a fresh object, so properties with no row or an unhandled type keep
            // whatever the constructor gives them.
            SolmetoCameraCaptureSettings settings = new SolmetoCameraCaptureSettings();
            PropertyInfo[] props = typeof(SolmetoCameraCaptureSettings).GetProperties();
            // The first parse failure throws out of the loop, so a partly built settings object
            // never reaches the caller.
            foreach (var prop in props)
            {
                ParameterModel param = Datatable.FirstOrDefault(x => x.Key == prop.Name);
                if (param != null)
                {
                    // The typeof comparison is exact, so a float? or int? property matches none of
                    // these branches and is skipped.
                    if (prop.PropertyType == typeof(float))
                    {
                        prop.SetValue(settings, float.Parse(param.Value, System.Globalization.CultureInfo.InvariantCulture));
                    }
                    if (prop.PropertyType == typeof(int))
                    {
                        // Example: row text "30" for an int property gives 30, while "30.0" throws
                        // FormatException because integer parsing rejects a decimal point.
                        prop.SetValue(settings, int.Parse(param.Value, System.Globalization.CultureInfo.InvariantCulture));
                    }
                    if (prop.PropertyType == typeof(string))
                    {
                        // Empty text is stored as an empty string here, whereas the numeric
                        // branches above would throw on it.
                        prop.SetValue(settings, param.Value);
                    }

                }

            }
            return settings;

        }


        private void OnSetCameraData()
        {
            try
            {
                LCLog.Debug("OnSetCameraData");

                // The status line is written before the settings are built, so a parse failure
                // still leaves this line with no send after it.
                SessionInsData.CameraStatusText += "Set camera data.\n";
                CommandMessage command = new CommandMessage(CommandType.SetCameraParameters);
                SolmetoCameraCaptureSettings settings = PrepareCameraSettings();
                // PrepareCameraSettings never returns null. It either returns an object or throws.
                if (settings != null)
                    command.CommandParams.Add(BranoTro.MessagingInterfaces.ApiConstants.apiKeys[ParamsId.CAMERACONFIG], Misc.Serialization.ToJson(settings));

                // Setting the target after the parameters is fine, since nothing leaves until
                // SendToInstrument.
                command.TargetIPAddress = SessionInsData.IPAddress;

                _centralController.SendToInstrument(command);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnSetCameraData error: " + ex.Message, ex);
            }
        }

        private bool CanGrabImage()
        {
            return _isImageInitOK;
        }

        private void OnGrabImage()
        {
            try
            {
                LCLog.Debug("OnGetCameraData");

                SessionInsData.CameraStatusText += "Grabbing image...\n";
                CommandMessage command = new CommandMessage(CommandType.GrabContinuousImage);
                command.TargetIPAddress = SessionInsData.IPAddress;

                _centralController.SendToInstrument(command);

            }
            catch (Exception ex)
            {
                LCLog.Error("OnGetCameraData error: " + ex.Message, ex);
            }
        }

        private bool CanStopGrabImage()
        {
            return _isImageInitOK;
        }

        private void OnStopGrabImage()
        {
            try
            {
                LCLog.Debug("OnStopGrabImage");

                SessionInsData.CameraStatusText += "Stop grabbing image.\n";
                CommandMessage command = new CommandMessage(CommandType.StopGrabImage);
                command.TargetIPAddress = SessionInsData.IPAddress;

                _centralController.SendToInstrument(command);

            }
            catch (Exception ex)
            {
                LCLog.Error("OnStopGrabImage error: " + ex.Message, ex);
            }
        }

        private void OnGrabOneImage()
        {
            try
            {
                LCLog.Debug("OnGrabOne");

                SessionInsData.CameraStatusText += "Grabbing one image...\n";
                CommandMessage command = new CommandMessage(CommandType.GrabOneImage);
                command.TargetIPAddress = SessionInsData.IPAddress;

                _centralController.SendToInstrument(command);

            }
            catch (Exception ex)
            {
                LCLog.Error("OnGrabOne error: " + ex.Message, ex);
            }
        }

        protected void OnSelectedInstrumentChanged(Guid instrumentID)
        {
            // A later event replaces the session even when the ID matches nothing, which leaves
            // SessionInsData null.
            SessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID == instrumentID);
            // The new instrument's camera has not yet reported success, so home, run and abort are
            // disabled until its next reply.
            IsImageInitOK = false;
        }


        protected void OnCameraImageCaptureReturn(object obj)
        {
            // The payload must be a StatusCode. Only PR_OK keeps the run commands enabled, and any
            // other code disables home, run and abort.
            StatusCode retCode = (StatusCode)obj;
            if (retCode == StatusCode.PR_OK)
            {
                IsImageInitOK = true;
            }
            else
            {
                IsImageInitOK = false;
            }
            // The code is logged after the flag is updated, for every status value, not just
            // failures.
            SessionInsData.CameraStatusText += $"OnCameraImageCaptureReturn {retCode}\n";
        }
        protected void OnCameraInitReturn(object obj)
        {
            // A false result also disables the already enabled commands. The payload must be a
            // bool.
            IsImageInitOK = (bool)obj;
            // Logs the value just assigned, which appears as True or False from bool.ToString.
            SessionInsData.CameraStatusText += $"OnCameraInitReturn :{IsImageInitOK}\n";
        }
    }
}
