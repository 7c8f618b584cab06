/*
 * Holds named analysis settings loaded from a config file for each analysis type, each tagged with
 * the cartridge type it applies to. GetAnalysisParameters reads the list for one analysis type.
 * FindParameter picks an entry by ParameterID and cartridge type, where the value "All Cartridge
 * Types" matches any requested type. Typed subclasses carry a double, a Range, a string or a list
 * of strings as Value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using BranoTro.Common;
using BranoTro.Common.OS;

namespace BranoTro.Analysis
{
    public class AnalysisParameter
    {
        private const string AllCartridgeTypes = "All Cartridge Types";

        /// <summary>
        /// JsonProperty lets Json.NET set these private setters when it reads the config file.
        /// </summary>
        [JsonProperty]
        public string CartridgeParameterType { get; private set; }
        [JsonProperty]
        public string ParameterID { get; private set; }

        public AnalysisParameter()
        {
            this.CartridgeParameterType = null;
            this.ParameterID = null;
        }

        public AnalysisParameter(string cartridgeParameterType, string parameterID)
        {
            this.CartridgeParameterType = cartridgeParameterType;
            this.ParameterID = parameterID;
        }

        public bool SameCartridgeParameterType(string cartridgeParameterType)
        {
            // Uses plain string equality, so an entry with a null type matches a null request; the
            // wildcard entry matches every request, including null.
            return (cartridgeParameterType == this.CartridgeParameterType) ||
                (this.CartridgeParameterType == AllCartridgeTypes);
        }

        public static AnalysisParameter FindParameter(List<AnalysisParameter> analysisParameters,
            string cartridgeParameterType, string parameterID)
        {
            // List.Find returns the first match in list order, or null. With entries (All
            // Cartridge Types, X) and then (A, X), a lookup for A and X gets the wildcard entry,
            // so a specific entry must come before the wildcard to win.
            return analysisParameters.Find(x => x.ParameterID == parameterID
                && x.SameCartridgeParameterType(cartridgeParameterType));
        }

        public static List<AnalysisParameter> GetAnalysisParameters(AnalysisType analysisType)
        {
            string filename = AnalysisFiles.GetConfigFileName(analysisType);
            // The path is the application folder joined with the config file name for this type.
            return Serialization.FromJsonFile<List<AnalysisParameter>>(
                Path.Combine(BranoTroEnvironment.GetApplicationPath(BranoTroPath.AppFolder), filename));
        }
    }

    public class AnalysisParameterDouble : AnalysisParameter
    {
        [JsonProperty]
        public double Value { get; private set; }

        public AnalysisParameterDouble() : base()
        {
            // NaN rather than 0 marks the value as unset until deserialization or the other
            // constructor fills it in.
            this.Value = double.NaN;
        }

        public AnalysisParameterDouble(string cartridgeParameterType, string parameterID, double value) :
            base(cartridgeParameterType, parameterID)
        {
            this.Value = value;
        }
    }

    public class AnalysisParameterRange : AnalysisParameter
    {
        [JsonProperty]
        public Range Value { get; private set; }

        public AnalysisParameterRange() : base()
        {
            this.Value = null;
        }

        public AnalysisParameterRange(string cartridgeParameterType, string parameterID, Range value) :
            base(cartridgeParameterType, parameterID)
        {
            this.Value = value;
        }
    }

    public class AnalysisParameterString : AnalysisParameter
    {
        [JsonProperty]
        public string Value { get; private set; }

        public AnalysisParameterString() : base()
        {
            this.Value = null;
        }

        public AnalysisParameterString(string cartridgeParameterType, string parameterID, string value) :
            base(cartridgeParameterType, parameterID)
        {
            this.Value = value;
        }
    }

    public class AnalysisParameterStrings : AnalysisParameter
    {
        [JsonProperty]
        public List<string> Value { get; private set; }

        public AnalysisParameterStrings() : base()
        {
            this.Value = null;
        }

        public AnalysisParameterStrings(string cartridgeParameterType, string parameterID, List<string> value) :
            base(cartridgeParameterType, parameterID)
        {
            this.Value = value;
        }
    }
}
