// Stand-in for Prism 8 Prism.Regions region and region navigation (Region, ViewsCollection,
// RegionNavigationService), written from this repo's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Navigation;
using Unity;

namespace Prism.Regions
{
    /// <summary>
    /// A live, read-only view of a list of region items.
    /// </summary>
    internal class ViewsCollection : IViewsCollection
    {
        private readonly ObservableCollection<object> _items;

        public ViewsCollection(ObservableCollection<object> items)
        {
            _items = items;
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged
        {
            add { _items.CollectionChanged += value; }
            remove { _items.CollectionChanged -= value; }
        }

        public IEnumerator<object> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// A named place in the UI holding views; the host control's adapter shows them. In a
    /// single-active region (ContentControl, TabControl) activating a view deactivates the others;
    /// in an all-active region (ItemsControl) every view is active. Activation sets IActiveAware on
    /// the view and its view model; removal calls IDestructible.Destroy on both.
    /// </summary>
    internal class Region : IRegion
    {
        private readonly bool _singleActive;
        private object _context;

        public Region(string name, bool singleActive, RegionManager regionManager)
        {
            Name = name;
            _singleActive = singleActive;
            RegionManager = regionManager;
            Views = new ViewsCollection(Items);
            ActiveViews = new ViewsCollection(ActiveItems);
            NavigationService = new RegionNavigationService(this);
        }

        public string Name { get; }

        internal ObservableCollection<object> Items { get; } = new ObservableCollection<object>();

        internal ObservableCollection<object> ActiveItems { get; } = new ObservableCollection<object>();

        public IViewsCollection Views { get; }

        public IViewsCollection ActiveViews { get; }

        public IRegionManager RegionManager { get; }

        public IRegionNavigationService NavigationService { get; }

        /// <summary>
        /// Shared with every view of the region through RegionContext.GetObservableContext.
        /// </summary>
        public object Context
        {
            get { return _context; }
            set
            {
                _context = value;
                foreach (object view in Items) RegionContext.SetViewContext(view, value);
            }
        }

        public IRegionManager Add(object view)
        {
            if (Items.Contains(view)) throw new InvalidOperationException("The view is already in region " + Name + ".");
            RegionContext.SetViewContext(view, _context);
            Items.Add(view);
            if (!_singleActive) Activate(view);
            return RegionManager;
        }

        public void Remove(object view)
        {
            if (!Items.Contains(view)) throw new ArgumentException("The view is not in region " + Name + ".", nameof(view));
            Deactivate(view);
            Items.Remove(view);
            RegionContext.SetViewContext(view, null);
            MvvmHelpers.ViewAndViewModelAction<IDestructible>(view, d => d.Destroy());
        }

        public void RemoveAll()
        {
            foreach (object view in Items.ToList()) Remove(view);
        }

        public void Activate(object view)
        {
            if (!Items.Contains(view)) throw new ArgumentException("The view is not in region " + Name + ".", nameof(view));
            if (ActiveItems.Contains(view)) return;
            if (_singleActive)
                foreach (object other in ActiveItems.ToList()) Deactivate(other);
            ActiveItems.Add(view);
            MvvmHelpers.ViewAndViewModelAction<IActiveAware>(view, a => a.IsActive = true);
        }

        public void Deactivate(object view)
        {
            if (!ActiveItems.Remove(view)) return;
            MvvmHelpers.ViewAndViewModelAction<IActiveAware>(view, a => a.IsActive = false);
        }

        /// <summary>
        /// Prism's navigation sequence: the active views hear OnNavigatedFrom, the first existing
        /// view of that name that accepts the navigation (IsNavigationTarget) is reused or a new
        /// one is created from the container and added, it is activated, it hears OnNavigatedTo,
        /// then the callback gets the result. A failure goes to the callback as the result's Error.
        /// </summary>
        internal void RequestNavigate(string target, Action<NavigationResult> callback, NavigationParameters parameters)
        {
            var context = new NavigationContext(NavigationService, new Uri(target, UriKind.RelativeOrAbsolute), parameters);
            try
            {
                foreach (object active in ActiveItems.ToList())
                    MvvmHelpers.ViewAndViewModelAction<INavigationAware>(active, n => n.OnNavigatedFrom(context));

                object view = Items.FirstOrDefault(v => (v.GetType().Name == target || v.GetType().FullName == target)
                    && MvvmHelpers.IsNavigationTarget(v, context));
                if (view == null)
                {
                    IUnityContainer container = ContainerLocator.Container;
                    if (container == null || !container.IsRegistered(typeof(object), target))
                        throw new InvalidOperationException("No view is registered for navigation under the name " + target + ".");
                    view = container.Resolve(typeof(object), target);
                    ViewModelLocator.AutowireIfUnset(view);
                    Add(view);
                }
                Activate(view);
                MvvmHelpers.ViewAndViewModelAction<INavigationAware>(view, n => n.OnNavigatedTo(context));
                callback?.Invoke(new NavigationResult(true));
            }
            catch (Exception ex)
            {
                Trace.TraceError("Navigation to {0} in region {1} failed: {2}", target, Name, ex);
                callback?.Invoke(new NavigationResult(false, ex));
            }
        }
    }

    internal class RegionNavigationService : IRegionNavigationService
    {
        public RegionNavigationService(IRegion region)
        {
            Region = region;
        }

        public IRegion Region { get; }
    }
}
