using BranoTro.Common.Attributes;
using System;
using System.ComponentModel;
using System.Linq;

namespace BranoTro.Common.Extensions
{
    /// <summary>
    /// A static class containing extended methods for an enum type.
    /// </summary>
    public static class EnumExtensions
    {
        /// <summary>
        /// An extended method that gets the enum description.
        /// </summary>
        public static string GetEnumDesc(this Enum value)
        {
            // Get the Description attribute value for the enum value
            var fi = value.GetType().GetField(value.ToString());
            // For a value that matches no single member, such as combined flags, GetField returns
            // null and this line throws NullReferenceException.
            var attributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);

            // Without a Description attribute, the member name itself is returned.
            if (attributes is not null && attributes.Length > 0)
                return attributes[0].Description;
            else
                return value.ToString();
        }

        /// <summary>
        /// An extended method that gets the checklist display order for a test index. 
        /// It defaults to the largest integer value.
        /// </summary>
        public static int GetChecklistDisplayOrder(this Enum value)
        {
            // Get the ChecklistDisplayOrder attribute value for the enum value
            var fi = value.GetType().GetField(value.ToString());
            var attributes = (ChecklistDisplayOrderAttribute[])fi.GetCustomAttributes(typeof(ChecklistDisplayOrderAttribute), false);

            // Unattributed members sort last because they default to int.MaxValue.
            return attributes.Any() ? attributes[0].Order : int.MaxValue;
        }

        /// <summary>
        /// An extended method that gets the report display order for a test index. 
        /// It defaults to the largest integer value.
        /// </summary>
        public static int GetReportDisplayOrder(this Enum value)
        {
            // Get the GetReportDisplayOrder attribute value for the enum value
            var fi = value.GetType().GetField(value.ToString());
            var attributes = (ReportDisplayOrderAttribute[])fi.GetCustomAttributes(typeof(ReportDisplayOrderAttribute), false);

            // Unattributed members are ordered last in the report, as with the checklist order.
            return attributes.Any() ? attributes[0].Order : int.MaxValue;
        }

        /// <summary>
        /// An extended method that gets whether the instrument test should be
        /// reported in the pdf report. It defaults to true.
        /// </summary>
        public static bool GetIsInstrumentReportableTest(this Enum value)
        {
            // Get the ReportableInstrumentTest attribute value for the enum value
            var fi = value.GetType().GetField(value.ToString());
            var attributes = (ReportableInstrumentTestAttribute[])fi.GetCustomAttributes(typeof(ReportableInstrumentTestAttribute), false);

            // Tests without the attribute are reported by default. Only an explicit ToReport of
            // false excludes one.
            return attributes.Any() ? attributes[0].ToReport : true;
        }

        /// <summary>
        /// An extended method that gets whether the core test should be
        /// reported in the pdf report. It defaults to true.
        /// </summary>
        public static bool GetIsCoreReportableTest(this Enum value)
        {
            // Get the ReportableCoreTest attribute value for the enum value
            var fi = value.GetType().GetField(value.ToString());
            var attributes = (ReportableCoreTestAttribute[])fi.GetCustomAttributes(typeof(ReportableCoreTestAttribute), false);

            return attributes.Any() ? attributes[0].ToReport : true;
        }

        /// <summary>
        /// An extended method that gets the scot plot marker index for a data series. 
        /// It defaults to zero.
        /// </summary>
        public static int GetScottPlotMarkerShape(this Enum value)
        {
            // Get the ScottPlotMarkerShape attribute value for the enum value
            var fi = value.GetType().GetField(value.ToString());
            var attributes = (ScottPlotMarkerShapeAttribute[])fi.GetCustomAttributes(typeof(ScottPlotMarkerShapeAttribute), false);

            // Zero is the marker index used for values without the attribute.
            return attributes.Any() ? attributes[0].PlotMarkerShape : 0;
        }

        /// <summary>
        /// An extended method that gets the display name for the test enum.
        /// </summary>
        public static string GetDisplayName(this Enum value)
        {
            //Get the BranoTroDisplayName attribute value for the enum value
            var fi = value.GetType().GetField(value.ToString());
            var attributes = (BranoTroDisplayNameAttribute[])fi.GetCustomAttributes(typeof(BranoTroDisplayNameAttribute), false);

            // Values without the attribute display as "Unknown", not as their member name.
            return attributes.Any() ? attributes[0].DisplayName : ("Unknown");

        }

        /// <summary>
        /// An extended method that gets the IconID name for the test enum.
        /// </summary>
        public static string GetIconID(this Enum value)
        {
            // Get the IconID attribute value for the enum value
            var fi = value.GetType().GetField(value.ToString());
            var attributes = (IconIDAttribute[])fi.GetCustomAttributes(typeof(IconIDAttribute), false);

            // An empty IconID means no icon is attributed, and callers must handle it.
            return attributes.Any() ? attributes[0].IconID : "";
        }

        /// <summary>
        /// An extended method that gets whether the CommandTypeSection requires a control.
        /// </summary>
        public static bool GetRequireControl(this Enum value)
        {
            // Get the RequireControl attribute value for the enum value
            var fi = value.GetType().GetField(value.ToString());
            var attributes = (RequireControlAttribute[])fi.GetCustomAttributes(typeof(RequireControlAttribute), false);

            // Values without the attribute are treated as not needing a control.
            return attributes.Any() ? attributes[0].RequireControl : false;
        }

        /// <summary>
        /// An extended method that gets whether the test is cool eos.
        /// </summary>
        public static bool GetIsCool(this Enum value)
        {
            // Get the IsCoolAttribute attribute value for the enum value
            var fi = value.GetType().GetField(value.ToString());
            var attributes = (IsCoolAttribute[])fi.GetCustomAttributes(typeof(IsCoolAttribute), false);

            // Only an explicit IsCool attribute marks a test as cool. Values without it give
            // false.
            return attributes.Any() ? attributes[0].IsCool : false;
        }

        /// <summary>
        /// An extended method that gets whether the test is warm eos.
        /// </summary>
        public static bool GetIsWarm(this Enum value)
        {
            // Get the IsWarmAttribute attribute value for the enum value
            var fi = value.GetType().GetField(value.ToString());
            var attributes = (IsWarmAttribute[])fi.GetCustomAttributes(typeof(IsWarmAttribute), false);

            // Only an explicit IsWarm attribute marks a test as warm, so a value can be neither
            // cool nor warm.
            return attributes.Any() ? attributes[0].IsWarm : false;
        }
    }
}
