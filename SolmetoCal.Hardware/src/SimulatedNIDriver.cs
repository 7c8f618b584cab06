/*
 * Produces fake readings so the cartridge can run without hardware. Initialize ignores the serial
 * number and channel range, sets a fixed serial and stores the channel count. GetValues returns
 * values that drift up or down in small random steps and reverse direction when their average
 * leaves a band.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using log4net.Repository.Hierarchy;

namespace SolmetoCal.Hardware
{
    public class SimulatedNIDriver : INIDriver
    {
        #region private fields

        private readonly Random _random = new Random();
        public string SerialNumber { get; private set; }

        private bool _isInitialized;
        public bool IsInitialized => _isInitialized;

        /// <summary>
        /// A shared lock working at the module level. It ensures that the NI
        /// operation that uses the module is not used by the other at the same
        /// time. 
        /// </summary>
        private static readonly object _niLock = new object();
        private ILog LCLog = LogManager.GetLogger("HdwDev");

        private List<double> _currentValues;
        private int _count;
        private int _direction = 1;

        private int _numSensors;

        #endregion
        #region public properties
        #endregion

        public bool Initialize(string sn, int firstAIChannel, int lastAIChannel, int numAIChannels)
        {

            LCLog.Debug("NIDriver Initialize");

            SerialNumber = "123456";
            _numSensors = numAIChannels;

            _isInitialized = true;

            return _isInitialized;
        }

        public List<double> GetValues()
        {
            lock (_niLock)
            {

                // After more than 10 steps since the last reversal, an average above 1.5 or below
                // 0.8 reverses the drift and restarts the count.
                if (_currentValues != null)
                {
                    if (_count > 10)
                    {
                        if (_currentValues.Average() > 1.5 || _currentValues.Average() < 0.8)
                        {
                            _direction *= -1;
                            _count = 0;
                        }
                    }
                }
                if (_currentValues == null)
                {
                    _currentValues = new List<double>();
                    // The loop runs to _numSensors inclusive, so 12 channels give 13 starting
                    // values, each 0.65, 0.66 or 0.67.
                    for (int i = 0; i <= _numSensors; i++)
                    {
                        _currentValues.Add((_random.Next(65, 68)) / 100.0);
                    }
                }
                else
                {
                    for (int i = 0; i <= _numSensors; i++)
                    {
                        // Each value moves by less than 0.1 in the current direction. A step that
                        // would take a value outside the open range 0.65 to 1.88 is skipped for
                        // that value.
                        var delta = (_random.NextDouble() / 10.0) * _direction;
                        if (_currentValues[i] + delta < 1.88 && _currentValues[i] + delta > 0.65)
                        {
                            _currentValues[i] += delta;
                        }
                    }
                }

                _count += 1;
            }

            // Returns the internal list itself, so a caller that keeps it will see the changes
            // made by the next call.
            return _currentValues;        }

        #region public auxiliary methods


        #endregion

        #region private operations


        #endregion
    }
}
