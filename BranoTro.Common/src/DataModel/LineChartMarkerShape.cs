/*
 * Enum of line chart marker shapes whose enum values run 0 to 7 while each member's
 * ScottPlotMarkerShape attribute carries a separate code.
 */
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;
using BranoTro.Common.Attributes;

using BranoTro.Common;
using BranoTro.Common.Extensions;

namespace BranoTro.Common.DataModel
{
    [JsonConverter(typeof(FormerNamesEnumConverter))]
    public enum LineChartMarkerShape
    {
        [EnumMember(Value = "None")]
        [ScottPlotMarkerShape(0)]
        None,
        [EnumMember(Value = "Circle")]
        [ScottPlotMarkerShape(1)]
        Circle,
        [FormerNames("Rectangle")]
        [EnumMember(Value = "Square")]
        [ScottPlotMarkerShape(2)]
        Square,
        [EnumMember(Value = "Diamond")]
        [ScottPlotMarkerShape(5)]
        Diamond,
        [EnumMember(Value = "Asterisk")]
        [ScottPlotMarkerShape(7)]
        Asterisk,
        /// <summary>
        /// Cross is 5 but its attribute carries 9, and Diamond is 3 but carries 5, so conversion to
        /// the plot code must read the attribute rather than cast the enum value.
        /// </summary>
        [EnumMember(Value = "Cross")] [ScottPlotMarkerShape(9)] Cross = Asterisk + 1,
        [EnumMember(Value = "UpArrow")] [ScottPlotMarkerShape(14)] UpArrow = Cross + 1,
        [EnumMember(Value = "DownArrow")] [ScottPlotMarkerShape(15)] DownArrow = UpArrow + 1,
    }
}
