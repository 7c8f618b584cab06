/*
 * Drives the profile-analysis page for one completed experiment run. LoadExperiment binds the run
 * and its menu, and UpdateSubMenus builds one submenu entry per sample with a profile result,
 * tagged by channel. Picking a submenu entry, or loading, or finishing an analysis, calls
 * SelectedSample, which resets the view flags, rebuilds the OxyPlot density chart through
 * UpdateChart and AddLine, and picks the split-line metrics to show. AnalyzeData checks the
 * licence, runs a precheck, then runs the analysis on a worker thread and refreshes the menu,
 * selection and image set on the UI thread. Event handlers attached in LoadExperiment and
 * UpdateSubMenus are detached in OnClose.
 */
using BranoTro.Analysis;
using BranoTro.Common;
using BranoTro.Common.Strings.Properties;
using BranoTro.Common.UI;
using BranoTro.Experiment.UI.ViewModels;
using BranoTro.Experiment;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using LineSeries = OxyPlot.Series.LineSeries;

namespace IxraNo.ViewModels {
    /// <summary>
    /// Holds the per-sample chart, channel-visibility flags and split-line metrics for the selected
    /// run, and exports data or reports for it.
    /// </summary>
    public class ProfileAnalysisViewModel : ExperimentBaseViewModel, IExportDataVM {
        #region Private Variables

        private PlotModel _flourescencePlotModel;
        private SplitlineMetrics _redStainProfileAnalysis;
        private SplitlineMetrics _greenStainProfileAnalysis;
        private SplitlineMetrics _selectedProfileAnalysis = null;
        /// <summary>
        /// Channels currently shown; SelectedSample replaces it with a one-channel list and OnClose
        /// sets it to null.
        /// </summary>
        private List<int> _visibleSamples = new List<int>();
        private bool _showSplitLineOnImage = false;
        private bool _showExportReport = false;
        private bool _showEstimatedSplitLineOnImage = false;
        private ExperimentRunSampleVM _selectedSampleVM = null;
        private bool _isFullscreenModeActive = false;
        private bool _showDetails = false;
        /// <summary>
        /// Text mode values; SelectedSample resets them to "DEFAULT" and "Active" on every
        /// selection.
        /// </summary>
        private string _zoomMode = "DEFAULT";
        private string _showChannels = "Active";
        private bool _showExportData = false;
        /// <summary>
        /// Channel filters, all on by default; each setter rebuilds the current selection so the
        /// chart follows the new filter.
        /// </summary>
        private bool _showGreenfield = true;
        private bool _showBrightfield = true;
        private bool _showRedfield = true;


        #endregion

        #region Constructors


        /// <summary>
        /// Initializes a new instance of the ProfileAnalysisViewModel class.
        /// </summary>
        /// <param name="regionManager">The region manager.</param>
        /// <param name="dialogService">The dialog service.</param>
        public ProfileAnalysisViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager, dialogService) {
            // Replaced by the experiment name once LoadExperiment succeeds.
            Title = BranoTroStrings.ProfileAnalysisTitle;
            CanClose = true;

            AnalyzeDataCommand = new DelegateCommand(AnalyzeData);

            // No border, padding or margins, so the traces use the whole control area.
            FlourescencePlotModel = new PlotModel {
                PlotAreaBorderColor = OxyColors.Transparent,
                Padding = new OxyThickness(0),
                PlotMargins = new OxyThickness(0)
            };


            // Fixed at 0 to 100 because AddLine maps each profile row to a percentage height.
            LinearAxis yAxis = new LinearAxis() {
                Key = "Y",
                Position = AxisPosition.Right,
                AxislineColor = OxyColors.Transparent,
                TextColor = OxyColors.Transparent,
                MinorTickSize = 0,
                MajorTickSize = 0,
                Maximum = 100,
                IsAxisVisible = false,
                Minimum = 0
            };

            // StartPosition 1 and EndPosition 0 reverse the axis, so larger profile values are
            // drawn further to the left.
            LinearAxis xAxis = new LinearAxis() {
                Key = "X",
                Position = AxisPosition.Bottom,
                AxislineColor = OxyColors.Transparent,
                MinorTickSize = 0,
                MajorTickSize = 0,
                TextColor = OxyColors.Transparent,
                StartPosition = 1,
                IsAxisVisible = false,
                EndPosition = 0
            };

            // The X axis is added first, so Axes[0] in UpdateChart refers to it.
            FlourescencePlotModel.Axes.Add(xAxis);
            FlourescencePlotModel.Axes.Add(yAxis);
        }

        public PlotModel FlourescencePlotModel {
            get => _flourescencePlotModel;
            private set {
                _flourescencePlotModel = value;
                OnPropertyChanged(nameof(FlourescencePlotModel));
            }
        }
        #endregion Constructors

        #region Public Methods
        /// <summary>
        /// VM is closed
        /// </summary>
        public override void OnClose() {
            // Detaches the three handlers attached in LoadExperiment and UpdateSubMenus, so a
            // closed page no longer reacts to menu or experiment events.
            base.OnClose();

            if (ExperimentVM != null) {
                ExperimentVM.UpdateSubMenus -= UpdateSubMenus;
            }
            if (ExperimentVM != null) {
                ExperimentVM.RemoveAnalysisSubMenusIfRequired -= RemoveAnalysisSubMenusIfRequired;
            }
            if (MenuItemVM != null) {
                MenuItemVM.PropertyChanged -= MenuVM_PropertyChanged;
            }

            // Releases the chart, image set and sample list held by this page.
            FlourescencePlotModel = null;
            SelectedImageSet = null;
            VisibleSamples = null;
        }
        #endregion Public Methods

        #region Public Properties
        public SplitlineMetrics RedStainProfileAnalysis {
            get => _redStainProfileAnalysis;
            set {
                _redStainProfileAnalysis = value;
                OnPropertyChanged(nameof(RedStainProfileAnalysis));
            }
        }

        public SplitlineMetrics GreenStainProfileAnalysis {

            get => _greenStainProfileAnalysis;
            set {
                _greenStainProfileAnalysis = value;
                OnPropertyChanged(nameof(GreenStainProfileAnalysis));
            }
        }

        public SplitlineMetrics SelectedProfileAnalysis {
            get => _selectedProfileAnalysis;
            set {
                _selectedProfileAnalysis = value;
                OnPropertyChanged(nameof(SelectedProfileAnalysis));
            }
        }

        public List<int> VisibleSamples {
            get => _visibleSamples;
            set {
                _visibleSamples = value;
                OnPropertyChanged(nameof(VisibleSamples));
            }
        }

        public bool ShowSplitLineOnImage {
            get => _showSplitLineOnImage;
            set {
                _showSplitLineOnImage = value;
                OnPropertyChanged(nameof(ShowSplitLineOnImage));
            }
        }


        public bool ShowExportReport {
            get => _showExportReport;
            set {
                _showExportReport = value;
                OnPropertyChanged(nameof(ShowExportReport));
            }
        }
        public bool ShowExportData {
            get => _showExportData;
            set {
                _showExportData = value;
                OnPropertyChanged(nameof(ShowExportData));
            }
        }

        public bool ShowEstimatedSplitLineOnImage {
            get => _showEstimatedSplitLineOnImage;
            set {
                _showEstimatedSplitLineOnImage = value;
                OnPropertyChanged(nameof(ShowEstimatedSplitLineOnImage));
            }
        }





        public bool IsFullscreenModeActive {
            get => _isFullscreenModeActive;
            set {
                _isFullscreenModeActive = value;
                OnPropertyChanged(nameof(IsFullscreenModeActive));
            }
        }

        public string ZoomMode {
            get => _zoomMode;
            set {
                _zoomMode = value;
                OnPropertyChanged(nameof(ZoomMode));
            }
        }


        public string ShowChannels {
            get => _showChannels;
            set {
                _showChannels = value;
                // Only the exact string "Active" turns individual-lanes mode on; any other value
                // turns it off.
                IsInIndividualLanesMode = value == "Active";   // If in the mode to show only the selected sample, we can set the zoom to individual lanes. 
                OnPropertyChanged(nameof(ShowChannels));
            }
        }

        public ExperimentRunSampleVM SelectedSampleVM {
            get => _selectedSampleVM;
            set {
                _selectedSampleVM = value;
                OnPropertyChanged(nameof(SelectedSampleVM));

            }
        }

        public bool ShowDetails {
            get => _showDetails;
            set {
                _showDetails = value;
                OnPropertyChanged(nameof(ShowDetails));
            }
        }

        public bool ShowGreenfield {
            get => _showGreenfield;
            set {
                _showGreenfield = value;
                // Rebuilds the selection with the new filter. With no sample selected, the channel
                // is null, no sample matches, and only ShowDetails is cleared. Otherwise
                // SelectedSample also resets zoom, channels and split-line flags.
                SelectedSample(SelectedSampleVM?.Channel);
                OnPropertyChanged(nameof(ShowGreenfield));
            }
        }

        public bool ShowBrightfield {
            get => _showBrightfield;
            set {
                _showBrightfield = value;
                SelectedSample(SelectedSampleVM?.Channel);
                OnPropertyChanged(nameof(ShowBrightfield));
            }
        }

        public bool ShowRedfield {
            get => _showRedfield;
            set {
                _showRedfield = value;
                SelectedSample(SelectedSampleVM?.Channel);
                OnPropertyChanged(nameof(ShowRedfield));
            }
        }
        #endregion

        #region Commands

        /// <summary>
        /// Created in the constructor and bound to AnalyzeData.
        /// </summary>
        public DelegateCommand AnalyzeDataCommand { get; private set; }

        #endregion Commands

        #region Priava Helpers

        /// <summary>
        /// Clears the series first, so a sample without result images leaves an empty chart instead
        /// of the previous sample's lines.
        /// </summary>
        private void UpdateChart(ExperimentRunSampleVM sampleData) {
            FlourescencePlotModel.Series.Clear();
            if (sampleData?.FluorescenceProfileResult?.ResultImages == null)
                return;

            // One imaging mode per density profile, matched by position through counter. The list
            // needs at least as many entries as there are profiles.
            var imagingModes = AnalysisUtils.ExtractImagingModes(SelectedSampleVM.FluorescenceProfileResult.ResultImages);

            int counter = 0;
            double maxVal = 0;
            // The maximum is taken before the filters below are applied. Hidden channels still
            // count, so the X range stays the same when a channel is toggled. Empty profiles are
            // skipped because Max throws on an empty sequence.
            foreach (var set in sampleData.FluorescenceAnalysisData.DensityProfiles) {
                if (set.Length != 0)
                    maxVal = Math.Max(maxVal, set.Max());

                // The counter advances before any continue, so skipping a hidden channel keeps the
                // later profiles paired with their own modes.
                var imagingMode = imagingModes[counter++];

                // A fluorescence mode that is neither red nor green passes all three filters and
                // is drawn white with no outline.
                if (imagingMode.IsFluorescence && imagingMode.Name == ImagingModeName.RedFluorescence && !ShowRedfield)
                    continue;
                if (imagingMode.IsFluorescence && imagingMode.Name == ImagingModeName.GreenFluorescence && !ShowGreenfield)
                    continue;
                if (!imagingMode.IsFluorescence && !ShowBrightfield)
                    continue;

                List<LineSeries> series = new List<LineSeries>();
                // Red and green traces get a black outline drawn underneath; brightfield is white
                // without one.
                if (imagingMode.IsFluorescence && imagingMode.Name == ImagingModeName.RedFluorescence)
                    series = AddLine(set, 3, OxyColors.Red, OxyColors.Black);
                else if (imagingMode.IsFluorescence && imagingMode.Name == ImagingModeName.GreenFluorescence)
                    series = AddLine(set, 3, OxyColors.Green, OxyColors.Black);
                else
                    series = AddLine(set, 3, OxyColors.White, null);

                foreach (var line in series) {
                    FlourescencePlotModel.Series.Add(line);
                }
            }


            // Profile values run along the X axis, so the largest value over all profiles sets its
            // range; with only empty profiles it stays 0.
            FlourescencePlotModel.Axes[0].Maximum = maxVal;
            // Passing true makes the plot re-read the series data just added.
            FlourescencePlotModel.InvalidatePlot(true);
            FlourescencePlotModel.TextColor = OxyColor.FromRgb(255, 255, 255);


        }



        /// <summary>
        /// Returns one series, or two when an outline colour is given. The outline comes first, so
        /// it is drawn beneath the coloured line. Both series use the same points: value on X, and
        /// row x of n at height (n - x) / n * 100. For n = 4, rows 0 to 3 sit at 100, 75, 50 and
        /// 25, so the first row is at the top. An empty array gives series with no points.
        /// </summary>
        List<LineSeries> AddLine(double[] points, int stroke, OxyColor lineColor, OxyColor? backGroundColor) {
            List<LineSeries> seriesList = new List<LineSeries>();

            if (backGroundColor != null) {
                LineSeries backGroundseries = new LineSeries {
                    XAxisKey = "X",
                    YAxisKey = "Y"
                };

                for (int x = 0; x < points.Length; x++) {
                    var y = (((double)points.Length - x) / points.Length) * 100;

                    backGroundseries.Points.Add(new DataPoint(points[x], y));
                }

                // With stroke 3 the outline is 6 wide, leaving a 1.5-unit black border on each
                // side of the 3-wide line.
                backGroundseries.StrokeThickness = stroke + 3;
                // Forces full opacity on the outline colour.
                backGroundseries.Color = OxyColor.FromAColor(255, backGroundColor.Value);

                seriesList.Add(backGroundseries);
            }

            LineSeries series = new LineSeries {
                XAxisKey = "X",
                YAxisKey = "Y"
            };

            for (int x = 0; x < points.Length; x++) {
                var y = (((double)points.Length - x) / points.Length) * 100;

                series.Points.Add(new DataPoint(points[x], y));
            }

            // The main line is always 3 wide; stroke only sets the outline width.
            series.StrokeThickness = 3;
            series.Color = lineColor;

     
            seriesList.Add(series);

            return seriesList;
        }

        /// <summary>
        /// Update data based on sample selection
        /// </summary>
        /// <param name="channel"></param>
        public void SelectedSample(int? channel) {
            // A null channel, or one with no matching sample, leaves SelectedSampleVM null.
            SelectedSampleVM = ExperimentRunDataVM?.Samples?.FirstOrDefault(x => x.Channel == channel);
            if (SelectedSampleVM != null) {
                // A successful selection always returns the view to its defaults: export enabled,
                // estimated split line on, measured split line off, single-lane zoom.
                ShowExportData = true;
                ShowExportReport = true;
                ShowEstimatedSplitLineOnImage = true;
                ShowSplitLineOnImage = false;
                // Details are shown only when the run holds a profile-analysis result.
                ShowDetails = ExperimentRunDataVM.HasProfileAnalysis;

                ShowChannels = "Active";
                ZoomMode = "DEFAULT";
                VisibleSamples = new List<int> { SelectedSampleVM.Channel };

                // Update chart
                UpdateChart(SelectedSampleVM);

                // Picks the split-line metrics for each fluorescence stain, or null when the
                // sample has none.
                RedStainProfileAnalysis = SelectedSampleVM.FluorescenceAnalysisData?.SplitlinesAndMetrics.FirstOrDefault(x => x.ImagingModeName == ImagingModeName.RedFluorescence);
                GreenStainProfileAnalysis = SelectedSampleVM.FluorescenceAnalysisData?.SplitlinesAndMetrics.FirstOrDefault(x => x.ImagingModeName == ImagingModeName.GreenFluorescence);

                // Green is preferred; red is used only when there is no green result, and both
                // missing leaves it null.
                SelectedProfileAnalysis = GreenStainProfileAnalysis;
                if (SelectedProfileAnalysis == null)
                    SelectedProfileAnalysis = RedStainProfileAnalysis;


            } else {
                // Only details are hidden; the chart series, metrics and other flags keep their
                // previous values.
                ShowDetails = false;
            }

        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Load an experiment if an existing analysis result exists
        /// </summary>
        /// <param name="experimentRunVM">experiment/run VM</param>
        /// <param name="menuVM">Menu VM</param>
        public override void LoadExperiment(ExperimentCompletedRunVM experimentRunVM, ExperimentMenuViewModel menuVM) {
            // A page that already has a run and whose menu already has sub-views is not reloaded.
            if (ExperimentRunDataVM != null && menuVM.SubViews.Any()) {
                return;
            }

            try {
                // The menu is stored before UpdateSubMenus runs, because that method does nothing
                // without it.
                MenuItemVM = menuVM;

                // Clears any previous error; it is set again only if this load throws.
                LoadingError = null;

                ExperimentRunDataVM = experimentRunVM;

                ExperimentVM = menuVM.ExperimentVM;
                if (ExperimentVM != null) {
                    // These two subscriptions are undone in OnClose.
                    ExperimentVM.UpdateSubMenus += UpdateSubMenus;
                }
                if (ExperimentVM != null) {
                    ExperimentVM.RemoveAnalysisSubMenusIfRequired += RemoveAnalysisSubMenusIfRequired;
                }

                Title = ExperimentRunDataVM.ExperimentName;

                // UpdateSubMenus sets the first sub-view before attaching its change handler, so
                // that change selects nothing. The next line selects the first sample with a
                // profile result explicitly.
                UpdateSubMenus();
                SelectedSample(ExperimentRunDataVM.Samples.Where(x=>x.FluorescenceProfileResult != null).FirstOrDefault()?.Channel);

                UpdateImageSet();

                // Marked loaded only when every step above succeeded.
                this.IsLoaded = true;
            } catch (Exception ex) {
                // The exception text is appended to the localised failure message.
                LoadingError = string.Format(BranoTroStrings.FailedToLoadExperiment, ExperimentRunDataVM.ExperimentName) + ": " + ex.Message;
            }
        }

        /// <summary>
        /// Takes val as a fraction; for example 0.25 becomes 25 percent.
        /// </summary>
        protected void AnalysisProgress(double val) {
            ProcessPercentComplete = val * 100;
        }




        /// <summary>
        /// Licence check first, then the precheck, and only then the analysis run in the
        /// background.
        /// </summary>
        public void AnalyzeData() {
            if (!LicenseController.IsAnalysisEnabled(AnalysisType.Profile)) {
                BranoTroMessageBoxes.ShowMessageBoxOK(DialogService, string.Format(BranoTroStrings.AnalysisNotLicensed, AnalysisType.Profile.ToString()), BranoTroStrings.AnalysisPreCheckTitle);
                return;
            }
            var analysis = new FluorescenceProfileAnalysis();
            // A blank message continues without asking. A message with allowContinue false blocks
            // the run. Otherwise the user is asked, and a Cancel result stops it.
            var msg = analysis.PrecheckAnalysisPrompt(ExperimentRunDataVM.ExperimentRunData.ExperimentData, out bool allowContinue);
            if (!string.IsNullOrWhiteSpace(msg)) {
                if (!allowContinue) {
                    BranoTroMessageBoxes.ShowMessageBoxOK(DialogService, msg, BranoTroStrings.AnalysisPreCheckTitle);
                    return;
                }
                if (BranoTroMessageBoxes.ShowMessageBoxOKCancel(DialogService, msg, BranoTroStrings.AnalysisPreCheckTitle, BranoTroStrings.YesButtonLabel, BranoTroStrings.NoButtonLabel) == Prism.Services.Dialogs.ButtonResult.Cancel) {
                    return;
                }
            }

            // Busy state is set before the worker starts and cleared in the finally block,
            // whatever the outcome.
            ProcessRunning = true;
            ExperimentVM.AnalysisRunning = true;
            ProcessPercentComplete = 0;
            ProcessMessage = BranoTroStrings.ProfileAnalysisRunning;
            analysis.ReportProgress += AnalysisProgress;
            // The analysis runs off the calling thread, on a worker thread; the updates in finally
            // go back to the UI thread.
            Task.Run(async () => {
                try {
                    var results = analysis.AnalyzeRun(ExperimentRunDataVM.ExperimentRunData.ExperimentData);
                    // A null result becomes an exception, so it follows the same error path as a
                    // failed analysis.
                    if (results == null)
                        throw new NullReferenceException(BranoTroStrings.ERROR_NoProfileAnalysisData);

                    // Sert the analysis so the dependent properties are notified
                    ExperimentRunDataVM.SetProfileAnalysisResult(results);

                    // Folder of the result files, shown in the completion toast.
                    string fullpath = System.IO.Path.Combine(ExperimentRunDataVM.ExperimentRunData.ExperimentData.ExperimentFullPathFolderName, AnalysisFiles.GetResultFolder(results.AnalysisType));
                    ToastNotifications.ShowInfoToast(string.Format(BranoTroStrings.ProfileAnalysisCompleted, ExperimentRunDataVM.ExperimentName, fullpath), true);

                    // Each sample with a non-empty warning gets its own warning toast.
                    foreach (var sample in results.SampleResults) {
                        if (!string.IsNullOrEmpty(sample.WarningMessage)) {
                            ToastNotifications.ShowWarningToast(string.Format(BranoTroStrings.SampleResultWarning, sample.SampleName, results.ExperimentName, sample.WarningMessage), true);
                        }
                    }
                } catch (Exception ex) {
                    // Clears the stored profile result after any failure before reporting the
                    // error.
                    ExperimentRunDataVM.SetProfileAnalysisResult(null);
                    ToastNotifications.ShowErrorToast(string.Format(BranoTroStrings.ProfileAnalysisError, ExperimentRunDataVM.ExperimentName, ex.Message));
                } finally {
                    // Refreshes in the same order as LoadExperiment: submenus, then first sample
                    // with a result, then image set. The inner catch logs failures so they do not
                    // escape the worker task.
                    System.Windows.Application.Current.Dispatcher.Invoke(() => {
                        try {
                            ProcessRunning = false;
                            ExperimentVM.AnalysisRunning = false;
                            ProcessPercentComplete = 0;
                            UpdateSubMenus();
                            SelectedSample(ExperimentRunDataVM.Samples.Where(x => x.FluorescenceProfileResult != null).FirstOrDefault()?.Channel);
                            UpdateImageSet();
                        } catch (Exception ex) {
                            LCLog.Error(ex.Message, ex);
                        }
                    });
                }
            });
        }

        /// <summary>
        /// Gathers the result images of every sample that has a profile result into one set. Image
        /// data not yet in memory is loaded from the experiment folder first.
        /// </summary>
        private ExperimentImageSet GetProfileImageSet() {
            ExperimentImageSet imgSet = new ExperimentImageSet();
            foreach(var sample in ExperimentRunDataVM.Samples.Where(x => x.FluorescenceProfileResult != null)) {
                foreach (var image in sample.FluorescenceProfileResult.ResultImages) {
                    if (image.ImageData == null)
                        image.RetrieveImageData(_experimentRunDataVM.ExperimentRunData.ExperimentData.ExperimentFullPathFolderName, image.ImageFilename);

                    imgSet.AddImage(image);
                }
            }

            return imgSet;
        }



        /// <summary>
        /// Save the image file and refresh the image set
        /// </summary>
        public override void SaveImageFile(string path, Func<int, BitmapSource> getImage) {
            // Rebuilds the image set after saving so it includes the saved image, and clears the
            // selected step.
            base.SaveImageFile(path, getImage);
            UpdateImageSet();
        }


        /// <summary>
        /// With a profile result, adds one entry per sample that has a result, titled and tagged
        /// with its channel; without one, the menu is emptied. Removing the handler before adding
        /// it keeps exactly one subscription, however often this runs.
        /// </summary>
        private void UpdateSubMenus() {
            if (MenuItemVM != null) {
                var subViews = new List<ExperimentMenuViewModel.SubMenuView>();
                if (ExperimentRunDataVM.HasProfileAnalysis) {
                    foreach (var sample in ExperimentRunDataVM.Samples.Where(x => x.FluorescenceProfileResult != null)) {
                        subViews.Add(new ExperimentMenuViewModel.SubMenuView { Title = string.Format(BranoTroStrings.SampleChannelSubViewLabel, sample.Channel), Tag = sample.Channel });
                    }
                }

                MenuItemVM.SubViews = subViews;
                MenuItemVM.SelectedSubView = MenuItemVM.SubViews.FirstOrDefault();
                MenuItemVM.PropertyChanged -= MenuVM_PropertyChanged;
                MenuItemVM.PropertyChanged += MenuVM_PropertyChanged;
            }
        }



        /// <summary>
        /// Called through the experiment event; rebuilds, and so empties, the submenu only when no
        /// profile result remains.
        /// </summary>
        private void RemoveAnalysisSubMenusIfRequired() {
            if (!ExperimentRunDataVM.HasProfileAnalysis) {
                UpdateSubMenus();
            }
        }

        /// <summary>
        /// Without a run there is nothing to show and the current set is left alone.
        /// </summary>
        private void UpdateImageSet() {
            if (_experimentRunDataVM == null)
                return;

            ExperimentImageSet imgSet = GetProfileImageSet();
            SelectedImageSet = imgSet;
            // A fresh set starts with no step selected.
            SelectedImageStep = null;
        }

        /// <summary>
        /// Reacts only to sub-view changes. A tag that is not an int gives null and clears the
        /// selection.
        /// </summary>
        private void MenuVM_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            if (e.PropertyName == nameof(ExperimentMenuViewModel.SelectedSubView)) {
                SelectedSample(MenuItemVM.SelectedSubView?.Tag as int?);
            }
        }





        /// <summary>
        /// Without a run, an error toast replaces the report. After a successful save the image set
        /// is rebuilt.
        /// </summary>
        public override async Task SaveReportToFile(string path, Func<int, BitmapSource> getImage) {
            if (_experimentRunDataVM == null) {
                ToastNotifications.ShowErrorToast(BranoTroStrings.ERROR_GeneratingReport + BranoTroStrings.ERROR_NoProfileAnalysisData);
                return;
            }

            await base.SaveReportToFile(path, getImage);
            UpdateImageSet();
        }

        /// <summary>
        /// Needs both a run and a profile result; otherwise it reports an error and exports
        /// nothing.
        /// </summary>
        public void SaveDataToFile(string path) {
            if (_experimentRunDataVM == null || _experimentRunDataVM.ProfileAnalysisResult == null) {
                ToastNotifications.ShowErrorToast(BranoTroStrings.ERROR_ExportingData + BranoTroStrings.ERROR_NoProfileAnalysisData);
                return;
            }

            try {
                // The selected sub-view tag, the selected channel or null, scopes the export.
                _experimentRunDataVM.ProfileAnalysisResult.Export(_experimentRunDataVM.RunSummaryItemsWithNotes, MenuItemVM?.SelectedSubView?.Tag, null, null, path);
                ToastNotifications.ShowInfoToast(string.Format(BranoTroStrings.SUCCESS_ProfileExport, path), true);
            } catch (Exception ex) {
                LCLog.Error(BranoTroStrings.ERROR_ExportingData + ex.Message, ex);
                ToastNotifications.ShowErrorToast(BranoTroStrings.ERROR_ExportingData + ex.Message);
            }
        }
        #endregion
    }
}
