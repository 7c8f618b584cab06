/*
 * Drives a view of levitation analysis results for one experiment run, with three levels of
 * choice: a sample channel from the menu's sub-views, then a cartridge scan index within that
 * sample, then an agent concentration within that scan. Each choice is a property whose setter
 * calls the next update method. Setting SelectedSampleVM therefore flows through
 * UpdateSelectedSampleData, UpdateScanIndexData and UpdateTranformScanData, down to the two
 * methods that load images, pick brightfield split-line metrics and redraw the density-profile
 * plots. LoadExperiment attaches the run, the menu and the experiment events, and OnClose detaches
 * them. AnalyzeData runs the analysis on a worker task and then reselects the first analysed
 * sample on the UI thread. SaveDataToFile exports the stored result for the current selection.
 */
using BranoTro.Analysis;
using BranoTro.Common;
using BranoTro.Common.Interfaces;
using BranoTro.Common.Strings.Properties;
using BranoTro.Common.UI;
using BranoTro.Experiment;
using BranoTro.Experiment.UI.ViewModels;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace IxraNo.ViewModels
{
    /// <summary>
    /// The levitation half and the transformed half mirror each other member for member. The
    /// transformed half depends on the chosen levitation scan index, because its concentration list
    /// is built per scan.
    /// </summary>
    public class LevitationProfileViewModel : ExperimentBaseViewModel, IExportDataVM
    {
        private bool _isFullscreenModeActive;
        private bool _showSplitLineOnImage;
        private bool _showEstimatedSplitLineOnImage;
        private ExperimentRunSampleVM _selectedSampleVM;
        private bool _showExportReport;
        private bool _showExportData;
        private bool _showDetails;
        /// <summary>
        /// Holds the channels the view should show. SelectSampleChannel replaces it with a one-item
        /// list that holds the chosen channel.
        /// </summary>
        private List<int> _visibleSamples = new List<int>();
        private OxyPlot.PlotModel _levitationPlotModel;
        /// <summary>
        /// Starts as "All" and is switched to "Active" once SelectSampleChannel picks a channel.
        /// </summary>
        private string _showChannels = "All";

        /// <summary>
        /// Starts at 0, not null. Within this class it is only ever set from
        /// LevitationScanIndexList or to itself, so an empty list leaves it at 0, since
        /// FirstOrDefault gives 0 for int.
        /// </summary>
        private int? _selectedLevitationScanIndex = 0;
        private List<int> _levitationScanIndexList = new List<int>();
        private SplitlinePresentationData _selectedLevitationData;
        private List<SplitlineMetrics> _levitationSplitlineMetrics;
        private SplitlineMetrics _selectedLevitationSplitlineMetrics;
        /// <summary>
        /// Backing field for LevitationImageSet. UpdateSelectedLevitationData replaces it with a
        /// fresh set on every change of SelectedLevitationData.
        /// </summary>
        protected IImageSet _levitationImageSet;

        private OxyPlot.PlotModel _transformedPlotModel;
        /// <summary>
        /// Backing field for the concentration choice. UpdateScanIndexData and AnalyzeData set it
        /// to null when there is no levitation data to take concentrations from.
        /// </summary>
        private double? _selectedTransformAgentConcentration = 0;
        private List<double> _transformAgentConcentrationList = new List<double>();
        private SplitlinePresentationData _selectedTransformedData;
        private List<SplitlineMetrics> _transformedSplitlineMetrics;
        private SplitlineMetrics _selectedTransformedSplitlineMetrics;
        /// <summary>
        /// Backing field for TransformImageSet. UpdateSelectedTranformedData rebuilds it on every
        /// change of SelectedTransformedData.
        /// </summary>
        protected IImageSet _tranformImageSet;

        /// <summary>
        /// Navigation commands. The Sample ones step through LevitationScanIndexList and the
        /// Transformed ones through TransformAgentConcentrationList. Each sets the selected value,
        /// which starts the refresh chain below it.
        /// </summary>
        public DelegateCommand NextSampleImageSetCommand { get; private set; }
        public DelegateCommand PrevSampleImageSetCommand { get; private set; }
        public DelegateCommand FirstSampleImageSetCommand { get; private set; }
        public DelegateCommand LastSampleImageSetCommand { get; private set; }
        public DelegateCommand NextTransformedImageSetCommand { get; private set; }
        public DelegateCommand PrevTransformedImageSetCommand { get; private set; }
        public DelegateCommand FirstTransformedImageSetCommand { get; private set; }
        public DelegateCommand LastTransformedImageSetCommand { get; private set; }

        /// <summary>
        /// Creates the commands and two plot models with identical hidden axes. The models are
        /// built once here, and the update methods only replace their series afterwards.
        /// </summary>
        public LevitationProfileViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager, dialogService)
        {
            Title = BranoTroStrings.ExperimentViewTitle;
            CanClose = true;
            AnalyzeDataCommand = new DelegateCommand(AnalyzeData);
            NextTransformedImageSetCommand = new DelegateCommand(NextTransformedImageSet);
            PrevTransformedImageSetCommand = new DelegateCommand(PrevTransformedImageSet);
            FirstTransformedImageSetCommand = new DelegateCommand(FirstTransformedImageSet);
            LastTransformedImageSetCommand = new DelegateCommand(LastTransformedImageSet);
            NextSampleImageSetCommand = new DelegateCommand(NextSampleImageSet);
            PrevSampleImageSetCommand = new DelegateCommand(PrevSampleImageSet);
            FirstSampleImageSetCommand = new DelegateCommand(FirstSampleImageSet);
            LastSampleImageSetCommand = new DelegateCommand(LastSampleImageSet);

            // Levitation PlotModel.
            LevitationPlotModel = new OxyPlot.PlotModel
            {
                PlotAreaBorderColor = OxyColors.Transparent,
                Padding = new OxyThickness(0)
            };

            // The Y axis is fixed to 0–100 because the update methods place each profile value at
            // a height given as a percentage of the profile length.
            var y = new LinearAxis()
            {
                Key = "Y",
                Position = AxisPosition.Right,
                AxislineColor = OxyColors.Transparent,
                TextColor = OxyColors.Transparent,
                MinorTickSize = 0,
                IsAxisVisible = false,
                MajorTickSize = 0,
                Maximum = 100,
                Minimum = 0,
            };
            // StartPosition 1 and EndPosition 0 reverse the X axis, so larger profile values are
            // drawn toward the left. No Minimum or Maximum is set, so OxyPlot ranges this axis
            // from the data.
            var x = new LinearAxis()
            {
                Key = "X",
                Position = AxisPosition.Bottom,
                AxislineColor = OxyColors.Transparent,
                MinorTickSize = 0,
                MajorTickSize = 0,
                IsAxisVisible = false,
                TextColor = OxyColors.Transparent,
                StartPosition = 1,
                EndPosition = 0
            };
            // The line series built in the update methods refer to these axes by the keys "X" and
            // "Y", so the keys must stay in step with them.
            LevitationPlotModel.Axes.Add(x);
            LevitationPlotModel.Axes.Add(y);

            // Tranform PlotModel.
            TranformedPlotModel = new OxyPlot.PlotModel
            {
                PlotAreaBorderColor = OxyColors.Transparent,
                Padding = new OxyThickness(0)
            };

            // Uses the same settings as the levitation plot, so both density plots are scaled the
            // same way.
            var yAxis = new LinearAxis()
            {
                Key = "Y",
                Position = AxisPosition.Right,
                AxislineColor = OxyColors.Transparent,
                TextColor = OxyColors.Transparent,
                MinorTickSize = 0,
                MajorTickSize = 0,
                IsAxisVisible = false,
                Maximum = 100,
                Minimum = 0,
            };
            var xAxis = new LinearAxis()
            {
                Key = "X",
                Position = AxisPosition.Bottom,
                AxislineColor = OxyColors.Transparent,
                MinorTickSize = 0,
                MajorTickSize = 0,
                IsAxisVisible = false,
                TextColor = OxyColors.Transparent,
                StartPosition = 1,
                EndPosition = 0
            };
            TranformedPlotModel.Axes.Add(xAxis);
            TranformedPlotModel.Axes.Add(yAxis);
        }

        /// <summary>
        /// Detaches the handlers that LoadExperiment and UpdateSubMenus attached, so the closed
        /// view gets no further callbacks from the experiment or the menu. It then drops the plots,
        /// image sets and visible samples.
        /// </summary>
        public override void OnClose()
        {
            base.OnClose();

            if (ExperimentVM != null)
            {
                ExperimentVM.UpdateSubMenus -= UpdateSubMenus;
            }

            if (ExperimentVM != null)
            {
                ExperimentVM.RemoveAnalysisSubMenusIfRequired -= RemoveAnalysisSubMenusIfRequired;
            }

            if (MenuItemVM != null)
            {
                MenuItemVM.PropertyChanged -= MenuVM_PropertyChanged;
            }

            // The update methods clear the plot series without a null check, so none of them may
            // run after this point.
            TranformedPlotModel = null;
            LevitationImageSet = null;
            VisibleSamples = null;
            LevitationPlotModel = null;
            TransformImageSet = null;
        }

        public DelegateCommand AnalyzeDataCommand { get; private set; }

        public bool IsFullscreenModeActive
        {
            get => _isFullscreenModeActive;
            set
            {
                _isFullscreenModeActive = value;
                OnPropertyChanged(nameof(IsFullscreenModeActive));
            }
        }

        public bool ShowSplitLineOnImage
        {
            get => _showSplitLineOnImage;
            set
            {
                _showSplitLineOnImage = value;
                OnPropertyChanged(nameof(ShowSplitLineOnImage));
            }
        }

        public bool ShowEstimatedSplitLineOnImage
        {
            get => _showEstimatedSplitLineOnImage;
            set
            {
                _showEstimatedSplitLineOnImage = value;
                OnPropertyChanged(nameof(ShowEstimatedSplitLineOnImage));
            }
        }

        /// <summary>
        /// Setting this, even to the same sample, rebuilds the scan index list and every selection
        /// below it.
        /// </summary>
        public ExperimentRunSampleVM SelectedSampleVM
        {
            get => _selectedSampleVM;
            set
            {
                _selectedSampleVM = value;
                OnPropertyChanged(nameof(SelectedSampleVM));
                UpdateSelectedSampleData();
            }
        }

        public List<int> VisibleSamples
        {
            get => _visibleSamples;
            set
            {
                _visibleSamples = value;
                OnPropertyChanged(nameof(VisibleSamples));
            }
        }

        public string ShowChannels
        {
            get => _showChannels;
            set
            {
                _showChannels = value;
                OnPropertyChanged(nameof(ShowChannels));
            }
        }

        public bool ShowExportReport
        {
            get => _showExportReport;
            set
            {
                _showExportReport = value;
                OnPropertyChanged(nameof(ShowExportReport));
            }
        }

        public bool ShowExportData
        {
            get => _showExportData;
            set
            {
                _showExportData = value;
                OnPropertyChanged(nameof(ShowExportData));
            }
        }

        public bool ShowDetails
        {
            get => _showDetails;
            set
            {
                _showDetails = value;
                OnPropertyChanged(nameof(ShowDetails));
            }
        }

        public OxyPlot.PlotModel LevitationPlotModel
        {
            get => _levitationPlotModel;
            private set
            {
                _levitationPlotModel = value;
                OnPropertyChanged(nameof(LevitationPlotModel));
            }
        }

        /// <summary>
        /// Also raises change notices for CanPrevSampleSet and CanNextSampleSet, whose results
        /// depend on this value. It then reloads the levitation data and the concentration list for
        /// the new scan.
        /// </summary>
        public int? SelectedLevitationImageScanIndex
        {
            get => _selectedLevitationScanIndex;
            set
            {
                _selectedLevitationScanIndex = value;
                OnPropertyChanged(nameof(SelectedLevitationImageScanIndex));
                OnPropertyChanged(nameof(CanPrevSampleSet));
                OnPropertyChanged(nameof(CanNextSampleSet));

                UpdateScanIndexData();
            }
        }

        public List<int> LevitationScanIndexList
        {
            get => _levitationScanIndexList;
            set
            {
                _levitationScanIndexList = value;
                OnPropertyChanged(nameof(LevitationScanIndexList));
            }
        }

        /// <summary>
        /// The setter reloads images, metrics and the plot from the new value, so assigning null
        /// clears all three.
        /// </summary>
        public SplitlinePresentationData SelectedLevitationData
        {
            get => _selectedLevitationData;
            set
            {
                _selectedLevitationData = value;
                OnPropertyChanged(nameof(SelectedLevitationData));
                UpdateSelectedLevitationData();
            }
        }

        public List<SplitlineMetrics> LevitationSplitlineMetrics
        {
            get => _levitationSplitlineMetrics;
            set
            {
                _levitationSplitlineMetrics = value;
                OnPropertyChanged(nameof(LevitationSplitlineMetrics));
            }
        }

        public SplitlineMetrics SelectedLevitationSplitlineMetrics
        {
            get => _selectedLevitationSplitlineMetrics;
            set
            {
                _selectedLevitationSplitlineMetrics = value;
                OnPropertyChanged(nameof(SelectedLevitationSplitlineMetrics));
            }
        }

        public IImageSet LevitationImageSet
        {
            get => _levitationImageSet;
            set
            {
                _levitationImageSet = value;
                OnPropertyChanged(nameof(LevitationImageSet));
            }
        }

        public OxyPlot.PlotModel TranformedPlotModel
        {
            get => _transformedPlotModel;
            private set
            {
                _transformedPlotModel = value;
                OnPropertyChanged(nameof(TranformedPlotModel));
            }
        }

        /// <summary>
        /// Raises notices for the two transformed Can... properties, then looks up the transformed
        /// entry for this concentration and the current scan.
        /// </summary>
        public double? SelectedTransformAgentConcentration
        {
            get => _selectedTransformAgentConcentration;
            set
            {
                _selectedTransformAgentConcentration = value;
                OnPropertyChanged(nameof(SelectedTransformAgentConcentration));
                OnPropertyChanged(nameof(CanPrevTransformedSet));
                OnPropertyChanged(nameof(CanNextTransformedSet));
                UpdateTranformScanData();
            }
        }

        public List<double> TransformAgentConcentrationList
        {
            get => _transformAgentConcentrationList;
            set
            {
                _transformAgentConcentrationList = value;
                OnPropertyChanged(nameof(TransformAgentConcentrationList));
            }
        }

        /// <summary>
        /// Like SelectedLevitationData, assigning this refreshes the transformed images, metrics
        /// and plot, and null clears them.
        /// </summary>
        public SplitlinePresentationData SelectedTransformedData
        {
            get => _selectedTransformedData;
            set
            {
                _selectedTransformedData = value;
                OnPropertyChanged(nameof(SelectedTransformedData));
                UpdateSelectedTranformedData();
            }
        }

        public List<SplitlineMetrics> TransformedSplitlineMetrics
        {
            get => _transformedSplitlineMetrics;
            set
            {
                _transformedSplitlineMetrics = value;
                OnPropertyChanged(nameof(TransformedSplitlineMetrics));
            }
        }

        public SplitlineMetrics SelectedTransformedSplitlineMetrics
        {
            get => _selectedTransformedSplitlineMetrics;
            set
            {
                _selectedTransformedSplitlineMetrics = value;
                OnPropertyChanged(nameof(SelectedTransformedSplitlineMetrics));
            }
        }

        public IImageSet TransformImageSet
        {
            get => _tranformImageSet;
            set
            {
                _tranformImageSet = value;
                OnPropertyChanged(nameof(TransformImageSet));
            }
        }

        /// <summary>
        /// True when the current scan has an entry before it. With no selection it returns true. A
        /// value missing from the list gives IndexOf -1, so the result is false.
        /// </summary>
        public bool CanPrevSampleSet
        {
            get
            {
                if (!_selectedLevitationScanIndex.HasValue)
                {
                    return true;
                }

                var index = LevitationScanIndexList.IndexOf(_selectedLevitationScanIndex.Value);
                return index > 0;
            }
        }

        /// <summary>
        /// Example: with list [3, 5, 8] and 8 selected, the index is 2 and 2 &lt; 2 is false; with
        /// 5 selected it is true. A value missing from a non-empty list gives -1, which counts as
        /// having a next entry.
        /// </summary>
        public bool CanNextSampleSet
        {
            get
            {
                if (!_selectedLevitationScanIndex.HasValue)
                {
                    return true;
                }

                var index = LevitationScanIndexList.IndexOf(_selectedLevitationScanIndex.Value);
                return index < LevitationScanIndexList.Count() - 1;
            }
        }

        /// <summary>
        /// Same rule as CanPrevSampleSet, over the concentration list. IndexOf compares the doubles
        /// for exact equality.
        /// </summary>
        public bool CanPrevTransformedSet
        {
            get
            {
                if (!_selectedTransformAgentConcentration.HasValue)
                {
                    return true;
                }

                var index = TransformAgentConcentrationList.IndexOf(_selectedTransformAgentConcentration.Value);
                return index > 0;
            }
        }

        /// <summary>
        /// Example: with list [0.5, 1.0] and 1.0 selected, the index is 1 and 1 &lt; 1 is false, so
        /// there is no next concentration.
        /// </summary>
        public bool CanNextTransformedSet
        {
            get
            {
                if (!_selectedTransformAgentConcentration.HasValue)
                {
                    return true;
                }

                var index = TransformAgentConcentrationList.IndexOf(_selectedTransformAgentConcentration.Value);
                return index < TransformAgentConcentrationList.Count - 1;
            }
        }

        /// <summary>
        /// Moves to the following scan index. Example: list [3, 5, 8] with 5 selected gives index 1
        /// and selects 8. With no selection the search starts at position 0, so it moves to the
        /// second entry. A value missing from the list gives -1 and moves to the first entry.
        /// </summary>
        private void NextSampleImageSet()
        {
            var index = 0;
            if (_selectedLevitationScanIndex.HasValue)
            {
                index = LevitationScanIndexList.IndexOf(_selectedLevitationScanIndex.Value);
            }

            // Stops at the last entry, and also on an empty list, where Count - 1 is -1.
            if (index >= LevitationScanIndexList.Count() - 1)
            {
                return;
            }

            index += 1;

            SelectedLevitationImageScanIndex = LevitationScanIndexList[index];
        }

        /// <summary>
        /// Moves to the preceding scan index. It stops at position 0, and also when the selection
        /// is absent or missing from the list, since 0 and -1 both fail the step.
        /// </summary>
        private void PrevSampleImageSet()
        {
            var index = 0;
            if (_selectedLevitationScanIndex.HasValue)
            {
                index = LevitationScanIndexList.IndexOf(_selectedLevitationScanIndex.Value);
            }

            if (index <= 0)
            {
                return;
            }

            index -= 1;

            SelectedLevitationImageScanIndex = LevitationScanIndexList[index];
        }

        /// <summary>
        /// On an empty list FirstOrDefault gives 0, so the selection becomes 0 rather than null.
        /// LastSampleImageSet behaves the same way.
        /// </summary>
        private void FirstSampleImageSet()
        {
            SelectedLevitationImageScanIndex = LevitationScanIndexList.FirstOrDefault();
        }

        private void LastSampleImageSet()
        {
            SelectedLevitationImageScanIndex = LevitationScanIndexList.LastOrDefault();
        }

        /// <summary>
        /// Same stepping rules as NextSampleImageSet, applied to the concentration list.
        /// </summary>
        private void NextTransformedImageSet()
        {
            var index = 0;
            if (_selectedTransformAgentConcentration.HasValue)
            {
                index = TransformAgentConcentrationList.IndexOf(_selectedTransformAgentConcentration.Value);
            }

            if (index >= TransformAgentConcentrationList.Count() - 1)
            {
                return;
            }

            index += 1;

            SelectedTransformAgentConcentration = TransformAgentConcentrationList[index];
        }

        private void PrevTransformedImageSet()
        {
            var index = 0;
            if (_selectedTransformAgentConcentration.HasValue)
            {
                index = TransformAgentConcentrationList.IndexOf(_selectedTransformAgentConcentration.Value);
            }

            if (index <= 0)
            {
                return;
            }

            index -= 1;

            SelectedTransformAgentConcentration = TransformAgentConcentrationList[index];
        }

        /// <summary>
        /// On an empty list this selects 0.0, not null, and LastTransformedImageSet does the same.
        /// </summary>
        private void FirstTransformedImageSet()
        {
            SelectedTransformAgentConcentration = TransformAgentConcentrationList.FirstOrDefault();
        }

        private void LastTransformedImageSet()
        {
            SelectedTransformAgentConcentration = TransformAgentConcentrationList.LastOrDefault();
        }

        /// <summary>
        /// Rebuilds the scan index list from the distinct CartridgeScanIndex values of the sample's
        /// flow data, in first-seen order, then reselects a scan.
        /// </summary>
        public void UpdateSelectedSampleData()
        {
            // With no sample or no result, both lists are emptied and both data selections are
            // cleared, which clears the images, metrics and plots through their setters.
            if (SelectedSampleVM == null || SelectedSampleVM.LevitationResult == null)
            {
                TransformAgentConcentrationList = new List<double>();
                LevitationScanIndexList = new List<int>();
                SelectedTransformedData = null;
                SelectedLevitationData = null;
                return;
            }

            LevitationScanIndexList = SelectedSampleVM.
                LevitationResult.
                SampleFlowData.
                Select(x => x.CartridgeScanIndex).
                Distinct().
                ToList();

            // Keeps the current scan if the new sample has it, otherwise takes the first. Example:
            // old scan 5 with new list [2, 5] keeps 5, while new list [2, 4] selects 2.
            if (!SelectedLevitationImageScanIndex.HasValue || !LevitationScanIndexList.Contains(SelectedLevitationImageScanIndex.Value))
            {
                SelectedLevitationImageScanIndex = LevitationScanIndexList.FirstOrDefault();
            }
            else
            {
                // Assigns the value to itself so the setter still runs UpdateScanIndexData, which
                // loads the new sample's data for that scan.
                SelectedLevitationImageScanIndex = _selectedLevitationScanIndex;
            }
        }

        /// <summary>
        /// A null channel fails the &gt;= 0 test under C#'s lifted comparison. So nothing changes
        /// when there is no analysed sample or no selected sub-view.
        /// </summary>
        public void SelectSampleChannel(int? channel)
        {
            if (channel >= 0)
            {
                ShowExportData = true;
                ShowExportReport = true;

                ShowEstimatedSplitLineOnImage = false;
                ShowSplitLineOnImage = false;
                // Details are shown only when the run has a levitation analysis.
                ShowDetails = ExperimentRunDataVM.HasLevitationAnalysis;
                ShowChannels = "Active";

                // Setting SelectedSampleVM starts the full refresh, down to both density plots.
                SelectedSampleVM = ExperimentRunDataVM.Samples.FirstOrDefault(x => x.Channel == channel);
                VisibleSamples = new List<int>() { SelectedSampleVM.Channel };
            }
        }

        /// <summary>
        /// Finds the flow data for the selected scan and rebuilds the concentration list from the
        /// transformed data of that same scan.
        /// </summary>
        private void UpdateScanIndexData()
        {
            // Without a sample or a scan, every dependent selection is cleared. Setting the
            // concentration to null still runs UpdateTranformScanData, which clears the
            // transformed data again.
            if (SelectedSampleVM == null || !_selectedLevitationScanIndex.HasValue)
            {
                SelectedTransformedData = null;
                SelectedLevitationData = null;
                SelectedTransformAgentConcentration = null;
                TransformAgentConcentrationList = new List<double>();
                return;
            }

            // If the flow data holds more than one entry for this scan index, the first one is
            // used.
            SelectedLevitationData = SelectedSampleVM.LevitationResult.SampleFlowData.FirstOrDefault(x => x.CartridgeScanIndex == _selectedLevitationScanIndex.Value);

            // With no data for the scan, the concentration choices are emptied as well.
            if (SelectedLevitationData == null)
            {
                SelectedTransformAgentConcentration = null;
                TransformAgentConcentrationList = new List<double>();
                return;
            }

            // Builds the distinct agent concentrations in first-seen order. Example: transformed
            // entries for scan 5 with 0.5, 1.0 and 0.5 give [0.5, 1.0].
            TransformAgentConcentrationList = SelectedSampleVM
                .LevitationResult
                .TransformedSampleFlowData
                .Where(x => x.CartridgeScanIndex == _selectedLevitationScanIndex)
                .Select(x => x.AgentConc)
                .Distinct()
                .ToList();

            // Keeps the current concentration if the new scan has it, otherwise takes the first,
            // or 0.0 on an empty list. The else branch reassigns the same value so the setter
            // refreshes the transformed data for the new scan.
            if (!SelectedTransformAgentConcentration.HasValue || !TransformAgentConcentrationList.Contains(SelectedTransformAgentConcentration.Value))
            {
                SelectedTransformAgentConcentration = TransformAgentConcentrationList.FirstOrDefault();
            }
            else
            {
                SelectedTransformAgentConcentration = _selectedTransformAgentConcentration;
            }
        }

        /// <summary>
        /// Picks the transformed entry that matches both the selected scan and the selected
        /// concentration; with no match the result is null.
        /// </summary>
        private void UpdateTranformScanData()
        {
            if (SelectedSampleVM == null || !_selectedLevitationScanIndex.HasValue)
            {
                SelectedTransformedData = null;
                return;
            }

            // A null LevitationResult short-circuits the whole chain to null through the ?.
            // operator.
            SelectedTransformedData = SelectedSampleVM.LevitationResult?.TransformedSampleFlowData
                .Where(x => x.CartridgeScanIndex == _selectedLevitationScanIndex.Value)
                .Where(x => x.AgentConc == _selectedTransformAgentConcentration).FirstOrDefault();
        }

        /// <summary>
        /// Builds one sub-view per sample that has a levitation result, tagged with its channel
        /// number, and selects the first. Without a levitation analysis the list is empty and the
        /// selection is null.
        /// </summary>
        private void UpdateSubMenus()
        {
            if (MenuItemVM != null)
            {
                var subViews = new List<ExperimentMenuViewModel.SubMenuView>();
                if (ExperimentRunDataVM.HasLevitationAnalysis)
                {
                    foreach (var sample in ExperimentRunDataVM.Samples.Where(x => x.LevitationResult != null))
                    {
                        subViews.Add(new ExperimentMenuViewModel.SubMenuView
                        {
                            Title = string.Format(BranoTroStrings.SampleChannelSubViewLabel, sample.Channel),
                            Tag = sample.Channel
                        });
                    }
                }

                MenuItemVM.SubViews = subViews;
                MenuItemVM.SelectedSubView = MenuItemVM.SubViews.FirstOrDefault();
                // Removing before adding keeps exactly one handler attached, however often this
                // runs. It is called from LoadExperiment, from experiment events and at the end of
                // each analysis.
                MenuItemVM.PropertyChanged -= MenuVM_PropertyChanged;
                MenuItemVM.PropertyChanged += MenuVM_PropertyChanged;
            }
        }

        /// <summary>
        /// Rebuilds only when the run has no levitation analysis, which leaves the menu with no
        /// sub-views.
        /// </summary>
        private void RemoveAnalysisSubMenusIfRequired()
        {
            if (!ExperimentRunDataVM.HasLevitationAnalysis)
            {
                UpdateSubMenus();
            }
        }

        /// <summary>
        /// Refreshes the images, split-line metrics and density plot for SelectedLevitationData.
        /// The image set is replaced even when the data is null, so the view then shows an empty
        /// set.
        /// </summary>
        private void UpdateSelectedLevitationData()
        {
            var imageSet = new ExperimentImageSet();
            if (SelectedLevitationData != null)
            {
                foreach (var image in SelectedLevitationData.Images)
                {
                    // Images whose pixel data is not loaded are read from the experiment's folder
                    // by file name before they are added to the set.
                    if (image.ImageData == null)
                    {
                        image.RetrieveImageData(_experimentRunDataVM.ExperimentRunData.ExperimentData.ExperimentFullPathFolderName, image.ImageFilename);
                    }

                    imageSet.AddImage(image);
                }
            }
            LevitationImageSet = imageSet;

            // Keeps only brightfield metrics and selects the one marked default. Null data leaves
            // both metric properties null.
            LevitationSplitlineMetrics = SelectedLevitationData?.SplitlinesAndMetrics.Where(x => x.ImagingModeName == ImagingModeName.Brightfield).ToList();
            SelectedLevitationSplitlineMetrics = LevitationSplitlineMetrics?.FirstOrDefault(x => x.IsDefault);

            // The series are cleared before the early return, so the old curve does not stay on
            // screen when the data goes away.
            LevitationPlotModel.Series.Clear();
            if (SelectedLevitationData == null || !_selectedLevitationScanIndex.HasValue)
                return;

            var lineSeries = new LineSeries { XAxisKey = "X", YAxisKey = "Y" };
            // Only the last density profile is drawn. A null list, or an empty one, gives an empty
            // white series.
            var profile = SelectedLevitationData.DensityProfiles?.LastOrDefault();
            if (profile != null)
            {
                for (int i = 0; i < profile.Length; i++)
                {
                    // Maps position i to a height measured from the top. For a profile of 4
                    // values, i = 0..3 gives 100, 75, 50 and 25, so the first value sits at the
                    // top of the 0–100 axis and no point lands at 0.
                    var y = (profile.Length - i) / (double)profile.Length * 100;
                    lineSeries.Points.Add(new DataPoint(profile[i], y));
                }
            }
            lineSeries.Color = OxyColors.White;
            lineSeries.StrokeThickness = 3;
            LevitationPlotModel.Series.Add(lineSeries);
            LevitationPlotModel.TextColor = OxyPlot.OxyColor.FromRgb(255, 255, 255);
            // InvalidatePlot(true) makes OxyPlot re-read the series data before redrawing.
            LevitationPlotModel.InvalidatePlot(true);
        }

        /// <summary>
        /// Follows the same steps as UpdateSelectedLevitationData for the transformed data and
        /// plot. Its early return tests the levitation scan index, not the concentration.
        /// </summary>
        private void UpdateSelectedTranformedData()
        {
            var imageSet = new ExperimentImageSet();
            if (SelectedTransformedData != null)
            {
                foreach (var image in SelectedTransformedData.Images)
                {
                    if (image.ImageData == null)
                    {
                        image.RetrieveImageData(_experimentRunDataVM.ExperimentRunData.ExperimentData.ExperimentFullPathFolderName, image.ImageFilename);
                    }

                    imageSet.AddImage(image);
                }
            }
            TransformImageSet = imageSet;

            TransformedSplitlineMetrics = SelectedTransformedData?.SplitlinesAndMetrics.Where(x => x.ImagingModeName == ImagingModeName.Brightfield).ToList();
            SelectedTransformedSplitlineMetrics = TransformedSplitlineMetrics?.FirstOrDefault(x => x.IsDefault);

            TranformedPlotModel.Series.Clear();
            if (SelectedTransformedData == null || !_selectedLevitationScanIndex.HasValue)
                return;

            var lineSeries = new LineSeries { XAxisKey = "X", YAxisKey = "Y" };
            var profile = SelectedTransformedData.DensityProfiles?.LastOrDefault();
            if (profile != null)
            {
                for (int i = 0; i < profile.Length; i++)
                {
                    var y = (profile.Length - i) / (double)profile.Length * 100;
                    lineSeries.Points.Add(new DataPoint(profile[i], y));
                }
            }
            lineSeries.Color = OxyColors.White;
            lineSeries.StrokeThickness = 3;
            TranformedPlotModel.Series.Add(lineSeries);
            TranformedPlotModel.TextColor = OxyPlot.OxyColor.FromRgb(255, 255, 255);
            TranformedPlotModel.InvalidatePlot(true);
        }

        /// <summary>
        /// Returns at once if a run is already loaded and the menu already has sub-views, so the
        /// experiment events are not attached a second time.
        /// </summary>
        public override void LoadExperiment(ExperimentCompletedRunVM experimentRunVM, ExperimentMenuViewModel menuVM)
        {
            if (ExperimentRunDataVM != null && menuVM.SubViews.Any())
            {
                return;
            }

            try
            {
                // The run and the menu are stored before UpdateSubMenus and SelectSampleChannel
                // run, because both read them.
                MenuItemVM = menuVM;
                LoadingError = null;
                ExperimentRunDataVM = experimentRunVM;
                ExperimentVM = menuVM.ExperimentVM;
                if (ExperimentVM != null)
                {
                    ExperimentVM.UpdateSubMenus += UpdateSubMenus;
                }

                if (ExperimentVM != null)
                {
                    ExperimentVM.RemoveAnalysisSubMenusIfRequired += RemoveAnalysisSubMenusIfRequired;
                }

                Title = ExperimentRunDataVM.ExperimentName;
                UpdateSubMenus();
                // Opens on the first sample that has a levitation result. If there is none,
                // SelectSampleChannel gets null and leaves the selection unchanged.
                var sampleVM = ExperimentRunDataVM.Samples.Where(x => x.LevitationResult != null).FirstOrDefault();
                SelectSampleChannel(sampleVM?.Channel);
                IsLoaded = true;
                IsInIndividualLanesMode = true;
            }
            catch (Exception e)
            {
                LoadingError = string.Format(BranoTroStrings.FailedToLoadExperiment, ExperimentRunDataVM.ExperimentName) + ": " + e.Message;
            }
        }

        /// <summary>
        /// Handler for the analysis ReportProgress event. A fraction such as 0.35 becomes 35
        /// percent.
        /// </summary>
        protected void AnalysisProgress(double val)
        {
            ProcessPercentComplete = val * 100;
        }

        /// <summary>
        /// Runs the levitation analysis in the background after an optional precheck prompt.
        /// </summary>
        public void AnalyzeData()
        {
            var analysis = new LevitationAnalysis();

            var precheckResult = analysis.PrecheckAnalysisPrompt(ExperimentRunDataVM.ExperimentRunData.ExperimentData, out var canProceed);
            // An empty or blank precheck text means no warning. Otherwise canProceed chooses
            // between a blocking OK box and a Yes/No choice, where No returns Cancel and stops the
            // analysis.
            if (!string.IsNullOrWhiteSpace(precheckResult))
            {
                if (!canProceed)
                {
                    BranoTroMessageBoxes.ShowMessageBoxOK(DialogService, precheckResult, BranoTroStrings.AnalysisPreCheckTitle, NotificationDialogViewModel.NotificationSeverities.Warning);
                    return;
                }

                var res = BranoTroMessageBoxes.ShowMessageBoxOKCancel(DialogService, precheckResult, BranoTroStrings.AnalysisPreCheckTitle,
                    BranoTroStrings.YesButtonLabel, BranoTroStrings.NoButtonLabel, NotificationDialogViewModel.NotificationSeverities.Warning);
                if (res == Prism.Services.Dialogs.ButtonResult.Cancel)
                {
                    return;
                }
            }

            // Busy flags and cleared selections are set on the calling thread before the task
            // starts, so no results from the previous analysis stay on screen while it runs.
            ProcessRunning = true;
            ExperimentVM.AnalysisRunning = true;
            ProcessPercentComplete = 0;
            ProcessMessage = BranoTroStrings.LevitationAnalysisRunning;
            SelectedTransformedData = null;
            SelectedLevitationData = null;
            SelectedTransformAgentConcentration = null;
            TransformAgentConcentrationList = new List<double>();
            analysis.ReportProgress += AnalysisProgress;
            // The task is not awaited. Its outcomes are handled inside it, and the finally block
            // restores the UI state.
            var task = Task.Run(() =>
            {
                try
                {
                    var analysisResult = analysis.AnalyzeRun(ExperimentRunDataVM.ExperimentRunData.ExperimentData);
                    if (analysisResult == null)
                    {
                        // A null result is thrown as an exception so it takes the same error path
                        // as a failed analysis.
                        throw new NullReferenceException(BranoTroStrings.ERROR_NoLevitationAnalysisData);
                    }

                    // Stores the result on the run. The info toast then names the result folder,
                    // built from the experiment folder and the analysis type.
                    ExperimentRunDataVM.SetLevitationAnalysisResult(analysisResult);
                    var fullFolderName = System.IO.Path.Combine(ExperimentRunDataVM.ExperimentRunData.ExperimentData.ExperimentFullPathFolderName, AnalysisFiles.GetResultFolder(analysisResult.AnalysisType));
                    ToastNotifications.ShowInfoToast(string.Format(BranoTroStrings.LevitationAnalysisCompleted, ExperimentRunDataVM.ExperimentName, fullFolderName), true);
                    // Raises one warning toast for each sample result that has a warning message.
                    foreach (var sampleResult in analysisResult.SampleResults)
                    {
                        if (!string.IsNullOrEmpty(sampleResult.WarningMessage))
                        {
                            ToastNotifications.ShowWarningToast(string.Format(BranoTroStrings.SampleResultWarning, sampleResult.SampleName, analysisResult.ExperimentName, sampleResult.WarningMessage), true);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // On failure the stored result is set to null, so the sub-views and the export
                    // see no analysis.
                    ExperimentRunDataVM.SetLevitationAnalysisResult(null);
                    ToastNotifications.ShowErrorToast(string.Format(BranoTroStrings.LevitationAnalysisError, ExperimentRunDataVM.ExperimentName, exception.Message), false);
                    LCLog.Error(string.Format(BranoTroStrings.LevitationAnalysisError, ExperimentRunDataVM.ExperimentName, exception.Message), exception);
                }
                finally
                {
                    // Dispatcher.Invoke runs the reset on the UI thread. There it clears the busy
                    // flags, rebuilds the sub-views and reselects the first analysed sample, on
                    // success and on failure alike.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        ProcessRunning = false;
                        ExperimentVM.AnalysisRunning = false;
                        ProcessPercentComplete = 0;
                        UpdateSubMenus();
                        var sampleVM = ExperimentRunDataVM.Samples.Where(x => x.LevitationResult != null).FirstOrDefault();
                        SelectSampleChannel(sampleVM?.Channel);
                    });
                }
            });
        }

        /// <summary>
        /// Reacts only to SelectedSubView changes. The Tag holds the channel number set in
        /// UpdateSubMenus, and a null sub-view gives a null channel, which SelectSampleChannel
        /// ignores.
        /// </summary>
        private void MenuVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MenuItemVM.SelectedSubView))
            {
                SelectSampleChannel((int?)MenuItemVM.SelectedSubView?.Tag);
            }
        }

        /// <summary>
        /// Exports the stored analysis to path for the selected sub-view's channel, scan index and
        /// concentration, and reports success or failure by toast.
        /// </summary>
        public void SaveDataToFile(string path)
        {
            // Without a stored result it shows an error toast and returns before the export is
            // called.
            if (_experimentRunDataVM == null || _experimentRunDataVM.LevitationAnalysisResult == null)
            {
                ToastNotifications.ShowErrorToast(BranoTroStrings.ERROR_ExportingData + BranoTroStrings.ERROR_NoLevitationAnalysisData, false);
                return;
            }

            try
            {
                _experimentRunDataVM.LevitationAnalysisResult.Export(_experimentRunDataVM.RunSummaryItemsWithNotes, MenuItemVM?.SelectedSubView?.Tag, SelectedLevitationImageScanIndex, SelectedTransformAgentConcentration, path);
                ToastNotifications.ShowInfoToast(string.Format(BranoTroStrings.SUCCESS_LevitationExport, path), true);
            }
            catch (Exception e)
            {
                // Export failures are logged with the exception and also shown as an error toast.
                LCLog.Error(BranoTroStrings.ERROR_ExportingData + e.Message, e);
                ToastNotifications.ShowErrorToast(BranoTroStrings.ERROR_ExportingData + e.Message, false);
            }
        }
    }
}
