/*
 * Keeps the app's most-recently-used (MRU) experiment list and a read-only view of the Solmeto run
 * log. Both are held as IExperimentRunLog objects behind one lock. Initialize must run first: it
 * loads both logs from disk on a worker thread, falls back to an empty log when loading fails, and
 * prunes MRU entries whose folders are gone. Each MRU change edits the in-memory log under the
 * lock, merge-saves it to disk, then publishes ExperimentLogChangedEvent so views re-read the
 * snapshot properties. _removedMRUGuids carries deletions across saves, because every save starts
 * from the copy on disk.
 */
using BranoTro.Common;
using BranoTro.Common.OS;
using BranoTro.Experiment;
using BranoTro.Experiment.DataModel;
using IxraNo.Events;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Unity;

namespace IxraNo.Controllers
{
    public class ExperimentLogController
    {
        /// <summary>
        /// Guards both logs and _removedMRUGuids. Initialize swaps whole log objects under it, so
        /// readers never see a half-assigned log.
        /// </summary>
        private object _experimentLogLock = new object();
        /// <summary>
        /// Upper bound on MRU entries kept by AddExperimentMRULog; an eleventh entry triggers one
        /// trim.
        /// </summary>
        private const int maxMRU = 10;
        
        /// <summary>
        /// Resolved from the Unity container on every access, so it uses whatever instance is
        /// registered at the moment of the call.
        /// </summary>
        private IExperimentProvider ExperimentProvider =>
            UnityIoC.AppContainer.Resolve(typeof(IExperimentProvider)) as IExperimentProvider;
        public IEventAggregator EventAggregator => UnityIoC.AppContainer.Resolve(typeof(IEventAggregator)) as IEventAggregator;
        public ExperimentLogController()
        {
        }
        /// <summary>
        /// Both logs start empty, so the properties and saves still work if Initialize fails or
        /// finds no file.
        /// </summary>
        private IExperimentRunLog _experimentLogIxraNo = new ExperimentRunLogFile();
        private IExperimentRunLog _experimentLogSolmeto = new ExperimentRunLogFile();
        /// <summary>
        /// Entries this app removed or trimmed from the MRU list, so a save drops them from the
        /// disk log too.
        /// </summary>
        private readonly HashSet<Guid> _removedMRUGuids = new HashSet<Guid>();
        public IReadOnlyList<IExperimentRunLogQueueItem> SolmetoExperimentLogQueueItems
        {
            get
            {
                lock (_experimentLogLock)
                {

                    // Copied into a list inside the lock so callers can enumerate it without
                    // holding the lock. Entries stamped by DeleteExperiment are left out.
                    return _experimentLogSolmeto.ExperimentRunLogQueueItems.Where(x => !x.ExperimentRunLogItem.ExperimentDataDelete.HasValue).ToList();
                }
            }
        }
        public IReadOnlyList<IExperimentRunLogQueueItem> ExperimentLogMRUItems
        {
            get
            {
                lock (_experimentLogLock)
                {

                    // Returns the stored queue order reversed, as a copy taken under the lock.
                    return _experimentLogIxraNo.ExperimentRunLogQueueItems.Reverse().ToList();
                }
            }
        }

        public async Task Initialize()
        {
            try
            {
                // The Solmeto log lives under the CentralPC application's Logs folder and is only
                // read here, never saved. A missing file leaves the empty log in place.
                var solmetoRunLog = BranoTroEnvironment.GetApplicationFilePath(BranoTroApplicationType.CentralPC, BranoTroPath.Logs, BranoTroEnvironment.RunLogFilename);
                if (File.Exists(solmetoRunLog))
                {
                    var solmeto = await LoadExperimentLog(solmetoRunLog);
                    lock (_experimentLogLock)
                    {
                        _experimentLogSolmeto = solmeto;
                    }
                }
            }
            catch (Exception el)
            {
                // A failure here does not stop the app's own log from loading below.
                Console.Write("Failed to load Solmeto experiment log " + el.Message);
            }
            try
            {
                var runLogPath = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.Logs, BranoTroEnvironment.RunLogFilename);
                // No existence check here; any exception from loading lands in the catch below,
                // which resets to an empty log.
                var runLog = await LoadExperimentLog(runLogPath);
                lock (_experimentLogLock)
                {
                    _experimentLogIxraNo = runLog;
                }
                // Runs after the assignment so pruning works on the freshly loaded log.
                SyncronizeMRULog();
            }
            catch (Exception e)
            {
                lock (_experimentLogLock)
                {
                    _experimentLogIxraNo = new ExperimentRunLogFile();

                }
                Console.WriteLine("Failed to load experiment log: " + e.Message, e);
            }
            // Published on success and on failure alike, so listeners refresh after startup either
            // way.
            EventAggregator.GetEvent<ExperimentLogChangedEvent>().Publish(true);
        }

        public void CloseAll()
        {
        }
        /// <summary>
        /// Drops MRU entries whose experiment folder no longer exists. It neither records them in
        /// _removedMRUGuids nor saves, so the change stays in memory and the copy on disk keeps
        /// them.
        /// </summary>
        private void SyncronizeMRULog()
        {
            lock (_experimentLogLock)
            {

                // ToArray takes a snapshot because the loop removes items from the same log it
                // iterates.
                foreach (var item in _experimentLogIxraNo.ExperimentRunLogQueueItems.ToArray())
                {
                    if (!Directory.Exists(item.ExperimentRunLogItem.ExperimentFullFolderPath))
                    {
                        _experimentLogIxraNo.RemoveExperimentRunLog(item.ExperimentRunLogItem.ExperimentGuid);
                    }
                }
            }
        }

        public void RemoveExperimentMRULog(IExperimentRunLogQueueItem item)
        {
            // A null item is ignored, with no save and no event.
            if (item == null)
            {
                return;
            }
            lock (_experimentLogLock)
            {
                _experimentLogIxraNo.RemoveExperimentRunLog(item.ExperimentRunLogItem.ExperimentGuid);
                // Recorded so that SaveExperimentLog also deletes the entry from the disk log it
                // merges into; otherwise the entry would stay in the file.
                _removedMRUGuids.Add(item.ExperimentRunLogItem.ExperimentGuid);
            }
            SaveExperimentLog();
            EventAggregator.GetEvent<ExperimentLogChangedEvent>().Publish(true);
        }
        /// <summary>
        /// experimentFilePath may name a data file or a folder.
        /// </summary>
        public IExperimentRunLogItem AddExperimentMRULog(string experimentFilePath, ExperimentData data)
        {
            var path = experimentFilePath;
            // When it names an existing file, the folder and file name are stored separately. For
            // example, ...\exp1\run.dat gives folder ...\exp1 and ExperimentDataFileName run.dat.
            // Any other string, including a folder path, is stored as given.
            if (File.Exists(experimentFilePath))
            {
                path = System.IO.Path.GetDirectoryName(experimentFilePath);
            }
            IExperimentRunLogItem log = new ExperimentRunLogItem(path, data);
            if (File.Exists(experimentFilePath))
            {
                log.ExperimentDataFileName = System.IO.Path.GetFileName(experimentFilePath);
            }
            lock (_experimentLogLock)
            {
                // Removing by GUID first keeps one entry per experiment, so re-adding a known
                // experiment moves it instead of duplicating it.
                _experimentLogIxraNo.RemoveExperimentRunLog(data.ExperimentGuid);
                _experimentLogIxraNo.AddExperimentRunLog(log);
                // Takes the GUID out of the removed set so the merge-save keeps this new entry on
                // disk.
                _removedMRUGuids.Remove(data.ExperimentGuid);
                // With 10 entries, adding an 11th runs the loop once. The GUID is recorded before
                // removal so the save also drops it from disk.
                while (_experimentLogIxraNo.ExperimentRunLogItems.Count > maxMRU)
                {
                    _removedMRUGuids.Add(_experimentLogIxraNo.ExperimentRunLogItems.First().ExperimentGuid);
                    _experimentLogIxraNo.RemoveLastExperimentRunLog();
                }
            }
            SaveExperimentLog();
            EventAggregator.GetEvent<ExperimentLogChangedEvent>().Publish(true);
            return log;
        }
        /// <summary>
        /// Moves an entry to wherever AddExperimentRunLog places items by removing and re-adding
        /// the same item object. A null item is ignored.
        /// </summary>
        public void PromoteExperimentMRULog(IExperimentRunLogQueueItem item)
        {
            if (item == null)
            {
                return;
            }
            lock (_experimentLogLock)
            {
                _experimentLogIxraNo.RemoveExperimentRunLog(item.ExperimentRunLogItem.ExperimentGuid);
                _experimentLogIxraNo.AddExperimentRunLog(item.ExperimentRunLogItem);
            }
            SaveExperimentLog();
            EventAggregator.GetEvent<ExperimentLogChangedEvent>().Publish(true);
        }

        private Task<IExperimentRunLog> LoadExperimentLog(string experimentRunLogPath)
        {
            // Runs the provider's load on the thread pool so Initialize's awaits don't block the
            // caller's thread.
            return Task.Run(() =>
            {
                return ExperimentProvider.LoadExperimentRunLog(experimentRunLogPath);
            });
        }
        /// <summary>
        /// Merges into the log already on disk rather than overwriting it, so entries written there
        /// by others are kept; entries this app removed or trimmed are dropped from it. Save errors
        /// are swallowed.
        /// </summary>
        private void SaveExperimentLog()
        {
            try
            {
                // The lock spans the file read and the write, so concurrent MRU changes cannot
                // interleave with a save.
                lock (_experimentLogLock)
                {
                    var runLogPath = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.Logs, BranoTroEnvironment.RunLogFilename);
                    // When no file exists yet, the in-memory log is written as it is.
                    if (File.Exists(runLogPath))
                    {

                        var fileLog = ExperimentProvider.LoadExperimentRunLog(runLogPath);
                        // Each in-memory entry replaces the disk entry with the same GUID; disk
                        // entries unknown here are kept.
                        foreach (var log in _experimentLogIxraNo.ExperimentRunLogItems)
                        {
                            fileLog.RemoveExperimentRunLog(log.ExperimentGuid);
                            fileLog.AddExperimentRunLog(log);
                        }
                        // Applied after the merge, so these removals win over anything the disk
                        // copy held.
                        foreach (var removed in _removedMRUGuids)
                        {
                            fileLog.RemoveExperimentRunLog(removed);
                        }
                        ExperimentProvider.SaveExperimentRunLog(fileLog, runLogPath);
                    }
                    else
                    {
                        ExperimentProvider.SaveExperimentRunLog(_experimentLogIxraNo, runLogPath);

                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Deletes the experiment folder and all its contents, then stamps ExperimentDataDelete,
        /// which hides the item from SolmetoExperimentLogQueueItems. If the delete throws, the
        /// stamp is skipped and the error is swallowed. A null item is ignored.
        /// </summary>
        public void DeleteExperiment(IExperimentRunLogItem ed)
        {
            if (ed == null)
            {
                return;
            }
            try
            {
                if (Directory.Exists(ed.ExperimentFullFolderPath))
                {
                    Directory.Delete(ed.ExperimentFullFolderPath, true);
                }
                ed.ExperimentDataDelete = DateTimeOffset.Now;

            }
            catch (Exception)
            {

            }
        }
    }
}
