/*
 * Serves as a base for views that show one completed experiment run. Navigation passes an
 * ExperimentCompletedRunVM and a menu item under "ExperimentVM" and "MenuItemVM", and
 * LoadExperiment stores them and sets Title and IsLoaded. IsNavigationTarget reuses the instance
 * when the same run arrives again. Choosing a run step replaces DisplayImageSets with that step's
 * timepoint image sets and restores the image set last chosen there, from a dictionary keyed by
 * step GUID that the SelectedImageSet setter keeps current. Image and PDF exports capture the view
 * through a caller-supplied callback and report results as toasts.
 */
using BranoTro.Common;
using BranoTro.Common.Interfaces;
using BranoTro.Common.OS;
using BranoTro.Common.Strings.Properties;
using BranoTro.Common.UI;
using BranoTro.Experiment;
using BranoTro.Experiment.UI.ViewModels;
using BranoTro.Reports;
using log4net;
using Prism;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Unity;

namespace IxraNo.ViewModels
{
    public class ExperimentBaseViewModel : BindableBase, INavigationAware, ISaveImageVM,  IActiveAware, IDefaultFileNamesVM, IExportReportVM
    {
        private IRegionManager _regionManager;     
        private IDialogService _dialogService;
        private string _title;
        private bool _isInIndividualLanesMode;
        private bool _isSplitLineEditable;
        private bool _processRunning;
        private double _processPercentComplete;
        private string _processMessage;

        protected ExperimentCompletedRunVM _experimentRunDataVM;
        protected ExperimentViewModel _experimentVM;
        protected IImageSet _selectedImageSet;
        protected ExperimentMenuViewModel _menuItemVM;
        protected IEnumerable<IImageSet> _displayImageSets;
        protected ExperimentRunStepVM _selectedImageStep;

        public bool CanClose { get; set; } = true;

        protected IRegionManager RegionManager { get { return _regionManager; } }
        protected IDialogService DialogService { get { return _dialogService; } }
        public IEventAggregator EventAggregator { get { return UnityIoC.AppContainer.Resolve<IEventAggregator>(); } }
        public IxraNo.Interfaces.ILicenseController LicenseController { get { return UnityIoC.AppContainer.Resolve<IxraNo.Interfaces.ILicenseController>(); } }
        public DelegateCommand<string> NavigateCommand { get; private set; }
        public DelegateCommand<object> CloseCommand { get; private set; }        
        public DelegateCommand NextImageSetCommand { get; private set; }
        public DelegateCommand PrevImageSetCommand { get; private set; }
        public DelegateCommand FirstImageSetCommand { get; private set; }
        public DelegateCommand LastImageSetCommand { get; private set; }
        protected readonly log4net.ILog LCLog = LogManager.GetLogger("UI");
        /// <summary>
        /// Width in pixels passed to the getImage callbacks in SaveImageFile and the capture-based
        /// SaveReportToFile.
        /// </summary>
        protected int ImageCaptureWidth {get;set;} = 3840;
        private bool _showImageSetList = true;
        /// <summary>
        /// Maps each run step GUID to the ImageSetIndex last selected while that step was current;
        /// -1 records a cleared selection and is treated as no stored choice.
        /// </summary>
        protected Dictionary<Guid, int> _selectedImageSetIndex = new Dictionary<Guid, int>();

        public ExperimentBaseViewModel(IRegionManager regionManager, IDialogService dialogService)
        {
            _regionManager = regionManager;
            _dialogService = dialogService;           
            
            NavigateCommand = new DelegateCommand<string>(Navigate);
            CloseCommand = new DelegateCommand<object>(OnExecuteCloseCommand);
            NextImageSetCommand = new DelegateCommand(NextImageSet);
            PrevImageSetCommand = new DelegateCommand(PrevImageSet);
            FirstImageSetCommand = new DelegateCommand(FirstImageSet);
            LastImageSetCommand = new DelegateCommand(LastImageSet);
        }
        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }
        public bool IsInIndividualLanesMode
        {
            get { return _isInIndividualLanesMode; }
            set
            {
                _isInIndividualLanesMode = value;
                OnPropertyChanged(nameof(IsInIndividualLanesMode));
            }
        }
        public bool IsSplitLineEditable
        {
            get { return _isSplitLineEditable; }
            set
            {
                _isSplitLineEditable = value;
                OnPropertyChanged(nameof(IsSplitLineEditable));
            }
        }
        public bool ProcessRunning
        {
            get { return _processRunning; }
            set
            {
                _processRunning = value;
                OnPropertyChanged(nameof(ProcessRunning));
            }
        }
        public double ProcessPercentComplete
        {
            get { return _processPercentComplete; }
            set
            {
                _processPercentComplete = value;
                OnPropertyChanged(nameof(ProcessPercentComplete));
                // ProcessPercentCompleteMsg is derived from this value, so its change is raised
                // here too; for example 42.6 is shown as "43%".
                OnPropertyChanged(nameof(ProcessPercentCompleteMsg));
            }
        }
        public string ProcessPercentCompleteMsg
        {
            get { return string.Format("{0:0}%", _processPercentComplete); }
        }
        public string ProcessMessage
        {
            get { return _processMessage; }
            set
            {
                _processMessage = value;
                OnPropertyChanged(nameof(ProcessMessage));
            }
        }
        public ExperimentCompletedRunVM ExperimentRunDataVM
        {
            get { return _experimentRunDataVM; }
            set
            {                
                _experimentRunDataVM = value;
                OnPropertyChanged(nameof(ExperimentRunDataVM));
            }
        }
        public ExperimentViewModel ExperimentVM
        {
            get { return _experimentVM; }
            set
            {                
                _experimentVM = value;
                OnPropertyChanged(nameof(ExperimentVM));
            }
        }
        public bool ShowImageSetList
        {
            get { return _showImageSetList; }
            set
            {
                _showImageSetList = value;
                OnPropertyChanged(nameof(ShowImageSetList));
            }
        }
        public IImageSet SelectedImageSet
        {
            get { return _selectedImageSet; }
            set
            {
                _selectedImageSet = value;                
                if (_selectedImageStep != null)
                {
                    // Records the choice against the current step so a later return to that step
                    // restores it; a null selection is stored as -1.
                    _selectedImageSetIndex[_selectedImageStep.StepGUID] = _selectedImageSet?.ImageSetIndex ?? -1;
                }                
                OnPropertyChanged(nameof(SelectedImageSet));
                // Both navigation flags depend on the selection, so their bindings are refreshed
                // with it.
                OnPropertyChanged(nameof(CanPrevSet));
                OnPropertyChanged(nameof(CanNextSet));
            }
        }
        public ExperimentMenuViewModel MenuItemVM
        {
            get { return _menuItemVM; }
            protected set
            {
                _menuItemVM = value;
            }
        }

        public IEnumerable<IImageSet> DisplayImageSets
        {
            get { return _displayImageSets; }
            set
            {
                _displayImageSets = value;
                OnPropertyChanged(nameof(DisplayImageSets));
                OnPropertyChanged(nameof(CanPrevSet));
                OnPropertyChanged(nameof(CanNextSet));
            }
        }
        public virtual ExperimentRunStepVM SelectedImageStep
        {
            get { return _selectedImageStep; }
            set
            {                
                // Re-assigning the same step does nothing, so its displayed sets and selection are
                // not reset.
                if (_selectedImageStep != value)
                {
                    _selectedImageStep = value;
                    // Null when the new step is null, which also leaves DisplayImageSets null
                    // below.
                    var imagesets = _selectedImageStep?.TimepointImageSets;

                    // For example, if step A last had image set 3 selected, switching back to A
                    // reads 3 from the dictionary and selects the set whose ImageSetIndex is 3; a
                    // step never visited, or one stored as -1, starts on its first image set.
                    int previousSelectedImageSetIndex = -1;
                    if (_selectedImageStep != null)
                    {
                        if (_selectedImageSetIndex.ContainsKey(_selectedImageStep.StepGUID))
                        {
                            previousSelectedImageSetIndex = _selectedImageSetIndex[_selectedImageStep.StepGUID];
                        }
                        if (previousSelectedImageSetIndex >= 0)
                        {
                            // _selectedImageStep is already assigned, so this assignment writes
                            // back into the dictionary for the new step; if no set has the stored
                            // index the selection becomes null and -1 is stored.
                            SelectedImageSet = imagesets?.FirstOrDefault(x => x.ImageSetIndex == previousSelectedImageSetIndex);
                        } else
                        {
                            SelectedImageSet = imagesets?.FirstOrDefault();
                        }
                    } else
                    {
                        SelectedImageSet = null;
                    }
                    // Assigned after the selection so CanPrevSet and CanNextSet are raised again
                    // once both values are current.
                    DisplayImageSets = imagesets;
                    OnPropertyChanged(nameof(SelectedImageStep));
                }
            }
        }
        /// <summary>
        /// Previous stays enabled while nothing is selected and is disabled only on the set whose
        /// ImageSetIndex is 1.
        /// </summary>
        public bool CanPrevSet { get { return SelectedImageSet == null || SelectedImageSet.ImageSetIndex != 1; } }
        /// <summary>
        /// Next is disabled only when the selected index equals the number of displayed sets, for
        /// example index 5 of 5; the sequence is enumerated on every read.
        /// </summary>
        public bool CanNextSet { get { return SelectedImageSet == null || DisplayImageSets == null || SelectedImageSet.ImageSetIndex != DisplayImageSets.ToList().Count; } }                
        protected virtual void OnPropertyChanged([CallerMemberName] string name = null)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(name));
        }
        protected virtual void Navigate(string navigatePath)
        {
            if (navigatePath != null)
                RegionManager.RequestNavigate("ContentRegion", navigatePath);
        }
        protected virtual void OnExecuteCloseCommand(object tabItem)
        {
            _regionManager.Regions["ContentRegion"].Remove(tabItem);
        }       
        private void NextImageSet()
        {           
            // With no selection the target index is 0; whenever no displayed set has the target
            // index, the selection stays unchanged.
            int nextImageSet = 0;
            if (SelectedImageSet != null)            
            {
                nextImageSet = SelectedImageSet.ImageSetIndex + 1;
            }
            var set = DisplayImageSets?.FirstOrDefault(x => x.ImageSetIndex == nextImageSet);
            if (set != null)
            {
                SelectedImageSet = set;
            }
        }        
        private void PrevImageSet()
        {
            // Mirrors NextImageSet: a missing neighbour index, including the 0 used with no
            // selection, leaves the selection unchanged.
            int previousImageSet = 0;
            if (SelectedImageSet != null)
            {
                previousImageSet = SelectedImageSet.ImageSetIndex - 1;
            }
            var set = DisplayImageSets?.FirstOrDefault(x => x.ImageSetIndex == previousImageSet);
            if (set != null)
            {
                SelectedImageSet = set;
            }
        }
        private void FirstImageSet()
        {
            // Sorting by ImageSetIndex picks the lowest index whatever order the sets arrive in; a
            // null or empty list leaves the selection as is.
            var image = DisplayImageSets?.OrderBy(x => x.ImageSetIndex).FirstOrDefault();
            if (image != null)
            {
                SelectedImageSet = image;
            }
        }
        private void LastImageSet()
        {
            // Highest ImageSetIndex wins, independent of list order; a null or empty list changes
            // nothing.
            var image = DisplayImageSets?.OrderByDescending(x => x.ImageSetIndex).FirstOrDefault();
            if (image != null)
            {
                SelectedImageSet = image;
            }
        }
        public virtual bool IsNavigationTarget(NavigationContext navigationContext)
        {           
            // Matches only when the navigation carries, under "ExperimentVM", an
            // ExperimentCompletedRunVM equal by == to the loaded one, so navigating to the run
            // already shown brings back this view while other runs get their own.
            if (navigationContext.Parameters != null && navigationContext.Parameters.ContainsKey("ExperimentVM"))
            {
                var experiment = navigationContext.Parameters["ExperimentVM"] as ExperimentCompletedRunVM;
                if (experiment != null)
                {
                    if (ExperimentRunDataVM == experiment)
                    {
                        return true;
                    }                    
                }
            }
            return false;
        }
        public virtual void OnNavigatedFrom(NavigationContext navigationContext)
        {
            
        }
        public virtual void OnNavigatedTo(NavigationContext navigationContext)
        {            
            if (navigationContext.Parameters != null && navigationContext.Parameters.ContainsKey("ExperimentVM"))
            {
                // The menu item travels with the run; LoadExperiment needs both to fill Title and
                // ExperimentVM.
                var menuvm = navigationContext.Parameters["MenuItemVM"] as ExperimentMenuViewModel;
                var vm = navigationContext.Parameters["ExperimentVM"] as ExperimentCompletedRunVM;
                if (vm != null)
                {
                    LoadExperiment(vm, menuvm);
                    // Subscribing lets the view clear its image selection once the run's
                    // ExperimentRunData is set to null.
                    vm.PropertyChanged += ExperimentVM_PropertyChanged;
                }
            }
        }
        public virtual void OnClose()
        {
            // Clearing the selection also stores -1 for the current step, so a later visit to that
            // step starts on its first image set.
            SelectedImageSet = null;
        }
        private void ExperimentVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the run's data being cleared triggers OnClose; every other property change on
            // the run is ignored.
            if (e.PropertyName == nameof(_experimentRunDataVM.ExperimentRunData) && _experimentRunDataVM.ExperimentRunData == null)
            {
                OnClose();
            }
        }
        public virtual void NavigateTo(string contentRegion, string navigatePath, object data)
        {
            // Loads the run without Prism navigation and without subscribing to its property
            // changes; data must be a NavigationParameters holding "ExperimentVM", otherwise the
            // call does nothing.
            var navData = data as NavigationParameters;
            if (navData != null && navData.ContainsKey("ExperimentVM"))
            {
                var menuvm = navData["MenuItemVM"] as ExperimentMenuViewModel;
                var vm = navData["ExperimentVM"] as ExperimentCompletedRunVM;
                if (vm != null)
                {
                    LoadExperiment(vm, menuvm);
                }
            }
        }
        public bool IsLoaded
        {
            get { return _isLoaded; }
            set
            {
                _isLoaded = value;
                OnPropertyChanged(nameof(IsLoaded));
            }
        }
        public event EventHandler IsActiveChanged;
        public string LoadingError
        {
            get { return _loadingError; }
            set
            {
                _loadingError = value;
                OnPropertyChanged(nameof(LoadingError));
            }
        }
        private bool _isLoaded;
        private string _loadingError;
        private bool _isActive;
        public bool IsActive
        {
            get { return _isActive; }
            set
            {
                _isActive = value;
                OnPropertyChanged(nameof(IsActive));
            }
        }
        public virtual void LoadExperiment(ExperimentCompletedRunVM experimentRunVM, ExperimentMenuViewModel menuVM)
        {
            try
            {
                MenuItemVM = menuVM;
                // LoadingError is cleared up front so a message from an earlier failed load does
                // not linger after a successful one.
                LoadingError = null;
                ExperimentRunDataVM = experimentRunVM;
                ExperimentVM = menuVM.ExperimentVM;
                Title = this.ExperimentRunDataVM?.ExperimentName;
                // Set last, so IsLoaded becomes true only when every earlier assignment succeeded;
                // on failure it keeps its previous value while the earlier assignments stay in
                // place.
                IsLoaded = true;
            } catch (Exception ex)
            {
                // The failure text is exposed through LoadingError for the view, built from a
                // localized format string, the experiment name and the exception message.
                LoadingError = string.Format(BranoTro.Common.Strings.Properties.BranoTroStrings.FailedToLoadExperiment, ExperimentRunDataVM.ExperimentName) + ": " + ex.Message;                
            }
        }      
        public virtual void SaveImageFile(string path, Func<int,BitmapSource> getImage)
        {
            try
            {
                // The callback renders the view at ImageCaptureWidth pixels; a null result is
                // turned into an exception so it reaches the same error toast as other failures.
                var screenBitmap = getImage(this.ImageCaptureWidth);
                if (screenBitmap == null)
                {
                    throw new Exception("Failed to capture image");
                }
                // FileMode.Create replaces any existing file at the path; the frame is encoded as
                // PNG.
                using (var fileStream = new FileStream(path, FileMode.Create))
                {
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(screenBitmap));
                    encoder.Save(fileStream);
                    fileStream.Close();
                }
                ToastNotifications.ShowInfoToast(string.Format(BranoTro.Common.Strings.Properties.BranoTroStrings.SUCCESS_ImageExportCompleted, path), true);
            }
            catch (Exception ex)
            {                
                // Every failure, including file access errors, ends here as a toast, so callers
                // never receive an exception.
                ToastNotifications.ShowErrorToast(BranoTro.Common.Strings.Properties.BranoTroStrings.ERROR_ImageCaptureFailed + ": " + ex.Message, false);
            }
        }
        public virtual async Task SaveReportToFile(string path, Func<int, BitmapSource> getImage)
        {
            // Without a loaded run there is no experiment data to report on, so an error toast is
            // shown and no file is written.
            if (_experimentRunDataVM == null)
            {
                ToastNotifications.ShowErrorToast(BranoTro.Common.Strings.Properties.BranoTroStrings.ERROR_GeneratingReport + BranoTro.Common.Strings.Properties.BranoTroStrings.ERROR_NoFractionationAnalysisData, false);
                return;
            }
            try
            {
                var screenBitmap = getImage(this.ImageCaptureWidth);
                if(screenBitmap == null)
                {
                    throw new Exception("Failed to capture image");
                }
                var generator = new PDFReportGenerator();
                // The captured image, the run's experiment data and the current menu title go into
                // the PDF, which is then saved to the path; a null MenuItemVM passes a null title.
                await generator.PreparePDF(Utility.BitmapSource2Bitmap(screenBitmap), _experimentRunDataVM.ExperimentRunData.ExperimentData, MenuItemVM?.Title);
                await generator.SavePDF(path);
                ToastNotifications.ShowInfoToast(string.Format(BranoTro.Common.Strings.Properties.BranoTroStrings.SUCCESS_ViewReportCompleted, path), true);
            }
            catch(Exception ex)
            {
                // Errors are logged with the exception and shown as a toast; they are not rethrown
                // to the awaiting caller.
                LCLog.Error(BranoTro.Common.Strings.Properties.BranoTroStrings.ERROR_GeneratingReport + ex.Message, ex);
                ToastNotifications.ShowErrorToast(BranoTro.Common.Strings.Properties.BranoTroStrings.ERROR_GeneratingReport + ex.Message, false);
            }
        }
        /// <summary>
        /// The report without a view capture: the run's summary with its final images. Views with
        /// stored analysis results override it with their analysis report.
        /// </summary>
        public virtual async Task SaveReportToFile(string path)
        {
            // Same guard as the capture-based overload, with its own error text.
            if (_experimentRunDataVM == null)
            {
                ToastNotifications.ShowErrorToast(BranoTro.Common.Strings.Properties.BranoTroStrings.ERROR_GeneratingReport + BranoTro.Common.Strings.Properties.BranoTroStrings.ERROR_ExperimentNull, false);
                return;
            }
            try
            {
                var generator = new PDFReportGenerator();
                // Builds the summary from the run's experiment data and its FinalImageSet, with no
                // view capture involved.
                await generator.PrepareSummaryReportPDF(_experimentRunDataVM.ExperimentRunData.ExperimentData, _experimentRunDataVM.FinalImageSet);
                await generator.SavePDF(path);
                ToastNotifications.ShowInfoToast(string.Format(BranoTro.Common.Strings.Properties.BranoTroStrings.SUCCESS_ViewReportCompleted, path), true);
            }
            catch (Exception ex)
            {
                LCLog.Error(BranoTro.Common.Strings.Properties.BranoTroStrings.ERROR_GeneratingReport + ex.Message, ex);
                ToastNotifications.ShowErrorToast(BranoTro.Common.Strings.Properties.BranoTroStrings.ERROR_GeneratingReport + ex.Message, false);
            }
        }
        /// <summary>
        /// All three defaults share one name, so image, report and export files from the same view
        /// start alike; each can be overridden separately.
        /// </summary>
        public virtual string DefaultImageFileName()
        {
            return DefaultFileName();
        }
        public virtual string DefaultReportFileName()
        {
            return DefaultFileName();
        }
        public virtual string DefaultExportFileName()
        {
            return DefaultFileName();
        }
        private string DefaultFileName()
        {
            // With no run loaded every default name is empty.
            if (_experimentRunDataVM == null)
                return string.Empty;
            var fileName = _experimentRunDataVM.ExperimentName + "_" + MenuItemVM?.Title;
            var channel = -1;
            // A sub-view whose Tag is an int is read as a channel number; otherwise channel stays
            // -1, which gives the all-samples suffix unless some sample is on channel -1.
            if(MenuItemVM?.SelectedSubView?.Tag != null)
            {
                if(MenuItemVM?.SelectedSubView?.Tag is int)
                {
                    channel = (int)MenuItemVM?.SelectedSubView?.Tag;
                }
            }            
            // Example: experiment "Run1", menu "Bands", and sub-view "Lane 2" tagged 2 with sample
            // "S2" on channel 2 give "Run1_Bands_Lane 2_S2", while an untagged sub-view gives
            // "Run1_Bands_All Samples"; the result then passes through MakeStringPathSafe.
            var sampleName = _experimentRunDataVM.Samples.FirstOrDefault(x => x.Channel == channel)?.SampleName;
            if (sampleName == null)
            {
                fileName += "_All Samples";
            }
            else
            {
                fileName += "_" + MenuItemVM?.SelectedSubView.Title + "_" + sampleName;
            }
            return BranoTroEnvironment.MakeStringPathSafe(fileName);
        }
    }
}
