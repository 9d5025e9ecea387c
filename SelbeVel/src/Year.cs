/*
 * Represents one year as a named song group. The full constructor links songs to the year in both
 * directions using an id-to-song map. Sorting, display and the group value all use the name
 * string. CloneGroup copies the song list and any cached sorted or shuffled lists into a new Year.
 */
using System;
using System.Collections.Generic;

namespace SelbeVel
{
    public class Year : SongGroup, IComparable<Year>
    {
        public const int DB_TYPE = GROUP_ID_YEAR;

        /// <summary>
        /// Shared by every Year and returned through DbList.
        /// </summary>
        public static DbColumnList _dbList = new DbColumnList("Years", "Name", "Id", "YearsSongs", "YearId", "SongId");

        public string _name;

        /// <summary>
        /// Used only by CloneGroup. It chains to the base class's parameterless constructor and
        /// sets _id directly instead of going through base(id).
        /// </summary>
        private Year(int id)
        {
            _id = id;
        }

        public Year(int id, string name, List<int> songIds, SparseArray<Song> songMapping) :
            base(id)
        {
            _name = name;
            // Ids missing from songMapping are skipped without error. Each song that is found is
            // added to this group and also told about this year through AddYear, so each side
            // refers to the other.
            foreach (int songId in songIds)
            {
                Song s = null;
                if (songMapping.TryGetValue(songId, out s))
                {
                    _songs.Add(s);
                    s.AddYear(this);
                }
            }
            _songs.TrimExcess();
            // Runs after all songs are added. The two-argument constructor below does not call it.
            GenerateSortableValue();
        }

        public Year(int id, string name) :
            base(id)
        {
            _name = name;
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public int CompareTo(Year another)
        {
            // Uses string.CompareTo, which is culture-sensitive, so names compare as text, not as
            // numbers. For example, "1999" sorts before "999" because '1' comes before '9'.
            return _name.CompareTo(another._name);
        }

        public override string GroupName
        {
            get { return "year"; }
        }

        public override void SetGroupValue(string value)
        {
            _name = value;
        }

        public override string GetSortableValue()
        {
            return _name;
        }

        public override string GetNonSortableValue()
        {
            return _name;
        }
        public override string ToString()
        {
            return _name;
        }

       

        public override DbColumnList DbList
        {
            get { return _dbList; }
        }

        public override int GroupId
        {
            get { return 10; }
        }

        public override SongGroup CloneGroup()
        {
            // The new list holds the same Song objects, but AddYear is not called, so those songs
            // still point only to this Year.
            Year year = new Year(_id);
            year.Name = this.Name;
            year.Songs.AddRange(this._songs);
            year.SortBy = _sortBy;
            year.Ascending = _ascending;
            year.CreationDate = _creationDate;
            year.LastModified = _lastModified;
            // Cached lists are copied only when they exist, so a null cache stays null in the
            // clone.
            if (_sortedList != null)
            {
                year.SortedList = new List<Song>(this._sortedList);
            }
            if (_shuffledList != null)
            {
                year._shuffledList = new List<Song>(this._shuffledList);
            }

            return year;
        }
    }
}
