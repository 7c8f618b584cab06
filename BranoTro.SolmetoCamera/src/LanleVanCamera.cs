/*
 * Provides two implementations of the camera contract: a hardware driver that delegates to a
 * PxCamera, and a simulator that builds frames from file names chosen by the simulation
 * configuration after configured delays. In the driver, Initialize creates the PxCamera, reads its
 * attributes, applies the capture settings and selects the pixel type. Settings assigned later
 * reach the device only while it is open. Single frames, an auto-exposure loop built on repeated
 * single frames, and a callback stream share one device, so OneShot stops a running stream before
 * capturing. Driver failures surface as BranoTroException with a LanleVan error code, except
 * Close, which logs them and returns false.
 */
namespace BranoTro.SolmetoCamera
{
    using BrineTo.DataModel;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BranoTro.Common;
    using BranoTro.ExceptionHandler;
    using log4net;
    using Unity;

    /// <summary>
    /// Camera driver built on PxCamera; wraps every non-BranoTroException failure in a
    /// BranoTroException carrying a LanleVan error code.
    /// </summary>
    public class LanleVanCamera : ISolmetoCamera
    {
        /// <summary>
        /// Logger under the "HdwDev" name, used for debug and info traces. It is separate from the
        /// CameraLog callback.
        /// </summary>
        private readonly ILog LCLog = LogManager.GetLogger("HdwDev");

        /// <summary>
        /// Optional callback that receives one text line each time UpdateDeviceList runs; nothing
        /// is sent while it is null.
        /// </summary>
        public Action<string> CameraLog { get; set; }

        /// <summary>
        /// Device wrapper. InitCamera replaces it and DestroyCamera sets it to null.
        /// </summary>
        private PxCamera _lanlevanCamera;
        /// <summary>
        /// Filled by GetCameraInfo through a ref argument; supplies the serial number, name and
        /// firmware strings for the attributes.
        /// </summary>
        private LanleVan.CameraInformation _lanlevanCameraInfo;
        /// <summary>
        /// Current capture settings: seeded with defaults here and replaced each time
        /// CaptureSettings is assigned.
        /// </summary>
        private SolmetoCameraCaptureSettings _cameraConfiguration;
        /// <summary>
        /// Built by LoadCameraAttributes during InitCamera and null before the first
        /// initialization. OneShot and GetDeviceInfo read it.
        /// </summary>
        private SolmetoCameraAttributes _cameraAttributes;

        #region Constructor & Destructor
        public LanleVanCamera()
        {
            // Defaults used until settings are assigned: 4096 by 2160, gain and gamma 1, exposure
            // 50. They are not sent now; ApplyCameraParameters sends them once the camera is open.
            this._cameraConfiguration = new SolmetoCameraCaptureSettings()
            {
                ImageWidth = 4096,
                ImageHeight = 2160,
                PixelType = CameraPixelType.Bgra32,
                Gain = 1.0f,
                Gamma = 1.0f,
                ExposureTime = 50,
                GrabbingElapsedMilliseconds = 1000
            };
            // A PxCamera exists from construction so that IsInitialized and CameraAttributes can
            // read IsOpen before Initialize. InitCamera swaps in a new instance.
            this._lanlevanCamera = new PxCamera(this);
            this._lanlevanCameraInfo = new LanleVan.CameraInformation();
        }

        /// <summary>
        /// Runs Close during finalization so that UninitializeCamera is reached even when the owner
        /// never closed the camera. Close catches and logs exceptions from DestroyCamera.
        /// </summary>
        ~LanleVanCamera()
        {
            this.Close();
        }
        #endregion

        #region Public properties

        /// <summary>
        /// Changed only when ApplyCameraParameters runs against an open camera, so it stays 0 until
        /// then.
        /// </summary>
        public int ImageWidth { get; set; }
        public int ImageHeight { get; set; }
        /// <summary>
        /// Bytes per pixel of the device format chosen by SetCameraPixelType: 1 for the 8-bit
        /// format, 2 for the 16-bit one.
        /// </summary>
        public int ByteDepth { get; set; }

        /// <summary>
        /// Every SetCameraPixelType call resets this to false, and this driver never sets it to
        /// true.
        /// </summary>
        public bool IsColor { get; set; }

        public SolmetoCameraCaptureSettings CaptureSettings
        {
            get
            {
                return this._cameraConfiguration;
            }
            set
            {
                // Stores a new SolmetoCameraCaptureSettings built from the value, then calls
                // ApplyCameraParameters. That call does nothing while the camera is closed, so
                // settings given before Initialize take effect in InitCamera.
                this._cameraConfiguration = new SolmetoCameraCaptureSettings(value);
                this.ApplyCameraParameters();
            }
        }

        public SolmetoCameraAttributes CameraAttributes
        {
            get
            {
                // Attributes are offered only while the device reports open; otherwise the getter
                // throws instead of returning the cached object.
                if (!this._lanlevanCamera.IsOpen)
                    throw new NullReferenceException("Camera not initialized");
                return this._cameraAttributes;
            }
        }

        public bool IsInitialized
        {
            // The null check is needed because Close clears the field through DestroyCamera.
            get { return this._lanlevanCamera != null && this._lanlevanCamera.IsOpen; }
        }

        #endregion

        #region public methods

        public void SetModuleData(CameraModuleData moduleData)
        {
            // Only the entry whose driver is "lanlevan" is used; with no match FirstOrDefault
            // yields null, and the setter's copy constructor receives null.
            this.CaptureSettings = moduleData.CameraSettings.Where(item => item.CameraSoftwareDriver == "lanlevan").FirstOrDefault();
        }

        public bool Initialize()
        {
            // A repeat call on an open camera returns true without reopening the device or
            // reapplying settings.
            if (this.IsInitialized)
            {
                return true;
            }
            bool ret = false;
            try
            {
                LCLog.Debug(string.Format("Pylon camera initialize start..."));
                // InitCamera either throws or returns true, and by then it has loaded the
                // attributes and applied the settings.
                ret = this.InitCamera();
                if (ret)
                {
                    // The pixel type is selected once more after ApplyCameraParameters. With no
                    // settings, Bgra32 is used, which selects the 16-bit device format.
                    ret &= this.SetCameraPixelType(this.CaptureSettings != null ? this.CaptureSettings.PixelType : CameraPixelType.Bgra32);
                    // Reads the device information again and reports it through CameraLog; a false
                    // result fails initialization.
                    ret &= this.UpdateDeviceList();
                }
                // Any false step becomes an exception, so Initialize never returns false to its
                // caller.
                if (!ret)
                {
                    throw new BranoTroException(SolmetoErrorCodes.LanlevanCameraInitializationFailure, string.Format("LanleVan camera cannot be initialized."));
                }
                LCLog.Debug(string.Format("Pylon camera initialize completed."));
            }
            catch (BranoTroException ex)
            {
                // BranoTroExceptions pass through unchanged so their specific error code survives;
                // anything else is wrapped below.
                throw;
            }
            catch (Exception ex)
            {
                throw new BranoTroException(SolmetoErrorCodes.LanlevanCameraInitializationFailure, ex.Message, ex);
            }
            return ret;
        }

        /// <summary>
        /// Teardown errors are logged rather than thrown and show up only as a false return.
        /// </summary>
        public bool Close()
        {
            bool ret = false;
            try
            {
                LCLog.Debug(string.Format("Close start..."));
                this.DestroyCamera();
                ret = true;
                LCLog.Debug(string.Format("Close end."));
            }
            catch (Exception ex)
            {
                this.LCLog.Error("Camera close error: " + ex.Message, ex);
            }
            return ret;
        }

        /// <summary>
        /// Reads the cached attributes, so it relies on a prior successful Initialize. It always
        /// returns exactly one entry.
        /// </summary>
        public List<BrineTo.DataModel.DeviceInfo> GetDeviceInfo()
        {
            List<BrineTo.DataModel.DeviceInfo> deviceInfo = new List<BrineTo.DataModel.DeviceInfo>();
            BrineTo.DataModel.DeviceInfo info = new BrineTo.DataModel.DeviceInfo("Camera", "LanleVan");
            info.SoftwareVersion = this._cameraAttributes.FirmwareVersion;
            info.HardwareID = this._cameraAttributes.ModelName;
            info.SN = this._cameraAttributes.SerialNumber;
            deviceInfo.Add(info);
            return deviceInfo;
        }

        public bool SetCameraPixelType(CameraPixelType ptype)
        {
            bool ret = false;
            // IsColor is cleared before the device call, so it is false even when the call throws.
            this.IsColor = false;
            try
            {
                // The requested type is recorded in the settings before the device call, so a
                // device failure still leaves the new type stored.
                this._cameraConfiguration.PixelType = ptype;
                if (this._cameraConfiguration.PixelType == CameraPixelType.Mono16)
                {
                    // The enum names do not match the device formats: Mono16 maps to the 8-bit
                    // format and Bgra32 to the 16-bit one. ByteDepth follows the device format,
                    // not the enum name.
                    ret = this._lanlevanCamera.SetFeaturePixelType(LanleVan.PixelFormat.Mono8);
                    this.ByteDepth = 1;
                }
                else if(this._cameraConfiguration.PixelType == CameraPixelType.Bgra32)
                {
                    ret = this._lanlevanCamera.SetFeaturePixelType(LanleVan.PixelFormat.Mono16);
                    this.ByteDepth = 2;
                }
                else
                {
                    // Only Mono16 and Bgra32 are accepted; any other value fails with a
                    // configuration error rather than returning false.
                    throw new BranoTroException(SolmetoErrorCodes.LanlevanCameraConfigurationFailure, string.Format("Invalid pixel type {0} for pylon camera.", ptype));
                }
                LCLog.Info(string.Format("SetCameraPixelType {0} with result {1}", ptype.ToString(), ret));
            }
            catch(BranoTroException ex)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new BranoTroException(SolmetoErrorCodes.LanlevanCameraConfigurationFailure, ex.Message, ex);
            }
            return ret;
        }

        /// <summary>
        /// Opens the single-frame stream used by OneShot. While the device reports
        /// StreamForSingleFrameStarted, OneShot does not reselect the pixel type. Close the stream
        /// with EndOneShotCaptureStream.
        /// </summary>
        public bool StartOneShotCaptureStream(CameraPixelType ptype = CameraPixelType.Bgra32)
        {
            bool ret = false;
            try
            {
                ret = this.SetCameraPixelType(ptype);
                // True only when both steps succeed; a false from either step is returned, not
                // thrown.
                ret &= this._lanlevanCamera.StartSingleCaptureStream();
            }
            catch(BranoTroException ex)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new BranoTroException(SolmetoErrorCodes.LanlevanCameraGrabbingFailure, "StartOneShotCaptureStream error: " + ex.Message, ex);
            }
            return ret;
        }

        public void EndOneShotCaptureStream()
        {
            try
            {
                this._lanlevanCamera.EndSingleCaptureStream();
            }
            catch (BranoTroException ex)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new BranoTroException(SolmetoErrorCodes.LanlevanCameraGrabbingFailure, "EndOneShotCaptureStream error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Always returns true; a failure in StopCallback surfaces as a grabbing-failure exception
        /// instead.
        /// </summary>
        public bool StopGrabbing()
        {
            bool ret = true;

            try
            {
                LCLog.Info(string.Format("StopGrabbing stop..."));
                this._lanlevanCamera.StopCallback();
                LCLog.Info(string.Format("StopGrabbing end."));
            }
            catch (BranoTroException ex)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new BranoTroException(SolmetoErrorCodes.LanlevanCameraGrabbingFailure, "StopGrabbing error: " + ex.Message, ex);
            }
            return ret;
        }

        public CameraImage OneShot(int exposureTime_us = -1, CameraPixelType ptype = CameraPixelType.Bgra32)
        {
            CameraImage cameraImage = null;
            try
            {
                DateTimeOffset t = DateTimeOffset.Now;
                // Only a positive exposure is sent to the device. The default of -1 keeps the
                // device's current exposure.
                if (exposureTime_us > 0)
                {
                    this._lanlevanCamera.SetFeatureExposureTime(exposureTime_us);
                }
                // The single-frame capture uses the same device as the callback stream, so a
                // running stream is stopped and stays stopped. ContinuousImageShot must be called
                // again to resume it.
                if (this._lanlevanCamera.IsCamereGrabbing)
                {//If the camera was grabbing, stop grabbing.
                    this._lanlevanCamera.StopCallback();
                }
                // Inside an open single-frame stream the ptype argument is ignored, and the type
                // chosen at StartOneShotCaptureStream stays in effect.
                if (!this._lanlevanCamera.StreamForSingleFrameStarted)
                {
                    this.SetCameraPixelType(ptype);
                }
                cameraImage = this._lanlevanCamera.CaptureSingleFrame();

                // A null frame is raised as a grabbing failure and never returned to the caller.
                if (cameraImage == null)
                {
                    throw new BranoTroException(SolmetoErrorCodes.LanlevanCameraGrabbingFailure, "OneShot error");
                }

                // Capture time is stamped after the frame arrives. The logged duration counts from
                // the start of the call, including the exposure change and stream stop.
                cameraImage.CaptureTime = DateTimeOffset.Now;
                // The model name comes from the attributes cached at initialization.
                cameraImage.CameraModel = this._cameraAttributes.ModelName;
                LCLog.Info(string.Format("One shot with Exposure time: {0} ns and Acquisition time: {1} ms", exposureTime_us, (int)(DateTimeOffset.Now - t).TotalMilliseconds));
            }
            catch (BranoTroException ex)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new BranoTroException(SolmetoErrorCodes.LanlevanCameraGrabbingFailure, "OneShot error: " + ex.Message, ex);
            }
            return cameraImage;
        }

        /// <summary>
        /// This driver ignores the channel and imaging mode and forwards only exposure and pixel
        /// type.
        /// </summary>
        public CameraImage OneShot(int exposureTime_us, ChannelInfo channelInfo, ImagingModeEx imagingMode, CameraPixelType ptype = CameraPixelType.Bgra32)
        {
            return this.OneShot(exposureTime_us, ptype);
        }

        /// <summary>
        /// Repeats OneShot, adjusting exposure until the histogram value at the chosen percentile,
        /// as a fraction of full scale, lies inside [min, max]. It stops on success, when the frame
        /// is too dark at the exposure cap, or at the pass limit. Every exit returns the last
        /// frame.
        /// </summary>
        public CameraImage OneShotWithAutoExposure(int init_exposureTime_us, double percentile, double min_relative_intensity_at_percentile, double max_relative_intensity_at_percentile, int maxExposureTime_us, CameraPixelType ptype = CameraPixelType.Bgra32)
        {
            CameraImage cameraImage = null;
            int exp = init_exposureTime_us;
            // The target is the middle of the accepted range; for example, 0.4 and 0.6 give 0.5.
            double target_relative_intensity = (min_relative_intensity_at_percentile + max_relative_intensity_at_percentile) / 2.0;
            double factor = 1.0;
            int loopCount = 0;
            while (true)
            {
                cameraImage = this.OneShot(exp, ptype);
                // The next step starts from the exposure the frame itself reports, cut to a whole
                // number, not from the requested value.
                double e = (int)cameraImage.ExposureTime;
                // Full scale is 255 for 1-byte pixels and 65535 otherwise. Example: index 16384 on
                // 2-byte pixels gives about 0.25.
                double relative_intensity = (double)cameraImage.GetHistorgram().GetIndexAtPercentile(percentile) / (cameraImage.PixelByteDepth == 1? 255.0: 65535.0);
                LCLog.Debug(string.Format("Auto Exposure: exposure={0}  relative intensity={1}  required range=[{2}, {3}]", e, relative_intensity, min_relative_intensity_at_percentile, max_relative_intensity_at_percentile));
                if (relative_intensity >= min_relative_intensity_at_percentile && relative_intensity <= max_relative_intensity_at_percentile)
                {
                    break;
                }
                // The frame is too dark and no exposure headroom is left, so it is returned as is.
                // Its reported exposure is raised to at least the cap.
                if (relative_intensity < min_relative_intensity_at_percentile && exp >= maxExposureTime_us)
                {
                    cameraImage.ExposureTime = Math.Max(maxExposureTime_us, cameraImage.ExposureTime);
                    return cameraImage;
                }
                // Exposure is assumed linear in intensity. Example: e=1000, target 0.5, measured
                // 0.25 gives 2000. A measured intensity of 0 aims straight at maxExposureTime_us.
                double exp_desired = relative_intensity > 0 ? (int)Math.Round(e * target_relative_intensity / relative_intensity) : maxExposureTime_us;
                // Moves from e toward exp_desired by factor times the gap, capped at
                // maxExposureTime_us. Example: e=1000 and desired 2000 give 2000 with factor 1,
                // and 1700 with factor 0.7.
                exp = (int)Math.Min(maxExposureTime_us, e + factor * (exp_desired - e));
                // The switch happens after this pass's step has been computed, so the eighth
                // capture is the first to use the 0.7 factor.
                if (loopCount > 5)
                {
                    factor = 0.7;
                }
                // The twelfth capture (loopCount 11) ends the loop, so at most twelve frames are
                // taken. The last one is returned even when still out of range, and the exposure
                // computed just above goes unused.
                if (loopCount > 10)
                {
                    break;
                }
                loopCount++;
            }
            return cameraImage;
        }

        /// <summary>
        /// Switches to free-running capture: sets the pixel type, turns off triggering, and hands
        /// frames to imageReturn until StopGrabbing or a OneShot stops the callbacks. The default
        /// Mono16 selects the 8-bit device format.
        /// </summary>
        public bool ContinuousImageShot(Action<CameraImage> imageReturn, CameraPixelType ptype = CameraPixelType.Mono16)
        {
            bool ret = true;
            try
            {
                LCLog.Info(string.Format("ContinuousImageShot start..."));

                this.SetCameraPixelType(ptype);
                this._lanlevanCamera.DisableTriggering();
                this._lanlevanCamera.StartCallback(imageReturn);
            }
            catch (BranoTroException ex)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new BranoTroException(SolmetoErrorCodes.LanlevanCameraGrabbingFailure, "ContinuousImageShot error: " + ex.Message, ex);
            }
            return ret;
        }
        #endregion

        #region private methods

        /// <summary>
        /// Called from Initialize after InitCamera has already filled the same information in
        /// LoadCameraAttributes. Its result still decides whether initialization succeeds.
        /// </summary>
        private bool UpdateDeviceList()
        {
            bool ret = this._lanlevanCamera.GetCameraInfo(ref this._lanlevanCameraInfo);
            if (this.CameraLog != null)
                this.CameraLog(string.Format("camera found {0}.\n", this._lanlevanCameraInfo));
            return ret;
        }

        /// <summary>
        /// Pushes settings to an open device in a fixed order: region of interest, gain, gamma,
        /// exposure, then pixel type. It does nothing while the device is closed or the settings
        /// are null.
        /// </summary>
        private void ApplyCameraParameters()
        {
            try
            {
                if (this._lanlevanCamera != null && this._lanlevanCamera.IsOpen && this._cameraConfiguration != null)
                {
                    int offsetX = 0, offsetY = 0, width = 0, height = 0;
                    // The current offsets are read back and kept, and only width and height come
                    // from the settings. Example: an offset of (16, 8) stays while the size
                    // becomes 4096 by 2160 under the defaults.
                    this._lanlevanCamera.GetRoi(ref offsetX, ref offsetY, ref width, ref height);
                    width = this._cameraConfiguration.ImageWidth;
                    height = this._cameraConfiguration.ImageHeight;
                    this._lanlevanCamera.SetFeatureRoi(offsetX, offsetY, width, height);

                    // These record the requested size sent with SetFeatureRoi, not a size read
                    // back from the device.
                    this.ImageWidth = width;
                    this.ImageHeight = height;

                    this._lanlevanCamera.SetFeatureGain(this._cameraConfiguration.Gain);
                    this._lanlevanCamera.SetFeatureGamma(this._cameraConfiguration.Gamma);
                    this._lanlevanCamera.SetFeatureExposureTime(this._cameraConfiguration.ExposureTime);
                    this.SetCameraPixelType(this._cameraConfiguration.PixelType);
                }
            }
            catch (BranoTroException ex)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new BranoTroException(SolmetoErrorCodes.LanlevanCameraConfigurationFailure, "ApplyCameraParameters error: " + ex.Message, ex);
            }
        }
        
        /// <summary>
        /// Builds a new attribute object from the device information and the current region of
        /// interest. It does nothing while the device is closed.
        /// </summary>
        private void LoadCameraAttributes()
        {
            int offsetX = 0, offsetY = 0, sensorWidth = 0, sensorHeight = 0;
            try
            {
                if (this._lanlevanCamera != null && this._lanlevanCamera.IsOpen)
                {
                    this._cameraAttributes = new SolmetoCameraAttributes();
                    this._lanlevanCamera.GetCameraInfo(ref this._lanlevanCameraInfo);
                    // Sensor size and maximum size are both taken from the region of interest as
                    // it stands at this moment.
                    this._lanlevanCamera.GetRoi(ref offsetX, ref offsetY, ref sensorWidth, ref sensorHeight);
                    this._cameraAttributes.SerialNumber = this._lanlevanCameraInfo.SerialNumber;
                    this._cameraAttributes.ModelName = this._lanlevanCameraInfo.CameraName;
                    this._cameraAttributes.FirmwareVersion = "Firmware version=" + this._lanlevanCameraInfo.FirmwareVersion + "  FGA Version=" + this._lanlevanCameraInfo.FpgaVersion;
                    this._cameraAttributes.MaxImageHeight = sensorHeight;
                    this._cameraAttributes.MaxImageWidth = sensorWidth;
                    this._cameraAttributes.SensorHeight = sensorHeight;
                    this._cameraAttributes.SensorWidth = sensorWidth;
                    this._cameraAttributes.SupportedPixelTypes.Add(CameraPixelType.Mono16.ToString());
                    this._cameraAttributes.SupportedPixelTypes.Add(CameraPixelType.Bgra32.ToString());
                }
            }
            catch (BranoTroException ex)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new BranoTroException(SolmetoErrorCodes.LanlevanCameraConfigurationFailure, "LoadCameraAttributes error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Creates a new PxCamera and opens it, throwing if it fails to open. Attributes are loaded
        /// before settings are applied, so the region of interest they record is read before
        /// ApplyCameraParameters resizes it.
        /// </summary>
        private bool InitCamera()
        {
            this._lanlevanCamera = new PxCamera(this);
            bool ret = this._lanlevanCamera.InitializeCamera();
            if (!ret)
            {
                throw new BranoTroException(SolmetoErrorCodes.LanlevanCameraInitializationFailure, "InitCamera error: Camera is not initialized");
            }
            this.LoadCameraAttributes();
            this.ApplyCameraParameters();
            return ret;
        }

        /// <summary>
        /// After the first call the field is null, so a second call does nothing.
        /// </summary>
        private void DestroyCamera()
        {
            if (this._lanlevanCamera != null)
            {
                this._lanlevanCamera.UninitializeCamera();
                this._lanlevanCamera = null;
            }
        }
        #endregion
    }

    /// <summary>
    /// Implements the camera contract without hardware. It sleeps for configured delays, builds
    /// frames from file names supplied by the simulation configuration, and reports success for
    /// every setting call.
    /// </summary>
    public class SimulatedCamera : ISolmetoCamera
    {
        private readonly ILog LCLog = LogManager.GetLogger("HdwDev");

        private SolmetoCameraCaptureSettings _cameraConfiguration;
        private SolmetoCameraAttributes _cameraAttributes;
        /// <summary>
        /// Taken from the command processor. Its SystemConfig.Simulation supplies the delays and
        /// the image file source.
        /// </summary>
        private IInstrumentControl _insControl;
        /// <summary>
        /// Assigned in SetModuleData and used by both OneShot overloads, so SetModuleData must run
        /// before any capture.
        /// </summary>
        private SimulatedCameraImage _simulatedCameraImage;
        /// <summary>
        /// Set by Initialize, cleared by Close, and required by CameraAttributes.
        /// </summary>
        private bool _initialized;

        #region Constructors & Destructor

        public SimulatedCamera(BaseCommandProcessor control)
        {
            this._insControl = control.InstrumentControl;
            // Construction blocks for the short simulated delay.
            System.Threading.Thread.Sleep(this._insControl.SystemConfig.Simulation.SimulatedDelayShort);
            this.ImageWidth = 4096;
            this.ImageHeight = 2060;
            this._initialized = false;
        }

        /// <summary>
        /// The finalizer also sleeps for the short delay before logging.
        /// </summary>
        ~SimulatedCamera()
        {
            System.Threading.Thread.Sleep(this._insControl.SystemConfig.Simulation.SimulatedDelayShort);
            LCLog.Info(string.Format("SimulatedCamera ~SimulatedCamera."));
        }
        #endregion

        /// <summary>
        /// Resolves InstrumentData from the application container on every access, with no
        /// overrides.
        /// </summary>
        private InstrumentData InstrumentData
        {
            get
            {
                return (InstrumentData)UnityIoC.AppContainer.Resolve(typeof(InstrumentData), new Unity.Resolution.ResolverOverride[] { });
            }
        }

        #region public Properties
        public bool IsInitialized
        {
            get { return this._initialized; }
        }

        public int ImageWidth { get; set; }
        public int ImageHeight { get; set; }
        public int ByteDepth { get; set; }

        public bool IsColor { get; set; }

        public Action<string> CameraLog { get; set; }

        public SolmetoCameraCaptureSettings CaptureSettings
        {
            get
            {
                return this._cameraConfiguration;
            }
            set
            {
                // Unlike the driver, nothing is pushed to a device; only the stored settings
                // change.
                this._cameraConfiguration = new SolmetoCameraCaptureSettings(value);
            }
        }

        public SolmetoCameraAttributes CameraAttributes
        {
            get
            {
                if (!this.IsInitialized)
                    throw new NullReferenceException("Camera not initialized");
                // Built on first access from the stored settings and then cached. Later settings
                // changes do not update it, and settings must be present at that first access.
                if (this._cameraAttributes == null)
                {
                    this._cameraAttributes = new SolmetoCameraAttributes();
                    this._cameraAttributes.MaxImageWidth = this._cameraAttributes.SensorWidth = this._cameraConfiguration.ImageWidth;
                    this._cameraAttributes.MaxImageHeight = this._cameraAttributes.SensorHeight = this._cameraConfiguration.ImageHeight;
                    this._cameraAttributes.SupportedPixelTypes = new List<string>();
                    this._cameraAttributes.SupportedPixelTypes.Add(CameraPixelType.Mono16.ToString());
                    this._cameraAttributes.SupportedPixelTypes.Add(CameraPixelType.Bgra32.ToString());
                    this._cameraAttributes.SerialNumber = "123";
                    this._cameraAttributes.ModelName = "Simulated";
                }
                return this._cameraAttributes;
            }
        }
        #endregion

        public void SetModuleData(CameraModuleData moduleData)
        {
            // The simulator matches the "pylon" driver entry, not "lanlevan".
            this.CaptureSettings = moduleData.CameraSettings.Where(item => item.CameraSoftwareDriver == "pylon").FirstOrDefault();
            // The image file source is read from configuration at this point.
            this._simulatedCameraImage = this._insControl.SystemConfig.Simulation.SimulatedCameraImagePaths;
        }

        public bool Initialize()
        {
            bool ret = true;
            // Always succeeds; each call repeats the normal delay.
            this._initialized = ret;
            System.Threading.Thread.Sleep(this._insControl.SystemConfig.Simulation.SimulatedDelayNormal);
            LCLog.Info(string.Format("SimulatedCamera Initialize: {0}", ret));
            return ret;
        }

        public bool Close()
        {
            System.Threading.Thread.Sleep(this._insControl.SystemConfig.Simulation.SimulatedDelayNormal);
            this._initialized = false;
            LCLog.Info("SimulatedCamera Closed.");
            return true;
        }

        public List<BrineTo.DataModel.DeviceInfo> GetDeviceInfo()
        {
            List<BrineTo.DataModel.DeviceInfo> deviceInfo = new List<BrineTo.DataModel.DeviceInfo>();
            BrineTo.DataModel.DeviceInfo info = new BrineTo.DataModel.DeviceInfo("Camera", "Simulated Camera");
            deviceInfo.Add(info);
            return deviceInfo;
        }

        /// <summary>
        /// Only logs. ByteDepth and IsColor stay unchanged.
        /// </summary>
        public bool SetCameraPixelType(CameraPixelType ptype)
        {
            LCLog.Info("SetCameraPixelType " + ptype.ToString());
            return true;
        }

        public bool StartOneShotCaptureStream(CameraPixelType ptype = CameraPixelType.Bgra32)
        {
            return this.SetCameraPixelType(ptype);
        }

        public void EndOneShotCaptureStream()
        {
        }

        public bool StopGrabbing()
        {
            bool ret = true;
            LCLog.Info(string.Format("StopGrabbing stop..."));
            LCLog.Info(string.Format("StopGrabbing end."));
            return ret;
        }

        public CameraImage OneShot(int exposureTime_us = -1, CameraPixelType ptype = CameraPixelType.Bgra32)
        {
            LCLog.Info(string.Format("OneShot start..."));
            // Channel and mode are passed as null, unlike the overload below.
            CameraImage img = new CameraImage(this._simulatedCameraImage.GetSimulatedImageFilename(null, null));
            // Zero or less keeps the current exposure, as on the real camera.
            img.ExposureTime = exposureTime_us > 0 ? exposureTime_us : (this._cameraConfiguration?.ExposureTime ?? exposureTime_us);
            img.CaptureTime = DateTimeOffset.Now;
            img.Result = ImageCaptureResult.Succeeded;
            LCLog.Info(string.Format("OneShot end."));
            return img;
        }

        /// <summary>
        /// Unlike the driver, this overload uses the channel and imaging mode to pick the image
        /// file, and it stores the exposure as given, even when zero or negative.
        /// </summary>
        public CameraImage OneShot(int exposureTime, ChannelInfo channelInfo, ImagingModeEx imagingMode, CameraPixelType ptype = CameraPixelType.Bgra32)
        {
            LCLog.Info(string.Format("OneShot Simulation (channel={0}, channelposition={1}, imagingMode={2}) start...", channelInfo.Channel, channelInfo.ChannelScanIndex, imagingMode.Name));
            CameraImage img = new CameraImage(this._simulatedCameraImage.GetSimulatedImageFilename(channelInfo, imagingMode));
            img.ExposureTime = exposureTime;
            img.CaptureTime = DateTimeOffset.Now;
            img.Result = ImageCaptureResult.Succeeded;
            LCLog.Info(string.Format("OneShot Simulation end.  Result = {0}.", img != null));
            return img;
        }

        /// <summary>
        /// No exposure search: returns one frame at the initial exposure and ignores the
        /// percentile, range and cap arguments.
        /// </summary>
        public CameraImage OneShotWithAutoExposure(int init_exposureTime_us, double percentile, double relative_intensity_at_percentile, double max_relative_intensity_at_percentile, int maxExposureTime_us, CameraPixelType ptype = CameraPixelType.Bgra32)
        {
            return this.OneShot(init_exposureTime_us, ptype);
        }

        /// <summary>
        /// Never calls imageReturn; it only waits the short delay and reports success.
        /// </summary>
        public bool ContinuousImageShot(Action<CameraImage> imageReturn, CameraPixelType ptype = CameraPixelType.Mono16)
        {
            bool ret = true;
            LCLog.Info(string.Format("ContinuousImageShot start..."));
            System.Threading.Thread.Sleep(this._insControl.SystemConfig.Simulation.SimulatedDelayShort);
            LCLog.Info(string.Format("ContinuousImageShot end."));
            return ret;
        }
    }
}
