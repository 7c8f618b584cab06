using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace BranoTro.Common.Attributes
{
    /// <summary>
    /// Other names files hold for an enum member (other parts' names for it, and what earlier builds
    /// wrote). They are not members, so ToString and JSON give the member's own name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class FormerNamesAttribute : Attribute
    {
        public string[] Names { get; }
        public FormerNamesAttribute(params string[] names)
        {
            Names = names;
        }
    }

    /// <summary>
    /// StringEnumConverter that also reads the members' FormerNames.
    /// </summary>
    public class FormerNamesEnumConverter : StringEnumConverter
    {
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var field = (Nullable.GetUnderlyingType(objectType) ?? objectType).GetFields(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(f => f.GetCustomAttribute<FormerNamesAttribute>()?.Names.Contains(reader.Value as string) == true);
            return field != null ? field.GetValue(null) : base.ReadJson(reader, objectType, existingValue, serializer);
        }
    }
}
