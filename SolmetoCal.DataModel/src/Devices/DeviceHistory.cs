/*
 * Records one saved snapshot of a device list with a version number and who made it. TimeStamp
 * returns the value set through its setter if there is one, otherwise the serialized UTC stamp
 * converted to local time; both private backing members go to JSON while TimeStamp itself does
 * not.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SolmetoCal.DataModel.Devices
{
    public class DeviceHistory
    {
        public int Version { get; set; }

        [JsonProperty]
        private DateTimeOffset TimeStampUtc { get; set; }

        [JsonIgnore]
        public DateTimeOffset TimeStamp
        {
            get
            {
                if (!_timeStamp.HasValue)
                {
                    return TimeStampUtc.ToLocalTime();
                }
                else
                {
                    return _timeStamp.Value;
                }
            }
            set => _timeStamp = value;
        }

        [JsonProperty]
        private DateTimeOffset? _timeStamp;

        public string Who { get; set; }

        public List<DeviceDto> Devices { get; set; } = new List<DeviceDto>();
    }
}
