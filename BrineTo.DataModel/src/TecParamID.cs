/*
 * Gives TEC controller parameters ushort IDs from 101 to 6221, grouped by thousands. The later
 * names are aliases that resolve to the same numbers, so either name sends the same ID.
 */
namespace BrineTo.DataModel
{
    /// <summary>
    /// Explicit numbers that must match the controller's parameter IDs; order in the list does not
    /// matter, as OperatingMode and RampRate show.
    /// </summary>
    public enum TecParamID : ushort
    {
        /// <summary>
        /// Every member has an explicit number. A member added here without one would take the
        /// previous value plus one, for example 106 after ErrorNumber.
        /// </summary>
        HardwareVersion = 101,
        SerialNumber = 102,
        FirmwareVersion = 103,
        DriverStatus = 104,
        ErrorNumber = 105,

        CurrentObjectTemperature = 1000,
        CurrentSinkTemperature = 1001,
        TargetObjectTemperature = 1010,
        ActualOutputCurrent = 1020,
        ActualOutputVoltage = 1021,
        ActualFanSpeed = 1102,
        TemperatureIsStable = 1200,

        OperatingMode = 2040,
        InputSelection = 2000,
        OutputStageEnableStatus = 2010,
        CurrentLimit = 2030,
        VoltageLimit = 2031,
        CurrentErrorThreshold = 2032,
        VoltageErrorThreshold = 2033,

        NominalTemperatureTargetObjectTemp = 3000,
        FanControlEnableStatus = 6200,
        MinFanSpeed = 6220,
        MaxFanSpeed = 6221,
        /// <summary>
        /// RampRate is 3003 even though it sits after the 6200 block. The underlying ushort limits
        /// any new ID to 65535.
        /// </summary>
        RampRate = 3003,
        // Names used by SimulatedTecTemperature.
        PID_DEVICE_SERIAL_NUMBER = SerialNumber,
        STATUS_MESSAGE = DriverStatus,
        ERROR_MESSAGE = ErrorNumber,
        PID_ACTUAL_TEMPERATURE = CurrentObjectTemperature,
        PID_SINK_TEMPERATURE = CurrentSinkTemperature,
        PID_ACTUAL_OUTPUT_CURRENT = ActualOutputCurrent,
        PID_ACTUAL_OUTPUT_VOLTAGE = ActualOutputVoltage,
        PID_FAN_SPEED = ActualFanSpeed,
        TEMPERATURE_STABLE = TemperatureIsStable,
        PID_COOLER = OutputStageEnableStatus,
        FAN_MODE = FanControlEnableStatus,
        /// <summary>
        /// SET1 and SET2 resolve to MinFanSpeed 6220 and MaxFanSpeed 6221.
        /// </summary>
        PID_FAN_SPEED_SET1 = MinFanSpeed,
        PID_FAN_SPEED_SET2 = MaxFanSpeed,
    }
}
