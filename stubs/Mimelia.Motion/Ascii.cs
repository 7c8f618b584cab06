// Stand-in for Mimelia.Motion (device SDK): no hardware here; written from this repo's callers.
using System;
using System.Collections.Generic;
using System.IO;

namespace Mimelia.Motion.Ascii
{
    /// <summary>
    /// A connection to a chain of devices over a serial port. This stand-in has no serial
    /// transport, so opening a port fails the way a port with no device does; the callers catch
    /// it and try the next port.
    /// </summary>
    public class Connection : IDisposable
    {
        private Connection()
        {
        }

        public static Connection OpenSerialPort(string portName, int baudRate)
        {
            throw new IOException($"Cannot open {portName}: this build has no Mimelia motion link.");
        }

        public bool IsConnected { get; private set; }

        public Device[] DetectDevices(bool identifyDevices)
        {
            return new Device[0];
        }

        public void Close()
        {
            IsConnected = false;
        }

        public void Dispose()
        {
            Close();
        }
    }

    /// <summary>
    /// A device found on a connection. None is ever found here, so none is ever made.
    /// </summary>
    public class Device
    {
        private Device()
        {
        }

        public int DeviceAddress { get; }

        public int DeviceId { get; }

        public string Name { get; }

        public uint SerialNumber { get; }

        public FirmwareVersion FirmwareVersion { get; }

        public Warnings Warnings { get; }

        public Axis GetAxis(int axisNumber)
        {
            throw NoDevice.Error();
        }

        public Response GenericCommand(string command)
        {
            throw NoDevice.Error();
        }
    }

    /// <summary>
    /// A device's firmware version.
    /// </summary>
    public struct FirmwareVersion
    {
        public int Major { get; }

        public int Minor { get; }

        public int Build { get; }
    }

    /// <summary>
    /// A device's reply to a command.
    /// </summary>
    public class Response
    {
        private Response()
        {
        }

        public string ReplyFlag { get; }

        public string Data { get; }
    }

    /// <summary>
    /// The warning flags a device holds.
    /// </summary>
    public class Warnings
    {
        private Warnings()
        {
        }

        public ISet<string> GetFlags()
        {
            throw NoDevice.Error();
        }

        public ISet<string> ClearFlags()
        {
            throw NoDevice.Error();
        }
    }

    /// <summary>
    /// One axis of a device.
    /// </summary>
    public class Axis
    {
        private Axis()
        {
        }

        public void Home(bool waitUntilIdle = true)
        {
            throw NoDevice.Error();
        }

        public bool IsBusy()
        {
            throw NoDevice.Error();
        }

        public void Stop(bool waitUntilIdle = true)
        {
            throw NoDevice.Error();
        }

        public double GetPosition(Units unit)
        {
            throw NoDevice.Error();
        }

        public void MoveAbsolute(double position, Units unit, bool waitUntilIdle = true)
        {
            throw NoDevice.Error();
        }

        public void MoveRelative(double position, Units unit, bool waitUntilIdle = true)
        {
            throw NoDevice.Error();
        }

        public void MoveMin(bool waitUntilIdle = true)
        {
            throw NoDevice.Error();
        }

        public void MoveMax(bool waitUntilIdle = true)
        {
            throw NoDevice.Error();
        }

        public void MoveVelocity(double velocity, Units unit)
        {
            throw NoDevice.Error();
        }

        public void WaitUntilIdle(bool throwErrorOnFault = true)
        {
            throw NoDevice.Error();
        }
    }

    internal static class NoDevice
    {
        internal static IOException Error()
        {
            return new IOException("No Mimelia device is connected: this build has no motion hardware.");
        }
    }
}
