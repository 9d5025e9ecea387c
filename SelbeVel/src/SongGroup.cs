/*
 * Keeps an ordered group of songs together with two derived views, a sorted list and a shuffled
 * list, and picks which view to hand out from the group's sort mode. The sorted list is built
 * lazily by the Sort methods, which wrap each song in a ListItemObject carrying its formatted
 * title and then order the items in a ListItemContainer or with a comparison. The shuffled list is
 * filled by Shuffle and then kept in step with later adds and removes. GetSongs returns the sorted
 * list as it stands, even when it is null, so callers that need a ready list go through
 * GetSongListCopy or CreateSortedList first. SortableBase supplies cached sortable titles, with a
 * leading parenthesised section, ignore words and a leading apostrophe stripped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SelbeVel
{
	public abstract class SongGroup : Sortable
	{
		public const int GROUP_ID_SETLIST = 0;
		public const int GROUP_ID_COLLECTION = 1;
		public const int GROUP_ID_ARTIST = 2;
		public const int GROUP_ID_ALBUM = 3;
		public const int GROUP_ID_GENRE = 4;
		public const int GROUP_ID_KEY = 5;
		public const int GROUP_ID_SRC_TYPE = 6;
		public const int GROUP_ID_CUSTOM_GROUP = 7;
		public const int GROUP_ID_COMPOSER = 8;
		public const int GROUP_ID_SIGNATURE = 9;
		public const int GROUP_ID_YEAR = 10;

		// Group type codes passed to LibraryDataManager (AddNewGroup, FindSongGroup, CheckNewGroup).
		// They are the group ids, so a group's GroupId can be passed as its type.
		public const int GROUP_TYPE_SETLISTS = GROUP_ID_SETLIST;
		public const int GROUP_TYPE_COLLECTIONS = GROUP_ID_COLLECTION;
		public const int GROUP_TYPE_ARTISTS = GROUP_ID_ARTIST;
		public const int GROUP_TYPE_ALBUMS = GROUP_ID_ALBUM;
		public const int GROUP_TYPE_GENRES = GROUP_ID_GENRE;
		public const int GROUP_TYPE_KEYS = GROUP_ID_KEY;
		public const int GROUP_TYPE_SOURCE_TYPES = GROUP_ID_SRC_TYPE;
		public const int GROUP_TYPE_CUSTOM_GROUPS = GROUP_ID_CUSTOM_GROUP;
		public const int GROUP_TYPE_COMPOSERS = GROUP_ID_COMPOSER;
		public const int GROUP_TYPE_SIGNATURES = GROUP_ID_SIGNATURE;
		public const int GROUP_TYPE_YEARS = GROUP_ID_YEAR;

		public long _creationDate;
		public long _lastModified;

		public const int SORT_GROUP_MANUAL = 0;
		public const int SORT_GROUP_ALPHA = 1;
		public const int SORT_GROUP_SHUFFLE = 2;
		public const int SORT_GROUP_DATE_CREATED = 3;
		public const int SORT_GROUP_LAST_MODIFIED = 4;
		public const int SORT_GROUP_NUMERICALLY = 5;

		protected int _id = -1;
		protected List<Song> _songs = new List<Song>();
		/// <summary>
		/// Null until a Sort method builds it; the add, remove and swap methods leave it untouched,
		/// so it reflects the songs as they were at the last sort.
		/// </summary>
		public List<Song> _sortedList;
		/// <summary>
		/// Null until Shuffle runs; once it exists, added songs are appended to its end and removed
		/// songs are taken out, so it holds the same songs with late additions at the end.
		/// </summary>
		public List<Song> _shuffledList;
		public int _sortBy = SORT_GROUP_ALPHA;
		public bool _ascending = true;

		public SongGroup()
		{
		}

		public SongGroup(int id)
		{
			_id = id;
		}

		public SongGroup(int id, Song song)
		{
			_id = id;
			_songs.Add(song);
		}

		public abstract string GroupName
		{
			get;
		}

		public abstract int GroupId
		{
			get;
		}

		public abstract DbColumnList DbList
		{
			get;
		}

		public virtual int Id
		{
			get { return _id; }
			set { _id = value; }
		}

		public List<Song> Songs
		{
			get { return _songs; }
			set { _songs = value;  }
		}

		public string Value => GetSortableValue();

		public virtual bool AddSong(Song song)
		{
			if (song == null)
			{
				return false;
			}

			_songs.Add(song);
			_shuffledList?.Add(song);

			return true;
		}

		/// <summary>
		/// A position at or past the end appends; the shuffled list, if present, gets the song at
		/// its end whatever the position.
		/// </summary>
		public virtual bool AddSong(Song song, int position)
		{
			if (position >= _songs.Count)
			{
				_songs.Add(song);
			}
			else
			{
				_songs.Insert(position, song);
			}

			_shuffledList?.Add(song);

			return true;
		}

		public bool AddAll(List<Song> songs)
		{
			if (songs == null)
			{
				return false;
			}
			else if (songs.Count == 0)
			{
				return true;
			}

			// Songs are added even if they are null or already present; an empty list returns true
			// without touching the shuffled list.
			int count = songs.Count;
			for (int i = 0; i < count; i++)
			{
				Song song = songs[i];
				_songs.Add(song);
			}

			_shuffledList?.AddRange(songs);

			return true;
		}

		public abstract string GetSortableValue();

		public abstract string GetNonSortableValue();

		public virtual bool RemoveSong(Song song)
		{
			// Only the first matching entry is removed from each list, so a song present twice
			// stays once.
			_shuffledList?.Remove(song);

			return _songs.Remove(song);
		}

		public virtual Song RemoveSong(int index)
		{
			if (index >= 0 && index < _songs.Count)
			{
				Song song = _songs[index];
				_songs.RemoveAt(index);
				_shuffledList?.Remove(song);

				return song;
			}

			return null;
		}

		public bool SwapSong(int from, int to)
		{
			if (from == to || from < 0 || to < 0 || from >= _songs.Count || to >= _songs.Count)
			{
				return false;
			}

			Song song = _songs[from];
			if (song != null)
			{
				_songs.RemoveAt(from);

				// After the removal the list is one shorter, so a target at the old last index
				// appends. With three songs, moving 0 to 2 removes it, finds 2 >= 2 and adds it
				// last, while moving 2 to 0 inserts it at the front.
				if (to >= _songs.Count)
				{
					_songs.Add(song);
				}
				else
				{
					_songs.Insert(to, song);
				}
				return true;
			}

			return false;
		}

		public int SortBy
		{
			get => _sortBy;
			set => _sortBy = value;
		}

		public bool Ascending
		{
			get => _ascending;
			set => _ascending = value;
		}

		public long CreationDate
		{
			get { return _creationDate; }
			set { _creationDate = value; }
		}

		public long LastModified
		{
			get => _lastModified;
			set => _lastModified = value;
		}

		public void SetDateCreated()
		{
			_creationDate = TimeUtils.GetCurrentTimeAsMillis();
			_lastModified = _creationDate;
		}

		public List<Song> SortedList
		{
			get { return _sortedList; }
			set { _sortedList = value; }
		}

		public List<Song> ShuffledList
		{
			get => _shuffledList;
		}

		public List<Song> GetSongs()
		{
			// Shuffle mode shuffles on first use only. The alpha, date and numeric modes return
			// _sortedList as it stands, which is null until a Sort method has run, and any other
			// mode returns the manual order.
			if (_sortBy == SORT_GROUP_SHUFFLE)
			{
				if (_shuffledList == null)
				{
					Shuffle();
				}
				return _shuffledList;
			}
			else if (_sortBy == SORT_GROUP_ALPHA || _sortBy == SORT_GROUP_DATE_CREATED || _sortBy == SORT_GROUP_LAST_MODIFIED || _sortBy == SORT_GROUP_NUMERICALLY)
			{
				return _sortedList;
			}
			return _songs;
		}

		public List<Song> GetSongListCopy(SongFormatter formatter)
		{
			if (_sortBy == SORT_GROUP_SHUFFLE)
			{
				// Makes sure the shuffled list exists before it is copied.
				GetSongs();
			}

			// An existing sorted list is reused, so it is rebuilt only after it has been set to
			// null.
			if (_sortedList == null)
			{
				if (_sortBy == SORT_GROUP_ALPHA)
				{
					SortAlpha(formatter);
				}
				else if (_sortBy == SORT_GROUP_DATE_CREATED)
				{
					SortDateCreated(formatter);
				}
				else if (_sortBy == SORT_GROUP_LAST_MODIFIED)
				{
					SortLastModified(formatter);
				}
				else if (_sortBy == SORT_GROUP_NUMERICALLY)
				{
					SortNumerically(formatter);
				}
			}

			List<Song> copy = new List<Song>(GetSongs());

			// Only manual order is reversed here; the sort methods already apply _ascending when
			// ordering.
			if (!_ascending && _sortBy == SORT_GROUP_MANUAL)
			{
				copy.Reverse();
			}

			return copy;
		}

		public void CreateSortedList(SongFormatter formatter)
		{
			// Same lazy build as in GetSongListCopy, for callers that only need the sorted list to
			// exist.
			if (_sortedList == null)
			{
				if (_sortBy == SORT_GROUP_ALPHA)
				{
					SortAlpha(formatter);
				}
				else if (_sortBy == SORT_GROUP_DATE_CREATED)
				{
					SortDateCreated(formatter);
				}
				else if (_sortBy == SORT_GROUP_LAST_MODIFIED)
				{
					SortLastModified(formatter);
				}
				else if (_sortBy == SORT_GROUP_NUMERICALLY)
				{
					SortNumerically(formatter);
				}
			}
		}
		public void Shuffle()
		{
			// Reuses the list when present and refills it from the manual order before shuffling,
			// so each call reorders all current songs.
			if (_shuffledList == null)
			{
				_shuffledList = new List<Song>();
			}
			else
			{
				_shuffledList.Clear();
			}

			_shuffledList.AddRange(_songs);
			CommonUtils.Shuffle(_shuffledList);
		}

		public void SortAlpha(SongFormatter formatter)
		{
			if (_sortedList == null)
			{
				_sortedList = new List<Song>();
			}

			ListItemContainer container = new ListItemContainer();
			container.Ascending = _ascending;

			int count = _songs.Count;
			bool hasGroupWords = formatter.IsTitleOnlyField;
			for (int i = 0; i < count; i++)
			{
				Song song = _songs[i];
				string title = formatter.FormatSong(song);
				ListItemObject item = new ListItemObject(title, title, song, song.AudioFiles != null && song.AudioFiles.Count > 0);
				// A custom sort title always replaces the title and switches the item to its
				// sortable value; without one, that switch happens only when the config asks for
				// formatted titles and the formatter isn't title-only.
				if ((!hasGroupWords && LibraryConfig.UseFormattedTitlesForSorting) || song.CustomSortTitle.Length > 0)
				{
					if (song.CustomSortTitle.Length > 0)
					{
						item.CustomTitle = song.CustomSortTitle;
					}

					item.SetUseSortableValue();
				}

				container.AddData(item);
			}

			container.SortData();
			_sortedList = CommonUtils.GetSongList(container.Objects);
		}

		public void SortNumerically(SongFormatter formatter)
		{
			if (_sortedList == null)
			{
				_sortedList = new List<Song>();
			}

			ListItemContainer container = new ListItemContainer();
			container.Ascending = _ascending;

			int count = _songs.Count;
			bool hasGroupWords = formatter.IsTitleOnlyField;
			for (int i = 0; i < count; i++)
			{
				Song song = _songs[i];
				// Only this sort refreshes each song's cached sortable value before its item is
				// built.
				song.GenerateSortableValue();

				string title = formatter.FormatSong(song);
				ListItemObject item = new ListItemObject(title, title, song, song.AudioFiles != null && song.AudioFiles.Count > 0);
				if ((!hasGroupWords && LibraryConfig.UseFormattedTitlesForSorting) || song.CustomSortTitle.Length > 0)
				{
					if (song.CustomSortTitle.Length > 0)
					{
						item.CustomTitle = song.CustomSortTitle;
					}

					item.SetUseSortableValue();
				}

				container.AddData(item);
			}

			// Ordered by TimSort with a NumericComparison that receives _ascending, rather than by
			// the container's own sort.
			CommonUtils.TimSort(container.Objects, new NumericComparison(0, true, _ascending));

			_sortedList = CommonUtils.GetSongList(container.Objects);
		}

		/// <summary>
		/// Builds the items the same way SortAlpha does but orders them with the given comparison,
		/// which applies the direction itself. List.Sort is not stable, so songs with equal dates
		/// may come out in any order.
		/// </summary>
		protected void SortWithComparison(SongFormatter formatter, Comparison<ListItemObject> comparison)
		{
			if (_sortedList == null)
			{
				_sortedList = new List<Song>();
			}

			ListItemContainer container = new ListItemContainer();
			container.Ascending = _ascending;

			int count = _songs.Count;
			bool hasGroupWords = formatter.IsTitleOnlyField;
			for (int i = 0; i < count; i++)
			{
				Song song = _songs[i];
				string title = formatter.FormatSong(song);
				ListItemObject item = new ListItemObject(title, title, song, song.AudioFiles != null && song.AudioFiles.Count > 0);
				if ((!hasGroupWords && LibraryConfig.UseFormattedTitlesForSorting) || song.CustomSortTitle.Length > 0)
				{
					if (song.CustomSortTitle.Length > 0)
					{
						item.CustomTitle = song.CustomSortTitle;
					}

					item.SetUseSortableValue();
				}

				container.AddData(item);
			}

			container.Objects.Sort(comparison);
			_sortedList = CommonUtils.GetSongList(container.Objects);
		}

		public void SortDateCreated(SongFormatter formatter)
		{
			SortWithComparison(formatter, SortDateCreated);
		}

		public void SortLastModified(SongFormatter formatter)
		{
			SortWithComparison(formatter, SortLastModified);
		}

		private int SortDateCreated(ListItemObject obj1, ListItemObject obj2)
		{
			Sortable sortable1 = obj1.Data;
			Sortable sortable2 = obj2.Data;

			// An item without data is placed after one with data.
			if (sortable1 == null)
			{
				return 1;
			}
			else if (sortable2 == null)
			{
				return -1;
			}

			Song song1 = (Song)sortable1;
			Song song2 = (Song)sortable2;

			int result = 0;

			if (song1.DateCreated == song2.DateCreated)
			{
				return 0;
			}
			else if (song1.DateCreated < song2.DateCreated)
			{
				result = -1;
			}
			else if (song1.DateCreated > song2.DateCreated)
			{
				result = 1;
			}

			// With _ascending true the sign is flipped, so larger dates come first: dates 100 and
			// 200 give result -1 and a return of 1, which places the song dated 200 first. With
			// _ascending false the oldest come first.
			var multiplyByAscending = _ascending ? 1 : -1;

			return -1 * result * multiplyByAscending; // newer songs should be first, so put newer songs first
		}

		private int SortLastModified(ListItemObject obj1, ListItemObject obj2)
		{
			Sortable sortable1 = obj1.Data;
			Sortable sortable2 = obj2.Data;

			if (sortable1 == null)
			{
				return 1;
			}
			else if (sortable2 == null)
			{
				return -1;
			}

			Song song1 = (Song)sortable1;
			Song song2 = (Song)sortable2;

			int result = 0;

			if (song1.LastModified == song2.LastModified)
			{
				return 0;
			}
			else if (song1.LastModified < song2.LastModified)
			{
				result = -1;
			}
			else if (song1.LastModified > song2.LastModified)
			{
				result = 1;
			}

			// Same ordering rule as SortDateCreated, applied to LastModified.
			var multiplyByAscending = _ascending ? 1 : -1;

			return -1 * result * multiplyByAscending; // newer songs should be first, so put newer songs first
		}

		/// <summary>
		/// Counts entries equal to the song under ==. With stopAfterOne it stops as soon as a
		/// second copy is seen, so a song present three times returns 2, which only tells 0, 1 or
		/// more.
		/// </summary>
		public int NumInstances(Song song, bool stopAfterOne)
		{
			int num = 0;
			foreach (Song item in _songs)
			{
				if (item == song)
				{
					num++;
					if (num > 1 && stopAfterOne)
					{
						return num;
					}
				}
			}

			return num;
		}

		public virtual bool AllowsDuplicateSongs => false;

		public virtual void GenerateSortableValue()
		{
		}

		public abstract void SetGroupValue(string value);

		public virtual void SetSortableValue(string value)
		{
		}

		public abstract SongGroup CloneGroup();

		/// <summary>
		/// Copies the other group's lists into this group's own list objects, reusing them when
		/// they exist, and mirrors a null sorted or shuffled list as null.
		/// </summary>
		public void CopySongs(SongGroup group)
		{
			_songs.Clear();
			_songs.AddRange(group.Songs);

			if (group.SortedList == null)
			{
				_sortedList = null;
			}
			else
			{
				if (_sortedList == null)
				{
					_sortedList = new List<Song>();
				}

				_sortedList.Clear();
				_sortedList.AddRange(group.SortedList);
			}

			if (group.ShuffledList == null)
			{
				_shuffledList = null;
			}
			else
			{
				if (_shuffledList == null)
				{
					_shuffledList = new List<Song>();
				}

				_shuffledList.Clear();
				_shuffledList.AddRange(group.ShuffledList);
			}
		}

		public bool HasSongsNeedingInit
		{
			get
			{
				// True if any song has not initialised its table values; an empty group gives
				// false.
				foreach (Song song in _songs)
				{
					if (!song.TableValuesInitialized)
					{
						return true;
					}
				}

				return false;
			}
		}
	}

	/// <summary>
	/// Caches a sortable form of the value from GetNonSortableValue and recomputes it only when
	/// that value or the sort-ignore setting changes.
	/// </summary>
	public abstract class SortableBase : Sortable
	{
		public SortableBase()
		{
		}

		public string GetSortableValue()
		{
			return _sortableValue;
		}

		public void SetSortableValue(string value)
		{
			_sortableValue = value;
		}

		public virtual void GenerateSortableValue()
		{
			var nonSortable = GetNonSortableValue();
			// Recomputes when the source text or LibraryConfig.EnableSortIgnore differs from the
			// last call, so toggling the setting refreshes the value on the next call.
			if (!nonSortable.Equals(_lastNonSortableValue) || _lastSortIgnoreFlag != LibraryConfig.EnableSortIgnore)
			{
				_sortableValue = GetSortableValue(nonSortable);
				_lastNonSortableValue = nonSortable;
				_lastSortIgnoreFlag = LibraryConfig.EnableSortIgnore;
			}
		}

		bool _lastSortIgnoreFlag = false;

		public abstract string GetNonSortableValue();

		protected string _sortableValue = "";
		protected string _lastNonSortableValue = "";

		public string LastNonSortableValue
		{
			get { return _lastNonSortableValue; }
			set { _lastNonSortableValue = value; }
		}

		/// <summary>
		/// Removes one parenthesised section only when it is the first non-blank text, along with
		/// any nested brackets and the whitespace after it: "(Live) Yesterday" gives "Yesterday"
		/// and "(a (b)) c" gives "c". Whitespace before the bracket is kept, and a bracket later in
		/// the text is left alone. An unclosed bracket, or a result that would be empty, returns
		/// the input unchanged.
		/// </summary>
		protected static string RemoveParenthesisSections(string input)
		{
			var inputLength = input.Length;
			var foundParenthesis = -1;
			for (var index = 0; index < inputLength; index++)
			{
				var character = input[index];
				if (!char.IsWhiteSpace(character))
				{
					if (character == '(')
					{
						foundParenthesis = index;
					}
					break;
				}
			}

			if (foundParenthesis < 0)
			{
				return input;
			}

			var depthCount = 1;
			var builder = new StringBuilder(inputLength);

			for (var index = 0; index < foundParenthesis; index++)
			{
				builder.Append(input[index]);
			}

			for (var index = foundParenthesis + 1; index < inputLength; index++)
			{
				var character = input[index];
				if (character == '(')
				{
					depthCount++;
				}
				else if (character == ')')
				{
					depthCount--;
					if (depthCount == 0)
					{
						while (index + 1 < inputLength && char.IsWhiteSpace(input[index + 1]))
						{
							index++;
						}

						if (index + 1 < inputLength)
						{
							builder.Append(input.Substring(index + 1));
						}

						if (builder.Length == 0)
						{
							return input;
						}

						return builder.ToString();
					}
				}
			}

			return input;
		}

		public static string GetSortableValue(string title)
		{
			// Empty titles return at once; otherwise the steps run in this order: bracket removal,
			// FixString normalisation, then the prefix words and a leading apostrophe when
			// sort-ignore is on.
			if (title.Length == 0)
			{
				return "";
			}

			title = RemoveParenthesisSections(title);
			title = CommonUtils.FixString(title, LibraryConfig.NormalizeCharacters);

			if (LibraryConfig.EnableSortIgnore)
			{
				foreach (string item in LibraryConfig.SortIgnoreWords)
				{
					var length = item.Length;
					// Prefixes are stripped only when some text would be left, and each word in
					// the list is tried in turn on the already-shortened title, so several can be
					// removed. A word must be followed by a space, so it matches a whole word only,
					// and the space is stripped with it: "The Zebra" gives "Zebra", "Autumn" stays.
					if (title.Length > length + 1 && char.IsWhiteSpace(title[length]) && title.Substring(0, length).Equals(item,StringComparison.OrdinalIgnoreCase))
					{
						title = title.Substring(length + 1);
					}
				}

				// Drops one leading apostrophe unless it is the whole title, and only when
				// sort-ignore is on: "'Round" gives "Round".
				if (title.Length > 1 && title[0] == '\'')
				{
					return title.Substring(1);
				}

				return title;
			}
			return title;
		}
	}
}
