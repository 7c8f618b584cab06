// Stand-in for NI-DAQmx .NET (device SDK): no hardware here; written from this repo's callers.
using System;

namespace NationalInstruments.DAQmx
{
    /// <summary>
    /// The local DAQmx system. No device is installed here: the device list is empty. Loading a
    /// device by name still gives an object whose Reset does nothing, because the simulated NI
    /// driver loads and resets "Dev1" and must not fail.
    /// </summary>
    public class DaqSystem
    {
        private static readonly DaqSystem s_local = new DaqSystem();

        private DaqSystem()
        {
        }

        public static DaqSystem Local => s_local;

        public string[] Devices => new string[0];

        public Device LoadDevice(string deviceName)
        {
            return new Device(deviceName);
        }

        internal static InvalidOperationException NoDevice()
        {
            return new InvalidOperationException("No NI-DAQmx device is installed: this build has no DAQ hardware.");
        }
    }

    /// <summary>
    /// A device loaded by name. Nothing is behind it here, so it reports no identity (serial
    /// number 0, empty product type, no analog inputs) and counts as simulated.
    /// </summary>
    public class Device
    {
        internal Device(string deviceName)
        {
            DeviceID = deviceName;
        }

        internal string DeviceID { get; }

        public long SerialNumber => 0;

        public string ProductType => string.Empty;

        public int ProductNumber => 0;

        public bool IsSimulated => true;

        public string[] AIPhysicalChannels => new string[0];

        public void Reset()
        {
        }
    }
}
