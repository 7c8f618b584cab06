/*
 * Turns enum values into display text, using a DescriptionAttribute when one is present, and lists
 * every value of an enum type together with its text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Linq;
using System.Reflection;
using System.Globalization;

namespace SolmetoCal.UI.Helpers
{
    public static class EnumHelper
    {
        public static string Description(this Enum value)
        {
            var attributes = value.GetType().GetField(value.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);

            if (attributes.Any())
                return (attributes.First() as DescriptionAttribute).Description;

            // If no description is found, the least we can do is replace underscores with spaces
            TextInfo ti = CultureInfo.CurrentCulture.TextInfo;
            // Without the attribute, the name is title-cased with underscores turned into spaces:
            // RED_LED becomes "RED LED", then "red led", then "Red Led".
            return ti.ToTitleCase(ti.ToLower(value.ToString().Replace("_", " ")));
        }

        public static IEnumerable<ValueDescription> GetAllValuesAndDescriptions(Type t)
        {
            if (!t.IsEnum)
                throw new ArgumentException($"{nameof(t)} must be an enum type");

            // Non-enum types are rejected above; the result is a materialized list in the order
            // Enum.GetValues returns.
            return Enum.GetValues(t).Cast<Enum>().Select((e) => new ValueDescription() { Value = e, Description = e.Description() }).ToList();
        }
    }


    public class ValueDescription
    {
        public Enum Value { get; internal set; }
        public string Description { get; internal set; }
    }
}
