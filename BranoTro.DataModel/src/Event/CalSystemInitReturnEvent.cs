using BranoTro.Common;
using BrineTo.DataModel;
using Prism.Events;
using System;

namespace BranoTro.DataModel.Event
{
    /// <summary>
    /// notification of cal system result
    /// </summary>
    public class CalSystemInitReturnEvent : PubSubEvent<(bool success,
        CalibrateType calType,
        ScanPoint4D scanPointFocus)>
    {
    }

    /// <summary>
    /// Carries the success flag and an error text for the focus test.
    /// </summary>
    public class FocusTestReturnEvent : PubSubEvent<(bool success,
        string error)>
    {
    }

    /// <summary>
    /// Published when the focus stack capture ends; the flag carries success.
    /// </summary>
    public class FocusStackCompleteEvent : PubSubEvent<bool>
    {

    }

    public class FiducialJigStackCompleteEvent : PubSubEvent<bool>
    {

    }

    /// <summary>
    /// notification of calMonitoring start result
    /// </summary>
    public class CalMonitoringStartReturnEvent : PubSubEvent<bool>
    {
    }

    /// <summary>
    /// The int carries the monitoring change count returned by the inquiry.
    /// </summary>
    public class CalMonitoringChangeInquiryReturnEvent : PubSubEvent<int>
    {
    }

    /// <summary>
    /// notification of calMonitoring stop result
    /// </summary>
    public class CalMonitoringStopReturnEvent : PubSubEvent<(bool, int)>
    {
    }

    /// <summary>
    /// notification of EMC start result
    /// </summary> 
    public class EMCStartReturnEvent : PubSubEvent<Object>
    {
    }

    /// <summary>
    /// Result of starting the TEC step in EMC, with an error text on failure.
    /// </summary>
    public class EMCTecStartReturnEvent : PubSubEvent<(bool success,
        string error)>
    {
    }

    public class EMCTecReachTempReturnEvent : PubSubEvent<(bool success,
        string error)>
    {
    }

    /// <summary>
    /// notification of functionaltest start result
    /// </summary> 
    public class TestStartReturnEvent : PubSubEvent<Object>
    {
    }

    /// <summary>
    /// Reports the test cycle count as an int.
    /// </summary>
    public class TestCycleInquiryReturnEvent : PubSubEvent<int>
    {
    }

    /// <summary>
    /// notification of functional test completed result
    /// </summary> 
    public class TestCompletedReturnEvent : PubSubEvent<(bool success,
        FunctionalTestType type)>
    {
    }

    /// <summary>
    /// Seven unnamed flags; meaning depends only on position, so publisher and subscriber must keep
    /// the same order.
    /// </summary>
    public class EMCCompletedEvent : PubSubEvent<(bool,
        bool,
        bool,
        bool,
        bool,
        bool,
        bool)>
    {
    }

    /// <summary>
    /// notification of HomeSystem result
    /// </summary> 
    public class HomeSystemReturnEvent : PubSubEvent<bool>
    {
    }

    /// <summary>
    /// Cartridge Init return
    /// </summary>
    public class CartridgeInitReturnEvent : PubSubEvent<object>
    {

    }

    /// <summary>
    /// door Init return
    /// </summary>
    public class DoorInitReturnEvent : PubSubEvent<object>
    {

    }


    /// <summary>
    /// The state value is meaningful only when success is true.
    /// </summary>
    public class DoorStateReturnEvent : PubSubEvent<(bool success, DoorState state)>
    {

    }

    public class CartridgeStateReturnEvent : PubSubEvent<(bool success, CartridgeState state)>
    {

    }

    /// <summary>
    /// notification of auto focus result
    /// </summary> 
    public class AutoFocusReturnEvent : PubSubEvent<(bool success,
        CalibrateType calType,
        float focusPosition,
        LxImage fullImage)>
    {
    }

    /// <summary>
    /// Two curves keyed by double; the payload gives no units.
    /// </summary>
    public class AutoFocusScoresReturnEvent : PubSubEvent<(bool success,
        System.Collections.Generic.Dictionary<double, double> focusScores,
        System.Collections.Generic.Dictionary<double, double> normalizedFocusScores)>
    {
    }

    /// <summary>
    /// Carries a single detected fiducial, unlike DetectedFiducialListReturnEvent, which carries a
    /// list.
    /// </summary>
    public class DetectedFiducialReturnEvent : PubSubEvent<(DetectedFiducial fiducialCoord,
        CalibrateType type)>
    {
    }

    public class DetectedFiducialListReturnEvent : PubSubEvent<(bool success,
        System.Collections.Generic.List<DetectedFiducial> fiducialCoordList,
        CalibrateType type)>
    {
    }

    public class UniformityMetricsReturnEvent : PubSubEvent<OpticalUniformityData>
    {
    }

    public class BackgroundUniformityMetricsReturnEvent : PubSubEvent<BackgroundUniformityData>
    {
    }

    public class SaveFlatFieldReturnEvent : PubSubEvent<ImageCorrectionComponent>
    {
    }

    public class CalibrationParametersReturnEvent : PubSubEvent<CalAutoParameters>
    {
    }

    /// <summary>
    /// The first value is a single pair; the list holds all the detected pairs.
    /// </summary>
    public class CalibrationMagnetReturnEvent : PubSubEvent<(DetectedMagnetNotchPair, System.Collections.Generic.List<DetectedMagnetNotchPair>)>
    {
    }

    public class ViewMagnetReturnEvent : PubSubEvent<(DetectedMagnetNotchPair, bool)>
    {
    }

    /// <summary>
    /// The trailing string member has no name, so its meaning is set by the publisher.
    /// </summary>
    public class CalibrationMagnetCartridgeReturnEvent : PubSubEvent<(CoreMagnetCartridgePositions, System.Collections.Generic.List<CoreMagnetCartridgePositions>, string)>
    {
    }

    /// <summary>
    /// notification of calibration results error
    /// </summary> 
    public class SolmetoCalResultsErrorEvent : PubSubEvent<String>
    {
    }

    /// <summary>
    /// notification that an instrument changed order
    /// </summary>
    public class InstrumentOrderChangedEvent :
        PubSubEvent<Guid> //Instrument ID
    {
    }

    /// <summary>
    /// notification that an instrument has started an experiment
    /// </summary>
    public class StartExperimentEvent :
        PubSubEvent<Guid> //Instrument ID
    {
    }

    /// <summary>
    /// notification of instrument disconnected
    /// </summary>
    public class InstrumentDisconnectedEvent :
        PubSubEvent<Guid> //Instrument ID
    {
    }

    /// <summary>
    /// notify that user settings were changed for an instrument
    /// </summary>
    public class InstrumentUserSettingsUpdatedEvent :
        PubSubEvent<Guid> //Instrument ID
    {
    }

    /// <summary>
    /// notify Experiment Log Screen changed (Instruments, baseline, experiment logged)
    /// </summary>
    public class ExperimentLogChangedEvent :
        PubSubEvent<bool>
    {
    }


    /// <summary>
    /// notification of light source Init return
    /// </summary>
    public class LightsourceInitReturnEvent : PubSubEvent<object>
    {

    }


    /// <summary>
    /// notification that an instrument should be connected
    /// </summary>
    public class ConnectInstrumentEvent :
        PubSubEvent<Guid> //Instrument ID
    {
    }

    /// <summary>
    /// notify CRM to add new instrument
    /// </summary>
    public class AddNewInstrumentEvent :
        PubSubEvent<Guid> //Instrument ID
    {
    }

    /// <summary>
    /// notify OrderedInstruments screen that instruments have been enumerated and it may be populated
    /// </summary>
    public class InstrumentConfigurationReturnEvent : PubSubEvent<Object>
    {
    }

    /// <summary>
    /// LCD results carry only a success flag, except brightness and responsiveness.
    /// </summary>
    public class LCDOpenDeviceReturnEvent : PubSubEvent<bool>
    {
    }
    public class LCDCloseDeviceReturnEvent : PubSubEvent<bool>
    {
    }
    public class LCDDimDeviceReturnEvent : PubSubEvent<bool>
    {
    }
    public class LCDBrightDeviceReturnEvent : PubSubEvent<bool>
    {
    }
    /// <summary>
    /// Success flag, then the brightness percent.
    /// </summary>
    public class LCDBrightnessPercentReturnEvent : PubSubEvent<(bool, int)>
    {
    }
    public class LCDTestResponsivenessReturnEvent : PubSubEvent<(bool success, bool resp)>
    {
    }

    public class StatusLEDOpenDeviceReturnEvent : PubSubEvent<bool>
    {
    }
   
    public class TecOpenDeviceReturnEvent : PubSubEvent<bool>
    {
    }
    /// <summary>
    /// The tcmData value is meaningful only when success is true.
    /// </summary>
    public class TecDeviceDataReturnEvent : PubSubEvent<(bool success, TCMData tcmData)>
    {

    }

    /// <summary>
    /// One parameter with its float values, plus the ping time that may be null; the plural event
    /// below carries a list of these.
    /// </summary>
    public class TecReadParamReturnEvent : PubSubEvent<(bool success,
        TemperatureControlDevice tempdev,
        System.Tuple<ITecParam, float[]> res,
        DateTimeOffset? ping)>
    {
    }

    public class TecReadParamsReturnEvent : PubSubEvent<(bool success,
        TemperatureControlDevice tempdev,
        System.Collections.Generic.List<System.Tuple<ITecParam, float[]>> results,
        DateTimeOffset? ping)>
    {
    }

    /// <summary>
    /// The second value may be null, so subscribers must handle the missing case.
    /// </summary>
    public class TecRunProtocolReturnEvent : PubSubEvent<(bool,bool?)>
    {
    }
    public class TecStopProtocolReturnEvent : PubSubEvent<bool>
    {
    }


    public class TecRunProtocolCompletionReturnEvent : PubSubEvent<(bool, BranoTro.Common.DataModel.ExecutedTemperatureControlProtocol)>
    {
    }
    /// <summary>
    /// The completed step plus the list of all steps executed so far.
    /// </summary>
    public class TecRunProtocolStepCompletionReturnEvent : PubSubEvent<(bool, BranoTro.Common.DataModel.ExecutedThermalStep, System.Collections.Generic.List<BranoTro.Common.DataModel.ExecutedThermalStep>)>
    {
    }
    
    /// <summary>
    /// notification of Camera Init return
    /// </summary>
    public class CameraInitReturnEvent : PubSubEvent<object> 
    {

    }

    /// <summary>
    /// notification of CameraGetData return
    /// </summary>
    public class CameraGetDataReturnEvent : PubSubEvent<object>
    {

    }

    /// <summary>
    /// notification of ImageCapture return
    /// </summary>
    public class CameraImageCaptureReturnEvent : PubSubEvent<object>
    {

    }

    /// <summary>
    /// notification of NI Ports changed - either read or setting
    ///  data will be portdata type
    /// </summary>
    public class NIPortsReadChangedEvent : PubSubEvent<object>
    {

    }

    /// <summary>
    /// notification of NI Ports changed - either read or setting
    ///  data will be ni port data type
    /// </summary>
    public class NIPortsSettingsChangedEvent : PubSubEvent<object>
    {

    }

    /// <summary>
    /// notification that an instrument is removed
    /// </summary>
    public class RemoveInstrumentEvent :
        PubSubEvent<Guid> //Instrument ID
    {
    }

    /// <summary>
    /// The payload is the newly selected instrument's ID.
    /// </summary>
    public class SelectedInstrumentChangedEvent :
        PubSubEvent<Guid> //Instrument ID
    {

    }

    public class FocusOpenDeviceReturnEvent : PubSubEvent<bool>
    {
    }
    public class FocusMoveDeviceReturnEvent : PubSubEvent<bool>
    {
    }
    public class FocusCommandReturnEvent : PubSubEvent<bool>
    {
    }

    public class ClampOpenDeviceReturnEvent : PubSubEvent<bool>
    {
    }
    public class ClampOpenClampReturnEvent : PubSubEvent<bool>
    {
    }
    public class ClampCloseClampReturnEvent : PubSubEvent<bool>
    {
    }
    public class ClampCommandReturnEvent : PubSubEvent<bool>
    {
    }
    /// <summary>
    /// The state is meaningful only when success is true.
    /// </summary>
    public class IsClampedReturnEvent : PubSubEvent<(bool success, bool state)>
    {
    }

    public class TecanOpenDeviceReturnEvent : PubSubEvent<bool>
    {
    }
    /// <summary>
    /// Carries the pump id and outlet parsed from the aspirate reply.
    /// </summary>
    public class TecanAspirateOutletReturnEvent : PubSubEvent<(bool success, int pumpId, int pumpOutlet)>
    {

    }

    public class TecanInitPumpReturnEvent : PubSubEvent<bool>
    {
    }

    /// <summary>
    /// Non-generic event: it carries no payload.
    /// </summary>
    public class UpdateSoftwareEvent : PubSubEvent
    {

    }

    /// <summary>
    /// XYZ stage results carry only a success flag.
    /// </summary>
    public class XYZStageOpenDeviceReturnEvent : PubSubEvent<bool>
    {
    }
    public class XYZStageMovementReturnEvent : PubSubEvent<bool>
    {
    }
    public class XYZStageHomeAllReturnEvent : PubSubEvent<bool>
    {
    }
}
