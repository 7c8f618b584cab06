/*
 * Drives the camera of the selected instrument from a settings grid and a preview image. Each
 * command builds a CommandMessage addressed to SessionInsData.IPAddress and sends it through
 * CentralControl. Replies come back as aggregator events: they set IsCameraInitOK, which every
 * command's enabled state follows, copy camera values into the Datatable rows by reflection, and
 * append lines to CameraStatusText. The Datatable rows are keyed by property names of the camera
 * settings types, so the same rows are both filled from replies and read back to build outgoing
 * settings. New images arrive when the session raises PropertyChanged for CurrentLxImage, and they
 * are rendered into ActiveImage with optional auto contrast.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Threading;
using log4net;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Unity;
using BranoTro.CntControl;
using BranoTro.Common;
using BranoTro.Common.UI;
using BranoTro.DataModel;
using BranoTro.DataModel.Event;
using BranoTro.MessagingInterfaces;
using BrineTo.DataModel;
using System.Windows.Media.Imaging;

namespace SolmetoCal.UI.ViewModels
{
    public class CameraControlViewModel : BaseViewModel
    {
        /// <summary>
        /// One logger named "UI" is shared by all the status and error messages below.
        /// </summary>
        private readonly ILog LCLog = LogManager.GetLogger("UI");

        private readonly IRegionManager _regionManager;
        private readonly Dispatcher      _dispatcher;
        private CentralControl        _centralController;
        /// <summary>
        /// Each row's Key must equal a property name of SolmetoCameraCaptureSettings or
        /// SolmetoCameraAttributes; reflection matches on that name, so a row with any other key is
        /// never filled from a reply and never sent.
        /// </summary>
        private ObservableCollection<ParameterModel> _datatable = new ObservableCollection<ParameterModel>();
        private bool              _isCameraInitOK;
        private SessionInsData    _sessionInsData;
        private string _cameraCommandName = "Init Camera";

        public CentralSystemData SystemData
        {
            get
            {
                // Resolved from the container on every read rather than cached.
                return UnityIoC.AppContainer.Resolve<CentralSystemData>();
            }
        }

        public DelegateCommand InitCameraCommand { get; set; }
        public DelegateCommand GetCameraDataCommand { get; set; }
        public DelegateCommand SetCameraDataCommand { get; set; }
        public DelegateCommand GrabImageCommand { get; set; }
        public DelegateCommand StopGrabImageCommand { get; set; }
        public DelegateCommand GrabOneImageCommand { get; set; }
        public ObservableCollection<ParameterModel> Datatable
        {
            get { return _datatable; }
            set { SetProperty(ref _datatable, value); }
        }
        public bool IsCameraInitOK
        {
            get { return _isCameraInitOK; }
            // Besides its own change, this always raises IsCameraInitNotOK, which has no field of
            // its own; InitCameraCommand observes that name, so without this line the Init button
            // would not toggle.
            set
            {   
                SetProperty(ref _isCameraInitOK, value);
                RaisePropertyChanged("IsCameraInitNotOK");
            }
        }
        public bool IsCameraInitNotOK
        {
            get 
            { 
                return !_isCameraInitOK; 
            }
        }

        public SessionInsData SessionInsData
        {
            get { return _sessionInsData; }
            set { SetProperty(ref _sessionInsData, value); }
        }

        public string CommandName
        {
            get
            {
                return _cameraCommandName;
            }
        }

        /// <summary>
        /// The order matters here: the event handlers and commands exist before the session is
        /// chosen, and InitData runs after SessionInsData is set because it reads that instrument's
        /// camera configuration for the placeholder size.
        /// </summary>
        public CameraControlViewModel(IRegionManager regionManager) : base(regionManager)
        {
            Title = "Camera";
            _regionManager = regionManager;
            _dispatcher = Dispatcher.CurrentDispatcher;
            _centralController = UnityIoC.AppContainer.Resolve<CentralControl>();

            //subscribe events

            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Subscribe(OnSelectedInstrumentChanged);
            // Each handler appends to SessionInsData.CameraStatusText without a null check, unlike
            // OnInitCamera.
            EventAggregator.GetEvent<CameraInitReturnEvent>().Subscribe(OnCameraInitReturn);
            EventAggregator.GetEvent<CameraImageCaptureReturnEvent>().Subscribe(OnCameraImageCaptureReturn);
            EventAggregator.GetEvent<CameraGetDataReturnEvent>().Subscribe(OnGetCameraDataReturn);

            //create command
            InitCameraCommand = new DelegateCommand(OnInitCamera, CanInitCamera).ObservesCanExecute(() => IsCameraInitNotOK);
            // ObservesCanExecute makes Prism re-query CanExecute whenever the named property
            // raises PropertyChanged; all five camera commands here follow IsCameraInitOK, and
            // SetCameraData shares the CanGetCameraData gate.
            GetCameraDataCommand = new DelegateCommand(OnGetCameraData, CanGetCameraData).ObservesCanExecute(() => IsCameraInitOK);
            SetCameraDataCommand = new DelegateCommand(OnSetCameraData, CanGetCameraData).ObservesCanExecute(() => IsCameraInitOK);
            GrabImageCommand = new DelegateCommand(OnGrabImage, CanGrabImage).ObservesCanExecute(() => IsCameraInitOK);
            StopGrabImageCommand = new DelegateCommand(OnStopGrabImage, CanStopGrabImage).ObservesCanExecute(() => IsCameraInitOK);
            GrabOneImageCommand = new DelegateCommand(OnGrabOneImage, CanGrabImage).ObservesCanExecute(() => IsCameraInitOK);

            LCLog.Debug("CameraControlViewModel created");

            // FirstOrDefault gives null when no session has the active instrument's ID; the view
            // still builds, with a default-sized placeholder image.
            SessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID == _centralController.ActiveInstrumentID);
            if (SessionInsData != null)
            {
                SessionInsData.PropertyChanged += SessionInsData_PropertyChanged;
            }
            InitData();
            // The field is already false, so SetProperty raises nothing, but the setter still
            // raises IsCameraInitNotOK, so the command states are evaluated once at start.
            IsCameraInitOK = false;
        }

        /// <summary>
        /// Unsubscribes the same four handlers subscribed in the constructor. The session's
        /// PropertyChanged handler is detached before CurrentLxImage is cleared, so clearing it
        /// does not run UpdateInstrumentData on a view that is being destroyed.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();
            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Unsubscribe(OnSelectedInstrumentChanged);
            EventAggregator.GetEvent<CameraInitReturnEvent>().Unsubscribe(OnCameraInitReturn);
            EventAggregator.GetEvent<CameraImageCaptureReturnEvent>().Unsubscribe(OnCameraImageCaptureReturn);
            EventAggregator.GetEvent<CameraGetDataReturnEvent>().Unsubscribe(OnGetCameraDataReturn);

            if (SessionInsData != null)
            {
                SessionInsData.PropertyChanged -= SessionInsData_PropertyChanged;
                SessionInsData.CurrentLxImage = null;
            }
        }

        /// <summary>
        /// The first four rows are read only and show camera identity and sensor size; the rest are
        /// editable capture settings. The values are placeholders until a CameraGetData reply
        /// overwrites them.
        /// </summary>
        private void InitData()
        {
            Datatable.Add(new ParameterModel("ModelName", "TextBox", "Lanlevan", "Model", true));
            Datatable.Add(new ParameterModel("SerialNumber", "TextBox", "123-45", "S/N", true));
            Datatable.Add(new ParameterModel("SensorWidth", "TextBox", "4096", "Sensor Width(pixels)", true));
            Datatable.Add(new ParameterModel("SensorHeight", "TextBox", "2160", "Sensor Height(pixels)", true));
            Datatable.Add(new ParameterModel("ImageWidth", "TextBox", "4096", "Image Width(pixels)", false));
            Datatable.Add(new ParameterModel("ImageHeight", "TextBox", "2160", "Image Height(pixels)", false));
            // The stored text must be an exact CameraPixelType name, because PrepareCameraSettings
            // turns it back into the enum with a case-sensitive Enum.Parse.
            ParameterModel pmdl = new ParameterModel("PixelType", "ComboBox", CameraPixelType.Bgra32.ToString(), "Pixel Depth(bits)", false);
            pmdl.SelectionOptions = new string[] { CameraPixelType.Mono8.ToString(), CameraPixelType.Bgra32.ToString() };
            Datatable.Add(pmdl);
            Datatable.Add(new ParameterModel("Gain", "TextBox", "1", "Gain", false));
            Datatable.Add(new ParameterModel("ExposureTime", "TextBox", "30", "Exposure(us)", false));
            Datatable.Add(new ParameterModel("GrabbingElapsedMilliseconds", "TextBox", "500", "Refresh Period(ms)", false));

            //image
            SolmetoCameraCaptureSettings camsetting = SessionInsData?.InstrumentConfiguration?.Camera?.GetSolmetoCameraCaptureSettings();
            if (camsetting == null)
            {
                camsetting = new SolmetoCameraCaptureSettings();
                camsetting.ImageWidth = 4096;
                camsetting.ImageHeight = 2160;
            }
            // A blank placeholder image at the configured size. ActiveLxImage stays null, so
            // toggling AutoContrast leaves it unchanged until a real image arrives.
            ActiveImage = new LxImage(camsetting.ImageWidth, camsetting.ImageHeight, 1, false).ToBitmap().Bitmap2BitmapImage();
            ActiveLxImage = null;
        }

        private BitmapImage _activeImage;
        public BitmapImage ActiveImage
        {
            get { return _activeImage; }
            set { this.SetProperty(ref _activeImage, value); }
        }
        protected LxImage _activeLxImage;
        public LxImage ActiveLxImage
        {
            get { return _activeLxImage; }
            set { this.SetProperty(ref _activeLxImage, value); }
        }
        
        /// <summary>
        /// Always true; whether Init is enabled is decided by the observed IsCameraInitNotOK.
        /// </summary>
        private bool CanInitCamera()
        {
            return true;
        }

        /// <summary>
        /// Only this command checks for a connected session. The result is not returned here: it
        /// arrives later through CameraInitReturnEvent, and OnCameraInitReturn sets IsCameraInitOK
        /// from it.
        /// </summary>
        private void OnInitCamera()
        {
            try
            {
                if (SessionInsData == null || !SessionInsData.IsConnected)
                {
                    ToastNotifications.ShowWarningToast("Please connect instrument first.", true);
                    return;
                }

                LCLog.Debug("OnInitCamera");
                SessionInsData.CameraStatusText += "Init Camera.\n";

                CommandMessage cmdMssg = new CommandMessage(CommandType.CameraInit);
                cmdMssg.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(cmdMssg);
            }
            catch (Exception exp)
            {
                LCLog.Error("OnInitCamera error: " + exp.Message, exp);
            }
        }

        private bool CanGetCameraData()
        {
            return _isCameraInitOK;
        }

        /// <summary>
        /// Sends two requests one after the other; each answer comes back separately through
        /// CameraGetDataReturnEvent as a settings or an attributes object.
        /// </summary>
        private void OnGetCameraData()
        {
            try
            {
                LCLog.Debug("OnGetCameraData");
                SessionInsData.CameraStatusText += "Get camera data.\n";
                CommandMessage cmdMssg = new CommandMessage(CommandType.CameraGetData);
                cmdMssg.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(cmdMssg);

                CommandMessage cmdMssg2 = new CommandMessage(CommandType.CameraGetAttributes);
                cmdMssg2.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(cmdMssg2);
            }
            catch (Exception exp)
            {
                LCLog.Error("OnGetCameraData error: " + exp.Message, exp);
            }
        }

        /// <summary>
        /// Checks the runtime type of the payload; a payload of neither type changes no row but
        /// still adds the status line.
        /// </summary>
        protected void OnGetCameraDataReturn(Object obj)
        {
            if (obj is SolmetoCameraCaptureSettings)
            {
                SetCameraReadData(obj as SolmetoCameraCaptureSettings);
            }
            if (obj is SolmetoCameraAttributes)
            {
                SetCameraReadData(obj as SolmetoCameraAttributes);
            }
            
            SessionInsData.CameraStatusText += "OnGetCameraDataReturn\n";
        }

        /// <summary>
        /// For each settings property with a non-null value, its ToString() text goes into the row
        /// with the same key; for example an ImageWidth of 2048 becomes "2048" in the ImageWidth
        /// row. Properties without a matching row are skipped.
        /// </summary>
        private void SetCameraReadData(SolmetoCameraCaptureSettings data)
        {
            PropertyInfo[] props = typeof(SolmetoCameraCaptureSettings).GetProperties();
            foreach (var prop in props)
            {
                ParameterModel pmdl = _datatable.FirstOrDefault(x => x.Key == prop.Name);
                if (pmdl != null && prop.GetValue(data) != null)
                {
                    pmdl.Value = prop.GetValue(data).ToString();
                }
            }
        }
        /// <summary>
        /// Same copy as above for the attributes reply; any attribute whose name matches a row key
        /// overwrites that row, read-only rows included.
        /// </summary>
        private void SetCameraReadData(SolmetoCameraAttributes data)
        {
            PropertyInfo[] props = typeof(SolmetoCameraAttributes).GetProperties();
            foreach (var prop in props)
            {
                ParameterModel pmdl = _datatable.FirstOrDefault(x => x.Key == prop.Name);
                if (pmdl != null && prop.GetValue(data) != null)
                {
                    pmdl.Value = prop.GetValue(data).ToString();
                }
            }
        }

        /// <summary>
        /// Builds new settings from the current row texts. Properties with no matching row, or of a
        /// type other than float, int, string or CameraPixelType, keep their default values. A text
        /// that fails to parse throws, and the calling command's catch logs it, so nothing is sent.
        /// </summary>
        private SolmetoCameraCaptureSettings PrepareCameraSettings()
        {
            SolmetoCameraCaptureSettings camsetting = new SolmetoCameraCaptureSettings();
            PropertyInfo[] props = typeof(SolmetoCameraCaptureSettings).GetProperties();
            foreach (var prop in props)
            {
                ParameterModel pmdl = _datatable.FirstOrDefault(x => x.Key == prop.Name);
                if (pmdl != null)
                {
                    if (prop.PropertyType == typeof(float))
                    {
                        // Invariant culture: an ExposureTime row of "30.5" parses to 30.5f
                        // whatever the system locale is.
                        prop.SetValue(camsetting, float.Parse(pmdl.Value, CultureInfo.InvariantCulture));
                    }
                    if (prop.PropertyType == typeof(int))
                    {
                        prop.SetValue(camsetting, int.Parse(pmdl.Value,CultureInfo.InvariantCulture));
                    }
                    if (prop.PropertyType == typeof(string))
                    {
                        prop.SetValue(camsetting, pmdl.Value);
                    }
                    if (prop.PropertyType == typeof(CameraPixelType))
                    {
                        // This parse is case-sensitive and throws on any text that is not a
                        // CameraPixelType name; the combo box offers only Mono8 and Bgra32.
                        prop.SetValue(camsetting, Enum.Parse(typeof(CameraPixelType), pmdl.Value));
                    }
                }
            }
            return camsetting;
        }

        /// <summary>
        /// The settings come from the editable rows, so edits in the grid only reach the camera
        /// through this command.
        /// </summary>
        private void OnSetCameraData()
        {
            //use TCP to send the json data to instrument
            //into below format
            //LXCAM
            //<Data><CameraCaptrueSettings>{json plain text}</CameraCaptrueSettings><CommandType>213</CommandType></Data>

            try
            {
                LCLog.Debug("OnSetCameraData");
                SessionInsData.CameraStatusText += "Set camera data.\n";

                CommandMessage cmdMssg = new CommandMessage(CommandType.CameraSetData);

                SolmetoCameraCaptureSettings camsetting = PrepareCameraSettings();
                if (camsetting == null)
                {
                    throw new Exception("Can't get the camera settings.");
                }
                // The settings travel as one JSON string under the cameraCaptureSetting parameter
                // key.
                cmdMssg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.cameraCaptureSetting], Serialization.ToJson<SolmetoCameraCaptureSettings>(camsetting));
                cmdMssg.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(cmdMssg);
            }
            catch (Exception exp)
            {
                LCLog.Error("OnSetCameraData error: " + exp.Message, exp);
            }
        }

        private bool CanGrabImage()
        {
            return _isCameraInitOK;
        }

        /// <summary>
        /// Only sends the start request; no local state changes here.
        /// </summary>
        private void OnGrabImage()
        {
            //send grab command to instrument
            try
            {
                LCLog.Debug("OnGetCameraData");
                SessionInsData.CameraStatusText += "Grabbing image...\n";

                CommandMessage cmdMssg = new CommandMessage(CommandType.CameraStartGrabbing);
                cmdMssg.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(cmdMssg);
            }
            catch (Exception exp)
            {
                LCLog.Error("OnGetCameraData error: " + exp.Message, exp);
            }
        }

        private bool CanStopGrabImage()
        {
            return _isCameraInitOK;
        }

        /// <summary>
        /// Only sends the stop request; the init flag and the commands stay as they are.
        /// </summary>
        private void OnStopGrabImage()
        {
            //send stop grabbing command to instrument
            try
            {
                LCLog.Debug("OnStopGrabImage");
                SessionInsData.CameraStatusText += "Stop grabbing image.\n";

                CommandMessage cmdMssg = new CommandMessage(CommandType.CameraStopGrabbing);
                cmdMssg.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(cmdMssg);
            }
            catch (Exception exp)
            {
                LCLog.Error("OnStopGrabImage error: " + exp.Message, exp);
            }
        }

        /// <summary>
        /// All rows are parsed, so an invalid value in any row stops the capture, though only the
        /// exposure time is sent with the request.
        /// </summary>
        private void OnGrabOneImage()
        {
            //just show one image on UI
            try
            {
                LCLog.Debug("OnGrabOne");
                SessionInsData.CameraStatusText += "Grabbing one image...\n";
                //first grab one image fromcamera

                CommandMessage cmdMssg = new CommandMessage(CommandType.CameraCaptureImage);
                SolmetoCameraCaptureSettings camsetting = PrepareCameraSettings();
                if (camsetting == null)
                {
                    throw new Exception("Can't get camera settings.");
                }
                // Formatted with invariant culture so the value always uses a decimal point.
                cmdMssg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.exposureTime], camsetting.ExposureTime.ToString(CultureInfo.InvariantCulture));
                cmdMssg.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(cmdMssg);
            }
            catch (Exception exp)
            {
                LCLog.Error("OnGrabOne error: " + exp.Message, exp);
            }

        }

        /// <summary>
        /// Detaches from the old session first so its image changes no longer reach this view, then
        /// resets IsCameraInitOK, which disables the camera commands until the new instrument's
        /// camera is initialised. With no matching session, the shown image is left as it was.
        /// </summary>
        protected void OnSelectedInstrumentChanged(Guid instrumentID)
        {
            //id bind to new instrument
            if (SessionInsData != null)
            {
                SessionInsData.PropertyChanged -= SessionInsData_PropertyChanged;
            }

            SessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID == instrumentID);
            IsCameraInitOK = false;
            if (SessionInsData != null)
            {
                SessionInsData.PropertyChanged += SessionInsData_PropertyChanged;
                //data change to new instrument's data.
                UpdateInstrumentData();
            }
            
        }

        /// <summary>
        /// Only a CurrentLxImage change re-renders; other session changes, such as
        /// CameraStatusText, are ignored here.
        /// </summary>
        private void SessionInsData_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CurrentLxImage")
            {
                //only update current image.
                UpdateInstrumentData();
            }
        }

        /// <summary>
        /// With no current image the preview and range are left untouched. Without auto contrast
        /// the range stays 0 to 1; with it, AutoContrast is given 0.01 and 0.99 and returns the
        /// range it used through nRange, which DisplayRange then shows.
        /// </summary>
        private void UpdateInstrumentData()
        {
            if (SessionInsData == null) { return; }

            Range nRange = new Range(0.0, 1.0);
            if (SessionInsData.CurrentLxImage != null)
            {

                ActiveLxImage = SessionInsData.CurrentLxImage;
                if(AutoContrast)
                {
                    ActiveImage = ActiveLxImage.AutoContrast(out nRange, 0.01, 0.99, null).ToBitmap().Bitmap2BitmapImage();
                }
                else
                {
                    ActiveImage = ActiveLxImage.ToBitmap().Bitmap2BitmapImage();
                }                
                DisplayRange = nRange;
            }

        }

        /// <summary>
        /// A successful capture also marks the camera as usable; any other status code sets the
        /// flag false and disables the camera commands.
        /// </summary>
        protected void OnCameraImageCaptureReturn(Object obj)
        {
            var code = (StatusCode)obj;
            if (code == StatusCode.SUCCESS)
            {
                IsCameraInitOK = true;
            }
            else
            {
                IsCameraInitOK = false;
            }
            SessionInsData.CameraStatusText += string.Format("OnCameraImageCaptureReturn {0}\n", code);
        }

        /// <summary>
        /// The payload is unboxed as a bool; the flag then enables or disables the commands through
        /// ObservesCanExecute.
        /// </summary>
        protected void OnCameraInitReturn(Object obj)
        {
            IsCameraInitOK = (bool)obj;
            SessionInsData.CameraStatusText += string.Format("OnCameraInitReturn: IsCameraInitOK=> {0}\n", IsCameraInitOK);
        }

        protected bool _autoContrast;
        /// <summary>
        /// The image is re-rendered before the field changes, and only when the value really
        /// changes and an image exists. Turning it on with an image sets DisplayRange to the range
        /// AutoContrast returns; turning it off resets it to 0 to 1.
        /// </summary>
        public bool AutoContrast
        {
            get { return _autoContrast; }
            set
            {
                Range nRange = new Range(0.0, 1.0);
                if (_autoContrast != value)
                {
                    if (ActiveLxImage != null)
                    {
                        if (value)
                        {
                            ActiveImage = ActiveLxImage.AutoContrast(out nRange, 0.01, 0.99, null).ToBitmap().Bitmap2BitmapImage();
                        }
                        else
                        {
                            ActiveImage = ActiveLxImage.ToBitmap().Bitmap2BitmapImage();
                        }
                    }
                }
                DisplayRange = nRange;
                SetProperty(ref _autoContrast, value);
            }
        }
        protected string _displayRangeText = "Display Range: 0 - 1";
        public string DisplayRangeText
        {
            get { return _displayRangeText; }
            set { SetProperty(ref _displayRangeText, value); }
        }
        protected Range _displayRange = new Range(0.0, 1.0);
        /// <summary>
        /// Every set also rebuilds the label with three decimals; for example a range of 0.01234 to
        /// 0.98765 shows as "Display Range: 0.012 - 0.988".
        /// </summary>
        public Range DisplayRange
        {
            get { return _displayRange; }
            set
            {
                SetProperty(ref _displayRange, value);
                DisplayRangeText = "Display Range: " + value.Start.ToString("0.000") + " - " + value.End.ToString("0.000");
            }
        }
    }

    /// <summary>
    /// One grid row: Key ties it to a settings property, DisplayAs picks the cell template, and
    /// only Value raises change notification, so the grid updates when replies are copied in.
    /// </summary>
    public class ParameterModel : INotifyPropertyChanged
    {
        /// <summary>
        /// displayas is a template prefix such as "TextBox" or "ComboBox"; readOnly defaults to
        /// false.
        /// </summary>
        public ParameterModel(string key, string displayas, string value, string name, bool readOnly = false, string result = null)
        {
            Key = key;
            DisplayAs = displayas;
            Value = value;
            DisplayName = name;
            ReadOnly = readOnly;
            Result = result;
        }

        public string Key { get; set; }       

        public string DisplayAs { get; set; }

        private string _value;

        public string Value
        {
            get { return _value; }
            set 
            { 
                _value = value;
                NotifyPropertyChanged("Value");
            }
        }

        public string DisplayName { get; set; }

        public bool ReadOnly { get; set; }

        public string Result { get; set; }

        /// <summary>
        /// Used only by ComboBox rows, such as the PixelType row.
        /// </summary>
        public string[] SelectionOptions { get;set; }

        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
