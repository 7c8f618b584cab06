using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace BrineTo.DataModel
{
    /// <summary>
    /// Serialized as the name string, so renaming a member breaks stored JSON.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CameraPixelType
    {
        [EnumMember(Value = ("Mono8"))]
        Mono8,
        [EnumMember(Value = ("Mono16"))]
        Mono16,
        // Names used by 022 (LanleVanCamera, CameraControl), 011 (ImagingLx, DoTestWorkflow) and SolmetoCameraCaptureSettings.
        Mono8Bpp = Mono8,
        Monochrome8 = Mono8,
        PixelFormat8 = Mono8,
        Mono12 = Mono16,
        Gray16 = Mono16,
        UnsignedSixteenBitU16 = Mono16,
        Bgra32 = 2,
        Rgb24 = Bgra32,
        // Names used by 032 (CameraControlViewModel, ImageModuleViewModel).
        Mono = Mono8,
        Color = Bgra32,
        Color8 = Bgra32,
    }
}
