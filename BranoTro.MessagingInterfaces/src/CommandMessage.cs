/*
 * Carries one command between parts of the system: a numeric command id with a name looked up from
 * CommandType, a status code, source and target addresses, a timestamp and four keyed parameter
 * tables for strings, objects, byte arrays and ushort arrays. A message is built from an id,
 * copied from another message, or rebuilt from JSON text or its UTF-8 bytes, and
 * GetSerializeString and GetSerializeBytes give the matching outbound forms. Setting CommandID
 * refreshes CommandName, and each public constructor recomputes the name from the number. Typed
 * query helpers store bool, int, double and string values as text under fixed keys in the string
 * table and read them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BranoTro.Common;
using Newtonsoft.Json;

namespace BranoTro.MessagingInterfaces
{
    [Serializable]
    public class CommandMessage
    {

        // private
        int _commandid;
        /// <summary>
        /// Keyed string parameters, which also hold the clientid entry and the values written by
        /// the query helpers.
        /// </summary>
        private Dictionary<string, string> parameters;
        private Dictionary<string, object> parameterobjects;
        private Dictionary<string, byte[]> parameters_byte;
        private Dictionary<string, ushort[]> parameters_ushort;
        /// <summary>
        /// Set to local DateTime.Now when a message is built from an id or copied, but taken from
        /// the sender's JSON when rebuilt from text or bytes.
        /// </summary>
        private DateTime timeStamp;

        // public

        public int Target { get; set; }

        public int CommandID
        {
            get { return _commandid; }
            // Keeps CommandName in step with the number, so any later assignment of the id also
            // replaces a name set by hand.
            set
            {
                _commandid = value;
                CommandName = CanonicalName(_commandid);
            }
        }

        // CommandType gives several names to one number (each caller's own spelling). Enum.ToString
        // may return any of them, so names are taken from the first member declared for a number.
        private static readonly Dictionary<int, string> _canonicalNames = typeof(CommandType)
            .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
            .GroupBy(f => (int)f.GetRawConstantValue())
            .ToDictionary(g => g.Key, g => g.First().Name);

        /// <summary>
        /// Returns the name of the first CommandType member declared for the number, or the number
        /// as text when no member has it; if no member has the value 999, the name becomes "999".
        /// </summary>
        private static string CanonicalName(int cmdid)
        {
            return _canonicalNames.TryGetValue(cmdid, out string name) ? name : cmdid.ToString();
        }

        /// <summary>
        /// Has a public setter, so a name assigned after CommandID stays until CommandID is set
        /// again.
        /// </summary>
        public string CommandName { get; set; }

        public string TargetIPAddress { get; set; }

        public string SourceIPAddress { get; set; }

        public bool IsStatusCodeOK
        {
            get { return CommandStatusCode == StatusCode.scOK; }
        }

        /// <summary>
        /// Starts at scUnknown, so IsStatusCodeOK stays false until a status is given.
        /// </summary>
        public StatusCode CommandStatusCode { get; set; } = StatusCode.scUnknown;

        public Dictionary<string, string> CommandParams { get { return parameters; } set { parameters = value; } }

        public Dictionary<string, object> CommandParamObjects { get { return parameterobjects; } set { parameterobjects = value; } }

        public Dictionary<string, byte[]> CommandParamsByte { get { return parameters_byte; } set { parameters_byte = value; } }

        public Dictionary<string, ushort[]> CommandParamsUshort { get { return parameters_ushort; } set { parameters_ushort = value; } }

        public DateTime TimeStamp { get { return timeStamp; } set { timeStamp = value; } }

        /// <summary>
        /// Command message contructors
        /// </summary>

        [JsonConstructor]
        private CommandMessage() { }

        /// <summary>
        /// The id-based constructors create empty, non-null tables; an object made through the
        /// private parameterless constructor keeps null tables unless they are filled afterwards.
        /// </summary>
        public CommandMessage(int cmdid)
        {
            CommandID = cmdid;
            CommandName = CanonicalName(CommandID);
            parameters = new Dictionary<string, string>();
            parameterobjects = new Dictionary<string, object>();
            parameters_byte = new Dictionary<string, byte[]>();
            parameters_ushort = new Dictionary<string, ushort[]>();
            timeStamp = DateTime.Now;
        }

        public CommandMessage(CommandType cmdid)
        {
            CommandID = (int)cmdid;
            CommandName = CanonicalName(CommandID);
            parameters = new Dictionary<string, string>();
            parameterobjects = new Dictionary<string, object>();
            parameters_byte = new Dictionary<string, byte[]>();
            parameters_ushort = new Dictionary<string, ushort[]>();
            timeStamp = DateTime.Now;
        }

        /// <summary>
        /// Chains to the int constructor for the tables and timestamp, then sets the status.
        /// </summary>
        public CommandMessage(int cmdid, StatusCode statusCode) : this(cmdid)
        {
            CommandStatusCode = statusCode;
        }

        public CommandMessage(CommandType cmdid, StatusCode statusCode)
        {
            CommandID = (int)cmdid;
            CommandStatusCode = statusCode;
            CommandName = CanonicalName(CommandID);
            parameterobjects = new Dictionary<string, object>();
            parameters = new Dictionary<string, string>();
            parameters_byte = new Dictionary<string, byte[]>();
            parameters_ushort = new Dictionary<string, ushort[]>();
            timeStamp = DateTime.Now;
        }

        public CommandMessage(CommandType cmdid, StatusCode statusCode, string errorMessage)
        {
            CommandID = (int)cmdid;
            CommandStatusCode = statusCode;
            CommandName = CanonicalName(CommandID);
            parameterobjects = new Dictionary<string, object>();
            parameters = new Dictionary<string, string>();
            // The error text is stored under the "Error" key of the string table, so ToString
            // lists it like any other parameter.
            parameters.Add("Error", errorMessage);
            parameters_byte = new Dictionary<string, byte[]>();
            parameters_ushort = new Dictionary<string, ushort[]>();
            timeStamp = DateTime.Now;
        }

        /// <summary>
        /// If the JSON does not parse, the constructor throws to the caller, so no half-built
        /// message is handed out.
        /// </summary>
        public CommandMessage(string jsonString)
        {
            try
            {
                CommandMessage temp = jsonString.FromJson<CommandMessage>();
                CommandID = temp.CommandID;
                CommandStatusCode = temp.CommandStatusCode;
                SourceIPAddress = temp.SourceIPAddress;
                TargetIPAddress = temp.TargetIPAddress;
                // The name is recomputed from the number rather than taken from the JSON, so
                // whatever name the sender wrote is replaced by the canonical one.
                CommandName = CanonicalName(CommandID);
                parameters = temp.CommandParams;
                parameterobjects = temp.CommandParamObjects;
                parameters_byte = temp.CommandParamsByte;
                parameters_ushort = temp.CommandParamsUshort;
                // Keeps the sender's timestamp rather than the time of receipt.
                timeStamp = temp.timeStamp;
                Target = temp.Target;
            }
            catch (Exception)
            {
                throw;
            }

        }

        /// <summary>
        /// Copies the id, status and both addresses but starts fresh tables and a new timestamp, so
        /// the new message keeps its routing details without the old payload.
        /// </summary>
        public CommandMessage(CommandMessage one)
        {
            CommandID = one.CommandID;
            CommandName = CanonicalName(CommandID);
            CommandStatusCode = one.CommandStatusCode;
            SourceIPAddress = one.SourceIPAddress;
            TargetIPAddress = one.TargetIPAddress;

            parameters = new Dictionary<string, string>();
            // Only the clientid entry is carried over. The source must have a non-null
            // CommandParams table, or this lookup throws.
            if (one.CommandParams.ContainsKey("clientid"))
                 parameters.Add("clientid", one.CommandParams["clientid"]);

            parameters_byte = new Dictionary<string, byte[]>();
            parameters_ushort = new Dictionary<string, ushort[]>();
            parameterobjects = new Dictionary<string, object>();
            timeStamp = DateTime.Now;
        }

        /// <summary>
        /// Same as the string constructor, after UTF-8 decoding. Bad bytes, bad JSON or a null
        /// array throw to the caller in the same way.
        /// </summary>
        public CommandMessage(byte[] bValue)
        {
            try
            {
                CommandMessage temp = Encoding.UTF8.GetString(bValue).FromJson<CommandMessage>();

                CommandID = temp.CommandID;
                CommandName = CanonicalName(CommandID);
                SourceIPAddress = temp.SourceIPAddress;
                TargetIPAddress = temp.TargetIPAddress;
                parameterobjects = temp.CommandParamObjects;
                parameters = temp.CommandParams;
                parameters_byte = temp.CommandParamsByte;
                parameters_ushort = temp.CommandParamsUshort;
                timeStamp = temp.timeStamp;
                Target = temp.Target;
                CommandStatusCode = temp.CommandStatusCode;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine();
            // Shows the canonical name, not the raw number, for example the first declared
            // CommandType member name.
            sb.AppendLine(string.Format("  CommandID: {0}", CanonicalName(CommandID)));
            sb.AppendLine(string.Format("  CommandStatus: {0} ", CommandStatusCode));

            if (CommandParams.Count() > 0)
            {
                sb.AppendLine("  CommandParams: ");
                foreach (var pair in CommandParams)
                {
                    string display = pair.Value;
                    // Entries whose value is null are left out of the listing entirely.
                    if (display != null)
                    {
                        // Long values are cut for display; a 60-character value shows its first 50
                        // characters followed by " ... ...".
                        if (display.Length > 50)
                        {
                            display = display.Substring(0, 50) + " ... ...";
                        }
                        sb.AppendLine("    " + pair.Key + " ==> " + display);
                    }
                }
            }

            if (CommandParamsByte.Count() > 0)
            {
                sb.AppendLine("  CommandParamsByte: ");
                foreach (var pair in CommandParamsByte)
                {
                    // Each byte takes two hex digits plus a separating space, so 17 bytes give
                    // exactly 50 characters and are shown in full, while 18 bytes give 53 and are
                    // cut back to the first 17.
                    string display = BitConverter.ToString(pair.Value).Replace("-", " ");
                    if (display.Length > 50)
                    {
                        display = display.Substring(0, 50) + " ... ...";
                    }
                    sb.AppendLine("    " + pair.Key + " ==> " + display);
                }
            }

            if (CommandParamsUshort.Count() > 0)
            {
                sb.AppendLine("  CommandParamsUshort: ");
                foreach (var pair in CommandParamsUshort)
                {
                    // Only the keys are listed for ushort arrays, not their contents.
                    sb.AppendLine("    " + pair.Key);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Creates the string table if it is null, which can happen for an object made through the
        /// parameterless constructor, then adds or overwrites the clientid entry.
        /// </summary>
        public void UpdateClientID(string guid)
        {
            if (CommandParams == null)
            {
                CommandParams = new Dictionary<string, string>();
            }

            if (!CommandParams.ContainsKey("clientid"))
            {
                CommandParams.Add("clientid", guid);
            }
            else
            {
                CommandParams["clientid"] = guid;
            }
        }

        public string GetSerializeString()
        {
            return this.ToJson();
        }

        public byte[] GetSerializeBytes()
        {
            // Uses UTF-8, the same encoding the byte-array constructor decodes with, so these
            // bytes can be fed back into that constructor.
            return Encoding.UTF8.GetBytes(GetSerializeString());
        }

        /// <summary>
        /// Serializes the array passed in, not this message.
        /// </summary>
        public string GetSerializeHexString(byte[] data)
        {
            return data.ToJson();
        }

        public bool? GetQueryValueBool()
        {
            // Returns null both when the key is absent and when its text does not parse.
            // CommandParams must not be null.
            if (parameters.ContainsKey(ApiConstants.apiKeys[ParamsId.QueryBool]))
            {
                bool temp = false;
                // bool.TryParse ignores case, so "True" and "true" both read as true; this matches
                // the "True" or "False" text written by SetQueryValueBool.
                if (bool.TryParse(parameters[ApiConstants.apiKeys[ParamsId.QueryBool]], out temp))
                {
                    return temp;
                }
            }
            return null;
        }

        public void SetQueryValueBool(bool? value)
        {
            // Passing null stores a null value under the key rather than removing it, and the
            // getter then returns null because parsing null fails.
            parameters[ApiConstants.apiKeys[ParamsId.QueryBool]] = value?.ToString();
        }

        public int? GetQueryValueInt()
        {
            if (parameters.ContainsKey(ApiConstants.apiKeys[ParamsId.QueryInt]))
            {
                int temp = 0;
                // NumberStyles.Any with the invariant culture accepts group separators and
                // surrounding white space, so " 1,000 " reads as 1000.
                if (int.TryParse(parameters[ApiConstants.apiKeys[ParamsId.QueryInt]], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out temp))
                {
                    return temp;
                }
            }
            return null;
        }

        public void SetQueryValueInt(int? value)
        {
            // Written with the invariant culture so the text parses the same way on any machine
            // culture.
            parameters[ApiConstants.apiKeys[ParamsId.QueryInt]] = value?.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public double? GetQueryValueDouble()
        {
            if (parameters.ContainsKey(ApiConstants.apiKeys[ParamsId.QueryDouble]))
            {
                double temp = 0;
                if (double.TryParse(parameters[ApiConstants.apiKeys[ParamsId.QueryDouble]], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out temp))
                {
                    return temp;
                }
            }
            return null;
        }

        public void SetQueryValueDouble(double? value)
        {
            // With the invariant culture 2.5 is written as "2.5" even where the local culture
            // would write "2,5", which keeps it readable by the getter.
            parameters[ApiConstants.apiKeys[ParamsId.QueryDouble]] = value?.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns null both for a missing key and for a key stored with a null value, so callers
        /// cannot tell the two apart.
        /// </summary>
        public string GetQueryValueString()
        {
            if (parameters.ContainsKey(ApiConstants.apiKeys[ParamsId.QueryString]))
            {
                return parameters[ApiConstants.apiKeys[ParamsId.QueryString]];
            }
            return null;
        }

        public void SetQueryValueString(string value)
        {
            // Overwrites any earlier value, and a null value is kept as a null entry.
            parameters[ApiConstants.apiKeys[ParamsId.QueryString]] = value;
        }
    }
}
