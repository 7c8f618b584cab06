/*
 * Pixel formats that are serialized through FormerNamesEnumConverter, with each member tagged by a
 * FormerNames list; Mono8 and Mono16 also carry EnumMember values equal to their own names, and
 * Bgra32 is fixed at 2.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using BranoTro.Common.Attributes;

namespace BrineTo.DataModel
{
    [JsonConverter(typeof(FormerNamesEnumConverter))]
    public enum CameraPixelType
    {
        [FormerNames("Mono8Bpp", "Monochrome8", "PixelFormat8", "Mono")]
        [EnumMember(Value = ("Mono8"))]
        Mono8,
        [FormerNames("Mono12", "Gray16", "UnsignedSixteenBitU16")]
        [EnumMember(Value = ("Mono16"))]
        Mono16,
        [FormerNames("Rgb24", "Color", "Color8")]
        Bgra32 = 2,
    }
}
