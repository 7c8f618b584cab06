using System;

namespace BranoTro.Common.OS
{
    /// <summary>
    /// Settings of this computer, kept in the local-machine registry key of the application.
    /// </summary>
    public static class ComputerConfig
    {
        private const string VideoRGBRangeCorrectionValueName = "VideoRGBRangeCorrection";

        /// <summary>
        /// Whether videos need the limited-to-full RGB range correction on this computer's
        /// display. False when the value is not set, and on systems without a registry.
        /// </summary>
        public static bool GetSystemVideoRGBRangeCorrection()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return false;
            try
            {
                return SysUtils.GetLocalMachineRegistryBool(VideoRGBRangeCorrectionValueName, false) ?? false;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
