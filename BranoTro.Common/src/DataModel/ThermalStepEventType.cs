/*
 * Lists the kinds of event recorded for a thermal step, each written through
 * FormerNamesEnumConverter as its EnumMember string, with FormerNames attributes holding older
 * strings for most values. The values cover step and protocol milestones, setpoint changes,
 * conditions being reached, the ExceedMaxWait values for waits that ran out, cancel, abort and
 * error events, and periodic log records.
 */
using BranoTro.Common.Attributes;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace BranoTro.Common.DataModel
{
    /// <summary>
    /// Event kinds saved in thermal step logs; the JSON holds the EnumMember string, so the strings
    /// must stay unchanged to read older logs.
    /// </summary>
    [JsonConverter(typeof(FormerNamesEnumConverter))]
    public enum ThermalStepEventType
    {
        /// <summary>
        /// Numbers are implicit, running from StepStarted at 0 to HoldTemperatureLog at 22, so
        /// inserting a value partway down shifts the number of every value after it wherever code
        /// casts or compares them.
        /// </summary>
        [FormerNames("StartOfStep", "StepStart")]
        [EnumMember(Value = "StepStarted")]
        StepStarted,
        [FormerNames("ControlTemperatureSet")]
        [EnumMember(Value = "SetControlTemperature")]
        SetControlTemperature,
        [FormerNames("ControlTemperatureAdjusted")]
        [EnumMember(Value = "AdjustControlTemperature")]
        AdjustControlTemperature,
        [EnumMember(Value = "ControlTemperatureReached")]
        ControlTemperatureReached,
        /// <summary>
        /// Each reached or agreed event has a matching ExceedMaxWait value for the same wait, so
        /// heat sink temperature, control and heat sink agreement and fan speed each have both
        /// outcomes.
        /// </summary>
        [FormerNames("HeatSinkReady")]
        [EnumMember(Value = "HeatSinkTemperatureReached")]
        HeatSinkTemperatureReached,
        [FormerNames("FanSet")]
        [EnumMember(Value = "SetFanSpeed")]
        SetFanSpeed,
        [FormerNames("FanAdjusted")]
        [EnumMember(Value = "AdjustFanSpeed")]
        AdjustFanSpeed,
        /// <summary>
        /// The ExceedMaxWait values record that waiting ended at its time limit and the step went
        /// on without the condition being met.
        /// </summary>
        [FormerNames("WaitTemperatureTimeout")]
        [EnumMember(Value = "ExceedMaxWaitControlTemperationDurationAndStopWaiting")]
        ExceedMaxWaitControlTemperationDurationAndStopWaiting,
        [FormerNames("HeatSinkReadyTimeout")]
        [EnumMember(Value = "ExceedMaxWaitHeatSinkTemperationDurationAndStopWaiting")]
        ExceedMaxWaitHeatSinkTemperationDurationAndStopWaiting,
        [FormerNames("WaitTemperatureCanceled")]
        [EnumMember(Value = "ProtocolCanceled")]
        ProtocolCanceled,
        [FormerNames("AbortTemperatureWait")]
        [EnumMember(Value = "ProtocolAbortedAsSpecified")]
        ProtocolAbortedAsSpecified,
        /// <summary>
        /// Two older strings, HoldEnd and ObservationInterval, both belong to HoldTimeCompleted.
        /// </summary>
        [FormerNames("HoldEnd", "ObservationInterval")]
        [EnumMember(Value = "HoldTimeCompleted")]
        HoldTimeCompleted,
        /// <summary>
        /// The Is prefix appears only in the current strings; the older StepComplete and
        /// ProtocolComplete are kept as FormerNames.
        /// </summary>
        [FormerNames("StepComplete")]
        [EnumMember(Value = "IsStepCompleted")]
        IsStepCompleted,
        [FormerNames("ProtocolComplete")]
        [EnumMember(Value = "IsProtocolCompleted")]
        IsProtocolCompleted,
        [EnumMember(Value = "SetRampRate")]
        SetRampRate,
        [FormerNames("ControlTemperatureMatchesHeatSink")]
        [EnumMember(Value = "ControlHeatSinkTemperatureAgreed")]
        ControlHeatSinkTemperatureAgreed,
        [FormerNames("ControlTemperatureMatchesHeatSinkTimeout")]
        [EnumMember(Value = "ExceedMaxWaitControlHeatSinkTemperatureToAgreeAndStopWaiting")]
        ExceedMaxWaitControlHeatSinkTemperatureToAgreeAndStopWaiting,
        [FormerNames("FanReady")]
        [EnumMember(Value = "FanSpeedReached")]
        FanSpeedReached,
        [FormerNames("FanReadyTimeout")]
        [EnumMember(Value = "ExceedMaxWaitFanSpeedAndStopWaiting")]
        ExceedMaxWaitFanSpeedAndStopWaiting,
        /// <summary>
        /// The Log values are periodic records made while waiting or holding, not changes of state.
        /// </summary>
        [FormerNames("DataLog")]
        [EnumMember(Value = "WaitForReachingObjectTemperatureLog")]
        WaitForReachingObjectTemperatureLog,
        [FormerNames("DataLogHeatSink")]
        [EnumMember(Value = "WaitForReachingHeatsinkTemperatureLog")]
        WaitForReachingHeatsinkTemperatureLog,
        /// <summary>
        /// Errored sits between the log values, so those are not one numeric range: the Log values
        /// are 19, 20 and 22.
        /// </summary>
        [FormerNames("ErrorSystem")]
        [EnumMember(Value = "Errored")]
        Errored,
        [FormerNames("DataLogHold")]
        [EnumMember(Value = "HoldTemperatureLog")]
        HoldTemperatureLog,
    }
}
