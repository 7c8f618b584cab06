using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace BranoTro.Common.DataModel
{
    /// <summary>
    /// Event kinds saved in thermal step logs; the JSON holds the EnumMember string, so the strings
    /// must stay unchanged to read older logs.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ThermalStepEventType
    {
        [EnumMember(Value = "StepStarted")]
        StepStarted,
        StartOfStep = StepStarted,
        StepStart = StepStarted,
        [EnumMember(Value = "SetControlTemperature")]
        SetControlTemperature,
        ControlTemperatureSet = SetControlTemperature,
        [EnumMember(Value = "AdjustControlTemperature")]
        AdjustControlTemperature,
        ControlTemperatureAdjusted = AdjustControlTemperature,
        [EnumMember(Value = "ControlTemperatureReached")]
        ControlTemperatureReached,
        [EnumMember(Value = "HeatSinkTemperatureReached")]
        HeatSinkTemperatureReached,
        HeatSinkReady = HeatSinkTemperatureReached,
        [EnumMember(Value = "SetFanSpeed")]
        SetFanSpeed,
        FanSet = SetFanSpeed,
        [EnumMember(Value = "AdjustFanSpeed")]
        AdjustFanSpeed,
        FanAdjusted = AdjustFanSpeed,
        /// <summary>
        /// The ExceedMaxWait values record that waiting ended at its time limit and the step went
        /// on without the condition being met.
        /// </summary>
        [EnumMember(Value = "ExceedMaxWaitControlTemperationDurationAndStopWaiting")]
        ExceedMaxWaitControlTemperationDurationAndStopWaiting,
        WaitTemperatureTimeout = ExceedMaxWaitControlTemperationDurationAndStopWaiting,
        [EnumMember(Value = "ExceedMaxWaitHeatSinkTemperationDurationAndStopWaiting")]
        ExceedMaxWaitHeatSinkTemperationDurationAndStopWaiting,
        HeatSinkReadyTimeout = ExceedMaxWaitHeatSinkTemperationDurationAndStopWaiting,
        [EnumMember(Value = "ProtocolCanceled")]
        ProtocolCanceled,
        WaitTemperatureCanceled = ProtocolCanceled,
        [EnumMember(Value = "ProtocolAbortedAsSpecified")]
        ProtocolAbortedAsSpecified,
        AbortTemperatureWait = ProtocolAbortedAsSpecified,
        [EnumMember(Value = "HoldTimeCompleted")]
        HoldTimeCompleted,
        HoldEnd = HoldTimeCompleted,
        ObservationInterval = HoldTimeCompleted,
        [EnumMember(Value = "IsStepCompleted")]
        IsStepCompleted,
        StepComplete = IsStepCompleted,
        [EnumMember(Value = "IsProtocolCompleted")]
        IsProtocolCompleted,
        ProtocolComplete = IsProtocolCompleted,
        [EnumMember(Value = "SetRampRate")]
        SetRampRate,
        [EnumMember(Value = "ControlHeatSinkTemperatureAgreed")]
        ControlHeatSinkTemperatureAgreed,
        ControlTemperatureMatchesHeatSink = ControlHeatSinkTemperatureAgreed,
        [EnumMember(Value = "ExceedMaxWaitControlHeatSinkTemperatureToAgreeAndStopWaiting")]
        ExceedMaxWaitControlHeatSinkTemperatureToAgreeAndStopWaiting,
        ControlTemperatureMatchesHeatSinkTimeout = ExceedMaxWaitControlHeatSinkTemperatureToAgreeAndStopWaiting,
        [EnumMember(Value = "FanSpeedReached")]
        FanSpeedReached,
        FanReady = FanSpeedReached,
        [EnumMember(Value = "ExceedMaxWaitFanSpeedAndStopWaiting")]
        ExceedMaxWaitFanSpeedAndStopWaiting,
        FanReadyTimeout = ExceedMaxWaitFanSpeedAndStopWaiting,
        /// <summary>
        /// The Log values are periodic records made while waiting or holding, not changes of state.
        /// </summary>
        [EnumMember(Value = "WaitForReachingObjectTemperatureLog")]
        WaitForReachingObjectTemperatureLog,
        DataLog = WaitForReachingObjectTemperatureLog,
        [EnumMember(Value = "WaitForReachingHeatsinkTemperatureLog")]
        WaitForReachingHeatsinkTemperatureLog,
        DataLogHeatSink = WaitForReachingHeatsinkTemperatureLog,
        [EnumMember(Value = "Errored")]
        Errored,
        ErrorSystem = Errored,
        [EnumMember(Value = "HoldTemperatureLog")]
        HoldTemperatureLog,
        DataLogHold = HoldTemperatureLog,
    }
}
