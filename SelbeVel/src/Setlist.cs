using System;
using System.Collections.Generic;

namespace SelbeVel
{
    /// <summary>
    /// A named, ordered list of songs that is played page by page. Its rows are in the Setlists
    /// table and its song links in SetlistSong, in link order. Unlike the other groups, the same
    /// song may appear more than once, and the setlist remembers the last page and song that was
    /// shown. Per-song notes are read on demand into SongNotesMap.
    /// </summary>
    public class Setlist : SongGroup, IComparable<Setlist>
    {
        public const int DB_TYPE = GROUP_ID_SETLIST;

        /// <summary>
        /// Maps this group to the Setlists table and the SetlistSong link table.
        /// </summary>
        public static DbColumnList _dbList = new DbColumnList("Setlists", "Name", "Id", "SetlistSong", "SetlistId", "SongId");

        private string _name;
        private int _lastPage;
        private int _lastSong;

        /// <summary>
        /// Sum of the songs' page counts, set by CalculateTotalPages; -1 until first calculated.
        /// </summary>
        private int _totalPages = -1;

        /// <summary>
        /// Notes per song id. Null until DatabaseManager.ReadSetlistNotes has run for this setlist.
        /// </summary>
        private SparseArray<SetlistSongNotes> _songNotesMap;

        private bool _lastSortIgnoreFlag;
        private string _sortableValue = "";
        private string _lastNonSortableValue = "";

        /// <summary>
        /// Used only by CloneSetlist, which copies every field itself.
        /// </summary>
        private Setlist(int id) : base(id)
        {
        }

        /// <summary>
        /// A new, unsaved setlist (id -1) in manual order, which is how AddSetlist stores it
        /// (SortBy 0).
        /// </summary>
        public Setlist(string name) : base(-1)
        {
            _name = name;
            _sortBy = SORT_GROUP_MANUAL;
        }

        /// <summary>
        /// Loads a stored setlist. Song ids missing from songMapping are skipped; duplicates are
        /// kept, because a setlist may hold the same song more than once.
        /// </summary>
        public Setlist(int id, string name, List<int> songIds, Dictionary<int, Song> songMapping, int sortBy) : base(id)
        {
            _name = name;
            _sortBy = sortBy;

            if (songIds != null && songMapping != null)
            {
                foreach (int songId in songIds)
                {
                    try
                    {
                        Song song;
                        if (songMapping.TryGetValue(songId, out song) && song != null)
                        {
                            _songs.Add(song);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            _songs.TrimExcess();
            GenerateSortableValue();
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// The absolute page last shown (column LastPage).
        /// </summary>
        public int LastPage
        {
            get { return _lastPage; }
            set { _lastPage = value; }
        }

        /// <summary>
        /// The index of the song last shown (column LastIndex).
        /// </summary>
        public int LastSong
        {
            get { return _lastSong; }
            set { _lastSong = value; }
        }

        public SparseArray<SetlistSongNotes> SongNotesMap
        {
            get { return _songNotesMap; }
            set { _songNotesMap = value; }
        }

        public override bool AllowsDuplicateSongs => true;

        #region Paging

        /// <summary>
        /// Total pages of all songs, from the last CalculateTotalPages call. It is calculated on
        /// first use if that has not happened yet.
        /// </summary>
        public int TotalPages
        {
            get
            {
                if (_totalPages < 0)
                {
                    CalculateTotalPages();
                }

                return _totalPages;
            }
        }

        /// <summary>
        /// Sums the page counts of the songs in their current order. It must be called again
        /// after songs are added or removed or their page counts change.
        /// </summary>
        public void CalculateTotalPages()
        {
            int total = 0;
            foreach (Song song in _songs)
            {
                if (song != null)
                {
                    total += song.TotalPages;
                }
            }

            _totalPages = total;
        }

        /// <summary>
        /// The song at songIndex, or null when the index is out of range.
        /// </summary>
        public Song GetSong(int songIndex)
        {
            if (songIndex < 0 || songIndex >= _songs.Count)
            {
                return null;
            }

            return _songs[songIndex];
        }

        /// <summary>
        /// The absolute page at which the song at songIndex starts, that is the total pages of
        /// the songs before it. For songs of 2 and 3 pages, song 1 starts at page 2. An index past
        /// the end gives the total page count; a negative index gives 0.
        /// </summary>
        public int GetFirstPageForSong(int songIndex)
        {
            int page = 0;
            int count = Math.Min(songIndex, _songs.Count);
            for (int i = 0; i < count; i++)
            {
                Song song = _songs[i];
                if (song != null)
                {
                    page += song.TotalPages;
                }
            }

            return page;
        }

        /// <summary>
        /// Converts an absolute setlist page to the page within its song. For songs of 2 and 3
        /// pages, absolute page 3 is page 1 of the second song. Returns -1 for a page outside the
        /// setlist.
        /// </summary>
        public int GetRelativePage(int absolutePage)
        {
            if (absolutePage < 0)
            {
                return -1;
            }

            int firstPage = 0;
            foreach (Song song in _songs)
            {
                if (song == null)
                {
                    continue;
                }

                int pages = song.TotalPages;
                if (absolutePage < firstPage + pages)
                {
                    return absolutePage - firstPage;
                }

                firstPage += pages;
            }

            return -1;
        }

        #endregion

        public int CompareTo(Setlist other)
        {
            // Ordinal culture comparison by name, like the other groups; a null name throws.
            return _name.CompareTo(other.Name);
        }

        public override string ToString()
        {
            return _name;
        }

        public override string GroupName
        {
            get { return "setlist"; }
        }

        public override int GroupId
        {
            get { return GROUP_ID_SETLIST; }
        }

        public override DbColumnList DbList
        {
            get { return _dbList; }
        }

        public override void SetGroupValue(string value)
        {
            _name = value;
        }

        public override string GetSortableValue()
        {
            return _sortableValue;
        }

        public override void SetSortableValue(string value)
        {
            _sortableValue = value;
        }

        public override string GetNonSortableValue()
        {
            return _name;
        }

        public override void GenerateSortableValue()
        {
            string tmp = GetNonSortableValue();
            // Rebuilds only when the name or LibraryConfig.EnableSortIgnore has changed since the
            // last build.
            if (!tmp.Equals(_lastNonSortableValue) || _lastSortIgnoreFlag != LibraryConfig.EnableSortIgnore)
            {
                _sortableValue = SortableBase.GetSortableValue(tmp);
                _lastNonSortableValue = tmp;
                _lastSortIgnoreFlag = LibraryConfig.EnableSortIgnore;
            }
        }

        /// <summary>
        /// Copies the setlist. The song lists are new lists holding the same Song objects, so the
        /// copy can be reordered (SetlistController replaces its Songs with the sorted list)
        /// without touching the original. The notes map is a new map holding the same notes.
        /// </summary>
        public Setlist CloneSetlist()
        {
            Setlist clone = new Setlist(_id);
            clone._name = _name;
            clone._songs.AddRange(_songs);
            clone._sortBy = _sortBy;
            clone._ascending = _ascending;
            clone._creationDate = _creationDate;
            clone._lastModified = _lastModified;
            clone._lastPage = _lastPage;
            clone._lastSong = _lastSong;
            clone._totalPages = _totalPages;

            if (_sortedList != null)
            {
                clone._sortedList = new List<Song>(_sortedList);
            }

            if (_shuffledList != null)
            {
                clone._shuffledList = new List<Song>(_shuffledList);
            }

            if (_songNotesMap != null)
            {
                clone._songNotesMap = new SparseArray<SetlistSongNotes>(_songNotesMap);
            }

            clone._sortableValue = _sortableValue;
            clone._lastNonSortableValue = _lastNonSortableValue;
            clone._lastSortIgnoreFlag = _lastSortIgnoreFlag;

            return clone;
        }

        public override SongGroup CloneGroup()
        {
            return CloneSetlist();
        }
    }
}
