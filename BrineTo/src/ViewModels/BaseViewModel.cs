/*
 * Base class for view models. It keeps the region manager passed in by a subclass and exposes
 * IsViewEnabled, which starts as true and raises change notification through BindableBase. Its
 * navigation callbacks have defaults that subclasses can override.
 */
using Prism.Mvvm;
using Prism.Regions;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BrineTo.ViewModels
{
    public abstract class BaseViewModel : BindableBase, INavigationAware
    {
        #region Private Members

        private bool _isViewEnabled;

        #endregion

        #region Protected Members

        protected IRegionManager RegionManager { get; }

        #endregion

        #region Constructors

        public BaseViewModel(IRegionManager regionManager)
        {
            RegionManager = regionManager;
            IsViewEnabled = true;
        }

        #endregion

        #region Public Properties

        public bool IsViewEnabled
        {
            get { return _isViewEnabled; }
            set { SetProperty(ref _isViewEnabled, value); }
        }

        #endregion

        #region Navigation

        /// <summary>
        /// Returning true lets Prism reuse the existing view instance rather than create a new one.
        /// </summary>
        public virtual bool IsNavigationTarget(NavigationContext navigationContext) => true;

        public virtual void OnNavigatedFrom(NavigationContext navigationContext) { }

        public virtual void OnNavigatedTo(NavigationContext navigationContext) { }

        #endregion

        /// <summary>
        /// Subclasses can call this with no argument to raise the change for the calling property's
        /// name.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string name = null)
        { OnPropertyChanged(new PropertyChangedEventArgs(name)); }
    }

}
