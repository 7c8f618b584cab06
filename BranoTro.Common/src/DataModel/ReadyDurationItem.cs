/*
 * Records how long a protocol took to reach ready at given ambient and object temperatures, and
 * loads a JSON list of such records. ReadHistory also reads an older file layout of <key, ambient,
 * duration> tuples. It turns each tuple into a record with object temperature 35 and no core
 * serial number or time stamp.
 */
using BranoTro.Common.OS;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace BranoTro.Common.DataModel
{
    public class ReadyDurationItem
    {
        [JsonProperty]
        public string ProtocolKey { get; private set; } = null;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private DateTimeOffset? _timeStamp;
        [JsonProperty]
        public DateTimeOffset? TimeStamp { get => _timeStamp; private set => _timeStamp = value; }
        [JsonProperty]
        public double AmbientTemperature { get; private set; } = Double.NaN;
        [JsonProperty]
        public double ObjectTemperature { get; private set; } = Double.NaN;
        [JsonProperty]
        public double Duration { get; private set; } = Double.NaN;
        [JsonProperty]
        public string CoreSN { get; private set; } = null;

        public ReadyDurationItem()
        {
        }

        public ReadyDurationItem(string key, double ambientT, double objectT, double duration, string coreSN, DateTimeOffset? timestamp)
        {
            ProtocolKey = key;
            AmbientTemperature = ambientT;
            ObjectTemperature = objectT;
            Duration = duration;
            CoreSN = coreSN;

            TimeStamp = timestamp;
        }

        /// <summary>
        /// Returns an empty list when the file is absent or any read throws; a null result from the
        /// reader is returned as is.
        /// </summary>
        public static List<ReadyDurationItem> ReadHistory(string fname)
        {
            List<ReadyDurationItem> rdItems = null;
            try
            {
                if(!File.Exists(fname))
                    return new List<ReadyDurationItem>();

                // Read
                rdItems = Serialization.FromJsonFile<List<ReadyDurationItem>>(fname);
                if (rdItems != null && rdItems.Count > 0)
                {
                    // A null key on the first record is taken as the old layout, so the file is
                    // read again as tuples; if that gives no rows or an empty first key, the
                    // result is an empty list.
                    if (rdItems[0].ProtocolKey == null)
                    { // May be the old format
                        rdItems = new List<ReadyDurationItem>();
                        List<Tuple<string, double, double>> oldItems = Serialization.FromJsonFile<List<Tuple<string, double, double>>>(fname);
                        if (oldItems != null && oldItems.Count > 0)
                        {
                            if (!string.IsNullOrEmpty(oldItems[0].Item1))
                            { // old format: <key, ambient, duration>
                                // Old rows get a null CoreSN, so the history lookup in
                                // TemperatureControlProtocol skips them, because it needs a
                                // non-empty CoreSN.
                                foreach (var item in oldItems)
                                    rdItems.Add(new ReadyDurationItem(item.Item1, item.Item2, 35, item.Item3, null, null));
                            }
                        }
                    }
                }
            }
            catch
            { // Ignore any exception
                rdItems = new List<ReadyDurationItem>();
            }

            return rdItems;
        }
    }
}
