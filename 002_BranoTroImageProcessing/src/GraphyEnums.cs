using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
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
        Gaussian = Gausian,
        Median,
        Average
    }

    /// <summary>
    /// Serialized as the member name string instead of its number, so renaming a member changes the
    /// JSON it reads and writes.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum BackgroundExtractionMethod
    {
        [EnumMember(Value = "RollingBall")]
        RollingBall,
        [EnumMember(Value = "MaxAndMedian")]
        MaxAndMedian,
        Median = MaxAndMedian,
        MedianWithoutYRangeMask = MaxAndMedian
    }
}
