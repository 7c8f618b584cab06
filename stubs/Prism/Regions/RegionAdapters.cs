// Stand-in for Prism 8 region adapters (ContentControl, Selector/TabControl, ItemsControl),
// written from this repo's callers.
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Prism.Regions
{
    internal static class RegionAdapters
    {
        /// <summary>
        /// Creates a region for the host and ties it to the control: a ContentControl shows the
        /// active view (the first view added becomes active); a Selector (TabControl) lists the
        /// views and keeps its selection and the active view in step; any other ItemsControl lists
        /// every view, all active.
        /// </summary>
        public static Region CreateRegion(string name, DependencyObject host, RegionManager manager)
        {
            switch (host)
            {
                case Selector selector:
                {
                    var region = new Region(name, true, manager);
                    selector.ItemsSource = region.Items;
                    region.ActiveItems.CollectionChanged += (s, e) =>
                    {
                        if (e.Action == NotifyCollectionChangedAction.Add) selector.SelectedItem = e.NewItems[0];
                    };
                    selector.SelectionChanged += (s, e) =>
                    {
                        if (!ReferenceEquals(e.OriginalSource, selector)) return;
                        foreach (object item in e.RemovedItems)
                            if (region.Items.Contains(item)) region.Deactivate(item);
                        foreach (object item in e.AddedItems)
                            if (region.Items.Contains(item)) region.Activate(item);
                    };
                    return region;
                }
                case ItemsControl itemsControl:
                {
                    var region = new Region(name, false, manager);
                    itemsControl.ItemsSource = region.Items;
                    return region;
                }
                case ContentControl contentControl:
                {
                    var region = new Region(name, true, manager);
                    region.ActiveItems.CollectionChanged += (s, e) => contentControl.Content = region.ActiveItems.FirstOrDefault();
                    region.Items.CollectionChanged += (s, e) =>
                    {
                        if (e.Action == NotifyCollectionChangedAction.Add && region.ActiveItems.Count == 0)
                            region.Activate(e.NewItems[0]);
                    };
                    return region;
                }
                default:
                    throw new InvalidOperationException("No region adapter for " + host.GetType().FullName + " (region " + name + ").");
            }
        }
    }
}
