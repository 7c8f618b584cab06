/*
 * Declares the option enums for focus measures, smoothing and background extraction; the
 * background enum is serialized to JSON through a custom converter.
 */
using Newtonsoft.Json;
using BranoTro.Common.Attributes;
using System.Runtime.Serialization;

namespace BranoTro.ImageProcessing
{
    public enum FocusAlgorithm
    {
        Variance,
        MTF,
        Laplacian,
        SobelX,
        SobelY,
        Mean
    }

    public enum SmoothMethod
    {
        Gausian,
        /// <summary>
        /// Gaussian shares Gausian's underlying value, so both names map to one member.
        /// </summary>
        Gaussian = Gausian,
        Median,
        Average
    }

    [JsonConverter(typeof(FormerNamesEnumConverter))]
    public enum BackgroundExtractionMethod
    {
        [EnumMember(Value = "RollingBall")]
        RollingBall,
        [FormerNames("Median", "MedianWithoutYRangeMask")]
        [EnumMember(Value = "MaxAndMedian")]
        MaxAndMedian,
    }
}
