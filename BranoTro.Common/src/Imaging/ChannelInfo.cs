using System;
using System.Collections.Generic;
using System.Linq;
using BranoTro.Common.DataModel;
using Newtonsoft.Json;

namespace BranoTro.Common
{
    /// <summary>
    /// Where and when an image was captured within a cartridge scan: channel, scan indices,
    /// stage position and the channel/magnet edges found in it (in image pixels).
    /// </summary>
    [System.Serializable]
    public class ChannelInfo
    {
        public int Channel { get; set; } = -1;
        public string StepID { get; set; }
        public ScanType ChannelScanType { get; set; }
        public int CartridgeScanIndex { get; set; }
        public int ChannelScanIndex { get; set; }
        public int NumberOfScansPerChannel { get; set; }
        /// <summary>
        /// 1-based index within a z stack; 0 when the image is not part of one.
        /// </summary>
        public int ChannelZScanIndex { get; set; }
        public string ChannelZScanName { get; set; }
        public bool LastCartridgeScan { get; set; }
        public double CartridgeScanProgress { get; set; }
        public ScanPoint4D CapturePosition { get; set; }
        public string SampleName { get; set; }
        public string DyeName { get; set; }
        public string SampleDyeAndAgentName { get; set; }
        public string ImageDisplayName { get; set; }
        public int TopChannelPosition { get; set; }
        public int BottomChannelPosition { get; set; }
        public int TopMagnetPosition { get; set; }
        public int BottomMagnetPosition { get; set; }
        public double TimeSinceStepStartInMin { get; set; }
        /// <summary>
        /// Not serialized: set on the live image only (LxImage.Copy carries it across by hand).
        /// </summary>
        [JsonIgnore]
        public DateTimeOffset? NextScanTime { get; set; }

        /// <summary>
        /// Time since the step started, e.g. "12.5 min".
        /// </summary>
        [JsonIgnore]
        public string TimeSinceStepStartInMinLabel
        {
            get { return string.Format("{0:0.0} min", TimeSinceStepStartInMin); }
        }

        /// <summary>
        /// Channel (lane) label, e.g. "L3".
        /// </summary>
        [JsonIgnore]
        public string ChannelLabel
        {
            get { return "L" + Channel.ToString(); }
        }

        public ChannelInfo Copy()
        {
            ChannelInfo copy = (ChannelInfo)MemberwiseClone();
            copy.CapturePosition = CapturePosition?.Copy();
            return copy;
        }

        /// <summary>
        /// Number of z planes in a set of images: the highest z index found (z indices are 1-based).
        /// </summary>
        public static int GetNumberOfZScans(IEnumerable<LxImage> images)
        {
            if (images == null) return 0;
            var indices = images.Where(x => x?.ChannelInfo != null).Select(x => x.ChannelInfo.ChannelZScanIndex).ToList();
            return indices.Count > 0 ? indices.Max() : 0;
        }

        /// <summary>
        /// Sample name with the dyes of the two fluorescence modes and the agent concentration,
        /// e.g. "Sample1_DyeA_DyeB_2.5uM". Missing dyes and a zero concentration are left out.
        /// </summary>
        public static string GetSampleDyeAgentComboName(string sampleName, StainConfig modeConfig1, StainConfig modeConfig2, double agentConcentration)
        {
            string name = sampleName ?? string.Empty;
            if (!string.IsNullOrEmpty(modeConfig1?.DyeName)) name += "_" + modeConfig1.DyeName;
            if (!string.IsNullOrEmpty(modeConfig2?.DyeName)) name += "_" + modeConfig2.DyeName;
            if (agentConcentration != 0) name += "_" + agentConcentration.ToString() + "uM";
            return name;
        }
    }
}
