/*
 * Only names the module; it has no settings, so InitWithDefault leaves everything as is.
 */
using Newtonsoft.Json;

namespace BrineTo.DataModel
{
    public class FTDIModuleData : ModuleData
    {
        public FTDIModuleData()
        {
            ModuleName = "FTDIModule";
        }

        public override void InitWithDefault()
        {
        }
    }
}
