using BranoTro.Common;
using BranoTro.Common.DataModel;
using BranoTro.DerivedDevices;
using BranoTro.Focus;
using BranoTro.ImageProcessing;
using BranoTro.SolmetoCamera;
using BranoTro.TecTemperature;
using BranoTro.XYZStage;
using BrineTo.DataModel;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace BranoTro.InsControl
{
    /// <summary>
    /// The calibrator behind CalibratorModule: stage, focus, camera and light source moves for the
    /// optical and core calibrations, plus the EMC and functional test workflows. Devices are taken
    /// from InstrumentControl when first used, because the module can be created before InitSystem
    /// has created them.
    /// </summary>
    public class CalibratorLx : ICalibratorLx
    {
        readonly ILog LCLog = LogManager.GetLogger("FunctModule");

        private CalibratorModule _calibratorModule;
        private IInstrumentControl _insControl;
        private SystemConfig _config;

        private DoEMCWorkflow _emcWorkflow;
        private DoTestWorkflow _testWorkflow;

        // Set while a core fiducial or magnet detection runs; read by IsCoreOperationCompleted.
        private volatile bool _coreOperationRunning;

        public bool IsInitialized { get; private set; }

        public CalibratorLx(CalibratorModule calibratorModule, IInstrumentControl control)
        {
            _calibratorModule = calibratorModule;
            _insControl = control;
            _config = _insControl.SystemConfig;
            IsInitialized = false;
        }

        private InstrumentControl Instrument { get { return (InstrumentControl)_insControl; } }
        private IFocus FocusMotor { get { return Instrument.FocusControl.FocusMotor; } }
        private IXYZStage XYZStage { get { return Instrument.XYZStageControl.XYZStage; } }
        private ISolmetoCamera Camera { get { return Instrument.CameraControl.SolmetoCamera; } }
        private ILightSourceLx LightSource { get { return Instrument.LightSourceControl.LightSourceLx; } }
        private ITecTemperature Tec { get { return TemperatureControl.MyControl?.TecTemperature; } }

        public void SetModuleData(SystemConfig moduleData)
        {
            _config = moduleData;
        }

        #region Init and home

        public bool InitCalibratorSystem(CalibrateType calibrateType, out ScanPoint4D currXYZFPos)
        {
            currXYZFPos = null;
            LCLog.Debug($"CalibratorLx InitCalibratorSystem: {calibrateType}");

            bool b = FocusMotor.Initialize();
            b &= XYZStage.Initialize();
            b &= LightSource.Initialize();
            b &= Camera.Initialize();

            // The workflows read the device controls in their constructors, so they are made once
            // the devices exist.
            if (_emcWorkflow == null)
                _emcWorkflow = new DoEMCWorkflow(_insControl, _calibratorModule, this);
            if (_testWorkflow == null)
                _testWorkflow = new DoTestWorkflow(_insControl, _calibratorModule, this);

            currXYZFPos = new ScanPoint4D(XYZStage.CurrentPosition?.Copy(), FocusMotor.CurrPosition);
            IsInitialized = b;
            return b;
        }

        public bool HomeCalibratorSystem(CalibrateType calibrateType)
        {
            LCLog.Debug($"CalibratorLx HomeCalibratorSystem: {calibrateType}");
            bool b = FocusMotor.Home();
            b &= XYZStage.Home();
            b &= LightSource.TurnAllOff();
            return b;
        }

        #endregion

        #region Image capture helpers

        /// <summary>
        /// One 16-bit image lit by the named light only, stamped with the current stage and focus
        /// positions and the light's imaging mode (which carries the pixel resolution). Null when
        /// the camera gives no frame.
        /// </summary>
        private LxImage CaptureImage(string lightName, double exposure)
        {
            LightSource.TurnAllOff();
            if (!string.IsNullOrEmpty(lightName))
                LightSource.TurnOn(lightName);
            var cameraImage = Camera.OneShot((int)exposure, CameraPixelType.Gray16);
            LightSource.TurnAllOff();
            if (cameraImage == null)
                return null;

            var img = new LxImage(cameraImage, XYZStage.CurrentPosition?.Copy(), FocusMotor.CurrPosition, false);
            var mode = string.IsNullOrEmpty(lightName) ? null : _config.Imaging.GetImageMode(lightName);
            if (mode != null)
                img.CaptureMode = mode.Copy(false);
            return img;
        }

        /// <summary>
        /// Focus stack from MinPosition to MaxPosition in StepSize steps at the parameters' stage
        /// position (when one is given).
        /// </summary>
        private List<LxImage> CaptureFocusStack(AutoFocusParameters p)
        {
            var images = new List<LxImage>();
            if (p.StageX != 0 || p.StageY != 0 || p.StageZ != 0)
            {
                if (!XYZStage.Move(new Point3D(p.StageX, p.StageY, p.StageZ)))
                    throw new Exception("Autofocus: stage move failed");
            }
            double step = Math.Abs(p.StepSize) > 0 ? Math.Abs(p.StepSize) : 0.01;
            Camera.StartOneShotCaptureStream(CameraPixelType.Gray16);
            try
            {
                for (double f = p.MinPosition; f <= p.MaxPosition + step / 2; f += step)
                {
                    FocusMotor.Move(f, p.WaitType);
                    var img = CaptureImage(p.LightName, p.ExposureTime);
                    if (img != null)
                        images.Add(img);
                }
            }
            finally
            {
                Camera.EndOneShotCaptureStream();
            }
            return images;
        }

        #endregion

        #region Autofocus

        public bool OnAutoFocus(AutoFocusParameters parameter, out double focusPos, out LxImage focusedImage)
        {
            focusPos = double.NaN;
            focusedImage = null;
            LCLog.Debug("CalibratorLx OnAutoFocus: " + AutoFocusParameters.ToLogString(parameter));

            var images = CaptureFocusStack(parameter);
            if (images.Count == 0)
                return false;
            var result = AutoFocus.GetBestFocusImage(images, parameter.ROI, "Calibration", FocusAlgorithm.Variance);
            if (result == null)
                return false;

            focusPos = result.FocusPosition;
            focusedImage = images[result.ImgIndex];
            // The stage is left at the best focus found.
            return FocusMotor.Move(focusPos, parameter.WaitType);
        }

        public bool OnAutoFocusScores(AutoFocusParameters parameter, bool returnImages, out Dictionary<double, double> varianceScores, out Dictionary<double, double> laplacianScores, Action<List<LxImage>> returnFocusStackList)
        {
            varianceScores = null;
            laplacianScores = null;
            var images = CaptureFocusStack(parameter);
            if (images.Count == 0)
                return false;

            bool b = AutoFocus.GetAutofocusScores(images, parameter.ROI, "CalibrationScores", FocusAlgorithm.Variance, out varianceScores);
            b &= AutoFocus.GetAutofocusScores(images, parameter.ROI, "CalibrationScores", FocusAlgorithm.Laplacian, out laplacianScores);
            if (returnImages)
                returnFocusStackList?.Invoke(images);
            return b;
        }

        public bool OnFocusTest(AutoFocusParameters parameter, out LxImage all_targets_image, out List<MTFTargetResult> mtf_results, Action<List<LxImage>> returnFocusStackList)
        {
            all_targets_image = null;
            mtf_results = null;
            // The MTF target evaluation of the periscope reticle is not part of this build.
            LCLog.Error("CalibratorLx OnFocusTest: MTF focus test is not available.");
            return false;
        }

        public bool FindFocus(AutoFocusParameters focus_param, out double focus_pos, out LxImage cal_image)
        {
            return OnAutoFocus(focus_param, out focus_pos, out cal_image);
        }

        #endregion

        #region Optical calibration

        public Cross FindCenter(AutoFocusParameters focus_param, out double focus_pos, out LxImage cal_image)
        {
            if (!OnAutoFocus(focus_param, out focus_pos, out cal_image) || cal_image == null)
                return null;

            var reticle = _config.PeriscopeReticleConfig;
            var fiducial = reticle.OpticalCenterFiducial;
            double res = cal_image.CaptureMode?.PixelResolution?.X > 0 ? cal_image.CaptureMode.PixelResolution.X : reticle.PixelResolution;
            double lineLength = fiducial.ImageSize.Width / res;
            double thickness = reticle.OpticalCenterFiducialLineThinkness / res;
            return Cross.FindCross(cal_image, focus_param.ROI, new LengthLRTB(lineLength / 2, lineLength / 2, lineLength / 2, lineLength / 2), thickness);
        }

        public List<ResolutionMarker> FindOutmostResolutionMarkers(AutoFocusParameters focus_param, out double focus_pos, out LxImage cal_image)
        {
            OnAutoFocus(focus_param, out focus_pos, out cal_image);
            // Resolution marker detection has no image-processing routine in this build; an empty
            // list makes the caller report FAIL.
            LCLog.Error("CalibratorLx FindOutmostResolutionMarkers: resolution marker detection is not available.");
            return new List<ResolutionMarker>();
        }

        public Tuple<Cross, List<ResolutionMarker>> FindAllOptical(AutoFocusParameters all_param, out double focus_pos, out LxImage cal_image)
        {
            var cross = FindCenter(all_param, out focus_pos, out cal_image);
            if (cross == null)
                return null;
            var markers = FindOutmostResolutionMarkers(all_param, out focus_pos, out cal_image);
            if (markers == null || markers.Count == 0)
                return null;
            return new Tuple<Cross, List<ResolutionMarker>>(cross, markers);
        }

        public bool CalculateUniformity(Light light, bool usingOriginJig, bool checkOrigin, out OpticalUniformityData uniformity_data, out LxImage uniformity_image)
        {
            uniformity_data = null;
            uniformity_image = null;
            if (light == null)
                return false;

            var target = _config.UniformityReticleConfig;
            var mode = _config.Imaging.GetImageMode(light.Name);
            double exposure = mode != null ? mode.ExposureTime : 0;

            FocusMotor.Move(target.ImagingZFocusPos);
            Camera.StartOneShotCaptureStream(CameraPixelType.Gray16);
            try
            {
                uniformity_image = CaptureImage(light.Name, exposure);
            }
            finally
            {
                Camera.EndOneShotCaptureStream();
            }
            if (uniformity_image == null)
                return false;

            var uniformity = EstablishImageCorrection.CalcutateUniformity(uniformity_image);
            if (uniformity == null)
                return false;
            uniformity_data = new OpticalUniformityData(uniformity) { LightName = light.Name, Focus = FocusMotor.CurrPosition, ExposureTime = exposure };
            return true;
        }

        public bool SaveFlatField(Light light, LxImage flatfield_image, out ImageCorrectionComponent flatfield)
        {
            flatfield = null;
            if (light == null || flatfield_image == null || !EstablishImageCorrection.IsImageValidForFlatField(flatfield_image))
            {
                LCLog.Error("CalibratorLx SaveFlatField: image is not valid for a flat field.");
                return false;
            }
            flatfield = EstablishImageCorrection.ImageToFlatField(flatfield_image);
            return flatfield != null;
        }

        public bool CalculateBackgroundUniformity(ImagingModeName imagingModeName, double expTime, bool subtraction, double minArtifactArea, double sd_scaler, double roi_y_size_in_mm, out BackgroundUniformityData uniformity_data, out LxImage uniformity_image)
        {
            uniformity_data = null;
            uniformity_image = null;
            // Background artifact counting has no image-processing routine in this build.
            LCLog.Error("CalibratorLx CalculateBackgroundUniformity: background uniformity is not available.");
            return false;
        }

        #endregion

        #region Fiducials

        /// <summary>
        /// Images one fiducial at the current position and returns it with the detected centre as
        /// an imaging offset (mm from the image centre), or null when no circle is found.
        /// </summary>
        private DetectedFiducial DetectFiducialHere(Fiducial fiducial, string lightName, double exposure, out LxImage image)
        {
            Camera.StartOneShotCaptureStream(CameraPixelType.Gray16);
            try
            {
                image = CaptureImage(lightName, exposure);
            }
            finally
            {
                Camera.EndOneShotCaptureStream();
            }
            if (image == null)
                return null;

            double diameter = fiducial.ImageSize?.Width ?? 0;
            var circle = Circle.FindCircle(image, diameter, diameter * 0.15);
            if (circle == null || !circle.IsCircleFound)
            {
                LCLog.Error($"CalibratorLx: no fiducial found at {XYZStage.CurrentPosition}");
                return null;
            }

            double resX = image.CaptureMode?.PixelResolution?.X ?? 0;
            double resY = image.CaptureMode?.PixelResolution?.Y ?? resX;
            var offset = new Point2D((circle.CenterPosition.X - image.ImageWidth / 2.0) * resX, (circle.CenterPosition.Y - image.ImageHeight / 2.0) * resY);
            return new DetectedFiducial(fiducial)
            {
                DetectedLightName = lightName,
                DetectedExposureTime = exposure,
                DetectedPosition = new ScanPoint4D(XYZStage.CurrentPosition?.Copy(), FocusMotor.CurrPosition),
                DetectedImagingOffset = offset
            };
        }

        public bool OnAutoFiducialDetection(bool moveXYZ, out DetectedFiducial detected_fiducial, out LxImage fiducial_image)
        {
            detected_fiducial = null;
            fiducial_image = null;
            var origin = _config.SystemOriginReticleConfig;
            if (origin?.OriginFiducial == null)
                return false;

            if (moveXYZ && origin.OriginFiducial.Position != null)
            {
                if (!XYZStage.Move(XYZStage.InstrumentPositionFromDevicePosition(origin.OriginFiducial.Position)))
                    return false;
            }
            detected_fiducial = DetectFiducialHere(origin.OriginFiducial, origin.FiducialDetectionLightSource, origin.FiducialDetectionExposureTime, out fiducial_image);
            return detected_fiducial != null;
        }

        public bool OnAutoCoreDetection(string step_id, bool from_calibration_protocol, out List<DetectedFiducial> detected_fiducials, out LxImage all_fiducials_image, Action<DetectedFiducial, LxImage> returnDetectedFiducialFunc)
        {
            detected_fiducials = new List<DetectedFiducial>();
            all_fiducials_image = null;
            var core = _config.MgCore?.InstalledCoreConfig;
            if (core == null || !core.CanBeCalibrated || core.AlignmentFiducials == null)
            {
                LCLog.Error("CalibratorLx OnAutoCoreDetection: the installed core has no alignment fiducials.");
                return false;
            }

            var reticle = _config.PeriscopeReticleConfig;
            _coreOperationRunning = true;
            try
            {
                foreach (var fiducial in core.AlignmentFiducials)
                {
                    var pos = core.CorePositionToInstrumentPosition(fiducial.Position);
                    if (!XYZStage.Move(pos))
                        return false;
                    var detected = DetectFiducialHere(fiducial, reticle.FiducialDetectionLightSource, reticle.FiducialDetectionExposureTime, out var image);
                    all_fiducials_image = image;
                    returnDetectedFiducialFunc?.Invoke(detected, image);
                    if (detected == null)
                        return false;
                    detected_fiducials.Add(detected);
                }
                return true;
            }
            finally
            {
                _coreOperationRunning = false;
            }
        }

        public bool OnAutoFiducialJigDetection(Point3D startPos, int xCount, int zCount, double xIncrement, double zIncrement, double deviationMM, double matchingScore, out List<DetectedFiducial> detected_fiducials, out List<LxImage> detectedFidImages, Action<DetectedFiducial> returnDetectedFiducialFunc)
        {
            detected_fiducials = new List<DetectedFiducial>();
            detectedFidImages = new List<LxImage>();
            if (startPos == null)
                return false;

            var reticle = _config.PeriscopeReticleConfig;
            var jigFiducial = new Fiducial(reticle.OpticalCenterFiducial ?? new Fiducial());
            bool all = true;
            for (int z = 0; z < zCount; z++)
            {
                for (int x = 0; x < xCount; x++)
                {
                    var pos = new Point3D(startPos.X + x * xIncrement, startPos.Y, startPos.Z + z * zIncrement);
                    if (!XYZStage.Move(pos))
                        return false;
                    var detected = DetectFiducialHere(jigFiducial, reticle.FiducialDetectionLightSource, reticle.FiducialDetectionExposureTime, out var image);
                    if (image != null)
                        detectedFidImages.Add(image);
                    if (detected == null)
                    {
                        all = false;
                        continue;
                    }
                    detected_fiducials.Add(detected);
                    returnDetectedFiducialFunc?.Invoke(detected);
                }
            }
            return all;
        }

        public bool AreDetectedCoreFiducialsValid(List<DetectedFiducial> detected_fiducials)
        {
            var limit = _config.MgCore?.InstalledCoreConfig?.ErrorLimit;
            var tform = _config.CalculateCoreTransformationInInstrumentCoordinate(detected_fiducials, out double maxError, out double tilt, out double deviation);
            if (tform == null)
                return false;
            LCLog.Debug($"CalibratorLx core fiducials: max error {maxError}, tilt {tilt}, scan line deviation {deviation}");
            if (limit == null)
                return true;
            return maxError <= limit.MaxTransformError && tilt <= limit.MaxTilt && deviation <= limit.MaxScanLineDeviation;
        }

        #endregion

        #region Magnets and core calibration

        public bool OnAutoMagnetDetection(string step_id, bool from_calibration_protocol, bool save_images, List<DetectedFiducial> detectedCoreFiducials, out List<DetectedMagnetNotchPair> detectedMagnets, out LxImage all_magnet_image, Action<DetectedMagnetNotchPair, LxImage> returnDetectedMagnetFunc)
        {
            detectedMagnets = null;
            all_magnet_image = null;
            // Magnet notch detection has no image-processing routine in this build.
            LCLog.Error("CalibratorLx OnAutoMagnetDetection: magnet notch detection is not available.");
            return false;
        }

        public bool AreDetectedCoreMagnetsValid(List<DetectedMagnetNotchPair> detected_magnets)
        {
            var limit = _config.MgCore?.InstalledCoreConfig?.ErrorLimit;
            if (detected_magnets == null || detected_magnets.Count == 0)
                return false;
            if (limit?.TopBottomMagnetGapRange == null)
                return true;
            return detected_magnets.All(m => limit.TopBottomMagnetGapRange.Contain(m.DetectedUpperTopAndLowerBottomSpacing));
        }

        public bool SaveCoreCalibration(List<DetectedFiducial> detected_fiducials, List<DetectedMagnetNotchPair> detected_magnets)
        {
            if (detected_fiducials == null || detected_magnets == null)
                return false;
            _config.MgCore.DetectedFiducials = detected_fiducials;
            _config.MgCore.DetectedMagnetNotchPairs = detected_magnets;
            _config.MgCore.CalibrationTime = DateTimeOffset.Now;
            _config.MgCore.CalibratedCoreSN = _config.MgCore.InstalledSerialNumber;
            return _insControl.SaveSystemConfig(true, "CoreCalibration", true);
        }

        public bool InvalidateCoreCalibration()
        {
            _config.MgCore.DetectedFiducials = null;
            _config.MgCore.DetectedMagnetNotchPairs = null;
            _config.MgCore.CalibrationTime = null;
            _config.MgCore.CalibratedCoreSN = null;
            return _insControl.SaveSystemConfig(false, "", true);
        }

        public LxImage OnMagnetCheck(int magnetIndex)
        {
            var pairs = _config.MgCore?.DetectedMagnetNotchPairs;
            if (pairs == null || magnetIndex < 0 || magnetIndex >= pairs.Count || pairs[magnetIndex].DetectedLowerNotchImagingPosition == null)
                return null;
            var pair = pairs[magnetIndex];
            if (!XYZStage.Move(pair.DetectedLowerNotchImagingPosition))
                return null;
            FocusMotor.Move(pair.DetectedLowerNotchTopLeftInF);
            var reticle = _config.PeriscopeReticleConfig;
            Camera.StartOneShotCaptureStream(CameraPixelType.Gray16);
            try
            {
                return CaptureImage(reticle.FiducialDetectionLightSource, pair.DetectedExposureTime);
            }
            finally
            {
                Camera.EndOneShotCaptureStream();
            }
        }

        public bool OnMagnetView(int magnetIndex, bool viewBottom)
        {
            // Depth-wise magnet peak images are not part of this build.
            LCLog.Error("CalibratorLx OnMagnetView: depth-wise magnet view is not available.");
            return false;
        }

        public bool OnSaveScanLine(List<ScanLine4D> scanlines)
        {
            LCLog.Error("CalibratorLx OnSaveScanLine: saving scan lines is not available.");
            return false;
        }

        public bool IsCoreOperationCompleted()
        {
            return !_coreOperationRunning;
        }

        public bool OnAutoMagnetCartridgeDetection(bool save_images, out List<CoreMagnetCartridgePositions> detectedMagnetCartridges, out LxImage all_magnet_cartridge_image, out string error_msg, Action<CoreMagnetCartridgePositions, LxImage> returnDetectedMagnetCartridgeFunc)
        {
            detectedMagnetCartridges = null;
            all_magnet_cartridge_image = null;
            error_msg = "Magnet cartridge detection is not available.";
            LCLog.Error("CalibratorLx OnAutoMagnetCartridgeDetection: " + error_msg);
            return false;
        }

        /// <summary>
        /// The stage reliability test's Y reading for a magnet notch pair: the bottom of the lower
        /// notch as found by the core calibration.
        /// </summary>
        public double GetBottomMagnetImageYInPlace(DetectedMagnetNotchPair pair)
        {
            return pair.DetectedLowerNotchBottomInY;
        }

        #endregion

        #region EMC and TEC

        public bool StartEMCWorkflow(TecEMCMode tecMode, float tempThreshold)
        {
            if (_emcWorkflow == null)
                _emcWorkflow = new DoEMCWorkflow(_insControl, _calibratorModule, this);
            return _emcWorkflow.StartWorkflow(tecMode, tempThreshold);
        }

        public bool IsEMCWorkflowCompleted(out bool ImageResult, out bool ClampResult, out bool StatusLEDResult, out bool SensorResult, out bool PumpResult, out bool TECResult)
        {
            if (_emcWorkflow == null)
            {
                ImageResult = ClampResult = StatusLEDResult = SensorResult = PumpResult = TECResult = false;
                return true;
            }
            return _emcWorkflow.IsWorkflowCompleted(out ImageResult, out ClampResult, out StatusLEDResult, out SensorResult, out PumpResult, out TECResult);
        }

        public bool StartTECControl()
        {
            var tec = Tec;
            if (tec == null || !tec.IsInitialized)
                return false;
            return tec.EnableControl(true);
        }

        public bool StopTECControl()
        {
            var tec = Tec;
            if (tec == null || !tec.IsInitialized)
                return false;
            return tec.EnableControl(false);
        }

        private TemperatureControlDevice MainDevice { get { return _config.MgCore?.InstalledCoreConfig?.ThermalControlUnit?.MainControlDevice; } }
        private TemperatureControlDevice AirCondDevice { get { return _config.MgCore?.InstalledCoreConfig?.ThermalControlUnit?.AirCondControlDevice; } }

        /// <summary>
        /// Sets the target object temperature of the main and air-conditioning devices; a NaN
        /// leaves that device's target unchanged.
        /// </summary>
        public bool SetTemp(float mainTemp, float acTemp, float mainSpeed, float acSpeed)
        {
            var tec = Tec;
            if (tec == null || !tec.IsInitialized)
                return false;
            bool b = true;
            if (!float.IsNaN(mainTemp) && MainDevice != null)
                b &= tec.SetParameter(MainDevice, (ushort)TecParamID.TargetObjectTemperature, mainTemp);
            if (!float.IsNaN(acTemp) && AirCondDevice != null)
                b &= tec.SetParameter(AirCondDevice, (ushort)TecParamID.TargetObjectTemperature, acTemp);
            return b;
        }

        /// <summary>
        /// Sets the targets and waits until both devices are within threshold of them, or timeout
        /// (ms) passes, or the token is cancelled.
        /// </summary>
        public bool RampingTemp(float mainTemp, float acTemp, float threshold, float timeout, CancellationToken token, out string errorMessage)
        {
            errorMessage = "";
            if (!SetTemp(mainTemp, acTemp, float.NaN, float.NaN))
            {
                errorMessage = "Failed to set the TEC target temperatures.";
                return false;
            }
            var tec = Tec;
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < timeout)
            {
                token.ThrowIfCancellationRequested();
                bool reached = true;
                if (!float.IsNaN(mainTemp) && MainDevice != null)
                    reached &= Math.Abs(tec.GetCurrTemperature(MainDevice) - mainTemp) <= threshold;
                if (!float.IsNaN(acTemp) && AirCondDevice != null)
                    reached &= Math.Abs(tec.GetCurrTemperature(AirCondDevice) - acTemp) <= threshold;
                if (reached)
                {
                    errorMessage = "Temperature reached.";
                    return true;
                }
                Thread.Sleep(500);
            }
            errorMessage = "Temperature not reached before the timeout.";
            return false;
        }

        #endregion

        #region Functional tests

        private DoTestWorkflow TestWorkflow
        {
            get
            {
                if (_testWorkflow == null)
                    _testWorkflow = new DoTestWorkflow(_insControl, _calibratorModule, this);
                return _testWorkflow;
            }
        }

        public bool StartTest(FunctionalTestType testType, int cycles)
        {
            return TestWorkflow.StartWorkflow(testType, cycles);
        }

        public bool StartTest(FunctionalTestType testType, int volume, int testTime, int speed, int rampDownTime, int settleTime)
        {
            return TestWorkflow.StartWorkflow(testType, volume, testTime, speed, rampDownTime, settleTime);
        }

        public bool StartMonitor()
        {
            return TestWorkflow.StartMonitorWorkflow();
        }

        public bool StopMonitor(out int numberChanges)
        {
            numberChanges = TestWorkflow.StopMonitorWorkflow();
            return true;
        }

        public bool IsTestCompleted()
        {
            return TestWorkflow.IsWorkflowCompleted();
        }

        public bool GetTestResults(FunctionalTestType testType)
        {
            return TestWorkflow.GetTestResult(testType);
        }

        #endregion
    }
}
