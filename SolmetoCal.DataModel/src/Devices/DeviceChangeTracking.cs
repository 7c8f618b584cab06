/*
 * Records how a device entry changed between stored versions; NotChanged and Unchanged are aliases
 * of None, so all three are equal.
 */
using System.ComponentModel;
namespace SolmetoCal.DataModel.Devices
{
    public enum DeviceChangeTracking
    {
        [Description("None")] None,
        [Description("None")] NotChanged = None,
        [Description("None")] Unchanged = None,
        [Description("Added")] Added,
        [Description("Modified")] Modified,
        [Description("Removed")] Removed,
        [Description("Entire Record")] EntireRecord
    }
}
