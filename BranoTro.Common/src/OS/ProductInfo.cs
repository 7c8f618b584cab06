using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Reflection;

namespace BranoTro.Common.OS
{
    /// <summary>
    /// Holds the instrument's identity and software version. Every string property defaults to ""
    /// rather than null.
    /// </summary>
    public class ProductInfo
    {
        /// <summary>
        /// The user defined name. Default is "".
        /// </summary>
        public string InstrumentName { get; set; }

        /// <summary>
        /// The instrument serial number. This is factory programmed. So it's "" for Developer's PCs.
        /// </summary>
        public string InstrumentSN { get; set; }

        /// <summary>
        /// The instrument model. Default is "EOS".
        /// </summary>
        public string InstrumentModel { get; set; }

        /// <summary>
        /// The software version read with AssemblyHelper class. Default is "".
        /// </summary>
        public string SoftwareVersion { get; set; }

        /// <summary>
        /// The original instrument name based on instrument model and sn.
        /// </summary>
        [JsonIgnore]
        public string InstrumentOriginalName
        {
            get
            {
                // With no serial number the name is the model alone, e.g. "EOS"; with serial "123"
                // it becomes "EOS-123".
                if (String.IsNullOrEmpty(InstrumentSN)) return InstrumentModel;
                else return InstrumentModel + "-" + InstrumentSN;
            }
        }

        /// <summary>
        /// The ProductInfo Constructor.
        /// </summary>
        public ProductInfo()
        {
            // Empty strings rather than nulls let callers concatenate and test with IsNullOrEmpty
            // without null checks.
            InstrumentName = "";
            InstrumentSN = "";
            InstrumentModel = "";
            SoftwareVersion = "";
        }

        /// <summary>
        /// Gets the parsed version of SoftwareVersion.
        /// This converts bits of the SoftwareVersion into bits that Squirrels expect.
        /// The SoftwareVersion is defined as Major.Minor.Release.Build.
        /// The SoftwareVersion can be empty for developer or incorrectly formatted.
        /// In those cases, the parsed version is "0.0.0,0".
        /// Squirrel may use this to create or name an executable.
        /// </summary>
        public void GetSoftwareVersionAndBuild(out string version, out string build)
        {
            // These defaults are what the caller gets whenever SoftwareVersion is missing or does
            // not have exactly four parts.
            version = "0.0.0";
            build = "0";

            if (String.IsNullOrEmpty(SoftwareVersion)) return;

            string[] parsedStr = SoftwareVersion.Split('.');
            if (parsedStr.Length != 4) return;

            version = parsedStr[0] + "." + parsedStr[1] + "." + parsedStr[2];
            build = parsedStr[3];
        }

        /// <summary>
        /// Gets the instrument product information.
        /// </summary>
        /// <returns>The instrument ProductInfo object.</returns>
        public static ProductInfo GetInstrumentProductInfo()
        {
            ProductInfo pInfo = new ProductInfo();
            pInfo.InstrumentName = GetInstrumentName();
            pInfo.InstrumentSN = GetInstrumentSN();
            pInfo.InstrumentModel = GetInstrumentModel();
            // The entry assembly is null when called from unmanaged code, which leaves
            // SoftwareVersion null rather than "".
            pInfo.SoftwareVersion = Assembly.GetEntryAssembly()?.GetName()?.Version.ToString();
            return pInfo;
        }

        /// <summary>
        /// Updates the instrument name. 
        /// </summary>
        /// <param name="name">The user defined name.</param>
        public static void UpdateInstrumentName(string name)
        {
            SetInstrumentUserDefinedName(name);
        }

        /// <summary>
        /// Updates the instrument's user defined name.
        /// </summary>
        /// <param name="pInfo">The product information holding the name.</param>
        public static void UpdateInstrumentProductInfo(ProductInfo pInfo)
        {
            if (pInfo != null)
                SetInstrumentUserDefinedName(pInfo.InstrumentName);
        }

        /// <summary>
        /// The user-defined name is stored per Windows user, so each account, including a service
        /// account, sees its own name.
        /// </summary>
        private static string _BranoTroEOSUserKey = $"{Registry.CurrentUser?.ToString()}\\SOFTWARE\\GartaTro\\BranoTro EOS"; // Registry for this user - windows user or service
        /// <summary>
        /// Serial number and model are read from the machine-wide key so that a service account can
        /// also see them.
        /// </summary>
        private static string _BranoTroEOSBioLocalMachineKey = $"{Registry.LocalMachine?.ToString()}\\SOFTWARE\\GartaTro\\BranoTro EOS"; // Registry for the computer, which service user can access

        private static string GetInstrumentSN()
        {
            string sn = "";

            try
            {
                // The default is returned when the value is absent. A null result, meaning the key
                // itself is missing, keeps "".
                if (Registry.GetValue(_BranoTroEOSBioLocalMachineKey, nameof(InstrumentSN), "") is {} value)
                    sn = value.ToString();
            }
            catch
            {
                sn = "";
            }

            return sn;
        }

        private static string GetInstrumentModel()
        {
            string model = "";

            try
            {
                // When the value is absent the model defaults to "EOS". When the key is missing,
                // the result is null and the model stays "".
                if (Registry.GetValue(_BranoTroEOSBioLocalMachineKey, nameof(InstrumentModel), "EOS") is {} value)
                    model = value.ToString();
            }
            catch
            {
                model = "EOS";
            }

            return model;
        }

        private static string GetInstrumentUserDefinedName()
        {
            string username = "";

            try
            {
                if (Registry.GetValue(_BranoTroEOSUserKey, nameof(InstrumentName), "") is {} value)
                    username = value.ToString();
            }
            catch
            {
                username = "";
            }

            return username;
        }

        private static bool SetInstrumentUserDefinedName(string name)
        {
            bool success = true;

            try
            {
                // A null name is passed through unchecked. Any failure is reported only through
                // the return value, which callers ignore.
                Registry.SetValue(_BranoTroEOSUserKey, nameof(InstrumentName), name);
            }
            catch
            {
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Precedence: the user-defined name, then model-serial, then the model alone. This matches
        /// InstrumentOriginalName when no user name is set.
        /// </summary>
        private static string GetInstrumentName()
        {
            var sn = GetInstrumentSN();
            var model = GetInstrumentModel();
            var username = GetInstrumentUserDefinedName();

            string instrumentName;
            if (!String.IsNullOrEmpty(username)) instrumentName = username;
            else if (!String.IsNullOrEmpty(sn)) instrumentName = model + "-" + sn;
            else instrumentName = model;

            return instrumentName;
        }
    }
}
