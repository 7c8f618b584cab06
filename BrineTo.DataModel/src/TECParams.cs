/*
 * Describes temperature controller parameters. Each parameter has a name, a numeric ID, flags for
 * writability, multiple instances and settings, and a default value kept as a string. Some integer
 * parameters also have a map from codes to labels. FloatTECParam and IntTECParam share this
 * metadata through TECParamBase and are rebuilt from JSON through their [JsonConstructor]
 * constructors. TECParamsDefinition.GetParams prefers a custom JSON list, and otherwise returns
 * the built-in list from GetDefaultParams and writes that list to the instruments folder.
 */
using BranoTro.Common;
using BranoTro.Common.OS;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BrineTo.DataModel
{
    /// <summary>
    /// Private setters fix the metadata at construction. Only ParamValueStrings can be replaced
    /// later, and only from inside this assembly.
    /// </summary>
    [Serializable]
    public class TECParamBase
    {
        public string ParamName { get; private set; }
        public ushort ParamID { get; private set; }
        public bool IsSetting { get; private set; }
        public bool IsWritable { get; private set; }
        public bool HasMultiInstance { get; private set; }

        /// <summary>
        /// Maps integer codes to display labels. It stays null unless a constructor or
        /// SetParamStrings supplies a map.
        /// </summary>
        public Dictionary<int, string> ParamValueStrings { get; internal set; }

        public TECParamBase(string paramName, ushort paramId, bool isWritable, bool hasMultiInstance, bool isSetting)
        {
            ParamName = paramName;
            ParamID = paramId;
            IsWritable = isWritable;
            HasMultiInstance = hasMultiInstance;
            IsSetting = isSetting;
        }

        public TECParamBase(string paramName, ushort paramId, bool isWritable, bool hasMultiInstance, bool isSetting, Dictionary<int, string> paramValueStrings)
        {
            ParamName = paramName;
            ParamID = paramId;
            IsWritable = isWritable;
            ParamValueStrings = paramValueStrings;
            HasMultiInstance = hasMultiInstance;
            IsSetting = isSetting;
        }
    }

    [Serializable]
    public class FloatTECParam : TECParamBase, ITecParam
    {
        public string DefaultValue { get; private set; }

        /// <summary>
        /// The NaN default is stored as its ToString text under the current culture, so
        /// DefaultValue is never null here.
        /// </summary>
        public FloatTECParam(string paramName, ushort paramId, bool isWritable, bool hasMultiInstance, bool isSetting, float defaultValue = float.NaN)
            : base(paramName, paramId, isWritable, hasMultiInstance, isSetting)
        {
            DefaultValue = defaultValue.ToString();
        }

        /// <summary>
        /// Newtonsoft uses this constructor when deserializing and matches its parameters to JSON
        /// property names. A saved default string therefore comes back as written, without being
        /// parsed.
        /// </summary>
        [Newtonsoft.Json.JsonConstructor]
        public FloatTECParam(string paramName, ushort paramId, bool isWritable, bool hasMultiInstance, bool isSetting, string defaultValue)
            : base(paramName, paramId, isWritable, hasMultiInstance, isSetting)
        {
            DefaultValue = defaultValue;
        }

        /// <summary>
        /// Stores the string as given, and nothing checks that it parses as a float.
        /// </summary>
        public void UpdateDefault(string newDefault)
        {
            DefaultValue = newDefault;
        }
    }

    [Serializable]
    public class IntTECParam : TECParamBase, ITecParam
    {
        public string DefaultValue { get; private set; }

        public IntTECParam(string paramName, ushort paramId, bool isWritable, bool hasMultiInstance, bool isSetting,
            int? defaultValue = null)
            : base(paramName, paramId, isWritable, hasMultiInstance, isSetting)
        {
            // With the default null, Nullable<int>.ToString gives an empty string, so a missing
            // default is stored as "" rather than null.
            DefaultValue = defaultValue.ToString();
        }

        /// <summary>
        /// Unlike FloatTECParam, this overload also takes the label map, so code-to-label tables
        /// saved in JSON come back with the parameter.
        /// </summary>
        [Newtonsoft.Json.JsonConstructor]
        public IntTECParam(string paramName, ushort paramId, bool isWritable, bool hasMultiInstance, bool isSetting,
            Dictionary<int, string> paramValueStrings, string defaultValue)
            : base(paramName, paramId, isWritable, hasMultiInstance, isSetting, paramValueStrings)
        {
            DefaultValue = defaultValue;
        }

        /// <summary>
        /// Looks up the code for a label. It throws when no map is set or the label is absent. When
        /// two codes share a label it returns the first one in dictionary order; for
        /// InputSelection, "Live Current/Voltage" gives 1.
        /// </summary>
        public int GetParamFromString(string value)
        {
            if (ParamValueStrings == null) throw new Exception("No Parameter description provided");

            if (!ParamValueStrings.ContainsValue(value))
            {
                throw new Exception();
            }

            return ParamValueStrings.Where(p => p.Value == value).First().Key;
        }

        public string GetParamString(int value)
        {
            // Returns an empty string when no map is set. A code missing from the map makes the
            // dictionary indexer throw KeyNotFoundException. For OperatingMode, 2 gives "Parallel:
            // Common Load".
            return ParamValueStrings == null ? string.Empty : ParamValueStrings[value];
        }

        public void SetParamStrings(Dictionary<int, string> paramValueStrings)
        {
            ParamValueStrings = paramValueStrings;
        }

        public void UpdateDefault(string newDefault)
        {
            DefaultValue = newDefault;
        }
    }

    public class TECParamsDefinition
    {
        public static List<ITecParam> GetParams(out bool error_reading_custom)
        {
            List<ITecParam> tecParams = null;
            // error_reading_custom becomes true only when the custom file exists but deserializes
            // to null. A missing custom file falls back to the defaults with the flag left false.
            error_reading_custom = false;
            var fname_custom = Path.Combine(BranoTroEnvironment.GetApplicationPath(BranoTroPath.BranoTroCustom), "TECParameterList.json");
            var fname_default = Path.Combine(BranoTroEnvironment.GetApplicationPath(BranoTroPath.Instruments), "TECParameterList.json");

            if (File.Exists(fname_custom))
            {
                tecParams = Serialization.FromJsonFile<List<ITecParam>>(fname_custom);
                if (tecParams == null)
                {
                    error_reading_custom = true;
                }
            }

            // Every fallback rewrites the instruments-folder file with the defaults. A failed
            // write is swallowed, so the defaults are still returned.
            if (tecParams == null)
            {
                tecParams = GetDefaultParams();
                try
                {
                    Serialization.ToJsonFile(fname_default, tecParams);
                }
                catch (Exception)
                {
                }
            }
            return tecParams;
        }

        public static List<ITecParam> GetDefaultParams()
        {
            // Each call builds new instances, so a caller that changes a default through
            // UpdateDefault does not affect later calls.
            var tecParams = new List<ITecParam>
            {
                new IntTECParam("DriverStatus", 104, isWritable: false, hasMultiInstance: false, isSetting: false),
                new IntTECParam("ErrorNumber", 105, isWritable: false, hasMultiInstance: false, isSetting: false),
                new FloatTECParam("CurrentObjectTemperature", 1000, isWritable: false, hasMultiInstance: true, isSetting: false, defaultValue: float.NaN),
                new FloatTECParam("CurrentSinkTemperature", 1001, isWritable: false, hasMultiInstance: true, isSetting: false, defaultValue: float.NaN),
                new FloatTECParam("TargetObjectTemperature", 1010, isWritable: false, hasMultiInstance: true, isSetting: false, defaultValue: float.NaN),
                new FloatTECParam("ActualOutputCurrent", 1020, isWritable: false, hasMultiInstance: true, isSetting: false, defaultValue: float.NaN),
                new FloatTECParam("ActualOutputVoltage", 1021, isWritable: false, hasMultiInstance: true, isSetting: false, defaultValue: float.NaN),
                new FloatTECParam("ActualFanSpeed", 1102, isWritable: false, hasMultiInstance: false, isSetting: false, defaultValue: float.NaN)
            };

            // Enumerated parameters are created without labels and get their code-to-label map
            // through SetParamStrings before they are added.
            var OperatingMode = new IntTECParam("OperatingMode", 2040, isWritable: false, hasMultiInstance: false, isSetting: false);
            OperatingMode.SetParamStrings(new Dictionary<int, string>
                {
                    { 0, "Single" },
                    { 1, "Parallel: Individual Loads" },
                    { 2, "Parallel: Common Load" }
                }
            );
            tecParams.Add(OperatingMode);

            var InputSelection = new IntTECParam("InputSelection", 2000, isWritable: true, hasMultiInstance: true, isSetting: false);
            InputSelection.SetParamStrings(new Dictionary<int, string>
                {
                    { 0, "Static Current/Voltage" },
                    { 1, "Live Current/Voltage" },
                    { 2, "Temperature Controller" }
                }
            );
            tecParams.Add(InputSelection);

            var OutputStageEnableStatus = new IntTECParam("OutputStageEnableStatus", 2010, isWritable: true, hasMultiInstance: true, isSetting: false);
            OutputStageEnableStatus.SetParamStrings(new Dictionary<int, string>
                {
                    { 0, "Static OFF" },
                    { 1, "Static ON" },
                    { 2, "Live OFF/ON " },
                    { 3, "HW Enable" }
                }
            );
            tecParams.Add(OutputStageEnableStatus);

            var FanControlEnableStatus = new IntTECParam("FanControlEnableStatus", 6200, isWritable: true, hasMultiInstance: false, isSetting: false);
            FanControlEnableStatus.SetParamStrings(new Dictionary<int, string>
                {
                    { 0, "Disabled" },
                    { 1, "Enabled" }
                }
            );
            tecParams.Add(FanControlEnableStatus);

            // The limits, ramp rate, error thresholds and fan speed bounds have isSetting true.
            // TargetObjectTemp (3000) is writable but not a setting, and is a separate entry from
            // the read-only TargetObjectTemperature (1010).
            tecParams.Add(new FloatTECParam("CurrentLimit", 2030, isWritable: true, hasMultiInstance: true, isSetting: true, defaultValue: float.NaN));
            tecParams.Add(new FloatTECParam("VoltageLimit", 2031, isWritable: true, hasMultiInstance: true, isSetting: true, defaultValue: float.NaN));
            tecParams.Add(new FloatTECParam("RampRate", 3003, isWritable: true, hasMultiInstance: true, isSetting: true, defaultValue: float.NaN));
            tecParams.Add(new FloatTECParam("CurrentErrorThreshold", 2032, isWritable: true, hasMultiInstance: true, isSetting: true, defaultValue: float.NaN));
            tecParams.Add(new FloatTECParam("VoltageErrorThreshold", 2033, isWritable: true, hasMultiInstance: true, isSetting: true, defaultValue: float.NaN));
            tecParams.Add(new FloatTECParam("TargetObjectTemp", 3000, isWritable: true, hasMultiInstance: true, isSetting: false, defaultValue: float.NaN));
            tecParams.Add(new FloatTECParam("MinFanSpeed", 6220, isWritable: true, hasMultiInstance: false, isSetting: true, defaultValue: float.NaN));
            tecParams.Add(new FloatTECParam("MaxFanSpeed", 6221, isWritable: true, hasMultiInstance: false, isSetting: true, defaultValue: float.NaN));

            return tecParams;
        }
    }
}
