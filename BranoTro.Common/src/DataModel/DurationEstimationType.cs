/*
 * Enum of duration estimation methods with values 0 to 3.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;

namespace BranoTro.Common.DataModel
{
    public enum DurationEstimationType
    {
        ByMaxStepParams,
        ByStepAnalysis,
        ByHistory,
        ByCoefficientModel = ByHistory + 1,
    }
}
