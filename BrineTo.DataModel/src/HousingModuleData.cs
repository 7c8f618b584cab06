/*
 * Only names the module, with the string "HouseModule"; it holds no settings and InitWithDefault
 * does nothing.
 */
using System;

using BranoTro.Common;
using Newtonsoft.Json;

namespace BrineTo.DataModel
{
    [Serializable]
    public class HousingModuleData : ModuleData
    {
        public HousingModuleData()
        {
            ModuleName = "HouseModule";
        }

        public override void InitWithDefault()
        {
        }
    }
}
