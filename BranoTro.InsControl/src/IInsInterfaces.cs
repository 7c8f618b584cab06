/*
 * Declares the control contracts for the instrument modules named calibrator, housing, imaging and
 * sample processor, together with the SampleStep enum used to pick which sample operation a
 * duration or description query refers to. Most members report success as a bool and return richer
 * results through out parameters. Several detection and focus methods also take an Action callback
 * that receives per-item results or image lists alongside the final out values. Some operations
 * are split into a start call and a separate completion or result query, leaving the calling order
 * to the caller.
 */
using BrineTo.DataModel;
using BranoTro.Common;
using BranoTro.Common.DataModel;
using BranoTro.Experiment;
using BranoTro.ImageProcessing;
using System;
using System.Collections.Generic;
using System.Threading;

namespace BranoTro.InsControl {

    #region ControlInterface

    /// <summary>
    /// Gathers focus, fiducial, magnet, uniformity, thermal and functional-test operations in one
    /// contract, configured through a SystemConfig rather than a module-specific data type.
    /// </summary>
    public interface ICalibratorLx
    {
        bool IsInitialized { get; }

        void SetModuleData(SystemConfig moduleData);
        /// <summary>
        /// Besides the bool result, hands back the current position as a ScanPoint4D, so callers
        /// get the position without a separate query.
        /// </summary>
        bool InitCalibratorSystem(CalibrateType calibrateType, out ScanPoint4D currXYZFPos);
        bool HomeCalibratorSystem(CalibrateType calibrateType);
        bool OnAutoFocus(AutoFocusParameters parameter, out double focusPos, out LxImage focusedImage);
        /// <summary>
        /// Returns two separate double-to-double score maps; images are not part of the out values
        /// and can reach the caller only through returnFocusStackList.
        /// </summary>
        bool OnAutoFocusScores(AutoFocusParameters parameter, bool returnImages, out Dictionary<double, double> varianceScores, out Dictionary<double, double> laplacianScores, Action<List<LxImage>> returnFocusStackList);
        bool OnFocusTest(AutoFocusParameters parameter, out LxImage all_targets_image,out List<MTFTargetResult> mtf_results, Action<List<LxImage>> returnFocusStackList);
        bool OnAutoFiducialDetection(bool moveXYZ,out DetectedFiducial detected_fiducial, out LxImage fiducial_image);
        bool OnBottomCenterDetection(out DetectedFiducial detected_fiducial, out LxImage fiducial_image);
        bool CalculateUniformity(Light light, bool usingOriginJig, bool checkOrigin,out OpticalUniformityData uniformity_data, out LxImage uniformity_image);
        bool SaveFlatField(Light light, LxImage flatfield_image, out ImageCorrectionComponent flatfield);
        bool CalculateBackgroundUniformity(ImagingModeName imagingModeName, double expTime, bool subtraction, double minArtifactArea, double sd_scaler, double roi_y_size_in_mm, out BackgroundUniformityData uniformity_data, out LxImage uniformity_image);

        Cross FindCenter(AutoFocusParameters focus_param, out double focus_pos, out LxImage cal_image);
        List<ResolutionMarker> FindOutmostResolutionMarkers(AutoFocusParameters focus_param, out double focus_pos, out LxImage cal_image);
        bool FindFocus(AutoFocusParameters focus_param, out double focus_pos, out LxImage cal_image);
        /// <summary>
        /// Returns a Cross and a ResolutionMarker list together in one Tuple, the same types that
        /// FindCenter and FindOutmostResolutionMarkers return separately.
        /// </summary>
        Tuple<Cross, List<ResolutionMarker>> FindAllOptical(AutoFocusParameters all_param, out double focus_pos, out LxImage cal_image);
        /// <summary>
        /// The callback receives each fiducial with its image, while the full list and a combined
        /// image come back through the out parameters.
        /// </summary>
        bool OnAutoCoreDetection(string step_id, bool from_calibration_protocol, out List<DetectedFiducial> detected_fiducials, out LxImage all_fiducials_image, Action<DetectedFiducial, LxImage> returnDetectedFiducialFunc);
        bool OnAutoFiducialJigDetection(Point3D startPos, int xCount, int zCount, double xIncrement, double zIncrement, double deviationMM,double matchingScore, out List<DetectedFiducial> detected_fiducials, out List<LxImage> detectedFidImages, Action<DetectedFiducial> returnDetectedFiducialFunc);
        bool AreDetectedCoreFiducialsValid(List<DetectedFiducial> detected_fiducials);
        /// <summary>
        /// Takes the core fiducial list as input, so the output of OnAutoCoreDetection has to exist
        /// before magnet detection can be called with it.
        /// </summary>
        bool OnAutoMagnetDetection(string step_id, bool from_calibration_protocol,bool save_images, List<DetectedFiducial> detectedCoreFiducials,out List<DetectedMagnetNotchPair> detectedMagnets, out LxImage all_magnet_image, Action<DetectedMagnetNotchPair, LxImage> returnDetectedMagnetFunc);
        bool AreDetectedCoreMagnetsValid(List<DetectedMagnetNotchPair> detected_magnets);
        /// <summary>
        /// Takes both detection lists at once, the same list types checked by
        /// AreDetectedCoreFiducialsValid and AreDetectedCoreMagnetsValid.
        /// </summary>
        bool SaveCoreCalibration(List<DetectedFiducial> detected_fiducials, List<DetectedMagnetNotchPair> detected_magnets);
        bool InvalidateCoreCalibration();
        LxImage OnMagnetCheck(int magnetIndex);
        bool OnMagnetView(int magnetIndex, bool viewBottom);
        bool OnSaveScanLine(List<ScanLine4D> scanlines);
        bool IsCoreOperationCompleted();

        /// <summary>
        /// Unlike the other detection methods, reports failure detail as text through error_msg as
        /// well as through the bool.
        /// </summary>
        bool OnAutoMagnetCartridgeDetection(bool save_images,out List<CoreMagnetCartridgePositions> detectedMagnetCartridges, out LxImage all_magnet_cartridge_image, out string error_msg, Action<CoreMagnetCartridgePositions, LxImage> returnDetectedMagnetCartridgeFunc);

        bool StartEMCWorkflow(TecEMCMode tecMode, float tempThreshold);
        /// <summary>
        /// Reports six separate results through out flags, so a caller can see which check failed
        /// and not just whether the workflow finished.
        /// </summary>
        bool IsEMCWorkflowCompleted(out bool ImageResult, out bool ClampResult, out bool StatusLEDResult, out bool SensorResult, out bool PumpResult, out bool TECResult);

        bool StartTECControl();
        bool StopTECControl();

        bool SetTemp(float mainTemp, float acTemp, float mainSpeed, float acSpeed);
        /// <summary>
        /// Accepts a CancellationToken so a caller can stop the ramp, and returns failure text
        /// through errorMessage.
        /// </summary>
        bool RampingTemp(float mainTemp, float acTemp, float threshold, float timeout, CancellationToken token, out string errorMessage);

        /// <summary>
        /// Overload for cycle-count tests; the other overload takes volume, timing and speed values
        /// instead.
        /// </summary>
        bool StartTest(FunctionalTestType testType, int cycles);
        bool StartTest(FunctionalTestType testType, int volume, int testTime, int speed, int rampDownTime, int settleTime);
        bool StartMonitor();
        bool StopMonitor(out int numberChanges);
        bool IsTestCompleted();
        bool GetTestResults(FunctionalTestType testType);

    }

    /// <summary>
    /// Housing contract; IsDoorOpen is read-only, and the display state is set through an
    /// LEDColorType value.
    /// </summary>
    public interface IHousingLx 
    {
        bool IsInitialized { get; }
        bool IsDoorOpen { get; }

        void SetModuleData(HousingModuleData moduleData);
        bool Initialize();
        bool Close();
        bool Home();             
        bool TurnOnEnclosureFan();
        bool TurnOffEnclosureFan();

        bool SetDisplayState(LEDColorType colorType);
    }

    /// <summary>
    /// Imaging contract, configured through ImagingModuleData; scan methods are keyed by a step ID
    /// string, and IsScanCompleted and IsImageProcessingCompleted are separate queries.
    /// </summary>
    public interface IImagingLx 
    {
        bool IsInitialized { get; }

        void SetupModuleData(ImagingModuleData imagingData);
        bool Initialize();
        bool Close();
        bool Home();
        bool HomeXYZStage();
        bool Update(CartridgeConfig config, ExperimentType exp_type);
        bool InitializeRun(List<ChannelImagingModes> channelImagingModes);
        void UpdatePixelResolution(double pixel_resolution);

        bool MoveToReadyPosition();
        bool MoveToPosition(bool isDeviceCoordinate, Point3D pos);
        bool SetExposure(string modeName, int exposureTime);
        bool PreScanSepChannel(string stepID);
        bool ResumeScanSepChannel(string stepID);
        /// <summary>
        /// zPositions pairs a string with a double for each entry, given along with numImages and
        /// zInterval.
        /// </summary>
        bool ScanSepChannelIn3D(string stepID, int numImages, double zInterval, List<Tuple<string, double>> zPositions);
        bool LevitationScanSepChannel(string stepID, ScanType scan_type, CartridgeScanIntervals scan_intervals, int last_scan_index);
        bool SampleFlowScanSepChannel(string stepID, double scan_duration, double scan_interval, bool brightfield_only, int channel, double max_expfactor);
        bool ResetScan();
        bool IsScanCompleted();
        bool IsImageProcessingCompleted();
    }

    /// <summary>
    /// Explicit values fix each step's integer, with Dispense set to -1 so it sorts before Load at
    /// 0.
    /// </summary>
    public enum SampleStep
    {
        Dispense = -1,
        Load = 0,
        Advance = 1,
        FlowAndCollection = 2,
        IndividualChannelFlowAndCollection = 3,     
        FlowOnly = 4
    }

    /// <summary>
    /// Sample processor contract with cartridge clamp state, thermal protocol runners and sample
    /// load, advance and flow operations.
    /// </summary>
    public interface ISampleProcessorLx
    {
        bool IsInitialized { get; }
        bool IsBusy { get; }

        bool IsCartridgeClamped { get; }
        bool IsCartridgeUnclamped { get; }
        bool IsCartridgePresent { get; }

        bool TemperatureEnabled { get; }
        ThermalControl ThermalControlUnit { get; }

        bool Initialize();
        bool Close();
        bool Home();

        bool HomePump();

        // Cartridge-based sample operations
        bool Update(CartridgeConfig cartridge);
        bool ClampCartidge();
        bool UnclampCartidge();
        /// <summary>
        /// numberOfChanels may be left out, in which case -1 is passed.
        /// </summary>
        double GetSampleStepDuration(SampleStep step, SampleLoadModulation loadModulation, SampleFlowModulation flowModulation, int numberOfChanels = -1);

        // Thermal protocol-based operations
        double GetWaitTemperatureDuration(Temperature protocolTemperature);
        double GetConditioningDuration(Temperature protocolTemperature);
        double GetPreCollectionDuration(Temperature protocolTemperature);
        double GetWaitTemperatureMaxDuration(Temperature protocolTemperature);

        bool RunControlProtocol(Temperature protocolTemperature);
        bool RunPreCollectionProtocol(Temperature protocolTemperature);
        bool RunConditioningProtocol(Temperature protocolTemperature);
        bool RunPostRunProtocol(Temperature protocolTemperature, bool resumeOnly, bool useSystemPostRun);
        /// <summary>
        /// Returns an ExecutedTemperatureControlProtocol instead of a bool, handing the stopped
        /// protocol's record back to the caller.
        /// </summary>
        ExecutedTemperatureControlProtocol StopCurrThermalProtocol();
        /// <summary>
        /// Reports through out parameters whether the target was reached, the time it took, and the
        /// deviation, alongside the bool result.
        /// </summary>
        bool IsProtocolTemperatureWaitCompleted(out bool reached, out double timeToReach, out bool reachedWithinAllowableDeviation, out double temperatureDeviation);
        bool IsCurrPostRunProtocolCompleted();

        string GetSampleStepDescription(SampleStep step, int numberOfChanels = -1);
        bool LoadSamples(SampleLoadModulation modulation);
        /// <summary>
        /// Overload that restricts loading to the listed channels; the other overload has no
        /// channel list.
        /// </summary>
        bool LoadSamples(List<int> channels, SampleLoadModulation modulation);
        bool Levitation();
        bool AdvanceSamples();
        /// <summary>
        /// Channel-list overload of AdvanceSamples, matching the pattern of LoadSamples.
        /// </summary>
        bool AdvanceSamples(List<int> channels);
        /// <summary>
        /// Flow takes an explicit channel list and a splitline value and has no overload without
        /// channels.
        /// </summary>
        bool FlowSamples(List<int> channels, double splitline, SampleFlowModulation modulation);

        bool Abort();
    }
    #endregion ControlInterface
}
