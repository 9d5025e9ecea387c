/*
 * Groups songs under a name. The loading constructor resolves song ids through a Dictionary, adds
 * the songs it finds and links each one back through AddCustomGroup. The other constructors set
 * only the name. Sorting uses the raw name. GroupName follows LibraryConfig.CustomGroupName,
 * lower-cased on each read, rather than a fixed label.
 */
using System;
using System.Collections.Generic;

namespace SelbeVel
{
   public class CustomGroup : SongGroup, IComparable<CustomGroup>
   {
      public const int DB_TYPE = GROUP_ID_CUSTOM_GROUP;

      /// <summary>
      /// Static and shared by all custom groups, returned through DbList.
      /// </summary>
      public static DbColumnList _dbList = new DbColumnList("CustomGroup", 
                                                      "Name",
                                                      "Id",
                                                      "CustomGroupSongs",
                                                      "GroupId", 
                                                      "SongId");

      public string _name;

      private CustomGroup(int id)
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
      public CustomGroup(int id, string name, List<int> songIds, Dictionary<int, Song> songMapping) : 
         base(id)
      {
         _name = name;
         foreach (int songid in songIds)
         {
            Song song = null;
            // Songs whose ids are not in songMapping are skipped.
            if (songMapping.TryGetValue(songid, out song) == true)
            {
               _songs.Add(song);
               song.AddCustomGroup(this);
            }
         }

         _songs.TrimExcess();
         // Only this constructor calls GenerateSortableValue.
         GenerateSortableValue();
      }

      public CustomGroup(int id, string name) : 
         base(id)
      {
         _name = name;
      }

      public CustomGroup(int id, string name, Song song)
         : base(id,song)
      {
         _name = name;
      }

      #region SongGroup overrides

      public int CompareTo(CustomGroup another)
      {
         // A null name on this instance throws; a null name on the other gives a positive result.
         return _name.CompareTo(another._name);
      }

      public string Name
      {
         set { _name = value; }
         get { return _name; }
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

      /// <summary>
      /// Reads the config on every call, so a changed CustomGroupName shows up at once; a null
      /// setting makes ToLower throw.
      /// </summary>
      public override string GroupName { get { return LibraryConfig.CustomGroupName.ToLower(); } }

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
         get { return 7; }
      }

      #endregion

      #region Clone

      public override SongGroup CloneGroup()
      {
         CustomGroup clone = new CustomGroup(_id);
         clone.Name = Name;
         // Shares the song objects without AddCustomGroup back-links; the sorted and shuffled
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
