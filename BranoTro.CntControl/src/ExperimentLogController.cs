/*
 * Keeps a run log of experiments on the central PC and runs it through three worker threads: one
 * copies queued runs or their reports to a chosen folder or USB drive, one pulls finished runs
 * from instrument network shares into local storage, and one reconciles the log with the
 * experiments folder and then keeps refreshing the free-space estimate. Public methods mark queue
 * items with flags and signal an event. The worker threads poll with FirstOrDefault, act on the
 * item and clear its flag. All threads share one log object guarded by `_experimentLog` lock, and
 * each change is saved to the run log file, which publishes `ExperimentLogChangedEvent`. Delete
 * and compress operations run as tasks and set busy flags that `ExperimentLogBusy` reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using BranoTro.Common.OS;
using BranoTro.Common.UI;
using BranoTro.Common.Strings.Properties;
using BranoTro.DataModel;
using BranoTro.DataModel.Event;
using BranoTro.Experiment;
using BranoTro.Experiment.DataModel;
using Prism.Events;
using Unity;
using BranoTro.MessagingInterfaces;
using BranoTro.Common;

namespace BranoTro.CntControl
{
	public class ExperimentLogController
	{
		private ILog LCLog = LogManager.GetLogger("General");


		private Thread _threadUsb;
		private Thread _threadInstrument;
		private Thread _threadSyncronize;

		/// <summary>
		/// Auto-reset event that wakes the USB thread early. Without it, a newly queued download or
		/// report waits for the next one-second poll.
		/// </summary>
		private AutoResetEvent _logDownloadEvent = new AutoResetEvent(false);
		/// <summary>
		/// Shared by the instrument thread and the sync thread. An auto-reset event releases only
		/// one waiter per `Set`, so the other thread picks up on its own timeout.
		/// </summary>
		private AutoResetEvent _logInstrumentEvent = new AutoResetEvent(false);
		/// <summary>
		/// Manual-reset, so one `Set` from `CloseAll` stays signaled and every thread loop sees
		/// index 0 and exits.
		/// </summary>
		private ManualResetEvent _stopper = new ManualResetEvent(false);
		/// <summary>
		/// Exists only while `ExportExperiment` copies a run. `CancelExperimentLogDownloadQueue`
		/// cancels through it.
		/// </summary>
		private CancellationTokenSource _exportCancelTokenSource;

		/// <summary>
		/// Guards replacing and adding to `_experimentLog`. Monitor locks are reentrant, so code
		/// already holding it can still read `ExperimentLogQueueItems`.
		/// </summary>
		private object _experimentLogLock = new object();
		/// <summary>
		/// Starts as an empty log, so the properties work before the sync thread has loaded the
		/// file.
		/// </summary>
		private IExperimentRunLog _experimentLog = new ExperimentRunLogFile();

		/// <summary>
		/// Item currently being copied by `ExportExperiment`. Cancellation compares against it by
		/// reference.
		/// </summary>
		private IExperimentRunLogQueueItem transferingExperimentDataLog;

		/// <summary>
		/// Resolved from the container on every access, not cached.
		/// </summary>
		public CentralSystemData SystemData => UnityIoC.AppContainer.Resolve<CentralSystemData>();
		protected CentralControl CentralControl => UnityIoC.AppContainer.Resolve<CentralControl>();
		public IEventAggregator EventAggregator => UnityIoC.AppContainer.Resolve<IEventAggregator>();

		private IExperimentProvider ExperimentProvider => UnityIoC.AppContainer.Resolve<IExperimentProvider>();

		public ExperimentLogController()
		{
		}

		// must not be busy to add new items to download queue
		public bool ExperimentLogBusy => DeleteFilesInProgress || TransfersPending || TransfersInProgress || ArchiveFilesInProgress;
		/// <summary>
		/// True only while `TransferExperiment` copies from a share. The instrument loop clears it
		/// again at the top of each pass.
		/// </summary>
		private bool _instrumentTransferRunning = false;
		private bool _deleteFilesInProgress = false;
		private bool _archiveFilesInProgress = false;

		private double _remainingCapacityPercent = 0;
		private int _remainingExperimentCount = 0;
		/// <summary>
		/// Static, so the last reported count is shared by all instances. -1 means nothing has been
		/// reported yet.
		/// </summary>
		private static double _last_reported_runs = -1;

		public bool ArchiveFilesInProgress => _archiveFilesInProgress;
		public bool DeleteFilesInProgress => _deleteFilesInProgress;
		/// <summary>
		/// Reads a fresh snapshot each call, so the result can change between calls while the
		/// workers clear flags.
		/// </summary>
		public bool TransfersPending => ExperimentLogQueueItems.Any(x => x.QueueForUSBTransfer || x.QueueForUSBReportGeneration || x.QueueForInstrumentTransfer);
		public bool TransfersInProgress => _instrumentTransferRunning;

		// three threads
		// thread 1 -- download from instrument ready to burn onto your thumbdrive
		// thread 2 -- transfer to the hard drive
        // thread 3 -- regularly sync the experiment log

        public int RemainingCapacityPercent => (int)_remainingCapacityPercent;
		public int RemainingExperimentCount => _remainingExperimentCount;
		/// <summary>
		/// Returns a copy taken under the lock, so callers can enumerate it while worker threads
		/// add items.
		/// </summary>
		public IReadOnlyList<IExperimentRunLogQueueItem> ExperimentLogQueueItems
		{
			get
			{
				lock(_experimentLogLock)
				{
					return _experimentLog.ExperimentRunLogQueueItems.ToList();
				}
			}
		}

		//Used for Run History Data
		public IReadOnlyList<IExperimentRunLogQueueItem> HistoryExperimentLogQueueItems
		{
			get
			{
				lock (_experimentLogLock)
				{
					// Run history shows only Prep2 and Prep2SOP runs whose data hasn't been
					// stamped as deleted.
					return _experimentLog.ExperimentRunLogQueueItems.Where(x => (x.ExperimentRunLogItem.ExperimentType == ExperimentType.Prep2 || x.ExperimentRunLogItem.ExperimentType == ExperimentType.Prep2SOP) && !x.ExperimentRunLogItem.ExperimentDataDelete.HasValue).ToList();
				}
			}
		}

        public void Initialize()
        {
            // The workers start only on the central PC application. Elsewhere the log stays empty
            // and nothing is polled.
            if (BranoTroEnvironment.ApplicationType != BranoTroApplicationType.CentralPC)
                return;

            // These are foreground threads by default, so they keep the process alive until
            // `CloseAll` signals `_stopper`.
            _threadUsb = new Thread(UsbThreadProc);
            _threadUsb.Name = "USB Xfer";
            _threadUsb.Start();

            _threadInstrument = new Thread(InstrumentThreadProc);
            _threadInstrument.Name = "Instr Xfer";
            _threadInstrument.Start();

            _threadSyncronize = new Thread(SyncThreadProc);
            _threadSyncronize.Name = "RunLog Sync";
            _threadSyncronize.Start();
        }

        /// <summary>
        /// Only signals the threads. It doesn't join them, so a copy in progress finishes before
        /// its loop checks the stopper.
        /// </summary>
        public void CloseAll()
        {
            if (_stopper != null)
                _stopper.Set();
        }

        private void UsbThreadProc()
        {
            bool looping = true;
            LCLog.Debug("UsbThreadProc " + _threadUsb.Name + ": Start...");

            while (looping)
            {
                IExperimentRunLogQueueItem dataLog;
                
                lock(_experimentLogLock)
                {
                    // Takes the first flagged item in log order. One item is handled per pass, and
                    // the next is picked after the wait.
                    dataLog = ExperimentLogQueueItems.FirstOrDefault(x => x.QueueForUSBTransfer || x.QueueForUSBReportGeneration);
                }

                if(dataLog != null)
                {
                    try
                    {
                        // If both flags are set, the data copy runs first. The report flag stays
                        // set and is handled on a later pass.
                        if (dataLog.QueueForUSBTransfer)
                        {
                            ExportExperiment(dataLog);
                        }
                        else if (dataLog.QueueForUSBReportGeneration)
                        {
                            ExportExperimentReport(dataLog);
                        }
                    }
                    catch(Exception e)
                    {
                        // Errors thrown by the export methods, such as a blank target folder,
                        // surface only as a toast.
                        ToastNotifications.ShowErrorToast(e.Message);                     
                    }
                }

                // Index 0 is the stopper. Because it comes first in the array, it wins when both
                // handles are signaled.
                int signalNum = WaitHandle.WaitAny(new WaitHandle[] { _stopper, _logDownloadEvent }, 1000);
                switch (signalNum)
                {
                    case 0:
                        looping = false;
                        LCLog.Debug("UsbThreadProc " + _threadUsb.Name + ": _stopper signaled.");
                        break;      // signalled to quit
                    case 1:
                        break;      // explicit user request to transfer
                    case WaitHandle.WaitTimeout:
                        break;      // routine check
                }
            }

            LCLog.Debug("UsbThreadProc " + _threadUsb.Name + ": End.");
        }

		private void InstrumentThreadProc()
		{
			bool looping = true;
			LCLog.Debug("InstrumentThreadProc " + _threadInstrument.Name + ": Start...");

			while (looping)
			{
				// Cleared on every pass so a flag left by an exception path can't keep
				// `TransfersInProgress` true.
				_instrumentTransferRunning = false;
				IExperimentRunLogQueueItem networkTransferExperiment;
				lock (_experimentLogLock)
				{
					networkTransferExperiment = ExperimentLogQueueItems.FirstOrDefault(x => x.QueueForInstrumentTransfer);
				}

				if (networkTransferExperiment != null)
				{
					try
					{
						SessionInsData insData = null;
                        // The instrument is matched by the IP recorded in the run log. A blank IP
                        // leaves insData null.
                        if (!string.IsNullOrWhiteSpace(networkTransferExperiment.ExperimentRunLogItem.InstrumentIP))
                        {
                            insData = SystemData.ListInsData.FirstOrDefault(x => x.IPAddress == networkTransferExperiment.ExperimentRunLogItem.InstrumentIP);
                        }

                        // When the instrument is unknown or disconnected, the queue flag is
                        // dropped. `TransferredTime` stays null, so
                        // `TransferInstrumentMissingExperiments` can queue the run again later.
                        if (insData != null && insData.IsConnected)
						{
							// start transferring run....
							TransferExperiment(insData, networkTransferExperiment);
						}
						else
						{
							// queue it for later, reset event in case the network is connected now
							networkTransferExperiment.QueueForInstrumentTransfer = false;
						}

					}
					catch (Exception x)
					{
						// Errors are shown and logged, and the loop carries on with the next wait.
						string errmsg = string.Format(BranoTroStrings.ErroredWhenTransferRun, x.Message);
						ToastNotifications.ShowErrorToast(errmsg);
						LCLog.Error(errmsg, x);
					}
				}

				int signalNum = WaitHandle.WaitAny(new WaitHandle[] { _stopper, _logInstrumentEvent }, 1000);
				switch (signalNum)
				{
					case 0:
						looping = false;
						LCLog.Debug("InstrumentThreadProc " + _threadInstrument.Name + ": _stopper signaled.");
						break;      // signalled to quit
					case 1:
						break;      // explicit user request to transfer
					case WaitHandle.WaitTimeout:
						break;      // routine check
				}
			}

			LCLog.Debug("InstrumentThreadProc " + _threadInstrument.Name + ": End.");
		}

		private void SyncThreadProc()
		{
			bool looping = true;
			LCLog.Debug("SyncThreadProc " + _threadSyncronize.Name + ": Start...");

			try
			{
				// Loading must come before syncing, because the sync compares disk folders with
				// the loaded log.
				LoadExperimentLog();
				SyncronizeExperimentToDiskLog();
			}
			catch (Exception x)
			{
				// On load or sync failure a loaded log is kept; only a missing log starts empty.
				// The disk-space loop below still runs.
				lock (_experimentLogLock)
				{
					if (_experimentLog == null)
						_experimentLog = new ExperimentRunLogFile();
				}

				string errMsg = string.Format(BranoTroStrings.ErroredWhenLoadOrSyncLog, x.Message);
				LCLog.Error(errMsg, x);
                ToastNotifications.ShowErrorToast(errMsg);				
			}

			while (looping)
			{
				UpdateAvailableDriveSpace();

				// Polls once a minute. The free-space figure is recomputed on every wake.
				int signalNum = WaitHandle.WaitAny(new WaitHandle[] { _stopper, _logInstrumentEvent }, 60000);
				switch (signalNum)
				{
					case 0:
						looping = false;
						LCLog.Debug("SyncThreadProc " + _threadSyncronize.Name + ": _stopper signaled.");
						break;      // signalled to quit
					case 1:
						break;      // explicit user request to sync log
					case WaitHandle.WaitTimeout:
						break;      // routine check
				}
			}

			LCLog.Debug("SyncThreadProc " + _threadSyncronize.Name + ": End.");
		}

		public void TransferInstrumentMissingExperiments(string instrumentIPAddress)
		{
			// Picks runs from this instrument that have never been transferred.
			foreach (ExperimentRunLogQueueItem item in ExperimentLogQueueItems.Where(x => x.ExperimentRunLogItem.TransferredTime == null).Where(x => x.ExperimentRunLogItem.InstrumentIP == instrumentIPAddress))
			{
				// A run is requeued only while it has fewer than 3 tries and no recorded failure.
				// For example, tries=2 with `LastFailedTransferredTime` null is queued, while any
				// run whose last transfer failed is skipped until a success clears that time.
				if (item.ExperimentRunLogItem.NumberOfTransferTries < 3 && item.LastFailedTransferredTime == null)
                {
						item.QueueForInstrumentTransfer = true;
				}
			}
		}

		private void LoadExperimentLog()
		{
			lock (_experimentLogLock)
			{
				try
				{
					string runLogPath = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.CentralAccumulation, BranoTroEnvironment.RunLogFilename);
					// Replaces the log object wholesale under the lock. Items held by callers from
					// the old object are no longer part of the log.
					_experimentLog = ExperimentProvider.LoadExperimentRunLog(runLogPath);
				}
				catch (Exception x)
				{
					_experimentLog = new ExperimentRunLogFile();
					LCLog.Warn("Failed to load experiment log " + x.Message);
				}
			}
		}

		private void SaveExperimentLog()
		{
			try
			{
				// The file is written under the lock, but the event is published outside it so
				// handlers can read the log without blocking the workers.
				lock (_experimentLogLock)
				{
					string runLogPath = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.CentralAccumulation, BranoTroEnvironment.RunLogFilename);
					ExperimentProvider.SaveExperimentRunLog(_experimentLog, runLogPath);
				}

				// Publishing only after a successful write means a failed write raises no change
				// event. Any exception is discarded, so callers never learn of it.
				EventAggregator.GetEvent<ExperimentLogChangedEvent>().Publish(true);
			}
			catch
			{
			}
		}

		private void UpdateAvailableDriveSpace()
		{

			DriveInfo userDataDrive = new DriveInfo(BranoTroEnvironment.UserDataDrive);
			if (userDataDrive != null)
			{
				// Both free and total space are reduced by the reserved minimum. With 60 GB free,
				// 510 GB total and a 10 GB minimum, this gives 50*100/500 = 10%.
				_remainingCapacityPercent = (userDataDrive.AvailableFreeSpace - ExperimentRunLogItem.MinDiskspaceRequired) * 100.0
				/ (userDataDrive.TotalSize - ExperimentRunLogItem.MinDiskspaceRequired);
				// Usable bytes divided by the average run size. With 50 GB usable and a 5 GB
				// average, it gives 10. It goes negative when free space is below the minimum, and
				// that is clamped to 0 below.
				_remainingExperimentCount = (int)((userDataDrive.AvailableFreeSpace - ExperimentRunLogItem.MinDiskspaceRequired) / (GetAverageExperimentSize()));

				if (_remainingCapacityPercent < 0)
				{
					_remainingCapacityPercent = 0;
				}
				if (_remainingExperimentCount < 0)
				{
					_remainingExperimentCount = 0;
				}

				// Integer division by 1024^3 truncates, so 1.9 GB logs as 1.
				LCLog.Info($"Remaining experiments : {_remainingExperimentCount} Disk space remaining GB: {userDataDrive.AvailableFreeSpace / (1024 * 1024 * 1024)}");
			}
		}

		private double GetAverageExperimentSize()
		{
			// Averages only compressed runs, each counted as at least the minimum estimate. With
			// no compressed runs, the minimum estimate itself is used, which keeps the divisor
			// above zero whenever that constant is positive.
			if (_experimentLog != null && _experimentLog.ExperimentRunLogQueueItems.Count() > 0)
			{
				double accummulated = 0;
				int count = 0;
				foreach (IExperimentRunLogQueueItem item in _experimentLog.ExperimentRunLogQueueItems)
				{
					if (item.ExperimentRunLogItem.IsCompressed)
					{
						accummulated += Math.Max(ExperimentRunLogItem.MinimumEstimatedExperimentFolderByteEstimate, item.ExperimentRunLogItem.GetExperimentFolderBytes(false));
                        count++;
					}
				}

				if (count > 0)
				{
					return accummulated / count;
				}
			}

			return ExperimentRunLogItem.MinimumEstimatedExperimentFolderByteEstimate;
		}

		public void NotifyUserIfStorageCapacityIsLow()
		{
			UpdateAvailableDriveSpace();

			// The first report happens once fewer than 10 runs remain. After that, a toast appears
			// only when the count drops below the last reported value. For example, 8 shows a
			// toast, 8 again shows nothing, and 7 shows one. Rising to 12 and then falling to 9
			// shows nothing, because 9 is not below 8.
			int minRunsBeforeReportLow = 10;
			if ((_last_reported_runs == -1 && _remainingExperimentCount < minRunsBeforeReportLow) 
				|| _remainingExperimentCount < minRunsBeforeReportLow && _remainingExperimentCount < _last_reported_runs)
			{
				if (_remainingExperimentCount > 1)
				{
					ToastNotifications.ShowInfoToast(string.Format(BranoTroStrings.NOTIFICATION_LowStorage_LimitedRuns, _remainingExperimentCount));
				}
				else if (_remainingExperimentCount == 1)
				{
					ToastNotifications.ShowInfoToast(BranoTroStrings.NOTIFICATION_LowStorage_OneMoreRun);
				}
				else
				{
					ToastNotifications.ShowWarningToast(BranoTroStrings.NOTIFICATION_LowStorage_NoMoreRun);
				}

				// Stored after every toast, including the zero case, so a repeated zero never
				// toasts twice.
				_last_reported_runs = _remainingExperimentCount;
			}
		}

		public void SyncronizeExperimentToDiskLog()
		{
			// check each folder in the list
			bool update = false;
			// Only runs with a folder path and a completed transfer are checked. Runs still
			// waiting on the instrument have no local data to compare.
			foreach (IExperimentRunLogItem runLogItem in _experimentLog.ExperimentRunLogItems.Where(x => !string.IsNullOrWhiteSpace(x.ExperimentFullFolderPath) && x.TransferredTime.HasValue))
			{
				// A missing folder is stamped as deleted with the current time.
				if (runLogItem.ExperimentDataDelete == null && !Directory.Exists(runLogItem.ExperimentFullFolderPath))
				{
					// mark it deleted
					runLogItem.ExperimentDataDelete = DateTimeOffset.Now;
					update = true;
				}

				// A folder that reappears is un-deleted. The two checks exclude each other for a
				// given state, so at most one flips per item.
				if (runLogItem.ExperimentDataDelete != null && Directory.Exists(runLogItem.ExperimentFullFolderPath))
				{
					runLogItem.ExperimentDataDelete = null;
					update = true;
				}
			}

			// check each folder on the disk
			string rootdir = BranoTroEnvironment.GetApplicationPath(BranoTroPath.CentralExperiments);
			// Throws if the experiments root is missing. `SyncThreadProc` catches that and logs
			// it.
			string[] TopLevelDirectories = Directory.GetDirectories(rootdir);

			// pare down the search by only checking folders that are different by case from runs already in the history, that way we only have to search the top level folders.
			var acchistsearch = _experimentLog.ExperimentRunLogItems.Select(x => x.ExperimentFolderName.ToUpper()).Distinct();
			// Names are compared in upper case, so a disk folder `run_01` matches a logged
			// `Run_01` and isn't added twice.
			foreach (string dir in TopLevelDirectories)
			{
				string fname = Path.GetFileName(dir).ToUpper();
				// double check for case-insensitive match and the existance of the experiment folder in the case
				// that our search for different-case experiment file names doesn't include those folders
				if (!acchistsearch.Contains(fname.ToUpper()) && File.Exists(Path.Combine(dir, "Run.Exp")))
				{
					// this folder was not found in the history, so add it to the history as an unsynchronized item
					try
					{
						// Any folder that has a Run.Exp file but isn't in the log is loaded and
						// added. Folders whose experiment file fails to load are skipped silently.
						ExperimentData experimentData = ExperimentProvider.LoadExperiment(Path.Combine(dir, "Run.Exp"));

						lock (_experimentLogLock)
						{
							ExperimentRunLogItem newHistoryItem = new ExperimentRunLogItem(dir, experimentData);
							// New entries are stamped as already transferred, so they take part in
							// the deleted-folder checks on later syncs and are never queued for
							// instrument transfer.
							newHistoryItem.TransferredTime = DateTime.Now;
							_experimentLog.AddExperimentRunLog(newHistoryItem);
						}

						update = true;
					}
					catch { }
				}
			}
			if (update)
			{
				SaveExperimentLog();
			}

		}
		public IExperimentRunLogQueueItem AddExperimentLogData(string path, ExperimentData data)
		{
			IExperimentRunLogQueueItem result;
			lock (_experimentLogLock)
			{
				// The item is added under the lock and saved right away, which also publishes the
				// change event.
				result = _experimentLog.AddExperimentRunLog(
					new ExperimentRunLogItem(path, data));
			}
			SaveExperimentLog();
			return result;
		}

		public void QueueExperimentLogDownload(IExperimentRunLogQueueItem ed, string downloadDirectory)
		{
			if (ed == null)
				return;

			// The progress baseline is reset, and `ExportExperiment` recomputes it from the folder
			// size when the copy starts. A null or blank directory is stored as given, and
			// `ExportExperiment` then raises a folder-empty error, which shows as a toast.
			ed.ExperimentBytesStart = 0;
			ed.DownloadTargetDirectory = downloadDirectory;
			ed.QueueForUSBTransfer = true;
			_logDownloadEvent.Set();
		}

		public void QueueReportDownload(IExperimentRunLogQueueItem ed, string downloadDirectory)
		{
			if (ed == null)
				return;

			// Unlike the data download, a report copy has no byte progress to reset.
			ed.DownloadTargetDirectory = downloadDirectory;
			ed.QueueForUSBReportGeneration = true;
			_logDownloadEvent.Set();
		}

		public bool DownloadDirectoryAlreadyExisted(IExperimentRunLogQueueItem ed, string downloadDirectory)
		{
			if (downloadDirectory == null)
			{
				// A null directory means the default USB location. It returns false when no USB
				// drive letter is found.
				string usbDir = GetUSBExperimentDirectory();
				return usbDir != null && Directory.Exists(Path.Combine(usbDir, ed.ExperimentRunLogItem.ExperimentFolderName));
			}
			else
				return Directory.Exists(Path.Combine(downloadDirectory, ed.ExperimentRunLogItem.ExperimentFolderName));
		}

		public bool RunReportDirectoryAlreadyExisted(IExperimentRunLogQueueItem ed, string downloadDirectory)
		{
			if (downloadDirectory == null)
			{
				string usbDir = GetUSBExperimentDirectory();
				// The " Run Report" suffix matches the destination folder name built in
				// `ExportExperimentReport`.
				return usbDir != null && Directory.Exists(Path.Combine(usbDir, ed.ExperimentRunLogItem.ExperimentFolderName + " Run Report"));
			}
			else
			{
				return Directory.Exists(Path.Combine(downloadDirectory, ed.ExperimentRunLogItem.ExperimentFolderName + " Run Report"));
			}
		}

		public void QueueExperimentTranfer(IExperimentRunLogQueueItem ed)
		{
			if (ed == null)
				return;

			// The event wakes one waiter. The instrument thread otherwise finds the flag on its
			// next one-second poll.
			ed.QueueForInstrumentTransfer = true;
			_logInstrumentEvent.Set();
		}

		public void CancelExperimentLogDownloadQueue(IExperimentRunLogQueueItem ed)
		{
			if (ed == null)
				return;

			// The running copy is stopped through its token, and `ExportExperiment`'s finally
			// clears the flag. A queued but not yet started item only has its flag cleared.
			if (ed == transferingExperimentDataLog)
			{
				_exportCancelTokenSource?.Cancel();
			}
			else
			{
				// Only the USB data flag is cleared. A queued report for the same item stays
				// queued.
				ed.QueueForUSBTransfer = false;
			}
		}

		public async Task DeleteExperiments(IEnumerable<IExperimentRunLogQueueItem> eds, bool show_notice)
		{
			if (eds == null || !eds.Any())
				return;

			await Task.Run(() =>
			{
				// Set inside the task so `ExperimentLogBusy` is true for the whole delete.
				_deleteFilesInProgress = true;

				try
				{
					// Each folder is deleted recursively and stamped as deleted even if it was
					// already gone. An exception on one item stops the loop and skips the save for
					// that call.
					foreach (IExperimentRunLogQueueItem ed in eds)
					{
						if (Directory.Exists(ed.ExperimentRunLogItem.ExperimentFullFolderPath))
						{
							Directory.Delete(ed.ExperimentRunLogItem.ExperimentFullFolderPath, true);
						}

						ed.ExperimentRunLogItem.ExperimentDataDelete = DateTimeOffset.Now;
						if (show_notice)
						{
							ToastNotifications.ShowInfoToast(ed.ExperimentRunLogItem.ExperimentName + ": " + BranoTroStrings.NOTIFICATION_RunDeleted);
						}
					}

					// One save for the whole batch, then free space is refreshed to reflect the
					// freed bytes.
					SaveExperimentLog();
					UpdateAvailableDriveSpace();
				}
				catch (Exception e)
				{
					ToastNotifications.ShowErrorToast(e.Message);
				}

				_deleteFilesInProgress = false;
			});
		}

		public async Task CompressExperiments(IEnumerable<IExperimentRunLogQueueItem> eds, bool show_notice, CancellationToken cancelToken, Action<Tuple<IExperimentRunLogQueueItem, int>> startCallback, Action<IExperimentRunLogQueueItem> completedCallback)
		{
			if (eds == null || !eds.Any())
				return;

			await Task.Run(() =>
			{
				_archiveFilesInProgress = true;
				try
				{
					foreach (IExperimentRunLogQueueItem ed in eds)
					{
						// Cancellation is checked between runs. A run already being compressed is
						// stopped through the token passed to `Compress`.
						if (cancelToken.IsCancellationRequested)
							break;

						// Runs that are already compressed are skipped without any callbacks.
						if (!ed.ExperimentRunLogItem.IsCompressed)
						{
							int startProgress = 0;
							// A 0% start callback lets the caller show the run as started before
							// the first progress report.
							startCallback?.Invoke(new Tuple<IExperimentRunLogQueueItem, int>(ed, startProgress));
							
							string experimentFilename = Path.Combine(ed.ExperimentRunLogItem.ExperimentFullFolderPath, ed.ExperimentRunLogItem.ExperimentDataFileName);
							var experimentData = ExperimentProvider.LoadExperiment(experimentFilename);

							// The progress fraction is scaled to a percent and truncated, so 0.456
							// is reported as 45. An uncompressed result after cancellation gets no
							// error toast.
							ed.ExperimentRunLogItem.IsCompressed = experimentData.Compress(ExperimentProvider, cancelToken, 
								(float prog) =>
								{
									// Call back with an update
									startCallback?.Invoke(new Tuple<IExperimentRunLogQueueItem, int>(ed, (int)(prog * 100)));
								});

							if (show_notice && ed.ExperimentRunLogItem.IsCompressed)
							{
								ToastNotifications.ShowInfoToast(ed.ExperimentRunLogItem.ExperimentName + ": " + BranoTroStrings.NOTIFICATION_RunCompressed);
							}
							else if (!ed.ExperimentRunLogItem.IsCompressed && !cancelToken.IsCancellationRequested)
							{
								ToastNotifications.ShowErrorToast(ed.ExperimentRunLogItem.ExperimentName + ": " + BranoTroStrings.NOTIFICATION_RunCompressingError);
							}

							completedCallback?.Invoke(ed);
						}
					}

					SaveExperimentLog();
					UpdateAvailableDriveSpace();
				}
				catch (Exception e)
				{
					ToastNotifications.ShowErrorToast(e.Message);
				}

				_archiveFilesInProgress = false;
			});
		}

		public async Task DeleteExperiment(IExperimentRunLogQueueItem ed)
		{
			if (ed == null)
				return;

			await Task.Run(() =>
			{
				// Same busy flag as the batch delete, so a single delete also blocks new queue
				// entries.
				_deleteFilesInProgress = true;

				try
				{
					LCLog.Info("Deleting experiment " + ed.ExperimentRunLogItem.ExperimentFullFolderPath);
					if (Directory.Exists(ed.ExperimentRunLogItem.ExperimentFullFolderPath))
					{
						Directory.Delete(ed.ExperimentRunLogItem.ExperimentFullFolderPath, true);
					}

					ed.ExperimentRunLogItem.ExperimentDataDelete = DateTimeOffset.Now;
					// The save and space refresh happen only after a successful delete. A failure
					// logs and toasts instead.
					SaveExperimentLog();
					UpdateAvailableDriveSpace();
					ToastNotifications.ShowInfoToast(ed.ExperimentRunLogItem.ExperimentName + ": " + BranoTroStrings.NOTIFICATION_RunDeleted);
				}
				catch(Exception e)
				{
                    LCLog.Warn("Failed to delete experiment folder: " + e.Message, e);
					ToastNotifications.ShowErrorToast(ed.ExperimentRunLogItem.ExperimentName + ": " + e.Message);
                }

				_deleteFilesInProgress = false;
			});
		}

		public bool IsCartridgeBarcodeExisted(string barcode)
		{
			// Any logged run with this barcode that completed is considered.
			IExperimentRunLogItem expprior = _experimentLog.ExperimentRunLogItems.FirstOrDefault(x => x.Barcode == barcode && x.CompletedTime.Year > 2000);

			// This returns true only when a logged run with this barcode has a `CompletedTime`
			// after year 2000. Earlier years, such as a default date, don't count as completed.
			if (expprior != null && expprior.Barcode == barcode)
			{
				if (expprior.CompletedTime.Year > 2000)
				{
					// use this as an indication that we have completed the run with a call to OnAfterRun
					// unselect is not a reason for this it's an abort
					return true;
				}
			}

			return false;
		}

		#region Export Functions
		private void ExportExperimentReport(IExperimentRunLogQueueItem exportExperiment)
		{
			ExportExperimentReport(exportExperiment.DownloadTargetDirectory, exportExperiment);
		}
		private void ExportExperiment(IExperimentRunLogQueueItem exportExperiment)
		{
			ExportExperiment(exportExperiment.DownloadTargetDirectory, exportExperiment);
		}
		private string GetUSBExperimentDirectory()
		{
			// Returns null when no drive letter is found, and callers treat null as no USB target.
			string driveName = SysUtils.GetAttachedUSBDriveLetter(0);
			if (string.IsNullOrWhiteSpace(driveName))
			{
				// No drive connected
				return null;
			}

			// Now path creation...
			return Path.Combine(driveName, "GartaTroData\\Exp");
		}

		private void ExportExperiment(string folder, IExperimentRunLogQueueItem dataLog)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(folder))
				{
					string message = dataLog.ExperimentRunLogItem.ExperimentName + ": " + BranoTroStrings.NOTIFICATION_RunNotDownloaded + " " + BranoTroStrings.NOTIFICATION_Selected_Folder_Empty;
                    LCLog.Warn("Failed to save experiment data: " + message);
                    throw new Exception(message);
				}

				// The current item and a new token source are published so
				// `CancelExperimentLogDownloadQueue` can find and cancel this copy.
				this.transferingExperimentDataLog = dataLog;
				// `ExportBytesRemaining` starts at the folder size and is reduced by each file's
				// bytes in the copy callback. For example, 100 MB minus a 30 MB file leaves 70 MB.
				dataLog.ExperimentBytesStart = dataLog.ExperimentRunLogItem.GetExperimentFolderBytes(true);
				dataLog.ExportBytesRemaining = dataLog.ExperimentBytesStart;
				_exportCancelTokenSource = new CancellationTokenSource();
				string destFolder = Path.Combine(folder, dataLog.ExperimentRunLogItem.ExperimentFolderName);
				// A false result is reported as canceled when the token was cancelled, and as a
				// failure otherwise.
				if (SysUtils.CopyDirectory(dataLog.ExperimentRunLogItem.ExperimentFullFolderPath, destFolder, true, _exportCancelTokenSource.Token,
					(filename, bytes) => { dataLog.ExportBytesRemaining -= bytes; }))
				{
					ToastNotifications.ShowInfoToast(dataLog.ExperimentRunLogItem.ExperimentName + ": " + BranoTroStrings.NOTIFICATION_RunDownloaded);
				}
				else
				{
					if (_exportCancelTokenSource.Token.IsCancellationRequested)
					{
						ToastNotifications.ShowInfoToast(dataLog.ExperimentRunLogItem.ExperimentName + ": " + BranoTroStrings.NOTIFICATION_RunDownloadCanceled);
					}
					else
					{
						ToastNotifications.ShowErrorToast(dataLog.ExperimentRunLogItem.ExperimentName + ": " + BranoTroStrings.NOTIFICATION_RunNotDownloaded);
					}
				}
			}
			catch
			{
				throw;
			}
			finally
			{
				// Flags and progress are reset on every path, including the folder-empty throw, so
				// the USB loop doesn't pick the same item again.
				dataLog.QueueForUSBTransfer = false;
				dataLog.ExportBytesRemaining = 0;
				transferingExperimentDataLog = null;
				_exportCancelTokenSource?.Dispose();
				_exportCancelTokenSource = null;
			}
		}

		private void ExportExperimentReport(string folder, IExperimentRunLogQueueItem dataLog)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(folder))
				{
					throw new Exception(BranoTroStrings.NOTIFICATION_Selected_Folder_Empty);
				}

				// The report is read from a subfolder of the run's own folder. If it is missing,
				// the code shows a toast and returns, and the finally still clears the flag.
				string runReportFolder = Path.Combine(dataLog.ExperimentRunLogItem.ExperimentFullFolderPath, dataLog.ExperimentRunLogItem.ExperimentReportFolderName);
				if (!Directory.Exists(runReportFolder))
				{
					ToastNotifications.ShowErrorToast(string.Format(BranoTroStrings.NOTIFICATION_ReportNotAvailable, dataLog.ExperimentRunLogItem.ExperimentName));
					return;
				}

				// The destination is `<folder> Run Report`, next to where the run data copy would
				// go.
				string destFolder = Path.Combine(folder, dataLog.ExperimentRunLogItem.ExperimentFolderName + " Run Report");
				using (CancellationTokenSource cts = new CancellationTokenSource())
				{
					if (SysUtils.CopyDirectoryWithException(runReportFolder, destFolder, true, cts.Token, null))
					{
						ToastNotifications.ShowInfoToast(dataLog.ExperimentRunLogItem.ExperimentName + ": " + BranoTroStrings.SaveReportSucceeded);
					}
					else
					{
                        LCLog.Warn("Failed to save summary report");
                        ToastNotifications.ShowErrorToast(dataLog.ExperimentRunLogItem.ExperimentName + ": " + string.Format(BranoTroStrings.SaveReportFailed, destFolder));
					}
				}
			}
			catch (Exception e)
			{
                LCLog.Warn("Failed to save summary report: " + e.Message);
                ToastNotifications.ShowErrorToast(dataLog.ExperimentRunLogItem.ExperimentName + ": " + string.Format(BranoTroStrings.SaveReportFailed, e.Message));
			}
			finally
			{
				// The flag is cleared on success, on error and on the missing-report return alike.
				dataLog.QueueForUSBReportGeneration = false;
			}
		}
		#endregion

		#region Instrument Thread Actions
		private void TransferExperiment(SessionInsData insData, IExperimentRunLogQueueItem experimentData)
		{
			// reset the event flag so things don't get out of control on the next run.   reset before checking that we can download in case we close and then reopen the connection.
			// we shouldn't have to reset this every time we poll but its safer that way
			experimentData.QueueForInstrumentTransfer = false;

			// Without a configured data share there is nothing to copy from. The run isn't counted
			// as a failed try.
			if (string.IsNullOrWhiteSpace(insData?.InstrumentConfiguration?.Network?.DataShare))
			{
				return;
			}

			// A run that has already been transferred is skipped, so a stale queue flag can't copy
			// it twice.
			if (experimentData.ExperimentRunLogItem.TransferredTime != null)
			{
				return;
			}

			bool historyRunLogExistsAtDest = false;

            try
            {
                _instrumentTransferRunning = true;
				// The source is `\\<IPAddress>\<DataShare>\` joined with the experiment run folder
				// and then the run's folder name. The destination is the run's local full folder
				// path.
				string sourceFile = Path.Combine(Path.Combine(@"\\" + insData.IPAddress + @"\" + insData.InstrumentConfiguration.Network.DataShare + "\\",
					BranoTroEnvironment.ExperimentRunFolder),
					experimentData.ExperimentRunLogItem.ExperimentFolderName);
				string destFile = experimentData.ExperimentRunLogItem.ExperimentFullFolderPath;

				LCLog.Info("Transfer run started: " + sourceFile);
                ToastNotifications.ShowInfoToast(experimentData.ExperimentRunLogItem.ExperimentName + ": " + BranoTroStrings.NOTIFICATION_RunTransferringToHistory);

				string shareunc = @"\\" + insData.IPAddress + @"\" + insData.InstrumentConfiguration.Network.DataShare;

				// The share stays connected with the instrument's share credentials only for the
				// duration of the copy.
				using(CancellationTokenSource _netExportCancelTokenSource = new CancellationTokenSource())
				using (UncShareWithCredentials uncCon = new UncShareWithCredentials(shareunc,
                    insData.InstrumentConfiguration.Network.DataShareUser, insData.InstrumentConfiguration.Network.DataSharePassword))
                {
					LCLog.Info($"UNC connection to {shareunc} by user {insData.InstrumentConfiguration.Network.DataShareUser}");
					// The copy result decides success. An exception is caught below and also
					// counts as failure.
					historyRunLogExistsAtDest = SysUtils.CopyDirectory(sourceFile, destFile, true, _netExportCancelTokenSource.Token, null);

					// this shouldn't generate an exception if the connection fails because we should have already checked the connection with the API
					if (historyRunLogExistsAtDest)
					{
						experimentData.TransferError = "";
					}
					else
					{
						experimentData.TransferError = BranoTroStrings.NOTIFICATION_RunFailedSavingToHistory;
					}
				}
			}
			catch (Exception x)
            {
				historyRunLogExistsAtDest = false;
                experimentData.TransferError = x.Message;
                LCLog.Error("Transfor run error: " + x.Message, x);
            }
            finally
            {
				// On success, the failure time is cleared, `TransferredTime` is stamped and tries
				// are reset to 0. The local experiment file is then reread to record whether the
				// run arrived compressed.
				if (historyRunLogExistsAtDest)
				{
					LCLog.Info($"Transfer run completed");
					ToastNotifications.ShowInfoToast(experimentData.ExperimentRunLogItem.ExperimentName + ": " + BranoTroStrings.NOTIFICATION_RunSavedToHistory);
					experimentData.LastFailedTransferredTime = null;
					experimentData.ExperimentRunLogItem.TransferredTime = DateTimeOffset.Now;
					experimentData.ExperimentRunLogItem.NumberOfTransferTries = 0;

					string pathExperimentFile = Path.Combine(experimentData.ExperimentRunLogItem.ExperimentFullFolderPath, experimentData.ExperimentRunLogItem.ExperimentDataFileName);
					var experimentResult = ExperimentProvider.LoadExperiment(pathExperimentFile);
					if (experimentResult != null)
					{
						experimentData.ExperimentRunLogItem.IsCompressed = experimentResult.IsCompressed;
					}

					// send API call to instrument to confirm successful transfer
					CommandMessage transferVerifiedMsg = new CommandMessage(CommandType.API_RUN_TRANSFER_VERIFIED);
					// The instrument is told which run, by GUID, was verified and when, using the
					// `TransferredTime` just set.
					transferVerifiedMsg.TargetIPAddress = experimentData.ExperimentRunLogItem.InstrumentIP;
					transferVerifiedMsg.CommandParams[ApiConstants.apiKeys[ParamsId.UID]] = experimentData.ExperimentRunLogItem.ExperimentGuid.ToString();
					transferVerifiedMsg.CommandParamObjects[ApiConstants.apiKeys[ParamsId.TIME]] = experimentData.ExperimentRunLogItem.TransferredTime;
					CentralControl.SendToInstrument(transferVerifiedMsg);
				}
				else
				{
					LCLog.Info($"Transfer run failed");
					ToastNotifications.ShowErrorToast(experimentData.ExperimentRunLogItem.ExperimentName + ": " + BranoTroStrings.NOTIFICATION_RunFailedSavingToHistory);
					// Each failure adds a try and records its time. Because that time is now set,
					// `TransferInstrumentMissingExperiments` won't requeue the run.
					experimentData.LastFailedTransferredTime = DateTimeOffset.Now;
					experimentData.ExperimentRunLogItem.TransferredTime = null;
					experimentData.ExperimentRunLogItem.NumberOfTransferTries++;
				}

				// Both outcomes are saved, and the running flag is cleared only after the log is
				// written.
				SaveExperimentLog();
                _instrumentTransferRunning = false;
            }
        }
		#endregion
	}
}
