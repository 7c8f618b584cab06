using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;

namespace BranoTro.Common.UI
{
    /// <summary>
    /// A view over a list that shows one page of it at a time, optionally filtered. Enumerating
    /// the view gives the items of the current page; ItemCount is the number of items that pass
    /// the filter over all pages. PageSize 0 (the default) turns paging off, showing every item on
    /// page 0. PageIndex is zero based and is 0 when there are no items. A source that raises
    /// CollectionChanged is re-read on each change; a plain list is read again by Refresh.
    /// Uses only WindowsBase and System types.
    /// </summary>
    public class PagedCollectionView : ICollectionView, INotifyPropertyChanged
    {
        private readonly IEnumerable _source;
        private List<object> _filtered = new List<object>();
        private List<object> _page = new List<object>();
        private Predicate<object> _filter;
        private int _pageSize;
        private int _pageIndex;
        private int _currentPosition = -1;
        private int _deferLevel;
        private SortDescriptionCollection _sortDescriptions;

        public PagedCollectionView(IEnumerable source)
        {
            _source = source ?? new object[0];
            if (_source is INotifyCollectionChanged observable)
            {
                observable.CollectionChanged += (s, e) => Refresh();
            }
            Reload();
            ShowPage();
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler CurrentChanged;
        public event CurrentChangingEventHandler CurrentChanging;

        /// <summary>
        /// Raised after the shown page changed: another page index, page size or a refresh.
        /// </summary>
        public event EventHandler<EventArgs> PageChanged;

        /// <summary>
        /// Items per page; 0 shows all items on one page. Changing it goes back to the first page.
        /// </summary>
        public int PageSize
        {
            get => _pageSize;
            set
            {
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(PageSize), "PageSize cannot be negative.");
                }
                if (_pageSize == value)
                {
                    return;
                }
                _pageSize = value;
                OnPropertyChanged(nameof(PageSize));
                _pageIndex = 0;
                ShowPage();
            }
        }

        /// <summary>
        /// Zero-based index of the page shown.
        /// </summary>
        public int PageIndex => _pageIndex;

        /// <summary>
        /// Number of items that pass the filter, over all pages.
        /// </summary>
        public int ItemCount => _filtered.Count;

        /// <summary>
        /// Number of pages (at least 1).
        /// </summary>
        public int PageCount => _pageSize <= 0 || _filtered.Count == 0 ? 1 : (_filtered.Count + _pageSize - 1) / _pageSize;

        /// <summary>
        /// Number of items on the page shown.
        /// </summary>
        public int Count => _page.Count;

        public bool MoveToFirstPage() => MoveToPage(0);

        public bool MoveToLastPage() => MoveToPage(PageCount - 1);

        public bool MoveToNextPage() => MoveToPage(_pageIndex + 1);

        public bool MoveToPreviousPage() => MoveToPage(_pageIndex - 1);

        /// <summary>
        /// Shows the page with the given zero-based index; false, and no change, when there is no
        /// such page.
        /// </summary>
        public bool MoveToPage(int pageIndex)
        {
            if (pageIndex < 0 || pageIndex >= PageCount)
            {
                return false;
            }
            if (pageIndex == _pageIndex)
            {
                return true;
            }
            _pageIndex = pageIndex;
            ShowPage();
            return true;
        }

        #region ICollectionView

        public CultureInfo Culture { get; set; }

        public IEnumerable SourceCollection => _source;

        public bool CanFilter => true;

        /// <summary>
        /// Items for which the filter returns false are left out of every page. Setting it re-reads
        /// the source and goes back to the first page.
        /// </summary>
        public Predicate<object> Filter
        {
            get => _filter;
            set
            {
                _filter = value;
                _pageIndex = 0;
                Refresh();
            }
        }

        public bool CanSort => false;

        public SortDescriptionCollection SortDescriptions => _sortDescriptions ?? (_sortDescriptions = new SortDescriptionCollection());

        public bool CanGroup => false;

        public ObservableCollection<GroupDescription> GroupDescriptions => null;

        public ReadOnlyObservableCollection<object> Groups => null;

        public bool IsEmpty => _page.Count == 0;

        public object CurrentItem => _currentPosition >= 0 && _currentPosition < _page.Count ? _page[_currentPosition] : null;

        public int CurrentPosition => _currentPosition;

        public bool IsCurrentAfterLast => _currentPosition >= _page.Count;

        public bool IsCurrentBeforeFirst => _currentPosition < 0;

        public bool Contains(object item) => _page.Contains(item);

        /// <summary>
        /// Re-reads the source through the filter and shows the current page again (the last page
        /// when the current one no longer exists).
        /// </summary>
        public void Refresh()
        {
            if (_deferLevel > 0)
            {
                return;
            }
            Reload();
            ShowPage();
        }

        public IDisposable DeferRefresh()
        {
            _deferLevel++;
            return new DeferHelper(this);
        }

        public bool MoveCurrentToFirst() => MoveCurrentToPosition(0);

        public bool MoveCurrentToLast() => MoveCurrentToPosition(_page.Count - 1);

        public bool MoveCurrentToNext() => _currentPosition < _page.Count && MoveCurrentToPosition(_currentPosition + 1);

        public bool MoveCurrentToPrevious() => _currentPosition >= 0 && MoveCurrentToPosition(_currentPosition - 1);

        public bool MoveCurrentTo(object item) => MoveCurrentToPosition(item == null ? -1 : _page.IndexOf(item));

        public bool MoveCurrentToPosition(int position)
        {
            if (position < -1 || position > _page.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(position));
            }
            if (position != _currentPosition)
            {
                var changing = new CurrentChangingEventArgs();
                CurrentChanging?.Invoke(this, changing);
                if (changing.Cancel)
                {
                    return false;
                }
                _currentPosition = position;
                CurrentChanged?.Invoke(this, EventArgs.Empty);
                OnPropertyChanged(nameof(CurrentItem));
                OnPropertyChanged(nameof(CurrentPosition));
            }
            return CurrentItem != null;
        }

        public IEnumerator GetEnumerator() => _page.GetEnumerator();

        #endregion

        private void Reload()
        {
            var filtered = new List<object>();
            foreach (object item in _source)
            {
                if (_filter == null || _filter(item))
                {
                    filtered.Add(item);
                }
            }
            _filtered = filtered;
        }

        private void ShowPage()
        {
            if (_pageIndex >= PageCount)
            {
                _pageIndex = PageCount - 1;
            }
            object current = CurrentItem;
            if (_pageSize <= 0)
            {
                _page = new List<object>(_filtered);
            }
            else
            {
                int start = _pageIndex * _pageSize;
                _page = _filtered.GetRange(start, Math.Max(0, Math.Min(_pageSize, _filtered.Count - start)));
            }
            // The current item stays current when it is still on the page shown.
            _currentPosition = current == null ? -1 : _page.IndexOf(current);

            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            OnPropertyChanged(nameof(PageIndex));
            OnPropertyChanged(nameof(ItemCount));
            OnPropertyChanged(nameof(Count));
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(CurrentItem));
            OnPropertyChanged(nameof(CurrentPosition));
            PageChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private sealed class DeferHelper : IDisposable
        {
            private PagedCollectionView _view;

            public DeferHelper(PagedCollectionView view)
            {
                _view = view;
            }

            public void Dispose()
            {
                if (_view == null)
                {
                    return;
                }
                _view._deferLevel--;
                if (_view._deferLevel == 0)
                {
                    _view.Refresh();
                }
                _view = null;
            }
        }
    }
}
