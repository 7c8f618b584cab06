using System;
using System.Collections.Generic;

namespace BranoTro.Experiment
{
    /// <summary>
    /// An Experiment Run Log contains a history of experimental runs performed
    /// on the system.
    /// </summary>
    public interface IExperimentRunLog
    {
        /// <summary>
        /// The collection of experiment runs in the log
        /// </summary>
        IReadOnlyList<IExperimentRunLogItem> ExperimentRunLogItems { get; }

        /// <summary>
        /// The collection of currently undispatched/dispatching experiments
        /// </summary>
        IReadOnlyList<IExperimentRunLogQueueItem> ExperimentRunLogQueueItems { get; }

        
        /// <summary>
        /// Adds a experiment run log item to the current run log and returns an
        /// item that can be associated with the upload queue.
        /// </summary>
        /// <param name="runLogItem">The item to add</param>
        /// <returns>The added queue item</returns>
        IExperimentRunLogQueueItem AddExperimentRunLog(IExperimentRunLogItem runLogItem);


        /// <summary>
        /// Removes an experiment run log from the collection.
        /// </summary>
        /// <param name="runLogItem">The run log item to remove</param>
        void RemoveExperimentRunLog(IExperimentRunLogItem runLogItem);

        /// <summary>
        /// Removes an experiment run log from the collection.
        /// </summary>
        /// <param name="experimentGuid">The GUID of the experiment to remove</param>
        void RemoveExperimentRunLog(Guid experimentGuid);
        /// <summary>
        /// Removes the first entry of the log together with its queue item; does nothing when the
        /// log is empty.
        /// </summary>
        void RemoveLastExperimentRunLog();

        /// <summary>
        /// Called to read an experiment run log from a stored file location
        /// </summary>
        void ReadExperimentRunLog();
        /// <summary>
        /// Replaces the log with the contents of the given file; a missing or unreadable file
        /// leaves it unchanged.
        /// </summary>
        void ReadExperimentRunLog(string path);

        /// <summary>
        /// Called to save the current experiment run log to a file location
        /// </summary>
        void SaveExperimentRunLog();

        /// <summary>
        /// Writes the run entries to the given path as JSON, overwriting any existing file.
        /// </summary>
        void SaveExperimentRunLog(string path);

    }
}
