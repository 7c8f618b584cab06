using System.IO;

namespace BranoTro.Experiment
{
    /// <summary>
    /// An experiment file found on disk.
    /// </summary>
    public class ExperimentDiskDataListItem : IExperimentDataListItem
    {
        private string _experimentFolder;

        public ExperimentData ExperimentDataObject { get; set; }

        public string ExperimentFilePath { get; set; }

        /// <summary>
        /// The folder holding the experiment file; the file's folder when not set.
        /// </summary>
        public string ExperimentFolder
        {
            get => _experimentFolder ?? (string.IsNullOrEmpty(ExperimentFilePath) ? null : Path.GetDirectoryName(ExperimentFilePath));
            set => _experimentFolder = value;
        }

        /// <summary>
        /// Disk items have no database record.
        /// </summary>
        public int? RecordID => null;
    }
}
