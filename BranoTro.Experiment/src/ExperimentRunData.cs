/*
 * Wraps one loaded ExperimentData with its image sets and the provider that saves it. IsSame
 * matches two runs by GUID when both carry one, and otherwise by experiment folder; SaveExperiment
 * passes the data back to the provider.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BranoTro.Experiment
{
    /// <inheritdoc />
    public class ExperimentRunData : IExperimentRunData
    {
        private readonly IExperimentProvider _provider;

        public ExperimentRunData(ExperimentData experimentData, IExperimentProvider provider)
        {
            ExperimentData = experimentData ?? throw new ArgumentNullException(nameof(experimentData));
            _provider = provider;
        }

        public ExperimentData ExperimentData { get; }
        public ExperimentImageSet FinalImageSet { get; set; }
        public List<ExperimentImageSet> ImageScanSets { get; set; } = new List<ExperimentImageSet>();

        /// <summary>
        /// Same run GUID, or with no GUID on the other side, the same experiment folder.
        /// </summary>
        public bool IsSame(ExperimentData experimentData)
        {
            if (experimentData == null)
                return false;
            // The GUID test needs a GUID on both sides; if either is empty, a GUID on the other
            // side is ignored and the folders decide.
            if (experimentData.ExperimentGuid != Guid.Empty && ExperimentData.ExperimentGuid != Guid.Empty)
                return experimentData.ExperimentGuid == ExperimentData.ExperimentGuid;
            // Both paths go through GetFullPath and are compared ignoring case, so "C:\Runs\A"
            // matches "c:\runs\b\..\a"; an empty folder on the other side never matches.
            return !string.IsNullOrEmpty(experimentData.ExperimentFullPathFolderName)
                && string.Equals(Path.GetFullPath(experimentData.ExperimentFullPathFolderName), Path.GetFullPath(ExperimentData.ExperimentFullPathFolderName ?? ""), StringComparison.OrdinalIgnoreCase);
        }

        public string SaveExperiment()
        {
            return _provider.SaveExperiment(ExperimentData);
        }
    }
}
