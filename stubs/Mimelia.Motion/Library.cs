// Stand-in for Mimelia.Motion (device SDK): no hardware here; written from this repo's callers.
namespace Mimelia.Motion
{
    public enum DeviceDbSourceType
    {
        File
    }

    public enum Units
    {
        Length_Millimetres,
        Velocity_Millimetres_Per_Second
    }

    /// <summary>
    /// Library-wide settings.
    /// </summary>
    public static class Library
    {
        /// <summary>
        /// Sets where device detection looks devices up. Only recorded here: no device is ever
        /// detected.
        /// </summary>
        public static void SetDeviceDbSource(DeviceDbSourceType sourceType, string urlOrFilePath)
        {
            s_deviceDbSourceType = sourceType;
            s_deviceDbSource = urlOrFilePath;
        }

        private static DeviceDbSourceType s_deviceDbSourceType;
        private static string s_deviceDbSource;
    }
}
