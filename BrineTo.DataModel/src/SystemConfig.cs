/*
 * Holds the instrument's configuration: one data object for each hardware module and calibration
 * reticle, plus the scheduled task hour and a hardware device list. Callers construct it, can fill
 * in defaults with InitWithDefault, and look modules up by name. UpdateSystemComponentCalibration
 * copies reticle and magnet-core calibration from another SystemConfig and derives pixel
 * resolutions and stage origins from it. The core transform and the cartridge scan lines are
 * computed from the shared reticle, stage, focus and core settings. Scan lines are cached or
 * generated for each cartridge, are used to mark channel and magnet rows on captured images, and
 * are exported with other calibration values to a tab-separated file.
 */
using log4net;
using BranoTro.Common;
using BranoTro.Common.DataModel;
using BranoTro.Common.OS;
using BranoTro.MessagingInterfaces;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace BrineTo.DataModel
{
    public class SystemConfig
    {
        // Task Settings
        public int ScheduledTaskRunTimeHour { get; set; }

        #region Component Configurations
        /// <summary>
        /// Instance logger on the "General" logger; the calculation methods write caught exceptions
        /// to it before they return null.
        /// </summary>
        private readonly log4net.ILog LCLog = log4net.LogManager.GetLogger("General");
        public SimulationData Simulation { get; set; }
        public ImagingModuleData Imaging { get; set; }
        public HousingModuleData Housing { get; set; }
        public XYZStageModuleData XYZStage { get; set; }
        public FocusModuleData Focus { get; set; }
        public CameraModuleData Camera { get; set; }
        public ThermalModuleData Thermal { get; set; }
        public CartridgeModuleData Cartridge { get; set; }
        public PumpModuleData Pump { get; set; }
        public LightSourceModuleData LightSource { get; set; }
        public MagneticCoreModuleData MgCore { get; set; }
        public DoorModuleData Door { get; set; }
        public EnclosureFanModuleData EnclosureFan { get; set; }
        public ClampModuleData Clamp { get; set; }
        public NetworkModuleData Network { get; set; }
        public NI6001ModuleData NI6001 { get; set; }
        public LCDModuleData LCD { get; set; }
        public StatusLEDModuleData StatusLED { get; set; }

        public FTDIModuleData FTDI { get; set; }

        #endregion

        #region Calibration Reticle Config
        public CalibrationReticlePeriScopeOpticalModuleData PeriscopeReticleConfig { get; set; }
        public CalibrationReticleBottomOpticalModuleData BottomReticleConfig { get; set; }
        public CalibrationReticleSystemOriginModuleData SystemOriginReticleConfig { get; set; }
        public CalibrationReticleUniformityModuleData UniformityReticleConfig { get; set; }

        /// <summary>
        /// Only the periscope, bottom and system-origin reticles are checked; the uniformity
        /// reticle does not affect this flag. Every scan-line and transform calculation returns
        /// null while this is false.
        /// </summary>
        public bool IsSystemCalibrated
        {
            get
            {
                return PeriscopeReticleConfig.IsCertified && BottomReticleConfig.IsCertified && SystemOriginReticleConfig.IsCertified;
            }
        }
        #endregion

        /// <summary>
        /// Left null by the constructor, so readers such as Export reach it through the
        /// null-conditional operator.
        /// </summary>
        public List<DeviceInfo> HardwareDeviceInfo { get; set; }

        /// <summary>
        /// Simulation flag, if it is not saved or passed
        /// </summary>
        [JsonIgnore]
        public bool IsSimulated
        {
            // True only when both the camera and the XYZ stage are simulated; a simulated camera
            // alone does not count.
            get
            {
                return (Camera.IsSimulated && XYZStage.IsSimulated);
            }
        }

        /// <summary>
        /// A public field rather than a property; JsonIgnore keeps it out of saved files, so it
        /// keeps this initial value after loading. Export combines it with the cartridge
        /// configuration folder to load a template cartridge.
        /// </summary>
        [JsonIgnore]
        public string DefaultCartridge = "012.cdf";

        /// <summary>
        /// Creates every module and reticle object so that none of these properties is null after
        /// construction; filling them with default values is the separate InitWithDefault step.
        /// </summary>
        public SystemConfig()
        {
            Simulation = new SimulationData();

            Imaging = new ImagingModuleData();
            Housing = new HousingModuleData();
            XYZStage = new XYZStageModuleData();
            Focus = new FocusModuleData();
            Camera = new CameraModuleData();
            Thermal = new ThermalModuleData();
            Cartridge = new CartridgeModuleData();
            Pump = new PumpModuleData();
            Clamp = new ClampModuleData();

            LightSource = new LightSourceModuleData();
            MgCore = new MagneticCoreModuleData();
            Door = new DoorModuleData();
            EnclosureFan = new EnclosureFanModuleData();
            Network = new NetworkModuleData();
            NI6001 = new NI6001ModuleData();
            StatusLED = new StatusLEDModuleData();
            LCD = new LCDModuleData();
            FTDI = new FTDIModuleData();

            PeriscopeReticleConfig = new CalibrationReticlePeriScopeOpticalModuleData();
            BottomReticleConfig = new CalibrationReticleBottomOpticalModuleData();
            SystemOriginReticleConfig = new CalibrationReticleSystemOriginModuleData();
            UniformityReticleConfig = new CalibrationReticleUniformityModuleData();

            HardwareDeviceInfo = null;

            // Scheduled tasks run at hour 23 unless a loaded configuration supplies another value.
            ScheduledTaskRunTimeHour = 23;
        }

        /// <summary>
        /// Matches the lower-cased name against fixed keys, so "XYZStage" and "xyzstage" both find
        /// the stage. Any name not listed gets null, and the name itself must not be null because
        /// ToLower is called on it.
        /// </summary>
        public ModuleData GetModuleDataByName(string name)
        {
            switch (name.ToLower())
            {
                case "simulation": // case sensitive otherwise, so need to look at lowered strings, unfortunately
                    return Simulation;
                case "xyzstage":
                    return XYZStage;
                case "focus":
                    return Focus;
                case "camera":
                    return Camera;
                case "imaging":
                    return Imaging;
                case "thermal":
                    return Thermal;
                case "cartridge":
                    return Cartridge;
                case "pump":
                    return Pump;
                case "lightsource":
                    return LightSource;
                case "ni6001":
                    return NI6001;
                case "mgcore":
                    return MgCore;
                case "door":
                    return Door;
                case "enclosurefan":
                    return EnclosureFan;
                case "clamp":
                    return Clamp;
                case "network":
                    return Network;
                case "housing":
                    return Housing;
                case "statusled":
                    return StatusLED;
                case "lcd":
                    return LCD;
                case "ftdi":
                    return FTDI;

                // Tools
                case "periscopereticleconfig":
                    // Reticle keys use the property names with the "Config" suffix, unlike the
                    // module keys above.
                    return PeriscopeReticleConfig;
                case "bottomreticleconfig":
                    return BottomReticleConfig;
                case "systemoriginreticleconfig":
                    return SystemOriginReticleConfig;
                case "uniformityreticleconfig":
                    return UniformityReticleConfig;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Resets each module and reticle through its own InitWithDefault. ScheduledTaskRunTimeHour
        /// and HardwareDeviceInfo are left unchanged.
        /// </summary>
        public void InitWithDefault()
        {
            Simulation.InitWithDefault();
            Imaging.InitWithDefault();
            Housing.InitWithDefault();
            XYZStage.InitWithDefault();
            Focus.InitWithDefault();
            Camera.InitWithDefault();

            Cartridge.InitWithDefault();
            Pump.InitWithDefault();
            Clamp.InitWithDefault();
            LightSource.InitWithDefault();
            NI6001.InitWithDefault();
            MgCore.InitWithDefault();
            Door.InitWithDefault();
            EnclosureFan.InitWithDefault();
            Thermal.InitWithDefault();
            Network.InitWithDefault();
            StatusLED.InitWithDefault();
            LCD.InitWithDefault();
            FTDI.InitWithDefault();


            PeriscopeReticleConfig.InitWithDefault();
            BottomReticleConfig.InitWithDefault();
            SystemOriginReticleConfig.InitWithDefault();
            UniformityReticleConfig.InitWithDefault();

        }

        /// <summary>
        /// Adopts reticle calibration from sys_config (or, when it is null, re-applies the current
        /// one), then derives imaging and stage settings from it. Returns false without deriving
        /// anything if the result is not calibrated, but by then the three reticle properties have
        /// already been replaced.
        /// </summary>
        public bool UpdateSystemComponentCalibration(SystemConfig sys_config)
        {
            if (sys_config != null)
            {
                PeriscopeReticleConfig = sys_config.PeriscopeReticleConfig;
                BottomReticleConfig = sys_config.BottomReticleConfig;
                SystemOriginReticleConfig = sys_config.SystemOriginReticleConfig;
            }

            if (!IsSystemCalibrated)
                return false;

            // All three imaging modes get the same periscope pixel resolution in both X and Y, so
            // pixels are treated as square.
            Imaging.BrightField.PixelResolution.X = PeriscopeReticleConfig.PixelResolution;
            Imaging.BrightField.PixelResolution.Y = PeriscopeReticleConfig.PixelResolution;
            Imaging.Fluorescence1.PixelResolution.X = PeriscopeReticleConfig.PixelResolution;
            Imaging.Fluorescence1.PixelResolution.Y = PeriscopeReticleConfig.PixelResolution;
            Imaging.Fluorescence2.PixelResolution.X = PeriscopeReticleConfig.PixelResolution;
            Imaging.Fluorescence2.PixelResolution.Y = PeriscopeReticleConfig.PixelResolution;

            // The bottom reticle's physical position, located from the origin fiducial that the
            // system-origin reticle detected, becomes the instrument origin of stage axes 0, 1 and
            // 2 (X, Y, Z).
            Point3D bottom_reticle_position = BottomReticleConfig.CalculateFiducialPhysicalLocation(SystemOriginReticleConfig.DetectedOriginFiducial, PeriscopeReticleConfig.PixelResolution, Focus.IsPositiveIncrementCloserToObject);
            XYZStage.InstrumentAxes[0].InstrumentOrigin = bottom_reticle_position.X;
            XYZStage.InstrumentAxes[1].InstrumentOrigin = bottom_reticle_position.Y;
            XYZStage.InstrumentAxes[2].InstrumentOrigin = bottom_reticle_position.Z;

            // With a null sys_config the existing magnet core calibration is kept.
            if (sys_config != null)
            {
                // Fiducials, notch pairs, calibration time and core serial number are copied
                // together, so a later scan-line lookup keyed on serial number and time matches
                // the detections it was computed from.
                MgCore.DetectedFiducials = sys_config.MgCore?.DetectedFiducials;
                MgCore.DetectedMagnetNotchPairs = sys_config.MgCore?.DetectedMagnetNotchPairs;
                MgCore.CalibrationTime = sys_config.MgCore?.CalibrationTime;
                MgCore.CalibratedCoreSN = sys_config.MgCore?.CalibratedCoreSN;
            }
            return true;
        }


        /// <summary>
        /// Estimates the rigid transform that maps nominal core fiducial positions onto their
        /// measured stage positions. The out values report the fit quality: maxError from the
        /// transform, tilt as the measured Y spread, and scan_line_deviation as a measured Z
        /// difference.
        /// </summary>
        public Transform3D CalculateCoreTransformationInInstrumentCoordinate(List<DetectedFiducial> detected_fiducials, out double maxError, out double tilt, out double scan_line_deviation)
        {
            // The out values start at MaxValue so every early null return still reports the worst
            // possible quality.
            maxError = double.MaxValue;
            tilt = double.MaxValue;
            scan_line_deviation = double.MaxValue;
            if (!IsSystemCalibrated)
                return null;
            // A null list means the fiducials stored on the magnet core are used, as
            // CalculateCartridgeScanLinesFromCoreFiducials does.
            if (detected_fiducials == null)
                detected_fiducials = MgCore.DetectedFiducials;
            // There must be exactly one detection for each alignment fiducial of the installed
            // core, because the points are paired by index.
            if (detected_fiducials == null || detected_fiducials.Count != MgCore.InstalledCoreConfig.AlignmentFiducials.Count)
                return null;

            Transform3D tform = null;
            try
            {
                var cele = this.PeriscopeReticleConfig;
                var crec = this.BottomReticleConfig;
                var crso = this.SystemOriginReticleConfig;
                bool f_sign = this.Focus.IsPositiveIncrementCloserToObject;
                var xyz = this.XYZStage;
                var core = this.MgCore.InstalledCoreConfig;

                var N = detected_fiducials.Count;
                var pto = new Point3D[N];
                var pti = new Point3D[N];

                double sum_inst_y = 0.0;

                double max_inst_y = double.MinValue;
                double min_inst_y = double.MaxValue;
                // Core in entry position, use axis positions for both source and reference points
                for (int i = 0; i < N; i++)
                {
                    var detected_fiducial = detected_fiducials[i];
                    // pto holds where the fiducial should be according to the core geometry; pti
                    // below holds where the camera saw it, converted to stage axis coordinates.
                    pto[i] = core.CorePositionToInstrumentPosition(detected_fiducial.Position);
                    // The measured location comes from the fiducial's image detection, scaled by
                    // the periscope pixel resolution and the focus direction sign.
                    var p = crec.CalculateFiducialPhysicalLocation(detected_fiducial, cele.PixelResolution, f_sign);
                    pti[i] = xyz.DevicePositionToAxisPosition(p);
                    sum_inst_y += pti[i].Y;
                    if (pti[i].Y > max_inst_y)
                        max_inst_y = pti[i].Y;
                    if (pti[i].Y < min_inst_y)
                        min_inst_y = pti[i].Y;
                }
                // Every measured point is moved onto the mean Y plane before fitting, so a
                // plane-based rigid fit is used and Y scatter is reported as tilt. Example: Y
                // values 1.0, 1.2 and 1.1 give a mean of 1.1 and a tilt of 0.2.
                sum_inst_y /= N;
                for (int i = 0; i < N; i++)
                {
                    pti[i].Y = sum_inst_y;
                }
                // maxError is computed after Y was flattened, so it does not include the tilt.
                tform = Transform3D.EstimateRigidTransform3DBySourceReferencePlane(pto, pti);
                maxError = tform.CalculateTransformMaxError(pto, pti);

                tilt = max_inst_y - min_inst_y;
                // The first pair among the first three fiducials that share a nominal Z is used;
                // their measured Z difference is the deviation. If no pair matches, the deviation
                // stays MaxValue.
                if (pto[0].Z == pto[1].Z)
                {
                    scan_line_deviation = Math.Abs(pti[0].Z - pti[1].Z);
                }
                else if (pto[0].Z == pto[2].Z)
                {
                    scan_line_deviation = Math.Abs(pti[0].Z - pti[2].Z);
                }
                else if (pto[1].Z == pto[2].Z)
                {
                    scan_line_deviation = Math.Abs(pti[1].Z - pti[2].Z);
                }
            }
            catch (Exception e)
            {
                // Any exception in the fit is logged and turns into a null transform, while out
                // values already assigned keep what was computed.
                LCLog.Error("Calculating Core Transform Error: " + e.Message, e);
                tform = null;
            }
            return tform;
        }




        /// <summary>
        /// Builds one scan line per separation channel. Nominal lines from the core transform are
        /// refined with the nearest detected magnet notch pairs: X and Y from where the notches
        /// were imaged, and focus from the notches' focus readings. Returns null when the cartridge
        /// is missing, the system is not calibrated, there is no installed core or there are no
        /// detected notch pairs.
        /// </summary>
        public List<ScanLine4D> CalculateCartridgeScanLines(CartridgeConfig cartridgeConfig)
        {
            if (cartridgeConfig == null || !IsSystemCalibrated)
                return null;
            if (MgCore.InstalledCoreConfig == null)
                return null;
            List<DetectedMagnetNotchPair> detected_magnet_notch_pairs = MgCore.DetectedMagnetNotchPairs;

            if (detected_magnet_notch_pairs == null || detected_magnet_notch_pairs.Count == 0)
                return null;


            List<ScanLine4D> scan_lines = null;
            try
            {
                var cele = this.PeriscopeReticleConfig;
                var crec = this.BottomReticleConfig;
                var crso = this.SystemOriginReticleConfig;
                var xyz = this.XYZStage;
                var core = this.MgCore.InstalledCoreConfig;
                bool f_sign = this.Focus.IsPositiveIncrementCloserToObject;
                // If the core transform cannot be computed, this helper throws on the null
                // transform, and the catch below turns that into a null result.
                scan_lines = CalculateCartridgeScanLinesFromCoreFiducials(cartridgeConfig);
                // Set actual scan coordinates
                for (int i = 0; i < cartridgeConfig.NumberOfSeparationChannels; i++)
                {
                    var scl = cartridgeConfig.SeparationChannels[i];
                    // Each end of the imaging center line is tied to its own nearest notch pair,
                    // so a long channel can use different pairs for A and B.
                    var l_dmn = GetNearestNotchPair(detected_magnet_notch_pairs, core.CartridgePositionToInstrumentPosition(cartridgeConfig, scl.ImagingCenterLine.A));
                    var r_dmn = GetNearestNotchPair(detected_magnet_notch_pairs, MgCore.InstalledCoreConfig.CartridgePositionToInstrumentPosition(cartridgeConfig, scl.ImagingCenterLine.B));

                    // Target left X for A
                    var la = core.CorePositionToInstrumentPosition(l_dmn.LowerNotchLeft.A);
                    var pa = core.CartridgePositionToInstrumentPosition(cartridgeConfig, scl.ImagingCenterLine.A);
                    var per_a = l_dmn.DetectedLowerNotchImagingPosition;
                    // Pixel column of end A in the notch image: the detected left edge of the
                    // lower notch plus the nominal X distance from that notch to A, converted to
                    // pixels. Example: edge at 100 px, distance 0.5 and resolution 0.005 give 200
                    // px, so A.X becomes per_a.X + 1.0.
                    double targeted_shift_xa = l_dmn.DetectedLowerNotchLeftInX + (pa.X - la.X) / cele.PixelResolution;
                    scan_lines[i].A.XYZ.X = per_a.X + (targeted_shift_xa * cele.PixelResolution);

                    // Target left X for B
                    var lb = core.CorePositionToInstrumentPosition(r_dmn.LowerNotchLeft.A);
                    var pb = core.CartridgePositionToInstrumentPosition(cartridgeConfig, scl.ImagingCenterLine.B);
                    var per_b = r_dmn.DetectedLowerNotchImagingPosition;
                    // Column of end B computed the same way. B.X is then per_b.X minus the pixels
                    // left to the image's right edge. Example: width 2000 px, column 200 and
                    // resolution 0.005 give 1800 px, so B.X is per_b.X - 9.
                    double targeted_shift_xb = r_dmn.DetectedLowerNotchLeftInX + (pb.X - lb.X) / cele.PixelResolution;
                    double targeted_right_lower_notch_xb = (Camera.GetImageWidth() - targeted_shift_xb) * cele.PixelResolution;
                    scan_lines[i].B.XYZ.X = per_b.X - targeted_right_lower_notch_xb;

                    // Row of each end: the detected notch top minus the nominal Y offset in
                    // pixels. The stage Y then moves that row to the image's vertical middle.
                    double targeted_offset_Ya = l_dmn.DetectedLowerNotchTopInY - (pa.Y - la.Y) / cele.PixelResolution;
                    double targeted_shift_Ya = (Camera.GetImageHeight() / 2 - targeted_offset_Ya) * cele.PixelResolution;
                    double actual_Ya = per_a.Y - targeted_shift_Ya;
                    double targeted_offset_Yb = r_dmn.DetectedLowerNotchTopInY - (pb.Y - lb.Y) / cele.PixelResolution;
                    double targeted_shift_Yb = (Camera.GetImageHeight() / 2 - targeted_offset_Yb) * cele.PixelResolution;
                    double actual_Yb = per_b.Y - targeted_shift_Yb;

                    // Both ends get the mean of the two Y values, so the scan line runs parallel
                    // to the X axis.
                    scan_lines[i].A.XYZ.Y = (actual_Ya + actual_Yb) / 2;
                    scan_lines[i].B.XYZ.Y = (actual_Ya + actual_Yb) / 2;

                    // Focus is read from each end's notch pair; x0a and x0b are the imaging X
                    // positions moved back by the notch column, which serve as the interpolation
                    // anchors.
                    double focus_a = GetFocusForScanline(l_dmn, core);
                    double x0a = per_a.X - l_dmn.DetectedLowerNotchLeftInX * cele.PixelResolution;
                    double focus_b = GetFocusForScanline(r_dmn, core);
                    double x0b = per_b.X - r_dmn.DetectedLowerNotchLeftInX * cele.PixelResolution;
                    // Focus is linearly interpolated in X between the focus of the left notch pair
                    // at x0a and that of the right pair at x0b. If x0b equals x0a, as when both
                    // ends map to the same notch pair, the focus of the left pair is used.
                    double focus_slope = (x0b == x0a) ? 0.0 : (focus_b - focus_a) / (x0b - x0a);
                    scan_lines[i].A.Focus = focus_a + (scan_lines[i].A.XYZ.X - x0a) * focus_slope
                        + cartridgeConfig.SeparationChannels[i].FocusCorrectionOffset;
                    scan_lines[i].B.Focus = focus_a + (scan_lines[i].B.XYZ.X - x0a) * focus_slope
                        + cartridgeConfig.SeparationChannels[i].FocusCorrectionOffset;
                    // The final focus is clamped into the focus module's LowerLimit to UpperLimit
                    // range after the channel correction is added.
                    scan_lines[i].A.Focus = Math.Min(Math.Max(scan_lines[i].A.Focus, Focus.LowerLimit), Focus.UpperLimit);
                    scan_lines[i].B.Focus = Math.Min(Math.Max(scan_lines[i].B.Focus, Focus.LowerLimit), Focus.UpperLimit);
                }
            }
            catch (Exception e)
            {
                // Any failure in this loop discards all scan lines rather than returning a partial
                // list.
                LCLog.Error("Calculating scanline error: " + e.Message, e);
                scan_lines = null;
            }

            return scan_lines;
        }

        /// <summary>
        /// Sets config.ScanLineConfig from the first source that applies: manual lines when
        /// simulated, then cached or freshly calculated lines when core detections exist, then
        /// manual lines for a core that cannot be calibrated. Returns whether a configuration was
        /// set. config must not be null, because it is written before the try block.
        /// </summary>
        public bool UpdateCartridgeScanLineConfig(CartridgeConfig config)
        {
            // Cleared first so that every failed or unmatched path ends with null and a false
            // return.
            config.ScanLineConfig = null;
            try
            {
                if (IsSimulated)
                {
                    config.ScanLineConfig = ScanLineConfig.LoadManuallyGeneratedScanLines(true);
                }
                else if (MgCore.DetectedFiducials != null && MgCore.DetectedMagnetNotchPairs != null)
                {
                    // see if there is cached result
                    config.ScanLineConfig = ScanLineConfig.LoadCalibratedScanLines(MgCore.InstalledSerialNumber, MgCore.CalibrationTime, config.CartridgeParameterType);

                    // Cached lines are found by core serial number, calibration time and cartridge
                    // parameter type. A miss computes new lines and saves them under the same key,
                    // together with the software version when product info is available.
                    if (config.ScanLineConfig == null) // none cached
                    {
                        List<ScanLine4D> scan_lines = CalculateCartridgeScanLines(config);
                        if (scan_lines == null)
                            return false;

                        // save scan lines results
                        ProductInfo product_info = ProductInfo.GetInstrumentProductInfo();
                        // The software version is null when no product info is found; the save
                        // goes ahead anyway.
                        config.ScanLineConfig = new ScanLineConfig(MgCore.InstalledSerialNumber, MgCore.CalibrationTime, config.CartridgeParameterType,
                            product_info?.SoftwareVersion, scan_lines);
                        config.ScanLineConfig.SaveScanLines();
                    }
                }
                else if (!MgCore.InstalledCoreConfig.CanBeCalibrated)
                {
                    // Use the previously manually overwritten scanline for "Light Pipe" which can not be calibrated using auto detection
                    config.ScanLineConfig = ScanLineConfig.LoadManuallyGeneratedScanLines(false);
                }
            }
            catch (Exception e)
            {
                LCLog.Error("Updating cartridge scanline error: " + e.Message, e);
                config.ScanLineConfig = null;
            }

            // If no branch applies, for example a calibratable core without detections, nothing is
            // loaded and the result is false.
            return config.ScanLineConfig != null;
        }

        #region Image Metadata Operations

        /// <summary>
        /// Unfortunately, for some reason I cannot remember, it was decided that this default position should not be the bottom of the top channel,
        /// as the order of scanning could change, but to the position of the default cartridge top channel.
        /// </summary>
        /// <param name="cartridgeConfig"></param>
        /// <returns></returns>
        public Point2D GetDefaultSplitterPosition(CartridgeConfig cartridgeConfig)
        {
            // With no cartridge the splitter sits at pixel (0, 0).
            if (cartridgeConfig == null)
                return new Point2D(0, 0);

            var pr = Imaging.GetPixelResolution();
            var image_height = Camera.GetImageHeight();
            // X is the distance from channel 0's origin to its imaging line start, in pixels; Y is
            // half the image height. Example: origin X 10.0, start X 9.5 and resolution 0.005 give
            // X = 100.
            return new Point2D((cartridgeConfig.SeparationChannels[0].SeparationChannel.Origin.X - cartridgeConfig.SeparationChannels[0].ImagingCenterLine.A.X) / pr, image_height / 2);
        }

        /// <summary>
        /// Uses one transform for every image: the center of the transform's ROI is mapped back
        /// into image coordinates, and its Y is taken as the channel's center row. Nothing is
        /// marked when simulated or when no notch pairs were detected.
        /// </summary>
        public void SetImageChannelAndMagnetPositions(
            List<LxImage> images,
            ImageTransform image_transform,
            CartridgeConfig cartridge_config)
        {
            if (IsSimulated || MgCore?.DetectedMagnetNotchPairs == null)
                return;

            foreach (var image in images)
            {
                var roi_center = new Point2D(image.ImageWidth / 2, image_transform.ROI.YSize / 2);
                var p = image_transform.InverseTransformPoint(roi_center);
                SetImageChannelAndMagnetPositions(image, p.Y, cartridge_config);
            }
        }

        /// <summary>
        /// Same as the overload above, but each image gets its own transform chosen by
        /// FindMatchedTransform.
        /// </summary>
        public void SetImageChannelAndMagnetPositions(
            List<LxImage> images,
            List<ImageTransform> image_transforms,
            CartridgeConfig cartridge_config)
        {
            if (IsSimulated || MgCore?.DetectedMagnetNotchPairs == null)
                return;


            foreach (var image in images)
            {
                var transform = ImageTransform.FindMatchedTransform(image, image_transforms);
                var roi_center = new Point2D(image.ImageWidth / 2, transform.ROI.YSize / 2);
                var p = transform.InverseTransformPoint(roi_center);
                SetImageChannelAndMagnetPositions(image, p.Y, cartridge_config);
            }
        }

        /// <summary>
        /// Writes channel and magnet rows into image.ChannelInfo. Channel indices are 1-based, and
        /// images whose channel lies outside 1 to NumberOfSeparationChannels are left unchanged.
        /// </summary>
        private void SetImageChannelAndMagnetPositions(LxImage image, double channel_center_y, CartridgeConfig cartridge_config)
        {
            if (image?.ChannelInfo == null || cartridge_config == null || image?.CaptureMode?.PixelResolution == null)
                return;


            var channel_index = image.ChannelInfo.Channel;
            if (channel_index < 1 || channel_index > cartridge_config.NumberOfSeparationChannels)
                return;
            var channel_height = cartridge_config.SeparationChannels[channel_index - 1].SeparationChannel.YSize;
            // Channel edges are half the channel height above and below the center row. Example:
            // center 500, height 0.5 and resolution 0.005 give 50 px, so the bottom is row 550 and
            // the top row 450.
            image.ChannelInfo.BottomChannelPosition = (int)Math.Round(channel_center_y + (channel_height / 2.0) / image.CaptureMode.PixelResolution.Y);
            image.ChannelInfo.TopChannelPosition = (int)Math.Round(channel_center_y - (channel_height / 2.0) / image.CaptureMode.PixelResolution.Y);

            // Magnet positions require knowing the position of both the notch and magnet edges
            var x = XYZStage.AxisPositionToDevicePosition(InstrumentAxis.X, image.ChannelInfo.CapturePosition.XYZ.X);
            // Detected notch pairs are stored two per channel in order, so channel c uses entries
            // 2(c-1) and 2(c-1)+1.
            var first_notch = MgCore.DetectedMagnetNotchPairs[(channel_index - 1) * 2];
            var second_notch = MgCore.DetectedMagnetNotchPairs[(channel_index - 1) * 2 + 1];
            // Each pair's lower-notch bottom is turned into a stage Y: the imaging position minus
            // the stored offset, plus the detected row's distance from the image middle.
            var notch_bot_in_y_first = (first_notch.DetectedLowerNotchImagingPosition.Y - first_notch.DetectedLowerNotchBottomImagingPositionOffset
                + (first_notch.DetectedLowerNotchBottomInY - image.ImageHeight / 2) * image.CaptureMode.PixelResolution.Y);
            var notch_bot_in_y_second = (second_notch.DetectedLowerNotchImagingPosition.Y - second_notch.DetectedLowerNotchBottomImagingPositionOffset
                + (second_notch.DetectedLowerNotchBottomInY - image.ImageHeight / 2) * image.CaptureMode.PixelResolution.Y);
            // The notch bottom is linearly interpolated between the two pairs at the image's
            // capture X.
            var notch_bot_in_y = notch_bot_in_y_first + (notch_bot_in_y_second - notch_bot_in_y_first) * (x - first_notch.DetectedLowerNotchImagingPosition.X)
                                        / (second_notch.DetectedLowerNotchImagingPosition.X - first_notch.DetectedLowerNotchImagingPosition.X);

            // y is the stage Y seen at the channel center row, so the difference to the notch
            // bottom gives a row offset from that center.
            var y = XYZStage.AxisPositionToDevicePosition(InstrumentAxis.Y, image.ChannelInfo.CapturePosition.XYZ.Y);
            y += (channel_center_y - image.ImageHeight / 2) * image.CaptureMode.PixelResolution.Y;
            image.ChannelInfo.BottomMagnetPosition = (int)(channel_center_y + (notch_bot_in_y - y) / image.CaptureMode.PixelResolution.Y);

            // The spacing between the upper-notch top and the lower-notch bottom is interpolated
            // in X in the same way, then converted to rows to place the top magnet above the
            // bottom magnet.
            var ndist_top_bot = first_notch.DetectedUpperTopAndLowerBottomSpacing + (second_notch.DetectedUpperTopAndLowerBottomSpacing - first_notch.DetectedUpperTopAndLowerBottomSpacing) * (x - first_notch.DetectedLowerNotchImagingPosition.X)
                                        / (second_notch.DetectedLowerNotchImagingPosition.X - first_notch.DetectedLowerNotchImagingPosition.X);
            image.ChannelInfo.TopMagnetPosition = image.ChannelInfo.BottomMagnetPosition - (int)Math.Round(ndist_top_bot / image.CaptureMode.PixelResolution.Y);
        }

        /// <summary>
        /// Writes calibration values as tab-separated rows and reports through append_to_existing
        /// whether an earlier export was extended. Exceptions from file access or module exports
        /// are not caught here; a completed write returns true.
        /// </summary>
        public bool Export(string outputFilename, out bool append_to_existing)
        {
            string first_row = "System Configuration Export Format Version 1";
            append_to_existing = false;
            List<List<string>> flatResults = new List<List<string>>();
            // An existing file is extended only if it has more than one line and its first line
            // matches the format header exactly. Any other file is replaced with a new export.
            if (File.Exists(outputFilename))
            {
                string[] existing_lines = File.ReadAllLines(outputFilename);
                if (existing_lines != null && existing_lines.Length > 1 && existing_lines[0] == first_row)
                {
                    foreach (var line in existing_lines)
                    {
                        var cells = line.Split('\t').ToList<string>();
                        flatResults.Add(cells);
                    }
                    append_to_existing = true;
                }
            }

            if (!append_to_existing)
            {
                flatResults.Add(new List<string> { first_row });
            }

            var items = new List<Tuple<string, string>>();
            // The instrument serial number comes from the hardware device named "EOS Module", or
            // "Unknown" if that device or its list is missing.
            var eos = HardwareDeviceInfo?.FirstOrDefault(x => x.DeviceBrineToName == "EOS Module");
            items.Add(new Tuple<string, string>("Instrument SN", eos?.SN != null ? eos.SN : "Unknown"));


            // The same items list is passed to every module Export call, and each returned list is
            // merged as its own section.
            var bf = this.Imaging.BrightField;
            AddExportItemsToFlatResults(bf?.Export(items), flatResults);
            var fl1 = this.Imaging.Fluorescence1;
            AddExportItemsToFlatResults(fl1?.Export(items), flatResults);
            var fl2 = this.Imaging.Fluorescence2;
            AddExportItemsToFlatResults(fl2?.Export(items), flatResults);

            var peri_reticle = this.PeriscopeReticleConfig;

            AddExportItemsToFlatResults(peri_reticle?.Export(items), flatResults);
            // The second calls on the periscope reticle and magnet core pass extra arguments to
            // their Export, and each result is merged as a further section.
            AddExportItemsToFlatResults(peri_reticle?.Export(items, 1), flatResults);
            var bottom_reticle = this.BottomReticleConfig;
            AddExportItemsToFlatResults(bottom_reticle?.Export(items), flatResults);
            var system_origin_reticle = this.SystemOriginReticleConfig;
            AddExportItemsToFlatResults(system_origin_reticle?.Export(items), flatResults);

            var mag_core = this.MgCore;
            AddExportItemsToFlatResults(mag_core?.Export(items), flatResults);
            AddExportItemsToFlatResults(mag_core?.Export(items, 1, this.PeriscopeReticleConfig.PixelResolution), flatResults);
            // Scan lines are exported for the template cartridge named by DefaultCartridge; that
            // section is skipped when they cannot be calculated.
            CartridgeConfig template_cartridge_config = CartridgeConfig.Load(Path.Combine(BranoTroEnvironment.GetApplicationPath(BranoTroPath.CartridgeConfigurationFiles),
                DefaultCartridge));


            List<ScanLine4D> scan_lines = CalculateCartridgeScanLines(template_cartridge_config);
            if (scan_lines != null)
            {
                AddExportItemsToFlatResults(mag_core?.Export(items, 2, scan_lines), flatResults);
            }

            // Cells are joined with tabs and rows end with "\n". The whole table, including any
            // reloaded rows, replaces the file's contents.
            var lines = "";
            foreach (var flatResult in flatResults)
            {
                var line = "";
                for (var index = 0; index < flatResult.Count; index++)
                {
                    line += flatResult[index];
                    if (index != flatResult.Count - 1)
                    {
                        line += "\t";
                    }
                }

                line += "\n";

                lines += line;
            }
            File.WriteAllText(outputFilename, lines);
            return true;
        }

        #endregion

        #region Private

        /// <summary>
        /// Merges one module's export into the table. The first item's value locates an existing
        /// section; a new one is started with a blank row and a header row. Null or empty exports
        /// are ignored.
        /// </summary>
        private void AddExportItemsToFlatResults(List<Tuple<string, string>> items, List<List<string>> flatResults)
        {
            if (items == null || items.Count == 0)
                return;

            var idx = Utility.FindFlatResultIndex(items[0].Item2, flatResults);
            if (idx == -1)
            {
                flatResults.Add(new List<string>());
                flatResults.Add(Utility.GetHeaders(items));
                idx = flatResults.Count - 1;
            }

            // The values row is inserted directly after the found row, or after the new header
            // row, rather than at the end of the table.
            flatResults.Insert(idx + 1, Utility.GetValues(items));
        }

        /// <summary>
        /// Linear search for the pair whose lower-notch-left point, in instrument coordinates, is
        /// closest to pos by MaxAxisDistance. On a tie the earlier pair is kept; an empty list
        /// gives null.
        /// </summary>
        private DetectedMagnetNotchPair GetNearestNotchPair(List<DetectedMagnetNotchPair> dmnps, Point3D pos)
        {
            DetectedMagnetNotchPair d = null;
            var md = double.MaxValue;
            foreach (var dmnp in dmnps)
            {
                var dist = pos.MaxAxisDistance(MgCore.InstalledCoreConfig.CorePositionToInstrumentPosition(dmnp.LowerNotchLeft.A));
                if (md > dist)
                {
                    md = dist;
                    d = dmnp;
                }
            }
            return d;
        }

        /// <summary>
        /// Computes nominal scan lines by passing core geometry through the fitted core transform
        /// into stage device coordinates. The loop runs over the core's optical positions and uses
        /// the same index for separation channels and magnet center Z values, so those lists must
        /// be at least as long.
        /// </summary>
        private List<ScanLine4D> CalculateCartridgeScanLinesFromCoreFiducials(CartridgeConfig cartridgeConfig)
        {
            if (cartridgeConfig == null || !IsSystemCalibrated)
                return null;

            var cele = this.PeriscopeReticleConfig;
            var crec = this.BottomReticleConfig;
            var crso = this.SystemOriginReticleConfig;
            var xyz = this.XYZStage;
            var core = this.MgCore.InstalledCoreConfig;
            bool f_sign = this.Focus.IsPositiveIncrementCloserToObject;
            // The fit is taken from the fiducials stored on the magnet core; its quality values
            // are not used here.
            var xf_inst_core = CalculateCoreTransformationInInstrumentCoordinate(null, out double max_error, out double tilt, out double scan_line_deviation);
            List<ScanLine4D> scan_lines = new List<ScanLine4D>();
            // Field of view in stage units. Example: 2000 px at 0.005 gives 10, so each end of the
            // center line moves 5 inward and the image stays on the channel.
            double fov = Camera.GetImageWidth() * cele.PixelResolution;
            for (int i = 1; i <= core.OpticalPositions.Count; i++)
            {
                var p = core.OpticalPositions[i - 1];
                // The Z of the scan line is the mean transformed Z of the optical position's two
                // ends, and both points are later set to it.
                var scanLine_start = xyz.AxisPositionToDevicePosition(xf_inst_core.TransformPoint(core.CorePositionToInstrumentPosition(p.A)));
                var scanLine_end = xyz.AxisPositionToDevicePosition(xf_inst_core.TransformPoint(core.CorePositionToInstrumentPosition(p.B)));
                var z = (scanLine_start.Z + scanLine_end.Z) / 2.0;
                var scl = cartridgeConfig.SeparationChannels[i - 1];
                var center_start = core.CartridgePositionToInstrumentPosition(cartridgeConfig, scl.ImagingCenterLine.A);
                var center_end = core.CartridgePositionToInstrumentPosition(cartridgeConfig, scl.ImagingCenterLine.B);
                // The channel's center line is put at its magnet's center height before
                // transforming, so its transformed Z gives the cartridge surface under that
                // magnet.
                var zd = core.CorePositionToInstrumentPosition(InstrumentAxis.Z, core.MagnetCenterPositionsInZ[i - 1]);
                center_start.Z = zd;
                center_end.Z = zd;
                center_start.X += fov / 2.0;
                center_end.X -= fov / 2.0;
                var center_start2 = xyz.AxisPositionToDevicePosition(xf_inst_core.TransformPoint(center_start));
                var center_end2 = xyz.AxisPositionToDevicePosition(xf_inst_core.TransformPoint(center_end));
                // Focus target: the mean transformed Z of the channel line plus the calibrated
                // distance from optical center to cartridge focus. The focus sign decides whether
                // the focus is z minus that target or the target minus z.
                var offset = (center_start2.Z + center_end2.Z) / 2 + cele.GetCalibratedOpticalCenterToCartridgeFocusDistance(f_sign, scl.FocusCorrectionOffset);
                var focus = (f_sign) ? z - offset : offset - z;
                center_start2.Z = z;
                center_end2.Z = z;
                scan_lines.Add(new ScanLine4D(new ScanPoint4D(center_start2, focus), new ScanPoint4D(center_end2, focus)));
            }
            return scan_lines;
        }

        /// <summary>
        /// Focus for one notch pair: normally the midpoint of the lower-notch-bottom and
        /// upper-notch-top focus readings.
        /// </summary>
        private double GetFocusForScanline(DetectedMagnetNotchPair dmn, CoreConfig core_config)
        {
            var ztb = Math.Abs(dmn.DetectedLowerNotchBottomInF - dmn.DetectedUpperNotchTopInF);
            var dZ = (dmn.DetectedLowerNotchBottomInF + dmn.DetectedUpperNotchTopInF) / 2.0;
            // When the two readings differ by more than the core's MaxTopBottomMagnetZDifference,
            // the reading with the smaller magnitude is used, with its sign kept. Example: -0.02
            // and 0.10 with a limit of 0.05 differ by 0.12, so -0.02 is returned. If both
            // magnitudes are equal, the lower notch wins.
            if (ztb > core_config.ErrorLimit.MaxTopBottomMagnetZDifference)
            {
                dZ = Math.Min(Math.Abs(dmn.DetectedLowerNotchBottomInF), Math.Abs(dmn.DetectedUpperNotchTopInF));
                if (dZ == Math.Abs(dmn.DetectedLowerNotchBottomInF))
                    dZ = dZ * dmn.DetectedLowerNotchBottomInF / Math.Abs(dmn.DetectedLowerNotchBottomInF);
                else
                    dZ = dZ * dmn.DetectedUpperNotchTopInF / Math.Abs(dmn.DetectedUpperNotchTopInF);
            }
            return dZ;
        }

        #endregion
    }

}
