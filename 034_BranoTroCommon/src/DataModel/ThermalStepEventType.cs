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
        [EnumMember(Value = "SetControlTemperature")]
        SetControlTemperature,
        [EnumMember(Value = "AdjustControlTemperature")]
        AdjustControlTemperature,
        [EnumMember(Value = "ControlTemperatureReached")]
        ControlTemperatureReached,
        [EnumMember(Value = "HeatSinkTemperatureReached")]
        HeatSinkTemperatureReached,
        [EnumMember(Value = "SetFanSpeed")]
        SetFanSpeed,
        [EnumMember(Value = "AdjustFanSpeed")]
        AdjustFanSpeed,
        /// <summary>
        /// The ExceedMaxWait values record that waiting ended at its time limit and the step went
        /// on without the condition being met.
        /// </summary>
        [EnumMember(Value = "ExceedMaxWaitControlTemperationDurationAndStopWaiting")]
        ExceedMaxWaitControlTemperationDurationAndStopWaiting,
        [EnumMember(Value = "ExceedMaxWaitHeatSinkTemperationDurationAndStopWaiting")]
        ExceedMaxWaitHeatSinkTemperationDurationAndStopWaiting,
        [EnumMember(Value = "ProtocolCanceled")]
        ProtocolCanceled,
        [EnumMember(Value = "ProtocolAbortedAsSpecified")]
        ProtocolAbortedAsSpecified,
        [EnumMember(Value = "HoldTimeCompleted")]
        HoldTimeCompleted,
        [EnumMember(Value = "IsStepCompleted")]
        IsStepCompleted,
        [EnumMember(Value = "IsProtocolCompleted")]
        IsProtocolCompleted,
        [EnumMember(Value = "SetRampRate")]
        SetRampRate,
        [EnumMember(Value = "ControlHeatSinkTemperatureAgreed")]
        ControlHeatSinkTemperatureAgreed,
        [EnumMember(Value = "ExceedMaxWaitControlHeatSinkTemperatureToAgreeAndStopWaiting")]
        ExceedMaxWaitControlHeatSinkTemperatureToAgreeAndStopWaiting,
        [EnumMember(Value = "FanSpeedReached")]
        FanSpeedReached,
        [EnumMember(Value = "ExceedMaxWaitFanSpeedAndStopWaiting")]
        ExceedMaxWaitFanSpeedAndStopWaiting,
        /// <summary>
        /// The Log values are periodic records made while waiting or holding, not changes of state.
        /// </summary>
        [EnumMember(Value = "WaitForReachingObjectTemperatureLog")]
        WaitForReachingObjectTemperatureLog,
        [EnumMember(Value = "WaitForReachingHeatsinkTemperatureLog")]
        WaitForReachingHeatsinkTemperatureLog,
        [EnumMember(Value = "Errored")]
        Errored,
        [EnumMember(Value = "HoldTemperatureLog")]
        HoldTemperatureLog
    }
}
