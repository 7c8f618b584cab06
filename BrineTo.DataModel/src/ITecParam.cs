/*
 * Describes one parameter by name and numeric ID, with setting and write flags, default text and
 * per-index value strings; UpdateDefault replaces the default.
 */
using System.Collections.Generic;

namespace BrineTo.DataModel
{
    public interface ITecParam
    {
        string ParamName { get; }
        ushort ParamID { get; }
        bool IsSetting { get; }
        bool IsWritable { get; }
        string DefaultValue { get; }
        bool HasMultiInstance { get; }
        Dictionary<int, string> ParamValueStrings { get; }
        void UpdateDefault(string newDefault);
    }
}
