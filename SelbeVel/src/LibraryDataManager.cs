/*
 * Keeps an in-memory copy of the song library and writes every change through to the database.
 * Songs, setlists, the group lists (albums, artists, genres, keys and so on), recent entries and
 * MIDI listen commands are all held here. PopulateLibraryObjects fills the lists once.
 * InitializeSong then loads a song's detail tables the first time they are needed. Each mutator
 * writes rows through _db using ContentValues and "?"-bound arguments, then patches the matching
 * list or id mapping, and usually calls UpdateLastModified. Methods that take an inTransaction
 * flag open and finish their own transaction only when the flag is false. Otherwise the caller
 * owns it. Sections guarded by lock(this) share one monitor with the Monitor.TryEnter calls used
 * for page tracking.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Resources;
using SelbeVel.Annotations;
using Utility;

namespace SelbeVel
{
    /// <summary>
    ///     Database i/o management class
    /// </summary>
    public class LibraryDataManager : DatabaseManager
    {
        #region Constructors

        /// <summary>
        /// Passes the tablet version and progress listener to the base manager, then creates one
        /// empty listen list for each command type key from 0 to 7.
        /// </summary>
        public LibraryDataManager(int tabletVersion, ProgressListener listener)
            : base(tabletVersion, listener)
        {
            // Keys 0 to 7 match the types ReadMidiListenCommands accepts, because it skips types
            // of 8 and above. RemoveMidiListenCommands walks keys 0..Count-1, so the keys must
            // stay contiguous from zero.
            _listenCommands[0] = new List<MidiCommand>();
            _listenCommands[1] = new List<MidiCommand>();
            _listenCommands[2] = new List<MidiCommand>();
            _listenCommands[3] = new List<MidiCommand>();
            _listenCommands[4] = new List<MidiCommand>();
            _listenCommands[5] = new List<MidiCommand>();
            _listenCommands[6] = new List<MidiCommand>();
            _listenCommands[7] = new List<MidiCommand>();
        }

        #endregion

        #region Member Variables

        private BitmapManager _bpManager;

        /// <summary>
        /// Songs in the order ReadSongs produced them, with later additions appended. AddSong and
        /// RemoveSong change this list under lock(this).
        /// </summary>
        private List<Song> _songs = new List<Song>();
        private List<Setlist> _setlists = new List<Setlist>();
        /// <summary>
        /// Every AddNew* override below appends to its group list and then re-sorts it, so these
        /// lists stay in the element type's sort order after each insert.
        /// </summary>
        private List<Genre> _genres = new List<Genre>();
        private List<Artist> _artists = new List<Artist>();
        private List<Album> _albums = new List<Album>();
        private List<CustomGroup> _customGroups = new List<CustomGroup>();
        private List<Composer> _composers = new List<Composer>();
        private List<Key> _keys = new List<Key>();
        private List<Year> _years = new List<Year>();
        private List<Signature> _signatures = new List<Signature>();
        private List<SourceType> _sourceTypes = new List<SourceType>();
        /// <summary>
        /// Most recent entry first. AddRecentObjectToDB inserts at index 0 and drops the older
        /// duplicate.
        /// </summary>
        private List<RecentEntry> _recent = new List<RecentEntry>();
        private List<Collection> _collections = new List<Collection>();

        /// <summary>
        /// Commands flagged LoadOnRecv, filed under their command type. Every entry added here is
        /// also put into _midiMap, and the two are always updated together.
        /// </summary>
        private SparseArray<List<MidiCommand>> _listenCommands = new SparseArray<List<MidiCommand>>();
        /// <summary>
        /// Maps each listen command object to the song it belongs to. Keys are the MidiCommand
        /// instances held in _listenCommands.
        /// </summary>
        private Dictionary<MidiCommand, Song> _midiMap = new Dictionary<MidiCommand, Song>();

        #endregion

        #region Properties

        public List<Song> Songs
        {
            get { return _songs; }
            set { _songs = value; }
        }

        public List<Setlist> Setlists
        {
            get { return _setlists; }
            set { _setlists = value; }
        }

        public List<Genre> Genres
        {
            get { return _genres; }
            set { _genres = value; }
        }

        public List<Artist> Artists
        {
            get { return _artists; }
            set { _artists = value; }
        }

        public List<Album> Albums
        {
            get { return _albums; }
            set { _albums = value; }
        }

        public List<CustomGroup> CustomGroups
        {
            get { return _customGroups; }
            set { _customGroups = value; }
        }

        public List<Composer> Composers
        {
            get { return _composers; }
            set { _composers = value; }
        }

        public List<Key> Keys
        {
            get { return _keys; }
            set { _keys = value; }
        }

        public List<Year> Years
        {
            get { return _years; }
            set { _years = value; }
        }

        public List<Signature> Signatures
        {
            get { return _signatures; }
            set { _signatures = value; }
        }

        public List<SourceType> SourceTypes
        {
            get { return _sourceTypes; }
            set { _sourceTypes = value; }
        }

        public List<RecentEntry> Recent
        {
            get { return _recent; }
            set { _recent = value; }
        }

        public List<Collection> Collections
        {
            get { return _collections; }
            set { _collections = value; }
        }

        public SparseArray<List<MidiCommand>> ListenCommands
        {
            get { return _listenCommands; }
            set { _listenCommands = value; }
        }

        public Dictionary<MidiCommand, Song> MidiMap
        {
            get { return _midiMap; }
            set { _midiMap = value; }
        }

        /// <summary>
        /// Read-only view of the base class's id-to-song mapping. GetSong, the Find* methods and
        /// ReadMidiListenCommands look songs up through it by database id.
        /// </summary>
        public SparseArray<Song> SongMapping
        {
            get { return _songMapping; }
        }

        #endregion

        #region Pragma

        /// <summary>
        /// Forwards straight to the database object with no list changes.
        /// </summary>
        public void AddNookPragma()
        {
            _db.AddNookPragma();
        }

        #endregion

        #region I/O Methods

        /// <summary>
        ///     Populates the all the management lists with the values currently
        ///     in the database.
        /// </summary>
        /// <returns>Whether or not the operation succeeded</returns>
        public bool PopulateLibraryObjects(bool forcePaid)
        {
            // Without an open database the lists stay as they are and the caller gets false.
            if (_db == null)
            {
                return false;
            }

            // Stored before any read starts, so the whole population pass runs with the requested
            // value.
            ForcePaid = forcePaid;

            // Groups every read below into one transaction, which EndTransaction(true) closes
            // after the last read.
            BeginTransaction();

            try
            {
                // Songs must be read first. ReadMidiListenCommands later resolves each command's
                // song through _songMapping and skips commands whose song is not there.
                ReadSongs(_songs);
            }
            catch (Exception e)
            {
                // A failed song read is shown to the user with the full exception text and stops
                // the population pass. The group lists remain unread.
                WindowManager.ShowMessage("Failed to read songs from the database: " +
                                e.ToString());
                return false;
            }

            // These reads have no try block here, so an exception from any of them reaches the
            // caller of PopulateLibraryObjects.
            ReadAlbums(_albums);
            ReadArtists(_artists);
            ReadGenres(_genres);
            ReadCustomGroups(_customGroups);
            ReadComposers(_composers);
            ReadSourceTypes(_sourceTypes);
            ReadKeys(_keys);
            ReadYears(_years);
            ReadSignatures(_signatures);
            ReadSetlists(_setlists);
            ReadRecent(_recent);
            ReadCollections(_collections);

            // Runs after ReadSongs so that the song lookups inside it can succeed.
            ReadMidiListenCommands();

            EndTransaction(true);

            return true;
        }

        /// <summary>
        /// Positional lookup into _songs. With three songs, index 3 returns null, while a negative
        /// index throws ArgumentOutOfRangeException from the list.
        /// </summary>
        public Song GetSongByIndex(int index)
        {
            return index < _songs.Count ? _songs[index] : null;
        }

        /// <summary>
        /// Looks up by database id, not list position, and returns whatever the mapping holds for
        /// that id.
        /// </summary>
        public Song GetSong(int id)
        {
            return _songMapping.Get(id);
        }

        /// <summary>
        /// Loads a song's per-song detail tables at most once. A null song, an already initialized
        /// song, a closed database or an unsaved song (negative id) returns without any read.
        /// </summary>
        public void InitializeSong(Song song, bool inTransaction)
        {
            if (song == null || song.TableValuesInitialized ||
                _db == null || song.Id < 0)
            {
                return;
            }

            // When the caller is not already inside a transaction, this call opens one so that the
            // thirteen reads see one consistent state.
            if (!inTransaction)
            {
                BeginTransaction();
            }

            // One bound argument shared by every Read* call below, each of which filters by this
            // song id.
            string[] args = { song.Id.ToString() };

            ReadSongData(song, args);
            ReadZooms(song, args);
            ReadCrops(song, args);
            ReadHalfPagePositions(song, args);
            ReadBookmarks(song, args);
            ReadLinks(song, args);
            ReadSmartButtons(song, args);
            ReadAnnotations(song, args, MusicFontManager.Instance);
            ReadScrollSettings(song, args);
            ReadMetronomeSettings(song, args);
            ReadMidiCommands(song, args);
            ReadSongDisplaySettings(song);
            ReadTextDisplaySettings(song);

            // Notes are fetched only when not already present, so notes a caller set on the object
            // beforehand are kept.
            if (song.Notes == null)
            {
                GetSongNotes(song);
            }

            // Set after all reads so a repeated call, or RemoveSong's check, skips the loading.
            song.TableValuesInitialized = true;

            if (!inTransaction)
            {
                EndTransaction(true);
            }
        }

        /// <summary>
        /// Reads four display columns of the song's Songs row into the object. The cursor indexes
        /// follow the column array. The Sharpen column becomes true only when it holds exactly 1.
        /// When no row matches, the song keeps its current values.
        /// </summary>
        public void ReadSongData(Song song, string[] strId)
        {
            Cursor cursor = _db.Query("Songs",
                                      new[] {
                                                "OrientationLock", // 0
                                                "VerticalZoom", // 1
                                                "Sharpen", // 2
                                                "SharpenLevel" // 3
                                            },
                                      "Id = ?",
                                      strId, null, null, null, null);

            if (cursor.MoveToFirst())
            {
                try
                {
                    // A conversion failure from any getter is swallowed, leaving the song's values
                    // as they were, and the cursor is still closed below.
                    song.SetSongData(cursor.GetInt(0), cursor.GetFloat(1),
                                     cursor.GetInt(2) == 1,
                                     cursor.GetInt(3));
                }
                catch (Exception e)
                {
                }
            }

            cursor.Close();
        }

        /// <summary>
        /// The in-memory flag changes before the write, so the object shows the new value even when
        /// the update throws and false is returned.
        /// </summary>
        public bool SetSharpenSong(Song song, bool sharpen)
        {
            if (song == null)
            {
                return false;
            }

            song.Sharpen = sharpen;
            var values = new ContentValues();
            values.Put("Sharpen", sharpen ? 1 : 0);

            try
            {
                // Success is a non-negative affected-row count, so an update that matched zero
                // rows still returns true and refreshes LastModified.
                var rv = _db.Update("Songs", values, "Id = ?",
                                    new[] { song.Id.ToString() }) >= 0;
                if (rv)
                {
                    UpdateLastModified(song);
                }

                return rv;
            }
            catch (Exception e)
            {
            }
            return false;
        }

        /// <summary>
        /// Same write-through pattern as SetSharpenSong, for the level column. The object is
        /// changed first and any non-negative row count counts as success.
        /// </summary>
        public bool SetSharpenLevel(Song song, int level)
        {
            if (song == null)
            {
                return false;
            }

            song.SharpenLevel = level;
            var values = new ContentValues();
            values.Put("SharpenLevel", level);

            try
            {
                var rv = _db.Update("Songs", values, "Id = ?",
                                    new[] { song.Id.ToString() }) >= 0;
                if (rv)
                {
                    UpdateLastModified(song);
                }

                return rv;
            }
            catch (Exception e)
            {
            }
            return false;
        }

        /// <summary>
        ///     Adds a single Recent object to the recent table and updates the
        ///     management list.
        /// </summary>
        /// <param name="recent">The recent object to add</param>
        /// <returns>Whether or not the operation succeeded</returns>
        public bool AddRecentObjectToDB(RecentEntry recent)
        {
            try
            {
                // Both the row replacement and the list reorder happen under the _recent lock, so
                // ClearRecentList cannot interleave with them.
                lock (_recent)
                {
                    // Song entries store the song's id and setlist entries store the setlist's id,
                    // both in the Song column, with RecentType telling them apart.
                    int entryId = recent.Type == RecentEntry.RECENT_TYPE_SONG
                                      ? recent.Song.Id
                                      : recent.Setlist.Id;

                    // Deleting any row with the same id and type first keeps one row per item.
                    // Re-opening a song moves it rather than duplicating it.
                    _db.Delete("Recent", "Song = ? AND RecentType = ?",
                               new[] {
                                         entryId.ToString(),
                                         recent.Type.ToString()
                                     });

                    var values = new ContentValues();
                    values.Put("Song", entryId);
                    values.Put("RecentType", recent.Type);
                    // The new row id is copied to the entry only when the insert reports a
                    // non-negative id, so a failed insert leaves the entry's old Id.
                    var rec = _db.Insert("Recent", null, values);

                    if (rec >= 0)
                    {
                        recent.Id = (int) rec;
                    }

                    // Drops at most one earlier list entry for the same item. Song entries match
                    // on the Song object reference and setlist entries match on setlist id. The
                    // loop breaks after the first match.
                    for (int i = 0; i < _recent.Count; i++)
                    {
                        RecentEntry tmpRecent = _recent[i];

                        if (recent.Type == RecentEntry.RECENT_TYPE_SONG &&
                            tmpRecent.Type == RecentEntry.RECENT_TYPE_SONG &&
                            ReferenceEquals(tmpRecent.Song, recent.Song) ||
                            recent.Type == RecentEntry.RECENT_TYPE_SETLIST &&
                            tmpRecent.Type == RecentEntry.RECENT_TYPE_SETLIST &&
                            tmpRecent.Setlist.Id == recent.Setlist.Id)
                        {
                            _recent.RemoveAt(i);
                            i--;
                            break;
                        }
                    }

                    // Inserting at index 0 keeps the list newest-first.
                    _recent.Insert(0, recent);
                }

                return true;
            }
            catch (Exception e)
            {
                // Any exception, such as a song entry whose Song is null, returns false. The
                // database may already have lost the old row at that point.
                return false;
            }
        }

        /// <summary>
        /// Removes the first list entry whose Id and Type match, then deletes rows whose Song
        /// column equals entryId for that type. The return value reflects only the database delete:
        /// true when at least one row went.
        /// </summary>
        public bool RemoveRecentEntry(int entryId, int entryType)
        {
            try
            {
                for (int i = 0; i < Recent.Count; i++)
                {
                    if (Recent[i].Id == entryId && Recent[i].Type == entryType)
                    {
                        Recent.RemoveAt(i);
                        break;
                    }
                }
                return _db.Delete("Recent", "Song = ? AND RecentType = ?",
                                  new[] { entryId.ToString(), entryType.ToString() }) > 0;
            }
            catch (Exception e)
            {
            }

            return false;
        }

        public bool ClearRecentList()
        {
            try
            {
                // A null where clause deletes every Recent row. The list is cleared only after the
                // delete succeeds, so a throwing delete leaves both untouched.
                _db.Delete("Recent", null, null);
                lock (_recent)
                {
                    _recent.Clear();
                }
                return true;
            }
            catch (Exception e)
            {
            }
            return false;
        }

        /// <summary>
        ///     Adds a copy of the specified song to the library
        /// </summary>
        /// <param name="song">The song to add</param>
        /// <returns>Whether or not the operation succeeded</returns>
        public Song AddSong(Song song)
        {
            return AddSong(null, null, null, null, null, null, song.Files,
                           song.AudioFiles, song.Pages, null, null, null, null, song);
        }

        /// <summary>
        ///     Adds a song with the specified attributes to the tablet library.
        /// </summary>
        /// <param name="albums">A list of songs objects representing the albums the song appears in</param>
        /// <param name="artists">A list of songs objects representing the artists the song appears in</param>
        /// <param name="genres">A list of songs objects representing the genres the song appears in</param>
        /// <param name="sourceTypes">A list of songs objects representing the source types the song appears in</param>
        /// <param name="composers">A list of songs objects representing the composers the song appears in</param>
        /// <param name="customGroups">A list of songs objects representing the custom groups the song appears in</param>
        /// <param name="files">The source files that comprise the songs pages</param>
        /// <param name="audioFiles">The list of audio files (typically pre-initialized)</param>
        /// <param name="pages">The per page song information (typically initialized during discovery phase)</param>
        /// <param name="keys"></param>
        /// <param name="sigs"></param>
        /// <param name="years"></param>
        /// <param name="collections"></param>
        /// <param name="curSong"></param>
        /// <returns>The song if it was added successfully</returns>
        public override Song AddSong(List<Album> albums, List<Artist> artists, List<Genre> genres,
            List<SourceType> sourceTypes, List<Composer> composers, List<CustomGroup> customGroups,
            List<SongFile> files, List<AudioFile> audioFiles, List<PageInfo> pages,
            List<Key> keys, List<Signature> sigs, List<Year> years, List<Collection> collections, Song curSong)
        {
            // The base class performs the inserts. Only a non-null result is appended to _songs,
            // under lock(this) like the other writers of that list.
            try
            {
                var rv = base.AddSong(albums, artists, genres, sourceTypes, composers, customGroups, files,
                                      audioFiles, pages, keys, sigs, years, collections, curSong);

                if (rv != null)
                {
                    lock (this)
                    {
                        _songs.Add(rv);
                    }
                }

                return rv;
            }
            catch (Exception e)
            {
            }

            return null;
        }

        /// <summary>
        ///     Creates a new source type table and adds it to the source type list
        /// </summary>
        /// <param name="name">The name of the new source type</param>
        /// <returns>The new source type</returns>
        public override SourceType AddNewSourceType(string name)
        {
            // The base class creates the row. A non-null result is appended and the list
            // re-sorted. Every AddNew* override below follows this add-then-sort pattern for its
            // own list.
            var type = base.AddNewSourceType(name);

            if (type != null)
            {
                _sourceTypes.Add(type);
                // A full sort after each insert keeps the list ordered by the element type's
                // comparison, at the cost of one sort per new group.
                _sourceTypes.Sort();
            }

            return type;
        }

        /// <summary>
        ///     Creates a new album table and adds it to the album list
        /// </summary>
        /// <param name="title">The title of the new album</param>
        /// <returns>The new album</returns>
        public override Album AddNewAlbum(string title)
        {
            // Albums follow the add-then-sort pattern. A null from the base leaves _albums
            // untouched.
            var album = base.AddNewAlbum(title);

            if (album != null)
            {
                _albums.Add(album);
                _albums.Sort();
            }

            return album;
        }

        /// <summary>
        ///     Creates a new artist table and adds it to the artist list
        /// </summary>
        /// <param name="name">The name of the new artist</param>
        /// <returns>The new artist</returns>
        public override Artist AddNewArtist(string name)
        {
            // Artists follow the same pattern as albums, with _artists re-sorted after each
            // successful add.
            var artist = base.AddNewArtist(name);

            if (artist != null)
            {
                _artists.Add(artist);
                _artists.Sort();
            }

            return artist;
        }

        /// <summary>
        ///     Creates a new genre table and adds it to the genre list
        /// </summary>
        /// <param name="name">The name of the new genre</param>
        /// <returns>The new genre</returns>
        public override Genre AddNewGenre(string name)
        {
            var genre = base.AddNewGenre(name);

            if (genre != null)
            {
                _genres.Add(genre);
                _genres.Sort();
            }

            return genre;
        }
        
        /// <summary>
        ///     Creates a new custom group table and adds it to the custom group list
        /// </summary>
        /// <param name="name">The name of the new custom group</param>
        /// <returns>The new custom group</returns>
        public override CustomGroup AddNewCustomGroup(string name)
        {
            var custom = base.AddNewCustomGroup(name);

            if (custom != null)
            {
                _customGroups.Add(custom);
                _customGroups.Sort();
            }

            return custom;
        }

        /// <summary>
        ///     Creates a new composer table and adds it to the composer list
        /// </summary>
        /// <param name="name">The name of the new composer</param>
        /// <returns>The new composer</returns>
        public override Composer AddNewComposer(string name)
        {
            var composer = base.AddNewComposer(name);

            if (composer != null)
            {
                _composers.Add(composer);
                _composers.Sort();
            }

            return composer;
        }

        /// <summary>
        ///     Creates a new key table and adds it to the key list
        /// </summary>
        /// <param name="name">The name of the new key</param>
        /// <returns>The new key</returns>
        public override Key AddNewKey(string name)
        {
            var key = base.AddNewKey(name);

            if (key != null)
            {
                _keys.Add(key);
                _keys.Sort();
            }

            return key;
        }

        /// <summary>
        ///     Creates a new year table and adds it to the year list
        /// </summary>
        /// <param name="name">The name of the new year</param>
        /// <returns>The new year</returns>
        public override Year AddNewYear(string name)
        {
            var year = base.AddNewYear(name);

            if (year != null)
            {
                _years.Add(year);
                _years.Sort();
            }

            return year;
        }

        /// <summary>
        ///     Creates a new signature table and adds it to the signature list
        /// </summary>
        /// <param name="name">The name of the new signature</param>
        /// <returns>The new signature</returns>
        public override Signature AddNewSignature(string name)
        {
            var sig = base.AddNewSignature(name);

            if (sig != null)
            {
                _signatures.Add(sig);
                _signatures.Sort();
            }

            return sig;
        }

        /// <summary>
        /// Creates a group of the specified type and adds it to the database
        /// </summary>
        /// <param name="name">The name of the group</param>
        /// <param name="groupType">The type of the group to create</param>
        /// <returns>The newly created group</returns>
        public SongGroup AddNewGroup(string name, int groupType)
        {
            if (groupType == SongGroup.GROUP_TYPE_ALBUMS)
            {
                return AddNewAlbum(name);
            }

            if (groupType == SongGroup.GROUP_TYPE_ARTISTS)
            {
                return AddNewArtist(name);
            }

            if (groupType == SongGroup.GROUP_TYPE_COMPOSERS)
            {
                return AddNewComposer(name);
            }

            if (groupType == SongGroup.GROUP_TYPE_CUSTOM_GROUPS)
            {
                return AddNewCustomGroup(name);
            }

            if (groupType == SongGroup.GROUP_TYPE_GENRES)
            {
                return AddNewGenre(name);
            }

            if (groupType == SongGroup.GROUP_TYPE_KEYS)
            {
                return AddNewKey(name);
            }

            if (groupType == SongGroup.GROUP_TYPE_SIGNATURES)
            {
                return AddNewSignature(name);
            }

            if (groupType == SongGroup.GROUP_TYPE_SOURCE_TYPES)
            {
                return AddNewSourceType(name);
            }

            if (groupType == SongGroup.GROUP_TYPE_SETLISTS)
            {
                return AddSetlist(name);
            }

            if (groupType == SongGroup.GROUP_TYPE_COLLECTIONS)
            {
                return AddCollection(name);
            }

            if (groupType == SongGroup.GROUP_TYPE_YEARS)
            {
                return AddNewYear(name);
            }

            return null;
        }

        /// <summary>
        /// Clones the specified group and adds the new instance to the database
        /// </summary>
        /// <param name="group">The group to clone</param>
        /// <param name="addSetlistNotes">If the group is a setlist, whether its song notes are copied as well</param>
        /// <returns>The newly added group</returns>
        public SongGroup AddNewGroup(SongGroup group, bool addSetlistNotes)
        {
            // Clones a group by creating a fresh one of the same type and name. It then copies the
            // sort settings, dates and, for setlists, position and optionally notes.
            if (group == null) return null;

            BeginTransaction();

            // The name comes from the source group's ToString and the type from its GroupId, so
            // the clone goes into the same list and table as the source.
            var newGroup = AddNewGroup(group.ToString(), group.GroupId);
            // These copies change only the object. The creator above wrote fresh dates and default
            // sort values, so the rows are rewritten below with the source's values.
            newGroup.SortBy = group.SortBy;
            newGroup.Ascending = group.Ascending;
            newGroup.CreationDate = group.CreationDate;
            newGroup.LastModified = group.LastModified;

            // Setlists keep extra columns, LastPage and LastIndex, so they get their own update of
            // the Setlists row.
            if (newGroup.GroupId == SongGroup.GROUP_TYPE_SETLISTS)
            {
                var setlist = (Setlist) newGroup;
                var srcSetlist = (Setlist) group;
                setlist.LastPage = srcSetlist.LastPage;
                setlist.LastSong = srcSetlist.LastSong;

                var vals = new ContentValues();
                vals.Put("SortBy", setlist.SortBy);
                vals.Put("LastPage", setlist.LastPage);
                vals.Put("LastIndex", setlist.LastSong);
                vals.Put("DateCreated", setlist.CreationDate);
                vals.Put("LastModified", setlist.LastModified);
                vals.Put("Ascending", setlist.Ascending ? 1 : 0);
                _db.Update("Setlists", vals, "Id = ?", new[] {setlist.Id.ToString()});

                // Notes are copied only on request and only when the source's map has been read.
                // An unread (null) map leaves the clone with no notes map.
                if (addSetlistNotes && srcSetlist.SongNotesMap != null)
                {
                    setlist.SongNotesMap = new SparseArray<SetlistSongNotes>(srcSetlist.SongNotesMap);
                    // Iterating a snapshot lets the loop replace and remove entries in the clone's
                    // map without changing the collection being walked.
                    var notesList = new List<SetlistSongNotes>(setlist.SongNotesMap.Values);

                    foreach (var notes in notesList)
                    {
                        if (notes.Notes.Length > 0)
                        {
                            // The clone gets its own copy, stored as a new row, so the source
                            // setlist's notes keep their object and row.
                            var copy = notes.Clone();
                            // An Id of -1 makes SetSetlistSongNotes insert a new row rather than
                            // update the source's row. The row's SetlistId is the clone's id.
                            copy.Id = -1;
                            copy.SetlistId = setlist.Id;
                            setlist.SongNotesMap[copy.SongId] = copy;
                            SetSetlistSongNotes(setlist, copy);
                        }
                        else
                        {
                            // Empty notes are dropped from the clone's map and are not stored.
                            setlist.SongNotesMap.Remove(notes.SongId);
                        }
                    }
                }
            }
            else
            {
                var vals = new ContentValues();
                vals.Put("SortBy", newGroup.SortBy);
                vals.Put("DateCreated", newGroup.CreationDate);
                vals.Put("LastModified", newGroup.LastModified);
                vals.Put("Ascending", newGroup.Ascending ? 1 : 0);
                // The table and id column come from the source group's DbList. The clone has the
                // same type, so they name the clone's table too, and the filter targets the
                // clone's id.
                _db.Update(group.DbList.GROUP_TABLE, vals, group.DbList.GROUP_ID + " = ?",
                           new[] {newGroup.Id.ToString()});
            }

            // Commits the clone's creation and all the updates above together.
            EndTransaction(true);

            return newGroup;
        }

        /// <summary>
        /// Deletes all four MIDI-related tables' rows for the song, then unregisters its listen
        /// commands from memory. With inTransaction false it manages its own transaction on _db
        /// directly.
        /// </summary>
        public bool RemoveMidiCommands(Song song, bool inTransaction)
        {
            if (!inTransaction)
            {
                _db.BeginTransaction();
            }

            string[] songId = { song.Id.ToString() };

            try
            {
                _db.Delete("MIDI", "SongId = ?", songId);
                _db.Delete("MidiSysex", "SongId = ?", songId);
                _db.Delete("BatchMIDI", "SongId = ?", songId);
                _db.Delete("BatchMidiSysex", "SongId = ?", songId);

                // RemoveMidiListenCommands also locks this. Monitor locks are re-entrant, so the
                // nested lock does not block.
                lock (this)
                {
                    RemoveMidiListenCommands(song);
                }
            }
            catch (Exception e)
            {
                // The error path ends the transaction without SetTransactionSuccessful and reports
                // false.
                if (!inTransaction)
                {
                    _db.EndTransaction();
                }
                return false;
            }

            if (!inTransaction)
            {
                _db.SetTransactionSuccessful();
                _db.EndTransaction();
            }

            return true;
        }

        /// <summary>
        ///     Removes a song permanently from the tablet.
        /// </summary>
        /// <param name="song">The song to remove</param>
        /// <param name="deleteFiles">Whether or not the source files should also be deleted</param>
        /// <param name="deleteAudioFiles"></param>
        /// <param name="inTransaction">Whether or not this method is being performed within a database transaction</param>
        /// <returns>Whether of not the operation succeeded</returns>
        public bool RemoveSong(Song song, bool deleteFiles, bool deleteAudioFiles, bool inTransaction)
        {
            // Loads the file and MIDI lists first, because the deletion flags and listen-command
            // cleanup below read them.
            if (!song.TableValuesInitialized)
            {
                InitializeSong(song, false);
            }

            // Marks source files for deletion. Blank and invalid entries are skipped. An internal
            // file on an Android tablet whose path has no delimiter is flagged directly. Any other
            // file is flagged only when at most one Files row uses its path. For example, two
            // songs sharing one PDF give a count of 2, so the file stays.
            if (deleteFiles)
            {
                foreach (SongFile songFile in song.Files)
                {
                    if (songFile.IsBlank || songFile.IsInvalid)
                    {
                        continue;
                    }

                    if (songFile.IsInternal && TabletConfig.IsAndroidTablet && !songFile.AndroidPath.Contains(TabletConfig.PathDelimiter))
                    {
                        songFile.FlaggedForDeletion = true;
                    }
                    else if (GetSongFileCount(songFile.AndroidPath) <= 1)
                    {
                        songFile.FlaggedForDeletion = true;
                    }
                }
            }

            // Same rule for audio files, except the internal check tests for a literal "/" and
            // does not look at the tablet type.
            if (deleteAudioFiles)
            {
                foreach (AudioFile audioFile in song.AudioFiles)
                {
                    if (audioFile.IsInternal && !audioFile.AndroidPath.Contains("/"))
                    {
                        audioFile.FlaggedForDeletion = true;
                    }
                    else if (GetSongAudioFileCount(audioFile.AndroidPath) <= 1)
                    {
                        audioFile.FlaggedForDeletion = true;
                    }
                }
            }

            if (!inTransaction)
            {
                _db.BeginTransaction();
            }

            // The base removal does the main deletes. If it fails, the transaction this method
            // opened is ended unmarked and nothing in memory changes.
            if (!RemoveSong(song))
            {
                if (!inTransaction)
                {
                    _db.EndTransaction();
                }
                return false;
            }

            // The song leaves _songs under the same lock AddSong uses, and then leaves the id
            // mapping.
            lock (this)
            {
                _songs.Remove(song);
            }

            _songMapping.Remove(song.Id);
            var Id_as_a_string = new[] { song.Id.ToString() };
            // Failures in these two deletes are ignored so the removal continues.
            try
            {
                _db.Delete("MIDI", "SongId = ?", Id_as_a_string);
                _db.Delete("MidiSysex", "SongId = ?", Id_as_a_string);
            }
            catch (Exception e)
            {
            }

            // Collects each listen command whose Id matches one of the song's commands, together
            // with the list that holds it, and drops it from _midiMap. The removals run after the
            // loops because removing from a list while foreach walks it throws
            // InvalidOperationException.
            lock (this)
            {
                var listList = new List<List<MidiCommand>>();
                var cmds = new List<MidiCommand>();

                foreach (var cmd in song.MidiCommands)
                {
                    for (int i = 0; i < _listenCommands.Count; i++)
                    {
                        var commandList = _listenCommands.Values;

                        foreach (var commands in commandList)
                        {
                            foreach (var command in commands)
                            {
                                if (cmd.Id == command.Id)
                                {
                                    listList.Add(commands);
                                    cmds.Add(command);
                                    _midiMap.Remove(command);
                                }
                            }
                        }
                    }
                }

                // listList[i] and cmds[i] are filled together, so each command is removed from the
                // list it was found in.
                for (int i = 0; i < cmds.Count; i++)
                {
                    listList[i].Remove(cmds[i]);
                }
            }

            // These deletes are outside the try block, so an exception here leaves this method
            // with the transaction still open.
            _db.Delete("BatchMIDI", "SongId = ?", Id_as_a_string);
            _db.Delete("BatchMidiSysex", "SongId = ?", Id_as_a_string);
            _db.Delete("SmartButtons", "SongId = ?", Id_as_a_string);
            _db.Delete("SmartButtonMIDI", "SongId = ?", Id_as_a_string);
            _db.Delete("SmartMidiSysex", "SongId = ?", Id_as_a_string);

            if (!inTransaction)
            {
                _db.SetTransactionSuccessful();
                _db.EndTransaction();
            }

            // Removes every recent entry whose Song is this object. The i-- re-checks the index
            // that RemoveAt shifted the next entry into. Setlist entries are matched by reference
            // to Song, so they are kept.
            for (int i = 0; i < _recent.Count; i++)
            {
                if (ReferenceEquals(_recent[i].Song, song))
                {
                    _recent.RemoveAt(i);
                    i--;
                }
            }

            return true;
        }

        /// <summary>
        /// Counts Files rows whose Path equals the given path after the storage directory prefix is
        /// removed, by stepping through the cursor. No match gives 0. RemoveSong treats a count of
        /// 1 or less as "used by this song only".
        /// </summary>
        public int GetSongFileCount(string file)
        {
            int num = 0;
            string searchFile = RemoveStorageDirFromPath(file);
            var wi = _db.Query("Files", new[] { "Id" }, "Path = ?", new[] { searchFile }, null, null, null, null);

            if (wi.MoveToFirst())
            {
                do
                {
                    num++;
                }
                while (wi.MoveToNext());
            }

            wi.Close();
            return num;
        }

        /// <summary>
        /// Audio counterpart of GetSongFileCount. It counts AudioFiles rows by their File column
        /// after the same storage prefix removal.
        /// </summary>
        public int GetSongAudioFileCount(string file)
        {
            int num = 0;
            string searchFile = RemoveStorageDirFromPath(file);
            var wi = _db.Query("AudioFiles", new[] { "Id" }, "File = ?", new[] { searchFile },
                               null, null, null, null);

            if (wi.MoveToFirst())
            {
                do
                {
                    num++;
                }
                while (wi.MoveToNext());
            }

            wi.Close();
            return num;
        }

        /// <summary>
        ///     Updates the position for the specified page of the song and
        ///     determines whether to save zoom and offset information to the
        ///     portrait or landscape orientation.
        /// </summary>
        /// <param name="song">The song to update</param>
        /// <param name="page">The page (absolute page) to update</param>
        /// <param name="info">The page info used when updating</param>
        /// <param name="landscape">Whether or not the view is in landscape mode</param>
        /// <returns>Whether or not the operation succeeded</returns>
        public bool UpdatePosition(Song song, int page, PageInfo info, bool landscape)
        {
            var values = new ContentValues();

            // Only the three columns for the current orientation are written, so the other
            // orientation's stored zoom and pan stay as they were.
            if (landscape)
            {
                values.Put("LandZoom", info.LandscapeZoom);
                values.Put("LandPanX", info.LandscapePanX);
                values.Put("LandPanY", info.LandscapePanY);
            }
            else
            {
                values.Put("Zoom", info.PortraitZoom);
                values.Put("PortPanX", info.PortraitPanX);
                values.Put("PortPanY", info.PortraitPanY);
            }

            // Success needs at least one row for this song and page. LastModified is not touched.
            return _db.Update("ZoomPerPage", values,
                              "SongId = ? AND Page = ?",
                              new[] {
                                        song.Id.ToString(), page.ToString()
                                    }) >= 1;
        }

        /// <summary>
        /// Writes both orientations' zoom and pan for each page in the set. rv is ANDed per page,
        /// so one page without a row makes the result false while the others are still written. An
        /// empty set returns true.
        /// </summary>
        public bool UpdatePositionAll(Song song, bool inTransaction, HashSet<PageInfo> set)
        {
            var rv = true;
            if (!inTransaction)
            {
                _db.BeginTransaction();
            }

            string songId = song.Id.ToString();

            try
            {
                // One ContentValues object is reused and cleared for each page, so no column from
                // the previous page carries over.
                var values = new ContentValues();

                foreach (PageInfo info in set)
                {
                    values.Clear();
                    values.Put("LandZoom", info.LandscapeZoom);
                    values.Put("LandPanX", info.LandscapePanX);
                    values.Put("LandPanY", info.LandscapePanY);
                    values.Put("Zoom", info.PortraitZoom);
                    values.Put("PortPanX", info.PortraitPanX);
                    values.Put("PortPanY", info.PortraitPanY);
                    rv &= _db.Update("ZoomPerPage", values,
                                     "SongId = ? AND Page = ?",
                                     new[] {
                                               songId, info.AbsolutePage.ToString()
                                           }
                                         ) >= 1;
                }

                if (!inTransaction)
                {
                    _db.SetTransactionSuccessful();
                    _db.EndTransaction();
                }

                return rv;
            }
            catch (Exception e)
            {
            }

            // Reached only after an exception. A transaction this method opened is ended without
            // SetTransactionSuccessful.
            if (!inTransaction)
            {
                _db.EndTransaction();
            }
            return false;
        }

        /// <summary>
        /// Resets every page of each song in the setlist to zoom 100 and pan 0. One update filtered
        /// only by SongId covers all of that song's page rows.
        /// </summary>
        public bool ResetPositionAll(Setlist setlist)
        {
            var rv = true;
            _db.BeginTransaction();

            try
            {
                var values = new ContentValues();

                foreach (Song song in setlist.Songs)
                {
                    string songId = song.Id.ToString();
                    values.Clear();
                    values.Put("LandZoom", 100.0f);
                    values.Put("LandPanX", 0.0f);
                    values.Put("LandPanY", 0.0f);
                    values.Put("Zoom", 100.0f);
                    values.Put("PortPanX", 0.0f);
                    values.Put("PortPanY", 0.0f);

                    rv &= _db.Update("ZoomPerPage", values,
                                     "SongId = ?",
                                     new[] { songId }) >= 1;

                    // Once any song's update affects no row, rv stays false and LastModified is
                    // skipped for that song and every later one.
                    if (rv)
                    {
                        UpdateLastModified(song);
                    }
                }

                _db.SetTransactionSuccessful();
                _db.EndTransaction();
                return rv;
            }
            catch (Exception e)
            {
            }

            _db.EndTransaction();
            return false;
        }

        /// <summary>
        /// Saves one orientation's zoom and pan for each page in the set, inside its own
        /// transaction. UpdateLastModified runs after the commit, whatever rv is.
        /// </summary>
        public bool UpdatePositionAll(Song song, HashSet<PageInfo> set, bool landscape)
        {
            var rv = true;
            _db.BeginTransaction();
            string songId = song.Id.ToString();

            try
            {
                var values = new ContentValues();

                foreach (PageInfo info in set)
                {
                    values.Clear();

                    if (landscape)
                    {
                        values.Put("LandZoom", info.LandscapeZoom);
                        values.Put("LandPanX", info.LandscapePanX);
                        values.Put("LandPanY", info.LandscapePanY);
                    }
                    else
                    {
                        values.Put("Zoom", info.PortraitZoom);
                        values.Put("PortPanX", info.PortraitPanX);
                        values.Put("PortPanY", info.PortraitPanY);
                    }

                    rv &= _db.Update("ZoomPerPage", values,
                                    "SongId = ? AND Page = ?",
                                    new[] {
                                            songId, info.AbsolutePage.ToString()
                                        }
                                ) >= 1;
                }

                _db.SetTransactionSuccessful();
                _db.EndTransaction();
                UpdateLastModified(song);
                return rv;
            }
            catch (Exception e)
            {
            }

            _db.EndTransaction();
            return false;
        }

        /// <summary>
        /// Saves only pan offsets for one orientation, leaving zoom untouched, and does not refresh
        /// LastModified.
        /// </summary>
        public bool UpdatePan(Song song, HashSet<PageInfo> set, bool landscape)
        {
            var rv = true;
            _db.BeginTransaction();
            string songId = song.Id.ToString();

            try
            {
                var values = new ContentValues();

                foreach (PageInfo info in set)
                {
                    values.Clear();

                    if (landscape)
                    {
                        values.Put("LandPanX", info.LandscapePanX);
                        values.Put("LandPanY", info.LandscapePanY);
                    }
                    else
                    {
                        values.Put("PortPanX", info.PortraitPanX);
                        values.Put("PortPanY", info.PortraitPanY);
                    }

                    rv &= _db.Update("ZoomPerPage", values,
                                    "SongId = ? AND Page = ?",
                                    new[] {
                                            songId, info.AbsolutePage.ToString()
                                        }
                                ) >= 1;
                }

                _db.SetTransactionSuccessful();
                _db.EndTransaction();
                return rv;
            }
            catch (Exception e)
            {
            }

            _db.EndTransaction();
            return false;
        }

        /// <summary>
        /// Stores both half-page scroll offsets for one page. The update and the LastModified
        /// change share a transaction, which commits even when no row matched and ret is false.
        /// </summary>
        public bool UpdateHalfPagePositions(Song song, PageInfo info)
        {
            var values = new ContentValues();
            values.Put("FirstHalfY", info.FirstHalfOffsetY);
            values.Put("SecondHalfY", info.SecondHalfOffsetY);

            _db.BeginTransaction();
            bool ret = _db.Update("ZoomPerPage", values,
                                  "SongId = ? AND Page = ?",
                                  new[] {
                                            song.Id.ToString(),
                                            info.AbsolutePage.ToString()
                                        }
                                      ) >= 1;
            if (ret)
            {
                UpdateLastModified(song);
            }

            _db.SetTransactionSuccessful();
            _db.EndTransaction();
            return ret;
        }

        /// <summary>
        /// Stores the song's vertical scroll zoom without a transaction. LastModified changes only
        /// when a row was updated.
        /// </summary>
        public bool UpdateVerticalZoom(Song song, float zoom)
        {
            var values = new ContentValues();
            values.Put("VerticalZoom", zoom);

            var ret = _db.Update("Songs", values, "Id = ?",
                                 new[] {song.Id.ToString()}) >= 1;
            if (ret)
            {
                UpdateLastModified(song);
            }

            return ret;
        }

        /// <summary>
        /// Sets vertical zoom back to 1.0 for each song in the setlist in one transaction.
        /// LastModified is updated for each song whether or not its row was found.
        /// </summary>
        public bool ResetVerticalZoom(Setlist setlist)
        {
            _db.BeginTransaction();
            var values = new ContentValues();
            values.Put("VerticalZoom", 1.0f);

            var ret = true;

            foreach (Song song in setlist.Songs)
            {
                ret &= _db.Update("Songs", values, "Id = ?",
                                   new[] {song.Id.ToString()}) >= 1;
                UpdateLastModified(song);
            }

            _db.SetTransactionSuccessful();
            _db.EndTransaction();
            return ret;
        }

        /// <summary>
        ///     Updates the tempo for the song at the specified index
        /// </summary>
        /// <param name="song">The song to update</param>
        /// <param name="tempoIndex">The tempo to update</param>
        /// <returns>Whether or not the operation succeeded</returns>
        public bool UpdateTempo(Song song, int tempoIndex)
        {
            // Only indexes inside the song's tempo list are written. A negative index would throw
            // from the list access.
            if (tempoIndex < song.Tempos.Count)
            {
                var values = new ContentValues();
                values.Put("Tempo", song.Tempos[tempoIndex]);

                // The row is keyed by song id and tempo index. Any non-negative row count counts
                // as success.
                var ret = _db.Update("Tempos", values,
                                     "SongId = ? AND TempoIndex = ?",
                                     new[] {
                                               song.Id.ToString(),
                                               tempoIndex.ToString()
                                           }) >= 0;
                if (ret)
                {
                    UpdateLastModified(song);
                }

                return ret;
            }

            return false;
        }

        /// <summary>
        ///     Updates the song's first numeric time signature
        /// </summary>
        /// <param name="song">The song to update</param>
        /// <returns>Whether or not the operation succeeded</returns>
        public bool UpdateSig1(Song song)
        {
            if (song == null || song.MetronomeSettings == null)
            {
                return false;
            }

            var values = new ContentValues();
            values.Put("Sig1", song.MetronomeSettings.Sig1);

            var ret = _db.Update("MetronomeSettings", values, "SongId = ?",
                                 new[] {song.Id.ToString()}) >= 0;
            if (ret)
            {
                UpdateLastModified(song);
            }

            return ret;
        }

        /// <summary>
        ///     Updates the song's second numeric time signature
        /// </summary>
        /// <param name="song">The song to update</param>
        /// <returns>Whether or not the operation succeeded</returns>
        public bool UpdateSig2(Song song)
        {
            if (song == null || song.MetronomeSettings == null)
            {
                return false;
            }

            var values = new ContentValues();
            values.Put("Sig2", song.MetronomeSettings.Sig2);

            var ret = _db.Update("MetronomeSettings", values, "SongId = ?",
                                 new[] {song.Id.ToString()}) >= 0;
            if (ret)
            {
                UpdateLastModified(song);
            }

            return ret;
        }

        /// <summary>
        ///     Updates the song's subdivision setting
        /// </summary>
        /// <param name="song">The song to update</param>
        /// <returns>Whether or not the operation succeeded</returns>
        public bool UpdateSubdivision(Song song)
        {
            if (song == null || song.MetronomeSettings == null)
            {
                return false;
            }

            var values = new ContentValues();
            values.Put("Subdivision", song.MetronomeSettings.SubDiv);

            var ret = _db.Update("MetronomeSettings", values, "SongId = ?",
                                 new[] {song.Id.ToString()}) >= 0;
            if (ret)
            {
                UpdateLastModified(song);
            }

            return ret;
        }

        /// <summary>
        ///     Updates whether to accent only the first beat per measure
        /// </summary>
        /// <param name="song">The song to update</param>
        /// <returns>Whether or not the operation succeeded</returns>
        public bool UpdateAccentFirst(Song song)
        {
            if (song == null || song.MetronomeSettings == null)
            {
                return false;
            }

            var values = new ContentValues();
            // The boolean is stored as 1 or 0, as with the other flag columns in this class.
            values.Put("AccentFirst", song.MetronomeSettings.AccentFirst ? 1 : 0);

            var ret = _db.Update("MetronomeSettings", values, "SongId = ?",
                                 new[] {song.Id.ToString()}) >= 0;
            if (ret)
            {
                UpdateLastModified(song);
            }

            return ret;
        }

        /// <summary>
        ///     Updates which sound effect is used when the metronome ticks
        /// </summary>
        /// <param name="song">The song to update</param>
        /// <returns>Whether or not the operation succeeded</returns>
        public bool UpdateSoundFx(Song song)
        {
            if (song == null || song.MetronomeSettings == null)
            {
                return false;
            }

            var values = new ContentValues();
            values.Put("SoundFX", song.MetronomeSettings.SoundFx);

            var ret = _db.Update("MetronomeSettings", values, "SongId = ?",
                                 new[] {song.Id.ToString()}) >= 0;
            if (ret)
            {
                UpdateLastModified(song);
            }

            return ret;
        }

        /// <summary>
        ///     Updates the metronome playback settings for a single song
        /// </summary>
        /// <param name="song">The song to update</param>
        /// <param name="info">The page whose beats per page are saved</param>
        /// <returns>Whether or not the operation succeeded</returns>
        public bool UpdateMetronomePlaybackSettings(Song song, PageInfo info)
        {
            if (song == null || song.MetronomeSettings == null)
            {
                return false;
            }

            var values = new ContentValues();
            values.Put("AutoStart", song.MetronomeSettings.AutoStart ? 1 : 0);
            values.Put("CountIn", song.MetronomeSettings.CountIn ? 1 : 0);
            values.Put("NumberCount", song.MetronomeSettings.MeasureCount);
            values.Put("AutoTurn", song.MetronomeSettings.AutoTurn ? 1 : 0);

            var ret = _db.Update("MetronomeSettings", values, "SongId = ?",
                                 new[] {song.Id.ToString()}) >= 0;

            if (ret)
            {
                UpdateLastModified(song);
                values.Clear();
                values.Put("BeatsPerPage", info.BeatsPerPage);

                ret = _db.Update("MetronomeBeatsPerPage", values,
                                 "SongId = ? AND Page = ?", new[] {song.Id.ToString(), info.AbsolutePage.ToString()}) >= 0;
            }

            return ret;
        }

        /// <summary>
        ///     Saves the metronome playback settings of each song in the list.
        /// </summary>
        /// <param name="songs">The songs to update</param>
        /// <returns>Whether or not the operation succeeded</returns>
        public bool UpdateMetronomePlaybackSettings(List<Song> songs)
        {
            if (songs == null)
            {
                return false;
            }

            _db.BeginTransaction();

            var rv = true;

            foreach (Song song in songs)
            {
                if (song.MetronomeSettings != null)
                {
                    var values = new ContentValues();
                    values.Put("AutoStart", song.MetronomeSettings.AutoStart ? 1 : 0);
                    values.Put("CountIn", song.MetronomeSettings.CountIn ? 1 : 0);
                    values.Put("NumberCount", song.MetronomeSettings.MeasureCount);
                    values.Put("AutoTurn", song.MetronomeSettings.AutoTurn ? 1 : 0);

                    rv &= _db.Update("MetronomeSettings", values, "SongId = ?",
                                      new[] { song.Id.ToString() }) >= 0;
                    if (rv)
                    {
                        UpdateLastModified(song);
                    }
                }
            }

            _db.SetTransactionSuccessful();
            _db.EndTransaction();
            return rv;
        }

        /// <summary>
        /// Copies the given link's radius to every link of every loaded song and refreshes
        /// LastModified on songs that changed. A single update with no filter then sets Radius on
        /// all Links rows. A null link or one with a negative id returns false.
        /// </summary>
        public bool UpdateAllLinkRadius(Link link)
        {
            if (link == null || link.Id < 0)
            {
                return false;
            }

            _db.BeginTransaction();

            foreach (Song song in Songs)
            {
                bool modified = false;

                foreach (Link currentLink in song.Links)
                {
                    if (currentLink.Radius != link.Radius)
                    {
                        currentLink.Radius = link.Radius;
                        modified = true;
                    }
                }

                if (modified)
                {
                    UpdateLastModified(song);
                }
            }

            var values = new ContentValues();
            values.Put("Radius", link.Radius);
            _db.Update("Links", values, null, null);

            _db.SetTransactionSuccessful();
            _db.EndTransaction();

            return true;
        }

        /// <summary>
        ///     Updates the song, replacing the song in the database represented by
        ///     the originalSong object.  The song to replace is denoted by originalSong.SongId
        /// </summary>
        /// <param name="curSong">A song object containing all the new updated information</param>
        /// <param name="originalSong">A song object containing all the original song information</param>
        /// <param name="albums">The list of albums to replace in the song</param>
        /// <param name="artists">The list of artists to replace in the song</param>
        /// <param name="genres">The list of genres to replace in the song</param>
        /// <param name="composers"> </param>
        /// <param name="customGroups"> </param>
        /// <param name="keys"> </param>
        /// <param name="sigs"> </param>
        /// <param name="sourceTypes"> </param>
        /// <param name="years"> </param>
        /// <param name="collections"> </param>
        /// <param name="inTransaction"></param>
        /// <returns></returns>
        public bool UpdateSong(Song curSong, Song originalSong,
            List<Album> albums, List<Artist> artists, List<Genre> genres,
            List<Composer> composers, List<CustomGroup> customGroups,
            List<Key> keys, List<Signature> sigs,
            List<SourceType> sourceTypes, List<Year> years, List<Collection> collections, bool inTransaction)
        {
            // The caller may already hold a transaction. Otherwise this method opens one and
            // commits it only after UpdateSongData succeeds.
            if (!inTransaction)
            {
                _db.BeginTransaction();
            }

            // One timestamp serves as the song's LastModified for this whole edit.
            long callTime = TimeUtils.GetCurrentTimeAsMillis();

            var values = new ContentValues();
            values.Put("Title", curSong.Title);
            values.Put("SortTitle", curSong.CustomSortTitle);
            values.Put("Difficulty", curSong.Difficulty);
            values.Put("Keywords", curSong.Keywords);
            values.Put("Custom", curSong.Custom);
            values.Put("Custom2", curSong.Custom2);
            values.Put("VerticalZoom", curSong.VerticalScrollZoom);
            values.Put("OrientationLock", curSong.OrientationLock);
            values.Put("Sharpen", curSong.Sharpen);
            values.Put("SharpenLevel", curSong.SharpenLevel);
            values.Put("Duration", curSong.Duration);
            values.Put("Stars", curSong.Rating);
            values.Put("AutoStartAudio", curSong.AutoStartAudio ? 1 : 0);
            values.Put("SongId", curSong.SongId);

            curSong.LastModified = callTime;
            values.Put("LastModified", curSong.LastModified);

            // A changed custom sort title invalidates the cached sortable value.
            if (!curSong.CustomSortTitle.Equals(originalSong.CustomSortTitle))
            {
                curSong.ResetSortableValue();
            }

            try
            {
                // curSong takes over the original's id, so every write below targets the original
                // row.
                curSong.Id = originalSong.Id;

                // If no Songs row has this id, the edit stops with false before any group or tempo
                // changes.
                if (_db.Update("Songs", values, "Id = ?",
                                new[] { curSong.Id.ToString() }) <= 0)
                {
                    _db.EndTransaction();
                    return false;
                }

                var idAsStr = new string[] { originalSong.Id.ToString() };
                // Each ResolveDelta call passes true because a transaction is already open. Group
                // rows are added or removed by comparing the new list with the original song's
                // array.
                ResolveDelta(albums, originalSong.Albums, curSong, originalSong, true);
                ResolveDelta(artists, originalSong.Artists, curSong, originalSong, true);
                ResolveDelta(genres, originalSong.Genres, curSong, originalSong, true);
                ResolveDelta(composers, originalSong.Composers, curSong, originalSong, true);
                ResolveDelta(customGroups, originalSong.CustomGroups, curSong, originalSong, true);
                ResolveDelta(keys, originalSong.Keys, curSong, originalSong, true);
                ResolveDelta(sigs, originalSong.Signatures, curSong, originalSong, true);
                ResolveDelta(sourceTypes, originalSong.SourceTypes, curSong, originalSong, true);
                ResolveDelta(years, originalSong.Years, curSong, originalSong, true);
                ResolveDelta(collections, originalSong.Collections, curSong, originalSong, true);

                // The new lists are assigned only after the group rows have been reconciled.
                curSong.SetAlbums(albums);
                curSong.SetArtists(artists);
                curSong.SetGenres(genres);
                curSong.SetComposers(composers);
                curSong.SetSourceTypes(sourceTypes);
                curSong.SetCustomGroups(customGroups);
                curSong.SetKeys(keys);
                curSong.SetSignatures(sigs);
                curSong.SetYears(years);
                curSong.SetCollections(collections);

                // Delete and re-add any tempo values
                _db.Delete("Tempos", "SongId = ?", idAsStr);

                // Each tempo is re-inserted with its list position as TempoIndex, so tempo 0 in
                // the list becomes index 0 in the table.
                for (int i = 0; i < curSong.Tempos.Count; i++)
                {
                    AddTempoForSong(curSong.Tempos[i], i, curSong);
                }

                // The metronome settings share the same tempo list object as the song.
                curSong.MetronomeSettings.Tempos = curSong.Tempos;

                // Rewrites files, pages, links, MIDI and smart buttons inside the same
                // transaction.
                if (UpdateSongData(curSong, originalSong, true))
                {
                    if (!curSong.CustomSortTitle.Equals(originalSong.CustomSortTitle))
                    {
                        // Clears a cached value on the original object when the sort title
                        // changed.
                        originalSong.LastNonSortableValue = "";
                    }

                    if (!inTransaction)
                    {
                        _db.SetTransactionSuccessful();
                        _db.EndTransaction();
                    }

                    return true;
                }

                if (!inTransaction)
                {
                    _db.EndTransaction();
                }
                return false;
            }
            catch (Exception e)
            {
                // On any exception, whatever transaction is open is ended without being marked
                // successful.
                if (_db.InTransaction())
                {
                    _db.EndTransaction();
                }
                return false;
            }
        }

        /// <summary>
        /// Rewrites a song's file rows and all per-page tables from its current Pages in one
        /// transaction, without touching links, MIDI, smart buttons or annotations.
        /// </summary>
        public bool UpdateTextPages(Song song)
        {
            try
            {
                _db.BeginTransaction();
                var idAsStr = new[] {song.Id.ToString()};
                UpdateSongFiles(song, false, true);
                _db.Delete("ZoomPerPage", "SongId = ?", idAsStr);
                _db.Delete("Crop", "SongId = ?", idAsStr);
                _db.Delete("Bookmarks", "SongId = ?", idAsStr);
                _db.Delete("MetronomeBeatsPerPage", "SongId = ?", idAsStr);
                _db.Delete("HalfPagePos", "SongId = ?", idAsStr);

                foreach (PageInfo page in song.Pages)
                {
                    AddPage(song, page, false);
                }

                _db.SetTransactionSuccessful();
                _db.EndTransaction();
                return true;
            }
            catch (Exception e)
            {
                if (_db.InTransaction())
                {
                    _db.EndTransaction();
                }
                return false;
            }
        }

        /// <summary>
        /// Brings the song's detail tables in line with the object by deleting each table's rows
        /// for the song and inserting them again from the song. This covers files, pages, scroll
        /// settings, audio files, links, MIDI and smart buttons.
        /// </summary>
        public bool UpdateSongData(Song song, Song originalSong, bool inTransaction)
        {
            try
            {
                if (!inTransaction)
                {
                    _db.BeginTransaction();
                }

                var idAsStr = new[] { song.Id.ToString() };
                // The file rows are replaced first, before the per-page rows that follow.
                UpdateSongFiles(song, false, true);

                _db.Delete("ZoomPerPage", "SongId = ?", idAsStr);
                _db.Delete("Crop", "SongId = ?", idAsStr);
                _db.Delete("Bookmarks", "SongId = ?", idAsStr);
                _db.Delete("MetronomeBeatsPerPage", "SongId = ?", idAsStr);
                _db.Delete("HalfPagePos", "SongId = ?", idAsStr);

                SetAutoScrollSettings(song);

                // When the edited song is a different object from the original, the original's
                // page annotations are deleted and AddPage receives true for the new pages.
                if (!ReferenceEquals(originalSong, song))
                {
                    foreach (PageInfo page in originalSong.Pages)
                    {
                        if (page.Annotations != null && page.Annotations.Count > 0)
                        {
                            DeleteAnnotations(page.Annotations, true);
                        }
                    }
                }

                foreach (PageInfo page in song.Pages)
                {
                    AddPage(song, page, !ReferenceEquals(originalSong, song));
                }

                UpdateSongAudioFiles(song, false, true);

                _db.Delete("Links", "SongId = ?", idAsStr);
                foreach (Link link in song.Links)
                {
                    AddLink(link);
                }

                _db.Delete("MIDI", "SongId = ?", idAsStr);
                _db.Delete("MidiSysex", "SongId = ?", idAsStr);
                _db.Delete("BatchMIDI", "SongId = ?", idAsStr);
                _db.Delete("BatchMidiSysex", "SongId = ?", idAsStr);
                _db.Delete("SmartButtons", "SongId = ?", idAsStr);
                _db.Delete("SmartButtonMIDI", "SongId = ?", idAsStr);
                _db.Delete("SmartMidiSysex", "SongId = ?", idAsStr);

                foreach (SmartButton button in song.SmartButtons)
                {
                    AddSmartButton(song, button);
                }

                // The original's listen commands are unregistered before the new commands are
                // added, so commands whose LoadOnRecv was cleared do not stay registered.
                lock (this)
                {
                    if (originalSong != null)
                    {
                        RemoveMidiListenCommands(originalSong);
                    }
                }

                foreach (MidiCommand command in song.MidiCommands)
                {
                    // Commands are registered against originalSong, so _midiMap points at the
                    // object already in the library lists.
                    AddMidiCommand(command, originalSong);
                }

                if (!inTransaction)
                {
                    _db.SetTransactionSuccessful();
                    _db.EndTransaction();
                    return true;
                }
            }
            catch (Exception e)
            {
                if (!inTransaction && _db.InTransaction())
                {
                    _db.EndTransaction();
                }
                return false;
            }

            // Reached when the caller owns the transaction. The work is left uncommitted for the
            // caller and true is returned.
            if (!inTransaction && _db.InTransaction())
            {
                _db.EndTransaction();
            }
            return true;
        }

        /// <summary>
        /// Writes only the Title column. It returns true when a row was changed and false on no row
        /// or an exception.
        /// </summary>
        public bool UpdateSongTitle(Song song)
        {
            try
            {
                var values = new ContentValues();
                values.Put("Title", song.Title);
                return _db.Update("Songs", values, "Id = ?",
                                  new[] { song.Id.ToString() }) > 0;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Unregisters every listen command whose Id matches one of the song's commands. Each type
        /// list is walked backwards so RemoveAt does not shift an unvisited element into the
        /// current index.
        /// </summary>
        protected void RemoveMidiListenCommands(Song song)
        {
            lock (this)
            {
                int songCommandCount = song.MidiCommands.Count;

                for (int i = 0; i < songCommandCount; i++)
                {
                    MidiCommand songMidiCommand = song.MidiCommands[i];
                    // The inner loop reads ListenCommands[k] for k from 0 to Count-1, which relies
                    // on the type keys being contiguous from zero as the constructor sets them up.
                    int listenCommandTypeCount = ListenCommands.Count;

                    for (int k = 0; k < listenCommandTypeCount; k++)
                    {
                        List<MidiCommand> commandList = ListenCommands[k];
                        int numCommands = commandList.Count;

                        for (int m = numCommands - 1; m >= 0; m--)
                        {
                            MidiCommand listenMidiCommand = commandList[m];

                            if (songMidiCommand.Id == listenMidiCommand.Id)
                            {
                                commandList.RemoveAt(m);
                                _midiMap.Remove(listenMidiCommand);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the listen registry from MIDI rows flagged LoadOnRecv = 1. Each row's position
        /// in the column array fixes the cursor index used below, for example SongId at 8 and Label
        /// at 13.
        /// </summary>
        public void ReadMidiListenCommands()
        {
            var cur = _db.Query("MIDI", new[] {
                                                  "Id", "CommandType", "Cable", "Channel", "MSB", "LSB",
                                                         "Value", "CustomField", "SongId", "SendMSB", "SendLSB", "SendValue",
                                                         "InputPort", "Label"
                                              },
                                "LoadOnRecv = 1", null, null, null, null, null);

            if (cur == null)
            {
                return;
            }

            if (cur.MoveToFirst())
            {
                do
                {
                    try
                    {
                        var songId = cur.GetInt(8);
                        var song = _songMapping.Get(songId);

                        if (song == null)
                        {
                            // A continue inside this do-while jumps to the MoveToNext condition,
                            // so rows for unknown songs are skipped without ending the loop.
                            continue;
                        }

                        var commandId = cur.GetInt(0);
                        var commandType = cur.GetInt(1);
                        var label = cur.GetString(13);

                        // Types 8 and above have no list, because the constructor only creates
                        // keys 0 to 7.
                        if (commandType >= 8)
                        {
                            continue;
                        }

                        MidiCommand command;

                        if (commandType == MidiCommand.COMMAND_TYPE_SYSEX)
                        {
                            // Sysex rows need their payload from GetMidiSysex. Without one, the
                            // row is skipped.
                            var sysex = GetMidiSysex(cur.GetInt(0));

                            if (sysex == null)
                            {
                                continue;
                            }

                            command = new MidiCommand(label, commandId,
                                                      cur.GetInt(2), cur.GetInt(3),
                                                      sysex, false, true, cur.GetString(12),
                                                      "");
                        }
                        else if (commandType == MidiCommand.COMMAND_TYPE_BATCH)
                        {
                            // Batch rows carry their sub-commands, read by the parent command id.
                            var batchCommands = GetBatchCommands(commandId);
                            command = new MidiCommand(label, commandId,
                                                      cur.GetInt(2),
                                                      cur.GetInt(3), batchCommands, false,
                                                      true, cur.GetString(12),
                                                      "");
                        }
                        else
                        {
                            command = new MidiCommand(label, commandId,
                                                      commandType, cur.GetInt(2),
                                                      cur.GetInt(3),
                                                      cur.GetInt(4),
                                                      cur.GetInt(5),
                                                      cur.GetInt(6),
                                                      cur.GetInt(7),
                                // customField
                                                      false, true, cur.GetInt(9) > 0,
                                                      cur.GetInt(10) > 0, cur.GetInt(11) > 0, cur.GetString(12),
                                                      "");
                        }

                        // Filed under the command's Type, with the map entry added next, the same
                        // pairing AddMidiCommand keeps.
                        _listenCommands.Get(command.Type).Add(command);
                        _midiMap[command] = song;
                    }
                    catch (Exception e)
                    {
                    }
                } while (cur.MoveToNext());
            }
            cur.Close();
        }

        /// <summary>
        ///     Writes the MIDI command and registers it as a listen command if needed
        /// </summary>
        /// <param name="cmd">The MIDI command</param>
        /// <param name="song">The Song the command is for</param>
        /// <returns>Whether or not the operation succeeded</returns>
        public override bool AddMidiCommand(MidiCommand cmd, Song song)
        {
            // The base write and the registry update happen under the same lock as
            // RemoveMidiListenCommands. Only commands with LoadOnRecv set are registered for
            // listening.
            lock (this)
            {
                if (base.AddMidiCommand(cmd, song))
                {
                    if (cmd.LoadOnRecv)
                    {
                        _listenCommands.Get(cmd.Type).Add(cmd);
                        _midiMap[cmd] = song;
                    }

                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Returns the child commands stored for one action id. The column layout has no SongId, so
        /// InputPort sits at 11 and Label at 12. Sysex children without a payload are left out. Row
        /// errors are recorded in _lastError, and a failed query gives an empty list.
        /// </summary>
        public List<MidiCommand> ReadMidiActionCommands(int actionId)
        {
            var rv = new List<MidiCommand>();
            string[] args = { actionId.ToString() };

            try
            {
                var cur = _db.Query("BatchMidiAction", new[] {
                                                                 "Id", "CommandType", "Cable", "Channel", "MSB", "LSB",
                                                                        "Value", "CustomField", "SendMSB", "SendLSB", "SendValue",
                                                                        "InputPort", "Label"
                                                             },
                                    "ParentId = ?", args, null, null, null, null);

                if (cur.MoveToFirst())
                {
                    do
                    {
                        try
                        {
                            int commandId = cur.GetInt(0);
                            int commandType = cur.GetInt(1);
                            string label = cur.GetString(12);

                            if (commandType == MidiCommand.COMMAND_TYPE_SYSEX)
                            {
                                var sysex = GetMidiActionSysex(commandId);

                                if (sysex != null)
                                {
                                    rv.Add(new MidiCommand(label, commandId, cur.GetInt(2), cur.GetInt(3),
                                                           sysex, false, false, cur.GetString(11),
                                                           ""));
                                }
                            }
                            else
                            {
                                rv.Add(new MidiCommand(label, cur.GetInt(0), cur.GetInt(1), cur.GetInt(2),
                                                       cur.GetInt(3), cur.GetInt(4), cur.GetInt(5),
                                                       cur.GetInt(6), cur.GetInt(7),
                                                       false, false, cur.GetInt(8) > 0, cur.GetInt(9) > 0, cur.GetInt(10) > 0, cur.GetString(11),
                                                       ""));
                            }
                        }
                        catch (Exception e)
                        {
                            _lastError = e.ToString();
                        }
                    } while (cur.MoveToNext());
                }

                cur.Close();
            }
            catch (Exception e)
            {
            }

            return rv;
        }

        /// <summary>
        ///     Updates the SongFile password.
        /// </summary>
        /// <param name="file">The file to update.</param>
        /// <param name="password">The new password.</param>
        /// <returns></returns>
        public bool UpdatePassword(SongFile file, string password)
        {
            // The object keeps the new password even when the Files update changes no row.
            file.Password = password;
            var values = new ContentValues();
            values.Put("Password", password);

            return _db.Update("Files", values, "Id = ?", new[] { file.Id.ToString() }) > 0;
        }

        /// <summary>
        ///     Creates a new setlist table and adds it to the setlist list
        /// </summary>
        /// <param name="name">The name of the new setlist</param>
        /// <returns>The new setlist</returns>
        public Setlist AddSetlist(string name)
        {
            var setlist = new Setlist(name);
            setlist.SetDateCreated();
            var values = new ContentValues();
            values.Put("Name", name);
            values.Put("LastPage", 0);
            values.Put("LastIndex", 0);
            values.Put("SortBy", 0);
            values.Put("DateCreated", setlist.CreationDate);
            values.Put("LastModified", setlist.LastModified);
            values.Put("Ascending", setlist.Ascending ? 1 : 0);

            var rv = _db.Insert("Setlists", null, values);

            if (rv >= 0)
            {
                setlist.Id = (int)rv;
                _setlists.Add(setlist);
                _setlistMapping.Put(setlist.Id, setlist);
                // The sortable value must exist before Sort, which orders the list by it.
                setlist.GenerateSortableValue();
                _setlists.Sort();

                return setlist;
            }

            return null;
        }

        /// <summary>
        /// Stores a ready-made setlist and one SetlistSong row for each of its songs, in list order
        /// and within one transaction. LastPage, LastIndex and SortBy are stored as 0 whatever the
        /// object holds.
        /// </summary>
        public bool AddSetlist(Setlist setlist)
        {
            setlist.SetDateCreated();
            var setlistValues = new ContentValues();
            setlistValues.Put("Name", setlist.Name);
            setlistValues.Put("LastPage", 0);
            setlistValues.Put("LastIndex", 0);
            setlistValues.Put("SortBy", 0);
            setlistValues.Put("DateCreated", setlist.CreationDate);
            setlistValues.Put("LastModified", setlist.LastModified);
            setlistValues.Put("Ascending", setlist.Ascending ? 1 : 0);

            _db.BeginTransaction();
            var rv = _db.Insert("Setlists", null, setlistValues);
            if (rv >= 0)
            {
                setlist.Id = (int)rv;
                _setlists.Add(setlist);
                _setlistMapping[setlist.Id] = setlist;
                setlist.GenerateSortableValue();
                _setlists.Sort();

                var rvRef = true;

                foreach (Song song in setlist.Songs)
                {
                    var songValues = new ContentValues();
                    songValues.Put("SetlistId", setlist.Id);
                    songValues.Put("SongId", song.Id);

                    // rvRef becomes false if any song row fails, but the transaction still commits
                    // with the rows that did insert.
                    rvRef &= _db.Insert("SetlistSong", null, songValues) >= 0;
                }

                _db.SetTransactionSuccessful();
                _db.EndTransaction();
                return rvRef;
            }

            _db.EndTransaction();
            return false;
        }

        /// <summary>
        /// Saves the setlist row, rewrites its stored song notes, then rewrites its membership
        /// through UpdateGroupSongs.
        /// </summary>
        public bool UpdateSetlist(Setlist setlist)
        {
            var values = new ContentValues();
            setlist.LastModified = TimeUtils.GetCurrentTimeAsMillis();
            values.Put("Name", setlist.Name);
            values.Put("LastPage", setlist.LastPage);
            values.Put("LastIndex", setlist.LastSong);
            values.Put("SortBy", setlist.SortBy);
            values.Put("Ascending", setlist.Ascending ? 1 : 0);
            values.Put("LastModified", setlist.LastModified);
            string[] args = { setlist.Id.ToString() };
            int success = _db.Update("Setlists", values, "Id = ?", args);

            if (success > 0)
            {
                if (setlist.SongNotesMap == null)
                {
                    // Notes must be in memory before the rows are cleared, or they would be lost.
                    ReadSetlistNotes(setlist);
                }

                // Deletes every notes row of the setlist but keeps the map. Each non-empty entry
                // is then saved again. An entry with an old Id updates no row and so is inserted,
                // getting a new Id.
                ClearSetlistSongNotes(setlist, false);

                if (setlist.SongNotesMap != null && setlist.SongNotesMap.Count > 0)
                {
                    foreach (SetlistSongNotes notes in setlist.SongNotesMap.Values)
                    {
                        if (!string.IsNullOrEmpty(notes.Notes))
                        {
                            SetSetlistSongNotes(setlist, notes);
                        }
                    }
                }
            }

            // Membership is rewritten even when the setlist row update failed. The result is true
            // only when both succeed.
            return UpdateGroupSongs(setlist) && success > 0;
        }

        /// <summary>
        /// Saves only sort column and direction. The table comes from the supplied dbList rather
        /// than the group's own.
        /// </summary>
        public bool UpdateGroupSort(SongGroup group, DbColumnList dbList)
        {
            var vals = new ContentValues();
            vals.Put("SortBy", group.SortBy);
            vals.Put("Ascending", group.Ascending ? 1 : 0);
            string[] values = { group.Id.ToString() };

            return _db.Update(dbList.GROUP_TABLE, vals, dbList.GROUP_ID + " = ?", values) >= 0;
        }

        /// <summary>
        ///     Updates the songs within the given setlist in the database and
        ///     returns whether or not the operation succeeded
        /// </summary>
        /// <param name="group">The setlist to update songs for</param>
        /// <returns>Whether or not the operation succeeded</returns>
        public bool UpdateGroupSongs(SongGroup group)
        {
            return UpdateGroupSongs(group, false);
        }

        /// <summary>
        ///     Updates the songs within the given setlist in the database and
        ///     returns whether or not the operation succeeded
        /// </summary>
        /// <param name="group">The setlist to update songs for</param>
        /// <param name="inTransaction">Whether or not the operation is already in a transaction</param>
        /// <returns>Whether or not the operation succeeded</returns>
        public bool UpdateGroupSongs(SongGroup group, bool inTransaction)
        {
            if (!inTransaction)
            {
                _db.BeginTransaction();
            }

            bool rv = true;

            try
            {
                var dbList = group.DbList;

                if (group.Id >= 0)
                {
                    var args = new[] {group.Id.ToString()};
                    _db.Delete(dbList.GROUP_SONGS_TABLE, dbList.GROUP_SONGS_GROUP_ID + " = ?", args);
                }

                foreach (Song song in group.Songs)
                {
                    var songValues = new ContentValues();
                    songValues.Put(dbList.GROUP_SONGS_GROUP_ID, group.Id);
                    songValues.Put(dbList.GROUP_SONGS_SONG_ID, song.Id);

                    rv &= _db.Insert(dbList.GROUP_SONGS_TABLE, null, songValues) >= 0;
                }

                // Membership changes count as a modification of the group.
                rv &= UpdateLastModified(group, true);

                if (!inTransaction)
                {
                    _db.SetTransactionSuccessful();
                }
            }
            catch (Exception e)
            {
                rv = false;
            }

            // A transaction this method opened is always ended here. It counts as successful only
            // if no exception occurred.
            if (!inTransaction)
            {
                _db.EndTransaction();
            }

            return rv;
        }

        /// <summary>
        /// Removes the group from the given song
        /// </summary>
        /// <param name="group">The group to remove from the song</param>
        /// <param name="song">The song to remove the group from</param>
        /// <param name="updateLastModified"></param>
        public void RemoveGroupFromSong(SongGroup group, Song song, bool updateLastModified)
        {
            int groupId = group.GroupId;

            if (groupId == SongGroup.GROUP_TYPE_ALBUMS)
            {
                song.RemoveAlbum((Album) group);
            }
            else if (groupId == SongGroup.GROUP_TYPE_ARTISTS)
            {
                song.RemoveArtist((Artist) group);
            }
            else if (groupId == SongGroup.GROUP_TYPE_COMPOSERS)
            {
                song.RemoveComposer((Composer) group);
            }
            else if (groupId == SongGroup.GROUP_TYPE_CUSTOM_GROUPS)
            {
                song.RemoveCustomGroup((CustomGroup) group);
            }
            else if (groupId == SongGroup.GROUP_TYPE_GENRES)
            {
                song.RemoveGenre((Genre) group);
            }
            else if (groupId == SongGroup.GROUP_TYPE_KEYS)
            {
                song.RemoveKey((Key) group);
            }
            else if (groupId == SongGroup.GROUP_TYPE_SIGNATURES)
            {
                song.RemoveSignature((Signature) group);
            }
            else if (groupId == SongGroup.GROUP_TYPE_SOURCE_TYPES)
            {
                song.RemoveSourceType((SourceType) group);
            }
            else if (groupId == SongGroup.GROUP_TYPE_YEARS)
            {
                song.RemoveYear((Year)group);
            }
            else if (groupId == SongGroup.GROUP_TYPE_COLLECTIONS)
            {
                song.RemoveCollection((Collection)group);
            }

            if (updateLastModified)
            {
                UpdateLastModified(song);
            }
        }

        /// <summary>
        /// Makes the song's stored memberships of one group type match list. Groups the song had
        /// but the new list lacks are removed, and groups in the list the song lacked are added.
        /// </summary>
        public void ResolveDelta<T>(List<T> list, T[] originalList, Song newSong, Song originalSong, bool inTransaction)
            where T : SongGroup
        {
            if (!inTransaction)
            {
                _db.BeginTransaction();
            }

            // Remove the song from any old groups
            if (originalList != null && originalList.Length > 0)
            {
                foreach (var group in originalList)
                {
                    // Membership in the new list is tested with List.Contains, which uses Equals,
                    // while the add check below uses reference identity.
                    if (group != null && !list.Contains(group))
                    {
                        while (group.RemoveSong(originalSong)) ;
                        // The while loop first drops every in-memory occurrence. The song
                        // therefore no longer appears in the group, and RemoveSongFromGroup with
                        // index -1 takes the branch that deletes the song's rows.
                        RemoveSongFromGroup(group, originalSong, -1, true);
                    }
                }
            }

            // Add new groups
            foreach (T srcGroup in list)
            {
                var hadGroup = false;

                if (originalList != null)
                {
                    foreach (var originalGroup in originalList)
                    {
                        // already has the group so don't delete or add a new one
                        if (ReferenceEquals(originalGroup, srcGroup))
                        {
                            hadGroup = true;
                            break;
                        }
                    }
                }

                if (!hadGroup)
                {
                    // Adds the original song object when there is one, so group membership refers
                    // to the object already in the library.
                    AddSongToGroup(srcGroup, originalSong != null ? originalSong : newSong, true, true);
                }
            }

            if (!inTransaction)
            {
                _db.SetTransactionSuccessful();
                _db.EndTransaction();
            }
        }

        /// <summary>
        /// Removes one song from a group. A null group or song, an unsaved group, or an index above
        /// the song count returns false. An index of -1 changes only stored rows and metadata, not
        /// group.Songs.
        /// </summary>
        public bool RemoveSongFromGroup(SongGroup group, Song song, int index,
                                        bool inTransaction)
        {
            if (group == null || group.Id < 0 || song == null || index > group.Songs.Count)
            {
                return false;
            }

            var dbList = group.DbList;

            if (!inTransaction)
            {
                _db.BeginTransaction();
            }

            // When the group does not allow duplicates, or NumInstances reports no remaining copy,
            // every row pairing this group and song is deleted.
            if (!group.AllowsDuplicateSongs || group.NumInstances(song, true) == 0)
            {
                if (_db.Delete(dbList.GROUP_SONGS_TABLE, dbList.GROUP_SONGS_GROUP_ID + " = ? AND " +
                                                         dbList.GROUP_SONGS_SONG_ID + " = ?", new[]
                                                             {group.Id.ToString(), song.Id.ToString()}) >
                    0)
                {
                    // Remove stored setlist notes for this song
                    if (group.GroupId == SongGroup.GROUP_TYPE_SETLISTS)
                    {
                        // Setlist notes for a song that has fully left the setlist are cleared as
                        // well.
                        RemoveSetlistSongNotes((Setlist) group, song);
                    }

                    if (index >= 0)
                    {
                        group.RemoveSong(index);
                    }

                    RemoveGroupFromSong(group, song, true);
                    UpdateLastModified(group, true);

                    if (!inTransaction)
                    {
                        _db.SetTransactionSuccessful();
                        _db.EndTransaction();
                    }

                    return true;
                }

                if (!inTransaction)
                {
                    _db.EndTransaction();
                }
                return false;
            }
            else
            {
                // When copies remain, all of the group's rows are deleted and rebuilt from the
                // list. For example, a setlist [A, B, A] with index 2 removed becomes [A, B], and
                // two rows A, B are written back.
                if (_db.Delete(dbList.GROUP_SONGS_TABLE, dbList.GROUP_SONGS_GROUP_ID + " = ?", new[] { group.Id.ToString() }) > 0)
                {
                    if (index >= 0)
                    {
                        group.RemoveSong(index);
                    }

                    // Remove any metadata that references the song we're removing
                    RemoveGroupFromSong(group, song, true);

                    var songs = new List<Song>(group.Songs);

                    // Re-add all the songs after removal to the group
                    var songValues = new ContentValues();
                    // The group id is put once and the song id column is replaced for each row, so
                    // one values object serves every insert.
                    songValues.Put(dbList.GROUP_SONGS_GROUP_ID, group.Id);

                    foreach (var grpSong in songs)
                    {
                        songValues.Put(dbList.GROUP_SONGS_SONG_ID, grpSong.Id);
                        _db.Insert(dbList.GROUP_SONGS_TABLE, null, songValues);
                    }

                    // If this setlist does not contain the song anymore, clear it from the setlist notes map
                    if (!songs.Contains(song) && group.GroupId == SongGroup.GROUP_TYPE_SETLISTS)
                    {
                        RemoveSetlistSongNotes((Setlist) group, song);
                    }

                    UpdateLastModified(group, true);

                    if (!inTransaction)
                    {
                        _db.SetTransactionSuccessful();
                        _db.EndTransaction();
                    }

                    return true;
                }

                if (!inTransaction)
                {
                    _db.EndTransaction();
                }
                return false;
            }
        }

        /// <summary>
        /// Clears one song's notes in a setlist. With the map loaded, the text is set empty and
        /// saved, and SetSetlistSongNotes then deletes that row and the map entry. With no map
        /// loaded, the row is deleted directly.
        /// </summary>
        public bool RemoveSetlistSongNotes(Setlist setlist, Song song)
        {
            if (setlist.SongNotesMap != null)
            {
                var notes = setlist.SongNotesMap.Get(song.Id);
                // Remove stored setlist notes for this song
                if (notes != null)
                {
                    notes.Notes = ""; // Clear the value
                    SetSetlistSongNotes(setlist, notes);
                    return true;
                }
                return false;
            }
            return _db.Delete("SetlistSongNotes", "SetlistId = ? AND SongId = ?",
                new[] {setlist.Id.ToString(), song.Id.ToString()}) > 0;
        }

        /// <summary>
        ///     Updates the given SongGroup's value (group name) to the new
        ///     specified string and returns whether or not the operation succeeded
        /// </summary>
        /// <param name="group">The SongGroup to update</param>
        /// <param name="value">The new name of the group</param>
        /// <returns>Whether or not the operation succeeded</returns>
        public bool UpdateGroupValue(SongGroup group, string value)
        {
            var dbList = group.DbList;

            var values = new ContentValues();
            values.Put(dbList.GROUP_VALUE, value);
            group.LastModified = TimeUtils.GetCurrentTimeAsMillis();
            values.Put("LastModified", group.LastModified);
            return _db.Update(dbList.GROUP_TABLE, values, dbList.GROUP_ID + " = ?",
                              new[] { group.Id.ToString() }) > 0;
        }

        /// <summary>
        ///     Removes all songs from the given setlist
        /// </summary>
        /// <param name="group">The setlist whose songs to remove</param>
        /// <returns>Whether or not the operation succeeded</returns>
        public bool ClearSongsFromGroup(SongGroup group)
        {
            if (group == null)
            {
                return false;
            }

            _db.BeginTransaction();
            string[] args = { group.Id.ToString() };
            var dbList = group.DbList;
            _db.Delete(dbList.GROUP_SONGS_TABLE,
                       dbList.GROUP_SONGS_GROUP_ID + " = ?", args);

            if (group.GroupId != SongGroup.GROUP_TYPE_SETLISTS)
            {
                try
                {
                    foreach (var song in group.Songs)
                    {
                        RemoveGroupFromSong(group, song, true);
                    }
                }
                catch (Exception)
                {
                }
            }

            group.Songs.Clear();
            UpdateLastModified(group, true);
            _db.SetTransactionSuccessful();
            _db.EndTransaction();
            return true;
        }

        /// <summary>
        ///     Updates the last page the specified song was viewed on. This method,
        ///     unlike the other Update methods, gives up if the lock is not acquired quickly.
        /// </summary>
        /// <param name="song">The song</param>
        /// <param name="page">The page (note: this is the absolute page, not the per-song page)</param>
        /// <returns>Whether or not the operation succeeded</returns>
        public bool UpdateLastSongPage(Song song, int page)
        {
            // Monitor.TryEnter shares the monitor with every lock(this) in this class. If another
            // writer holds it for more than 100 ms, the page is not saved and false is returned.
            var rtn = false;

            // Attempt to wait for the lock for a small amount of time.  If we don't get it quick
            // enough then allow this operation to fail.  This is needed because some devices
            // do an extremely large number of page changes per second when reading and prevents
            // the UI from freezing due to super-frequent calls waiting for a DB lock.
            if (Monitor.TryEnter(this, 100))
            {
                try
                {
                    _db.BeginTransaction();

                    try
                    {
                        var songId = new[] {song.Id.ToString()};

                        var values = new ContentValues();
                        values.Put("LastPage", page);

                        // The row count is not checked, so a missing song row still returns true.
                        _db.Update("Songs", values, "Id = ?", songId);
                        _db.SetTransactionSuccessful();
                        rtn = true;
                    }
                    catch (Exception e)
                    {
                    }

                    _db.EndTransaction();
                }
                finally
                {
                    // The monitor is released in finally, so a failing transaction call cannot
                    // leave it held.
                    Monitor.Exit(this);
                }
            }

            return rtn;
        }

        /// <summary>
        ///     Updates the last page that was viewed in the setlist
        /// </summary>
        /// <param name="setlist">The setlist to update</param>
        /// <param name="songIndex">The song index to save for next load</param>
        /// <param name="page">The page to save for next load</param>
        /// <returns>Whether or not the operation succeeded</returns>
        public bool UpdateLastSetlistPage(Setlist setlist, int songIndex, int page)
        {
            // A null setlist or a song index past the end returns false at once. A negative index
            // is not rejected.
            if (setlist == null || songIndex >= setlist.Songs.Count)
            {
                return false;
            }

            var rtn = false;

            // Attempt to wait for the lock for a small amount of time.  If we don't get it quick
            // enough then allow this operation to fail.  This is needed because some devices
            // do an extremely large number of page changes per second when reading and prevents
            // the UI from freezing due to super-frequent calls waiting for a DB lock.
            if (Monitor.TryEnter(this, 100))
            {
                try
                {
                    _db.BeginTransaction();

                    try
                    {
                        var values = new ContentValues();

                        // A setlist with a negative (unsaved) id skips the update but still
                        // commits and returns true.
                        if (setlist.Id >= 0)
                        {
                            values.Put("LastPage", page);
                            values.Put("LastIndex", songIndex);

                            _db.Update("Setlists", values, "Id = ?",
                                       new[] { setlist.Id.ToString() });
                        }

                        _db.SetTransactionSuccessful();
                        rtn = true;
                    }
                    catch (Exception e)
                    {
                    }

                    _db.EndTransaction();
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }

            return rtn;
        }

        /// <summary>
        ///     Creates a new collection table and adds it to the collection list
        /// </summary>
        /// <param name="name">The name of the new collection</param>
        /// <returns>The new collection</returns>
        public Collection AddCollection(string name)
        {
            // Inserts a collection row. On success the collection gets its id and sortable value,
            // joins the list and mapping, and the list is re-sorted. A failed insert returns null.
            var collection = new Collection(name);
            collection.SetDateCreated();
            var values = new ContentValues();
            values.Put("Name", name);
            values.Put("DateCreated", collection.CreationDate);
            values.Put("LastModified", collection.LastModified);
            values.Put("Ascending", collection.Ascending ? 1 : 0);
            int rv = (int)_db.Insert("Collections", null, values);

            if (rv >= 0)
            {
                collection.Id = rv;
                collection.GenerateSortableValue();
                _collections.Add(collection);
                _collectionMapping.Put(collection.Id, collection);
                _collections.Sort();
                return collection;
            }

            return null;
        }

        /// <summary>
        /// Stores a collection object and one CollectionSong row for each of its songs, in one
        /// transaction. A failed row insert makes the result false without stopping the commit.
        /// </summary>
        public bool AddCollection(Collection collection)
        {
            _db.BeginTransaction();

            try
            {
                var values = new ContentValues();
                collection.SetDateCreated();
                values.Put("Name", collection.Name);
                values.Put("DateCreated", collection.CreationDate);
                values.Put("LastModified", collection.LastModified);
                values.Put("Ascending", collection.Ascending ? 1 : 0);
                int rv = (int)_db.Insert("Collections", null, values);

                if (rv >= 0)
                {
                    collection.Id = rv;
                    collection.GenerateSortableValue();
                    _collections.Add(collection);
                    _collectionMapping.Put(collection.Id, collection);
                    _collections.Sort();

                    var rvRef = true;

                    foreach (var song in collection.Songs)
                    {
                        var songValues = new ContentValues();
                        songValues.Put("CollectionId", collection.Id);
                        songValues.Put("SongId", song.Id);

                        rvRef &= _db.Insert("CollectionSong", null, songValues) >= 0;
                    }

                    _db.SetTransactionSuccessful();
                    _db.EndTransaction();
                    return rvRef;
                }
            }
            catch (Exception e)
            {
            }

            _db.EndTransaction();
            return false;
        }

        /// <summary>
        /// Renames the collection and rebuilds its CollectionSong rows from collection.Songs in one
        /// transaction. The result needs both a changed Collections row and every song row
        /// inserted.
        /// </summary>
        public bool UpdateCollection(Collection collection)
        {
            _db.BeginTransaction();
            bool rv = true;
            int success = 0;

            try
            {
                var initialValues = new ContentValues();
                initialValues.Put("Name", collection.Name);
                string[] args = {collection.Id.ToString()};
                success = _db.Update("Collections", initialValues, "Id = ?", args);
                _db.Delete("CollectionSong", "CollectionId = ?", args);

                foreach (var song in collection.Songs)
                {
                    var songValues = new ContentValues();
                    songValues.Put("CollectionId", collection.Id);
                    songValues.Put("SongId", song.Id);

                    rv &= _db.Insert("CollectionSong", null, songValues) >= 0;
                }

                _db.SetTransactionSuccessful();
            }
            catch (Exception e)
            {
            }

            _db.EndTransaction();
            return rv && success > 0;
        }

        /// <summary>
        ///     Finds songs that use the filename
        /// </summary>
        /// <param name="fileName">The file name to search for</param>
        /// <returns>A list of songs that use the file</returns>
        public List<Song> FindSongsUsingFile(string fileName)
        {
            var songs = new List<Song>();
            string searchFile = RemoveStorageDirFromPath(fileName);
            searchFile = searchFile.Replace('\\', '_').Replace('/', '_');
            string[] args = { "%" + searchFile };
            var wi = _db.Query("Files", new[] { "SongId", "Path" }, "Path LIKE ?", args, null, null, null, null);

            if (wi.MoveToFirst())
            {
                do
                {
                    try
                    {
                        // A rooted name accepts every LIKE match. A bare name must equal the
                        // stored path's file name exactly, which drops suffix-only matches such as
                        // "xa.pdf" for "a.pdf".
                        if (CommonUtils.IsPathRooted(fileName) || fileName.Equals(CommonUtils.GetFileName(wi.GetString(1))))
                        {
                            var song = _songMapping.Get(wi.GetInt(0));

                            if (song != null)
                            {
                                songs.Add(song);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                    }
                }
                while (wi.MoveToNext());
            }
            wi.Close();
            return songs;
        }

        /// <summary>
        ///     Finds songs that use the audio file name
        /// </summary>
        /// <param name="fileName">The file name to search for</param>
        /// <returns>A list of songs that use the file</returns>
        public List<Song> FindSongsUsingAudioFile(string fileName)
        {
            var songs = new List<Song>();
            string searchFile = RemoveStorageDirFromPath(fileName);
            searchFile = searchFile.Replace('\\', '_').Replace('/', '_');
            string[] args = { "%" + searchFile };
            var wi = _db.Query("AudioFiles", new[] { "SongId", "File" }, "File LIKE ?", args,
                               null, null, null, null);

            if (wi.MoveToFirst())
            {
                do
                {
                    try
                    {
                        if (CommonUtils.IsPathRooted(fileName) || fileName.Equals(CommonUtils.GetFileName(wi.GetString(1))))
                        {
                            Song song = SongMapping.Get(wi.GetInt(0));

                            if (song != null)
                            {
                                songs.Add(song);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                    }
                }
                while (wi.MoveToNext());
            }
            wi.Close();
            return songs;
        }

        /// <summary>
        ///     Searches for songs given a title and returns the last match
        /// </summary>
        /// <param name="title">Title to search for</param>
        /// <returns>The last matched title, or null if no matches</returns>
        public Song FindSongByTitle(string title)
        {
            var whereArgs = new[] {title};

            var wi = _db.Query("Songs", new[] { "Id" }, "Title LIKE ?",
                               whereArgs, null, null, null, null);

            Song rtn = null;

            if (wi.MoveToFirst())
            {
                do
                {
                    try
                    {
                        rtn = _songMapping.Get(wi.GetInt(0));
                    }
                    catch (Exception e)
                    {
                    }
                }
                while (wi.MoveToNext());
            }

            wi.Close();

            return rtn;
        }

        /// <summary>
        /// Finds a list of songs by the given field name that matches the value
        /// </summary>
        /// <param name="value">The value to search for</param>
        /// <param name="fieldName">The field name (mapping to column in the database) to search for the value</param>
        /// <param name="performLikeComparison">Whether to use a SQL "LIKE" comparison instead of actual equality</param>
        /// <returns></returns>
        public List<Song> FindSongsByField(string value, string fieldName, bool performLikeComparison)
        {
            var whereArgs = new[] { value };
            string query = fieldName + (performLikeComparison ? " LIKE ?" : " = ?");

            // The using block disposes the cursor on every exit path, including the return inside
            // it.
            using (var wi = _db.Query("Songs", new[] { "Id" }, query,
                               whereArgs, null, null, null, null))
            {
                var rtn = new List<Song>();

                if (wi.MoveToFirst())
                {
                    do
                    {
                        try
                        {
                            var song = SongMapping.Get(wi.GetInt(0));
                            if (song != null) rtn.Add(song);
                        }
                        catch (Exception e)
                        {
                            _lastError = e.ToString();
                        }
                    } while (wi.MoveToNext());
                }

                return rtn;
            }
        }

        /// <summary>
        /// Title search with LIKE, so any wildcards the caller includes are applied.
        /// </summary>
        public List<Song> FindSongsByTitle(string title)
        {
            return FindSongsByField(title, "Title", true);
        }

        public List<Song> FindSongsByCustomTitle(string title)
        {
            return FindSongsByField(title, "SortTitle", true);
        }

        /// <summary>
        /// Exact match on the SongId column, using the number's string form.
        /// </summary>
        public List<Song> FindSongsBySongId(int songId)
        {
            return FindSongsByField(songId.ToString(), "SongId", false);
        }

        /// <summary>
        /// Finds all songs that match the custom value
        /// </summary>
        /// <param name="custom">The value to search for, which is either more all songs that equal that value exactly or songs that match a LIKE query</param>
        /// <returns>A list of matched songs</returns>
        public List<Song> FindSongsByCustom(string custom)
        {
            // A value that int.Parse accepts is matched exactly, and anything else with LIKE. "42"
            // queries Custom = ?, while "4x" or null queries Custom LIKE ?.
            var isNumeric = true;

            try
            {
                int.Parse(custom);
            }
            catch (Exception e)
            {
                isNumeric = false;
            }

            return FindSongsByField(custom, "Custom", !isNumeric);
        }

        /// <summary>
        /// Finds all songs that match the custom2 value
        /// </summary>
        /// <param name="custom">The value to search for, which is either more all songs that equal that value exactly or songs that match a LIKE query</param>
        /// <returns>A list of matched songs</returns>
        public List<Song> FindSongsByCustom2(string custom)
        {
            // Same numeric-or-LIKE choice as FindSongsByCustom, applied to the Custom2 column.
            var isNumeric = true;

            try
            {
                int.Parse(custom);
            }
            catch (Exception e)
            {
                isNumeric = false;
            }

            return FindSongsByField(custom, "Custom2", !isNumeric);
        }

        /// <summary>
        ///     Searches for setlists given a title and returns the first match
        /// </summary>
        /// <param name="title">Title to search for</param>
        /// <returns>The first matched title, or null if no match found</returns>
        public Setlist FindSetlistByTitle(string title)
        {
            string[] whereArgs = {title};

            var wi = _db.Query("Setlists", new[] { "Id" }, "Name LIKE ?",
                               whereArgs, null, null, null, null);

            Setlist rtn = null;

            if (wi.MoveToFirst())
            {
                do
                {
                    try
                    {
                        rtn = _setlistMapping.Get(wi.GetInt(0));
                    }
                    catch (Exception e)
                    {
                    }
                }
                while (rtn == null && wi.MoveToNext());
            }

            wi.Close();

            return rtn;
        }

        /// <summary>
        ///     Sets the orientation lock on the song and updates the database
        /// </summary>
        /// <param name="song">The song to save the lock for</param>
        /// <param name="orientation">The orientation to lock to</param>
        /// <returns>Whether or not the operation succeeded</returns>
        public bool SetOrientationLock(Song song, int orientation)
        {
            // The object is updated before the write, and LastModified only when a row changed.
            song.OrientationLock = orientation;
            string[] songId = {song.Id.ToString()};

            var values = new ContentValues();
            values.Put("OrientationLock", orientation);

            var ret = _db.Update("Songs", values, "Id = ?", songId) > 0;
            if (ret)
            {
                UpdateLastModified(song);
            }

            return ret;
        }

        /// <summary>
        ///     Gets the notes for the given song from the database and assigns them to the song's
        ///     Notes property if they exist.
        /// </summary>
        /// <param name="song">The Song to get notes from</param>
        /// <returns>The Song's notes</returns>
        public SongNotes GetSongNotes(Song song)
        {
            if (song == null || _db == null)
            {
                return null;
            }

            SongNotes notes = null;

            string[] args = {song.Id.ToString()};

            var cursor = _db.Query("SongNotes", new[] {
                                                          "Id", // 0
                                                          "ShowNotesOnLoad", // 1
                                                          "DisplayTime", // 2
                                                          "Notes", // 3
                                                          "TextSize", // 4
                                                          "Alignment" // 5
                                                      },
                                   "SongId = ?",
                                   args, null, null, null, null);

            if (cursor != null && cursor.MoveToFirst())
            {
                do
                {
                    try
                    {
                        notes = new SongNotes(cursor.GetInt(0), song.Id, cursor.GetString(3),
                                              cursor.GetInt(1) > 0, cursor.GetInt(2),
                                              cursor.GetInt(4), cursor.GetInt(5));
                    }
                    catch (Exception e)
                    {
                        _lastError = e.ToString();
                    }
                }
                while (notes == null && cursor.MoveToNext());
            }

            // The assignment happens even when notes is null, replacing whatever the song held.
            song.Notes = notes;

            if (cursor != null)
            {
                cursor.Close();
            }

            return notes;
        }

        /// <summary>
        ///     Saves the text size and alignment of the given song notes
        /// </summary>
        /// <param name="song">The song the notes belong to</param>
        /// <param name="notes">The notes to save to the database</param>
        /// <returns>Whether or not the operation succeeded</returns>
        public bool SetSongNotesTextSize(Song song, SongNotes notes)
        {
            if (notes == null)
            {
                return false;
            }

            var values = new ContentValues();
            values.Put("TextSize", notes.TextSize);
            values.Put("Alignment", notes.TextAlignment);

            try
            {
                if (notes.Id >= 0)
                {
                    if (_db.Update("SongNotes", values, "Id = ?",
                                   new[] {notes.Id.ToString()}) > 0)
                    {
                        if (song != null) UpdateLastModified(song);
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                _lastError = e.ToString();
            }

            return false;
        }

        /// <summary>
        /// Applies one text size and alignment to every song notes row and every setlist notes row
        /// in one transaction. It then refreshes LastModified for songs holding notes and setlists
        /// with a loaded, non-empty notes map.
        /// </summary>
        public void SetAllNotesTextSize(int size, int alignment)
        {
            _db.BeginTransaction();

            var values = new ContentValues();
            values.Put("TextSize", size);
            values.Put("Alignment", alignment);

            try
            {
                // An error in this update is discarded without recording, while the setlist update
                // below records its error in _lastError.
                _db.Update("SongNotes", values, null, null);
            }
            catch (Exception e)
            {
            }

            values = new ContentValues();
            values.Put("TextSize", size);
            values.Put("Alignment", alignment);

            try
            {
                _db.Update("SetlistSongNotes", values, null, null);
            }
            catch (Exception e)
            {
                _lastError = e.ToString();
            }

            foreach (var song in _songs)
            {
                if (song.Notes != null) UpdateLastModified(song);
            }

            foreach (var setlist in _setlists)
            {
                if (setlist.SongNotesMap != null && setlist.SongNotesMap.Count > 0)
                {
                    UpdateLastModified(setlist, true);
                }
            }

            _db.SetTransactionSuccessful();
            _db.EndTransaction();
        }

        /// <summary>
        ///     Clears all song notes for a given setlist
        /// </summary>
        /// <param name="setlist">The setlist to clear notes for</param>
        /// <param name="clearMap">Whether or not the map should be cleared</param>
        /// <returns>Whether or not the operation succeeded</returns>
        public bool ClearSetlistSongNotes(Setlist setlist, bool clearMap)
        {
            var rv = _db.Delete("SetlistSongNotes", "SetlistId = ?",
                               new[] {setlist.Id.ToString()}) >= 0;
            // The map is cleared only on request; a map never read (null) has nothing to clear.
            if (clearMap)
                setlist.SongNotesMap?.Clear();
            return rv;
        }

        /// <summary>
        ///     Sets the notes for the song given 
        /// </summary>
        /// <param name="notes">The notes to save to the database</param>
        /// <param name="setlist">The setlist id</param>
        /// <returns>Whether or not the operation succeeded</returns>
        public bool SetSetlistSongNotes(Setlist setlist, SetlistSongNotes notes)
        {
            if (setlist == null || notes == null)
            {
                return false;
            }

            if (notes.Notes.Length == 0)
            {
                if (notes.Id >= 0)
                {
                    _db.Delete("SetlistSongNotes", "Id = ?",
                               new[] {notes.Id.ToString()});
                }

                if (setlist.SongNotesMap != null)
                {
                    setlist.SongNotesMap.Remove(notes.SongId);
                }

                return true;
            }

            var values = new ContentValues();
            values.Put("ShowNotesOnLoad", notes.ShowOnLoad ? 1 : 0);
            values.Put("DisplayTime", notes.DisplayTime);
            values.Put("Notes", notes.Notes);
            values.Put("TextSize", notes.TextSize);
            values.Put("SongId", notes.SongId);
            values.Put("Alignment", notes.TextAlignment);
            values.Put("SetlistId", setlist.Id);

            try
            {
                if (notes.Id >= 0)
                {
                    if (_db.Update("SetlistSongNotes", values, "Id = ?",
                                   new[] {notes.Id.ToString()}) > 0)
                    {
                        return true;
                    }
                }

                // The insert result is stored as the id even on failure, so a failed insert leaves
                // a negative id and returns false.
                var order = _db.Insert("SetlistSongNotes", null, values);
                notes.Id = (int) order;
                return order >= 0;
            }
            catch (Exception e)
            {
                _lastError = e.ToString();
                return false;
            }
        }

        /// <summary>
        /// Setlist counterpart of SetSongNotesTextSize. It updates only an existing
        /// SetlistSongNotes row and refreshes the setlist's LastModified when a setlist is
        /// supplied.
        /// </summary>
        public bool SetSetlistNotesTextSize(Setlist setlist, SongNotes notes)
        {
            if (notes == null)
            {
                return false;
            }

            var values = new ContentValues();
            values.Put("TextSize", notes.TextSize);
            values.Put("Alignment", notes.TextAlignment);

            try
            {
                if (notes.Id >= 0)
                {
                    if (_db.Update("SetlistSongNotes", values, "Id = ?",
                                   new[] {notes.Id.ToString()}) > 0)
                    {
                        if (setlist != null) UpdateLastModified(setlist, true);
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                _lastError = e.ToString();
            }

            return false;
        }

        /// <summary>
        /// Removes the setlist's rows and memory entries, every recent entry pointing at this
        /// object, and its notes rows. The recent and notes cleanup run even if RemoveGroup
        /// returned false.
        /// </summary>
        public bool DeleteSetlist(Setlist setlist)
        {
            if (setlist == null)
            {
                return false;
            }

            bool rtn = RemoveGroup(setlist, _setlists, _setlistMapping,
                                   "SetlistSong", "SetlistId", "Setlists", "Id");

            for (int i = _recent.Count - 1; i >= 0; i--)
            {
                var recent = _recent[i];

                if (recent.Type == RecentEntry.RECENT_TYPE_SETLIST && ReferenceEquals(recent.Setlist, setlist))
                {
                    _recent.RemoveAt(i);

                    // Matches the row layout AddRecentObjectToDB writes, with the setlist id in
                    // the Song column.
                    _db.Delete("Recent", "Song = ? AND RecentType = ?",
                               new[] {setlist.Id.ToString(), recent.Type.ToString()});
                }
            }

            _db.Delete("SetlistSongNotes", "SetlistId = ?", new[] { setlist.Id.ToString() });

            return rtn;
        }

        /// <summary>
        /// Deletes the collection's rows and memory entries. Only after that succeeds does each
        /// member song drop the collection from its metadata. DeleteAlbum and the remaining Delete*
        /// methods follow the same order.
        /// </summary>
        public bool DeleteCollection(Collection collection)
        {
            if (collection == null)
            {
                return false;
            }

            bool rtn = RemoveGroup(collection, _collections, _collectionMapping,
                "CollectionSong", "CollectionId", "Collections", "Id");

            if (rtn)
            {
                foreach (Song song in collection.Songs)
                {
                    song.RemoveCollection(collection);
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Unlike the other Delete* methods, the songs' artist metadata is removed before the
        /// database delete and stays removed even if that delete fails.
        /// </summary>
        public bool DeleteArtist(Artist artist)
        {
            if (artist == null)
            {
                return false;
            }

            foreach (Song song in artist.Songs)
            {
                song.RemoveArtist(artist);
            }

            return RemoveGroup(artist, _artists, _artistMapping, "ArtistsSongs", "ArtistId", "Artists", "Id");
        }

        public bool DeleteAlbum(Album album)
        {
            if (album == null)
            {
                return false;
            }

            // Albums are stored under the table and column names given here.
            bool rtn = RemoveGroup(album, _albums, _albumMapping, "BookSongs", "BookId", "Books", "Id");

            if (rtn)
            {
                foreach (Song song in album.Songs)
                {
                    song.RemoveAlbum(album);
                }

                return true;
            }
            return false;
        }

        public bool DeleteGenre(Genre genre)
        {
            if (genre == null)
            {
                return false;
            }

            bool rtn = RemoveGroup(genre, _genres, _genreMapping, "GenresSongs", "GenreId", "Genres", "Id");

            if (rtn)
            {
                foreach (Song song in genre.Songs)
                {
                    song.RemoveGenre(genre);
                }

                return true;
            }
            return false;
        }

        public bool DeleteSourceType(SourceType srcType)
        {
            if (srcType == null)
            {
                return false;
            }

            bool rtn = RemoveGroup(srcType, _sourceTypes, _sourceMapping, "SourceTypeSongs", "SourceTypeId", "SourceType", "Id");

            if (rtn)
            {
                foreach (Song song in srcType.Songs)
                {
                    song.RemoveSourceType(srcType);
                }

                return true;
            }
            return false;
        }

        public bool DeleteKey(Key key)
        {
            if (key == null)
            {
                return false;
            }

            bool rtn = RemoveGroup(key, _keys, _keyMapping, "KeySongs", "KeyId", "Key", "Id");

            if (rtn)
            {
                foreach (Song song in key.Songs)
                {
                    song.RemoveKey(key);
                }

                return true;
            }

            return false;
        }

        public bool DeleteComposer(Composer composer)
        {
            if (composer == null)
            {
                return false;
            }

            bool rtn = RemoveGroup(composer, _composers, _composerMapping, "ComposerSongs", "ComposerId", "Composer", "Id");

            if (rtn)
            {
                foreach (Song song in composer.Songs)
                {
                    song.RemoveComposer(composer);
                }

                return true;
            }

            return false;
        }

        public bool DeleteCustomGroup(CustomGroup customGroup)
        {
            if (customGroup == null)
            {
                return false;
            }

            bool rtn = RemoveGroup(customGroup, _customGroups, _customMapping, "CustomGroupSongs", "GroupId",
                                   "CustomGroup", "Id");

            if (rtn)
            {
                foreach (Song song in customGroup.Songs)
                {
                    song.RemoveCustomGroup(customGroup);
                }

                return true;
            }

            return false;
        }

        public bool DeleteYear(Year year)
        {
            if (year == null)
            {
                return false;
            }

            bool rtn = RemoveGroup(year, _years, _yearMapping, "YearsSongs", "YearId", "Years", "Id");

            if (rtn)
            {
                foreach (Song song in year.Songs)
                {
                    song.RemoveYear(year);
                }

                return true;
            }

            return false;
        }

        public bool DeleteSignature(Signature signature)
        {
            if (signature == null)
            {
                return false;
            }

            bool rtn = RemoveGroup(signature, _signatures, _signatureMapping, "SignatureSongs", "SignatureId",
                                   "Signature", "Id");

            if (rtn)
            {
                foreach (Song song in signature.Songs)
                {
                    song.RemoveSignature(signature);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        ///     Removes the given SongGroup from the database
        /// </summary>
        /// <param name="group">The group to remove</param>
        /// <param name="list">The associated group list</param>
        /// <param name="map">The associated group map</param>
        /// <param name="songsTableName">The table name the group uses for song ids</param>
        /// <param name="songsIdColName">The ID column name for the groups songs table</param>
        /// <param name="tableName">The table name for the group were the group is stored</param>
        /// <param name="idColName">The name of the ID column of the group</param>
        /// <returns>Whether or not the opperation succeeded</returns>
        protected bool RemoveGroup<T>(T group, List<T> list, SparseArray<T> map, string songsTableName,
                                      string songsIdColName, string tableName, string idColName)
            where T : SongGroup
        {
            if (group == null) return false;

            try
            {
                string[] args = { group.Id.ToString() };
                _db.Delete(songsTableName, songsIdColName + " = ?", args);
                _db.Delete(tableName, idColName + " = ?", args);
                map.Remove(group.Id);
                list.Remove(group);

                return true;
            }
            catch (Exception e)
            {
            }

            return false;
        }

        /// <summary>
        ///     Combines two groups (with the same ID type) into one group
        /// </summary>
        /// <param name="srcGroup">The source group</param>
        /// <param name="dstGroup">The destination group
        /// </param>
        /// <returns>Whether or not the operation succeeded</returns>
        public bool CombineGroups(SongGroup srcGroup, SongGroup dstGroup)
        {
            if (srcGroup == null || dstGroup == null)
            {
                return false;
            }

            try
            {
                var updateValues = new ContentValues();

                _db.BeginTransaction();

                foreach (var song in srcGroup.Songs)
                {
                    // Songs already in the destination are skipped here, so merging does not
                    // create duplicates.
                    if (!dstGroup.Songs.Contains(song))
                    {
                        AddSongToGroup(dstGroup, song, true, false);

                        // Migrate the setlist notes from one setlist to the other
                        if (srcGroup.GroupId == SongGroup.GROUP_TYPE_SETLISTS && dstGroup.GroupId == SongGroup.GROUP_TYPE_SETLISTS)
                        {
                            var srcSetlist = (Setlist) srcGroup;
                            var dstSetList = (Setlist) dstGroup;

                            if (srcSetlist.SongNotesMap == null)
                            {
                                ReadSetlistNotes(srcSetlist);
                            }

                            if (dstSetList.SongNotesMap == null)
                            {
                                ReadSetlistNotes(dstSetList);
                            }

                            // Each moved note keeps its row but gets the destination's SetlistId.
                            // The later DeleteSetlist clears notes by the source id, so the moved
                            // rows are kept.
                            var notes = srcSetlist.SongNotesMap[song.Id];

                            if (notes != null)
                            {
                                dstSetList.SongNotesMap.Put(song.Id, notes);
                                notes.SetlistId = dstSetList.Id;
                                updateValues.Put("SetlistId", dstSetList.Id);

                                try
                                {
                                    if (notes.Id >= 0)
                                    {
                                        _db.Update("SetlistSongNotes", updateValues,
                                                   "Id = ?", new[] { notes.Id.ToString() });
                                    }
                                }
                                catch (Exception e)
                                {
                                    _lastError = e.ToString();
                                }
                            }
                        }
                    }
                }

                // The source's map is cleared because its notes objects now belong to the
                // destination.
                if (srcGroup.GroupId == SongGroup.GROUP_TYPE_SETLISTS && ((Setlist) srcGroup).SongNotesMap != null)
                {
                    ((Setlist) srcGroup).SongNotesMap.Clear();
                }

                // Delete the source group now that all songs have been added to the new group
                DbColumnList dbList = srcGroup.DbList;
                var deleteArgs = new[] {srcGroup.Id.ToString()};
                _db.Delete(dbList.GROUP_SONGS_TABLE, dbList.GROUP_SONGS_GROUP_ID + " = ?", deleteArgs);
                _db.Delete(dbList.GROUP_TABLE, dbList.GROUP_ID + " = ?", deleteArgs);
                // After the direct deletes, DeleteSongGroup removes the source from its list and
                // mapping and strips it from member songs' metadata. The source's Songs list is
                // not emptied, so the next loop can still walk it.
                DeleteSongGroup(srcGroup);

                // Update all of the song metadata
                foreach (var song in srcGroup.Songs)
                {
                    // Runs after the source was removed from song metadata, so each song ends up
                    // listing the destination in its place.
                    AddGroupToSong(dstGroup, song, true);
                }

                UpdateLastModified(dstGroup, true);

                _db.SetTransactionSuccessful();
                _db.EndTransaction();
                return true;
            }
            catch (Exception e)
            {
            }

            // Reached on any exception. The transaction ends without being marked successful.
            _db.EndTransaction();
            return false;
        }

        /// <summary>
        ///     Renames the given group to the specified value and updates the
        ///     database accordingly
        /// </summary>
        /// <param name="group">The song group to update</param>
        /// <param name="value">The new value of the group</param>
        /// <returns>Whether or not the operation suceeded</returns>
        public bool RenameGroup(SongGroup group, string value)
        {
            if (group == null)
            {
                return false;
            }

            var rv = true;

            _db.BeginTransaction();

            try
            {
                var values = new ContentValues();
                var dbList = group.DbList;
                values.Put(dbList.GROUP_VALUE, value);
                group.LastModified = TimeUtils.GetCurrentTimeAsMillis();
                values.Put("LastModified", group.LastModified);
                rv = _db.Update(dbList.GROUP_TABLE, values, dbList.GROUP_ID + " = ?",
                                 new[] { group.Id.ToString() }) > 0;
            }
            catch (Exception e)
            {
                rv = false;
            }

            if (rv)
            {
                group.SetGroupValue(value);
                _db.SetTransactionSuccessful();
            }

            _db.EndTransaction();
            return rv;
        }

        /// <summary>
        /// Adds the group with this exact name to the caller's list, creating it when no row
        /// matches. An existing group already in the list is not added twice. The casts need T to
        /// match groupType.
        /// </summary>
        public void CheckNewGroup<T>(DbColumnList dbList, string name, int groupType,
            List<T> list) where T : SongGroup
        {
            // Create the group if it does not exist
            SongGroup group = FindSongGroup(dbList, name, groupType);

            if (group == null)
            {
                group = AddNewGroup(name, groupType);
                list.Add((T) group);
            }
            else if (!list.Contains((T) group))
            {
                list.Add((T) group);
            }
        }

        /// <summary>
        /// Chooses the table layout that belongs to the group type and searches it for an exact
        /// name. Unknown types return null.
        /// </summary>
        public SongGroup FindSongGroup(string value, int groupType)
        {
            switch (groupType)
            {
                case SongGroup.GROUP_TYPE_ALBUMS:
                    return FindSongGroup(Album._dbList, value, groupType);
                case SongGroup.GROUP_TYPE_ARTISTS:
                    return FindSongGroup(Artist._dbList, value, groupType);
                case SongGroup.GROUP_TYPE_COLLECTIONS:
                    return FindSongGroup(Collection._dbList, value, groupType);
                case SongGroup.GROUP_TYPE_COMPOSERS:
                    return FindSongGroup(Composer._dbList, value, groupType);
                case SongGroup.GROUP_TYPE_CUSTOM_GROUPS:
                    return FindSongGroup(CustomGroup._dbList, value, groupType);
                case SongGroup.GROUP_TYPE_GENRES:
                    return FindSongGroup(Genre._dbList, value, groupType);
                case SongGroup.GROUP_TYPE_KEYS:
                    return FindSongGroup(Key._dbList, value, groupType);
                case SongGroup.GROUP_TYPE_SETLISTS:
                    return FindSongGroup(Setlist._dbList, value, groupType);
                case SongGroup.GROUP_TYPE_SIGNATURES:
                    return FindSongGroup(Signature._dbList, value, groupType);
                case SongGroup.GROUP_TYPE_SOURCE_TYPES:
                    return FindSongGroup(SourceType._dbList, value, groupType);
                case SongGroup.GROUP_TYPE_YEARS:
                    return FindSongGroup(Year._dbList, value, groupType);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Turns names into groups of one type. Found groups are used as they are. Missing ones are
        /// created only when createIfNotExists is set and the name is not empty. A null names list
        /// gives an empty result.
        /// </summary>
        public List<T> FindOrCreateGroups<T>(List<string> values, int groupId, bool createIfNotExists) where T : SongGroup
        {
            var groupList = new List<T>();

            if (values != null)
            {
                foreach (var name in values)
                {
                    // The as-cast returns null when the found group is not a T, which then sends
                    // the name to the create branch.
                    var group = FindSongGroup(name, groupId) as T;

                    if (group != null)
                    {
                        groupList.Add(group);
                    }
                    else if (createIfNotExists && name.Length > 0)
                    {
                        // We've got to create a new group
                        SongGroup newGroup = null;

                        switch (groupId)
                        {
                            case SongGroup.GROUP_TYPE_ALBUMS:
                                newGroup = AddNewAlbum(name);
                                break;
                            case SongGroup.GROUP_TYPE_ARTISTS:
                                newGroup = AddNewArtist(name);
                                break;
                            case SongGroup.GROUP_TYPE_COLLECTIONS:
                                newGroup = AddCollection(name);
                                break;
                            case SongGroup.GROUP_TYPE_COMPOSERS:
                                newGroup = AddNewComposer(name);
                                break;
                            case SongGroup.GROUP_TYPE_CUSTOM_GROUPS:
                                newGroup = AddNewCustomGroup(name);
                                break;
                            case SongGroup.GROUP_TYPE_GENRES:
                                newGroup = AddNewGenre(name);
                                break;
                            case SongGroup.GROUP_TYPE_KEYS:
                                newGroup = AddNewKey(name);
                                break;
                            case SongGroup.GROUP_TYPE_SETLISTS:
                                newGroup = AddSetlist(name);
                                break;
                            case SongGroup.GROUP_TYPE_SIGNATURES:
                                newGroup = AddNewSignature(name);
                                break;
                            case SongGroup.GROUP_TYPE_SOURCE_TYPES:
                                newGroup = AddNewSourceType(name);
                                break;
                            case SongGroup.GROUP_TYPE_YEARS:
                                newGroup = AddNewYear(name);
                                break;
                        }

                        if (newGroup != null)
                        {
                            groupList.Add((T) newGroup);
                        }
                    }
                }
            }

            return groupList;
        }

        /// <summary>
        /// Dispatches to the Delete* method for the group's type. An unknown type, or any exception
        /// from the delete, returns false.
        /// </summary>
        public bool DeleteSongGroup(SongGroup group)
        {
            try
            {
                switch (group.GroupId)
                {
                    case SongGroup.GROUP_TYPE_ALBUMS:
                        return DeleteAlbum((Album) group);
                    case SongGroup.GROUP_TYPE_ARTISTS:
                        return DeleteArtist((Artist) group);
                    case SongGroup.GROUP_TYPE_COLLECTIONS:
                        return DeleteCollection((Collection) group);
                    case SongGroup.GROUP_TYPE_COMPOSERS:
                        return DeleteComposer((Composer) group);
                    case SongGroup.GROUP_TYPE_CUSTOM_GROUPS:
                        return DeleteCustomGroup((CustomGroup) group);
                    case SongGroup.GROUP_TYPE_GENRES:
                        return DeleteGenre((Genre) group);
                    case SongGroup.GROUP_TYPE_KEYS:
                        return DeleteKey((Key) group);
                    case SongGroup.GROUP_TYPE_SETLISTS:
                        return DeleteSetlist((Setlist) group);
                    case SongGroup.GROUP_TYPE_SIGNATURES:
                        return DeleteSignature((Signature) group);
                    case SongGroup.GROUP_TYPE_SOURCE_TYPES:
                        return DeleteSourceType((SourceType) group);
                    case SongGroup.GROUP_TYPE_YEARS:
                        return DeleteYear((Year) group);
                }
            }
            catch (Exception e)
            {
            }

            return false;
        }

        /// <summary>
        /// Finds a group whose value column equals the given string exactly and returns the first
        /// row id that resolves in the type's mapping. Rows whose id is not loaded are skipped.
        /// </summary>
        public SongGroup FindSongGroup(DbColumnList dbList, string value, int groupType)
        {
            if (_db == null || dbList == null)
            {
                return null;
            }

            string[] whereArgs = {
                                                        value
                                                    };
            var query = dbList.GROUP_VALUE + " = ?";

            var wi = _db.Query(dbList.GROUP_TABLE, new[] { dbList.GROUP_ID }, query,
                               whereArgs, null, null, null, null);

            SongGroup rtn = null;

            if (wi.MoveToFirst())
            {
                do
                {
                    try
                    {
                        if (groupType == SongGroup.GROUP_TYPE_ALBUMS)
                        {
                            rtn = _albumMapping.Get(wi.GetInt(0));
                        }
                        else if (groupType == SongGroup.GROUP_TYPE_ARTISTS)
                        {
                            rtn = _artistMapping.Get(wi.GetInt(0));
                        }
                        else if (groupType == SongGroup.GROUP_TYPE_COMPOSERS)
                        {
                            rtn = _composerMapping.Get(wi.GetInt(0));
                        }
                        else if (groupType == SongGroup.GROUP_TYPE_CUSTOM_GROUPS)
                        {
                            rtn = _customMapping.Get(wi.GetInt(0));
                        }
                        else if (groupType == SongGroup.GROUP_TYPE_GENRES)
                        {
                            rtn = _genreMapping.Get(wi.GetInt(0));
                        }
                        else if (groupType == SongGroup.GROUP_TYPE_KEYS)
                        {
                            rtn = _keyMapping.Get(wi.GetInt(0));
                        }
                        else if (groupType == SongGroup.GROUP_TYPE_SIGNATURES)
                        {
                            rtn = _signatureMapping.Get(wi.GetInt(0));
                        }
                        else if (groupType == SongGroup.GROUP_TYPE_SOURCE_TYPES)
                        {
                            rtn = _sourceMapping.Get(wi.GetInt(0));
                        }
                        else if (groupType == SongGroup.GROUP_TYPE_SETLISTS)
                        {
                            rtn = _setlistMapping.Get(wi.GetInt(0));
                        }
                        else if (groupType == SongGroup.GROUP_TYPE_COLLECTIONS)
                        {
                            rtn = _collectionMapping.Get(wi.GetInt(0));
                        }
                        else if (groupType == SongGroup.GROUP_TYPE_YEARS)
                        {
                            rtn = _yearMapping.Get(wi.GetInt(0));
                        }
                        else
                        {
                            wi.Close();
                            return null;
                        }
                    }
                    catch (Exception e)
                    {
                    }
                }
                while (rtn == null && wi.MoveToNext());
            }

            wi.Close();

            return rtn;
        }

        /// <summary>
        ///     Writes a single page annotations for the given song. This function does NOT delete
        ///     the values that changed on the page.  Call the WriteSongAnnotations(song, indices) 
        ///     for that functionality.
        /// </summary>
        /// <param name="song">The song to save annotations for</param>
        /// <param name="agl">The list of AnnotationLayers to save</param>
        /// <param name="page">The page to save the annotations for</param>
        /// <returns>Whether or not the operation succeeded</returns>
        public override bool AddSongAnnotations(Song song, AnnotationLayerList agl, int page)
        {
            var layerValues = new ContentValues();

            if (page < 0)
            {
                page = 0;
            }

            foreach (AnnotationLayer al in song.GetPageInfo(page).Annotations.Layers)
            {
                // One values object is reused. Each Put replaces the previous layer's value for
                // that column.
                layerValues.Put("SongId", song.Id);
                layerValues.Put("Page", page);
                layerValues.Put("LayerIndex", al.Index);
                layerValues.Put("Name", al.Name);
                layerValues.Put("Visible", al.IsVisible ? 1 : 0);

                al.Id = (int) _db.Insert("Layers", null, layerValues);
            }

            // The annotations themselves come from agl. Embedded annotations are not stored. The
            // first failure returns false, leaving rows already inserted in place.
            foreach (AnnotationLayer al in agl.Layers)
            {
                foreach (Annotation ann in al.Annotations)
                {
                    if (!ann.IsEmbedded)
                    {
                        if (!CreateBaseAnnotation(song, ann, page, layerValues) ||
                            !CreateSpecificAnnotation(ann, layerValues))
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Every annotation first gets a base row. The id it returns becomes BaseId, which links
        /// the point data and the type-specific row written next.
        /// </summary>
        private bool CreateBaseAnnotation(Song song, Annotation ann, int page, ContentValues values)
        {
            values.Clear();
            values.Put("SongId", song.Id);
            values.Put("Page", page);
            values.Put("Type", ann.Type);
            values.Put("Opacity", ann.Opacity);
            values.Put("Zoom", ann.ZoomX);
            values.Put("ZoomY", ann.ZoomY);
            values.Put("Version", ann.Version);
            values.Put("Layer", ann.Layer);
            values.Put("SourcePageWidth", ann.SourcePageWidth);
            values.Put("SourcePageHeight", ann.SourcePageHeight);

            long result = _db.Insert("AnnotationsBase", null, values);

            if (result >= 0)
            {
                ann.BaseId = (int)result;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Rewrites only the source page dimensions on the annotation's base row, found by BaseId.
        /// </summary>
        public bool UpdateAnnotationSourcePage(Annotation ann)
        {
            var values = new ContentValues();
            values.Put("SourcePageWidth", ann.SourcePageWidth);
            values.Put("SourcePageHeight", ann.SourcePageHeight);

            return _db.Update("AnnotationsBase", values, "Id = ?", new[] { ann.BaseId.ToString() }) > 0;
        }

        /// <summary>
        /// Writes the type-specific row. Freehand and shape annotations use their own pen mode.
        /// Page-draw annotations use it only for pen, marker and remover draw types, otherwise 0.
        /// Unknown types return false, which stops AddSongAnnotations.
        /// </summary>
        private bool CreateSpecificAnnotation(Annotation ann, ContentValues values)
        {
            int type = ann.Type;

            if (type == Annotation.TYPE_FREEHAND || type == Annotation.TYPE_SHAPE)
            {
                return CreateDrawAnnotation(ann, values, ((DrawAnnotation) ann).PenMode);
            }
            if (type == Annotation.TYPE_STAMP)
            {
                return CreateStampAnnotation((Stamp) ann, values);
            }
            if (type == Annotation.TYPE_TEXT_BOX)
            {
                return CreateTextAnnotation((TextBox) ann, values);
            }
            if (type == Annotation.TYPE_PAGE_DRAW)
            {
                var pageDrawMode = 0;
                int drawType = ann.DrawType;

                if (drawType == DrawAnnotation.DRAW_TYPE_PEN
                    || DrawAnnotation.DRAW_TYPE_MARKER == drawType
                    || DrawAnnotation.DRAW_TYPE_REMOVER == drawType)
                {
                    pageDrawMode = ((DrawAnnotation) ann).PenMode;
                }

                return CreateDrawAnnotation(ann, values, pageDrawMode);
            }

            return false;
        }

        /// <summary>
        /// Stores the point data and then one DrawAnnotations row. The shared _pointHolder buffer
        /// grows to PointCount + 32 when too small. For example, 100 points with no buffer allocate
        /// 132 doubles, of which the first 128 are zeroed before filling.
        /// </summary>
        private bool CreateDrawAnnotation(Annotation ann, ContentValues values, int penMode)
        {
            int numPoints = ann.PointCount;

            if (_pointHolder == null || numPoints + 32 > _pointHolder.Length)
            {
                _pointHolder = new double[numPoints + 32];
            }

            for (int i = 0; i < Math.Min(128, _pointHolder.Length); i++)
            {
                _pointHolder[i] = 0.0;
            }

            // FillPointBuf returns how many entries it wrote, and only that many are stored.
            int ptCount = ann.FillPointBuf(_pointHolder);

            if (!CreateAnnotationPath(ann.BaseId, _pointHolder, ptCount, values))
            {
                return false;
            }

            values.Clear();
            values.Put("BaseId", ann.BaseId);
            values.Put("LineColor", ann.ForeColor);
            values.Put("FillColor", ann.FillColor);
            values.Put("LineWidth", ann.LineWidth);
            values.Put("DrawMode", ann.DrawType);
            values.Put("PenMode", penMode);
            values.Put("SmoothMode", 0);

            var result = _db.Insert("DrawAnnotations", null, values);

            if (result >= 0)
            {
                ann.Id = (int) result;
                return true;
            }

            return false;
        }

        /// <summary>
        ///     Adds an annotation path representing a path on the page to the database
        /// </summary>
        /// <param name="id">The base annotation ID</param>
        /// <param name="points">Array of points that make up the annotation path</param>
        /// <param name="numPoints">The number of points to save</param>
        /// <param name="values">The values storage object</param>
        /// <returns>Whether or not the operation succeeded</returns>
        private bool CreateAnnotationPath(int id, double[] points, int numPoints, ContentValues values)
        {
            values.Clear();
            values.Put("AnnotationId", id);

            using (var ms = new System.IO.MemoryStream(numPoints * sizeof(double)))
            {
                using (var bw = new System.IO.BinaryWriter(ms))
                {
                    for (int i = 0; i < numPoints; i++)
                    {
                        bw.Write(points[i]);
                    }
                }

                // ToArray still works after the writer has closed the memory stream, so the bytes
                // are read after the inner using ends.
                byte[] data = ms.ToArray();

                values.Put("Points", data);
                values.Put("Count", numPoints);

                if (_db.Insert("AnnotationPoints", null, values) < 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Stores a stamp's points and its image description. The buffer here grows to exactly
        /// PointCount, with no margin and no zeroing.
        /// </summary>
        private bool CreateStampAnnotation(Stamp stamp, ContentValues values)
        {
            int numPts = stamp.PointCount;

            if (_pointHolder == null || numPts > _pointHolder.Length)
            {
                _pointHolder = new double[numPts];
            }

            int numCount = stamp.FillPointBuf(_pointHolder);

            if (!CreateAnnotationPath(stamp.BaseId, _pointHolder, numCount, values))
            {
                return false;
            }

            values.Clear();

            var img = stamp.Image;

            values.Put("BaseId", stamp.BaseId);
            values.Put("Type", img.Type);
            values.Put("Size", img.Size);

            // Font stamps store an empty path. Image stamps store only the file name, without its
            // directory.
            if (img.Type != StampImage.IMAGE_TYPE_FONT)
            {
                values.Put("FilePath", CommonUtils.GetFileName(img.FilePath));
            }
            else
            {
                values.Put("FilePath", "");
            }

            values.Put("Color", stamp.ForeColor);

            values.Put("Font", img.FontIndex);
            values.Put("Symbol", img.SymbolChar);

            long result = _db.Insert("StampAnnotations", null, values);

            if (result >= 0)
            {
                stamp.Id = (int)result;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Stores a text box's points and its text and style columns, with flags written as 1 or 0,
        /// and copies the new row id to the text box.
        /// </summary>
        private bool CreateTextAnnotation(TextBox tb, ContentValues values)
        {
            int numPts = tb.PointCount;

            if (_pointHolder == null || numPts > _pointHolder.Length)
            {
                _pointHolder = new double[numPts];
            }

            int numCount = tb.FillPointBuf(_pointHolder);

            if (!CreateAnnotationPath(tb.BaseId, _pointHolder, numCount, values))
            {
                return false;
            }

            values.Clear();
            values.Put("BaseId", tb.BaseId);
            values.Put("TextColor", tb.TextColor);
            values.Put("Text", tb.Text);
            values.Put("FontFamily", tb.FontFamily);
            values.Put("FontSize", tb.FontSize);
            values.Put("FontStyle", tb.FontStyle);
            values.Put("FillColor", tb.FillColor);
            values.Put("BorderColor", tb.BorderColor);
            values.Put("TextAlign", tb.TextAlign);
            values.Put("HasBorder", tb.HasBorder ? 1 : 0);
            values.Put("BorderWidth", tb.BorderWidth);
            values.Put("AutoSize", tb.IsAutosizing ? 1 : 0);
            values.Put("LineSpacing", tb.LineSpacing);

            long result = _db.Insert("TextboxAnnotations", null, values);

            if (result >= 0)
            {
                tb.Id = (int) result;
                return true;
            }

            return false;
        }

        /// <summary>
        ///     Writes the song annotations to the database and deletes all of the specified old
        ///     annotations prior to that.
        /// </summary>
        /// <param name="song">The song the write the annotations for</param>
        /// <param name="page">The page to write the annotations for</param>
        /// <param name="oldAnnotationsIds">The list of old annotations to delete before saving new ones</param>
        /// <param name="annotations">The Annotation Layer List object that contains the new list of annotations to save</param>
        /// <returns>Whether or not the operation succeeded</returns>
        public bool WriteSongAnnotations(Song song, int page, List<int> oldAnnotationsIds, AnnotationLayerList annotations)
        {
            lock (this)
            {
                if (song == null)
                {
                    return false;
                }

                try
                {
                    DeleteAnnotations(oldAnnotationsIds, false);
                    var annsToDelete = new List<int>();

                    // Delete any existing annotations
                    PageInfo info = song.GetPageInfo(page);

                    if (info != null)
                    {
                        foreach (var layer in info.Annotations.Layers)
                        {
                            foreach (Annotation ann in layer.Annotations)
                            {
                                if (ann.BaseId >= 0)
                                {
                                    annsToDelete.Add(ann.BaseId);
                                }
                            }
                        }

                        DeleteAnnotations(annsToDelete, false);
                    }

                    // Delete existing layers
                    var layerArgs = new[] {song.Id.ToString(), page.ToString()};
                    _db.Delete("AnnotationsBase", "SongId = ? AND Page = ?", layerArgs);
                    _db.Delete("Layers", "SongId = ? AND Page = ?", layerArgs);

                    return AddSongAnnotations(song, annotations, page);
                }
                catch (Exception e)
                {
                }

                return false;
            }
        }

        #endregion

        #region Database Init / Restore Methods

        /// <summary>
        ///     Attempts to uninstall the database, backup database, and dbchangesdone pref.
        ///     It will continue despite failures
        /// </summary>
        /// <returns>Whether or not the operation succeeded</returns>
        public static bool ClearDatabaseFiles()
        {
            // Deletes the main database file, an exposed copy when enabled, and both backups. Only
            // failures on the database files make the result false, and a backup delete result is
            // ignored.
            bool ret = true;
            var db = new File(GetDatabasePath());

            if (db != null && db.Exists && !db.Delete())
            {
                ret = false;
            }

            // The exposed copy and the backups live in the same directory as the main database.
            var dir = System.IO.Path.GetDirectoryName( db.Path );

            if (StorageConfig.ExposeDb)
            {
                db = new File(System.IO.Path.Combine(dir, "mobilesheets.db"));
                if (db.Exists && !db.Delete())
                {
                    ret = false;
                }
            }

            var backup = new File(System.IO.Path.Combine(dir, DATABASE_BACKUP_FILE_NAME));
            backup.Delete();

            var backup2 = new File(System.IO.Path.Combine(dir, DATABASE_BACKUP_FILE_NAME_2));
            backup2.Delete();

            return ret;
        }

        /// <summary>
        ///     Attempts to uninstall the current database, and replace it with a backup database made
        ///     during a previous reset operation
        /// </summary>
        /// <param name="ldm">An optional values that allows the method to try and close the DB if possible</param>
        /// <param name="attempt">The attempt number (this method successfully succeeds on attempt 0)</param>
        /// <returns>Whether or not the operation succeeded</returns>
        public static bool RestoreBackup(LibraryDataManager ldm, int attempt)
        {
            if (attempt >= 2)
            {
                return false;
            }

            if (ldm != null && ldm._db != null && ldm._db.IsOpen)
            {
                ldm.CloseDB();
            }

            var curDB = new File(GetDatabasePath());
            string dir = System.IO.Path.GetDirectoryName(curDB.Path);
            File backup = null;

            if (attempt == 0)
            {
                backup = new File(System.IO.Path.Combine(dir, DATABASE_BACKUP_FILE_NAME));
            }
            else
            {
                backup = new File(System.IO.Path.Combine(dir, DATABASE_BACKUP_FILE_NAME_2));
            }

            if (!backup.Exists)
            {
                if (attempt == 0)
                {
                    backup = new File(System.IO.Path.Combine(dir, DATABASE_BACKUP_FILE_NAME_2));
                }
            }

            if ( backup.Exists )
            {
                curDB.Delete();
                try
                {
                    // The current file is deleted and the backup copied over its path, with
                    // overwrite allowed.
                    System.IO.File.Copy(backup.Path, curDB.Path, true);
                    return true;
                }
                catch (Exception e)
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        ///     Attempts to backup up the database from what could potentially
        ///     be an existing backup created with this version of the software
        ///     or an older backup created prior to a software update to this
        ///     version of the software.
        /// </summary>
        /// <param name="ldm"></param>
        /// <returns></returns>
        public static bool RestoreFirstValidBackup(LibraryDataManager ldm)
        {
            for (int i = 0; i < 2; i++)
            {
                if (RestoreBackup(ldm, i))
                {
                    return true;
                }
            }

            return false;
        }

        #endregion

        #region Setlist Manipulation

        /// <summary>
        /// Counts distinct setlists that contain the song. Repeated rows for one setlist count
        /// once. For example, rows with setlist ids 3, 3 and 7 give 2.
        /// </summary>
        public int GetNumSetlistsUsingSong(Song song)
        {
            int result = 0;

            var metadata = _db.Query("SetlistSong",
                                     new[] { "SetlistId" }, "SongId = ?",
                                     new[] { song.Id.ToString() }, null, null, null, null);

            var idList = new SparseBooleanArray();

            if (metadata.MoveToFirst())
            {
                do
                {
                    try
                    {
                        int id = metadata.GetInt(0);

                        if (!idList.Get(id))
                        {
                            result++;
                            idList.Put(id, true);
                        }
                    }
                    catch (Exception e)
                    {
                    }
                }
                while (metadata.MoveToNext());
            }

            metadata.Close();

            return result;
        }

        /// <summary>
        /// Counts distinct setlists containing any of the songs, sharing one seen-set across all
        /// queries. For example, song A in {3} and song B in {3, 7} give 2.
        /// </summary>
        public int GetNumSetlistsUsingSongs(List<Song> songs)
        {
            int result = 0;

            var idList = new SparseBooleanArray();

            foreach (var song in songs)
            {
                var metadata = _db.Query("SetlistSong",
                                         new[] {"SetlistId"}, "SongId = ?",
                                         new[] { song.Id.ToString() }, null, null, null, null);

                if (metadata.MoveToFirst())
                {
                    do
                    {
                        try
                        {
                            int id = metadata.GetInt(0);

                            if (!idList.Get(id))
                            {
                                result++;
                                idList.Put(id, true);
                            }
                        }
                        catch (Exception e)
                        {
                            _lastError = e.ToString();
                        }
                    } while (metadata.MoveToNext());
                }

                metadata.Close();
            }

            return result;
        }

        #endregion

        #region Media Playback & Audio File Stuff

        /// <summary>
        ///     Updates the values in an audio track in the database.
        /// </summary>
        /// <param name="song">The song the audio track being updated belongs to</param>
        /// <param name="track">AudioTrack to update</param>
        /// <returns>Whether or not the operation succeeded</returns>
        public bool UpdateTrack(Song song, AudioFile track)
        {
            if (track == null)
            {
                return false;
            }

            // Writes the track's loop points, start and end, pitch shift and tempo. LastModified
            // changes only when the track's row was updated.
            var values = new ContentValues();
            values.Put("APosition", track.APos);
            values.Put("ABEnabled", track.ABLoopEnabled ? 1 : 0);
            values.Put("BPosition", track.BPos);
            values.Put("EndPos", track.EndPos);
            values.Put("StartPos", track.StartPos);
            values.Put("PitchShift", track.PitchShift);
            values.Put("TempoSpeed", track.TempoSpeed);

            try
            {
                var rv = _db.Update("AudioFiles", values, "Id = ?",
                                    new[] {track.Id.ToString()}) > 0;
                if (rv)
                {
                    UpdateLastModified(song);
                }

                return rv;
            }
            catch (Exception e)
            {
            }
            return false;
        }

        #endregion

        #region Misc DB Stuff

        /// <summary>
        /// The file object is updated before the id check, so an unsaved file (negative id) keeps
        /// the new size and time while the call returns false.
        /// </summary>
        public bool UpdateLastModified(SongFile file, long length, long lastModified)
        {
            file.FileSize = length;
            file.LastModified = lastModified;

            if (file.Id < 0)
            {
                return false;
            }

            var values = new ContentValues();
            values.Put("FileSize", length);
            values.Put("LastModified", lastModified);

            try
            {
                return _db.Update("Files", values, "Id = ?",
                                  new[] {file.Id.ToString()}) > 0;
            }
            catch (Exception e)
            {
            }

            return false;
        }

        /// <summary>
        /// Audio counterpart with the same order: the object is updated first, and a negative id
        /// returns false without a write.
        /// </summary>
        public bool UpdateLastModified(AudioFile file, long length, long lastModified)
        {
            file.FileSize = length;
            file.LastModified = lastModified;

            if (file.Id < 0)
            {
                return false;
            }

            var values = new ContentValues();
            values.Put("FileSize", length);
            values.Put("LastModified", lastModified);

            try
            {
                return _db.Update("AudioFiles", values, "Id = ?",
                                  new[] {file.Id.ToString()}) > 0;
            }
            catch (Exception e)
            {
            }

            return false;
        }

        /// <summary>
        ///     Updates the creation date of a given song in the database
        /// </summary>
        /// <param name="song">The song to update</param>
        /// <returns>Whether or not the operation succeeded</returns>
        public bool UpdateCreationDate(Song song)
        {
            var values = new ContentValues();
            values.Put("CreationDate", song.DateCreated);

            try
            {
                return _db.Update("Songs", values, "Id = ?",
                                  new[] { song.Id.ToString() }) > 0;
            }
            catch (Exception e)
            {
            }
            return false;
        }

        /// <summary>
        /// Returns one more than the highest Id in Songs, or 0 when the query yields no row.
        /// </summary>
        public int GetNextSongId()
        {
            var cursor = _db.Query("Songs", new[] { "MAX(Id)" }, null, null, null, null, null, null);

            int nextSongId = 0;

            if (cursor.MoveToFirst())
            {
                nextSongId = cursor.GetInt(0) + 1;
            }

            cursor.Close();

            return nextSongId;
        }

        /// <summary>
        /// True when at least one CollectionSong row refers to the song. A query error returns
        /// false, and a cursor that was created is closed either way.
        /// </summary>
        public bool IsSongInCollection(Song song)
        {
            Cursor wi = null;
            bool rv = false;

            try
            {
                wi = _db.Query("CollectionSong", new[] {
                                                           "CollectionId"
                                                       }, "SongId = ?",
                               new[] { song.Id.ToString() }, null, null, null, null);

                rv = wi.MoveToFirst();
            }
            catch (Exception e)
            {
            }

            if (wi != null)
            {
                wi.Close();
            }

            return rv;
        }

        #endregion
    }
}
