/*
 * Shows one finished experiment picked from history as a Prism navigation target, with a
 * summary-PDF command. On navigation it reads the "ExperimentData" parameter, wraps it in an
 * ExperimentActiveRunVM and builds a final image set whose image data is loaded from the
 * experiment's folder on disk. Assigning ActiveExperimentVM first resets the display state, then
 * copies the imaging modes and run-dependent overlay flags from the new view model. Back returns
 * the history region to its list and, if a view name was passed in, also navigates the content
 * region. Leaving the view clears all experiment state.
 */
using BranoTro.Common;
using BranoTro.Common.OS;
using BranoTro.Common.UI;
using BranoTro.Experiment;
using BranoTro.Experiment.UI.ViewModels;
using BranoTro.Reports;
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;


namespace BranoTro.UI.ViewModels.History
{
    class HistoryDetailViewModel : BaseViewModel, IDefaultFileNamesVM
    {
        private ExperimentImageSet _finalImageSet;
        private bool _isFullscreenModeActive = false;
        /// <summary>
        /// View name for ContentRegion that Back navigates to; null when the navigation parameters
        /// carried none.
        /// </summary>
        private string _backContentRegionNavigation;

        private ExperimentActiveRunVM _runExperimentVM;


        public DelegateCommand BackCommand { get; private set; }
        public DelegateCommand CreatePDFCommand { get; private set; }

        bool _showSplitLineOnImage = true;
        bool _showElapsedTimeOnImage = true;
        string _showChannels = "All";
        List<ImagingModeName?> _imagingModes = new System.Collections.Generic.List<ImagingModeName?>();



        public HistoryDetailViewModel(IRegionManager regionManager, IDialogService dialogService) :
           base(regionManager, dialogService)
        {
            Title = "History";
            LCLog.Debug("History Detail created");

            BackCommand = new DelegateCommand(Back);
            CreatePDFCommand = new DelegateCommand(CreateSavePDF);
        }

        public override void OnNavigatedFrom(NavigationContext navigationContext)
        {
            ClearView();
            base.OnNavigatedFrom(navigationContext);
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {

            // Without experiment data, ActiveExperimentVM and FinalImageSet stay as they were left
            // when the view was last exited.
            ExperimentData expData = (ExperimentData)navigationContext.Parameters["ExperimentData"];
            if (expData != null)
            {
                ActiveExperimentVM = new ExperimentActiveRunVM(expData);
                // Must come after ActiveExperimentVM, because that setter runs ResetView, which
                // sets FinalImageSet to null; in the other order the new image set would be wiped.
                FinalImageSet = CreateFinalImageset(expData);
            }
            if (navigationContext.Parameters.ContainsKey("ContentRegion"))
            {
                _backContentRegionNavigation = (string)navigationContext.Parameters["ContentRegion"];
            }
            else
            {
                // Reset on every visit so a view name from an earlier navigation is not reused by
                // Back.
                _backContentRegionNavigation = null;
            }
            IsViewEnabled = true;
 
            base.OnNavigatedTo(navigationContext);

        }


        public ExperimentActiveRunVM ActiveExperimentVM
        {
            get
            {
                return _runExperimentVM;
            }
            set
            {
                // Runs before the new value is stored, so flags and modes from the previous
                // experiment never carry over; a null value leaves both overlay flags true and an
                // empty mode list.
                ResetView();
                _runExperimentVM = value;
                if (_runExperimentVM != null)
                {
                    ImagingModes = _runExperimentVM.ImagingModes;
                    // Both overlays follow IsExperimentRun, so an experiment that was not run
                    // shows neither the split line nor the elapsed time.
                    ShowSplitLineOnImage = _runExperimentVM.IsExperimentRun;
                    ShowElapsedTimeOnImage = _runExperimentVM.IsExperimentRun;
                }
                OnPropertyChanged("ActiveExperimentVM");
            }
        }

        private void ResetView()
        {
            FinalImageSet = null;
            ImagingModes = new System.Collections.Generic.List<ImagingModeName?>();
            IsFullscreenModeActive = false;
            // IsSplitLineEditable is a plain auto-property, so this assignment raises no change
            // notification.
            IsSplitLineEditable = false;
            ShowSplitLineOnImage = true;
            ShowElapsedTimeOnImage = true;
        }


        private void Back()
        {
            // The history region always returns to its list; ContentRegion is navigated only when
            // a non-blank view name was supplied on arrival.
            RegionManager.RequestNavigate("HistoryRegion", "HistoryListView");
            if (!string.IsNullOrWhiteSpace(_backContentRegionNavigation))
            {
                RegionManager.RequestNavigate("ContentRegion", _backContentRegionNavigation);
            }

        }

        /// <summary>
        /// Runs as async void from the command, so anything thrown inside the try, including a null
        /// ActiveExperimentVM when RunData is read, ends in the error toast rather than escaping.
        /// </summary>
        private async void CreateSavePDF()
        {


 
            try
            {
                var pdfgen = new PDFReportGenerator();

                // The report is built from the run data and the loaded image set before SavePDF
                // writes it to the fixed path below.
                await pdfgen.PrepareSummaryReportPDF(ActiveExperimentVM.RunData, FinalImageSet);
                string s = "C:\\temp\\test.pdf";
                string toastmsg = "Report saved to c:\\temp\\test.pdf";
                await pdfgen.SavePDF(s);
                ToastNotifications.ShowInfoToast(toastmsg, true);
            }
            catch (Exception ex)
            {
                ToastNotifications.ShowErrorToast(string.Format(@"Report failed to generate and saved to c:\temp\test.pdf", ex.Message), false);
            }
    
 
        }

        public bool IsFullscreenModeActive
        {
            get
            {
                return _isFullscreenModeActive;
            }
            set
            {
                _isFullscreenModeActive = value;
                OnPropertyChanged("IsFullscreenModeActive");
            }
        }

        public bool IsSplitLineEditable { get; set; }

        public bool ShowSplitLineOnImage
        {
            get
            {
                return _showSplitLineOnImage;
            }
            set
            {
                _showSplitLineOnImage = value;
                OnPropertyChanged(nameof(ShowSplitLineOnImage));
            }
        }

        public bool ShowElapsedTimeOnImage
        {
            get
            {
                return _showElapsedTimeOnImage;
            }
            set
            {
                _showElapsedTimeOnImage = value;
                OnPropertyChanged(nameof(ShowElapsedTimeOnImage));
            }
        }

        /// <summary>
        /// Neither ResetView nor ClearView touches this value, so a channel choice made in the view
        /// carries over to the next experiment.
        /// </summary>
        public string ShowChannels
        {
            get
            {
                return _showChannels;
            }
            set
            {
                _showChannels = value;
                OnPropertyChanged(nameof(ShowChannels));
            }
        }

        public List<ImagingModeName?> ImagingModes
        {
            get
            {
                return _imagingModes;
            }
            set
            {
                _imagingModes = value;
                OnPropertyChanged("ImagingModes");
            }
        }

        //Image Set that shows after run is complete
        public ExperimentImageSet FinalImageSet
        {
            get
            {
                return _finalImageSet;
            }
            set
            {
                _finalImageSet = value;
                OnPropertyChanged("FinalImageSet");
            }
        }


        /// <summary>
        /// Returns null for null data. Each image's load failure is logged as a warning and
        /// skipped, so one missing file does not stop the others, and the set can contain images
        /// without data.
        /// </summary>
        private ExperimentImageSet CreateFinalImageset(ExperimentData experimentData)
        {
            if (experimentData == null) return null;

            ExperimentImageSet finalImageSet = experimentData.CreateFinalImageSet();
            //Need to mannually get the data for each image in the history
            foreach (var image in finalImageSet.Images)
            {
                try
                {
                    image.RetrieveImageData(experimentData.ExperimentFullPathFolderName, image.ImageFilename);
                }
                catch (Exception e)
                {
                    LCLog.Warn("Failed to load image file: " + experimentData.ExperimentFullPathFolderName + " " + image.ImageFilename, e);
                }
            }

            return finalImageSet;
        }


        /// <summary>
        /// Setting ActiveExperimentVM to null also runs ResetView, so the overlay flags return to
        /// true. A full garbage collection and wait for pending finalizers follow before returning.
        /// </summary>
        private void ClearView()
        {
            FinalImageSet = null;
            ActiveExperimentVM = null;
            ImagingModes = new System.Collections.Generic.List<ImagingModeName?>();
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Returns null when no experiment is shown; otherwise experiment name, an underscore and
        /// the resource postfix, e.g. "Run1" gives "Run1_" plus the postfix, passed through
        /// MakeStringPathSafe.
        /// </summary>
        public string DefaultOutputFileName()
        {
            if (ActiveExperimentVM == null) return null;
            return BranoTroEnvironment.MakeStringPathSafe( ActiveExperimentVM.ExperimentName + "_" + Common.Strings.Properties.BranoTroStrings.RunSummaryFileNamePostfix);

        }

    }
}
