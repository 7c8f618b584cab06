/*
 * Builds the log entry of one experiment run by copying fields from its ExperimentData, splitting
 * the given path into folder and data file name. It also keeps the disk space figures used when
 * judging room for runs. The folder size is measured from disk on demand and cached in
 * ExperimentFolderBytes.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BranoTro.Experiment
{
    /// <inheritdoc />
    public class ExperimentRunLogItem : IExperimentRunLogItem
    {
        /// <summary>
        /// Free disk space a new run needs (10 GB).
        /// </summary>
        public static long MinDiskspaceRequired = 10L * 1024 * 1024 * 1024;

        /// <summary>
        /// Smallest size assumed for one stored run when estimating how many runs still fit (5 GB).
        /// </summary>
        public static long MinimumEstimatedExperimentFolderByteEstimate = 5L * 1024 * 1024 * 1024;

        public ExperimentRunLogItem()
        {
        }

        /// <summary>
        /// Makes the log entry of an experiment; path is the experiment folder or its data file.
        /// </summary>
        public ExperimentRunLogItem(string path, ExperimentData data)
        {
            string folder = path;
            string fileName = data.ExperimentDataFileName;
            // The path is taken as the data file when it exists as a file, or when no folder of
            // that name exists and it ends in ".exp" in any case. For example, "D:\Runs\X\Run.exp"
            // gives folder "D:\Runs\X" and file "Run.exp" even before it is written. Otherwise the
            // whole path is the folder and the file name comes from the data.
            if (File.Exists(path) || (!Directory.Exists(path) && Path.HasExtension(path) && string.Equals(Path.GetExtension(path), ".exp", StringComparison.OrdinalIgnoreCase)))
            {
                folder = Path.GetDirectoryName(path);
                fileName = Path.GetFileName(path);
            }

            ExperimentGuid = data.ExperimentGuid;
            ExperimentName = data.ExperimentName;
            ExperimentFullFolderPath = folder;
            // Trailing separators are trimmed first, because GetFileName("D:\Runs\X\") returns an
            // empty string; trimmed, it gives "X".
            ExperimentFolderName = Path.GetFileName(folder?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            // "Run.Exp" is used when neither the path nor the data gives a file name.
            ExperimentDataFileName = string.IsNullOrWhiteSpace(fileName) ? "Run.Exp" : fileName;
            ExperimentReportFolderName = data.ReportSubFolder;
            InstrumentName = data.InstrumentInfo?.InstrumentName;
            InstrumentIP = data.InstrumentIPAddress;
            ExperimentType = data.ExperimentType;
            Protocol = data.Protocol?.Name;
            Barcode = data.Barcode;
            Operator = data.User;
            Temperature = data.RunTemperatureName;
            CreatedTime = data.CreatedTime;
            // With no protocol, the start falls back to the creation time and the completion stays
            // at default(DateTimeOffset).
            StartedTime = data.Protocol?.StartedTime ?? data.CreatedTime;
            CompletedTime = data.Protocol?.CompletedTime ?? default(DateTimeOffset);
            IsCompressed = data.IsCompressed;
            // Only enabled, non-null samples count, and their channel numbers are kept in sample
            // order.
            SamplesUsed = data.Samples.Where(x => x != null && x.Enabled).Select(x => x.Channel).ToList();
        }

        public Guid ExperimentGuid { get; set; }
        public string ExperimentName { get; set; }
        public string ExperimentFullFolderPath { get; set; }
        public string ExperimentFolderName { get; set; }
        public string ExperimentDataFileName { get; set; }
        public DateTimeOffset? ExperimentDataDelete { get; set; }
        public string ExperimentReportFolderName { get; set; }
        public string InstrumentName { get; set; }
        public ExperimentType ExperimentType { get; set; }
        public string InstrumentIP { get; set; }
        public string Protocol { get; set; }
        public string Barcode { get; set; }
        public string Operator { get; set; }
        public string Temperature { get; set; }
        public DateTimeOffset CreatedTime { get; set; }
        public DateTimeOffset StartedTime { get; set; }
        public DateTimeOffset CompletedTime { get; set; }
        public bool IsCompressed { get; set; }
        public DateTimeOffset? TransferredTime { get; set; }
        public int NumberOfTransferTries { get; set; }
        public long ExperimentFolderBytes { get; set; }
        public List<int> SamplesUsed { get; set; } = new List<int>();

        /// <summary>
        /// Measures the folder when asked to or when no size is stored yet; a missing folder
        /// measures 0.
        /// </summary>
        public long GetExperimentFolderBytes(bool recalculate = false)
        {
            // A stored 0 means "not measured yet", so an empty or missing folder is measured again
            // on every call.
            if (recalculate || ExperimentFolderBytes == 0)
            {
                long bytes = 0;
                // The sum covers every file in the folder and all its subfolders.
                if (!string.IsNullOrEmpty(ExperimentFullFolderPath) && Directory.Exists(ExperimentFullFolderPath))
                    bytes = new DirectoryInfo(ExperimentFullFolderPath).EnumerateFiles("*", SearchOption.AllDirectories).Sum(x => x.Length);
                ExperimentFolderBytes = bytes;
            }
            return ExperimentFolderBytes;
        }
    }
}
