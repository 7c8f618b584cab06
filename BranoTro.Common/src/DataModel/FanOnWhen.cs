/*
 * Enum of conditions for switching a fan, with paired aliases sharing a value: Immediately is 1,
 * IfMeetTemperature 2, IfMeetHeatSinkTemperature 3, and PreviousToTarget ends at 7.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;

namespace BranoTro.Common.DataModel
{
    public enum FanOnWhen
    {
        Never,
        Immediate,
        Immediately = Immediate,
        WhenTemperatureReady,
        IfMeetTemperature = WhenTemperatureReady,
        ChanegFanSpeedWhenHeatSinkTemperatureReady,
        IfMeetHeatSinkTemperature = ChanegFanSpeedWhenHeatSinkTemperatureReady,
        NoChange,
        IfMeetAgreedTemperature = NoChange + 1,
        CurrentToTarget = IfMeetAgreedTemperature + 1,
        PreviousToTarget = CurrentToTarget + 1,
    }
}
