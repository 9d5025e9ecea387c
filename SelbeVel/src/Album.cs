/*
 * Groups songs under a title. The loading constructor resolves song ids against a lookup, links
 * each found song back to the album and caches a sortable form of the title. GenerateSortableValue
 * recomputes that cache only when the title or LibraryConfig.EnableSortIgnore has changed since
 * its last run. A title changed through Title or SetGroupValue therefore needs another call before
 * GetSortableValue reflects it. CloneGroup rebuilds the instance through the private id-only
 * constructor.
 */
using System;
using System.Collections.Generic;

namespace SelbeVel
{
   public class Album : SongGroup, IComparable<Album>
   {
      public const int DB_TYPE = GROUP_ID_ALBUM;

      /// <summary>
      /// Static, so all albums share one set of table and column names, returned through DbList.
      /// </summary>
      public static DbColumnList _dbList = new DbColumnList("Books",
                                                      "Title",
                                                      "Id",
                                                      "BookSongs",
                                                      "BookId",
                                                      "SongId");

      private string _title;
      private string _sortableValue = "";
      private string _lastNonSortableValue = "";
      bool _lastSortIgnoreFlag = false;

      /// <summary>
      /// Used by CloneGroup, which sets every other field itself.
      /// </summary>
      private Album(int id)
      {
         _id = id;
      }

      /// <summary>
      /// Precondition:  songMapping and songList have had tasks complete so they are not null
      /// </summary>
      /// <param name="id"></param>
      /// <param name="title"></param>
      /// <param name="songList"></param>
      /// <param name="songMapping"></param>
      public Album(int id, string title, List<int> songList, Dictionary<int, Song> songMapping) : 
         base(id)
      {
         _title = title;

         // Ids absent from songMapping are skipped, so only found songs are added, each with a
         // back-link through AddAlbum.
         foreach (int songid in songList)
         {
            try
            {
               Song song;
               if (songMapping.TryGetValue(songid, out song) == true)
               {
                  _songs.Add(song);
                  song.AddAlbum(this);
               }
            }

            catch(Exception)
            {
            }
         }

         _songs.TrimExcess();
         // The title must not be null here, since GenerateSortableValue calls Equals on it.
         GenerateSortableValue();
      }

      /// <summary>
      /// Adds no songs and does not generate the sortable value.
      /// </summary>
      public Album(int id, string title) : 
         base(id)
      {
         _title = title;
      }

      #region SongGroup overrides

      public string SongsAsString
      {
         get
         {
            // Songs 4 and 9 give "4,9," and the trailing comma is then cut, leaving "4,9"; no
            // songs give an empty string.
            string result = "";
            foreach (Song song in _songs)
            {
               result += song.Id.ToString() + ",";
            }

            if (result.Length > 1)
            {
               result = result.Remove(result.Length - 1);
            }

            return result;
         }
      }

      public string Title
      {
         get { return _title; }

         set { _title = value; }
      }

      public int CompareTo(Album other)
      {
         // Compares raw titles, so sort-ignore settings do not affect this order.
         return _title.CompareTo(other.Title);
      }

      public override string ToString()
      {
         return _title;
      }

      public override string GroupName { get { return "album"; } }

      public override void SetGroupValue(string value)
      {
         _title = value;
      }

      public override string GetSortableValue()
      {
         return _sortableValue;
      }

      public override void SetSortableValue(string value)
      {
         _sortableValue = value;
      }

      public override void GenerateSortableValue()
      {
         string nonsortable = GetNonSortableValue();

         // A second call with the same title and an unchanged flag does nothing.
         if (nonsortable.Equals(_lastNonSortableValue) == false || _lastSortIgnoreFlag != LibraryConfig.EnableSortIgnore)
         {
            _sortableValue = SortableBase.GetSortableValue(nonsortable);
            _lastNonSortableValue = nonsortable;
            _lastSortIgnoreFlag = LibraryConfig.EnableSortIgnore;
         }
      }

      public override string GetNonSortableValue()
      {
         return _title;
      }

      public override DbColumnList DbList
      {
         get { return _dbList; }
      }

      public override int GroupId
      {
         get { return 3; }
      }

      public override SongGroup CloneGroup()
      {
         Album clone = new Album(_id);
         clone.Title = _title;
         // Song objects are shared and no AddAlbum back-link is made; the sorted and shuffled
         // lists are copied so reordering one leaves the other intact.
         clone.Songs.AddRange(_songs);
         clone.SortBy = _sortBy;
         clone.Ascending = _ascending;
         clone.CreationDate = _creationDate;
         clone.LastModified = _lastModified;
         if (_sortedList != null)
         {
            clone.SortedList = new List<Song>(_sortedList);
         }
         if (_shuffledList != null)
         {
            clone._shuffledList = new List<Song>(_shuffledList);
         }
         // Copying the cache means the clone's next GenerateSortableValue skips recomputing.
         clone._sortableValue = _sortableValue;
         clone._lastNonSortableValue = _lastNonSortableValue;
         clone._lastSortIgnoreFlag = _lastSortIgnoreFlag;

         return clone;
      }

      #endregion
   }

}
