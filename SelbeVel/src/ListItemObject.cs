using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SelbeVel
{
    /// <summary>
    /// One entry of a list being sorted: the text shown for an item (a song, or any other
    /// Sortable), the item itself and whether it has audio.
    /// </summary>
    /// <remarks>
    /// By default the entry sorts by the sort key of its data (Data.GetSortableValue()). After
    /// SetUseSortableValue it sorts by a key built from its own text instead: CustomTitle when
    /// set, otherwise the sort title it was created with, with the library's sort rules applied
    /// (SortableBase.GetSortableValue).
    /// </remarks>
    public class ListItemObject
    {
        private readonly string _title;
        private readonly string _sortTitle;
        private readonly Sortable _data;
        private readonly bool _hasAudio;
        private string _customTitle = "";
        private bool _useSortableValue;
        private string _sortableValue;

        public ListItemObject(string title, string sortTitle, Sortable data, bool hasAudio)
        {
            _title = title ?? "";
            _sortTitle = sortTitle ?? _title;
            _data = data;
            _hasAudio = hasAudio;
        }

        public Sortable Data
        {
            get { return _data; }
        }

        /// <summary>
        /// A title that replaces the sort title given to the constructor (a song's custom sort title); "" when not
        /// set.
        /// </summary>
        public string CustomTitle
        {
            get { return _customTitle; }
            set
            {
                _customTitle = value ?? "";
                _sortableValue = null;
            }
        }

        /// <summary>
        /// Makes the entry sort by its own text (CustomTitle, else its sort title) instead of its data's
        /// sort key.
        /// </summary>
        public void SetUseSortableValue()
        {
            _useSortableValue = true;
            _sortableValue = null;
        }

        /// <summary>
        /// The key the entry is sorted by; see the class remarks.
        /// </summary>
        public string GetSortValue()
        {
            if (_useSortableValue)
            {
                if (_sortableValue == null)
                {
                    _sortableValue = SortableBase.GetSortableValue(_customTitle.Length > 0 ? _customTitle : _sortTitle);
                }

                return _sortableValue;
            }

            if (_data != null)
            {
                return _data.GetSortableValue() ?? "";
            }

            return _sortTitle;
        }

        public override string ToString()
        {
            return _title;
        }
    }

    /// <summary>
    /// Collects ListItemObjects and sorts them alphabetically by their sort keys.
    /// </summary>
    public class ListItemContainer
    {
        private List<ListItemObject> _objects = new List<ListItemObject>();

        public ListItemContainer()
        {
            Ascending = true;
        }

        /// <summary>
        /// Sort direction used by SortData; true (A to Z) by default.
        /// </summary>
        public bool Ascending { get; set; }

        public List<ListItemObject> Objects
        {
            get { return _objects; }
        }

        public void AddData(ListItemObject item)
        {
            _objects.Add(item);
        }

        /// <summary>
        /// Sorts Objects by ListItemObject.GetSortValue(), culture-aware and ignoring case, in the
        /// Ascending direction. The sort is stable: entries with equal keys keep the order they
        /// were added in. Null entries go to the end.
        /// </summary>
        public void SortData()
        {
            CompareInfo compareInfo = CultureInfo.CurrentCulture.CompareInfo;
            IComparer<string> comparer = Comparer<string>.Create(
                (a, b) => compareInfo.Compare(a, b, CompareOptions.IgnoreCase));

            List<ListItemObject> items = _objects.Where(o => o != null).ToList();
            List<ListItemObject> nulls = _objects.Where(o => o == null).ToList();

            List<ListItemObject> sorted = Ascending
                ? items.OrderBy(o => o.GetSortValue(), comparer).ToList()
                : items.OrderByDescending(o => o.GetSortValue(), comparer).ToList();

            _objects.Clear();
            _objects.AddRange(sorted);
            _objects.AddRange(nulls);
        }
    }
}
