/*
 * Keeps an in-memory run log of experiments in step with the experiment folders on the user data
 * drive and with a saved log file, and tracks free space on that drive. Initialize starts a
 * background thread that loads the saved log and reconciles it with the experiments directory. The
 * thread then refreshes the space figures either once or every 60 seconds until CloseAll signals
 * the stopper. The public methods add, update, remove or delete entries and write the log back
 * through the experiment provider. A lock object guards loading, saving, and adding or removing
 * entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BranoTro.Common;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.Common.OS;
using BranoTro.Experiment;
using log4net;

namespace BranoTro.InsControl
{
    public class ExperimentLogController
    {
        private Thread _threadSyncronize;
        private ManualResetEvent _stopper = new ManualResetEvent(false);
        /// <summary>
        /// Until the first space update runs, this reads as int.MaxValue rather than zero.
        /// </summary>
        private int _remainingExperimentCount = int.MaxValue;
        /// <summary>
        /// Whole percent of the drive's total size that is free, rounded down; zero until the first
        /// space update.
        /// </summary>
        private int _remainingCapacityPercent;
        private object _experimentLogLock = new object();

        /// <summary>
        /// Resolved from the container on every access, not cached.
        /// </summary>
        private IExperimentProvider ExperimentProvider => (IExperimentProvider)Unity.UnityContainerExtensions.Resolve(UnityIoC.AppContainer, typeof(IExperimentProvider));
        private ILog LCLog = LogManager.GetLogger("General");

        public int RemainingCapacityPercent => _remainingCapacityPercent;
        public int RemainingExperimentCount => _remainingExperimentCount;
        /// <summary>
        /// Queries the drive on each call; free space exactly equal to MinDiskspaceRequired counts
        /// as not enough.
        /// </summary>
        public bool HaveEnoughDiskSpace
        {
            get
            {
                DriveInfo dinfo = new DriveInfo(BranoTroEnvironment.UserDataDrive);
                return dinfo.AvailableFreeSpace > ExperimentRunLogItem.MinDiskspaceRequired;
            }
        }
        /// <summary>
        /// Starts as an empty log so that readers before the load see no entries; LoadExperimentLog
        /// replaces this instance.
        /// </summary>
        private IExperimentRunLog _experimentLog = new Experiment.DataModel.ExperimentRunLogFile();

        public IReadOnlyList<IExperimentRunLogQueueItem> ActiveExperimentLogQueueItems
        {
            get
            {
                lock (_experimentLogLock)
                {
                    // Entries with ExperimentDataDelete set are hidden. The filtered list is built
                    // inside the lock, so the caller gets its own list even if the log changes
                    // later.
                    return _experimentLog.ExperimentRunLogQueueItems.Where(x => !x.ExperimentRunLogItem.ExperimentDataDelete.HasValue).ToList();
                }
            }
        }

        public ExperimentLogController()
        {
        }

        /// <summary>
        /// True makes the thread loop every minute; false runs a single load, sync and space
        /// update. The thread starts immediately.
        /// </summary>
        public void Initialize(bool run_continue_sync = true)
        {
            if (run_continue_sync == true)
            {
                _threadSyncronize = new Thread(SyncThreadProc);
            }
            else
            {
                _threadSyncronize = new Thread(SyncOnceThreadProc);
            }
            _threadSyncronize.Name = "RunLog Sync";
            _threadSyncronize.Start();
        }

        /// <summary>
        /// Only the looping thread waits on this event. Because it is manual-reset it stays
        /// signalled, so a later looping Initialize would stop after its first space update.
        /// </summary>
        public void CloseAll()
        {
            if (_stopper != null)
                _stopper.Set();
        }

        private void SyncThreadProc()
        {
            bool WaitForExit = true;

            LCLog.Debug("SyncThreadProc " + _threadSyncronize.Name + ": Start...");

            try
            {
                // The log must be loaded before syncing with disk. If loading fails, an empty
                // log is used so that the space checks below still run; a failed sync keeps the loaded log.
                LoadExperimentLog();
                // Exceptions raised during reconciliation, such as failures listing directories or
                // loading an experiment, are caught below.
                SyncronizeExperimentToDiskLog();
            }
            catch (Exception exp)
            {
                // Only a missing log is replaced here; LoadExperimentLog already installs an empty
                // log when its own load fails.
                lock (_experimentLogLock)
                {
                    if (_experimentLog == null)
                        _experimentLog = new Experiment.DataModel.ExperimentRunLogFile();
                }
                LCLog.Warn("Failed to load experiment log: " + exp.Message);
            }

            // Synchronize device and log repeatedly with delay
            do
            {
                // Runs before each wait, so the space figures are available straight after the
                // initial sync.
                UpdateAvailableDriveSpace();

                // With a single handle, the wait returns 0 when stopped, or WaitTimeout after
                // 60,000 ms, which simply repeats the loop.
                switch (WaitHandle.WaitAny(new WaitHandle[] { _stopper }, 60 * 1000))
                {
                    case 0:
                        WaitForExit = false;// user is stopping shutting down
                        LCLog.Debug("SyncThreadProc " + _threadSyncronize.Name + ": _stopper signaled.");
                        break;
                    case WaitHandle.WaitTimeout:
                        break;
                    default:
                        break;
                }

            } while (WaitForExit);

            LCLog.Debug("SyncThreadProc " + _threadSyncronize.Name + ": End.");
        }

        /// <summary>
        /// One-shot variant of SyncThreadProc: the same load and sync, one space update, then the
        /// thread ends.
        /// </summary>
        private void SyncOnceThreadProc()
        {
            LCLog.Debug("SyncOnceThreadProc " + _threadSyncronize.Name + ": Start...");

            try
            {
                LoadExperimentLog();
                SyncronizeExperimentToDiskLog();
            }
            catch (Exception exp)
            {
                lock (_experimentLogLock)
                {
                    if (_experimentLog == null)
                        _experimentLog = new Experiment.DataModel.ExperimentRunLogFile();
                }
                LCLog.Warn("Failed to load experiment log: " + exp.Message);
            }
            UpdateAvailableDriveSpace();

            LCLog.Debug("SyncOnceThreadProc " + _threadSyncronize.Name + ": End.");
        }

        private void UpdateAvailableDriveSpace()
        {
            DriveInfo dinfo = new DriveInfo(BranoTroEnvironment.UserDataDrive);
            if (dinfo != null)
            {
                // For example, 50 GB free on a 200 GB drive gives 25.
                _remainingCapacityPercent = (int)Math.Floor(dinfo.AvailableFreeSpace * 100.0f / dinfo.TotalSize);
                // Free space divided by the per-run minimum, rounded down; free space of 2.5 times
                // the minimum gives 2.
                _remainingExperimentCount = (int)Math.Floor((double)dinfo.AvailableFreeSpace / ExperimentRunLogItem.MinDiskspaceRequired);
                // Integer division truncates to whole GiB, so 1.9 GiB is logged as 1.
                LCLog.Info($"Remaining drive space GB: {dinfo.AvailableFreeSpace / (1024 * 1024 * 1024)} Estimated runs: {_remainingExperimentCount}");
            }
        }

        /// <summary>
        /// Works once per ExperimentGuid: an existing entry is returned without saving, otherwise a
        /// new entry is added and the log saved.
        /// </summary>
        public IExperimentRunLogItem AddExperimentLogData(string path, ExperimentData data)
        {
            IExperimentRunLogItem itm = _experimentLog.ExperimentRunLogItems.FirstOrDefault(x => x.ExperimentGuid == data.ExperimentGuid);
            if (itm != null)
                return itm;

            IExperimentRunLogItem newItm = new ExperimentRunLogItem(path, data);

            lock (_experimentLogLock)
            {
                _experimentLog.AddExperimentRunLog(newItm);
            }
            SaveExperimentLog();

            return newItm;
        }

        public void UpdateExperimentLogDataCompletionTime(ExperimentData data)
        {
            // An unknown guid is ignored and nothing is saved.
            IExperimentRunLogItem itm = _experimentLog.ExperimentRunLogItems.FirstOrDefault(x => x.ExperimentGuid == data.ExperimentGuid);
            if (itm != null)
            {
                // Assumes the protocol has CompletedTime already set; otherwise .Value throws.
                itm.CompletedTime = data.Protocol.CompletedTime.Value;
                SaveExperimentLog();
            }
        }

        /// <summary>
        /// Matches on queue items rather than log items. A null dateTime clears the transfer time.
        /// The log is saved even when nothing matched.
        /// </summary>
        public void UpdateExperimentTransferTime(Guid experimentGuid, DateTimeOffset? dateTime)
        {
            IExperimentRunLogQueueItem itm = _experimentLog.ExperimentRunLogQueueItems.FirstOrDefault(x => x.ExperimentRunLogItem.ExperimentGuid == experimentGuid);
            if( (itm != null) && (itm.ExperimentRunLogItem  != null))
            {
                itm.ExperimentRunLogItem.TransferredTime = dateTime;
            }
            SaveExperimentLog();
        }

        /// <summary>
        /// The log is saved whether or not an entry was removed.
        /// </summary>
        public void RemoveExperimentLogData(Guid experimentGuid)
        {
            lock (_experimentLogLock)
            {
                _experimentLog.RemoveExperimentRunLog(experimentGuid);
            }
            SaveExperimentLog();
        }
        
        /// <summary>
        /// First pass marks entries whose folder has vanished as deleted; second pass adds entries
        /// for unrecorded folders that contain Run.Exp. The log is saved only if either pass
        /// changed something.
        /// </summary>
        public void SyncronizeExperimentToDiskLog()
        {
            bool changed = false;

            // Entries already marked deleted or without a folder path are skipped, so an existing
            // deletion time is never overwritten.
            foreach( IExperimentRunLogItem itm in _experimentLog.ExperimentRunLogItems.Where(x=>!x.ExperimentDataDelete.HasValue && !string.IsNullOrWhiteSpace(x.ExperimentFullFolderPath)))
            {
                if (!Directory.Exists(itm.ExperimentFullFolderPath))
                {
                    itm.ExperimentDataDelete = DateTimeOffset.Now;
                    changed = true;
                }
            }

            string[] experimentDirs = Directory.GetDirectories(BranoTroEnvironment.GetApplicationPath(BranoTroPath.User_Experiments));
            // Folder names are compared in upper case so that case differences do not produce
            // duplicates. Entries already marked deleted still count as recorded, so a recreated
            // folder with the same name is not added again.
            IEnumerable<string> recordedFolderNames = _experimentLog.ExperimentRunLogItems.Select(x => x.ExperimentFolderName.ToUpper()).Distinct();

            foreach (string experimentDir in experimentDirs)
            {
                string newExpFolderName = Path.GetFileName(experimentDir).ToUpper();
                if (!recordedFolderNames.Contains(newExpFolderName.ToUpper()))
                {
                    // map on disk but not in our record
                    if (!File.Exists(Path.Combine(experimentDir, "Run.Exp")))
                        continue;

                    // If loading throws, the exception leaves this method and any changes from the
                    // first pass are not saved here.
                    ExperimentData experimentData = ExperimentProvider.LoadExperiment(Path.Combine(experimentDir, "Run.Exp"));

                    lock (_experimentLogLock)
                    {
                        _experimentLog.AddExperimentRunLog(new ExperimentRunLogItem(experimentDir, experimentData));
                    }
                    changed = true;
                }
            }

            if(changed)
                SaveExperimentLog();
        }

        /// <summary>
        /// Replaces the whole log under the lock; on any failure an empty log is used and the error
        /// is logged, not thrown.
        /// </summary>
        private void LoadExperimentLog()
        {
            lock (_experimentLogLock)
            {
                try
                {
                    string filename = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.User_Settings, BranoTroEnvironment.RunLogFilename);
                    _experimentLog = ExperimentProvider.LoadExperimentRunLog(filename);
                }
                catch(Exception exp)
                {
                    _experimentLog = new Experiment.DataModel.ExperimentRunLogFile();
                    LCLog.Warn("Failed to load experiment log: " + exp.Message);
                }
            }
        }

        /// <summary>
        /// Save failures are swallowed. The in-memory log keeps its changes and they are written at
        /// the next successful save.
        /// </summary>
        private void SaveExperimentLog()
        {
            try
            {
                lock (_experimentLogLock)
                {
                    string filename = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.User_Settings, BranoTroEnvironment.RunLogFilename);
                    ExperimentProvider.SaveExperimentRunLog(_experimentLog, filename);
                }
            }
            catch { }
        }

        /// <summary>
        /// A null item is ignored. The folder is removed recursively and the entry kept but marked
        /// deleted, which hides it from ActiveExperimentLogQueueItems. The log is not saved here.
        /// If deletion throws, the mark is not set; an already missing folder is still marked.
        /// </summary>
        public void DeleteExperiment(IExperimentRunLogItem ed)
        {
            if (ed == null)
                return;

            try
            {
                LCLog.Info("Deleting experiment " + ed.ExperimentFullFolderPath);
                if (Directory.Exists(ed.ExperimentFullFolderPath))
                {
                    Directory.Delete(ed.ExperimentFullFolderPath, true);
                }
                ed.ExperimentDataDelete = DateTimeOffset.Now;
            }
            catch (Exception exp)
            {
                LCLog.Warn("Failed to delete experiment folder: " + exp.Message,exp);
            }
        }

        public bool DeleteOldestExperimentsUntilReachMinDiskspaceRequirement()
        {
            DriveInfo dinfo = new DriveInfo(BranoTroEnvironment.UserDataDrive);

            // Targets 1.25 times the minimum, e.g. a 10 GB minimum stops deleting once 12.5 GB is
            // free.
            long freeDiskspace = (long)(ExperimentRunLogItem.MinDiskspaceRequired * 1.25);
            // Oldest CreatedTime first; entries already marked deleted are visited too and get a
            // new deletion time.
            foreach ( IExperimentRunLogItem ed in _experimentLog.ExperimentRunLogItems.OrderBy(x => x.CreatedTime) )
            {
                if(dinfo.AvailableFreeSpace >= freeDiskspace)
                {
                    break;
                }
                DeleteExperiment(ed);
                // Refreshes the public space figures after each deletion.
                UpdateAvailableDriveSpace();
            }
            SaveExperimentLog();

            // Success needs only more than the minimum, not the 1.25 target, so a partial cleanup
            // can still return true.
            return dinfo.AvailableFreeSpace > ExperimentRunLogItem.MinDiskspaceRequired;
        }
    }
}
