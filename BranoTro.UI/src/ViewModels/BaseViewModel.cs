/*
 * Serves as the shared base for the application's view models. The constructor takes the region
 * manager and dialog service, resolves system data, the central controller and the event
 * aggregator from the static Unity container, and records the dispatcher of the constructing
 * thread. The menu commands built there turn a view name into a Prism region navigation request,
 * and the setup command first checks remaining storage and resets experiment setup data. Bindable
 * properties raise change notifications on every set, a notification dialog keeps the view
 * disabled until it closes, and a PNG export writes a captured bitmap to disk.
 */
using BranoTro.CntControl;
using BranoTro.Common;
using BranoTro.Common.UI;
using BranoTro.Common.Strings.Properties;
using BranoTro.DataModel;
using BranoTro.DataModel.Event;
using log4net;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Events;
using Prism.Services.Dialogs;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Windows.Media.Imaging;
using System.IO;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using Unity;

namespace BranoTro.UI.ViewModels
{
    public abstract class BaseViewModel : BindableBase, INavigationAware, ISaveImageVM
    {
        /// <summary>
        /// Set once in the constructor, so derived classes can test for and marshal onto the
        /// constructing thread through UIDispatcher.
        /// </summary>
        private Dispatcher _uiDispatcher;
        private IRegionManager _regionManager;
        public IRegionNavigationService navigationService;
        private IEventAggregator _eventAggregator;
        private CentralControl _centralController;
        private IDialogService _dialogService;
        private CentralSystemData _systemData;
        /// <summary>
        /// Logger named UI, shared by every derived view model through this protected field.
        /// </summary>
        protected ILog LCLog = LogManager.GetLogger("UI");
        private bool _isMenuExpanded;
        private bool _isViewEnabled;
        private bool _debugMode;
        private ViewStepStates _state;

        protected Dispatcher UIDispatcher { get => _uiDispatcher; }
        protected IRegionManager RegionManager { get => _regionManager; }
        public IEventAggregator EventAggregator { get => _eventAggregator; }
        protected CentralControl CentralControl { get => _centralController; }
        protected IDialogService DialogService { get => _dialogService; }
        public CentralSystemData SystemData { get => _systemData; }
        /// <summary>
        /// Width handed to the capture callback in SaveImageFile; derived classes may change it
        /// before saving.
        /// </summary>
        protected int ImageCaptureWidth { get; set; } = 3840;

        /// <summary>
        /// Only the region manager and dialog service are injected; the other three services come
        /// from UnityIoC.AppContainer, so that container must be set up before any view model is
        /// built.
        /// </summary>
        public BaseViewModel(IRegionManager regionManager, IDialogService dialogService)
        {
            _regionManager = regionManager;
            _dialogService = dialogService;
            _systemData = UnityIoC.AppContainer.Resolve<CentralSystemData>();
            _centralController = UnityIoC.AppContainer.Resolve<CentralControl>();
            _eventAggregator = UnityIoC.AppContainer.Resolve<IEventAggregator>();

            // Dispatcher.CurrentDispatcher belongs to the calling thread, so the view model has to
            // be constructed on the UI thread for later CheckAccess and Invoke calls to target it.
            _uiDispatcher = Dispatcher.CurrentDispatcher;

            // Each command wraps a private handler that does nothing for a null parameter, apart
            // from the setup command's storage check.
            NavigateSettingsCommand = new DelegateCommand<String>(NavigateSettings);
            NavigateHistoryCommand = new DelegateCommand<String>(NavigateHistory);
            NavigateRunsCommand = new DelegateCommand<String>(NavigateRuns);
            NavigateSetupCommand = new DelegateCommand<String>(NavigateSetup);
            NavigateInstrumentCommand = new DelegateCommand<String>(NavigateInstrument);
            ShowDialogCommand = new DelegateCommand<Tuple<string, string, string, string>>(ShowDialog);
            // Starts interactive; ShowDialog and derived classes turn this off while a modal
            // message is open.
            IsViewEnabled = true;
        }

        /// <summary>
        /// Returning true lets Prism reuse this instance whenever its view is navigated to again
        /// instead of creating a new one.
        /// </summary>
        public virtual bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public virtual void OnNavigatedFrom(NavigationContext navigationContext)
        {
            // Logs the first view still active in the region when leaving; with none active,
            // FirstOrDefault gives null and the name is written as empty text.
            LCLog.Debug(String.Format("Navigated from {0}", navigationContext.NavigationService.Region.ActiveViews.FirstOrDefault()));
        }

        public virtual void OnNavigatedTo(NavigationContext navigationContext)
        {
            LCLog.Debug(String.Format("Navigated to {0}", navigationContext.Uri));
        }



        private string _title = "?";

        public DelegateCommand<Object> GoBackCommand { get; private set; }
        public DelegateCommand<Object> GoForwardCommand { get; private set; }
        public DelegateCommand<String> NavigateSettingsCommand { get; private set; }
        public DelegateCommand<String> NavigateHistoryCommand { get; private set; }
        public DelegateCommand<String> NavigateRunsCommand { get; private set; }
        public DelegateCommand<String> NavigateSetupCommand { get; private set; }
        public DelegateCommand<String> NavigateInstrumentCommand { get; private set; }
        public DelegateCommand<Tuple<string, string, string, string>> ShowDialogCommand { get; private set; }

        /// <summary>
        /// Settings and history navigation also collapse the menu once the request is made.
        /// </summary>
        private void NavigateSettings(string navigatePath)
        {
            if (navigatePath != null)
            {
                RegionManager.RequestNavigate("SettingsRegion", navigatePath);
                IsMenuExpanded = false;
            }
        }
        private void NavigateHistory(string navigatePath)
        {
            if (navigatePath != null)
            {
                RegionManager.RequestNavigate("ContentRegion",  navigatePath);
                IsMenuExpanded = false;
            }
        }

        /// <summary>
        /// ContentRegion is switched to RunsView first, then the requested view goes into
        /// RunsRegion carrying the current Title under the key ActiveIndex; the menu state is left
        /// unchanged.
        /// </summary>
        private void NavigateRuns(string navigatePath)
        {
            if (navigatePath != null)
            {
                NavigationParameters para = new NavigationParameters();
                para.Add("ActiveIndex", Title);
                RegionManager.RequestNavigate("ContentRegion", "RunsView");
                RegionManager.RequestNavigate("RunsRegion", navigatePath, para);
            }
        }

        /// <summary>
        /// The storage check runs before the null check, so a RemainingExperimentCount of zero or
        /// less shows the low-storage error even for a null path; for example a count of 0 stops
        /// here with no navigation. Otherwise StartNewExperimentSetup is called on the container's
        /// system data before SetupRegion is navigated.
        /// </summary>
        private void NavigateSetup(string navigatePath)
        {
            ExperimentLogController controller = UnityIoC.AppContainer.Resolve<ExperimentLogController>();
            if (controller != null && controller.RemainingExperimentCount <= 0)
            {
                ToastNotifications.ShowErrorToast(BranoTroStrings.NOTIFICATION_LowStorage_NoMoreRun, false);
                return;
            }
            if (navigatePath != null)
            {
                CentralSystemData data = UnityIoC.AppContainer.Resolve<CentralSystemData>();
                if (data != null)
                {
                    data.StartNewExperimentSetup();
                }
                RegionManager.RequestNavigate("SetupRegion", navigatePath);
            }
        }

        private void NavigateInstrument(string navigatePath)
        {
            if (navigatePath != null)
            {
                NavigationParameters para = new NavigationParameters();
                para.Add("ActiveIndex", Title);
                RegionManager.RequestNavigate("InstrumentRegion", navigatePath, para);
            }
        }

        /// <summary>
        /// Calls the capture callback with ImageCaptureWidth, treats a null bitmap as a failure and
        /// encodes one PNG frame; FileMode.Create replaces an existing file. Any exception from
        /// capture, file access or encoding ends in an error toast with its message, and the info
        /// toast appears only after writing succeeds.
        /// </summary>
        public virtual void SaveImageFile(string path, Func<int, BitmapSource> getImage)
        {
            try
            {
                BitmapSource bitmap = getImage.Invoke(ImageCaptureWidth);
                if(bitmap is null)
                {
                    throw new Exception("Failed to capture image");
                }
                using (FileStream stream = new FileStream(path, FileMode.Create))
                {
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    encoder.Save(stream);
                }

                ToastNotifications.ShowInfoToast(BranoTroStrings.NOTIFICATION_ImageSaved, true);
            }
            catch (Exception ex)
            {
                ToastNotifications.ShowErrorToast(BranoTroStrings.ERROR_ImageCaptureFailed + ": " + ex.Message, false);
            }
        }
        /// <summary>
        /// These setters assign and notify on every set, even when the value is unchanged.
        /// </summary>
        public bool IsMenuExpanded
        {
            get { return _isMenuExpanded; }
            set
            {
                _isMenuExpanded = value;
                OnPropertyChanged(nameof(IsMenuExpanded));
            }
        }

        public bool IsViewEnabled
        {
            get { return _isViewEnabled; }
            set
            {
                _isViewEnabled = value;
                OnPropertyChanged(nameof(IsViewEnabled));
            }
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

        public bool IsDebugMode
        {
            get { return _debugMode; }
            set
            {
                _debugMode = value;
                OnPropertyChanged(nameof(IsDebugMode));
            }
        }

        public ViewStepStates State
        {
            get { return _state; }
            set
            {
                _state = value;
                OnPropertyChanged(nameof(State));
            }
        }

        /// <summary>
        /// Only Item1 and Item2 reach the dialog, as title and message in a query-style parameter
        /// string. The view is disabled before the dialog opens, and the callback re-enables it for
        /// any button result, including None.
        /// </summary>
        public void ShowDialog(Tuple<String, String, String, String> obj)
        {
            string title = obj.Item1;
            string message = obj.Item2;
            string dismissLabel = obj.Item3;
            string submitLabel = obj.Item4;

            IsViewEnabled = false;
            _dialogService.ShowDialog("NotificationDialogView", new DialogParameters($"title={title}&message={message}"), result =>
            {
                if (result.Result == ButtonResult.None)
                {
                    IsViewEnabled = true;
                }
                else if (result.Result == ButtonResult.OK)
                {
                    IsViewEnabled = true;
                }
                else if (result.Result == ButtonResult.Cancel)
                {
                    IsViewEnabled = true;
                }
                else
                {
                    IsViewEnabled = true;
                }
            });
        }

        #region Public Events

        /// <summary>
        /// CallerMemberName fills the name when called from inside a property, and the call goes to
        /// BindableBase's PropertyChangedEventArgs overload to raise PropertyChanged.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        #endregion Public Events
    }
}
