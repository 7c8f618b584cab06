using System;
using System.Collections.Generic;

namespace BranoTro.Experiment
{
    /// <summary>
    /// Represents an entry of an experiment in the ExperimentRunLog
    /// </summary>
    public interface IExperimentRunLogItem
    {
        /// <summary>
        /// Identifies the run; removal by GUID removes every entry with this value.
        /// </summary>
        Guid ExperimentGuid { get; set; }

        /// <summary>
        /// The experiement name
        /// </summary>
        string ExperimentName { get; set; }

        /// <summary>
        /// The full path for the folder that sits under the experiment
        /// </summary>
        string ExperimentFullFolderPath { get; set; }

        /// <summary>
        /// The name of the experiment folder, without its parent path.
        /// </summary>
        string ExperimentFolderName { get; set; }

        /// <summary>
        /// The name of the experiment data file
        /// </summary>
        string ExperimentDataFileName { get; set; }

        /// <summary>
        /// The date/time the particular experiement data (images, etc.) was deleted from the disk.  
        /// It is null if it has not been deleted.
        /// </summary>
        DateTimeOffset? ExperimentDataDelete { get; set; }

        /// <summary>
        /// The name of the experiment report folder
        /// </summary>
        string ExperimentReportFolderName { get; set; }

        /// <summary>
        /// The name of the instrument connected with this protocol
        /// </summary>
        string InstrumentName { get; set; }
        ExperimentType ExperimentType { get; set; }

        /// <summary>
        /// The IP address of the instrument connected with this protocol
        /// </summary>
        string InstrumentIP { get; set; }

        /// <summary>
        /// The protocol name used for the experiemnt
        /// </summary>
        string Protocol { get; set; }

        /// <summary>
        /// The barcode associated with the experiment
        /// </summary>
        string Barcode { get; set; }

        /// <summary>
        /// The name of the operator that ran the experiment
        /// </summary>
        string Operator { get; set; }

        /// <summary>
        /// The temperature of the experimental run
        /// </summary>
        string Temperature { get; set; }

        
        

        /// <summary>
        /// Times at which the run was created, started and completed.
        /// </summary>
        DateTimeOffset CreatedTime { get; set; }
        DateTimeOffset StartedTime { get; set; }
        DateTimeOffset CompletedTime { get; set; }
        bool IsCompressed { get; set; }
        /// <summary>
        /// Null until the run has been transferred.
        /// </summary>
        DateTimeOffset? TransferredTime { get; set; }
        int NumberOfTransferTries { get; set; }
        long ExperimentFolderBytes { get; set; }

        /// <summary>
        /// Returns the folder size in bytes; recalculate asks for a fresh measurement instead of
        /// the stored ExperimentFolderBytes.
        /// </summary>
        long GetExperimentFolderBytes(bool recalculate = false);

        /// <summary>
        /// A list of the samples used in the experiment
        /// </summary>
        List<int> SamplesUsed { get; set; }
    }
}
