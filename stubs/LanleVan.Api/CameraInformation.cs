// Stand-in for the LanleVan camera API (device SDK): no hardware here; written from this repo's callers.
// Compiled into the LanleVan project's assembly, next to the SDK structs it already holds.
using System;
using System.Runtime.InteropServices;

namespace LanleVan
{
    /// <summary>
    /// Identity of an initialised camera, filled by Api.GetCameraInformation.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [Serializable]
    public struct CameraInformation
    {
        public string SerialNumber;
        public string CameraName;
        public string FirmwareVersion;
        public string FpgaVersion;
    }
}
