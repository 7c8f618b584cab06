using BrineTo.DataModel;

namespace BranoTro.DerivedDevices
{
    /// <summary>
    /// Controller parameter numbers ThermalExecutor reads and writes, by the names it uses; the
    /// numbers are TecParamID's (the ParamID of the matching entry in the TEC parameter list).
    /// </summary>
    public static class TemperatureParams
    {
        public const ushort Temperature = (ushort)TecParamID.CurrentObjectTemperature;
        public const ushort HeatSink = (ushort)TecParamID.CurrentSinkTemperature;
        public const ushort FanCurrentRpm = (ushort)TecParamID.ActualFanSpeed;
        public const ushort OpMode = (ushort)TecParamID.OutputStageEnableStatus;
        public const ushort ControlTemperature = (ushort)TecParamID.NominalTemperatureTargetObjectTemp;
        public const ushort RampRate = (ushort)TecParamID.RampRate;
        public const ushort FanMode = (ushort)TecParamID.FanControlEnableStatus;
        public const ushort FanMinRpm = (ushort)TecParamID.MinFanSpeed;
        public const ushort FanstMaxRpm = (ushort)TecParamID.MaxFanSpeed;
    }
}
