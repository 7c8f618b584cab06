/*
 * Keeps a device identifier and twelve boolean line states, eight named Line00 to Line07 and four
 * named Line10 to Line13; InitWithDefault sets the identifier to Dev1 and every line to false.
 */
using System;

namespace BrineTo.DataModel
{
    [Serializable]
    public class NI6001ModuleData : ModuleData
    {
        #region fields

        public string DeviceID { get; set; }

        public bool Line00 { get; set; }

        public bool Line01 { get; set; }

        public bool Line02 { get; set; }

        public bool Line03 { get; set; }

        public bool Line04 { get; set; }

        public bool Line05 { get; set; }

        public bool Line06 { get; set; }

        public bool Line07 { get; set; }

        public bool Line10 { get; set; }

        public bool Line11 { get; set; }

        public bool Line12 { get; set; }

        public bool Line13 { get; set; }

        #endregion fields

        #region properties

        #endregion properties

        #region constructors

        /// <summary>
        /// ModuleName is JsonIgnore in ModuleData, so setting it in the constructor is what names
        /// an instance that Json.NET builds.
        /// </summary>
        public NI6001ModuleData()
        {
            ModuleName = "NI6001Module";
        }

        public override void InitWithDefault()
        {
            DeviceID = "Dev1";

            Line00 = false;
            Line01 = false;
            Line02 = false;
            Line03 = false;
            Line04 = false;
            Line05 = false;
            Line06 = false;
            Line07 = false;
            Line10 = false;
            Line11 = false;
            Line12 = false;
            Line13 = false;
        }

        #endregion constructors
    }
}
