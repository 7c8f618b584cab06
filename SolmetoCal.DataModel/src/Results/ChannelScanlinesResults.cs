/*
 * Stores the scanline list captured by a channel scanlines test and exposes it without any
 * verdict: evaluation is always NA, the report is the list as JSON, and export returns null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using BranoTro.Common;

namespace SolmetoCal.DataModel.Results
{
    /// <summary>
    /// Data model for channel scanlines test results
    /// </summary>
    public class ChannelScanlinesResults : SolmetoCalResultsBase, ISolmetoCalResult
    {
        #region ISolmetoCalResult

        /// <summary>
        /// Set once by either constructor and serialized with the result.
        /// </summary>
        [JsonProperty]
        public List<ScanLine4D> ChannelScanlinesData { get; private set; }

        [JsonConstructor]
        protected ChannelScanlinesResults(string id, SolmetoCalTestType testType, string instrumentSerialNumber, string instrumentName, 
            string coreSerialNumber, string brineToVersion, string username, DateTimeOffset timeStamp, string solmetoCalVersion, 
            List<ScanLine4D> channelScanlinesData, int devicesVersion, string notes, string testRelativePath)
           : base(id, testType, instrumentSerialNumber, instrumentName, coreSerialNumber, brineToVersion, username, timeStamp, solmetoCalVersion, devicesVersion, notes, testRelativePath)
        {
            ChannelScanlinesData = channelScanlinesData;
        }

        public ChannelScanlinesResults(string instrumentSerialNumber, string instrumentName, string coreSerialNumber, string brineToVersion, 
            string username, string notes, List<ScanLine4D> channelScanlinesData)
           : base(SolmetoCalTestType.ChannelScanlines, instrumentSerialNumber, instrumentName, coreSerialNumber, brineToVersion, username, notes)
        {
            ChannelScanlinesData = channelScanlinesData;
        }

        public EvalResult Evaluate()
        {
            // No limits are consulted, so this test never passes or fails.
            return EvalResult.NA;
        }

        public string FormatDataForReport()
        {
            // The report carries the raw scanline data as JSON text; a null list is passed to the
            // serializer as is.
            return Serialization.ToJson(ChannelScanlinesData);
        }

        public override List<Tuple<string, string>> ExportResults()
        {
            return null;
        }

        #endregion
    }
}
