/*
 * Declares the contract for a queued run-log entry: the wrapped log item, a download directory,
 * three queue flags, two byte counters, and the error text and time of a failed transfer.
 */
using System;
using BranoTro.Common.Strings;
namespace BranoTro.Experiment
{
    public interface IExperimentRunLogQueueItem
    {
        /// <summary>
        /// This is the only get-only member, so the wrapped item cannot be replaced through this
        /// interface.
        /// </summary>
        IExperimentRunLogItem ExperimentRunLogItem { get; }
        string DownloadTargetDirectory { get; set; }
        bool QueueForUSBReportGeneration { get; set; }
        bool QueueForUSBTransfer { get; set; }
        bool QueueForInstrumentTransfer { get; set; }
        long ExportBytesRemaining { get; set; }
        long ExperimentBytesStart { get; set; }
        string TransferError { get; set; }
        /// <summary>
        /// Nullable, so an implementation can leave it without a value.
        /// </summary>
        DateTimeOffset? LastFailedTransferredTime { get; set; }
    }
}
