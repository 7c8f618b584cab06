/*
 * Carries the network settings: central PC addresses and net.tcp ports, a regular expression for
 * recognising the instrument's own address, and names and credentials for the data and software
 * update shares. InitWithDefault supplies one central PC address, the regex and the share
 * settings. The two ports keep their initializer values.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;

namespace BrineTo.DataModel
{
    [Serializable]
    public class NetworkModuleData : ModuleData
    {
        /// <summary>
        /// A list, so more than one central PC address can be configured.
        /// </summary>
        public List<string> CentralPCIpAddresses { get; set; }
        public int CentralPCPort { get; set; } = 9000; // net.tcp port of the central PC's InstrumentToCentral service
        public int InstrumentPort { get; set; } = 9001; // net.tcp port of this instrument's CentralToInstrument service
        public string InstrumentIPAddressRegex { get; set; }
        public string DataShare { get; set; }
        public string DataShareUser { get; set; }
        public string DataSharePassword { get; set; }
        public string SoftwareUpdateShare { get; set; }
        public string SoftwareUpdateShareUser { get; set; }
        public string SoftwareUpdateSharePassword { get; set; }

        public NetworkModuleData()
        {
            ModuleName = "NetworkModule";
        }

        public override void InitWithDefault()
        {
            // The pattern is anchored at the start and ends after the third octet's dot, so only
            // the first three octets are checked; the third group accepts 0 to 254.
            InstrumentIPAddressRegex = @"^10\.88\.(25[0-4]|2[0-4][0-9]|1[0-9][0-9]|[1-9]?[0-9])\.";
            CentralPCIpAddresses = new List<string>();
            CentralPCIpAddresses.Add("10.88.255.1");

            DataShare = "PelvarexBioData";
            DataShareUser = "PelvarexBioData";
            DataSharePassword = "<SHARE_PASSWORD>";

            SoftwareUpdateShare = "PelvarexBioSoftware";
            SoftwareUpdateShareUser = "PelvarexBioData";
            SoftwareUpdateSharePassword = "<SHARE_PASSWORD>";
        }
    }
}
