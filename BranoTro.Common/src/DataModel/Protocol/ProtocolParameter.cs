/*
 * Stores a named parameter value as a string together with its declared type. Numbers are written
 * with the invariant culture. The typed getters return a value only when ParameterType matches and
 * the text parses; otherwise they return a fixed fallback.
 */
using Newtonsoft.Json;
using System;

using System.Globalization;


namespace BranoTro.Common.DataModel.Protocol
{
    [JsonObject]
    public class ProtocolParameter
    {
        public ProtocolParameter() { }

        public ProtocolParameter(string name, int value)
        {
            Name = name;
            Value = value.ToString(CultureInfo.InvariantCulture);
            ParameterType = ProtocolParameterType.Integer;
        }

        public ProtocolParameter(string name, double value)
        {
            Name = name;
            Value = value.ToString(CultureInfo.InvariantCulture);
            ParameterType = ProtocolParameterType.Double;
        }

        public ProtocolParameter(string name, string value)
        {
            Name = name;
            Value = value;
            ParameterType = ProtocolParameterType.String;
        }

        public ProtocolParameter(string name, bool value)
        {
            Name = name;
            // bool.ToString yields True or False, which BooleanValue parses back.
            Value = value.ToString();
            ParameterType = ProtocolParameterType.Boolean;
        }

        public string Name { get; set; }

        public ProtocolParameterType ParameterType { get; set; }

        public string Value { get; set; }

        /// <summary>
        /// Returns Int32.MinValue when the type is not Integer or the text does not parse.
        /// NumberStyles.Any also accepts text such as 1,000, which reads as 1000.
        /// </summary>
        [JsonIgnore]
        public int IntValue
        {
            get
            {
                int value;
                if (ParameterType == ProtocolParameterType.Integer && Int32.TryParse(Value, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
                    return value;
                else
                    return Int32.MinValue;
            }
        }

		/// <summary>
		/// Returns false for non-Boolean types and for unparsable text, so these cases cannot be
		/// told apart from a stored false.
		/// </summary>
		[JsonIgnore]
		public bool BooleanValue
		{
			get
			{
				bool value;
				if (ParameterType == ProtocolParameterType.Boolean && Boolean.TryParse(Value, out value))
					return value;
				else
					return false;
			}
		}

        /// <summary>
        /// Returns NaN for a non-Double type or unparsable text, so an Integer parameter is not
        /// read through this property.
        /// </summary>
        [JsonIgnore]
        public double DoubleValue
        {
            get
            {
                double value;
                if (ParameterType == ProtocolParameterType.Double && Double.
                    TryParse(Value, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
                    return value;
                else
                    return Double.NaN;
            }
        }

        
    }
}
