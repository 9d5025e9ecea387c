/*
 * Represents a time signature as a song group, a named group of songs sorted and compared by that
 * name, plugged into SongGroup through the overridden name, value, database-column and clone
 * members.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace SelbeVel
{
    public class Signature : SongGroup, IComparable<Signature>
    {
        public const int DB_TYPE = GROUP_ID_SIGNATURE;

        public static string[] DEFAULT_SIGNATURES = { "2/2", "2/4", "3/4", "3/8", "4/4", "5/4", "5/8", "6/8", "7/8", "9/8", "12/8" };
        protected string _name;
        public static DbColumnList _dbList = new DbColumnList("Signature", "Name", "Id", "SignatureSongs", "SignatureId", "SongId");

        private Signature(int id)
        {
            _id = id;
        }

        /// <summary>
        /// Each id is looked up in songMapping; ids without a song are skipped, and each found song
        /// is added here and given this signature in return. The list is trimmed and the sortable
        /// value generated only after all songs are in.
        /// </summary>
        public Signature(int id, string name, List<int> songIds, Dictionary<int, Song> songMapping) : base(id)
        {
            _name = name;
            foreach (int sid in songIds)
            {
                Song song = null;
                if (songMapping.TryGetValue(sid, out song))
                {
                    _songs.Add(song);
                    song.AddSignature(this);
                }
            }
            _songs.TrimExcess();
            GenerateSortableValue();
        }

        public Signature(int id, string name) : base(id)
        {
            _name = name;
        }

        public Signature(int id, string name, Song song) : base(id, song)
        {
            _name = name;
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// Uses string.CompareTo, a culture-aware comparison, so "12/8" sorts before "2/2".
        /// </summary>
        public int CompareTo(Signature another)
        {
            return _name.CompareTo(another._name);
        }

        public override string ToString()
        {
            return _name;
        }

        public override string GetNonSortableValue()
        {
            return  _name;
        }

        public override string GetSortableValue()
        {
            return  _name;
        }

        public override string GroupName
        {
            get { return "signature"; }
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
                return 9;
            }
        }

        /// <summary>
        /// The copy gets its own song, sorted and shuffled lists holding the same Song objects, and
        /// takes over the sort field, direction and dates.
        /// </summary>
        public override SongGroup CloneGroup()
        {
            Signature sig = new Signature(_id);
            sig.Name = Name;
            sig.Songs.AddRange(_songs);
            sig.SortBy = _sortBy;
            sig.Ascending = _ascending;
            sig.CreationDate = _creationDate;
            sig.LastModified = _lastModified;
            if (_sortedList != null)
            {
                sig.SortedList = new List<Song>(_sortedList);
            }
            if (_shuffledList != null)
            {
                sig._shuffledList = new List<Song>(_shuffledList);
            }
            return sig;
        }
    }
}
