/*
 * Drives a chain of serial motion devices through the Mimelia.Motion.Ascii library. Open loads a
 * device database file, opens the port at 115200 baud, detects the devices, and checks the first
 * one with an echo round trip. Every motion and position method acts on axis 1 of the device it is
 * given and runs under _objLock, so only one such call runs at a time. Each move first polls until
 * the axis is no longer busy and throws if it stays busy. Positions are read in millimetres with
 * up to three tries, and two methods turn device data into JSON.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using BrineTo.DataModel;
using log4net;
using BranoTro.Common;
using Mimelia.Motion.Ascii;
using System.IO;
using System.Threading;

namespace BranoTro.XYZStage
{
    /// <summary>
    /// Open must have run with at least one detected device before the methods that loop over or
    /// index _attachedDevices are called, because that array starts out null.
    /// </summary>
    public class MimeliaMotor
    {
        /// <summary>
        /// Every instance writes to the shared "HdwDev" logger.
        /// </summary>
        private readonly ILog LCLog = LogManager.GetLogger("HdwDev");
        private MimeliaXYZStage _motorManager;
        private IInstrumentControl _insControl;

        private readonly byte[] MAGIC_PING = new byte[]
        {(byte) 0, (byte) 55, (byte) 47, (byte) 13, (byte) 10, (byte) 0};

        /// <summary>
        /// C# lock is reentrant for the same thread, so the move methods can call GetPosition while
        /// already holding this lock without deadlocking.
        /// </summary>
        private object _objLock = new object();
        private string _bitString;
        /// <summary>
        /// Filled only by DetectDevices inside Open; a second Open on a live connection keeps the
        /// earlier array.
        /// </summary>
        private Mimelia.Motion.Ascii.Device[] _attachedDevices;

        public Mimelia.Motion.Ascii.Device[] AttachedDevices
        {
            get {return _attachedDevices;}
        }

        private string _comPortName;
        private Mimelia.Motion.Ascii.Connection _connection;

        public MimeliaMotor(MimeliaXYZStage manager)
        {
            _motorManager = manager;
            _insControl = manager.InstrumentControl;
            // BitConverter.ToString gives dash-separated hex pairs, and replacing the dashes
            // leaves them separated by single spaces.
            _bitString = BitConverter.ToString(MAGIC_PING).Replace("-", " ");
            _comPortName = "";
            _connection = null;
        }

        /// <summary>
        /// This overload leaves _motorManager and _insControl null, so it suits code that only
        /// talks to the devices.
        /// </summary>
        public MimeliaMotor()
        {
            _bitString = BitConverter.ToString(MAGIC_PING).Replace("-", " ");
            _comPortName = "";
            _connection = null;
        }

        /// <summary>
        /// The finalizer releases the serial connection if the owner never called Close.
        /// </summary>
        ~MimeliaMotor()
        {
            Close();
        }

        /// <summary>
        /// The database check runs before the port is touched. A null or missing file throws
        /// without opening anything. The result is true only when the first device echoes the test
        /// text back; it is false when no devices were detected.
        /// </summary>
        public bool Open(string COMName, string device_database_file)
        {
            bool ret = false;

            if (device_database_file != null && File.Exists(device_database_file))
            {
                Mimelia.Motion.Library.SetDeviceDbSource(
                    Mimelia.Motion.DeviceDbSourceType.File,
                    device_database_file);
            }
            else
            {
                throw new Exception("device database file " + 
                    device_database_file + " cannot be found.");
            }

            // A live connection is reused, so calling Open again neither reopens the port nor
            // re-detects devices, and COMName is then ignored.
            if (_connection == null || !_connection.IsConnected)
            {
                _connection = Mimelia.Motion.Ascii.Connection.OpenSerialPort(
                    COMName, 115200);

                if( _connection != null )
                    _attachedDevices = _connection.DetectDevices(true);
                
                _comPortName = COMName;
            }

            if (_attachedDevices != null && _attachedDevices.Length > 0)
            {
                string echostr = "hello";
                string testEcho = "tools echo " + echostr + "\n";
                // Only device 0 is tested, and the check compares the reply's Data field with the
                // bare text "hello", without the newline.
                ret = _attachedDevices[0].GenericCommand(testEcho).Data == echostr;
                foreach (var d in _attachedDevices)
                {
                    var warningFlags = d.Warnings.GetFlags();
                    if (warningFlags != null && warningFlags.Count > 0)
                    {
                        // The count is taken before clearing so the debug line can report how many
                        // were cleared next to how many remain.
                        int warningCount = warningFlags.Count;
                        foreach (var flag in warningFlags)
                        {
                            LCLog.Warn(string.Format("Mimelia device {0} contains warning flag during the initialization: {1}.", d.DeviceId, flag));
                        }
                        d.Warnings.ClearFlags();
                        LCLog.Debug(string.Format("Clear {0} warnings from Mimelia device {1}. The number of remaining warnings is {2}",
                            warningCount, d.DeviceId, d.Warnings.GetFlags().Count));
                    }
                }
            }

            return ret;
        }


        /// <summary>
        /// This always returns true. The field keeps the closed connection, so Open's IsConnected
        /// check decides whether a new port is opened.
        /// </summary>
        public bool Close()
        {
            if (_connection == null)
                return true;

            if (_connection.IsConnected)
            {
                _connection.Close();
                _connection.Dispose();
            }
            return true;
        }


        /// <summary>
        /// Unlike Open, this reports the flags without clearing them, so repeated calls log the
        /// same warnings again.
        /// </summary>
        public void LogWarnings()
        {
            foreach (var d in _attachedDevices)
            {
                var warningFlags = d.Warnings.GetFlags();
                if (warningFlags != null && warningFlags.Count > 0)
                {
                    foreach (var flag in warningFlags)
                    {
                        LCLog.Warn(string.Format("Mimelia device {0} contains warning flag: {1}.", d.DeviceId, flag));
                    }                    
                }
            }
        }


        /// <summary>
        /// Sends raw command text to the first device without taking _objLock. It returns true only
        /// when the reply flag is "OK", and false when no devices were detected.
        /// </summary>
        public bool SendCommand(string cmdStr)
        {
            bool ret = false;

            if (_attachedDevices.Length > 0)
            {
                var reply = _attachedDevices[0].GenericCommand(cmdStr);
                ret = reply.ReplyFlag == "OK";
            }

            return ret;
        }


        /// <summary>
        /// The devices are not waited on here, so a moving axis reports its position mid-move. If a
        /// GetPosition call fails three times, the exception ends the whole serialization.
        /// </summary>
        public string SerializerDevices()
        {
            MimeliaDeviceModel model;
            List<MimeliaDeviceModel> localDeviceList = new List<MimeliaDeviceModel>();

            foreach (var device in _attachedDevices)
            {
                model = new MimeliaDeviceModel();
                model.DeviceNumber = device.DeviceAddress;
                model.DeviceName = device.Name;
                model.SerialNumber = device.SerialNumber;
                // Only major and minor are kept; a firmware version 7.25 becomes "7.25".
                model.FirmwareVersion =
                    $"{device.FirmwareVersion.Major}.{device.FirmwareVersion.Minor}";   
                model.AxisPosition = GetPosition(device);
                localDeviceList.Add(model);
            }

            return Serialization.ToJson(localDeviceList);
        } // end of SerializerDevices()

        public string SerializerDevicesPosition()
        {
            DevicePositionModel model;
            List<DevicePositionModel> localDeviceList = new List<DevicePositionModel>();
            // The lock is held across all devices. If any device stays busy, the exception
            // discards the whole list, so the JSON is never partial.
            lock (_objLock)
            {
                foreach (var device in _attachedDevices)
                {
                    model = new DevicePositionModel();
                    model.DeviceNumber = device.DeviceAddress;
                    var axis = device.GetAxis(1);
                    if (WaitUntilStopped(axis))
                    {
                        model.AxisPosition = GetPosition(device);
                    }
                    else
                    {
                        throw new Exception(
                            $"Cannot Get position #{device.DeviceAddress} because it is busy.");
                    }
                    localDeviceList.Add(model);
                }
            }

            return Serialization.ToJson(localDeviceList);
        } // end of SerializerDevicesPosition()

        /// <summary>
        /// This either returns true or throws. With wait_until_home false, it returns as soon as
        /// the home command is issued and the axis may still be moving.
        /// </summary>
        public bool HomeOneDevice(Mimelia.Motion.Ascii.Device device, bool wait_until_home = true)
        {
            bool ret = false;

            lock (_objLock)
            {
                var axis = device.GetAxis(1);                
                
                LCLog.Debug($"Homing device id={device.DeviceId} address={device.DeviceAddress}...");

                if (WaitUntilStopped(axis))
                {
                    axis.Home(wait_until_home);
                }
                else
                {
                    throw new Exception(
                        $"Cannot Home Device #{device.DeviceAddress} because it is busy.");
                }

                LCLog.Debug($"Device id={device.DeviceId} address={device.DeviceAddress} is homed.");
                ret = true;
            } // end of lock()

            return ret;
        } 

        /// <summary>
        /// A single busy query on axis 1 with no polling; the answer can change right after the
        /// lock is released.
        /// </summary>
        public bool IsDeviceIdle(Mimelia.Motion.Ascii.Device device)
        {
            bool ret = true;
            lock (_objLock)
            {
                var axis = device.GetAxis(1);
                ret =  !axis.IsBusy();
            } // end of lock()
            return ret;
        }

        /// <summary>
        /// Returns whether axis 1 reports idle right after the stop command, which is false if it
        /// is still decelerating.
        /// </summary>
        public bool StopOneDevice(Mimelia.Motion.Ascii.Device device)
        {
            bool ret = false;
            lock (_objLock)
            {
                var axis = device.GetAxis(1);
                axis.Stop(true);
                ret = !axis.IsBusy();
            } // end of lock()

            return ret;
        }

        /// <summary>
        /// Tries up to three reads and sleeps 10 ms after each of the first two failures. A third
        /// failure rethrows the library's exception, so the initial -1 is never returned for a
        /// failed read.
        /// </summary>
        public double GetPosition(Mimelia.Motion.Ascii.Device device)
        {
            double ret = -1;
            lock (_objLock)
            {
                int retrial = 0;
                bool done = false;
                while (!done)
                {
                    try
                    {
                        ret = device.GetAxis(1)
                            .GetPosition(Mimelia.Motion.Units.Length_Millimetres);
                        done = true;
                    }
                    catch
                    {
                        retrial += 1;
                        LCLog.Warn($"Get device {device.DeviceId} position retries #: {retrial}");
                        if (retrial == 3)
                            throw;
                        
                        Thread.Sleep(10);
                    }
                }
            } // end of lock()
            return ret;
        } // end of GetPosition()

        /// <summary>
        /// Returns NaN when wait_until_idle is false. Otherwise it returns the position measured
        /// after the move, which can differ slightly from the requested target.
        /// </summary>
        public double MoveAbsolute(Mimelia.Motion.Ascii.Device device,
            double position, bool wait_until_idle = true)
        {
            double ret = double.NaN;
            lock (_objLock)
            {
                var axis = device.GetAxis(1);                

                if (WaitUntilStopped(axis))
                {
                    axis.MoveAbsolute(
                        position,
                        Mimelia.Motion.Units.Length_Millimetres,
                        wait_until_idle);

                    if (wait_until_idle)
                    {
                        ret = GetPosition(device);
                    }
                }
                else
                {
                    throw new Exception(
                        $"Cannot Move device #{device.DeviceAddress} to {position} because it is busy.");
                }
            } // end of lock()
            return ret;
        }

        /// <summary>
        /// Returns the distance actually travelled, measured by reading the position before and
        /// after the move. For example, a start at 10.0 and a move of 2.5 that ends at 12.5 returns
        /// 2.5. When not waiting, both reads are skipped and NaN is returned.
        /// </summary>
        public double MoveRelative(Mimelia.Motion.Ascii.Device device,
            double position, bool wait_until_idle = true)
        {
            double ret = double.NaN;
            lock (_objLock)
            {
                var axis = device.GetAxis(1);

                if (WaitUntilStopped(axis))
                {
                    double current_position = 0;
                    if (wait_until_idle)
                    {
                        current_position = GetPosition(device);                        
                    }
                    axis.MoveRelative(
                        position, 
                        Mimelia.Motion.Units.Length_Millimetres, 
                        wait_until_idle);

                    if (wait_until_idle)
                    {
                        ret = GetPosition(device) - current_position;
                    }
                }
                else
                {
                    throw new Exception(
                        $"Cannot Move device #{device.DeviceAddress} by {position} because it is busy.");
                }
            }
            return ret;
        }

        /// <summary>
        /// The position is read as soon as MoveMin returns, so it reflects wherever the axis is at
        /// that moment.
        /// </summary>
        public double MoveToMin(Mimelia.Motion.Ascii.Device device)
        {
            double ret = -1;
            lock (_objLock)
            {
                LCLog.Info($"MoveToMin #{device.DeviceAddress}.");

                var axis = device.GetAxis(1);
                if (WaitUntilStopped(axis))
                {
                    axis.MoveMin();
                    ret = GetPosition(device);
                }
                else
                {
                    throw new Exception(
                        $"Cannot Move device #{device.DeviceAddress} to Min because it is busy.");
                }
            }
            return ret;
        }

        /// <summary>
        /// Mirrors MoveToMin but toward the maximum end, and writes no info log line.
        /// </summary>
        public double MoveToMax(Mimelia.Motion.Ascii.Device device)
        {
            double ret = -1;
            lock (_objLock)
            {
                var axis = device.GetAxis(1);
                if (WaitUntilStopped(axis))
                {
                    axis.MoveMax();
                    ret = GetPosition(device);
                }
                else
                {
                    throw new Exception(
                        $"Cannot Move device #{device.DeviceAddress} to Max because it is busy.");
                }
            }
            return ret;
        }

        /// <summary>
        /// The velocity move has no end target, so the call blocks until the axis comes to rest,
        /// by itself or through StopOneDevice, and then reports where it stopped.
        /// </summary>
        public double MoveVelocity(Mimelia.Motion.Ascii.Device device, double velocity)
        {
            double ret = -1;
            Mimelia.Motion.Ascii.Axis axis;
            lock (_objLock)
            {
                LCLog.Info($"MoveVelocity #{device.DeviceAddress} at {velocity}.");

                axis = device.GetAxis(1);
                if (WaitUntilStopped(axis))
                {
                    axis.MoveVelocity(velocity, Mimelia.Motion.Units.Velocity_Millimetres_Per_Second);
                }
                else
                {
                    throw new Exception(
                        $"Cannot Move device #{device.DeviceAddress} at Velocity because it is busy.");
                }
            }
            // The wait runs outside the lock so that StopOneDevice can halt the axis meanwhile.
            axis.WaitUntilIdle(true);
            // GetPosition takes _objLock again by itself, so this reading waits for any other
            // locked call in progress.
            ret = GetPosition(device);
            return ret;
        }


        /// <summary>
        /// Returns true at once if the axis is idle. Otherwise it polls every 100 ms and gives up
        /// with false after the 301st sleep, about 30 seconds. Callers hold _objLock during this
        /// wait, so other callers block for that long too.
        /// </summary>
        bool WaitUntilStopped(Mimelia.Motion.Ascii.Axis axis)
        {
            int busy_count = 0;
            while (axis.IsBusy())
            {
                Thread.Sleep(100);
                busy_count++;
                if (busy_count > 300)
                    return false;
            }
            return true;
        }
    }
}
