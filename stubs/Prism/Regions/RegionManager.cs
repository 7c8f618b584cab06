// Stand-in for Prism 8 Prism.Regions.RegionManager (the region manager and its RegionName,
// RegionContext attached properties) and Prism.Regions.RegionContext, written from this repo's
// callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Prism.Common;
using Prism.Ioc;
using Prism.Mvvm;
using Unity;

namespace Prism.Regions
{
    /// <summary>
    /// The application's region manager (a container singleton). A host control gets a region as
    /// soon as its RegionName is set, registered under that name with the application's region
    /// manager; a later host with the same name takes the name over.
    /// </summary>
    public class RegionManager : IRegionManager
    {
        private readonly RegionCollection _regions = new RegionCollection();
        private readonly Dictionary<string, List<Type>> _viewRegistry = new Dictionary<string, List<Type>>();

        public static readonly DependencyProperty RegionNameProperty =
            DependencyProperty.RegisterAttached("RegionName", typeof(string), typeof(RegionManager),
                new PropertyMetadata(null, OnRegionNameChanged));

        public static readonly DependencyProperty RegionContextProperty =
            DependencyProperty.RegisterAttached("RegionContext", typeof(object), typeof(RegionManager),
                new PropertyMetadata(null, OnRegionContextChanged));

        private static readonly DependencyProperty ObservableRegionProperty =
            DependencyProperty.RegisterAttached("ObservableRegion", typeof(ObservableObject<IRegion>), typeof(RegionManager),
                new PropertyMetadata(null));

        public IRegionCollection Regions => _regions;

        public static string GetRegionName(DependencyObject regionTarget)
        {
            return (string)regionTarget.GetValue(RegionNameProperty);
        }

        public static void SetRegionName(DependencyObject regionTarget, string regionName)
        {
            regionTarget.SetValue(RegionNameProperty, regionName);
        }

        public static object GetRegionContext(DependencyObject target)
        {
            return target.GetValue(RegionContextProperty);
        }

        public static void SetRegionContext(DependencyObject target, object value)
        {
            target.SetValue(RegionContextProperty, value);
        }

        /// <summary>
        /// The region hosted by the control (Value is null while it has none).
        /// </summary>
        public static ObservableObject<IRegion> GetObservableRegion(DependencyObject view)
        {
            var observable = (ObservableObject<IRegion>)view.GetValue(ObservableRegionProperty);
            if (observable == null)
            {
                observable = new ObservableObject<IRegion>();
                view.SetValue(ObservableRegionProperty, observable);
            }
            return observable;
        }

        private static void OnRegionNameChanged(DependencyObject host, DependencyPropertyChangedEventArgs e)
        {
            if (DesignerProperties.GetIsInDesignMode(host)) return;
            // The region is made at once, inside this callback, and is registered with the
            // container's region manager. Prism instead waits for the host to load, then registers
            // the region with the region manager it finds up the host's element tree.
            var manager = ContainerLocator.Container?.Resolve(typeof(IRegionManager)) as RegionManager;
            var observable = GetObservableRegion(host);
            if (observable.Value is Region old) manager?._regions.Remove(old);
            string name = e.NewValue as string;
            if (manager == null || string.IsNullOrEmpty(name)) return;

            Region region = RegionAdapters.CreateRegion(name, host, manager);
            region.Context = GetRegionContext(host);
            observable.Value = region;
            manager._regions.Add(region);
            manager.PopulateRegion(region);
        }

        private static void OnRegionContextChanged(DependencyObject host, DependencyPropertyChangedEventArgs e)
        {
            if (GetObservableRegion(host).Value is Region region) region.Context = e.NewValue;
        }

        public IRegionManager RegisterViewWithRegion(string regionName, Type viewType)
        {
            if (!_viewRegistry.TryGetValue(regionName, out List<Type> types))
                _viewRegistry[regionName] = types = new List<Type>();
            types.Add(viewType);
            if (_regions.ContainsRegionWithName(regionName))
                _regions[regionName].Add(CreateView(viewType));
            return this;
        }

        private void PopulateRegion(Region region)
        {
            if (!_viewRegistry.TryGetValue(region.Name, out List<Type> types)) return;
            foreach (Type viewType in types.ToList()) region.Add(CreateView(viewType));
        }

        private static object CreateView(Type viewType)
        {
            object view = ContainerLocator.Container.Resolve(viewType);
            ViewModelLocator.AutowireIfUnset(view);
            return view;
        }

        public void RequestNavigate(string regionName, string source)
        {
            RequestNavigate(regionName, source, null, null);
        }

        public void RequestNavigate(string regionName, string source, Action<NavigationResult> navigationCallback)
        {
            RequestNavigate(regionName, source, navigationCallback, null);
        }

        public void RequestNavigate(string regionName, string source, NavigationParameters navigationParameters)
        {
            RequestNavigate(regionName, source, null, navigationParameters);
        }

        /// <summary>
        /// Navigates the named region to the view registered under source; when no such region
        /// exists the callback gets an unsuccessful result.
        /// </summary>
        public void RequestNavigate(string regionName, string source, Action<NavigationResult> navigationCallback, NavigationParameters navigationParameters)
        {
            // A null callback is accepted here. Prism's four-argument RequestNavigate throws
            // ArgumentNullException for one, and its shorter overloads pass an empty callback
            // instead of null.
            if (_regions.ContainsRegionWithName(regionName))
                ((Region)_regions[regionName]).RequestNavigate(source, navigationCallback, navigationParameters);
            else
                navigationCallback?.Invoke(new NavigationResult(false));
        }

        private class RegionCollection : IRegionCollection
        {
            private readonly Dictionary<string, Region> _byName = new Dictionary<string, Region>();

            public IRegion this[string regionName]
            {
                get
                {
                    if (!_byName.TryGetValue(regionName, out Region region))
                        throw new KeyNotFoundException("The region manager does not contain the " + regionName + " region.");
                    return region;
                }
            }

            /// <summary>
            /// A second region under a name already held replaces the first here, whereas Prism's
            /// region collection throws ArgumentException for a duplicate name.
            /// </summary>
            public void Add(Region region) => _byName[region.Name] = region;

            public void Remove(Region region)
            {
                if (_byName.TryGetValue(region.Name, out Region current) && ReferenceEquals(current, region))
                    _byName.Remove(region.Name);
            }

            public bool Remove(string regionName) => _byName.Remove(regionName);

            public bool ContainsRegionWithName(string regionName) => _byName.ContainsKey(regionName);
        }
    }

    /// <summary>
    /// Gives each view in a region an observable copy of the region's context.
    /// </summary>
    public static class RegionContext
    {
        private static readonly DependencyProperty ObservableRegionContextProperty =
            DependencyProperty.RegisterAttached("ObservableRegionContext", typeof(ObservableObject<object>), typeof(RegionContext),
                new PropertyMetadata(null));

        public static ObservableObject<object> GetObservableContext(DependencyObject view)
        {
            var context = (ObservableObject<object>)view.GetValue(ObservableRegionContextProperty);
            if (context == null)
            {
                context = new ObservableObject<object>();
                view.SetValue(ObservableRegionContextProperty, context);
            }
            return context;
        }

        internal static void SetViewContext(object view, object value)
        {
            if (view is DependencyObject dependencyObject) GetObservableContext(dependencyObject).Value = value;
        }
    }
}
