/*
 * Keeps an in-memory log of experiment runs plus a parallel queue that holds one wrapper per run
 * item, and reads or writes the run items as a JSON file. Every read and write of the two lists
 * happens under one lock, so adding, removing, loading and the snapshot getters can be called from
 * different threads. Only the run items are saved; the queue is rebuilt from them on each read, so
 * queue items do not survive a save and reload.
 */
using BranoTro.Common.OS;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BranoTro.Experiment.DataModel
{
    [Serializable()]
    public class ExperimentRunLogFile : IExperimentRunLog
    {
        /// <summary>
        /// The list of the experiment log queue
        /// </summary>
        private List<IExperimentRunLogQueueItem> _experimentLogQueueItems = new List<IExperimentRunLogQueueItem>();

        /// <summary>
        /// The list of experiment runs that this log file has
        /// </summary>
        private List<IExperimentRunLogItem> _experimentRunLogItems = new List<IExperimentRunLogItem>();

        /// <summary>
        /// A lock object for thread safety
        /// </summary>
        private object _syncLock = new object();




        /// <inheritdoc />
        public IReadOnlyList<IExperimentRunLogQueueItem> ExperimentRunLogQueueItems
        {
            get
            {
                lock (_syncLock)
                {
                    // Returns a copy taken under the lock, so callers can enumerate it while other
                    // threads add or remove entries; later changes do not show up in the returned
                    // list.
                    return _experimentLogQueueItems.ToList();
                }
            }
        }


        /// <inheritdoc />
        public IReadOnlyList<IExperimentRunLogItem> ExperimentRunLogItems
        {
            get
            {
                lock (_syncLock)
                {
                    return _experimentRunLogItems.ToList();
                }
            }
        }


        /// <inheritdoc />
        public IExperimentRunLogQueueItem AddExperimentRunLog(IExperimentRunLogItem runLogItem)
        {
            lock (_syncLock)
            {
                _experimentRunLogItems.Add(runLogItem);

                // Each run item gets exactly one queue item wrapping it; the remove methods depend
                // on this pairing and find queue entries through their ExperimentRunLogItem.
                ExperimentRunLogQueueItem queueItem = new ExperimentRunLogQueueItem(runLogItem);
                _experimentLogQueueItems.Add(queueItem);

                return queueItem;
            }
        }


        /// <inheritdoc />
        public void RemoveExperimentRunLog(Guid experimentGUID)
        {
			lock(_syncLock)
			{
				// Removes every entry with this GUID, duplicates included, and then every queue
				// item wrapping such an entry.
				_experimentRunLogItems.RemoveAll(x => x.ExperimentGuid == experimentGUID);

				_experimentLogQueueItems.RemoveAll(x => x.ExperimentRunLogItem.ExperimentGuid == experimentGUID);
			}
        }


        /// <inheritdoc />
        public void RemoveExperimentRunLog(IExperimentRunLogItem runLogItem)
        {
            lock (_syncLock)
            {
                // List.Remove drops only the first equal entry, while the queue side removes every
                // wrapper whose item is this same reference.
                _experimentRunLogItems.Remove(runLogItem);

                _experimentLogQueueItems.RemoveAll(x => x.ExperimentRunLogItem == runLogItem);
            }
        }


        /// <inheritdoc />
        public void RemoveLastExperimentRunLog()
        {
            lock (_syncLock)
            {
                // Takes the entry at index 0, which is the earliest one added or loaded; on an
                // empty log nothing happens.
                IExperimentRunLogItem removeRunLogItem = _experimentRunLogItems.FirstOrDefault();

                if (removeRunLogItem != null)
                {
                    _experimentRunLogItems.Remove(removeRunLogItem);
                    _experimentLogQueueItems.RemoveAll(x => x.ExperimentRunLogItem == removeRunLogItem);
                }
            }

        }


        /// <inheritdoc />
        public void ReadExperimentRunLog(string experimentLogPath)
        {
            // Any exception is swallowed, so if reading or parsing throws, the current lists stay
            // as they were; a missing file or a null result also leaves them unchanged.
            try
            {
                lock (_syncLock)
                {
                    if (System.IO.File.Exists(experimentLogPath))
                    {
                        // Deserializes into the concrete item class so the deserializer has a type
                        // it can create, then exposes the items through the interface list.
                        var experimentRunLogItems = Common.Serialization.FromJsonFile<List<ExperimentRunLogItem>>(experimentLogPath);

                        if (experimentRunLogItems != null)
                        {
                            // Replaces both lists instead of merging, and builds a fresh queue
                            // item for each loaded entry, so queue items returned earlier are no
                            // longer held by the log.
                            _experimentRunLogItems = new List<IExperimentRunLogItem>(experimentRunLogItems);
                            _experimentLogQueueItems = new List<IExperimentRunLogQueueItem>();

                            foreach (var runLogItem in _experimentRunLogItems)
                            {
                                _experimentLogQueueItems.Add(new ExperimentRunLogQueueItem(runLogItem));
                            }
                        }
                    }
                }
            }
            catch
            {

            }
        }


        /// <inheritdoc />
        public void ReadExperimentRunLog()
        {
            ReadExperimentRunLog(BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.ExperimentPath, BranoTroEnvironment.RunLogFilename));
        }


        /// <inheritdoc />
        public void SaveExperimentRunLog(string experimentLogPath)
        {
            lock (_syncLock)
            {
                    // Unlike reading, a failure to write is not caught and reaches the caller.
                    System.IO.File.WriteAllText(experimentLogPath, Common.Serialization.ToJson(_experimentRunLogItems));
            }
        }


        /// <inheritdoc />
        public void SaveExperimentRunLog()
        {
            // Uses the same default file as the parameterless read, so the two round-trip.
            SaveExperimentRunLog(BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.ExperimentPath, BranoTroEnvironment.RunLogFilename));
        }
     
    }
}
