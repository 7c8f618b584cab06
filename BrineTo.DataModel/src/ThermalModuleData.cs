/*
 * Stores only the serial port name for the thermal module, which InitWithDefault sets to COM5.
 */
using System;

using Newtonsoft.Json;

namespace BrineTo.DataModel
{
    [Serializable]
    public class ThermalModuleData : ModuleData
    {
        public string COMPort { get; set; }

        public ThermalModuleData()
        {
            ModuleName = "ThermalModule";
        }

        public override void InitWithDefault()
        {
            COMPort = "COM5";
        }
    }
}
