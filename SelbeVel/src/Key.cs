/*
 * A song group for a musical key, named with a string such as "C#m" and stored through the Key and
 * KeySongs tables in _dbList. The name serves as the display text, the sort value, the comparison
 * value and the GroupName. Renaming through SetGroupValue or Name therefore changes all of them at
 * once. CloneGroup builds a copy that shares the Song objects but owns separate sorted and
 * shuffled lists.
 */
using System;
using System.Collections.Generic;

namespace SelbeVel
{
    public class Key : SongGroup, IComparable<Key>
    {
        public const int DB_TYPE = GROUP_ID_KEY;

        /// <summary>
        /// 34 entries: each of 17 roots, followed by its minor form with an "m" suffix. The roots
        /// include both sharp and flat spellings of the same pitch, such as C# and Db.
        /// </summary>
        public static string[] DEFAULT_KEYS = { "C", "Cm", "C#", "C#m", "Db", "Dbm", "D", "Dm", "D#", "D#m", "Eb", "Ebm",
                                                "E", "Em", "F", "Fm", "F#", "F#m", "Gb", "Gbm", "G", "Gm", "G#", "G#m",
                                                "Ab", "Abm", "A", "Am", "A#", "A#m", "Bb", "Bbm", "B", "Bm" };

        public static DbColumnList _dbList = new DbColumnList("Key", "Name", "Id", "KeySongs", "KeyId", "SongId");

        public string _name;

        private Key(int id)
        {
            _id = id;
        }

        public Key(int id, string name)
            : base(id)
        {
            _name = name;
            GenerateSortableValue();
        }

        public Key(int id, string name, Song song)
            : base(id, song)
        {
            _name = name;
            GenerateSortableValue();
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public int CompareTo(Key another)
        {
            return _name.CompareTo(another._name);
        }

        public override string ToString()
        {
            return _name;
        }
        
        public override string GetNonSortableValue()
        {
            return _name;
        }

        public override string GetSortableValue()
        {
            return _name;
        }
        
        public override string GroupName
        {
            // Unlike Genre, which returns a fixed label, a Key's group name is its own name.
            get { return _name; }
        }

        public override void SetGroupValue(string value)
        {
            _name = value;
        }
        
        public override DbColumnList DbList
        {
            get { return _dbList; }
        }

        public override int GroupId
        {
            get
            {
                return 5;
            }
        }

        /// <summary>
        /// Creates a copy of this SongGroup with a copy of the Songs list.
        /// </summary>
        public override SongGroup CloneGroup()
        {
            // The private constructor sets only _id, and the fields copied below complete the
            // clone. The clone's Songs list refers to the same Song objects as this key.
            Key clone = new Key(_id);

            clone.Name = Name;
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
