/*
 * A song group keyed by a genre type string, stored through the Genres and GenresSongs tables
 * named in _dbList. The list-based constructor looks up song ids and links each song it finds back
 * to the genre. CloneGroup uses the private id-only constructor to build a copy that shares the
 * Song objects but owns its own sorted and shuffled lists. Sorting, display and the group value
 * all read the same _type.
 */
using System;
using System.Collections.Generic;

namespace SelbeVel
{
    public class Genre : SongGroup, IComparable<Genre>
    {
        public const int DB_TYPE = GROUP_ID_GENRE;

        public static DbColumnList _dbList = new DbColumnList("Genres", "Type", "Id", "GenresSongs", "GenreId", "SongId");

        public string _type;

        private Genre(int id)
        {
            _id = id;
        }

        public Genre(int id, string type, List<int> songIds, Dictionary<int, Song> songMapping)
            : base(id)
        {
            _type = type;

            // Ids missing from songMapping are skipped silently. Each song found is added here and
            // also told about this genre through AddGenre, so the link runs both ways.
            foreach (int songId in songIds)
            {
                Song song = null;
                if (songMapping.TryGetValue(songId, out song))
                {
                    _songs.Add(song);
                    song.AddGenre(this);
                }
            }

            // Releases unused list capacity, since the song list is complete at this point.
            _songs.TrimExcess();

            GenerateSortableValue();
        }

        public Genre(int id, string type)
            : base(id)
        {
            _type = type;
            GenerateSortableValue();
        }

        public Genre(int id, string type, Song song)
            : base(id, song)
        {
            _type = type;
            GenerateSortableValue();
        }

        /// <summary>
        /// Uses string.CompareTo, which compares by culture; a null argument throws
        /// NullReferenceException.
        /// </summary>
        public int CompareTo(Genre another)
        {
            return _type.CompareTo(another._type);
        }

        public override string GroupName
        {
            get { return "genre"; }
        }

        public override void SetGroupValue(string value)
        {
            _type = value;
        }

        public override string GetSortableValue()
        {
            return _type;
        }

        public override string GetNonSortableValue()
        {
            return _type;
        }

        public override DbColumnList DbList
        {
            get { return _dbList; }
        }

        public override int GroupId
        {
            get
            {
                return 4;
            }
        }

        public override string ToString()
        {
            return _type;
        }

        public string Type
        {
            get { return _type; }
            set { _type = value; }
        }

        /// <summary>
        /// Creates a copy of this SongGroup with a copy of the Songs list.
        /// </summary>
        public override SongGroup CloneGroup()
        {
            // The private constructor sets only _id, and the fields below complete the copy. The
            // clone's Songs holds the same Song instances, and those songs are not told about the
            // clone through AddGenre.
            Genre clone = new Genre(_id);

            clone.Type = _type;
            clone.Songs.AddRange(_songs);
            clone.SortBy = _sortBy;
            clone.Ascending = _ascending;
            clone.CreationDate = _creationDate;
            clone.LastModified = _lastModified;

            // Explicit copy of lists since we want copies not references to the original.
            if (_sortedList != null)
                clone.SortedList = new List<Song>(_sortedList);

            if (_shuffledList != null)
                clone._shuffledList = new List<Song>(_shuffledList);

            return clone;
        }
    }
}
