using System;

using BranoTro.Common;
using Newtonsoft.Json;

namespace BrineTo.DataModel
{
    [Serializable]
    public class DoorModuleData : ModuleData
    {
        public int Port { get; set; }
        public int Line { get; set; }
        public bool Inverted { get; set; }

        public DoorModuleData()
        {
            ModuleName = "DoorModule";
        }

        public override void InitWithDefault()
        {
            Port = 0;
            Line = 2;
            Inverted = true;
        }
    }
}
