// Stand-in for Prism 8 Prism.Regions contracts (IRegionManager, IRegionCollection, IRegion,
// IViewsCollection, IRegionNavigationService, INavigationAware, NavigationContext,
// NavigationParameters, NavigationResult), written from this repo's callers. These carry no WPF
// type, so view models that hold them load under Mono.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Prism.Regions
{
    public interface IRegionManager
    {
        IRegionCollection Regions { get; }

        /// <summary>
        /// View discovery: the view is created and added when the region appears, or at once if
        /// it already exists.
        /// </summary>
        IRegionManager RegisterViewWithRegion(string regionName, Type viewType);

        void RequestNavigate(string regionName, string source);

        void RequestNavigate(string regionName, string source, NavigationParameters navigationParameters);

        void RequestNavigate(string regionName, string source, Action<NavigationResult> navigationCallback, NavigationParameters navigationParameters);
    }

    public interface IRegionCollection
    {
        IRegion this[string regionName] { get; }

        bool Remove(string regionName);
    }

    public interface IRegion
    {
        IViewsCollection Views { get; }

        IViewsCollection ActiveViews { get; }

        IRegionManager RegionManager { get; }

        IRegionManager Add(object view);

        void Remove(object view);

        void RemoveAll();

        void Activate(object view);
    }

    public interface IViewsCollection : IEnumerable<object>, INotifyCollectionChanged
    {
    }

    public interface IRegionNavigationService
    {
        IRegion Region { get; }
    }

    public interface INavigationAware
    {
        bool IsNavigationTarget(NavigationContext navigationContext);

        void OnNavigatedTo(NavigationContext navigationContext);

        void OnNavigatedFrom(NavigationContext navigationContext);
    }

    public class NavigationContext
    {
        internal NavigationContext(IRegionNavigationService navigationService, Uri uri, NavigationParameters navigationParameters)
        {
            NavigationService = navigationService;
            Uri = uri;
            Parameters = navigationParameters ?? new NavigationParameters();
        }

        public IRegionNavigationService NavigationService { get; }

        public Uri Uri { get; }

        public NavigationParameters Parameters { get; }
    }

    /// <summary>
    /// Handed to a navigation callback: Result is true when the view was shown; Error holds what
    /// stopped it.
    /// </summary>
    public class NavigationResult
    {
        internal NavigationResult(bool result, Exception error = null)
        {
            Result = result;
            Error = error;
        }

        public bool Result { get; }

        public Exception Error { get; }
    }

    /// <summary>
    /// Key/value pairs handed to the navigated view; keys compare exactly.
    /// </summary>
    public class NavigationParameters : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly List<KeyValuePair<string, object>> _entries = new List<KeyValuePair<string, object>>();

        public void Add(string key, object value)
        {
            _entries.Add(new KeyValuePair<string, object>(key, value));
        }

        public bool ContainsKey(string key)
        {
            return _entries.Exists(e => string.Equals(e.Key, key, StringComparison.Ordinal));
        }

        /// <summary>
        /// The first value stored under the key, or null when there is none.
        /// </summary>
        public object this[string key]
        {
            get
            {
                foreach (var entry in _entries)
                    if (string.Equals(entry.Key, key, StringComparison.Ordinal)) return entry.Value;
                return null;
            }
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
