/*
 * Displays fractionation analysis results for one completed experiment run and lets the user start
 * a new analysis and export its data or PDF report. LoadExperiment wires the view model to the
 * experiment and its menu item, then builds the sub-view menu (a summary entry plus one entry per
 * analysed channel). Picking a menu entry goes through MenuVM_PropertyChanged to SelectedSample,
 * which switches between the all-samples summary and a single channel's density chart, split-line
 * estimates and image. AnalyzeData runs the analysis on a background task and then rebuilds the
 * menu and image set on the UI thread. OnClose removes the event handlers that loading attached.
 */
using BranoTro.Analysis;
using BranoTro.Common.UI;
using BranoTro.Experiment;
using BranoTro.Experiment.UI.ViewModels;
using BranoTro.Reports;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BranoTro.Common.Strings.Properties;
using WpfColor = System.Windows.Media.Color;
using BranoTro.Common;
using System.Windows.Media.Imaging;

namespace IxraNo.ViewModels
{
    public class FractionationViewModel : ExperimentBaseViewModel, IExportDataVM
    {

        #region Private Fields

        IExperimentProvider _experimentProvider;
        private bool _showSplitLineOnImage;
        private bool _showExportReport;
        private bool _showExportData;
        private bool _showEstimatedSplitLineOnImage;
        private bool _isFullscreenModeActive;
        private ExperimentRunSampleVM _selectedSampleVM;
        private SplitlineMetrics _selectedFractionationAnalysis;
        private IList<SplitlineMetrics> _fractionationAnalysisEstimates;
        private PlotModel _fractionationPlotModel;
        private bool _showDetails;
        /// <summary>
        /// Only "DEFAULT" (one sample selected) and "SMALL" (summary) are assigned by
        /// SelectedSample.
        /// </summary>
        private string _zoomMode = "DEFAULT";
        /// <summary>
        /// Either "All" or "Active"; the ShowChannels setter derives IsInIndividualLanesMode from
        /// it.
        /// </summary>
        private string _showChannels = "All";
        /// <summary>
        /// Channels shown in the view: the selected channel alone, or every enabled channel in
        /// summary mode.
        /// </summary>
        private List<int> _visibleSamples = new List<int>();
        #endregion



        #region Constructor
        public FractionationViewModel(IRegionManager regionManager,
            IDialogService dialogService, IExperimentProvider experimentProvider)
               : base(regionManager, dialogService)
        {
            _experimentProvider = experimentProvider;

            Title = BranoTroStrings.ExperimentViewTitle;
            CanClose = true;

            AnalyzeDataCommand = new DelegateCommand(AnalyzeData);

            // The chart has no border, padding or margins, so the density line fills the area it
            // is drawn over.
            FractionationPlotModel = new PlotModel
            {
                PlotAreaBorderColor = OxyColors.Transparent,
                Padding = new OxyThickness(0),
                PlotMargins = new OxyThickness(0)
            };


            // The vertical axis is hidden and fixed to 0–100, the same range UpdateChart maps
            // sample positions into.
            var yAxis = new LinearAxis
            {
                Key = "Y",
                Position = AxisPosition.Right,
                AxislineColor = OxyColors.Transparent,
                TextColor = OxyColors.Transparent,
                MinorTickSize = 0.0,
                MajorTickSize = 0.0,
                Maximum = 100,
                IsAxisVisible = false,
                Minimum = 0
            };


            // StartPosition 1 and EndPosition 0 reverse the hidden horizontal axis, so larger
            // profile values are drawn further left.
            var xAxis = new LinearAxis
            {
                Key = "X",
                Position = AxisPosition.Top,
                AxislineColor = OxyColors.Transparent,
                MinorTickSize = 0.0,
                MajorTickSize = 0.0,
                TextColor = OxyColors.Transparent,
                StartPosition = 1,
                IsAxisVisible = false,
                EndPosition = 0,
            };

            FractionationPlotModel.Axes.Add(xAxis);
            FractionationPlotModel.Axes.Add(yAxis);
        }
        #endregion

        #region IVM overrides
        /// <summary>
        /// Unhooks the three handlers added in LoadExperiment and UpdateSubMenus so the experiment
        /// and menu models stop calling into this instance, then drops the chart, image set and
        /// estimate selections.
        /// </summary>
        public override void OnClose()
        {
            base.OnClose();
            if (ExperimentVM != null)
                ExperimentVM.UpdateSubMenus -= UpdateSubMenus;
            if (ExperimentVM != null)
                ExperimentVM.RemoveAnalysisSubMenusIfRequired -= RemoveAnalysisSubMenusIfRequired;
            if (MenuItemVM != null)
                MenuItemVM.PropertyChanged -= MenuVM_PropertyChanged;

            FractionationPlotModel = null;
            SelectedImageSet = null;
            FractionationAnalysisEstimates = null;
            VisibleSamples = null;
            SelectedFractionationalAnalysisEstimate = null;
        }
        #endregion

        #region Properties
        public DelegateCommand AnalyzeDataCommand { get; private set; }
        public bool ShowSplitLineOnImage
        {
            get { return _showSplitLineOnImage; }
            set { _showSplitLineOnImage = value; OnPropertyChanged("ShowSplitLineOnImage"); }
        }
        public bool ShowExportReport
        {
            get { return _showExportReport; }
            set { _showExportReport = value; OnPropertyChanged("ShowExportReport"); }
        }
        public bool ShowExportData
        {
            get { return _showExportData; }
            set { _showExportData = value; OnPropertyChanged("ShowExportData"); }
        }
        public bool ShowEstimatedSplitLineOnImage
        {
            get { return _showEstimatedSplitLineOnImage; }
            set { _showEstimatedSplitLineOnImage = value; OnPropertyChanged("ShowEstimatedSplitLineOnImage"); }
        }
        public bool IsFullscreenModeActive
        {
            get { return _isFullscreenModeActive; }
            set
            {
                _isFullscreenModeActive = value;
                OnPropertyChanged("IsFullscreenModeActive");
            }
        }
        public string ZoomMode
        {
            get
            { return _zoomMode; }
            set
            { _zoomMode = value; OnPropertyChanged("ZoomMode"); }
        }
        public string ShowChannels
        {
            get
            { return _showChannels; }
            set
            {
                _showChannels = value;
                // Any value other than "All", such as "Active", turns on individual-lane mode.
                IsInIndividualLanesMode = (value != "All");
                OnPropertyChanged("ShowChannels");
            }
        }

        public ExperimentRunSampleVM SelectedSampleVM
        {
            get { return _selectedSampleVM; }
            set { _selectedSampleVM = value; OnPropertyChanged("SelectedSampleVM"); }
        }

        public SplitlineMetrics SelectedFractionationalAnalysisEstimate
        {
            get { return _selectedFractionationAnalysis; }
            set { _selectedFractionationAnalysis = value; OnPropertyChanged("SelectedFractionationalAnalysisEstimate"); }
        }

        public IList<SplitlineMetrics> FractionationAnalysisEstimates
        {
            get { return _fractionationAnalysisEstimates; }
            set { _fractionationAnalysisEstimates = value; OnPropertyChanged("FractionationAnalysisEstimates"); }
        }

        public List<int> VisibleSamples
        {
            get { return _visibleSamples; }
            set { _visibleSamples = value; OnPropertyChanged("VisibleSamples"); }
        }

        public PlotModel FractionationPlotModel
        {
            get
            {
                return _fractionationPlotModel;
            }
            private set { _fractionationPlotModel = value; OnPropertyChanged("FractionationPlotModel"); }
        }
        /// <summary>
        /// Plots a density profile with the profile values on the X axis and the sample index
        /// spread over 0–100 on Y. A null profile leaves the chart empty.
        /// </summary>
        private void UpdateChart(double[] points)
        {
            FractionationPlotModel.Series.Clear();

            if (points == null)
            {
                return;
            }
            var lineSeries = new LineSeries
            {
                XAxisKey = "X",
                YAxisKey = "Y",
            };

            // Y falls from 100 toward 0 as i grows and never reaches 0. With 4 points, i = 0..3
            // gives y = 100, 75, 50, 25.
            for (int i = 0; i < points.Length; i++)
            {
                double y = ((double)(points.Length - i) / points.Length) * 100;
                lineSeries.Points.Add(new DataPoint(points[i], y));
            }
            lineSeries.Color = OxyColors.White;
            lineSeries.StrokeThickness = 3;

            FractionationPlotModel.Series.Add(lineSeries);

            FractionationPlotModel.TextColor = OxyColor.FromRgb(255, 255, 255);
            FractionationPlotModel.InvalidatePlot(true);
        }

        /// <summary>
        /// A null channel, or one that matches no sample, shows the summary of all enabled samples.
        /// The menu's summary tag of -1 lands here too unless some sample has channel -1.
        /// </summary>
        public void SelectedSample(int? channel)
        {
            // With a null channel, the lifted int comparison is false for every sample, so the
            // result is null.
            SelectedSampleVM = ExperimentRunDataVM.Samples.FirstOrDefault(x => x.Channel == channel);

            if (SelectedSampleVM != null)
            {
                ShowExportData = true;
                ShowExportReport = true;
                ShowEstimatedSplitLineOnImage = true;
                ShowSplitLineOnImage = false;
                // Details are shown only when the run already holds a fractionation analysis.
                ShowDetails = ExperimentRunDataVM.HasFractionationAnalysis;
                ShowChannels = "Active";
                ZoomMode = "DEFAULT";
                VisibleSamples = new List<int> { SelectedSampleVM.Channel };
                // The chart uses the last density profile. Without analysis data the
                // null-conditional chain passes null, which clears the chart.
                UpdateChart(SelectedSampleVM.FractionationAnalysisData?.DensityProfiles.LastOrDefault());
                // Like the lines around it, a selected sample without FractionationAnalysisData
                // leaves the estimates empty.
                FractionationAnalysisEstimates = SelectedSampleVM.FractionationAnalysisData?.SplitlinesAndMetrics;
                // Preselects the estimate flagged as default. The result is null if none is
                // flagged or the sample has no analysis data.
                SelectedFractionationalAnalysisEstimate = SelectedSampleVM.FractionationAnalysisData?.SplitlinesAndMetrics.FirstOrDefault(x => x.IsDefault);
            }
            else
            {
                ShowExportData = true;
                ShowExportReport = true;
                ShowEstimatedSplitLineOnImage = false;
                ShowSplitLineOnImage = true;
                ShowChannels = "All";
                ZoomMode = "SMALL";
                ShowDetails = false;
                SelectedSampleVM = null;
                // Summary mode shows every enabled channel.
                VisibleSamples = ExperimentRunDataVM.Samples.Where(x => x.Enabled).Select(x => x.Channel).ToList();
                UpdateChart(null);
                FractionationAnalysisEstimates = null;
                SelectedFractionationalAnalysisEstimate = null;
            }
        }
        public bool ShowDetails
        {
            get
            {
                return _showDetails;
            }
            set
            {
                _showDetails = value;
                OnPropertyChanged("ShowDetails");
            }
        }

        #endregion

        #region Privates

        /// <summary>
        /// Converts the analysis progress fraction to a percentage, so 0.25 becomes 25.
        /// </summary>
        protected void AnalysisProgress(double val)
        {
            ProcessPercentComplete = val * 100;
        }
        #endregion

        #region IExperimentBaseVM Overrides

        /// <summary>
        /// Runs a pre-check, asks the user when it reports a problem, then analyses on a background
        /// task. Results are stored, a PDF report is written to the result folder, and toasts
        /// report success, per-sample warnings or the error.
        /// </summary>
        public void AnalyzeData()
        {
            FractionationAnalysis fractionAnalysis = new FractionationAnalysis();

            // prompt user and check what our analysis settings are and determine if any areas are not
            // optimal (e.g. either ALL lanes are truncated/too dim/saturated, or none

            string analysisMsg = fractionAnalysis.PrecheckAnalysisPrompt(ExperimentRunDataVM.ExperimentRunData.ExperimentData, out bool CanBeCancelled);
            // An empty pre-check message means nothing needs the user's attention, so the analysis
            // starts at once.
            if (!string.IsNullOrWhiteSpace(analysisMsg))
            {
                // A non-cancellable message blocks the analysis: the user can only acknowledge it
                // and nothing is run.
                if (!CanBeCancelled)
                {
                    BranoTroMessageBoxes.ShowMessageBoxOK(DialogService,
                        analysisMsg,
                        BranoTroStrings.AnalysisPreCheckTitle, NotificationDialogViewModel.NotificationSeverities.Warning);
                    return;
                }

                // For a cancellable message the user chooses Yes/No; No maps to Cancel and stops
                // before any UI state changes.
                if (BranoTroMessageBoxes.ShowMessageBoxOKCancel(DialogService,
                    analysisMsg,
                    BranoTroStrings.AnalysisPreCheckTitle, BranoTroStrings.YesButtonLabel, BranoTroStrings.NoButtonLabel, NotificationDialogViewModel.NotificationSeverities.Warning) ==
                    ButtonResult.Cancel)
                    return;
            }

            // prepare GUI; this is to notify that the analysis is running
            ProcessRunning = true;
            // Marks the experiment as busy. The finally block clears this flag together with
            // ProcessRunning on both success and failure.
            ExperimentVM.AnalysisRunning = true;
            ProcessPercentComplete = 0;
            ProcessMessage = BranoTroStrings.FractionationAnalysisRunning;

            // Progress events update ProcessPercentComplete through AnalysisProgress while
            // AnalyzeRun runs.
            fractionAnalysis.ReportProgress += AnalysisProgress;

            Task.Run(async () =>
            {
                try
                {
                    // AnalyzeRun runs synchronously inside the thread-pool task, so the UI stays
                    // responsive.
                    AnalysisResult analysisResults = fractionAnalysis.AnalyzeRun(this.ExperimentRunDataVM.ExperimentRunData.ExperimentData);
                    // A null result is turned into an exception so the catch block clears the
                    // stored result and shows the error text.
                    if (analysisResults == null)
                        throw new NullReferenceException(BranoTroStrings.ERROR_NoFractionationAnalysisData);

                    ExperimentRunDataVM.SetFractionationAnalysisResult(analysisResults);

                    string analysisFolder = ExperimentRunDataVM.ExperimentRunData.ExperimentData.ExperimentFullPathFolderName;
                    // The report goes into a sub-folder of the experiment folder chosen by the
                    // analysis type.
                    analysisFolder = Path.Combine(analysisFolder, AnalysisFiles.GetResultFolder(analysisResults.AnalysisType));

                    // now also save the pdf report
                    PDFReportGenerator generator = new PDFReportGenerator();
                    // The report uses the stored result and an image set built from the new
                    // results.
                    await generator.PrepareFractionationReportPDF(_experimentRunDataVM.ExperimentRunData.ExperimentData,
                        _experimentRunDataVM.FractionationAnalysisResult, GetFractionationImageSet());
                    // The PDF takes the default image file name with a .pdf extension.
                    string analysisPDFName = Path.Combine(analysisFolder, DefaultImageFileName() + ".pdf");
                    await generator.SavePDF(analysisPDFName);

                    // show results completed in UI
                    ToastNotifications.ShowInfoToast(string.Format(BranoTroStrings.FractionationAnalysisCompleted,
                        ExperimentRunDataVM.ExperimentName, analysisFolder), true);

                    // Raises one warning toast for each sample result with a non-empty warning
                    // message.
                    foreach (var item in analysisResults.SampleResults)
                    {
                        if (!string.IsNullOrEmpty(item.WarningMessage))
                        {
                            ToastNotifications.ShowWarningToast(string.Format(BranoTroStrings.SampleResultWarning, item.SampleName, analysisResults.ExperimentName,
                                item.WarningMessage), true);
                        }
                    }

                }
                catch (Exception e)
                {
                    // On any failure the stored result is reset to null before the error toast is
                    // shown.
                    ExperimentRunDataVM.SetFractionationAnalysisResult(null);
                    ToastNotifications.ShowErrorToast(string.Format(BranoTroStrings.FractionationAnalysisError,
                        ExperimentRunDataVM.ExperimentName, e.Message), false);
                }
                finally
                {
                    // Invoke marshals the clean-up onto the UI thread and waits for it. It resets
                    // the busy state, then rebuilds the menu and images from whatever result is
                    // now stored.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        ProcessRunning = false;
                        ExperimentVM.AnalysisRunning = false;
                        ProcessPercentComplete = 0;
                        UpdateSubMenus();
                        UpdateImageSet();
                    });
                }
            });
        }

        /// <summary>
        /// After the base class saves the image, the image set is rebuilt so the view matches the
        /// reloaded image data.
        /// </summary>
        public override void SaveImageFile(string path, Func<int, BitmapSource> getImage)
        {
            base.SaveImageFile(path, getImage);
            UpdateImageSet();
        }

        /// <summary>
        /// Rebuilds the menu item's sub views: a summary entry tagged -1 plus one entry per sample
        /// with a result, tagged with its channel. With no analysis the list is empty. Nothing
        /// happens without a menu item.
        /// </summary>
        void UpdateSubMenus()
        {
            if (MenuItemVM != null)
            {
                var subViews = new List<ExperimentMenuViewModel.SubMenuView>();
                if (ExperimentRunDataVM.HasFractionationAnalysis)
                {
                    subViews.Add(new ExperimentMenuViewModel.SubMenuView { Title = BranoTroStrings.AnalysisSummaryLabel, Tag = -1 });
                    foreach (var item in ExperimentRunDataVM.Samples.Where(x => x.FractionationResult != null))
                        subViews.Add(new ExperimentMenuViewModel.SubMenuView { Title = string.Format(BranoTroStrings.SampleChannelSubViewLabel, item.Channel), Tag = item.Channel });
                }

                MenuItemVM.SubViews = subViews;
                // Selects the first entry, or null when the list is empty. On the first call the
                // handler is not attached yet, so LoadExperiment calls SelectedSample(null)
                // itself.
                MenuItemVM.SelectedSubView = MenuItemVM.SubViews.FirstOrDefault();
                // UpdateSubMenus runs on load, after each analysis and on removal, so the handler
                // is removed before it is added to keep a single subscription.
                MenuItemVM.PropertyChanged -= MenuVM_PropertyChanged;
                MenuItemVM.PropertyChanged += MenuVM_PropertyChanged;
            }
        }

        /// <summary>
        /// Rebuilds the menu only when no analysis remains, so existing entries stay while a result
        /// is present.
        /// </summary>
        void RemoveAnalysisSubMenusIfRequired()
        {
            if (!ExperimentRunDataVM.HasFractionationAnalysis)
                UpdateSubMenus();
        }

        /// <summary>
        /// Without loaded run data there is nothing to show. Otherwise the image set is rebuilt and
        /// the selected image step is cleared.
        /// </summary>
        void UpdateImageSet()
        {
            if (_experimentRunDataVM == null)
                return;
            SelectedImageSet = GetFractionationImageSet();
            SelectedImageStep = null;
        }

        /// <summary>
        /// Collects one result image per sample that has results. In summary mode it takes the
        /// first image, and with a sample selected it takes the last. Missing pixel data is loaded
        /// from the experiment folder.
        /// </summary>
        private ExperimentImageSet GetFractionationImageSet()
        {
            var imageSet = new ExperimentImageSet();
            foreach (var item in ExperimentRunDataVM.Samples.Where(x => x.FractionationResult != null))
            {
                if (item.FractionationResult.ResultImages.Count > 0)
                {
                    var img = item.FractionationResult.ResultImages.LastOrDefault();
                    if (SelectedSampleVM == null)
                        img = item.FractionationResult.ResultImages.FirstOrDefault();
                    if (img != null)
                    {
                        // Image data is loaded only on first use, from the experiment folder and
                        // the image's own file name.
                        if (img.ImageData == null)
                            img.RetrieveImageData(_experimentRunDataVM.ExperimentRunData.ExperimentData.ExperimentFullPathFolderName, img.ImageFilename);

                        imageSet.AddImage(img);
                    }
                }
            }
            return imageSet;
        }

        /// <summary>
        /// Binds the view model to a run and its menu item, hooks experiment events, builds the
        /// menu and images, and opens the summary view. IsLoaded is set only if every step
        /// succeeds.
        /// </summary>
        public override void LoadExperiment(ExperimentCompletedRunVM experimentRunVM, ExperimentMenuViewModel menuVM)
        {
            // A view model that already has run data skips the reload when its menu already has
            // sub views. A menu with no sub views is loaded again.
            if (ExperimentRunDataVM != null)
            {
                if (menuVM.SubViews.Any())
                    return;
            }
            try
            {
                MenuItemVM = menuVM;
                LoadingError = null;
                ExperimentRunDataVM = experimentRunVM;
                ExperimentVM = menuVM.ExperimentVM;
                if (ExperimentVM != null)
                    ExperimentVM.UpdateSubMenus += UpdateSubMenus;
                if (ExperimentVM != null)
                    ExperimentVM.RemoveAnalysisSubMenusIfRequired += RemoveAnalysisSubMenusIfRequired;
                Title = ExperimentRunDataVM.ExperimentName;

                UpdateSubMenus();

                UpdateImageSet();

                // by default show the summary of all samples
                SelectedSample(null);

                IsLoaded = true;
            }
            catch (Exception ex)
            {
                // Failures are kept in LoadingError rather than thrown, and IsLoaded stays
                // unchanged.
                LoadingError = string.Format(BranoTroStrings.FailedToLoadExperiment,
                    ExperimentRunDataVM.ExperimentName) + ": " + ex.Message;
            }
        }

        /// <summary>
        /// Reacts only to a change of the selected sub view. Its tag picks the channel, and a
        /// missing selection yields null, which means the summary.
        /// </summary>
        void MenuVM_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ExperimentMenuViewModel.SelectedSubView))
                SelectedSample((int?)MenuItemVM.SelectedSubView?.Tag);
        }

        #endregion

        #region Export Data
        public void SaveDataToFile(string path)
        {
            // Export needs a stored analysis result. Otherwise an error toast is shown and no file
            // is written.
            if (_experimentRunDataVM == null || _experimentRunDataVM.FractionationAnalysisResult == null)
            {
                ToastNotifications.ShowErrorToast(BranoTroStrings.ERROR_ExportingData + BranoTroStrings.ERROR_NoFractionationAnalysisData, false);
                return;

            }
            try
            {
                // The selected sub view's tag (null, -1 for the summary, or a channel) is passed
                // to the export. Exceptions are reported as error toasts.
                _experimentRunDataVM.FractionationAnalysisResult.Export(_experimentRunDataVM.RunSummaryItemsWithNotes,
                                     MenuItemVM?.SelectedSubView?.Tag, null, null, path);

                ToastNotifications.ShowInfoToast(string.Format(BranoTroStrings.SUCCESS_FractionationExport, path), true);
            }
            catch (Exception ex)
            {
                ToastNotifications.ShowErrorToast(BranoTroStrings.ERROR_ExportingData + ex.Message, false);
            }
        }
        /// <summary>
        /// Checks only that run data is loaded, then leaves report creation to the base class and
        /// rebuilds the image set afterwards.
        /// </summary>
        public override async Task SaveReportToFile(string path, Func<int, BitmapSource> getImage)
        {
            if (_experimentRunDataVM == null)
            {
                ToastNotifications.ShowErrorToast(BranoTroStrings.ERROR_GeneratingReport + BranoTroStrings.ERROR_NoFractionationAnalysisData, false);
                return;
            }
            await base.SaveReportToFile(path, getImage);
            UpdateImageSet();
        }

        /// <summary>
        /// Writes the fractionation PDF report to the given path. It needs both run data and a
        /// stored result, and any failure becomes an error toast.
        /// </summary>
        public async override Task SaveReportToFile(string path)
        {
            if (_experimentRunDataVM == null || _experimentRunDataVM.FractionationAnalysisResult == null)
            {
                ToastNotifications.ShowErrorToast(BranoTroStrings.ERROR_GeneratingReport + BranoTroStrings.ERROR_NoFractionationAnalysisData, false);
                return;
            }
            try
            {
                PDFReportGenerator generator = new PDFReportGenerator();

                // Builds the report from the stored result and a fresh image set, which follows
                // the current summary or single-sample selection.
                await generator.PrepareFractionationReportPDF(_experimentRunDataVM.ExperimentRunData.ExperimentData,
                    _experimentRunDataVM.FractionationAnalysisResult, GetFractionationImageSet());

                await generator.SavePDF(path);

                ToastNotifications.ShowInfoToast(string.Format(BranoTroStrings.SUCCESS_FractionationReportCompleted,
                     path), true);
            }
            catch (Exception ex)
            {
                ToastNotifications.ShowErrorToast(BranoTroStrings.ERROR_GeneratingReport + ex.Message, false);
            }
        }

        #endregion
    }
}
