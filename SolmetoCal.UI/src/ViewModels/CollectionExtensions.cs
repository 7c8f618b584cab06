using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SolmetoCal.UI.ViewModels
{
    /// <summary>
    /// Appends rows to the tables the views bind to; each item raises its own change event.
    /// </summary>
    public static class CollectionExtensions
    {
        public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
        {
            if (items == null) return;
            foreach (var item in items)
            {
                collection.Add(item);
            }
        }
    }
}
