/*
 * Provides a shared base for view models that navigate Prism regions. The constructor stores the
 * region manager and dialog service, captures the dispatcher of the constructing thread, and wires
 * three commands to the navigation and tab-closing handlers. String paths from the commands go to
 * "ContentRegion" or "SettingsRegion", and NavigateTo hands an object to the target under the
 * "Data" key. The event aggregator and license objects are resolved from the application container
 * on every property read rather than held. The navigation callbacks are empty hooks for derived
 * classes.
 */
using BranoTro.Common;
using BranoTro.Common.Licensing;
using BranoTro.Common.UI;
using log4net;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using Unity;
using IEventAggregator = Prism.Events.IEventAggregator;

namespace IxraNo.ViewModels
{
    public class BaseViewModel : BindableBase, INavigationAware
    {
        private IRegionManager _regionManager;
        private IDialogService _dialogService;
        private Dispatcher _uiDispatcher;
        private bool _canClose;
        private string _title;
        private bool _isMenuExpanded;


        protected IRegionManager RegionManager { get { return _regionManager; } }
        protected IDialogService DialogService { get { return _dialogService; } }
        protected Dispatcher UIDispatcher { get { return _uiDispatcher; } }
        /// <summary>
        /// Resolved from the container each time the property is read; no reference is kept in the
        /// view model.
        /// </summary>
        public IEventAggregator EventAggregator { get { return UnityIoC.AppContainer.Resolve<IEventAggregator>(); } }
        public IFeatureLicense FeatureLicenses { get { return UnityIoC.AppContainer.Resolve<IFeatureLicense>(); } }
        public IxraNo.Interfaces.ILicenseController LicenseController { get { return UnityIoC.AppContainer.Resolve<IxraNo.Interfaces.ILicenseController>(); } }
        public DelegateCommand<string> NavigateCommand { get; private set; }
        public DelegateCommand<string> NavigateSettingsCommand { get; private set; }
        public DelegateCommand<object> CloseCommand { get; private set; }
        public bool CanClose { get { return _canClose; } set { _canClose = value; OnPropertyChanged(nameof(CanClose)); } }
        protected readonly log4net.ILog LCLog = LogManager.GetLogger("UI");
        protected int ImageCaptureWidth { get; set; } = 3840;
        /// <summary>
        /// Set once per instance at construction; ViewID formats it with "{0}", giving the default
        /// hyphenated Guid text.
        /// </summary>
        protected Guid _viewID = Guid.NewGuid();

        public BaseViewModel(IRegionManager regionManager, IDialogService dialogService)
        {
            // Takes the dispatcher of whichever thread runs the constructor, so UIDispatcher
            // points at the UI thread only when the view model is created there.
            _uiDispatcher = Dispatcher.CurrentDispatcher;
            _regionManager = regionManager;
            _dialogService = dialogService;

            NavigateCommand = new DelegateCommand<string>(Navigate);
            NavigateSettingsCommand = new DelegateCommand<string>(NavigateSettings);
            CloseCommand = new DelegateCommand<object>(OnExecuteCloseCommand);
        }
        public string ViewID
        {
            get { return string.Format("{0}", _viewID); }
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
        public bool IsMenuExpanded
        {
            get { return _isMenuExpanded; }
            set
            {
                _isMenuExpanded = value;
                OnPropertyChanged(nameof(IsMenuExpanded));
            }
        }
        /// <summary>
        /// Forwards to BindableBase's event-args overload; with CallerMemberName a setter could
        /// omit the name, though the setters here pass nameof explicitly.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string name = null)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(name));
        }
        protected virtual void Navigate(string navigatePath)
        {
            // A null command parameter is ignored instead of being passed to RequestNavigate.
            if (navigatePath != null)
                RegionManager.RequestNavigate("ContentRegion", navigatePath);
        }
        private void NavigateSettings(string navigatePath)
        {
            if (navigatePath != null)
            {
                RegionManager.RequestNavigate("SettingsRegion", navigatePath);
                // Collapses the menu after a settings page is requested; a null path leaves
                // IsMenuExpanded as it was.
                IsMenuExpanded = false;
            }
        }
        protected virtual void OnExecuteCloseCommand(object tabItem)
        {
            // The command parameter is the view object itself, which is removed from the
            // ContentRegion to close its tab.
            _regionManager.Regions["ContentRegion"].Remove(tabItem);
        }
        public virtual bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Returning false tells Prism not to reuse this instance, so navigation to this view
            // type creates a new one.
            return false;
        }
        public virtual void OnNavigatedFrom(NavigationContext navigationContext)
        {

        }
        public virtual void OnNavigatedTo(NavigationContext navigationContext)
        {
            
        }
        public virtual void NavigateTo(string contentRegion, string navigatePath, object data)
        {
            // The data is added under "Data" even when null, where the target's OnNavigatedTo can
            // read it; a null path skips navigation entirely.
            var nav = new NavigationParameters();
            nav.Add("Data", data);
            if (navigatePath != null)
                RegionManager.RequestNavigate(contentRegion, navigatePath, nav);
        }
    }
}
