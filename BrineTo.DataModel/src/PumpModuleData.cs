/*
 * Carries syringe pump settings: serial port, outlet count, an outlet-to-pump-and-syringe mapping,
 * motion speed ranges, backlash, valve timing, port letters and a command interval.
 * InitWithDefault fills all of them. Until then the mapping list is null and every number except
 * ValveSwitchingTime is 0.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BrineTo.DataModel
{
    [Serializable]
    public class PumpModuleData : ModuleData
    {
        #region fields

        // Syringe Pump Settings
        public string COMPort { get; set; }

        public int NumberOfOutlets { get; set; }

        // (Outlet number, PumpID, SyringeID), COM Port Address (A-F) and Channel Address(1-4)
        [JsonProperty("PumpOutletToSyringeMapping")]
        private List<Tuple<int, int, int>> _pumpOutletToSyringeMapping;

        [JsonIgnore]
        public List<Tuple<int, int, int>> PumpOutletToSyringeMapping { get { return _pumpOutletToSyringeMapping; } }

        public int OperationMode { get; set; }

        public double HomePositionUL { get; set; }

        public double HomeSpeedULMin { get; set; }

        public int TubeSizeUL { get; set; }

        public int TotalIncrementSteps { get; set; }

        // It is better to use the same speed to avoid the stucking in the magnetic core
        public int StartSpeedRangeStarting { get; set; }

        public int StartSpeedRangeEnding { get; set; }

        public int TopSpeedRangeStarting { get; set; }

        public int TopSpeedRangeEnding { get; set; }

        public int CutoffSpeedRangeStarting { get; set; }

        public int CutoffSpeedRangeEnding { get; set; }

        // Correct the errors for a forward and reverse motion
        public int Backlash { get; set; }

        public int ValveSwitchingTime { get; set; }

        // The port sensors on the pump to turn on lamps
        public string AspiratePort { get; set; }

        public string DispensePort { get; set; }
        public string LevitationPort { get; set; }
        public string InitializationPort { get; set; }

        public int CommandInterval { get; set; }

        #endregion fields

        #region properties

        #endregion properties

        #region constructors

        public PumpModuleData()
        {
            ModuleName = "PumpModule";
            // Setting the valve time in the constructor keeps 250 for data deserialized without
            // that field.
            ValveSwitchingTime = 250;
        }

        public override void InitWithDefault()
        {
            COMPort = "COM7";
            NumberOfOutlets = 4;
            _pumpOutletToSyringeMapping = new List<Tuple<int, int, int>>();
            // The default mapping reverses pump IDs against outlets: outlet 1 uses pump 4 and
            // syringe 1, while outlet 4 uses pump 1 and syringe 4.
            _pumpOutletToSyringeMapping.Add(new Tuple<int, int, int>(1, 4, 1));
            _pumpOutletToSyringeMapping.Add(new Tuple<int, int, int>(2, 3, 2));
            _pumpOutletToSyringeMapping.Add(new Tuple<int, int, int>(3, 2, 3));
            _pumpOutletToSyringeMapping.Add(new Tuple<int, int, int>(4, 1, 4));

            OperationMode = 2;
            HomePositionUL = 100;
            HomeSpeedULMin = 10000;
            TubeSizeUL = 2500; // uL
            TotalIncrementSteps = 48000;
            StartSpeedRangeStarting = 50;
            StartSpeedRangeEnding = 1000;
            TopSpeedRangeStarting = 5;
            TopSpeedRangeEnding = 6000;
            CutoffSpeedRangeStarting = 50;
            CutoffSpeedRangeEnding = 2700;
            ValveSwitchingTime = 250;
            Backlash = 0;
            // DispensePort and InitializationPort share the letter I.
            AspiratePort = "O";
            DispensePort = "I";
            LevitationPort = "B";
            InitializationPort = "I";
            CommandInterval = 10;
        }
    }
}
    #endregion constructors
