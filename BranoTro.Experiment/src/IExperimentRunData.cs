using System.Collections.Generic;

namespace BranoTro.Experiment
{
    /// <summary>
    /// A loaded experiment with its image sets, as the history and review screens use it.
    /// </summary>
    public interface IExperimentRunData
    {
        ExperimentData ExperimentData { get; }

        /// <summary>
        /// The set shown in reports.
        /// </summary>
        ExperimentImageSet FinalImageSet { get; set; }

        /// <summary>
        /// One set per step and cartridge scan.
        /// </summary>
        List<ExperimentImageSet> ImageScanSets { get; set; }

        /// <summary>
        /// True when the given data is the same experiment run.
        /// </summary>
        bool IsSame(ExperimentData experimentData);

        /// <summary>
        /// Saves the experiment data through the provider it was loaded with.
        /// </summary>
        string SaveExperiment();
    }
}
