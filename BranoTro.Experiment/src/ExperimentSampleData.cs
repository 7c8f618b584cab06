using BranoTro.Common;
using BranoTro.Common.DataModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BranoTro.Experiment
{
    /// <summary>
    /// One sample of an experiment, run in one separation channel of the cartridge.
    /// </summary>
    public class ExperimentSampleData
    {
        public int Channel { get; set; }
        public bool Enabled { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Agent concentration of the sample; negative when not given.
        /// </summary>
        public double AgentConcentration { get; set; } = -1;

        /// <summary>
        /// Split line position chosen for the sample.
        /// </summary>
        public double SplitValue { get; set; }

        /// <summary>
        /// Bright field imaging of the sample; set from the cartridge configuration.
        /// </summary>
        public StainConfig BrightField { get; set; }

        public StainConfig StainA { get; set; }
        public StainConfig StainB { get; set; }

        public DateTimeOffset? LevitationStart { get; set; }

        /// <summary>
        /// Stamped when the sample's flow (collection) starts.
        /// </summary>
        public DateTimeOffset? LevitationEnd { get; set; }

        /// <summary>
        /// The imaging modes to capture for this sample: bright field, then the stains that are set.
        /// </summary>
        public List<StainConfig> GetImagingModes()
        {
            List<StainConfig> modes = new List<StainConfig>();
            if (BrightField != null)
                modes.Add(BrightField);
            if (StainA != null)
                modes.Add(StainA);
            if (StainB != null)
                modes.Add(StainB);
            return modes;
        }

        /// <summary>
        /// The names of the imaging modes from GetImagingModes.
        /// </summary>
        public List<ImagingModeName?> GetImagingModeNames()
        {
            return GetImagingModes().Select(x => x.ImagingModeName).ToList();
        }
    }
}
