using System;
using Newtonsoft.Json;

namespace BrineTo.DataModel
{
    // Check the IModuleData in BranoTro.Common Project
    // This is a temporary solution because the DataModel Project can only be accessed by MachineController
    [Serializable]
    public abstract class ModuleData
    {
        #region fields

        /// <summary>
        /// IsSimulated and ModuleName are runtime-only; constructors set ModuleName because it is
        /// never read from JSON.
        /// </summary>
        [JsonIgnore]
        public bool IsSimulated;

        #endregion fields

        #region properties

        [JsonIgnore]
        public string ModuleName { get; set; }

        #endregion properties

        #region constructors

        protected ModuleData()
        {
        }

        public abstract void InitWithDefault();

        public virtual void UpdateWithDefault()
        {
        }
    }

    #endregion constructors
}
