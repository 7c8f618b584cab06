/*
 * Holds the focus drive's serial port, travel limits, speed, acceleration, direction flag and the
 * two closeness thresholds used for rough and fine focusing.
 */
using System;

using BranoTro.Common;
using Newtonsoft.Json;

namespace BrineTo.DataModel
{
    [Serializable]
    public class FocusModuleData : ModuleData
    {
        public string COMPort { get; set; }
        public double UpperLimit { get; set; }
        public double LowerLimit { get; set; }
        public double Speed { get; set; }
        public double Acceleration { get; set; }
        /// <summary>
        /// Defaults to false, so a positive increment is not taken as moving closer to the object.
        /// </summary>
        public bool IsPositiveIncrementCloserToObject { get; set; }
        public double CloseToTargetForFineFocusThreshold { get; set; }
        public double CloseToTargetForRoughFocusThreshold { get; set; }

        public FocusModuleData()
        {
            ModuleName = "FocusModule";
        }

        public override void InitWithDefault()
        {
            COMPort = "COM8";
            UpperLimit = 2.5;
            LowerLimit = -2.5;
            Speed = 100.0;
            Acceleration = 10000.0;
            IsPositiveIncrementCloserToObject = false;
            // The fine threshold of 0.01 is ten times tighter than the rough one of 0.1.
            CloseToTargetForFineFocusThreshold = 0.01;
            CloseToTargetForRoughFocusThreshold = 0.1;
        }
    }
}
