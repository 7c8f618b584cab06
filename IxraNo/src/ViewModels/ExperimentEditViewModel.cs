/*
 * Manages editing of a completed experiment run's summary data. The start command enters edit
 * mode, which hooks change events on the run and its samples. Those events set change flags that,
 * with edit mode and a non-empty UpdatedBy, gate the save command. Cancel, or a successful save,
 * leaves edit mode and unhooks the handlers. Saving first asks the user to confirm, with a warning
 * when an enabled sample's agent concentration is out of range. It then saves the data, rebuilds
 * the run summary PDF and refreshes the analysis results on a background task.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using BranoTro.Analysis;
using BranoTro.Common;
using BranoTro.Common.Strings.Properties;
using BranoTro.Common.UI;
using BranoTro.Experiment;
using BranoTro.Experiment.UI.ViewModels;
using BranoTro.Reports;
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace IxraNo.ViewModels
{
    public class ExperimentEditViewModel : ExperimentBaseViewModel
    {
        private bool _isEditExperiment;
        private bool _showSampleDetails;
        private bool _notesChanged;
        public string _stainALabel;
        public string _stainBLabel;
        private bool _sampleChanged;

        public ExperimentEditViewModel(IRegionManager regionManager, IDialogService dialogService)
            : base(regionManager, dialogService)
        {
            this.StartEditDataCommand = new DelegateCommand(this.StartEditData);
            this.CancelEditDataCommand = new DelegateCommand(this.CancelEditData);
            // Save can run only in edit mode with a non-empty UpdatedBy. When sample details are
            // shown, a sample or notes change is required and every enabled sample must have a
            // valid concentration; otherwise only a notes change counts. StartEditData clears
            // UpdatedBy, so a name must be entered in each edit session before saving.
            this.SaveEditDataCommand = new DelegateCommand(this.SaveEditData, () =>
            {
                if (ShowSampleDetails)
                {
                    return (SampleChanged || NotesChanged) && AreSampleAgentConcentrationValid() && IsEditExperiment && !string.IsNullOrEmpty(ExperimentRunDataVM.UpdatedBy);
                }
                else
                {
                    return NotesChanged && IsEditExperiment && !string.IsNullOrEmpty(ExperimentRunDataVM.UpdatedBy);
                }
            });

            this.Title = BranoTroStrings.ViewExperimentSummary;
        }
        public bool IsEditExperiment
        {
            get
            {
                return this._isEditExperiment;
            }
            set
            {
                this._isEditExperiment = value;
                // Mirrors the edit state onto the experiment view model and turns view selection
                // off while editing.
                ExperimentVM.IsEditExperiment = value;
                ExperimentVM.EnableViewSelection = !value;
                this.OnPropertyChanged("IsEditExperiment");

                // Handlers are attached on entry and detached on exit, so changes made outside
                // edit mode set no flags. Only samples in the collection at this moment are
                // hooked.
                if (this._isEditExperiment)
                {
                    foreach (ExperimentRunSampleVM sample in this.ExperimentRunDataVM.Samples)
                    {
                        sample.PropertyChanged += Sample_PropertyChanged;
                    }

                    this.ExperimentRunDataVM.PropertyChanged += Run_PropertyChanged;
                    // IsEditExperiment is part of the save predicate, so the command's enabled
                    // state is re-evaluated once edit mode starts.
                    this.SaveEditDataCommand.RaiseCanExecuteChanged();
                }
                else
                {
                    foreach (ExperimentRunSampleVM sample in this.ExperimentRunDataVM.Samples)
                    {
                        sample.PropertyChanged -= Sample_PropertyChanged;
                    }

                    this.ExperimentRunDataVM.PropertyChanged -= Run_PropertyChanged;
                }
            }
        }

        public bool ShowSampleDetails
        {
            get
            {
                return this._showSampleDetails;
            }
            set
            {
                this._showSampleDetails = value;
                this.OnPropertyChanged("ShowSampleDetails");
            }
        }

        public bool NotesChanged
        {
            get
            {
                return this._notesChanged;
            }
            set
            {
                this._notesChanged = value;
                this.OnPropertyChanged("NotesChanged");
            }
        }

        public string StainALabel
        {
            get
            {
                return this._stainALabel;
            }
            set
            {
                this._stainALabel = value;
                this.OnPropertyChanged("StainALabel");
            }
        }

        public string StainBLabel
        {
            get
            {
                return this._stainBLabel;
            }
            set
            {
                this._stainBLabel = value;
                this.OnPropertyChanged("StainBLabel");
            }
        }

        /// <summary>
        /// Holds a fresh copy of the run data's summary pairs, made with ToList. Assigning a new
        /// list raises the change notification that lets bound views refresh.
        /// </summary>
        private List<Tuple<string, string>> _runSummaryItems = new List<Tuple<string, string>>();
        public List<Tuple<string, string>> RunSummaryItems
        {
            get { return _runSummaryItems; }
            set 
            { 
                _runSummaryItems = value;
                this.OnPropertyChanged("RunSummaryItems");
            }
        }
        #region Commands
        public DelegateCommand StartEditDataCommand { get; private set; }
        public DelegateCommand CancelEditDataCommand { get; private set; }
        public DelegateCommand SaveEditDataCommand { get; private set; }
        #endregion
        public override void LoadExperiment(ExperimentCompletedRunVM experimentVM, ExperimentMenuViewModel menuVM)
        {
            base.LoadExperiment(experimentVM, menuVM);

            StainALabel = ImagingMode.GetNameLabel(ImagingModeName.StainA, false);
            StainBLabel = ImagingMode.GetNameLabel(ImagingModeName.StainB, false);
            RunSummaryItems = _experimentRunDataVM.RunSummaryItems.ToList();
            // If any link in the null-conditional chain is null, the comparison is false and
            // sample details stay hidden. Only viability experiments show them.
            ShowSampleDetails = experimentVM?.ExperimentRunData?.ExperimentData?.ExperimentType == ExperimentType.Viability;
        }

        public bool SampleChanged
        {
            get
            {
                return _sampleChanged;
            }
            set
            {
                _sampleChanged = value;
                this.OnPropertyChanged("SampleChanged");
                // SampleChanged is part of the save predicate, so it re-raises can-execute here.
                // NotesChanged's setter does not, which is why Run_PropertyChanged raises it after
                // setting that flag.
                this.SaveEditDataCommand.RaiseCanExecuteChanged();
            }
        }

        private void Sample_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any property change on any hooked sample counts as a sample edit, whatever the
            // property.
            this.SampleChanged = true;
        }

        private void Run_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only ExperimentNotes marks the notes as changed. Every run property change re-checks
            // the save predicate, so entering UpdatedBy can enable save once the other conditions
            // hold.
            if (e.PropertyName == "ExperimentNotes")
            {
                this.NotesChanged = true;
            }
            this.SaveEditDataCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Disabled samples are ignored. An enabled sample fails if its concentration text is blank
        /// or its numeric value is below 1. For example, an enabled sample at 0.5 fails, while a
        /// disabled sample with empty text passes.
        /// </summary>
        private bool AreSampleAgentConcentrationValid()
        {
            return !ExperimentRunDataVM.Samples.Any(x => string.IsNullOrWhiteSpace(x.SampleConcStr) && x.Enabled) 
                && !ExperimentRunDataVM.Samples.Any(x => x.SampleConc < 1 && x.Enabled);
        }
        /// <summary>
        /// Entering edit mode first attaches the handlers. The flags are then reset so leftovers
        /// from an earlier session cannot enable save.
        /// </summary>
        private void StartEditData()
        {
            this.IsEditExperiment = true;
            this.ExperimentRunDataVM.UpdatedBy = null;
            SampleChanged = false;
            NotesChanged = false;
        }

        private void CancelEditData()
        {
            // Reverts the run data's pending edits before leaving edit mode. Leaving edit mode
            // also detaches the change handlers.
            this._experimentRunDataVM.CancelEditExperimentData();
            this.IsEditExperiment = false;
        }

        private void SaveEditData()
        {
            try
            {
                // Runs get a concentration range check over their enabled samples, and each
                // message has a variant for when analysis must be updated. Other data gets the
                // plain confirmation only.
                if (this._experimentRunDataVM.IsExperimentRun)
                {
                    Range validConcentrationRange = null;
                    bool concOutOfRange = false;
                    bool updateRequiredForAnalysis = this._experimentRunDataVM.IsUpdateRequiredCheckBeforeSaving();
                    // The |= makes one out-of-range enabled sample enough to raise the warning.
                    // validConcentrationRange keeps the range returned for the last enabled sample
                    // checked, and that range is what the message shows.
                    foreach (ExperimentRunSampleVM sample in this._experimentRunDataVM.Samples)
                    {
                        if (sample.Enabled)
                        {
                            concOutOfRange |= !RunReview.IsAgentConcentrationRangeValid(this._experimentRunDataVM.ExperimentRunData.ExperimentData, sample.SampleConc,
                                            out validConcentrationRange);
                        }
                    }

                    if (concOutOfRange)
                    {
                        // The range bounds are formatted with "0", so they show as whole numbers;
                        // for example, a start of 2.6 appears as 3.
                        string message = updateRequiredForAnalysis ? string.Format(BranoTroStrings.SaveRunInfoWithInvalidAgentConcentrationRangeWarningMessageAndAnalysisUpdate,
                            validConcentrationRange.Start.ToString("0"), validConcentrationRange.End.ToString("0"))
                            : string.Format(BranoTroStrings.SaveRunInfoWithInvalidAgentConcentrationRangeWarningMessage,
                            validConcentrationRange.Start.ToString("0"), validConcentrationRange.End.ToString("0"));

                        // Choosing No (Cancel) returns without saving, so edit mode and the change
                        // flags stay as they are.
                        if (BranoTroMessageBoxes.ShowMessageBoxOKCancel(this.DialogService, message, BranoTroStrings.SaveRunInfoTitle,
                                BranoTroStrings.YesButtonLabel, BranoTroStrings.NoButtonLabel, NotificationDialogViewModel.NotificationSeverities.Information)
                                    == Prism.Services.Dialogs.ButtonResult.Cancel)
                        {
                            return;
                        }
                    }
                    else
                    {
                        string message = updateRequiredForAnalysis ? BranoTroStrings.SaveRunInfoMessageWithAnalysisUpdate
                            : BranoTroStrings.SaveRunInfoMessage;
                        if (BranoTroMessageBoxes.ShowMessageBoxOKCancel(this.DialogService, message, BranoTroStrings.SaveRunInfoTitle,
                                BranoTroStrings.YesButtonLabel, BranoTroStrings.NoButtonLabel, NotificationDialogViewModel.NotificationSeverities.Information)
                                    == Prism.Services.Dialogs.ButtonResult.Cancel)
                        {
                            return;
                        }
                    }
                }
                else
                {
                    if (BranoTroMessageBoxes.ShowMessageBoxOKCancel(this.DialogService, BranoTroStrings.SaveRunInfoMessage, BranoTroStrings.SaveRunInfoTitle,
                                BranoTroStrings.YesButtonLabel, BranoTroStrings.NoButtonLabel, NotificationDialogViewModel.NotificationSeverities.Information)
                                    == Prism.Services.Dialogs.ButtonResult.Cancel)
                    {
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                ToastNotifications.ShowErrorToast(string.Format(BranoTroStrings.FailedToSaveExperiment, this._experimentRunDataVM.ExperimentName, e.Message), false);
                return;
            }


            // Saving, report generation and the analysis update run on a thread-pool task, so this
            // method returns before they finish. The IsEditExperiment and RunSummaryItems setters
            // therefore run on that background thread.
            Task.Run(() =>
            {
                try
                {
                    // Edit mode is left only after a successful save. If the save throws, the task
                    // returns while still in edit mode and skips the report and analysis steps.
                    this._experimentRunDataVM.SaveExperimentData();
                    this.IsEditExperiment = false;
                    ToastNotifications.ShowInfoToast(string.Format(BranoTroStrings.SaveExperimentSuccessful, this._experimentRunDataVM.ExperimentName), true);
                }
                catch (Exception e)
                {
                    ToastNotifications.ShowErrorToast(string.Format(BranoTroStrings.FailedToSaveExperiment, this._experimentRunDataVM.ExperimentName, e.Message), false);
                    return;
                }

                try
                {
                    // Wait blocks the background task until each async report step completes. A
                    // report failure is shown as a toast but does not stop the analysis update
                    // below.
                    PDFReportGenerator pDFReportGenerator = new PDFReportGenerator();
                    pDFReportGenerator.PrepareSummaryReportPDF(this._experimentRunDataVM.ExperimentRunData.ExperimentData, this._experimentRunDataVM.ExperimentRunData.FinalImageSet).Wait();
                    string reportFolderPath = System.IO.Path.Combine(this._experimentRunDataVM.ExperimentRunData.ExperimentData.ExperimentFullPathFolderName, this._experimentRunDataVM.ExperimentRunData.ExperimentData.ReportSubFolder);
                    // The file is named after the experiment folder; for example, folder "Exp01"
                    // gives "Exp01_RunSummary.pdf" inside the report subfolder.
                    string reportFilename = this._experimentRunDataVM.ExperimentRunData.ExperimentData.ExperimentFolderName + "_RunSummary.pdf";
                    pDFReportGenerator.SavePDF(System.IO.Path.Combine(reportFolderPath, reportFilename)).Wait();
                    if (this._experimentRunDataVM.ExperimentRunData.ExperimentData.ExperimentType == ExperimentType.Viability)
                    {
                        // Image files are written next to the report only for viability
                        // experiments.
                        pDFReportGenerator.SaveImageFiles(reportFolderPath);
                    }
                    ToastNotifications.ShowInfoToast(string.Format(BranoTroStrings.ExperimentReportUpdateSuccessful, this._experimentRunDataVM.ExperimentName), true);
                }
                catch (Exception e)
                {
                    ToastNotifications.ShowErrorToast(string.Format(BranoTroStrings.FailedToUpdateExperimentReport, this._experimentRunDataVM.ExperimentName, e.Message), false);
                }

                // success stays false if UpdateAnalysisResults throws. The finally block refreshes
                // the summary list either way, but updates the analysis menu items only on
                // success.
                bool success = false;
                try
                {
                    success = this._experimentRunDataVM.UpdateAnalysisResults();
                }
                catch (Exception e)
                {
                    ToastNotifications.ShowErrorToast(string.Format(BranoTroStrings.FailedToUpdateAnalysisResults, this._experimentRunDataVM.ExperimentName, e.Message), false);
                }
                finally
                {
                    if (success)
                    {
                        ExperimentVM?.UpdateAnalysisMenuItems();
                    }
                    RunSummaryItems = _experimentRunDataVM.RunSummaryItems.ToList();
                }
            }
            );
        }
    }
}
