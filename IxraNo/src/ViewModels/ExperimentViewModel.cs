/*
 * Drives one opened experiment run. When the view is navigated to, it loads the run in three
 * stages: run data, then images, then analysis results on a background task. Each stage reports
 * into one shared ProcessPercentComplete. After loading, it builds the side-menu list. Assigning
 * that list selects Run Review, and the selection then navigates a per-instance region with the
 * run data as parameters. The flags for video processing, analysis, loading and editing block
 * closing. Closing disposes the run data and removes the region, and the menu is rebuilt whenever
 * the license changes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using Prism.Commands;
using Prism.Regions;
using IxraNo.Events;
using IxraNo.Interfaces;
using System.Windows.Threading;
using Prism.Services.Dialogs;
using IxraNo.Views;
using BranoTro.Common.UI;
using BranoTro.Experiment;
using BranoTro.Experiment.UI.ViewModels;
using BranoTro.Common.Strings.Properties;
using System.Windows.Media;
using OxyPlot;
using BranoTro.Common.Licensing;
using BranoTro.Reports;
using BranoTro.Analysis;

namespace IxraNo.ViewModels
{
    /// <summary>
    /// Tab view model for a single run. It implements ICloseViewModel, so closing goes through
    /// TryCloseView and CannotCloseBusyMessage.
    /// </summary>
    public class ExperimentViewModel : BaseViewModel, ICloseViewModel
    {
        private IExperimentProvider _experimentProvider;
        /// <summary>
        /// Menu entry whose view is currently shown in MenuNavigationRegionName. Null until a
        /// sub-view list has been assigned.
        /// </summary>
        private ExperimentMenuViewModel _activeExperimentView;
        /// <summary>
        /// Loaded run. It stays null until OnNavigatedTo succeeds, and it is set back to null on
        /// close. Several members use a non-null value here to mean "already loaded".
        /// </summary>
        private ExperimentCompletedRunVM _experimentRunDataVM;
        private bool _isEditExperiment = false;
        private bool _experimentLoading = false;
        private string _loadingMessage;
        private bool _isLoaded;
        private string _loadingError;
        private bool _videoProcessRunning = false;
        private bool _analysisRunning = false;
        private double _processPercentComplete;

        /// <summary>
        /// Set by outside code. UpdateMenuItems invokes it only when it is not null.
        /// </summary>
        public Action UpdateSubMenus;
        public Action RemoveAnalysisSubMenusIfRequired;

        /// <summary>
        /// Entries shown in the run's side menu. UpdateSubViewNavigation replaces the whole list
        /// rather than editing it.
        /// </summary>
        private List<ExperimentMenuViewModel> _experimentSubViews = new List<ExperimentMenuViewModel>();
        private float _menuOpacity = 1.0f;
        private bool _enableViewSelection = true;

        private string _runInfoLabel = BranoTroStrings.OpenRunInfoLabel;

        /// <summary>
        /// CanClose starts false and is set to true only in OnNavigatedTo's finally block, so the
        /// tab cannot be closed before a load attempt has ended.
        /// </summary>
        public ExperimentViewModel(IRegionManager regionManager, IDialogService dialogService, IExperimentProvider experimentProvider) : base(regionManager, dialogService)
        {
            Title = BranoTroStrings.ExperimentViewTitle;

            CanClose = false;

            _experimentProvider = experimentProvider;

            EventAggregator.GetEvent<LicenseUpdatedEvent>().Subscribe(OnLicenseUpdated);
        }

        /// <summary>
        /// Rebuilds the menu so that license-gated analysis entries appear or disappear. It then
        /// re-requests navigation for the current selection so the shown view is refreshed.
        /// </summary>
        private void OnLicenseUpdated(IFeatureLicense license)
        {
            UpdateSubViewNavigation();
            if (_activeExperimentView != null)
            {
                RequestRegionNavigate(_activeExperimentView);
            }
        }

        public List<ExperimentMenuViewModel> ExperimentSubViews
        {
            get { return _experimentSubViews; }
            // The setter only picks Run Review when nothing is selected, so rebuilding the list
            // keeps the current selection. If no entry has the Run Review title, Find returns null
            // and nothing is selected.
            set
            {
                _experimentSubViews = value;
                OnPropertyChanged(nameof(ExperimentSubViews));

                if (ActiveExperimentView == null)
                {
                    ActiveExperimentView = _experimentSubViews.Find(x => x.Title == BranoTroStrings.RunReviewTitle);   // always start on Run Review - in scenario where we reload analysis
                }
            }
        }

        public ExperimentMenuViewModel ActiveExperimentView
        {
            get { return _activeExperimentView; }
            // Assigning the same entry does nothing, which avoids a repeat navigation. Otherwise
            // the previous entry is collapsed, and a non-null new entry triggers region
            // navigation.
            set
            {
                if (_activeExperimentView != value)
                {
                    if (_activeExperimentView != null)
                    {
                        _activeExperimentView.IsCollaped = true;
                    }
                    _activeExperimentView = value;
                    OnPropertyChanged(nameof(ActiveExperimentView));
                    if (_activeExperimentView != null)
                    {
                        RequestRegionNavigate(_activeExperimentView);
                    }
                }
            }
        }

        public float MenuOpacity
        {
            get { return _menuOpacity; }
            set
            {
                _menuOpacity = value;
                OnPropertyChanged(nameof(MenuOpacity));
            }
        }

        public bool EnableViewSelection
        {
            get { return _enableViewSelection; }
            // Setting this also dims the menu. True gives opacity 1.0 and false gives 0.5.
            set
            {
                _enableViewSelection = value;
                OnPropertyChanged(nameof(EnableViewSelection));
                MenuOpacity = value ? 1.0f : 0.5f;
            }
        }

        /// <summary>
        /// Marshals itself onto the UI dispatcher with a blocking Invoke. It navigates to whatever
        /// _activeExperimentView is at that moment, so callers must ensure it is not null, as both
        /// callers check first.
        /// </summary>
        private void RequestRegionNavigate(ExperimentMenuViewModel view)
        {
            // Make sure we're on this UI thread
            if (!UIDispatcher.CheckAccess())
            {
                UIDispatcher.Invoke(() => { RequestRegionNavigate(view); });
                return;
            }

            // Expands the selected entry. This pairs with the setter, which collapses the entry
            // that was selected before.
            _activeExperimentView.IsCollaped = false;

            // Pass the experiment data to the view
            NavigationParameters param = new NavigationParameters();
            // The target view reads the run through these parameter keys. Renaming a key here
            // breaks the views that read it.
            param.Add("ExperimentVM", ExperimentRunDataVM);
            param.Add("MenuItemVM", _activeExperimentView);

            RegionManager.RequestNavigate(MenuNavigationRegionName, _activeExperimentView.ID, NavigationCompleted, param);
        }

        /// <summary>
        /// The region name is suffixed with ViewID so that each open run tab has its own region.
        /// OnExecuteCloseCommand removes the region with this same name.
        /// </summary>
        public string MenuNavigationRegionName
        {
            get { return "ExperimentRegion" + ViewID; }
        }

        private void NavigationCompleted(NavigationResult result)
        {
        }

        public ExperimentCompletedRunVM ExperimentRunDataVM
        {
            get { return _experimentRunDataVM; }
            set { _experimentRunDataVM = value; OnPropertyChanged(nameof(ExperimentRunDataVM)); }
        }

        public string RunInfoLabel
        {
            get { return _runInfoLabel; }
            set { _runInfoLabel = value; OnPropertyChanged(nameof(RunInfoLabel)); }
        }

        public bool IsEditExperiment
        {
            get { return _isEditExperiment; }
            set { _isEditExperiment = value; OnPropertyChanged(nameof(IsEditExperiment)); }
        }

        public bool ExperimentLoading
        {
            get { return _experimentLoading; }
            set { _experimentLoading = value; OnPropertyChanged(nameof(ExperimentLoading)); }
        }

        public string LoadingMessage
        {
            get { return _loadingMessage; }
            set { _loadingMessage = value; OnPropertyChanged(nameof(LoadingMessage)); }
        }

        public bool IsLoaded
        {
            get { return _isLoaded; }
            set { _isLoaded = value; OnPropertyChanged(nameof(IsLoaded)); }
        }

        public string LoadingError
        {
            get { return _loadingError; }
            set { _loadingError = value; OnPropertyChanged(nameof(LoadingError)); }
        }

        public bool VideoProcessRunning
        {
            get { return _videoProcessRunning; }
            set
            {
                // Setting the flag to true disables menu selection, and setting it to false
                // re-enables it. It also blocks closing through CannotCloseBusyMessage.
                _videoProcessRunning = value;
                OnPropertyChanged(nameof(VideoProcessRunning));
                EnableViewSelection = !_videoProcessRunning;
            }
        }

        public bool AnalysisRunning
        {
            get { return _analysisRunning; }
            set
            {
                // Same coupling as VideoProcessRunning. Running analysis disables menu selection
                // and blocks closing.
                _analysisRunning = value;
                OnPropertyChanged(nameof(AnalysisRunning));
                EnableViewSelection = !_analysisRunning;
            }
        }

        public double ProcessPercentComplete
        {
            get { return _processPercentComplete; }
            set
            {
                _processPercentComplete = value;
                OnPropertyChanged(nameof(ProcessPercentComplete));
                // The formatted message depends on this value, so its change is raised here too.
                OnPropertyChanged(nameof(ProcessPercentCompleteMsg));
            }
        }

        public string ProcessPercentCompleteMsg
        {
            // Rounds to a whole number. For example, 42.6 becomes "43%".
            get { return string.Format("{0:0}%", _processPercentComplete); }
        }

        /// <summary>
        /// Prism reuses this existing instance when the method returns true. That happens only when
        /// a run is loaded and it IsSame as the requested data item. In that case a toast says the
        /// run is already open, and otherwise Prism creates a new tab.
        /// </summary>
        public override bool IsNavigationTarget(NavigationContext navigationContext)
        {
            if (_experimentRunDataVM == null || _experimentRunDataVM.ExperimentRunData == null)
            {
                return false;
            }

            if (navigationContext == null || !navigationContext.Parameters.ContainsKey("Data"))
            {
                return false;
            }

            var dataItem = navigationContext.Parameters["Data"] as IExperimentDataListItem;
            if (dataItem == null)
            {
                return false;
            }

            var result = _experimentRunDataVM.ExperimentRunData.IsSame(dataItem.ExperimentDataObject);

            if (result)
            {
                ToastNotifications.ShowInfoToast(string.Format(BranoTroStrings.RunAlreadyLoaded, _experimentRunDataVM.ExperimentRunData.ExperimentData.ExperimentName), true);
            }

            return result;
        }

        /// <summary>
        /// The tuple carries the target path in Item1 and the report image in Item2. Any failure,
        /// including a missing loaded run, is caught and shown as an error toast instead of
        /// propagating from this async void.
        /// </summary>
        private async void Export(Tuple<string, System.Drawing.Image> data)
        {
            try
            {
                PDFReportGenerator generator = new PDFReportGenerator();

                await generator.PreparePDF(data.Item2, _experimentRunDataVM.ExperimentRunData.ExperimentData, _experimentRunDataVM.ExperimentRunData.ExperimentData.ExperimentName);

                await generator.SavePDF(data.Item1);

                ToastNotifications.ShowInfoToast(BranoTroStrings.SaveReportSucceeded, true);
            }
            catch (Exception ex)
            {
                ToastNotifications.ShowErrorToast(string.Format(BranoTroStrings.SaveReportFailed, ex.Message), false);
            }
        }

        public void UpdateMenuItems()
        {
            UpdateSubMenus?.Invoke();
        }

        public void UpdateAnalysisMenuItems()
        {
            RemoveAnalysisSubMenusIfRequired?.Invoke();
        }

        /// <summary>
        /// Refuses with a toast while any busy flag is set. Otherwise it announces the close and
        /// returns true.
        /// </summary>
        public bool TryCloseView()
        {
            string checkBusy = CannotCloseBusyMessage(false);
            if (!string.IsNullOrWhiteSpace(checkBusy))
            {
                ToastNotifications.ShowInfoToast(checkBusy, true);
                return false;
            }

            ToastNotifications.ShowInfoToast(string.Format(BranoTroStrings.RunClosed, _experimentRunDataVM?.ExperimentName), true);

            return true;
        }


        /// <summary>
        /// Checks video, then analysis, then loading, then edit, and the first flag that is set
        /// decides the message. The fromApplication argument switches between "run cannot be
        /// closed" and "application cannot exit" wording. It returns null when the run is idle.
        /// </summary>
        public string CannotCloseBusyMessage(bool fromApplication)
        {
            if (this.VideoProcessRunning)
            {
                if (!fromApplication)
                {
                    return string.Format(BranoTroStrings.RunCannotBeClosedVideo, this.Title);
                }
                else
                {
                    return string.Format(BranoTroStrings.IxraNoCannotExitVideo, this.Title);
                }
            }

            if (this.AnalysisRunning)
            {
                if (!fromApplication)
                {
                    return string.Format(BranoTroStrings.RunCannotBeClosedAnalyzing, this.Title);
                }
                else
                {
                    return string.Format(BranoTroStrings.IxraNoCannotExitAnalyzing, this.Title);
                }
            }

            if (this.ExperimentLoading)
            {
                if (!fromApplication)
                {
                    return string.Format(BranoTroStrings.RunCannotBeClosedLoading, this.Title);
                }
                else
                {
                    return string.Format(BranoTroStrings.IxraNoCannotExitLoading, this.Title);
                }
            }

            if (this.IsEditExperiment)
            {
                if (!fromApplication)
                {
                    return string.Format(BranoTroStrings.RunCannotBeClosedEdit, this.Title);
                }
                else
                {
                    return string.Format(BranoTroStrings.IxraNoCannotExitEdit, this.Title);
                }
            }

            return null;
        }

        protected override void OnExecuteCloseCommand(object tabItem)
        {
            // Closing is refused while busy, and the tab then stays in ContentRegion.
            string cannotCloseBusyMessage = CannotCloseBusyMessage(false);
            if (!string.IsNullOrWhiteSpace(cannotCloseBusyMessage))
            {
                ToastNotifications.ShowInfoToast(cannotCloseBusyMessage, true);
                return;
            }

            RegionManager.Regions["ContentRegion"].Remove(tabItem);

            // The run name is read for this toast before the run data is disposed and nulled
            // below.
            ToastNotifications.ShowInfoToast(string.Format(BranoTroStrings.RunClosed, _experimentRunDataVM?.ExperimentName), true);

            _experimentRunDataVM?.Dispose();
            _experimentRunDataVM = null;

            // Removes this tab's private navigation region so its views are dropped along with the
            // run.
            RegionManager.Regions.Remove(MenuNavigationRegionName);

            // Forces a full collection, waits for it to finish, then collects again after the run
            // data has been released.
            GC.Collect();
            GC.WaitForFullGCComplete();
            GC.Collect();
        }

        /// <summary>
        /// Does nothing until a run is loaded. Run Info and Run Review are always added.
        /// </summary>
        private void UpdateSubViewNavigation()
        {
            if (ExperimentRunDataVM == null)
            {
                return;
            }

            List<ExperimentMenuViewModel> subviews = new List<ExperimentMenuViewModel>();

            subviews.Add(new ExperimentMenuViewModel()
            {
                ID = "ExperimentEditView",
                Title = BranoTroStrings.RunInfoLabel,
                ExperimentVM = this,
                Icon = (StreamGeometry)Application.Current.Resources["RunInfoIcon"]
            });

            subviews.Add(new ExperimentMenuViewModel()
            {
                ID = "ImageReviewView",
                Title = BranoTroStrings.RunReviewTitle,
                ExperimentVM = this,
                Icon = (StreamGeometry)Application.Current.Resources["RunReviewIcon"]
            });

            // Each analysis entry is shown when analysis can be performed and that type is
            // licensed, or when saved results already exist for it. For example, saved
            // Fractionation results keep the entry visible even without the license.
            if ((ExperimentRunDataVM.CanPerformAnalysis && LicenseController.IsAnalysisEnabled(AnalysisType.Fractionation))
                        || (ExperimentRunDataVM.ExperimentAnalysisResults != null && ExperimentRunDataVM.ExperimentAnalysisResults.HasResultFor(AnalysisType.Fractionation)))
            {
                subviews.Add(new ExperimentMenuViewModel()
                {
                    ID = "FractionationView",
                    Title = BranoTroStrings.FractionationAnalysisTitle,
                    ExperimentVM = this,
                    Icon = (StreamGeometry)Application.Current.Resources["FractionationAnalysisIcon"]
                });
            }

            if ((ExperimentRunDataVM.CanPerformAnalysis && LicenseController.IsAnalysisEnabled(AnalysisType.Levitation))
                        || (ExperimentRunDataVM.ExperimentAnalysisResults != null && ExperimentRunDataVM.ExperimentAnalysisResults.HasResultFor(AnalysisType.Levitation)))
            {
                subviews.Add(new ExperimentMenuViewModel()
                {
                    ID = "LevitationProfileView",
                    Title = BranoTroStrings.LevitationAnalysisTitle,
                    ExperimentVM = this,
                    Icon = (StreamGeometry)Application.Current.Resources["LevitationAnalysisIcon"]
                });
            }

            if ((ExperimentRunDataVM.CanPerformAnalysis && LicenseController.IsAnalysisEnabled(AnalysisType.Profile))
            || (ExperimentRunDataVM.ExperimentAnalysisResults != null && ExperimentRunDataVM.ExperimentAnalysisResults.HasResultFor(AnalysisType.Profile)))
            {
                subviews.Add(new ExperimentMenuViewModel()
                {
                    ID = "ProfileAnalysisView",
                    Title = BranoTroStrings.ProfileAnalysisTitle,
                    ExperimentVM = this,
                    Icon = (StreamGeometry)Application.Current.Resources["ProfileAnalysisIcon"]
                });
            }

            // Assigning through the property raises the change and selects Run Review if nothing
            // is active yet.
            ExperimentSubViews = subviews;
        }

        /// <summary>
        /// Runs at most one load per instance. A repeat navigation to a reused instance returns
        /// immediately because the run data is already set.
        /// </summary>
        public override async void OnNavigatedTo(NavigationContext navigationContext)
        {
            if (_experimentRunDataVM != null)
            {
                // Already navigated
                return;
            }

            try
            {
                try
                {
                    // Resetting these first shows the loading state and clears any error left from
                    // an earlier attempt.
                    this.ExperimentLoading = true;

                    this.ProcessPercentComplete = 0;

                    this.LoadingMessage = BranoTroStrings.LoadingExperiment;

                    this.LoadingError = null;

                    // Missing or wrongly typed parameters throw, so they end in the catch below
                    // with the error shown.
                    if (navigationContext == null || !navigationContext.Parameters.ContainsKey("Data"))
                    {
                        throw new ArgumentNullException("No experiment data provided");
                    }

                    var dataItem = navigationContext.Parameters["Data"] as IExperimentDataListItem;
                    if (dataItem == null)
                    {
                        throw new ArgumentNullException("Incorrect data provided for experiment");
                    }

                    // The first stage fills 0–10 of the progress bar. A reported 0.5 shows as 5%.
                    var experimentRunData = await _experimentProvider.LoadExperiment(dataItem, (double perc) => { this.ProcessPercentComplete = perc * 10; });

                    // The run must be set before UpdateSubViewNavigation runs, because that method
                    // returns early while the run is null.
                    this.ExperimentRunDataVM = new ExperimentCompletedRunVM(experimentRunData);

                    this.Title = this.ExperimentRunDataVM.ExperimentName; 

                    this.IsLoaded = false;

                    this.LoadingMessage = BranoTroStrings.LoadingExperimentImages;

                    // The image stage fills 10–60 of the progress bar. A reported 0.5 shows as 10
                    // + 25 = 35%.
                    await _experimentProvider.LoadExperimentImages(dataItem, experimentRunData, (double perc) => { this.ProcessPercentComplete = 10 + perc * 50; });

                    // Calculate Analysis Results
                    this.LoadingMessage = BranoTroStrings.LoadingExperimentAnalysis;

                    // Opening the results runs on a thread pool task. An error reported through
                    // the out parameter becomes a toast rather than an exception, so loading still
                    // completes.
                    await Task.Run(() => {
                        string error = null;

                        this.ExperimentRunDataVM.ExperimentAnalysisResults = ExperimentAnalysisResults.Open(experimentRunData.ExperimentData,
                            60, 100, 
                            (double perc) => { this.ProcessPercentComplete = perc; }, out error);

                        this.ShowWarning(this.ExperimentRunDataVM?.ExperimentAnalysisResults?.Results);
                        
                        if (!string.IsNullOrEmpty(error))
                        {
                            ToastNotifications.ShowErrorToast(string.Format(BranoTroStrings.FailedToLoadAnalysisResults, experimentRunData.ExperimentData.ExperimentName, error), false);
                        }
                    });

                    this.ProcessPercentComplete = 100;

                    // Update the experiment sub menu items
                    UpdateSubViewNavigation();

                    this.IsLoaded = true;

                    ToastNotifications.ShowInfoToast(string.Format(BranoTroStrings.RunFileOpenCompleted, this.ExperimentRunDataVM.ExperimentName), true);
                   
                }
                catch (Exception ex)
                {
                    // The run name may be null here if the failure happened before the run data
                    // was created.
                    ToastNotifications.ShowErrorToast(string.Format(BranoTroStrings.RunFileOpenError, this.ExperimentRunDataVM?.ExperimentName), false);
                    this.LoadingError = string.Format(BranoTroStrings.FailedToLoadExperiment, this.ExperimentRunDataVM?.ExperimentName) + ": " + ex.Message;
                }

            }
            finally
            {
                // Runs on success and on failure. It clears the loading state and allows the tab
                // to be closed either way.
                this.ProcessPercentComplete = 100;
                this.LoadingMessage = null;
                this.ExperimentLoading = false;
                this.CanClose = true;
            }
        }

        /// <summary>
        /// Shows one warning toast for each sample result that has a non-empty WarningMessage. A
        /// null result list or null SampleResults list is skipped.
        /// </summary>
        private void ShowWarning(List<AnalysisResult> result)
        { 
            if(result == null)
            {
                return;
            }

            foreach (var analysisResult in result)
            {
                if (analysisResult.SampleResults != null)
                {
                    foreach (var sampleResult in analysisResult.SampleResults)
                    {
                        if (!string.IsNullOrEmpty(sampleResult.WarningMessage))
                        {
                            ToastNotifications.ShowWarningToast(string.Format(BranoTroStrings.SampleResultWarning, sampleResult.SampleName, analysisResult.ExperimentName, sampleResult.WarningMessage), true);
                        }

                    }
                }
            }
        }
    }
}
