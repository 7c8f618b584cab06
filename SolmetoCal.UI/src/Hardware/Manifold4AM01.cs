/*
 * Reads eight pressure sensors split across two 4AM hubs, reached through an EIB interface on a
 * COM port, and subtracts a per-sensor zero offset from each reading. Initialize must succeed
 * before any reading. It clears offsets, opens the connection, scans the bus and creates both hub
 * objects, and it marks the device initialized only when both hubs answer a status command.
 * GetOffsetValues stores the current reading of sensors 1 to 8 as their offsets, which
 * GetSensorValue then subtracts. ClearOffsets or a fresh initialization removes those offsets.
 */
using System;
using System.Collections.Generic;
using log4net;
using uProcess;

namespace SolmetoCal.UI.Hardware
{
    public class Manifold4AM01 : IPressureSensorHub
    {
        private ILog LCLog = LogManager.GetLogger("HdwDev");
        private MInterface _EIB200;
        private M4AM _m4_1;
        private M4AM _m4_2;
        private bool _isInitialized;
        /// <summary>
        /// Port number passed to InitConnection; set it before Initialize, as it is read only while
        /// connecting.
        /// </summary>
        private int _comPort = 1;
        private readonly Dictionary<int, double> _offsetValues = new Dictionary<int, double>(8);

        public Dictionary<int, double> OffsetValues { get { return _offsetValues; } }
        public bool IsInitialized => _isInitialized;
        public int COMPortNumber { get => _comPort; set => _comPort = value; }

        public void Close()
        {
            LCLog.Debug("Close");

            // The EIB connection is closed here only after a successful initialization; a failed
            // start has already closed it in InitialiseDevices.
            if (_isInitialized)
            {
                _EIB200.CloseConnection();
            }
            _isInitialized = false;
        }

        public double GetSensorValue(int sensorId)
        {
            double value;
            // Ids below 5 go to the first hub and the rest to the second, shifted down by 4; for
            // example, id 6 reads channel 2 of the second hub. Both hub fields are null until
            // initialization succeeds.
            if (sensorId < 5)
            {
                _m4_1.CmdGetStatus();
                // A sensor with no stored offset has 0.0 subtracted, so it reports the hub's
                // display value unchanged.
                value = _m4_1.GetSensor(sensorId).GetDispValue() - (_offsetValues.ContainsKey(sensorId) ? _offsetValues[sensorId] : 0.0);
            }
            else
            {
                _m4_2.CmdGetStatus();
                value = _m4_2.GetSensor(sensorId - 4).GetDispValue() - (_offsetValues.ContainsKey(sensorId) ? _offsetValues[sensorId] : 0.0);
            }

            return value;
        }

        public bool GetOffsetValues()
        {
            // Populate OffsetValues
            for (var i = 1; i <= 8; i++)
            {
                _offsetValues[i] = GetSensorValue(i);
            }
            return true;
        }

        public void ClearOffsets()
        {
            _offsetValues.Clear();
        }

        private unsafe bool InitialiseDevices()
        {
            LCLog.Debug("InitialiseDevices");

            bool connected = false;
            try
            {
                _EIB200 = new MInterface();
                int status = _EIB200.InitConnection(COMPortNumber);
                connected = status == 0;
                if (status == 0)
                {
                    // list devices on BUS
                    byte* busAdrPtr, busDevPtr;
                    int hubNum = _EIB200.CmdScanForDevices(&busAdrPtr, &busDevPtr);
                    // The scan must report exactly two hubs; the first two bytes at busAdrPtr are
                    // their bus addresses, taken in scan order.
                    if (hubNum == 2)
                    {
                        // 2 hubs
                        byte busAdr1 = *busAdrPtr;
                        busAdrPtr++;
                        byte busAdr2 = *busAdrPtr;

                        // 4AM object initialised to MIC pressure sensor PM85
                        _m4_1 = _EIB200.New4AM(busAdr1);
                        if (_m4_1.CmdGetStatus())
                        {
                            _m4_2 = _EIB200.New4AM(busAdr2);
                            if (_m4_2.CmdGetStatus())
                            {
                                _isInitialized = true;
                            }
                            else
                                LCLog.Error(string.Format("Failed to initialise 4AM hub at address: {0}", busAdr2));
                        }
                        else
                            LCLog.Error(string.Format("Failed to initialise 4AM hub at address: {0}", busAdr1));
                    }
                    else
                        LCLog.Error(string.Format("Invalid Number of Pressure Sensor Hubs, count={0}", hubNum));
                }
                else
                    LCLog.Error(string.Format("Can't connect to EIB interface: StatusCode: {0}", status));
            }
            catch (Exception e)
            {
                LCLog.Error($"InitialiseDevices, error message: {e.Message}", e);
                throw new Exception($"InitialiseDevices: {e.Message}", e);
            }
            finally
            {
                // If the port opened but either hub failed, the connection is closed again, so a
                // failed attempt leaves nothing open; after an exception this runs before the
                // wrapped exception leaves the method.
                if (connected && !_isInitialized)
                    _EIB200.CloseConnection();
            }

            return _isInitialized;
        }

        public bool Initialize()
        {
            if (IsInitialized) return true;
            ClearOffsets();
            return InitialiseDevices();
        }
    }
}
