/*
 * Wraps one experiment run log queue item for display in run lists. The read-only properties pass
 * fields of its run log item through, and the three commands act on it through the shared
 * ExperimentLogController. Deleting asks for confirmation first. Exporting a report walks a chain
 * of checks and prompts before queuing the download: transfer state, source folders, a destination
 * the user picks, and an overwrite question. ContainsFilterText supports text filtering over a
 * list of these items, and IsSelected raises change notification for selection binding.
 */
using BranoTro.CntControl;
using BranoTro.Common;
using BranoTro.Common.Strings.Properties;
using BranoTro.Common.UI;
using BranoTro.Experiment;
using Ookii.Dialogs.Wpf;
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.IO;
using Unity;



namespace BranoTro.UI.ViewModels
{
    public class ExperimentDataViewModel : BaseViewModel
    {
        public DelegateCommand CancelExportCommand { get; private set; }
        public DelegateCommand QueueReportCommand { get; private set; }
        public DelegateCommand DeleteCommand { get; private set; }

        private IExperimentRunLogItem _experimentDataLog;
        private IExperimentRunLogQueueItem _experimentLogQueue;
        /// <summary>
        /// Each instance resolves this from the application container when it is constructed,
        /// rather than having it injected; every command here passes its real work to this
        /// controller.
        /// </summary>
        private ExperimentLogController ExperimentLogControl = UnityIoC.AppContainer.Resolve<ExperimentLogController>();

        private bool _isSelected;
        /// <summary>
        /// The can-execute delegates of the delete and export commands read these two flags. These
        /// auto-properties raise no notification, so a bound button sees a change only when the
        /// command's can-execute is queried again.
        /// </summary>
        public bool CanDelete { get; set; } = true;
        public bool CanExport { get; set; } = true;
        public ExperimentDataViewModel(IRegionManager regionManager, IDialogService dialogService, IExperimentRunLogQueueItem experimentLogQueueItem) : base(regionManager, dialogService)
        {
            _experimentLogQueue = experimentLogQueueItem;
            // The display properties all read from this run log item, while the commands pass the
            // enclosing queue item to the controller.
            _experimentDataLog = experimentLogQueueItem?.ExperimentRunLogItem;
            CancelExportCommand = new DelegateCommand(CancelExport);
            // CanDelete gates delete and CanExport gates export; cancel has no gate.
            DeleteCommand = new DelegateCommand(DeleteExperiment, () => { return CanDelete; });
            QueueReportCommand = new DelegateCommand(QueueReport, () => { return CanExport; });
            this.Title = "Experiment";
        }

        public Guid ExperimentID { get { return _experimentDataLog.ExperimentGuid; } }
        public string Name { get { return _experimentDataLog.ExperimentName; } }
        public IExperimentRunLogItem ExperimentLog { get { return _experimentDataLog; } }
        public IExperimentRunLogQueueItem ExperimentLogQueue { get { return _experimentLogQueue; } }
        public string Barcode { get { return _experimentDataLog.Barcode; } }
        public string User
        {
            get
            {
                // A null or empty operator name shows as a dash, so User is never null and
                // filtering on it cannot throw.
                if (string.IsNullOrEmpty(_experimentDataLog.Operator))
                {
                    return "-";
                }
                return _experimentDataLog.Operator;
            }
        }
        public string Instrument { get { return _experimentDataLog.InstrumentName; } }
        public string Temperature { get { return _experimentDataLog.Temperature; } }
        public string CartridgeBarcode { get { return _experimentDataLog.Barcode; } }
        public string Protocol { get { return _experimentDataLog.Protocol; } }
        public string FullPath { get { return _experimentDataLog.ExperimentFullFolderPath; } }
        public string FileName { get { return _experimentDataLog.ExperimentDataFileName; } }
        public string FolerName { get { return _experimentDataLog.ExperimentFolderName; } }
        public DateTimeOffset CreatedDate { get { return _experimentDataLog.CreatedTime; } }
        public DateTimeOffset StartedTime { get { return _experimentDataLog.StartedTime; } }
        public DateTimeOffset CompletedTime { get { return _experimentDataLog.CompletedTime; } }
        /// <summary>
        /// The g format gives the current culture's short date plus short time, without seconds.
        /// </summary>
        public string CompletedTimeFull { get { return CompletedTime.ToString("g"); } }
        public long ExperimentDiskSpace { get { return _experimentDataLog.ExperimentFolderBytes; } }
        public bool IsCompressed { get { return _experimentDataLog.IsCompressed; } }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        /// <summary>
        /// Returns the largest whole unit, truncated. For example, 2.5 days gives "2 days ago", 90
        /// minutes gives "1 hour ago", and 45 seconds gives "0 minute ago", because the plural
        /// suffix is added only for counts above one.
        /// </summary>
        public string GetReadableTimeSpan(TimeSpan value)
        {
            var days = (int)value.TotalDays;
            var hh = (int)value.TotalHours;
            var mm = (int)value.TotalMinutes;
            if (days >= 1)
            {
                return days.ToString() + " day" + ((days > 1) ? "s" : string.Empty) + " ago";
            }
            else if (hh >= 1)
            {
                return hh.ToString() + " hour" + ((hh > 1) ? "s" : string.Empty) + " ago";
            }
            else
            {
                return mm.ToString() + " minute" + ((mm > 1) ? "s" : string.Empty) + " ago";
            }
        }

        private void CancelExport()
        {
            // Cancellation is keyed on the queue item rather than on the run log item.
            ExperimentLogControl.CancelExperimentLogDownloadQueue(_experimentLogQueue);
        }

        public bool ContainsFilterText(string search)
        {
            // Both sides are upper-cased so matching ignores case; search must not be null,
            // because this line runs outside the try.
            search = search.ToUpper();
            bool contains = false;
            // The checks short-circuit, so the first field that contains the text decides. A null
            // field reached before any match throws, and the catch turns that into no match.
            try
            {
                contains = (Name.ToUpper().Contains(search) ||
                            Protocol.ToUpper().Contains(search) ||
                            Barcode.ToUpper().Contains(search) ||
                            Temperature.ToUpper().Contains(search) ||
                            Instrument.ToUpper().Contains(search) ||
                            User.ToUpper().Contains(search));
            }
            catch
            {
                contains = false;
            }
            return contains;
        }

        public async void DeleteExperiment()
        {
            // The experiment name fills the localized confirmation text; the Yes and No buttons
            // return the OK and Cancel results.
            string msg = string.Format(BranoTroStrings.DeleteExperimentByNameText, _experimentDataLog.ExperimentName);
            var result = BranoTroMessageBoxes.ShowMessageBoxOKCancel(DialogService, msg, BranoTroStrings.DeleteExperimentTitle, BranoTroStrings.YesButtonLabel, BranoTroStrings.NoButtonLabel);
            // Only OK deletes, and the controller receives the queue item, not the run log item.
            if (result == ButtonResult.OK)
            {
                await ExperimentLogControl.DeleteExperiment(_experimentLogQueue);
            }
        }

        /// <summary>
        /// Each failed check ends the export. An unfinished transfer needs the user's consent, a
        /// missing run folder or report subfolder shows an error toast, and a cancelled folder
        /// dialog just returns.
        /// </summary>
        private void QueueReport()
        {
            // A null TransferredTime marks a run whose transfer has not finished; the user may
            // still go on with the export.
            if (_experimentDataLog.TransferredTime == null)
            {
                var msg = _experimentDataLog.ExperimentName + ": " + BranoTroStrings.NOTIFICATION_Transfer_Not_Completed_Yet;
                var res = BranoTroMessageBoxes.ShowMessageBoxOKCancel(DialogService, msg, BranoTroStrings.DownloadExperimentReportTitle, BranoTroStrings.DownloadRunReportButtonLabel, BranoTroStrings.CancelButtonLabel);
                if (res != ButtonResult.OK)
                {
                    return;
                }
            }

            if (!System.IO.Directory.Exists(_experimentDataLog.ExperimentFullFolderPath))
            {
                ToastNotifications.ShowErrorToast(_experimentDataLog.ExperimentName + ": " + BranoTroStrings.NOTIFICATION_ExperimentFolderDeleted);
                return;
            }
            // Checked after the run folder, so a deleted run folder reports that rather than a
            // missing report.
            if (!System.IO.Directory.Exists(Path.Combine(_experimentDataLog.ExperimentFullFolderPath, _experimentDataLog.ExperimentReportFolderName)))
            {
                ToastNotifications.ShowErrorToast(string.Format(BranoTroStrings.NOTIFICATION_ReportNotAvailable, _experimentDataLog.ExperimentName));
                return;
            }

            var browserDlg = new VistaFolderBrowserDialog();
            browserDlg.UseDescriptionForTitle = true;
            browserDlg.Description = BranoTroStrings.SelectDownloadFolderTitle;
            // ShowDialog returns a nullable bool; only true continues, so closing or cancelling
            // the dialog leaves without queuing anything.
            var result = browserDlg.ShowDialog();
            string directory = "";
            if (result == true)
            {
                directory = browserDlg.SelectedPath;
            }
            else
            {
                return;
            }

            if (ExperimentLogControl.RunReportDirectoryAlreadyExisted(_experimentLogQueue, directory))
            {
                var msg = _experimentDataLog.ExperimentName + ": " + BranoTroStrings.NOTIFICATION_RunReportFolderExists;
                var overwrite = BranoTroMessageBoxes.ShowMessageBoxOKCancel(DialogService, msg, BranoTroStrings.DownloadExperimentReportTitle, BranoTroStrings.OverwiteButtonLabel, BranoTroStrings.CancelButtonLabel);
                // Only an explicit Cancel stops here; any other result goes on to queue the
                // download.
                if (overwrite == ButtonResult.Cancel)
                {
                    return;
                }
            }
            ExperimentLogControl.QueueReportDownload(_experimentLogQueue, directory);
        }

    }
}
