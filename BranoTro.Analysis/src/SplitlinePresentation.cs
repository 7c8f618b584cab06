/*
 * Plain data holders for presenting splitlines. SplitlinePresentationData bundles a cartridge scan
 * index, images, density profiles and metric labels with a list of SplitlineMetrics. Each
 * SplitlineMetrics pairs a splitline value and imaging mode with string metric pairs.
 */
using System;
using System.Collections.Generic;
using BranoTro.Common;

using BranoTro.ImageProcessing;

namespace BranoTro.Analysis {
    public class SplitlineMetrics {
        public ImagingModeName ImagingModeName { get; set; }
        public double SplitlineValue { get; set; }
        public bool IsDefault { get; set; }
        /// <summary>
        /// No collection here is initialized, so a new instance starts with null lists until one is
        /// assigned.
        /// </summary>
        public List<System.Tuple<string, string>> Metrics { get; set; }
    }

    public class SplitlinePresentationData {
        public double AgentConc { get; set; }

        public int CartridgeScanIndex { get; set; }
        public double SplitlineValue { get; set; }
        public List<LxImage> Images { get; set; }
        public List<double[]> DensityProfiles { get; set; }
        public List<string> MetricsLabels { get; set; }
        public List<SplitlineMetrics> SplitlinesAndMetrics { get; set; }
    }
}
