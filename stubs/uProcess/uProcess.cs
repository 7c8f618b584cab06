// Stand-in for LabSmith uProcess (device SDK): no hardware here; written from this repo's callers.
using System;

namespace uProcess
{
    /// <summary>
    /// The EIB interface that connects the PC to the uProcess bus. There is no interface here, so
    /// connecting fails with a non-zero status and a scan finds no devices.
    /// </summary>
    public unsafe class MInterface
    {
        /// <summary>
        /// The status InitConnection returns when no interface answers on the port.
        /// </summary>
        private const int NoInterfaceStatus = -1;

        public MInterface()
        {
        }

        /// <summary>
        /// Returns 0 once connected; otherwise the failure status.
        /// </summary>
        public int InitConnection(int comPortNumber)
        {
            return NoInterfaceStatus;
        }

        public void CloseConnection()
        {
        }

        /// <summary>
        /// Returns the number of devices found and points the two outputs at their bus addresses
        /// and device types: none here.
        /// </summary>
        public int CmdScanForDevices(byte** busAddresses, byte** busDevices)
        {
            *busAddresses = null;
            *busDevices = null;
            return 0;
        }

        public M4AM New4AM(byte busAddress)
        {
            return new M4AM(busAddress);
        }
    }

    /// <summary>
    /// A 4AM analog-sensor hub at a bus address. With no bus behind it, its status never answers.
    /// </summary>
    public class M4AM
    {
        private readonly byte _busAddress;

        internal M4AM(byte busAddress)
        {
            _busAddress = busAddress;
        }

        /// <summary>
        /// Asks the hub for its status; false when it does not answer.
        /// </summary>
        public bool CmdGetStatus()
        {
            return false;
        }

        /// <summary>
        /// The sensor on channel 1-4 of the hub.
        /// </summary>
        public MSensor GetSensor(int channel)
        {
            return new MSensor();
        }
    }

    /// <summary>
    /// A sensor on a hub channel. No reading has arrived from a hub here, so its value is NaN.
    /// </summary>
    public class MSensor
    {
        internal MSensor()
        {
        }

        public double GetDispValue()
        {
            return double.NaN;
        }
    }
}
