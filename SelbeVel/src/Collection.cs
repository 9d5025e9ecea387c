using System;
using System.Collections.Generic;

namespace SelbeVel
{
    /// <summary>
    /// A named collection of songs. Its rows are in the Collections table and its song links in
    /// CollectionSong. It keeps a cached sort key that is rebuilt only when the name or the
    /// sort-ignore setting changes.
    /// </summary>
    public class Collection : SongGroup, IComparable<Collection>
    {
        public const int DB_TYPE = GROUP_ID_COLLECTION;

        /// <summary>
        /// Maps this group to the Collections table and the CollectionSong link table.
        /// </summary>
        public static DbColumnList _dbList = new DbColumnList("Collections", "Name", "Id", "CollectionSong", "CollectionId", "SongId");

        private string _name;

        private bool _lastSortIgnoreFlag;
        private string _sortableValue = "";
        private string _lastNonSortableValue = "";

        /// <summary>
        /// Used only by CloneGroup, which copies every field itself.
        /// </summary>
        private Collection(int id) : base(id)
        {
        }

        /// <summary>
        /// A new, unsaved collection (id -1).
        /// </summary>
        public Collection(string name) : base(-1)
        {
            _name = name;
        }

        /// <summary>
        /// Loads a stored collection. Song ids missing from songMapping are skipped, and each added
        /// song is linked back to this collection.
        /// </summary>
        public Collection(int id, string name, List<int> songIds, Dictionary<int, Song> songMapping) : base(id)
        {
            _name = name;
            if (songIds != null && songMapping != null)
            {
                foreach (int sid in songIds)
                {
                    try
                    {
                        Song s;
                        if (songMapping.TryGetValue(sid, out s) && s != null)
                        {
                            _songs.Add(s);
                            s.AddCollection(this);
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

        public int CompareTo(Collection other)
        {
            // Ordinal culture comparison by name, like Artist; a null name throws.
            return _name.CompareTo(other.Name);
        }

        public override string ToString()
        {
            return _name;
        }

        public override string GroupName
        {
            get { return "collection"; }
        }

        public override int GroupId
        {
            get { return GROUP_ID_COLLECTION; }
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
            if (!tmp.Equals(_lastNonSortableValue) || _lastSortIgnoreFlag != LibraryConfig.EnableSortIgnore)
            {
                _sortableValue = SortableBase.GetSortableValue(tmp);
                _lastNonSortableValue = tmp;
                _lastSortIgnoreFlag = LibraryConfig.EnableSortIgnore;
            }
        }

        /// <summary>
        /// The song lists are new lists holding the same Song objects; the cached sort state is
        /// copied too.
        /// </summary>
        public override SongGroup CloneGroup()
        {
            Collection clone = new Collection(_id);
            clone._name = _name;
            clone._songs.AddRange(_songs);
            clone._sortBy = _sortBy;
            clone._ascending = _ascending;
            clone._creationDate = _creationDate;
            clone._lastModified = _lastModified;

            if (_sortedList != null)
            {
                clone._sortedList = new List<Song>(_sortedList);
            }

            if (_shuffledList != null)
            {
                clone._shuffledList = new List<Song>(_shuffledList);
            }

            clone._sortableValue = _sortableValue;
            clone._lastNonSortableValue = _lastNonSortableValue;
            clone._lastSortIgnoreFlag = _lastSortIgnoreFlag;

            return clone;
        }
    }
}
