/*
 * Shows two lists of runs taken from the experiment log controller: IxraNo's own recent runs and
 * the instrument's run log. Both lists are rebuilt whenever ExperimentLogChangedEvent is
 * published, so any add or remove in the controller redraws them. Every way of opening a run
 * (double click, the open command, the file browser) ends in OpenRunFile. OpenRunFile loads the
 * file through the provider, records it in the recent list and then navigates to ExperimentView
 * with the loaded data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BranoTro.Common.Strings.Properties;
using BranoTro.Common.UI;
using BranoTro.Experiment;
using IxraNo.Controllers;
using IxraNo.Events;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace IxraNo.ViewModels
{
    /// <summary>
    /// The first tab: IxraNo's recent runs and the instrument's run log, from which a run is
    /// opened in its own tab (ExperimentView, "Data" = the run's IExperimentDataListItem).
    /// </summary>
    public class StartViewModel : BaseViewModel
    {
        private readonly ExperimentLogController _experimentLogController;
        private readonly IExperimentProvider _experimentProvider;
        private List<ExperimentDataViewModel> _recentRuns = new List<ExperimentDataViewModel>();
        private List<ExperimentDataViewModel> _instrumentRuns = new List<ExperimentDataViewModel>();
        private ExperimentDataViewModel _selectedRun;

        public DelegateCommand<ExperimentDataViewModel> OpenRunCommand { get; private set; }
        public DelegateCommand BrowseRunCommand { get; private set; }
        public DelegateCommand<ExperimentDataViewModel> RemoveRunCommand { get; private set; }

        public StartViewModel(IRegionManager regionManager, IDialogService dialogService, ExperimentLogController experimentLogController, IExperimentProvider experimentProvider) : base(regionManager, dialogService)
        {
            Title = BranoTroStrings.ExperimentViewTitle;
            _experimentLogController = experimentLogController;
            _experimentProvider = experimentProvider;
            OpenRunCommand = new DelegateCommand<ExperimentDataViewModel>(OpenRun);
            BrowseRunCommand = new DelegateCommand(BrowseRun);
            RemoveRunCommand = new DelegateCommand<ExperimentDataViewModel>(RemoveRun);
            // The subscription is made before the first refresh. If the controller's logs are
            // still loading, the first refresh shows empty lists, and the event published when
            // loading ends fills them.
            EventAggregator.GetEvent<ExperimentLogChangedEvent>().Subscribe(_ => RefreshRuns());
            RefreshRuns();
        }

        public List<ExperimentDataViewModel> RecentRuns
        {
            get { return _recentRuns; }
            set { _recentRuns = value; OnPropertyChanged(nameof(RecentRuns)); }
        }

        public List<ExperimentDataViewModel> InstrumentRuns
        {
            get { return _instrumentRuns; }
            set { _instrumentRuns = value; OnPropertyChanged(nameof(InstrumentRuns)); }
        }

        public ExperimentDataViewModel SelectedRun
        {
            get { return _selectedRun; }
            set { _selectedRun = value; OnPropertyChanged(nameof(SelectedRun)); }
        }

        private void RefreshRuns()
        {
            // Every refresh builds new row objects. RecentRuns comes newest first because the
            // controller reverses its list, and InstrumentRuns leaves out entries already stamped
            // as deleted.
            RecentRuns = _experimentLogController.ExperimentLogMRUItems.Select(x => new ExperimentDataViewModel(RegionManager, DialogService, x)).ToList();
            InstrumentRuns = _experimentLogController.SolmetoExperimentLogQueueItems.Select(x => new ExperimentDataViewModel(RegionManager, DialogService, x)).ToList();
        }

        private void OpenRun(ExperimentDataViewModel run)
        {
            // A null argument falls back to the selected row, and a row without a log item is
            // ignored.
            run = run ?? SelectedRun;
            if (run?.ExperimentLog == null)
            {
                return;
            }
            // The data file path is rebuilt from the folder and the file name that the log stores
            // separately.
            OpenRunFile(Path.Combine(run.FullPath, run.FileName));
        }

        private void BrowseRun()
        {
            var dialog = new OpenFileDialog { DefaultExt = ".exp", Filter = "Run (*.exp)|*.exp" };
            // ShowDialog returns a nullable bool, so both a cancel and a null result skip opening.
            if (dialog.ShowDialog() == true)
            {
                OpenRunFile(dialog.FileName);
            }
        }

        private void RemoveRun(ExperimentDataViewModel run)
        {
            run = run ?? SelectedRun;
            if (run?.ExperimentLogQueue != null)
            {
                // The controller saves the log and publishes the change event, which refreshes
                // both lists through the subscription.
                _experimentLogController.RemoveExperimentMRULog(run.ExperimentLogQueue);
            }
        }

        /// <summary>
        /// Reads the run file, puts it on top of the recent runs and opens it in a new tab; a run
        /// already open is shown again by its tab instead (ExperimentViewModel.IsNavigationTarget).
        /// </summary>
        private void OpenRunFile(string experimentFilePath)
        {
            try
            {
                var data = _experimentProvider.LoadExperiment(experimentFilePath);
                // Adding the run before navigating puts it at the top of RecentRuns. If the same
                // experiment is already listed, its entry is moved to the top instead of
                // duplicated.
                _experimentLogController.AddExperimentMRULog(experimentFilePath, data);
                NavigateTo("ContentRegion", "ExperimentView", new ExperimentDiskDataListItem { ExperimentDataObject = data, ExperimentFilePath = experimentFilePath });
            }
            catch (Exception ex)
            {
                // A failure in loading, logging or navigation ends here, and only a toast is
                // shown, with no tab opened.
                ToastNotifications.ShowErrorToast(string.Format(BranoTroStrings.RunFileOpenError, experimentFilePath) + ": " + ex.Message, false);
            }
        }
    }
}
