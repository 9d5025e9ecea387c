using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace SelbeVel
{
    /// <summary>
    /// Filters the library by a search text in a chosen field (title, artists, albums, ...). It
    /// drives a search box and a "search by" combo box found in (or added to) a host grid, keeps
    /// the search text and field in plain properties, and tells its listener when they change so
    /// the listener can call FilterSongs again.
    /// </summary>
    /// <remarks>
    /// The constructor touches no control, so the manager can be made on any thread
    /// (MobileSheetsCommonApp makes one while loading the library). FilterSongs works on the
    /// SearchText and SearchField properties only.
    /// </remarks>
    public class FilterManager
    {
        /// <summary>
        /// Told when the search text or the searched field has changed.
        /// </summary>
        public interface FilterListener
        {
            void FilterList();
        }

        // The fields a search can look in. The song fields use the SongFormatter numbers.
        public const int SEARCH_TITLE = SongFormatter.SONG_FIELD_TITLE;
        public const int SEARCH_ARTISTS = SongFormatter.SONG_FIELD_ARTISTS;
        public const int SEARCH_ALBUMS = SongFormatter.SONG_FIELD_ALBUMS;
        public const int SEARCH_GENRES = SongFormatter.SONG_FIELD_GENRES;
        public const int SEARCH_COMPOSERS = SongFormatter.SONG_FIELD_COMPOSERS;
        public const int SEARCH_SOURCE_TYPES = SongFormatter.SONG_FIELD_SOURCE_TYPES;
        public const int SEARCH_CUSTOM_GROUPS = SongFormatter.SONG_FIELD_CUSTOM_GROUPS;
        public const int SEARCH_KEYS = SongFormatter.SONG_FIELD_KEYS;
        public const int SEARCH_SIGNATURES = SongFormatter.SONG_FIELD_SIGNATURES;
        public const int SEARCH_CUSTOM = SongFormatter.SONG_FIELD_CUSTOM;
        public const int SEARCH_CUSTOM_2 = SongFormatter.SONG_FIELD_CUSTOM_2;
        public const int SEARCH_YEARS = SongFormatter.SONG_FIELD_YEARS;
        public const int SEARCH_COLLECTIONS = SongFormatter.SONG_FIELD_COLLECTIONS;
        public const int SEARCH_FILES = SongFormatter.SONG_FIELD_FILE_PATHS;
        public const int SEARCH_KEYWORDS = 100;
        /// <summary>
        /// Every field above, plus the formatted title and caption.
        /// </summary>
        public const int SEARCH_ALL_FIELDS = 101;

        /// <summary>
        /// The fields in the order the "search by" combo box offers them.
        /// </summary>
        public static readonly int[] SearchFields =
        {
            SEARCH_TITLE, SEARCH_ARTISTS, SEARCH_ALBUMS, SEARCH_GENRES, SEARCH_COMPOSERS, SEARCH_KEYS,
            SEARCH_SIGNATURES, SEARCH_SOURCE_TYPES, SEARCH_CUSTOM_GROUPS, SEARCH_COLLECTIONS, SEARCH_YEARS,
            SEARCH_KEYWORDS, SEARCH_CUSTOM, SEARCH_CUSTOM_2, SEARCH_FILES, SEARCH_ALL_FIELDS
        };

        private const string SearchByComboName = "searchByCombo";

        private LibraryDataManager _ldm;
        private SongFormatter _titleFormatter;
        private SongFormatter _captionFormatter;
        private string _searchText = "";
        private int _searchField = SEARCH_TITLE;

        // The controls exist only once Initialize was given a host grid.
        private bool _hasControls;
        private SearchTextBox _searchBox;
        private ComboBox _searchByCombo;
        private AutoCompleteManager _autoComplete;
        private bool _updatingControls;

        public FilterManager()
        {
        }

        public FilterListener Listener { get; set; }

        public LibraryDataManager Ldm
        {
            get { return _ldm; }
            set { _ldm = value; }
        }

        /// <summary>
        /// The text searched for; set by the search box. Setting it here does not update the box
        /// or tell the listener; UpdateControls(false) shows it.
        /// </summary>
        public string SearchText
        {
            get { return _searchText; }
            set { _searchText = value ?? ""; }
        }

        /// <summary>
        /// One of the SEARCH_* fields; set by the "search by" combo box.
        /// </summary>
        public int SearchField
        {
            get { return _searchField; }
            set { _searchField = value; }
        }

        public bool IsFiltering
        {
            get { return SplitTerms(_searchText).Length > 0; }
        }

        #region Filtering

        /// <summary>
        /// Returns, in their order, the songs whose chosen field holds every word of the search
        /// text, ignoring case and accents. An empty search text keeps every song.
        /// </summary>
        /// <param name="songs">The songs to filter; the list itself is not changed.</param>
        /// <param name="ignoreSearchText">True returns every song, whatever the search text.</param>
        /// <param name="searchAllFields">True looks in every field instead of the chosen one.</param>
        public List<Song> FilterSongs(List<Song> songs, bool ignoreSearchText, bool searchAllFields)
        {
            List<Song> result = new List<Song>();
            if (songs == null)
                return result;

            string[] terms = ignoreSearchText ? new string[0] : SplitTerms(_searchText);
            int field = searchAllFields ? SEARCH_ALL_FIELDS : _searchField;

            foreach (Song song in songs.ToArray())
            {
                if (song != null && Matches(song, field, terms, _titleFormatter, _captionFormatter))
                    result.Add(song);
            }
            return result;
        }

        /// <summary>
        /// The words of a search text, split at white space.
        /// </summary>
        public static string[] SplitTerms(string text)
        {
            if (string.IsNullOrEmpty(text))
                return new string[0];
            return text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// True when every term is found in the song's values for the field.
        /// </summary>
        public static bool Matches(Song song, int field, string[] terms, SongFormatter title, SongFormatter caption)
        {
            if (terms == null || terms.Length == 0)
                return true;

            string values = string.Join("\n", GetFieldValues(song, field, title, caption));
            CompareInfo compare = CultureInfo.CurrentCulture.CompareInfo;
            foreach (string term in terms)
            {
                if (compare.IndexOf(values, term, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) < 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The texts a search in the field looks at for one song: a group field gives the names
        /// of the song's groups, the title gives the title and the formatted title.
        /// </summary>
        public static List<string> GetFieldValues(Song song, int field, SongFormatter title, SongFormatter caption)
        {
            List<string> values = new List<string>();
            switch (field)
            {
                case SEARCH_TITLE:
                    values.Add(song.Title);
                    if (title != null)
                    {
                        string formatted = title.FormatSong(song);
                        if (formatted.Length > 0 && formatted != song.Title)
                            values.Add(formatted);
                    }
                    break;
                case SEARCH_ARTISTS:
                    AddNames(values, song.Artists);
                    break;
                case SEARCH_ALBUMS:
                    AddNames(values, song.Albums);
                    break;
                case SEARCH_GENRES:
                    AddNames(values, song.Genres);
                    break;
                case SEARCH_COMPOSERS:
                    AddNames(values, song.Composers);
                    break;
                case SEARCH_SOURCE_TYPES:
                    AddNames(values, song.SourceTypes);
                    break;
                case SEARCH_CUSTOM_GROUPS:
                    AddNames(values, song.CustomGroups);
                    break;
                case SEARCH_KEYS:
                    AddNames(values, song.Keys);
                    break;
                case SEARCH_SIGNATURES:
                    AddNames(values, song.Signatures);
                    break;
                case SEARCH_YEARS:
                    AddNames(values, song.Years);
                    break;
                case SEARCH_COLLECTIONS:
                    AddNames(values, song.Collections);
                    break;
                case SEARCH_KEYWORDS:
                    values.Add(song.Keywords);
                    break;
                case SEARCH_CUSTOM:
                    values.Add(song.Custom);
                    break;
                case SEARCH_CUSTOM_2:
                    values.Add(song.Custom2);
                    break;
                case SEARCH_FILES:
                    foreach (SongFile file in song.Files)
                    {
                        if (file != null)
                            values.Add(file.Path);
                    }
                    break;
                case SEARCH_ALL_FIELDS:
                    foreach (int f in SearchFields)
                    {
                        if (f != SEARCH_ALL_FIELDS)
                            values.AddRange(GetFieldValues(song, f, title, caption));
                    }
                    if (caption != null)
                        values.Add(caption.FormatSong(song));
                    break;
            }
            values.RemoveAll(v => string.IsNullOrEmpty(v));
            return values;
        }

        private static void AddNames<T>(List<string> values, T[] groups) where T : SongGroup
        {
            if (groups == null)
                return;
            foreach (T group in groups)
            {
                if (group != null)
                    values.Add(group.ToString());
            }
        }

        /// <summary>
        /// The existing names the search box suggests for a field: the library's groups of that
        /// kind, or the song titles. Other fields suggest nothing.
        /// </summary>
        public static List<string> GetSuggestions(LibraryDataManager ldm, int field)
        {
            List<string> names = new List<string>();
            if (ldm == null)
                return names;

            switch (field)
            {
                case SEARCH_TITLE:
                    foreach (Song song in ldm.Songs.ToArray())
                        names.Add(song.Title);
                    names.Sort(StringComparer.CurrentCultureIgnoreCase);
                    break;
                case SEARCH_ARTISTS:
                    AddGroupNames(names, ldm.Artists);
                    break;
                case SEARCH_ALBUMS:
                    AddGroupNames(names, ldm.Albums);
                    break;
                case SEARCH_GENRES:
                    AddGroupNames(names, ldm.Genres);
                    break;
                case SEARCH_COMPOSERS:
                    AddGroupNames(names, ldm.Composers);
                    break;
                case SEARCH_SOURCE_TYPES:
                    AddGroupNames(names, ldm.SourceTypes);
                    break;
                case SEARCH_CUSTOM_GROUPS:
                    AddGroupNames(names, ldm.CustomGroups);
                    break;
                case SEARCH_KEYS:
                    AddGroupNames(names, ldm.Keys);
                    break;
                case SEARCH_SIGNATURES:
                    AddGroupNames(names, ldm.Signatures);
                    break;
                case SEARCH_YEARS:
                    AddGroupNames(names, ldm.Years);
                    break;
                case SEARCH_COLLECTIONS:
                    AddGroupNames(names, ldm.Collections);
                    break;
            }
            return names;
        }

        private static void AddGroupNames<T>(List<string> names, List<T> groups) where T : SongGroup
        {
            foreach (T group in groups.ToArray())
                names.Add(group.ToString());
        }

        /// <summary>
        /// The label the "search by" combo box shows for a field.
        /// </summary>
        public static string GetFieldName(int field)
        {
            switch (field)
            {
                case SEARCH_TITLE: return "Title";
                case SEARCH_ARTISTS: return Properties.Resources.Artists;
                case SEARCH_ALBUMS: return Properties.Resources.Albums;
                case SEARCH_GENRES: return Properties.Resources.Genres;
                case SEARCH_COMPOSERS: return Properties.Resources.Composers;
                case SEARCH_SOURCE_TYPES: return Properties.Resources.SourceTypes;
                case SEARCH_CUSTOM_GROUPS:
                    return string.IsNullOrEmpty(LibraryConfig.CustomGroupName) ? Properties.Resources.CustomGroups : LibraryConfig.CustomGroupName;
                case SEARCH_KEYS: return Properties.Resources.Keys;
                case SEARCH_SIGNATURES: return Properties.Resources.Signatures;
                case SEARCH_YEARS: return Properties.Resources.Years;
                case SEARCH_COLLECTIONS: return Properties.Resources.Collections;
                case SEARCH_KEYWORDS: return "Keywords";
                case SEARCH_CUSTOM: return "Custom";
                case SEARCH_CUSTOM_2: return "Custom 2";
                case SEARCH_FILES: return "Files";
                case SEARCH_ALL_FIELDS: return "All Fields";
                default: return "";
            }
        }

        #endregion

        #region Controls

        /// <summary>
        /// Takes the library and formatters, then finds in the host grid the search box
        /// (a SearchTextBox) and the "search by" combo box (named searchByCombo, or the combo box
        /// beside the search box), adding them to the grid's first row when they are missing.
        /// </summary>
        public void Initialize(LibraryDataManager ldm, Grid host, SongFormatter title, SongFormatter caption)
        {
            _ldm = ldm;
            _titleFormatter = title;
            _captionFormatter = caption;

            if (host != null)
            {
                AttachControls(host);
                _hasControls = true;
                RefreshControls();
            }
        }

        /// <summary>
        /// Refreshes the combo box labels (the custom group may have been renamed) and shows the
        /// current search in the controls. With resetSearch the search text is cleared and the
        /// field goes back to the title, and the listener is told if that changed the filter.
        /// The suggestions are read from the library as the user types, so new groups need no
        /// refresh.
        /// </summary>
        public void UpdateControls(bool resetSearch)
        {
            bool changed = false;
            if (resetSearch)
            {
                // Without a search text the field alone filters nothing.
                changed = _searchText.Length > 0;
                _searchText = "";
                _searchField = SEARCH_TITLE;
            }

            if (_hasControls)
                RefreshControls();

            if (changed)
                NotifyListener();
        }

        protected void NotifyListener()
        {
            FilterListener listener = Listener;
            if (listener != null)
                listener.FilterList();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AttachControls(Grid host)
        {
            _searchBox = FindSearchBox(host);
            _searchByCombo = host.FindName(SearchByComboName) as ComboBox;

            if (_searchBox == null)
            {
                // The grid has no search box: a row of box, label and combo box is added.
                _searchBox = new SearchTextBox();
                _searchBox.Width = 200;
                StackPanel panel = new StackPanel();
                panel.Orientation = Orientation.Horizontal;
                panel.Margin = new Thickness(4);
                panel.Children.Add(_searchBox);
                if (_searchByCombo == null)
                {
                    TextBlock label = new TextBlock();
                    label.Text = "By:";
                    label.Margin = new Thickness(8, 0, 4, 0);
                    label.VerticalAlignment = VerticalAlignment.Center;
                    panel.Children.Add(label);
                    _searchByCombo = new ComboBox();
                    _searchByCombo.Width = 120;
                    panel.Children.Add(_searchByCombo);
                }
                Grid.SetRow(panel, 0);
                Grid.SetColumn(panel, Math.Max(0, host.ColumnDefinitions.Count - 1));
                host.Children.Add(panel);
            }
            else if (_searchByCombo == null)
            {
                // The combo box beside the search box, or a new one after it.
                Panel parent = _searchBox.Parent as Panel;
                if (parent != null)
                {
                    foreach (UIElement child in parent.Children)
                    {
                        if (child is ComboBox)
                        {
                            _searchByCombo = (ComboBox)child;
                            break;
                        }
                    }
                    if (_searchByCombo == null)
                    {
                        _searchByCombo = new ComboBox();
                        _searchByCombo.Width = 120;
                        parent.Children.Insert(parent.Children.IndexOf(_searchBox) + 1, _searchByCombo);
                    }
                }
            }

            // Filtering a large library at every key press is slow, so unless the page chose a
            // mode the search waits for a short pause in typing.
            if (_searchBox.ReadLocalValue(SearchTextBox.SearchModeProperty) == DependencyProperty.UnsetValue)
            {
                _searchBox.SearchMode = SearchMode.Delayed;
                _searchBox.SearchEventTimeDelay = TimeSpan.FromMilliseconds(300);
            }
            _searchBox.Search += SearchBox_Search;

            _autoComplete = new AutoCompleteManager(_searchBox);
            _autoComplete.DataProvider = new LibraryNamesProvider(this);
            _autoComplete.OnListItemSelected += (sender, e) => _searchBox.RaiseSearchEvent();

            if (_searchByCombo != null)
                _searchByCombo.SelectionChanged += SearchByCombo_SelectionChanged;
        }

        private static SearchTextBox FindSearchBox(DependencyObject parent)
        {
            foreach (object child in LogicalTreeHelper.GetChildren(parent))
            {
                DependencyObject element = child as DependencyObject;
                if (element == null)
                    continue;
                SearchTextBox found = element as SearchTextBox ?? FindSearchBox(element);
                if (found != null)
                    return found;
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RefreshControls()
        {
            if (!_searchBox.Dispatcher.CheckAccess())
            {
                _searchBox.Dispatcher.Invoke(new Action(RefreshControls));
                return;
            }

            _updatingControls = true;
            try
            {
                if (_searchByCombo != null)
                {
                    _searchByCombo.Items.Clear();
                    foreach (int field in SearchFields)
                        _searchByCombo.Items.Add(GetFieldName(field));
                    _searchByCombo.SelectedIndex = Math.Max(0, Array.IndexOf(SearchFields, _searchField));
                }
                if (_searchBox.Text != _searchText)
                {
                    _searchBox.Text = _searchText;
                    _searchBox.RaiseSearchEvent();
                }
            }
            finally
            {
                _updatingControls = false;
            }
        }

        private void SearchBox_Search(object sender, RoutedEventArgs e)
        {
            if (_updatingControls)
                return;

            string text = _searchBox.Text;
            if (text != _searchText)
            {
                _searchText = text;
                NotifyListener();
            }
        }

        private void SearchByCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int index = _searchByCombo.SelectedIndex;
            if (_updatingControls || index < 0 || index >= SearchFields.Length)
                return;

            int field = SearchFields[index];
            if (field != _searchField)
            {
                _searchField = field;
                // Another field changes the result only when there is something to search for.
                if (IsFiltering)
                    NotifyListener();
            }
        }

        /// <summary>
        /// Suggests names of the field being searched, read from the library at each query.
        /// </summary>
        private class LibraryNamesProvider : IAutoCompleteDataProvider
        {
            private readonly FilterManager _owner;

            public LibraryNamesProvider(FilterManager owner)
            {
                _owner = owner;
            }

            public IEnumerable<string> GetItems(string textPattern)
            {
                if (string.IsNullOrEmpty(textPattern))
                    return new List<string>();
                return new SimpleStaticDataProvider(GetSuggestions(_owner._ldm, _owner._searchField)).GetItems(textPattern);
            }
        }

        #endregion
    }
}
