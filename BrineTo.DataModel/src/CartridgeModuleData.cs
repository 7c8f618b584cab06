using System;

using BranoTro.Common;
using Newtonsoft.Json;

namespace BrineTo.DataModel
{
    [Serializable]
    public class CartridgeModuleData : ModuleData
    {
        public int Port { get; set; }
        public int Line { get; set; }
        public bool Inverted { get; set; }

        public CartridgeModuleData()
        {
            ModuleName = "CartridgeModule";
        }

        public override void InitWithDefault()
        {
            Port = 0;
            Line = 0;
            Inverted = true;
        }
    }
}
