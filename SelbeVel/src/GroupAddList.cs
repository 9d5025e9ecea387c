using System.Collections.Generic;

namespace SelbeVel
{
    /// <summary>
    /// Holds one list per kind of song group, gathered from a song, from file metadata or from a
    /// list manager, so they can be merged and applied together.
    /// </summary>
    public class GroupAddList
    {
        #region Constructor

        /// <summary>
        /// Default constructor, initializes the lists to be empty.
        /// </summary>
        public GroupAddList ()
        {
            Setlists = new List<Setlist>();
            Genres = new List<Genre>();
            Artists = new List<Artist>();
            Albums = new List<Album>();
            CustomGroups = new List<CustomGroup>();
            Composers = new List<Composer>();
            Keys = new List<Key>();
            Years = new List<Year>();
            Signatures = new List<Signature>();
            SourceTypes = new List<SourceType>();
            Collections = new List<Collection>();
        }

        /// <summary>
        /// Copies every element of src into dest; a null source array is treated as empty rather
        /// than throwing.
        /// </summary>
        protected void SafeAddAll<T>(List<T> dest, T[]? src)
        {
            if (src != null) dest.AddRange(src);
        }

        /// <summary>
        /// Contructor that initializes the lists with what is in the song parameter.
        /// </summary>
        /// <param name="song">Song whos fields are to be used to init the lists. No safety check done in this code. (song.xxx cannot be null)!</param>
        public GroupAddList(Song song)
        {
            // Every list is created before any copying, so a song field that is null leaves its
            // list empty rather than null.
            Setlists = new List<Setlist>();
            Genres = new List<Genre>();
            Artists = new List<Artist>();
            Albums = new List<Album>();
            CustomGroups = new List<CustomGroup>();
            Composers = new List<Composer>();
            Keys = new List<Key>();
            Years = new List<Year>();
            Signatures = new List<Signature>();
            SourceTypes = new List<SourceType>();
            Collections = new List<Collection>();

            // Setlists are never filled from the song here, so a list built this way always starts
            // with no setlists.
            SafeAddAll(Albums, song.Albums);
            SafeAddAll(Artists, song.Artists);
            SafeAddAll(Collections, song.Collections);
            SafeAddAll(Composers, song.Composers);
            SafeAddAll(CustomGroups, song.CustomGroups);
            SafeAddAll(Genres, song.Genres);
            SafeAddAll(Keys, song.Keys);
            SafeAddAll(Signatures, song.Signatures);
            SafeAddAll(SourceTypes, song.SourceTypes);
            SafeAddAll(Years, song.Years);
        }
        #endregion

        #region Add Function

        /// <summary>
        /// Add a group to this one, only non-duplicate values added.
        /// </summary>
        /// <param name="list">Another list to add to this one.</param>
        public void Add(GroupAddList list)
        {
            // Each call merges the other list's groups into ours, skipping ones already present;
            // setlists are merged here even though the song constructor leaves them empty.
            CommonUtils.AddNonDuplicates(list.Albums, Albums);
            CommonUtils.AddNonDuplicates(list.Artists, Artists);
            CommonUtils.AddNonDuplicates(list.Collections, Collections);
            CommonUtils.AddNonDuplicates(list.Composers, Composers);
            CommonUtils.AddNonDuplicates(list.CustomGroups, CustomGroups);
            CommonUtils.AddNonDuplicates(list.Genres, Genres);
            CommonUtils.AddNonDuplicates(list.Keys, Keys);
            CommonUtils.AddNonDuplicates(list.Signatures, Signatures);
            CommonUtils.AddNonDuplicates(list.SourceTypes, SourceTypes);
            CommonUtils.AddNonDuplicates(list.Years, Years);
            CommonUtils.AddNonDuplicates(list.Setlists, Setlists);
        }
        #endregion

        #region Helper Functions

        /// <summary>
        /// Helper function that attempts to find a group in the list map.
        /// </summary>
        /// <param name="ldm">The LibraryDataManager to search.</param>
        /// <param name="map">The map to search.</param>
        /// <param name="fieldNames">The field names to look for.</param>
        /// <param name="dbList">The database list.</param>
        /// <param name="groupId">The group id.</param>
        /// <param name="list">The song group list to add found song groups to.</param>
        private void FindAddField<T>(LibraryDataManager ldm, Dictionary<string, string> map, string[] fieldNames,
                                     DbColumnList dbList, int groupId, List<T> list, bool addToDatabase)
                                     where T : SongGroup
        {
            // Every alias name is tried and each non-empty value found is added, so one file can
            // contribute several groups of the same kind.
            foreach (string fName in fieldNames)
            {
                string s = DictionaryExtensions.Get(map, fName);
                if (s != null && s.Length > 0)
                {
                    // See if it already exists
                    SongGroup? sg = ldm.FindSongGroup(dbList, s, groupId);
                    // A group already in the database is reused as is; only a missing one is
                    // either stored or built in memory.
                    if (sg == null)
                    {
                        if (addToDatabase)
                        {
                            // Does not exist, add it
                            sg = ldm.AddNewGroup(s, groupId);
                        }
                        else
                        {
                            // The numeric group id selects which group type to build; it must
                            // match the id passed with the same dbList by the caller, or the cast
                            // to T below fails.
                            switch (groupId)
                            {
                                // Groups built without the database get id -1, which marks them as
                                // not yet stored.
                                case 3:
                                    sg = new Album(-1, s);
                                    break;
                                case 2:
                                    sg = new Artist(-1, s);
                                    break;
                                case 8:
                                    sg = new Composer(-1, s);
                                    break;
                                case 7:
                                    sg = new CustomGroup(-1, s);
                                    break;
                                case 4:
                                    sg = new Genre(-1, s);
                                    break;
                                case 5:
                                    sg = new Key(-1, s);
                                    break;
                                case 9:
                                    sg = new Signature(-1, s);
                                    break;
                                case 6:
                                    sg = new SourceType(-1, s);
                                    break;
                                // Setlist and Collection use a name-only constructor, so their id
                                // is whatever that constructor sets.
                                case 0:
                                    sg = new Setlist(s);
                                    break;
                                case 1:
                                    sg = new Collection(s);
                                    break;
                                case 10:
                                    sg = new Year(-1, s);
                                    break;
                            }
                        }
                    }

                    // The cast to T throws if the group found or created is of another type, so
                    // groupId, dbList and T must agree.
                    if (sg != null && !list.Contains((T)sg))
                    {
                        // Add if not already in the list
                        list.Add((T)sg);
                    }
                }
            }
        }

        /// <summary>
        /// Helper function that initializes the group lists from a metadata list.
        /// </summary>
        /// <param name="ldm">The library database manager.</param>
        /// <param name="song">The song providing metadata as properties.</param>
        /// <param name="map">The map.</param>
        /// <param name="addToDb">Set to true to add to database, false just add correct grouptype.</param>
        public void AddFieldsFromMap(LibraryDataManager ldm, Song song, Dictionary<string, string> map, bool addToDb)
        {
            // First "Keywords"
            string? s = DictionaryExtensions.Get(map, "Keywords");
            // Metadata keywords are merged only when they differ from the song's current keywords.
            if (s != null && s.Length > 0 && !s.Equals(song.Keywords))
            {
                // Strips the song's existing keywords out of the metadata text so they are not
                // appended twice; for "Live, Rock" against existing "Live" the remainder is ",
                // Rock".
                if (song.Keywords.Length > 0)
                {
                    // This could be the case where a designer adds musical sound to a video that already has keywords
                    // for the video, e.g. Big copyright or some such. So we have to handle this case correctly, i.e. replacing
                    // the old initial value.
                    s = s.Replace(song.Keywords, "");
                }

                // Nothing is appended if the metadata held only the existing keywords.
                if (s.Length > 0)
                {
                    if (song.Keywords.Length > 0)
                    {
                        song.Keywords += (", " + s);
                    }
                    else
                    {
                        song.Keywords = s;
                    }
                }
            }

            // Artist fields
            FindAddField<Artist>(ldm, map, new string[] { "Artist", "xmpDM:artist", "xmpDM:Artist" },
                                 Artist._dbList, 2, Artists, addToDb);

            // Album Fields
            FindAddField<Album>(ldm, map, new string[] { "Album", "xmpDM:album", "xmpDM:Album" },
                                Album._dbList, 3, Albums, addToDb);

            // Composer Fields
            FindAddField<Composer>(ldm, map, new string[] { "Composer", "xmpDM:composer", "xmpDM:Composer" },
                                   Composer._dbList, 8, Composers, addToDb);

            // Genre Fields
            FindAddField<Genre>(ldm, map, new string[] { "Genre", "xmpDM:genre", "xmpDM:Genre" },
                                Genre._dbList, 4, Genres, addToDb);

            // Key Fields
            FindAddField<Key>(ldm, map, new string[] { "Key", "xmpDM:key", "xmpDM:Key" },
                              Key._dbList, 5, Keys, addToDb);

            // Collection Fields
            FindAddField<Collection>(ldm, map, new string[] { "Collection", "xmpDM:collection", "xmpDM:Collection" },
                                     Collection._dbList, 1, Collections, addToDb);


            // Setlist Fields
            FindAddField<Setlist>(ldm, map, new string[] { "Setlist", "xmpDM:setlist", "xmpDM:Setlist" },
                                  Setlist._dbList, 0, Setlists, addToDb);

            // Signature Fields
            FindAddField<Signature>(ldm, map, new string[] { "Signature", "xmpDM:signature", "xmpDM:Signature" },
                                    Signature._dbList, 9, Signatures, addToDb);

            // Custom Group Fields
            FindAddField<CustomGroup>(ldm, map, new string[] { "CustomGroup", "xmpDM:CustomGroup", "xmpDM:customGroup" },
                                      CustomGroup._dbList, 7, CustomGroups, addToDb);

            // Year Fields
            FindAddField<Year>(ldm, map, new string[] { "Year", "xmpDM:year", "xmpDM:Year" },
                                   Year._dbList, 10, Years, addToDb);

            // Duration is read from metadata only when the song has none yet, so an existing value
            // is never overwritten.
            if (song.Duration == 0)
            {
                // Song Duration - fill it in if not there
                s = DictionaryExtensions.Get(map, "Duration");
                // The plain key is preferred; the two XMP spellings are tried only when it is
                // missing or empty.
                if (string.IsNullOrEmpty(s))
                {
                    s = DictionaryExtensions.Get(map, "xmpDM:Duration");
                    if (string.IsNullOrEmpty(s)) s = DictionaryExtensions.Get(map, "xmpDM:duration");
                }

                if (s != null && s.Length > 0)
                {
                    try
                    {
                        // The metadata value is taken as milliseconds; an unparsable value becomes
                        // -1 and is ignored by the check below.
                        int n = CommonUtils.SafeParseInt(s, -1);
                        if (n > 0)
                        {
                            // Integer division truncates to whole seconds, for example 185500
                            // becomes 185.
                            song.Duration = n / 1000;
                        }
                    }
                    catch (System.Exception) { }
                }
            }

            // See about some more tags

            if (DictionaryExtensions.Get(map, "Author") != null)
            {
                // An Author tag is treated as a further composer name.
                FindAddField<Composer>(ldm, map, new string[] { "Author" }, Composer._dbList, 8, Composers, addToDb);
            }

            // For PDF files
            if (DictionaryExtensions.Get(map, "Books") != null)
            {
                // A Books tag is treated as a further album name.
                FindAddField<Album>(ldm, map, new string[] { "Books" }, Album._dbList, 3, Albums, addToDb);
            }

            // This one is multivalued, set of Genres
            s = DictionaryExtensions.Get(map, "Subject");
            if (s != null)
            {
                // Subject holds several genres separated by commas; empty pieces are dropped and
                // each one is trimmed before lookup.
                string[] subjects = s.Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
                foreach (string subj in subjects)
                {
                    if (subj.Length > 0)
                    {
                        string sTrim = subj.Trim();
                        // The lookup uses the trimmed name, so " Rock" and "Rock" find the same
                        // genre.
                        SongGroup? sg = ldm.FindSongGroup(Genre._dbList, sTrim, 4);
                        if (sg == null)
                        {
                            // Does not exist, add it
                            if (addToDb)
                            {
                                sg = ldm.AddNewGroup(sTrim, 4);
                            }
                            else
                            {
                                sg = new Genre(-1, sTrim);
                            }
                        }

                        // The type check keeps a non-Genre result from being cast and added to the
                        // genre list.
                        if (sg != null && sg is Genre && !Genres.Contains((Genre)sg))
                        {
                            Genres.Add((Genre)sg);
                        }
                    }
                }
            }
        }
        #endregion

        #region Init from group
        /// <summary>
        /// Takes a list manager and initializes the local lists.
        /// </summary>
        /// <param name="manager">List manager from which to init our lists.</param>
        public void SetGroups(GroupListManager manager)
        {
            // All lists are cleared before copying, so the result mirrors the manager exactly
            // instead of merging into old entries.
            Setlists.Clear();
            Genres.Clear();
            Artists.Clear();
            Albums.Clear();
            CustomGroups.Clear();
            Composers.Clear();
            Keys.Clear();
            Years.Clear();
            Signatures.Clear();
            SourceTypes.Clear();
            Collections.Clear();

            Setlists.AddRange(manager.Setlists);
            Albums.AddRange(manager.Albums);
            Artists.AddRange(manager.Artists);
            Collections.AddRange(manager.Collections);
            Composers.AddRange(manager.Composers);
            CustomGroups.AddRange(manager.CustomGroups);
            Genres.AddRange(manager.Genres);
            Keys.AddRange(manager.Keys);
            Signatures.AddRange(manager.Signatures);
            SourceTypes.AddRange(manager.SourceTypes);
            Years.AddRange(manager.Years);
        }
        #endregion

        #region Properties
        public List<Setlist> Setlists { get; set; }
        public List<Genre> Genres { get; set; }
        public List<Artist> Artists { get; set; }
        public List<Album> Albums { get; set; }
        public List<CustomGroup> CustomGroups { get; set; }
        public List<Composer> Composers { get; set; }
        public List<Key> Keys { get; set; }
        public List<Year> Years { get; set; }
        public List<Signature> Signatures { get; set; }
        public List<SourceType> SourceTypes { get; set; }
        public List<Collection> Collections { get; set; }

        /// <summary>
        /// True only when every one of the eleven lists has no entries.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return (Albums.Count == 0 && Artists.Count == 0 && Collections.Count == 0 && Composers.Count == 0 &&
                    CustomGroups.Count == 0 && Genres.Count == 0 && Keys.Count == 0 && Setlists.Count == 0 &&
                    Signatures.Count == 0 && SourceTypes.Count == 0 && Years.Count == 0);
            }
        }

        #endregion
    }
}
