/*
 * Declares the low-level commands a TEC device driver offers: opening and closing a named serial
 * port, initializing the device system from a list of devices, resetting a device, and reading or
 * writing integer, single and double parameters. Each parameter is addressed by a device address,
 * a 16-bit parameter id and a one-byte instance.
 */
using BrineTo.DataModel;
using System;
using System.Collections.Generic;
namespace BranoTro.TecTemperature
{
    /// <summary>  /// Implementation of a Temperature Control  /// </summary>
    public interface ITecDeviceCommand
    {
        bool InitializeCOM(string ComName);
        bool CloseCOM();
        bool InitializeSystem(List<TemperatureControlDevice> temperatureControlDevices);
        bool ResetDevice(byte? address);
        string GetStatusString(int status);
        string ReadIfString();

        int ReadIntValue(byte address, UInt16 parameterId, byte parameterInst);
        void WriteIntValue(byte address, UInt16 parameterId, byte parameterInst, int value);
        Single ReadFloatValue(byte address, UInt16 parameterId, byte parameterInst);
        void WriteFloatValue(byte address, UInt16 parameterId, byte parameterInst, Single value);
        double ReadDoubleValue(byte address, UInt16 parameterId, byte parameterInst);
        void WriteDoubleValue(byte address, UInt16 parameterId, byte parameterInst, double value);
        /// <summary>
        /// Returns the lower and upper bound of the parameter through the two out arguments rather
        /// than as a return value.
        /// </summary>
        void GetLimits(byte? address, UInt16 parameterId, byte parameterInst, out double min, out double max);

    }
}
