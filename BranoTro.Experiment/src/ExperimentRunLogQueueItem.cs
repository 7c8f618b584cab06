/*
 * Pairs one run log item with the destinations and progress of one queued export. The log item is
 * fixed when the entry is built; the transfer flags, byte counts and error fields are set as the
 * transfer runs.
 */
using System;

namespace BranoTro.Experiment
{
    /// <inheritdoc />
    public class ExperimentRunLogQueueItem : IExperimentRunLogQueueItem
    {
        public ExperimentRunLogQueueItem(IExperimentRunLogItem runLogItem)
        {
            ExperimentRunLogItem = runLogItem;
        }

        public IExperimentRunLogItem ExperimentRunLogItem { get; }
        public string DownloadTargetDirectory { get; set; }
        public bool QueueForUSBReportGeneration { get; set; }
        public bool QueueForUSBTransfer { get; set; }
        public bool QueueForInstrumentTransfer { get; set; }
        public long ExportBytesRemaining { get; set; }
        public long ExperimentBytesStart { get; set; }
        public string TransferError { get; set; }
        public DateTimeOffset? LastFailedTransferredTime { get; set; }
    }
}
