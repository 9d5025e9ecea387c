/*
 * A song group keyed by a source type string, whose storage description is the static _dbList
 * shared by every instance. The loading constructor links each listed song both ways, adding the
 * song to the group and the group to the song. CloneGroup copies the song, sorted and shuffled
 * lists into new lists, so the duplicate can be reordered without touching the original.
 */
using System;
using System.Collections.Generic;

namespace SelbeVel
{
	public class SourceType : SongGroup,IComparable<SourceType>
	{
		public const int DB_TYPE = GROUP_ID_SRC_TYPE;

		public string _type;

		private SourceType(int id)
		{
			_id = id;
		}

		public SourceType(int id, string type, List<int> songIds, Dictionary<int, Song> songMapping) : base(id)
		{
			_type = type;

			// Ids missing from songMapping are skipped without error.
			foreach (int songId in songIds)
			{
				Song song = null;
				if (songMapping.TryGetValue(songId, out song))
				{
					_songs.Add(song);
					song.AddSourceType(this);
				}
			}

			_songs.TrimExcess();
			GenerateSortableValue();
		}

		public SourceType(int id, string type) : base(id)
		{
			_type = type;
		}

		public SourceType(int id, string type, Song song) : base( id, song )
		{
			_type = type;
		}

		/// <summary>
		/// Orders by type string using the current culture's string comparison.
		/// </summary>
		public int CompareTo(SourceType another)
		{
			return _type.CompareTo(another._type);
		}

		public string Type
		{
			get { return _type; }
			set { _type = value; }
		}

		public override string ToString()
		{
			return _type;
		}

		public override string GetNonSortableValue()
		{
			return _type;
		}

		public override string GetSortableValue()
		{
			return _type;
		}

		public override string GroupName => "source";

		public override void SetGroupValue(string value)
		{
			_type = value;
		}

		public static DbColumnList _dbList = new DbColumnList("SourceType", "Type", "Id", "SourceTypeSongs", "SourceTypeId", "SongId");

		public override DbColumnList DbList => _dbList;

		public override int GroupId => GROUP_ID_SRC_TYPE;

		public override SongGroup CloneGroup()
		{
			// The private constructor sets only the id, so the clone starts with an empty song
			// list that the next lines fill. The songs themselves are shared, not copied, and they
			// are not linked back to the clone.
			SourceType dup = new SourceType(_id);
			dup.Type = Type;
			dup.Songs.AddRange(_songs);
			dup.SortBy = SortBy;
			dup.Ascending = Ascending;
			dup.CreationDate = CreationDate;
			dup.LastModified = LastModified;
			if (_sortedList != null)
			{
				dup.SortedList = new List<Song>(_sortedList);
			}
			if (_shuffledList != null)
			{
				dup._shuffledList = new List<Song>(_shuffledList);
			}

			return dup;
		}
	}
}
