/*
 * Runs the imaging function module. It brings up the focus motor, XYZ stage, light source and
 * camera, passes scan requests to a DoScan worker, and builds per-mode image corrections.
 * Initialize creates that DoScan instance, so it must run before any scan, reset or completion
 * query. The first successful Home runs a bright-field flat-field and exposure calibration, then
 * captures fluorescence backgrounds. Both are built from averaged, auto-exposed camera frames. The
 * imaging mode data given to SetupModuleData is shared, and exposure, resolution and correction
 * updates change it in place.
 */
using BranoTro.Common;
using BranoTro.Common.DataModel;
using BranoTro.Common.OS;
using BranoTro.Common.Service;
using BranoTro.Common.Strings.Properties;
using BranoTro.DerivedDevices;
using BranoTro.ExceptionHandler;
using BranoTro.Experiment;
using BranoTro.Focus;
using BranoTro.ImageProcessing;
using BranoTro.XYZStage;
using BrineTo.DataModel;
using log4net;
using System;
using System.Collections.Generic;
using System.Threading;

namespace BranoTro.InsControl
{
    public class ImagingLx : IImagingLx
    {
        readonly ILog LCLog = LogManager.GetLogger("FunctModule");

        private ImagingModule _imagingModule;
        private IInstrumentControl _insControl;
        private SystemConfig _config;
        private IFocus _focusMotor;
        private IXYZStage _xyzStage;
        private BranoTro.SolmetoCamera.ISolmetoCamera _solmetoCamera;
        private ICartridgeLx _cartridgeLx;
        private ILightSourceLx _lightsourceLx;

        /// <summary>
        /// Holds the bright-field mode and the two fluorescence modes. It is replaced by
        /// SetupModuleData, and SetExposure, UpdatePixelResolution and the calibration routines
        /// change it in place.
        /// </summary>
        private ImagingModuleData _imagingData;
        /// <summary>
        /// Created in Initialize. Every scan start, reset and completion check goes through it.
        /// </summary>
        private DoScan _doScan;
        /// <summary>
        /// Set once the first Home succeeds, so calibration images are taken only once per
        /// instance. Close does not clear it.
        /// </summary>
        private bool _correctionEstablished;

        public bool IsInitialized { get; private set; }

        /// <summary>
        /// Each device is reached by casting to the concrete InstrumentControl. Any other
        /// IInstrumentControl implementation makes this constructor throw InvalidCastException.
        /// </summary>
        public ImagingLx(ImagingModule imagingModule, IInstrumentControl control)
        {
            _imagingModule = imagingModule;
            _insControl = control;
            _config = _insControl.SystemConfig;

            _focusMotor = ((InstrumentControl)_insControl).FocusControl.FocusMotor;
            _solmetoCamera = ((InstrumentControl)_insControl).CameraControl.SolmetoCamera;
            _xyzStage = ((InstrumentControl)_insControl).XYZStageControl.XYZStage;

            _cartridgeLx = ((InstrumentControl)_insControl).CartridgeControl.CartridgeLx;
            _lightsourceLx = ((InstrumentControl)_insControl).LightSourceControl.LightSourceLx;

            IsInitialized = false;
            _correctionEstablished = false;
        }

        /// <summary>
        /// Call this before Initialize, because Initialize hands whatever reference is stored here
        /// to the DoScan it creates.
        /// </summary>
        public void SetupModuleData(ImagingModuleData imagingData)
        {
            _imagingData = imagingData;
        }

        public bool Initialize()
        {
            // Repeated calls return early without touching the devices again.
            if (IsInitialized) return true;

            // &= does not short-circuit, so every device's Initialize is still attempted after an
            // earlier one fails. The result is true only when all four succeed.
            bool b = _focusMotor.Initialize();
            b &= _xyzStage.Initialize();
            b &= _lightsourceLx.Initialize();
            b &= _solmetoCamera.Initialize();

            // The worker is created before the result is checked, so it exists even when this
            // method goes on to throw.
            _doScan = new DoScan(_insControl, _imagingModule, this, _imagingData);

            IsInitialized = b;

            // A failure is raised as an exception, so a normal return always carries true.
            if (!IsInitialized)
            {
                throw new BranoTroException(SolmetoErrorCodes.FunctionModuleInitFailedError, "Module initialization failed.", null);
            }

            LCLog.Debug("Imaging Module Initialize completed");

            return b;
        }

        public bool Close()
        {
            if (!IsInitialized) return true;
            // The single & closes every device even if an earlier Close reports failure. The
            // method returns true in every case.
            bool b = _focusMotor.Close() & _xyzStage.Close() & _lightsourceLx.Close();
            _solmetoCamera.Close();
            IsInitialized = false;
            return true;
        }

        public bool Home()
        {
            // Both axes are homed whatever the first result is. Calibration needs both to succeed.
            bool b = _xyzStage.Home() & _focusMotor.Home();

            if (b && !_correctionEstablished)
            {
                // The flat-field step runs first and sets the bright-field exposure. The
                // fluorescence background step comes after it.
                this.AcquireFlatFieldAndSetExposureForBrightFieldImagingMode();
                this.AcquireBackgroundForFluorescenceImagingModes();
                _correctionEstablished = true;
            }

            return b;
        }

        public bool HomeXYZStage()
        {
            // Polls every 100 ms until the worker reports no scan in progress. There is no
            // timeout, so this call blocks for as long as a scan runs.
            while (!_doScan.IsScanCompleted())
            {
                Thread.Sleep(100);
            }
            return _xyzStage.Home();
        }

        public bool Update(CartridgeConfig config, ExperimentType exp_type)
        {
            // Only LxScan experiments change scan lines here. Every other type returns true with
            // nothing changed.
            if (exp_type != ExperimentType.LxScan) //non-scan exp type will be updated in the exp step
            {
                return true;
            }

            // If scan lines cannot be computed for the cartridge type, the error is raised as an
            // exception rather than returned as false.
            if (!_insControl.SystemConfig.UpdateCartridgeScanLineConfig(config))
            {
                throw new BranoTroException(SolmetoErrorCodes.ScanLine_CalculateionError,
                    "Sanline can't be calculated for the selected cartridge type " + config.CartridgeType, null);
            }

            return _doScan.UpdateChannelScanLinesFromConfig(config);
        }

        public bool InitializeRun(List<ChannelImagingModes> channelImagingModes)
        {
            // A new channel-mode set is refused while a scan session is still active.
            if (!IsScanCompleted())
            {
                throw new BranoTroException(SolmetoErrorCodes.ScanSepChannlsInvalidState,
                    "Can't start a new scan session because it is busy now.", null);
            }

            return _doScan.SetChannelImagingModes(channelImagingModes);
        }

        public void UpdatePixelResolution(double pixel_resolution)
        {
            // Every mode gets the same value on both axes, so all three modes end up with square
            // pixels of one size.
            _imagingData.BrightField.PixelResolution.X = pixel_resolution;
            _imagingData.BrightField.PixelResolution.Y = pixel_resolution;

            _imagingData.Fluorescence1.PixelResolution.X = pixel_resolution;
            _imagingData.Fluorescence1.PixelResolution.Y = pixel_resolution;

            _imagingData.Fluorescence2.PixelResolution.X = pixel_resolution;
            _imagingData.Fluorescence2.PixelResolution.Y = pixel_resolution;
        }

        public bool MoveToReadyPosition()
        {
            return true;
        }


        public bool MoveToPosition(bool isDeviceCoordinate, Point3D pos)
        {
            // Device coordinates are converted to instrument coordinates first, because Move takes
            // instrument positions. The move waits until it finishes.
            if (isDeviceCoordinate)
            {
                pos = _xyzStage.InstrumentPositionFromDevicePosition(pos);
            }

            return _xyzStage.Move(pos, XYZStageWaitType.Synchronous);
        }

        public bool SetExposure(string modeName, int exposureTime)
        {
            bool ret = true;

            LCLog.Debug("ImagingLx SetExposure...");

            // Modes are checked in the order bright field, fluorescence 1, fluorescence 2, using
            // case-sensitive string equality, and only the first match is updated. An unknown name
            // returns false and leaves every mode unchanged.
            if (_imagingData.BrightField.Name.Equals(modeName))
            {
                _imagingData.BrightField.ExposureTime = exposureTime;
            }
            else if (_imagingData.Fluorescence1.Name.Equals(modeName))
            {
                _imagingData.Fluorescence1.ExposureTime = exposureTime;
            }
            else if (_imagingData.Fluorescence2.Name.Equals(modeName))
            {
                _imagingData.Fluorescence2.ExposureTime = exposureTime;
            }
            else
            {
                ret = false;
            }

            LCLog.Debug(string.Format("ImagingLx SetExposure done. Result = {0}", ret));

            return ret;
        }

        public bool PreScanSepChannel(string stepID)
        {
            LCLog.Debug("ImagingLx Pre Channel Scan Start...");
            // Judging by the argument order of SampleFlowScanSepChannel, this passes no scan
            // intervals, -1 as last scan index and channel, true for the bright-field flag, and
            // Double.MaxValue as the exposure factor limit.
            return _doScan.StartScan(stepID, ScanType.PreScanSepChannel, null, -1, true, -1, Double.MaxValue);

        }

        public bool ScanSepChannelIn3D(string stepID, int numImages, double zInterval, List<Tuple<string, double>> zPositions)
        {
            LCLog.Debug("ImagingLx Pre Channel Scan Start...");
            // Unlike the other scans, this one passes the image count, Z interval and Z position
            // list on to the worker, with the bright-field flag false.
            return _doScan.StartScan(stepID, ScanType.Scan3D, null, -1, false, -1, Double.MaxValue,
                numImages, zInterval, zPositions);

        }

        public bool ResumeScanSepChannel(string stepID)
        {
            LCLog.Debug("ImagingLx Resume Channel Scan Start...");
            // The arguments match PreScanSepChannel; only the scan type differs.
            return _doScan.StartScan(stepID, ScanType.ResumeScanSepChannel, null, -1, true, -1, Double.MaxValue);
        }

        public bool IsScanCompleted()
        {
            return _doScan.IsScanCompleted();
        }

        public bool IsImageProcessingCompleted()
        {
            // This queries a static service, so the answer covers every image that service tracks,
            // not only images from this instance.
            return ImageSaveDeleteService.AreAllImageSaved();
        }
        public bool LevitationScanSepChannel(string stepID, ScanType scan_type, CartridgeScanIntervals scan_intervals,
            int last_scan_index)
        {
            LCLog.Debug("ImagingLx Levitation " + scan_type.ToString() + " Start...");

            // A null interval set is replaced by the default, so the worker always receives one.
            if (scan_intervals == null)
            {
                scan_intervals = CartridgeScanIntervals.GetDefault();
            }

            return _doScan.StartScan(stepID, scan_type, scan_intervals, last_scan_index, false, -1, Double.MaxValue);
        }

        public bool SampleFlowScanSepChannel(string stepID, double scan_duration, double scan_interval,
        bool brightfield_only, int channel, double max_expfactor)
        {
            LCLog.Debug($"ImagingLx Sample Flow Channel {channel} Scan Start...");

            // The interval set is built from the requested duration and spacing. The channel and
            // exposure factor limit are passed through unchanged, and the last scan index is -1.
            CartridgeScanIntervals scan_intervals = new  CartridgeScanIntervals(
               ScanType.SampleFlowSingleChannel, scan_duration, scan_interval);

            return _doScan.StartScan(stepID, ScanType.SampleFlowSingleChannel, scan_intervals, -1, brightfield_only, channel, max_expfactor);
        }
        public bool ResetScan()
        {
            // The worker both resets and pauses, so a later scan has to be started again
            // explicitly.
            return _doScan.ResetAndPauseScan();
        }

        /// <summary>
        /// Makes sure a bright-field correction object exists and, on hardware, restores any stored
        /// flat-field data. Five auto-exposed frames are averaged into a new flat field only when
        /// no component data is present. Otherwise a single frame is taken just to find the
        /// exposure. Exceptions other than BranoTroException are wrapped as unknown module errors.
        /// </summary>
        private bool AcquireFlatFieldAndSetExposureForBrightFieldImagingMode()
        {
            bool ret = true;
            LxImage image = null;
            try
            {
                // Bounds of the brightness window given to auto-exposure.
                // AcquireAverageImageWithAutoExposure halves both bounds on each failed try.
                double target_auto_min_ri = 0.67139696345464255;//8bit RI 171
                double target_auto_max_ri = 0.7019150072480353;

                if (_imagingData.BrightField.Correction == null)
                {
                    _imagingData.BrightField.Correction = new ImageCorrection();
                    _imagingData.BrightField.Correction.ImagingModeName = _imagingData.BrightField.Name;
                }

                // In simulation nothing is restored, so the check below sees only component data
                // already held in memory.
                if ((_imagingData.BrightField.Correction.FlatFieldCorrection != null) &&
                    !_insControl.SystemConfig.IsSimulated)
                {
                    _imagingData.BrightField.Correction.FlatFieldCorrection.RestoreComponentData();
                }

                if (_imagingData.BrightField.Correction.FlatFieldCorrection?.ComponentImageData == null)
                {
                    image = this.AcquireAverageImageWithAutoExposure(_imagingData.BrightField, target_auto_min_ri, target_auto_max_ri, 5);

                    if (image != null)
                    {
                        // The averaged image does not carry a capture mode, so a copy of the
                        // bright-field mode is attached before the flat field is derived from it.
                        image.CaptureMode = _imagingData.BrightField.Copy(false);
                        _imagingData.BrightField.Correction.FlatFieldCorrection = EstablishImageCorrection.ImageToFlatField(image, !_insControl.SystemConfig.IsSimulated);
                    }
                }
                else
                {
                    image = this.AcquireAverageImageWithAutoExposure(_imagingData.BrightField, target_auto_min_ri, target_auto_max_ri, 1);
                }

                // The exposure is truncated to whole units; for example, 12.8 becomes 12.
                _imagingData.BrightField.ExposureTime = (int)image.ExposureTime;
            }
            catch (BranoTroException)
            {
                throw;
            }
            catch (Exception exp)
            {
                throw new BranoTroException(SolmetoErrorCodes.FunctionModuleUnknownError, exp.Message, exp);
            }

            return ret;
        }

        /// <summary>
        /// Skipped entirely in simulation. For each fluorescence mode in turn, stored background
        /// data is restored, and a new background is made from five averaged frames when none
        /// exists or NeedNewComponent(1.0) reports one is needed. Each new background is written to
        /// a CommonData file named after its mode.
        /// </summary>
        private bool AcquireBackgroundForFluorescenceImagingModes()
        {
            if (_insControl.SystemConfig.IsSimulated)
            {
                return true;
            }

            bool ret = true;
            LxImage image = null;
            try
            {
                bool bSave = false;
                double target_auto_min_ri = 0.14496070801861602;
                double target_auto_max_ri = 0.16021972991531244;

                ImageCorrectionComponent backgroundComponent = _imagingData.Fluorescence1.Correction?.BackgroundCorrection;
                if (backgroundComponent != null) backgroundComponent.RestoreComponentData();
                if (backgroundComponent == null || backgroundComponent.NeedNewComponent(1.0))
                {
                    if (_imagingData.Fluorescence1.Correction == null)
                    {
                        _imagingData.Fluorescence1.Correction = new ImageCorrection();
                        _imagingData.Fluorescence1.Correction.ImagingModeName = _imagingData.Fluorescence1.Name;
                    }

                    image = this.AcquireAverageImageWithAutoExposure(_imagingData.Fluorescence1, target_auto_min_ri, target_auto_max_ri, 5);
                    image.CaptureMode = _imagingData.Fluorescence1.Copy(false);
                    _imagingData.Fluorescence1.Correction.BackgroundCorrection = EstablishImageCorrection.ImageToBackground(image);
                    // For a mode named F1, this gives F1_Background.Dat under the common data
                    // path.
                    var filepath = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.CommonData, _imagingData.Fluorescence1.Name.ToString() + "_Background.Dat");
                    _imagingData.Fluorescence1.Correction.BackgroundCorrection.SaveComponentData(filepath);
                    bSave = true;
                }

                // Same sequence as fluorescence 1, using the same target window.
                backgroundComponent = _imagingData.Fluorescence2.Correction?.BackgroundCorrection;
                if (backgroundComponent != null) backgroundComponent.RestoreComponentData();
                if (backgroundComponent == null || backgroundComponent.NeedNewComponent(1.0))
                {
                    if (_imagingData.Fluorescence2.Correction == null)
                    {
                        _imagingData.Fluorescence2.Correction = new ImageCorrection();
                        _imagingData.Fluorescence2.Correction.ImagingModeName = _imagingData.Fluorescence2.Name;
                    }

                    image = this.AcquireAverageImageWithAutoExposure(_imagingData.Fluorescence2, target_auto_min_ri, target_auto_max_ri, 5);
                    image.CaptureMode = _imagingData.Fluorescence2.Copy(false);
                    _imagingData.Fluorescence2.Correction.BackgroundCorrection = EstablishImageCorrection.ImageToBackground(image);
                    var filepath = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.CommonData, _imagingData.Fluorescence2.Name.ToString() + "_Background.Dat");
                    _imagingData.Fluorescence2.Correction.BackgroundCorrection.SaveComponentData(filepath);
                    bSave = true;
                }

                // The system configuration is saved once, and only when at least one background
                // was rebuilt.
                if (bSave)
                {
                    _insControl.SaveSystemConfig(false, "", false);
                }
            }
            catch (BranoTroException)
            {
                throw;
            }
            catch (Exception exp)
            {
                throw new BranoTroException(SolmetoErrorCodes.FunctionModuleUnknownError, exp.Message, exp);
            }
            return ret;
        }

        /// <summary>
        /// Returns null before touching the camera if the mode is null or fewer than one image is
        /// asked for. Otherwise it opens a Mono16 one-shot stream, finds a usable exposure, and
        /// returns either that single frame or an average of frames taken at that exposure.
        /// </summary>
        private LxImage AcquireAverageImageWithAutoExposure(ImagingModeEx img_mode, double auto_min_ri, double auto_max_ri, int num_images)
        {
            if ((img_mode == null) || (num_images < 1))
            {
                return null;
            }

            if (_insControl.SystemConfig.IsSimulated)
            {
                // Simulation always takes just one frame, whatever the count requested.
                num_images = 1;
            }

            _solmetoCamera.StartOneShotCaptureStream(CameraPixelType.Mono16);
            bool ret = false;
            int trys = 1;
            LxImage aveimg = null;
            CameraImage image = null;
            // Up to four tries are made. The light is on only while each frame is captured. A try
            // fails when no image comes back or the exposure reaches the mode maximum. For a
            // starting window (a, b), the tries use (a, b), (a/2, b/2), (a/4, b/4) and (a/8, b/8).
            while (!ret && (trys <= (4)))
            {
                LCLog.Debug(string.Format("Target range: ({0}, {1}) for try #{2}", auto_min_ri, auto_max_ri, trys));
                _lightsourceLx.TurnOn(img_mode.LightName);
                image = _solmetoCamera.OneShotWithAutoExposure(
                    img_mode.DefaultExposureTime, 99.0, auto_min_ri, auto_max_ri,
                    img_mode.MaxExposureTime, CameraPixelType.Mono16);
                _lightsourceLx.TurnOff(img_mode.LightName);
                if ((image == null) ||
                    (image.ExposureTime >= img_mode.MaxExposureTime))
                {
                    auto_min_ri = auto_min_ri / 2;
                    auto_max_ri = auto_max_ri / 2;
                    trys++;
                }
                else
                {
                    ret = true;
                }
            }

            // After four failed tries this raises the saturation error with the light-source
            // message, naming the mode.
            if (!ret)
            {
                throw new BranoTroException(SolmetoErrorCodes.FunctionsModuleImageSaturated,
                    string.Format(BranoTroStrings.LightSourceNotOn, img_mode.Name), null);
            }

            if (num_images == 1)
            {
                aveimg = new LxImage(image, false);
                aveimg.CaptureMode = img_mode.Copy(false);
            }

            else
            {
                double exp_ms = image.ExposureTime;
                List<LxImage> imgs = new List<LxImage>();
                imgs.Add(new LxImage(image, false));
                // The auto-exposed frame counts as the first image, so num_images of 5 adds 4
                // fixed-exposure frames with a 100 ms pause after each, and all 5 are averaged.
                // The exposure is truncated to int for these frames.
                for (int i = 0; i < num_images - 1; i++)
                {
                    _lightsourceLx.TurnOn(img_mode.LightName);
                    image = _solmetoCamera.OneShot((int)exp_ms, CameraPixelType.Mono16);
                    _lightsourceLx.TurnOff(img_mode.LightName);
                    imgs.Add(new LxImage(image, false));
                    Thread.Sleep(100);
                }

                aveimg = ImageProcessing.Smoothing.Average(imgs);
            }
            // The stream is closed only on the success paths, after all frames have been taken.
            _solmetoCamera.EndOneShotCaptureStream();
            return aveimg;
        }
    }
}
