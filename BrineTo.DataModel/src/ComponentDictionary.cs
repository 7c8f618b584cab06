using System.Collections.Generic;

namespace BrineTo.DataModel
{
    /// <summary>
    /// Module names of the shared device components, keyed by (int)BaseCommandProcessor.ShareFxComponents;
    /// used as DeviceInfo module names.
    /// </summary>
    public class ComponentDictionary : Dictionary<int, string>
    {
        public static ComponentDictionary Instance { get; } = new ComponentDictionary
        {
            [(int)BaseCommandProcessor.ShareFxComponents.Focus] = "Focus",
        };
    }
}
