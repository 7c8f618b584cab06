using BranoTro.Common;
using BranoTro.Common.DataModel;
using BranoTro.DerivedDevices;
using BranoTro.Focus;
using BranoTro.ImageProcessing;
using BranoTro.SignalProcessing;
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
            var mode = string.IsNullOrEmpty(lightName) ? null : _config.Imaging.GetImageMode(lightName);
            // Screens that send no exposure (optical alignment, calibration part 1) image at the light's own.
            if (exposure <= 0 && mode != null)
                exposure = mode.ExposureTime;
            LightSource.TurnAllOff();
            if (!string.IsNullOrEmpty(lightName))
                LightSource.TurnOn(lightName);
            var cameraImage = Camera.OneShot((int)exposure, CameraPixelType.Mono16);
            LightSource.TurnAllOff();
            if (cameraImage == null)
                return null;

            var img = new LxImage(cameraImage, XYZStage.CurrentPosition?.Copy(), FocusMotor.CurrPosition, false);
            if (mode != null)
                img.CaptureMode = mode.Copy(false);
            return img;
        }

        /// <summary>CaptureImage in a one-shot capture stream of its own.</summary>
        private LxImage CaptureOneImage(string lightName, double exposure)
        {
            Camera.StartOneShotCaptureStream(CameraPixelType.Mono16);
            try
            {
                return CaptureImage(lightName, exposure);
            }
            finally
            {
                Camera.EndOneShotCaptureStream();
            }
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
            Camera.StartOneShotCaptureStream(CameraPixelType.Mono16);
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
            LCLog.Debug("CalibratorLx OnFocusTest: " + AutoFocusParameters.ToLogString(parameter));

            // Frames without pixels (the camera gave no picture) cannot be measured.
            var images = CaptureFocusStack(parameter);
            if (images.Count == 0 || images[0].ImageData == null)
                return false;
            returnFocusStackList?.Invoke(images);

            // The targets lie on the periscope reticle in mm around its optical centre, which the
            // periscope calibration found in the image (pixels); until then the image centre and
            // the imaging mode's resolution stand in.
            var reticle = _config.PeriscopeReticleConfig;
            var first = images[0];
            var centre = reticle.DetectedOpticalCenterFiducial?.DetectedImagingOffset ?? new Point2D(first.ImageWidth / 2.0, first.ImageHeight / 2.0);
            double res = reticle.PixelResolution > 0 ? reticle.PixelResolution : first.CaptureMode?.PixelResolution?.X ?? 0;
            if (res <= 0 || reticle.MTFTargets == null)
                return false;
            var imageBox = parameter.ROI ?? new Box2D(new Point2D(0, 0), first.ImageWidth, first.ImageHeight);

            mtf_results = new List<MTFTargetResult>();
            foreach (var target in reticle.MTFTargets)
            {
                // A target outside the image, or without modulation in any image, keeps NaN values.
                var result = new MTFTargetResult(target);
                var roi = AutoFocus.GetRoiAroundTarget(target.Location, centre, res, imageBox);
                if (roi != null)
                {
                    try
                    {
                        // Line pairs per pixel = line pairs per mm * mm per pixel. Vertical lines
                        // are read along a row, horizontal ones along a column.
                        AutoFocus.CalculateMTFResults(images, roi, target.NumberOfLinePairsInMM * res, target.MTFOrientation != MTFOrientation.Horizontal, "FocusTest",
                            out double modulationRatio, out double mrPosition, out double mrFWHM);
                        result.ModulationRatio = modulationRatio;
                        result.MRPosition = mrPosition;
                        result.MRFWHM = mrFWHM;
                        result.RelativeFocus = mrPosition - parameter.StartPosition;
                        result.FocusScorePosition = AutoFocus.GetBestFocusImage(images, roi, "FocusTest", FocusAlgorithm.Variance).FocusPosition;
                    }
                    catch (Exception ex)
                    {
                        LCLog.Error($"CalibratorLx OnFocusTest: target ({target.Xpos},{target.Ypos}): {ex.Message}");
                    }
                }
                mtf_results.Add(result);
            }

            // The image shown is the one taken nearest the targets' mean best-contrast focus.
            var found = mtf_results.Where(r => !double.IsNaN(r.MRPosition)).Select(r => r.MRPosition).ToList();
            double focus = found.Count > 0 ? found.Average() : parameter.StartPosition;
            all_targets_image = images.OrderBy(i => Math.Abs(i.ChannelInfo.CapturePosition.Focus - focus)).First();
            // The focus is left where the sweep was centred.
            FocusMotor.Move(parameter.StartPosition, parameter.WaitType);
            return true;
        }

        public bool FindFocus(AutoFocusParameters focus_param, out double focus_pos, out LxImage cal_image)
        {
            return OnAutoFocus(focus_param, out focus_pos, out cal_image);
        }

        #endregion

        #region Optical calibration

        public Cross FindCenter(AutoFocusParameters focus_param, out double focus_pos, out LxImage cal_image)
        {
            focus_pos = double.NaN;
            cal_image = null;
            try
            {
                return FindCenterAfterAutoFocus(focus_param, out focus_pos, out cal_image);
            }
            catch (Exception ex)
            {
                // As OnCalSystemAutoFocus does: an image without a reticle is a failed detection.
                LCLog.Error("CalibratorLx FindCenter: " + ex.Message, ex);
                return null;
            }
        }

        private Cross FindCenterAfterAutoFocus(AutoFocusParameters focus_param, out double focus_pos, out LxImage cal_image)
        {
            if (!OnAutoFocus(focus_param, out focus_pos, out cal_image) || cal_image == null)
                return null;

            var reticle = _config.PeriscopeReticleConfig;
            var fiducial = reticle.OpticalCenterFiducial;
            double res = ReticlePixelResolution(cal_image);
            // The cross's arms span the fiducial's width horizontally and its height vertically.
            double halfWidth = fiducial.ImageSize.Width / res / 2;
            double halfHeight = fiducial.ImageSize.Height / res / 2;
            double thickness = reticle.OpticalCenterFiducialLineThinkness / res;
            // The rotation gives the camera tilt (OpticalAlignmentViewModel).
            return Cross.FindCross(cal_image, focus_param.ROI, new LengthLRTB(halfWidth, halfWidth, halfHeight, halfHeight), thickness, true);
        }

        public List<ResolutionMarker> FindOutmostResolutionMarkers(AutoFocusParameters focus_param, out double focus_pos, out LxImage cal_image)
        {
            var cross = FindCenter(focus_param, out focus_pos, out cal_image);
            return cross == null ? new List<ResolutionMarker>() : FindOutmostResolutionMarkers(cross, cal_image);
        }

        public Tuple<Cross, List<ResolutionMarker>> FindAllOptical(AutoFocusParameters all_param, out double focus_pos, out LxImage cal_image)
        {
            var cross = FindCenter(all_param, out focus_pos, out cal_image);
            if (cross == null)
                return null;
            var markers = FindOutmostResolutionMarkers(cross, cal_image);
            if (markers.Count == 0)
                return null;
            return new Tuple<Cross, List<ResolutionMarker>>(cross, markers);
        }

        /// <summary>
        /// mm per pixel: the image's imaging mode, else the calibrated periscope value, else the
        /// reticle's default (before the first calibration).
        /// </summary>
        private double ReticlePixelResolution(LxImage image)
        {
            var reticle = _config.PeriscopeReticleConfig;
            if (image.CaptureMode?.PixelResolution?.X > 0)
                return image.CaptureMode.PixelResolution.X;
            return reticle.PixelResolution > 0 ? reticle.PixelResolution : reticle.DefaultPixelResolution;
        }

        /// <summary>
        /// The outermost resolution ticks of the periscope reticle around its detected cross: left
        /// and right at half the longest horizontal marker length, bottom and top at half the
        /// longest vertical one. Each tick is looked for within one tick length of where the
        /// design puts it along the cross's (rotated) arms: its position along the arm from a
        /// profile beside the arm, the arm's position across from a profile just inside the tick.
        /// Empty when a tick's search box leaves the image.
        /// </summary>
        private List<ResolutionMarker> FindOutmostResolutionMarkers(Cross cross, LxImage image)
        {
            var reticle = _config.PeriscopeReticleConfig;
            double res = ReticlePixelResolution(image);
            double h = reticle.HorizontalResolutionMarkerLengths.Max() / 2;
            double v = reticle.VerticalResolutionMarkerLengths.Max() / 2;
            double tick = Math.Max(reticle.HorizontalResolutionMarkerTickLength, reticle.VerticalResolutionMarkerTickLength) / res;
            double gap = Math.Max(2 * reticle.OpticalCenterFiducialLineThinkness / res, 1);
            double a = cross.Rotation * Math.PI / 180;
            var markers = new List<ResolutionMarker>();
            foreach (var design in new[] { new Point2D(-h, 0), new Point2D(h, 0), new Point2D(0, -v), new Point2D(0, v) })
            {
                // Design Y points up the reticle; image rows count down.
                double dx = design.X / res, dy = -design.Y / res;
                double ex = cross.CenterPosition.X + dx * Math.Cos(a) - dy * Math.Sin(a);
                double ey = cross.CenterPosition.Y + dx * Math.Sin(a) + dy * Math.Cos(a);
                double? x, y;
                if (design.Y == 0)
                {
                    // A vertical tick on the horizontal arm: its X above the arm, the arm's Y inside the tick.
                    x = ProfilePeak(image, ex - tick, ey - tick / 2, ex + tick, ey - gap, true);
                    y = x == null ? null : ProfilePeak(image, x.Value - Math.Sign(dx) * tick, ey - tick / 2, x.Value - Math.Sign(dx) * gap, ey + tick / 2, false);
                }
                else
                {
                    // A horizontal tick on the vertical arm: its Y beside the arm, the arm's X inside the tick.
                    y = ProfilePeak(image, ex + gap, ey - tick, ex + tick / 2, ey + tick, false);
                    x = y == null ? null : ProfilePeak(image, ex - tick / 2, y.Value - Math.Sign(dy) * tick, ex + tick / 2, y.Value - Math.Sign(dy) * gap, true);
                }
                if (x == null || y == null)
                {
                    LCLog.Error($"CalibratorLx FindOutmostResolutionMarkers: the marker at {design.X}, {design.Y} mm lies outside the image.");
                    return new List<ResolutionMarker>();
                }
                markers.Add(new ResolutionMarker
                {
                    LocationInPixel = new Point2D(x.Value, y.Value),
                    DesignDistanceToCenterInMM = design,
                    DetectedDistanceToCenterInPixel = new Point2D(x.Value - cross.CenterPosition.X, y.Value - cross.CenterPosition.Y)
                });
            }
            return markers;
        }

        /// <summary>
        /// The brightest line's position (sub-pixel) in the box between two corners: a column when
        /// alongX, else a row. Null when the box is not wholly inside the image.
        /// </summary>
        private static double? ProfilePeak(LxImage image, double x1, double y1, double x2, double y2, bool alongX)
        {
            var box = new Box2D(new Point2D(Math.Min(x1, x2), Math.Min(y1, y2)), Math.Abs(x2 - x1), Math.Abs(y2 - y1));
            if (box.Origin.X < 0 || box.Origin.Y < 0 || box.Origin.X + box.XSize > image.ImageWidth || box.Origin.Y + box.YSize > image.ImageHeight)
                return null;
            double[] profile = alongX ? image.GetHorizontalProfile(box) : image.GetVerticalProfile(box);
            if (profile.Length < 3)
                return null;
            return (alongX ? box.Origin.X : box.Origin.Y) + BranoTro.SignalProcessing.PeakAndValley.FindPeakOrValley(null, profile, true, 2).X;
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
            uniformity_image = CaptureOneImage(light.Name, exposure);
            // A frame without pixels has no metrics to measure.
            if (uniformity_image?.ImageData == null)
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
            // The screen files the returned flat field under the imaging mode it names.
            if (flatfield != null)
                flatfield.ImagingModeName = _config.Imaging.GetImageMode(light.Name)?.Name;
            return flatfield != null;
        }

        public bool CalculateBackgroundUniformity(ImagingModeName imagingModeName, double expTime, bool subtraction, double minArtifactArea, double sd_scaler, double roi_y_size_in_mm, out BackgroundUniformityData uniformity_data, out LxImage uniformity_image)
        {
            uniformity_data = null;
            uniformity_image = null;
            var mode = _config.Imaging.GetImageMode(imagingModeName);
            if (mode == null)
                return false;

            uniformity_image = CaptureOneImage(mode.LightName, expTime);
            if (uniformity_image?.ImageData == null)
                return false;

            // The illumination pattern is the mode's stored flat field (the illumination uniformity
            // calibration); dividing it out leaves the background and its artifacts.
            if (subtraction && mode.Correction?.FlatFieldCorrection != null)
                new ImageCorrection { FlatFieldCorrection = mode.Correction.FlatFieldCorrection }.CorrectImage(uniformity_image);

            // The ROI spans the full width and roi_y_size_in_mm about the image's centre line.
            double resY = uniformity_image.CaptureMode?.PixelResolution?.Y > 0 ? uniformity_image.CaptureMode.PixelResolution.Y : 1.0;
            double roiHeight = roi_y_size_in_mm > 0 ? Math.Min(uniformity_image.ImageHeight, roi_y_size_in_mm / resY) : uniformity_image.ImageHeight;
            var roi = new Box2D(new Point2D(0, (uniformity_image.ImageHeight - roiHeight) / 2), uniformity_image.ImageWidth, roiHeight);

            double p95 = uniformity_image.GetHistorgram(roi).GetIndexAtPercentile(95);
            // An artifact is an object brighter than the ROI's mean by sd_scaler standard deviations
            // and larger than minArtifactArea (pixels).
            int threshold = (int)Math.Ceiling(uniformity_image.GetMean(roi) + sd_scaler * Math.Sqrt(uniformity_image.GetVariance(roi)));
            if (!Segmentation.FindObjects(uniformity_image, roi, threshold, minArtifactArea, out int numArtifacts, out int _))
                return false;

            uniformity_data = new BackgroundUniformityData(imagingModeName, p95, minArtifactArea, numArtifacts);
            return true;
        }

        #endregion

        #region Fiducials

        /// <summary>
        /// Images one fiducial at the current position and returns it with the detected centre as
        /// its imaging offset (image pixels), or null when no circle is found.
        /// </summary>
        private DetectedFiducial DetectFiducialHere(Fiducial fiducial, string lightName, double exposure, out LxImage image)
        {
            image = CaptureOneImage(lightName, exposure);
            if (image == null)
                return null;

            double diameter = fiducial.ImageSize?.Width ?? 0;
            var circle = Circle.FindCircle(image, diameter, diameter * 0.15);
            if (circle == null || !circle.IsCircleFound)
            {
                LCLog.Error($"CalibratorLx: no fiducial found at {XYZStage.CurrentPosition}");
                return null;
            }

            // The imaging offset is the fiducial's centre in image pixels, as the screens and results read it.
            var offset = new Point2D(circle.CenterPosition.X, circle.CenterPosition.Y);
            return new DetectedFiducial(fiducial)
            {
                DetectedLightName = lightName,
                DetectedExposureTime = exposure,
                DetectedPosition = new ScanPoint4D(XYZStage.CurrentPosition?.Copy(), FocusMotor.CurrPosition),
                DetectedImagingOffset = offset
            };
        }

        /// <summary>
        /// Bottom optical calibration (part 2): images the bottom reticle's centre fiducial at the
        /// current position and focus; its imaging offset is in image pixels, as the screen draws it.
        /// </summary>
        public bool OnBottomCenterDetection(out DetectedFiducial detected_fiducial, out LxImage fiducial_image)
        {
            var bottom = _config.BottomReticleConfig;
            detected_fiducial = DetectFiducialHere(bottom.OpticalCenterFiducial, bottom.FiducialDetectionLightSource, bottom.FiducialDetectionExposureTime, out fiducial_image);
            return detected_fiducial != null;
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

            // The jig's fiducials are the bottom reticle's centre fiducial (circle), as the screening screen overlays it.
            var reticle = _config.BottomReticleConfig;
            var jigFiducial = new Fiducial(reticle.OpticalCenterFiducial ?? new Fiducial());
            double diameter = jigFiducial.ImageSize?.Width ?? 0;
            bool all = true;
            for (int z = 0; z < zCount; z++)
            {
                for (int x = 0; x < xCount; x++)
                {
                    var pos = new Point3D(startPos.X + x * xIncrement, startPos.Y, startPos.Z + z * zIncrement);
                    if (!XYZStage.Move(pos))
                        return false;
                    // The jig's fiducials are numbered 1.. row by row, as the screening screen lists them.
                    jigFiducial.Index = (Fiducial.FiducialIndex)(z * xCount + x + 1);
                    jigFiducial.Position = pos;
                    DetectedFiducial detected = null;
                    LxImage image = null;
                    try
                    {
                        detected = DetectFiducialHere(jigFiducial, reticle.FiducialDetectionLightSource, reticle.FiducialDetectionExposureTime, out image);
                    }
                    catch (Exception ex)
                    {
                        // A frame that cannot be searched (no pixels) leaves this fiducial unfound.
                        LCLog.Error($"CalibratorLx OnAutoFiducialJigDetection: fiducial {(int)jigFiducial.Index}: {ex.Message}");
                    }
                    if (image != null)
                    {
                        image.ChannelInfo.ImageDisplayName = $"Fiducial_{(int)jigFiducial.Index}.png";
                        detectedFidImages.Add(image);
                        // The circle must also match a circle template by at least matchingScore, within deviationMM of the circle found.
                        if (detected != null && diameter > 0 && !Circle.FindCircle(image, diameter, diameter * 0.15, true, true, matchingScore, deviationMM / diameter).IsCircleFound)
                            detected = null;
                    }
                    if (detected == null)
                    {
                        // Reported without a detected position: the screen shows it as failed.
                        all = false;
                        returnDetectedFiducialFunc?.Invoke(new DetectedFiducial(jigFiducial));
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
            detectedMagnets = new List<DetectedMagnetNotchPair>();
            all_magnet_image = null;
            var core = _config.MgCore?.InstalledCoreConfig;
            // Outside the calibration protocol the fiducials are the ones stored with the core.
            var fiducials = detectedCoreFiducials ?? _config.MgCore?.DetectedFiducials;
            var tform = fiducials == null ? null : _config.CalculateCoreTransformationInInstrumentCoordinate(fiducials, out _, out _, out _);
            if (core == null || !core.CanBeCalibrated || core.MagnetNotchPairs == null || tform == null)
            {
                LCLog.Error("CalibratorLx OnAutoMagnetDetection: the installed core has no magnet notches or no detected fiducials.");
                return false;
            }

            double startFocus = fiducials.Average(f => f.DetectedPosition?.Focus ?? 0);
            _coreOperationRunning = true;
            try
            {
                foreach (var pair in core.MagnetNotchPairs)
                {
                    var detected = DetectMagnetNotchPair(core, pair, tform, startFocus, save_images ? step_id ?? "CoreMagnets" : null, out var image);
                    all_magnet_image = image;
                    returnDetectedMagnetFunc?.Invoke(detected, image);
                    if (detected == null)
                        return false;
                    detectedMagnets.Add(detected);
                }
                return true;
            }
            finally
            {
                _coreOperationRunning = false;
            }
        }

        /// <summary>
        /// Focus stack with the notch light at a design position of the core (core coordinates),
        /// carried into the stage frame by the fiducial transform as the scan lines are. The stack
        /// is saved under saveFolder when one is given.
        /// </summary>
        private List<LxImage> CaptureNotchStack(CoreConfig core, Transform3D tform, Point3D corePos, double startFocus, string saveFolder)
        {
            var device = _config.XYZStage.AxisPositionToDevicePosition(tform.TransformPoint(core.CorePositionToInstrumentPosition(corePos)));
            if (!XYZStage.Move(XYZStage.InstrumentPositionFromDevicePosition(device)))
                return new List<LxImage>();
            var p = new AutoFocusParameters
            {
                MinPosition = Math.Max(_config.Focus.LowerLimit, startFocus - 1),
                MaxPosition = Math.Min(_config.Focus.UpperLimit, startFocus + 1),
                StepSize = 0.1,
                LightName = core.NotchDetectionLightSource,
                ExposureTime = core.NotchDetectionExposureTime
            };
            var images = CaptureFocusStack(p);
            if (saveFolder != null)
                foreach (var img in images)
                    img.SaveImageData(BranoTro.Common.OS.BranoTroEnvironment.GetApplicationPath(BranoTro.Common.OS.BranoTroPath.Default), System.IO.Path.Combine(saveFolder, $"Notch_{corePos.X:0.000}_{img.ChannelInfo.CapturePosition.Focus:0.000}.png"));
            return images;
        }

        /// <summary>
        /// Row of the horizontal edge (is_slope_positive: darker above) within the rows top..bottom
        /// and columns left..right of a focus stack, with the best focus; null when none is found.
        /// </summary>
        private EdgeDetection.HorizontalEdgePosAndFocusResult FindNotchEdge(List<LxImage> stack, double left, double right, double top, double bottom, bool is_slope_positive)
        {
            int w = stack[0].ImageWidth, h = stack[0].ImageHeight;
            int x0 = (int)Math.Max(0, Math.Min(left, right)), x1 = (int)Math.Min(w, Math.Max(left, right));
            int y0 = (int)Math.Max(0, top), y1 = (int)Math.Min(h, bottom);
            if (x1 - x0 < 1 || y1 - y0 < 10)
                return null;
            var edge = EdgeDetection.GetBestFocusImageAndYPos(stack, new Box2D(new Point2D(x0, y0), x1 - x0, y1 - y0), is_slope_positive, 0.1, 0.9, 3, 5, 2);
            if (edge != null)
                edge.YPos += y0;
            return edge;
        }

        /// <summary>
        /// Finds one notch pair: the lower notch's top, bottom and left wall in one focus stack at
        /// its design imaging position, then the upper notch's top in a stack shifted by the design
        /// distance from the lower notch top to the upper notch top. Image rows grow as core Y
        /// falls, columns grow with core X. Lower notch: gap above, magnet below (brighter below);
        /// upper notch top: magnet above, gap below.
        /// </summary>
        private DetectedMagnetNotchPair DetectMagnetNotchPair(CoreConfig core, MagnetNotchPair pair, Transform3D tform, double startFocus, string saveFolder, out LxImage image)
        {
            image = null;
            double res = _config.PeriscopeReticleConfig.PixelResolution;
            var imgPos = pair.LowerNotchImagingPosition;
            var lower = CaptureNotchStack(core, tform, imgPos, startFocus, saveFolder);
            if (lower.Count == 0)
                return null;
            int w = lower[0].ImageWidth, h = lower[0].ImageHeight;
            Func<double, double> col = x => w / 2.0 + (x - imgPos.X) / res;
            Func<double, double> row = y => h / 2.0 - (y - imgPos.Y) / res;
            double left = col(pair.LowerNotchLeft.A.X), right = col(pair.LowerNotchRight.B.X);
            double top = row(pair.LowerNotchLeft.A.Y), bottom = row(pair.LowerNotchBottom.A.Y);
            double margin = Math.Max(20, Math.Abs(bottom - top));
            double width = right - left;

            // The notch top is the magnet's top face beside the notch, its bottom the floor of the cut.
            var topEdge = FindNotchEdge(lower, left - width, left, top - margin, top + margin, true);
            var bottomEdge = FindNotchEdge(lower, left + width / 4, right - width / 4, bottom - margin, bottom + margin, true);
            if (topEdge == null || bottomEdge == null || bottomEdge.YPos <= topEdge.YPos)
            {
                image = lower.FirstOrDefault();
                LCLog.Error($"CalibratorLx: lower notch of magnet pair {pair.PairID} not found.");
                return null;
            }
            image = lower[bottomEdge.ImgIndex];
            // Left wall: magnet left of it, gap right of it, across the rows of the cut.
            var band = new Box2D(new Point2D(Math.Max(0, (int)(left - width / 2)), topEdge.YPos), (int)Math.Min(width, w - Math.Max(0, left - width / 2)), Math.Max(1, bottomEdge.YPos - topEdge.YPos));
            var wall = PeakAndValley.FindMaxSlopeAndPosByDifferences(null, image.GetHorizontalProfile(band, true), false, 0.1, 0.9, 2);
            if (wall == null)
                return null;

            var upperPos = new Point3D(imgPos.X, imgPos.Y + pair.UpperNotchTop.A.Y - pair.LowerNotchLeft.A.Y, imgPos.Z);
            var upper = CaptureNotchStack(core, tform, upperPos, startFocus, saveFolder);
            var upperEdge = upper.Count == 0 ? null : FindNotchEdge(upper, col(pair.UpperNotchTop.A.X), col(pair.UpperNotchTop.B.X), top - margin, top + margin, false);
            if (upperEdge == null)
            {
                LCLog.Error($"CalibratorLx: upper notch of magnet pair {pair.PairID} not found.");
                return null;
            }

            var lowerAt = lower[bottomEdge.ImgIndex].ChannelInfo.CapturePosition.XYZ;
            var upperAt = upper[upperEdge.ImgIndex].ChannelInfo.CapturePosition.XYZ;
            if (lowerAt == null || upperAt == null)
                return null;
            // Stage-frame Y of a row, as CalculateCartridgeScanLines takes it: imaging Y plus the
            // row's distance from the image centre.
            double lowerBottomY = lowerAt.Y + (bottomEdge.YPos - h / 2.0) * res;
            double upperTopY = upperAt.Y + (upperEdge.YPos - h / 2.0) * res;
            return new DetectedMagnetNotchPair(pair)
            {
                DetectedLowerNotchImagingPosition = lowerAt.Copy(),
                DetectedLowerNotchLeftInX = band.Origin.X + wall.X,
                DetectedLowerNotchTopInY = topEdge.YPos,
                DetectedLowerNotchTopLeftInF = topEdge.FocusPosition,
                // Top and bottom of the lower notch are found in one image.
                DetectedLowerNotchBottomImagingPositionOffset = 0,
                DetectedLowerNotchBottomInY = bottomEdge.YPos,
                DetectedLowerNotchBottomInF = bottomEdge.FocusPosition,
                DetectedUpperNotchImagingPosition = upperAt.Copy(),
                DetectedUpperNotchTopInY = upperEdge.YPos,
                DetectedUpperNotchTopInF = upperEdge.FocusPosition,
                DetectedUpperTopAndLowerBottomSpacing = Math.Abs(lowerBottomY - upperTopY),
                DetectedExposureTime = core.NotchDetectionExposureTime
            };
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
            // The calibration PC names the notch pair by its PairID.
            var pair = _config.MgCore?.DetectedMagnetNotchPairs?.Find(p => p.PairID == magnetIndex);
            if (pair?.DetectedLowerNotchImagingPosition == null)
                return null;
            // The detected imaging position is the stage's device position, as for the fiducials.
            if (!XYZStage.Move(XYZStage.InstrumentPositionFromDevicePosition(pair.DetectedLowerNotchImagingPosition)))
                return null;
            FocusMotor.Move(pair.DetectedLowerNotchTopLeftInF);
            var reticle = _config.PeriscopeReticleConfig;
            return CaptureOneImage(reticle.FiducialDetectionLightSource, pair.DetectedExposureTime);
        }

        /// <summary>
        /// Puts the notch pair (by PairID) under the camera for live viewing: a detected pair at its
        /// detected imaging position, focused on the lower notch bottom (viewBottom) or top; a pair
        /// not yet detected (magnet offset view) at its design position through the fiducial
        /// transform, focused as the fiducials were.
        /// </summary>
        public bool OnMagnetView(int magnetIndex, bool viewBottom)
        {
            var detected = _config.MgCore?.DetectedMagnetNotchPairs?.Find(p => p.PairID == magnetIndex);
            if (detected?.DetectedLowerNotchImagingPosition != null)
            {
                if (!XYZStage.Move(XYZStage.InstrumentPositionFromDevicePosition(detected.DetectedLowerNotchImagingPosition)))
                    return false;
                return FocusMotor.Move(viewBottom ? detected.DetectedLowerNotchBottomInF : detected.DetectedLowerNotchTopLeftInF);
            }

            var core = _config.MgCore?.InstalledCoreConfig;
            var design = core?.MagnetNotchPairs?.Find(p => p.PairID == magnetIndex);
            var fiducials = _config.MgCore?.DetectedFiducials;
            var tform = fiducials == null ? null : _config.CalculateCoreTransformationInInstrumentCoordinate(fiducials, out _, out _, out _);
            if (design == null || tform == null)
            {
                LCLog.Error($"CalibratorLx OnMagnetView: magnet pair {magnetIndex} has no position.");
                return false;
            }
            var device = _config.XYZStage.AxisPositionToDevicePosition(tform.TransformPoint(core.CorePositionToInstrumentPosition(design.LowerNotchImagingPosition)));
            if (!XYZStage.Move(XYZStage.InstrumentPositionFromDevicePosition(device)))
                return false;
            return FocusMotor.Move(fiducials.Average(f => f.DetectedPosition?.Focus ?? 0));
        }

        /// <summary>
        /// Stores the channel scan lines as the instrument's manually generated scan lines, the
        /// file ScanLineConfig.LoadManuallyGeneratedScanLines reads.
        /// </summary>
        public bool OnSaveScanLine(List<ScanLine4D> scanlines)
        {
            if (scanlines == null || scanlines.Count == 0)
                return false;
            string filename = _config.IsSimulated ? "simulated_channel_scanLines.json" : "channel_scanLines.json";
            try
            {
                scanlines.ToJsonFile(BranoTro.Common.OS.BranoTroEnvironment.GetApplicationFilePath(BranoTro.Common.OS.BranoTroPath.AppDataConfiguration, filename));
                return true;
            }
            catch (Exception ex)
            {
                LCLog.Error("CalibratorLx OnSaveScanLine: " + ex.Message, ex);
                return false;
            }
        }

        public bool IsCoreOperationCompleted()
        {
            return !_coreOperationRunning;
        }

        public bool OnAutoMagnetCartridgeDetection(bool save_images, out List<CoreMagnetCartridgePositions> detectedMagnetCartridges, out LxImage all_magnet_cartridge_image, out string error_msg, Action<CoreMagnetCartridgePositions, LxImage> returnDetectedMagnetCartridgeFunc)
        {
            detectedMagnetCartridges = null;
            all_magnet_cartridge_image = null;
            error_msg = null;
            var core = _config.MgCore?.InstalledCoreConfig;
            var calibrated = _config.MgCore?.DetectedMagnetNotchPairs;
            var fiducials = _config.MgCore?.DetectedFiducials;
            var tform = fiducials == null ? null : _config.CalculateCoreTransformationInInstrumentCoordinate(fiducials, out _, out _, out _);
            if (core?.MagnetNotchPairs == null || calibrated == null || tform == null)
            {
                error_msg = "The installed core has no calibrated fiducials and magnet notches.";
                LCLog.Error("CalibratorLx OnAutoMagnetCartridgeDetection: " + error_msg);
                return false;
            }

            // Stage-frame Y of a pair's lower notch bottom, as CalculateCartridgeScanLines takes it.
            double res = _config.PeriscopeReticleConfig.PixelResolution;
            Func<DetectedMagnetNotchPair, int, double> bottomY = (p, h) => p.DetectedLowerNotchImagingPosition.Y - p.DetectedLowerNotchBottomImagingPositionOffset + (p.DetectedLowerNotchBottomInY - h / 2.0) * res;
            var found = new List<CoreMagnetCartridgePositions>();
            _coreOperationRunning = true;
            try
            {
                // With the cartridge clamped each calibrated pair is found again as the core
                // calibration finds it: the gap is its top-to-bottom magnet spacing now, the offset
                // how far (mm) its lower notch bottom has moved from the calibrated one.
                foreach (var pair in core.MagnetNotchPairs)
                {
                    var before = calibrated.FirstOrDefault(p => p.PairID == pair.PairID);
                    LxImage image = null;
                    var now = before?.DetectedLowerNotchImagingPosition == null ? null
                        : DetectMagnetNotchPair(core, pair, tform, before.DetectedLowerNotchBottomInF, save_images ? "CoreMagnetCartridge" : null, out image);
                    all_magnet_cartridge_image = image ?? all_magnet_cartridge_image;
                    if (now == null)
                    {
                        error_msg = $"Magnet notch pair {pair.PairID} was not found.";
                        LCLog.Error("CalibratorLx OnAutoMagnetCartridgeDetection: " + error_msg);
                        return false;
                    }
                    var dcc = new CoreMagnetCartridgePositions
                    {
                        PairID = pair.PairID.ToString(),
                        TopBottomMagnetGap = now.DetectedUpperTopAndLowerBottomSpacing,
                        CoreCartridgeOffset = bottomY(now, image.ImageHeight) - bottomY(before, image.ImageHeight)
                    };
                    found.Add(dcc);
                    returnDetectedMagnetCartridgeFunc?.Invoke(dcc, image);
                }
            }
            finally
            {
                _coreOperationRunning = false;
            }
            detectedMagnetCartridges = found;
            return true;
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
