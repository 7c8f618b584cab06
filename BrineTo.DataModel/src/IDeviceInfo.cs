/*
 * Contract for objects that return a list of DeviceInfo entries.
 */
using System.Collections.Generic;

namespace BrineTo.DataModel
{
    public interface IDeviceInfo
    {
        List<DeviceInfo> GetDeviceInfo();
    }
}
