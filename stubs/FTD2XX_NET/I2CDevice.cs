// Stand-in for FTDI FTD2XX_NET (device SDK): no hardware here; written from this repo's callers.
// BranoTro.FTDI FtdiDevice uses the wrapper's FTDI class under the name I2CDevice, unqualified in namespace BranoTro.FTDI.
using System;

namespace BranoTro.FTDI
{
    /// <summary>
    /// The D2XX device wrapper. No FTDI adapter is attached here: the device count is 0, and every
    /// call that needs an open device answers FT_DEVICE_NOT_OPENED.
    /// </summary>
    public class I2CDevice
    {
        public enum FT_STATUS
        {
            FT_OK,
            FT_DEVICE_NOT_OPENED
        }

        public enum FT_DEVICE
        {
            FT_DEVICE_UNKNOWN,
            FT_DEVICE_4232H
        }

        /// <summary>
        /// Raised by the wrapper when a call is made in a state it cannot handle.
        /// </summary>
        public class FT_EXCEPTION : Exception
        {
            public FT_EXCEPTION(string message) : base(message)
            {
            }
        }

        public I2CDevice()
        {
        }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = 0;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenByIndex(uint index)
        {
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        /// <summary>
        /// Nothing is open, so closing leaves nothing open.
        /// </summary>
        public FT_STATUS Close()
        {
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceType(ref FT_DEVICE deviceType)
        {
            deviceType = FT_DEVICE.FT_DEVICE_UNKNOWN;
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS GetCOMPort(out string comPortName)
        {
            comPortName = string.Empty;
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS SetTimeouts(uint readTimeout, uint writeTimeout)
        {
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS SetLatency(byte latency)
        {
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS SetFlowControl(ushort flowControl, byte xon, byte xoff)
        {
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS SetBitMode(byte mask, byte bitMode)
        {
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS GetRxBytesAvailable(ref uint rxQueue)
        {
            rxQueue = 0;
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            numBytesRead = 0;
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS Write(byte[] dataBuffer, uint numBytesToWrite, ref uint numBytesWritten)
        {
            numBytesWritten = 0;
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS GetDriverVersion(ref uint driverVersion)
        {
            driverVersion = 0;
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        /// <summary>
        /// There is no D2XX library behind this wrapper, so no version is reported.
        /// </summary>
        public FT_STATUS GetLibraryVersion(ref uint libraryVersion)
        {
            libraryVersion = 0;
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }
    }
}
