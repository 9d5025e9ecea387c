/*
 * Models an artist as a song group: a name plus the songs linked to it. The loading constructor
 * turns song ids into Song objects through a lookup map and registers the artist on each song. The
 * sort key is cached: GenerateSortableValue rebuilds it only when the name or the global
 * sort-ignore setting has changed since the last build. The static column list points at the
 * Artists and ArtistsSongs tables, with the same names that DatabaseCreator creates. CloneGroup
 * gives the copy its own sorted and shuffled lists but reuses the same Song objects.
 */
using System.Collections.Generic;
using System;

namespace SelbeVel
{
    public class Artist : SongGroup, IComparable<Artist>
    {
        public const int DB_TYPE = GROUP_ID_ARTIST;

        private string _name;

        /// <summary>
        /// These two fields record the inputs of the last sort-key build, and GenerateSortableValue
        /// compares against them. Because they start as "" and false, a first call with an empty
        /// name while sort-ignore is off keeps _sortableValue as "".
        /// </summary>
        private bool _lastSortIgnoreFlag;
        private string _sortableValue = "";
        private string _lastNonSortableValue = "";

        /// <summary>
        /// Within this class only CloneGroup calls this, and it sets every other field itself.
        /// </summary>
        private Artist(int id)
        {
            _id = id;
        }

        public Artist(int id, string name, List<int> songList, Dictionary<int, Song> songMapping) : base(id)
        {
            _name = name;
            // An id missing from songMapping is skipped. An exception while adding one song is
            // swallowed, so the remaining songs still load. Each song that is added also gets this
            // artist through AddArtist.
            foreach (int sid in songList) {
                try
                {
                    Song s;
                    if(songMapping.TryGetValue(sid, out s))
                    {
                        _songs.Add(s);
                        s.AddArtist(this);
                    }
                } catch(Exception ) { }
            }
            _songs.TrimExcess();
            GenerateSortableValue();
        }

        /// <summary>
        /// Unlike the loading constructor, this one does not call GenerateSortableValue, so the
        /// sort value stays "" until that is called.
        /// </summary>
        public Artist(int id, string name) : base(id)
        {
            _name = name;
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public int CompareTo(Artist other)
        {
            // Orders by the raw name with culture-sensitive string comparison, not by the cached
            // sort value. A null other.Name compares as smaller.
            return _name.CompareTo(other.Name);
        }

        public override string GroupName
        {
            get { return "artist"; }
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
            // Recompute only when the name or LibraryConfig.EnableSortIgnore differs from the
            // values cached at the last build. Renaming through Name or SetGroupValue takes effect
            // in sorting only after this runs again.
            if (!tmp.Equals(_lastNonSortableValue) || _lastSortIgnoreFlag != LibraryConfig.EnableSortIgnore)
            {
                _sortableValue = SortableBase.GetSortableValue(tmp);
                _lastNonSortableValue = tmp;
                _lastSortIgnoreFlag = LibraryConfig.EnableSortIgnore;
            }
        }

        public override string ToString()
        {
            return _name;
        }

        public static DbColumnList _dbList = new DbColumnList("Artists", "Name", "Id", "ArtistsSongs", "ArtistId", "SongId");

        public override DbColumnList DbList
        {
            get { return _dbList; }
        }

        public override int GroupId
        {
            get { return (int)SongGroupIds.ArtistId; }
        }

        public string SongsAsString
        {
            get
            {
                // Ids 3, 7 and 12 give "3,7,12". A single song with id 5 gives "5,", which is
                // trimmed to "5". No songs give "", and the trim is skipped.
                string b = "";
                foreach(Song s in _songs)
                {
                    b += s.Id.ToString() + ",";
                }
                if (b.Length > 1)
                    b = b.Remove(b.Length - 1);

                return b;
            }
        }

        public override SongGroup CloneGroup()
        {
            Artist art = new Artist(_id);
            art.Name = Name;
            art.Songs.AddRange(_songs);
            art.SortBy = _sortBy;
            art.Ascending = _ascending;
            art.CreationDate = _creationDate;
            art.LastModified = _lastModified;

            // New lists let the clone be reordered without touching this artist's order, though
            // the Song objects inside are shared.
            if (_sortedList != null)
                art.SortedList = new List<Song>(_sortedList);

            if (_shuffledList != null)
                art._shuffledList = new List<Song>(_shuffledList);

            // Copy sortable values to avoid recalculation
            art._sortableValue = _sortableValue;
            // Copying the cache inputs along with the key means the clone's next
            // GenerateSortableValue skips rebuilding when nothing has changed.
            art._lastNonSortableValue = _lastNonSortableValue;
            art._lastSortIgnoreFlag = _lastSortIgnoreFlag;

            return art;
        }
    }
}
