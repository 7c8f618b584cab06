using System;
using System.IO;
using log4net;
using Newtonsoft.Json;

namespace BranoTro.Common
{
    /// <summary>
    /// JSON reading and writing of the data model, over Newtonsoft.Json. Enums keep the form their
    /// own declaration gives them: those marked with StringEnumConverter are written as their
    /// EnumMember strings, the others as numbers. Objects held through an interface or base type
    /// carry a $type entry so they read back as the same class.
    /// Reading never throws: a missing file or text that does not parse gives the default
    /// (normally null), logged as an error unless LogError is switched off.
    /// </summary>
    public static class Serialization
    {
        private static readonly ILog LCLog = LogManager.GetLogger("General");

        private static JsonSerializerSettings DefaultSettings => new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            Formatting = Formatting.Indented,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        };

        /// <summary>
        /// Whether read failures are logged. Callers that try several formats in turn switch it
        /// off around the tries that may fail.
        /// </summary>
        public static bool LogError { get; set; } = true;

        public static string ToJson<T>(this T obj)
        {
            // The runtime type is the root type, so the top level never carries a $type entry.
            return JsonConvert.SerializeObject(obj, obj?.GetType() ?? typeof(T), DefaultSettings);
        }

        public static T FromJson<T>(this string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return default(T);
            try
            {
                return JsonConvert.DeserializeObject<T>(json, DefaultSettings);
            }
            catch (Exception e)
            {
                if (LogError)
                    LCLog.Error($"Cannot read {typeof(T).Name} from JSON: {e.Message}");
                return default(T);
            }
        }

        /// <summary>
        /// Writes obj to filename, creating its folder when needed.
        /// </summary>
        public static void ToJsonFile<T>(string filename, T obj)
        {
            string folder = Path.GetDirectoryName(filename);
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            File.WriteAllText(filename, obj.ToJson());
        }

        public static void ToJsonFile<T>(this T obj, string filename)
        {
            ToJsonFile<T>(filename, obj);
        }

        /// <summary>
        /// Reads a T from filename; defaultValue when the file is missing or does not parse.
        /// settings replace the defaults when given.
        /// </summary>
        public static T FromJsonFile<T>(string filename, T defaultValue = default(T), JsonSerializerSettings settings = null)
        {
            try
            {
                if (string.IsNullOrEmpty(filename) || !File.Exists(filename))
                {
                    if (LogError)
                        LCLog.Error($"JSON file {filename} does not exist.");
                    return defaultValue;
                }
                T result = JsonConvert.DeserializeObject<T>(File.ReadAllText(filename), settings ?? DefaultSettings);
                return result == null ? defaultValue : result;
            }
            catch (Exception e)
            {
                if (LogError)
                    LCLog.Error($"Cannot read {typeof(T).Name} from {filename}: {e.Message}");
                return defaultValue;
            }
        }
    }
}
