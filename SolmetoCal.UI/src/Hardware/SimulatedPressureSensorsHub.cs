/*
 * Stands in for the pressure sensor hub without hardware, returning pseudo-random readings with
 * the same offset handling as the real hub. Initialize always succeeds and clears offsets, and
 * COMPortNumber is stored but never used.
 */
using System;
using System.Collections.Generic;
using log4net;

namespace SolmetoCal.UI.Hardware
{
    public class SimulatedPressureSensorsHub : IPressureSensorHub
    {
        private ILog LCLog = LogManager.GetLogger("HdwDev");
        private bool _isInitialized;

        public int COMPortNumber { get; set; }
        public bool IsInitialized => _isInitialized;

        private readonly Random _random = new Random();
        private readonly Dictionary<int, double> _offsetValues = new Dictionary<int, double>(8);
        public Dictionary<int, double> OffsetValues { get { return _offsetValues; } }

        public void Close()
        {
            LCLog.Debug("Close");
            _isInitialized = false;
        }

        public double GetSensorValue(int sensorId)
        {
            // The reading is sensorId plus a value in [0, 1) minus any stored offset, so sensor 3
            // with no offset reads between 3.0 and 4.0; once GetOffsetValues has run, its readings
            // fall between -1 and 1.
            return sensorId + _random.NextDouble() - (_offsetValues.ContainsKey(sensorId) ? _offsetValues[sensorId] : 0.0);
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

        public bool Initialize()
        {
            LCLog.Debug("Initialize");
            _isInitialized = true;

            ClearOffsets();
            return _isInitialized;
        }
    }
}
