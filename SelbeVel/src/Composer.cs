/*
 * Groups songs under a composer name. The loading constructor looks up each song id in a
 * SparseArray, adds the songs it finds and links each one back through AddComposer. The other
 * constructors set only the name, and one of them also passes a song to the base. Sorting uses the
 * raw name, since GetSortableValue and GetNonSortableValue both return it.
 */
using System;
using System.Collections.Generic;

namespace SelbeVel
{
   public class Composer : SongGroup, IComparable<Composer>
   {
      public const int DB_TYPE = GROUP_ID_COMPOSER;

      /// <summary>
      /// Static, so all composers share one set of table and column names, returned through DbList.
      /// </summary>
      public static DbColumnList _dbList = new DbColumnList("Composer", 
                                                      "Name",
                                                      "Id",
                                                      "ComposerSongs",
                                                      "ComposerId", 
                                                      "SongId");

      /// <summary>
      /// Public field as well as the Name property; both read and write the same value.
      /// </summary>
      public string _name;

      /// <summary>
      /// Used by CloneGroup, which sets the name and the list state itself.
      /// </summary>
      private Composer(int id)
      {
         _id = id;
      }

      /// <summary>
      /// Precondition:  songMapping and songIds have had tasks complete so they are not null
      /// </summary>
      /// <param name="id"></param>
      /// <param name="name"></param>
      /// <param name="songIds"></param>
      /// <param name="songMapping"></param>
      public Composer(int id, string name, List<int> songIds, SparseArray<Song> songMapping) : 
         base(id)
      {
         _name = name;
         foreach (int songid in songIds)
         {
            Song song = null;
            // Ids not found in songMapping are skipped without error.
            if (songMapping.TryGetValue(songid, out song) == true)
            {
               _songs.Add(song);
               song.AddComposer(this);
            }
         }

         _songs.TrimExcess();
         GenerateSortableValue();
      }

      public Composer(int id, string name)
         : base(id)
      {
         _name = name;
         GenerateSortableValue();
      }

      public Composer(int id, string name, Song song)
         : base(id, song)
      {
         _name = name;
         GenerateSortableValue();
      }

      #region SongGroup overrides

      public int CompareTo(Composer another)
      {
         // A null name on this instance throws; a null name on the other gives a positive result.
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

      public override string GroupName { get { return "composer"; } }
      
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
         get { return 8; }
      }
      #endregion

      #region Properties

      public string Name
      {
         set { _name = value; }
         get { return _name; }
      }

      #endregion

      #region Clone

      public override SongGroup CloneGroup()
      {
         Composer clone = new Composer(_id);
         clone.Name = Name;
         // Shares the song objects and adds no AddComposer back-link; the sorted and shuffled
         // lists are copied so the clone keeps its own order.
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

         return clone;
      }
      #endregion

   }

}
