using System;
using System.Data.SQLite;
using System.Text;
using System.Collections.Generic;
using Microsoft.Win32;

using SelbeVel.Annotations;
using Utility;
using System.Linq;

namespace SelbeVel {
    /// <summary>
    /// Abstract base that owns the one SQLiteDatabase connection and the id-to-object maps.
    /// Subclasses must supply AddSongAnnotations, which AddPage calls to write a page's layers. The
    /// protected Read methods depend on one another's results, because several of them look songs
    /// and setlists up in the maps that other readers fill.
    /// </summary>
    public abstract class DatabaseManager {
        /// <summary>
        /// Callbacks for the create, upgrade and song-loading phases. An implementation is handed
        /// to the constructor, kept in _listener, and can be swapped later through
        /// DbProgressListener.
        /// </summary>
        public interface ProgressListener {
            void CreateStarted();
            void CreateFinished(bool successful);
            void UpgradeStarted();
            void UpgradeFinished(bool successful);
            void LoadingSongs();
            void LoadingFinished();
        }

        public const string DB_DEFAULT_NAME =           "mobilesheets";
        public const string DB_DEFAULT_FILE_NAME =      "mobilesheets.db";
        /// <summary>
        /// DatabaseFileName starts with this name, and GetDatabasePath appends it to the
        /// application-data folder.
        /// </summary>
        public const string DATABASE_FILE_NAME =        "mobilesheets.db";
        public const string DATABASE_BACKUP_FILE_NAME = "mobilesheets_auto_backup.db";
        public const string DATABASE_BACKUP_FILE_NAME_2 = "mobilesheets_auto_backup_2.db";

        /// <summary>
        /// This property is static, so changing it affects every instance and every later
        /// GetDatabasePath call, including calls made before any manager is constructed.
        /// </summary>
        public static string DatabaseFileName { get; set; } = DATABASE_FILE_NAME;

        /// <summary>
        /// The database version
        /// </summary>
        public const int DB_VERSION = 60;

        /// <summary>
        /// Name given to the default layer that ReadLayers and AddSong create for pages without
        /// layers. It is static and the constructor overwrites it, so the last manager constructed
        /// sets it for all of them.
        /// </summary>
        public static string LayerStr { get; set; }

        /// <summary>
        /// The database object
        /// </summary>
        protected SQLiteDatabase _db = new SQLiteDatabase();

        /// <summary>
        /// Indicator of the platform from which the database resides on
        /// </summary>
        protected int _tabletVersion = 1;

        /// <summary>
        /// Whether stored relative paths are resolved against the storage directory
        /// </summary>
        public bool AdjustRelativePaths { get; set; } = true;

        /// <summary>
        /// Holds the text of the most recent caught exception in the methods that record one. It is
        /// only overwritten, never cleared, so after later successful calls it can still show an
        /// older error.
        /// </summary>
        protected string   _lastError;    // The last error caused by the database
        protected bool     _createDictionaries = false;
        protected bool     _forcePaid = false;
        /// <summary>
        /// Shared scratch buffer of doubles. GetAnnotationPath fills it from an AnnotationPoints
        /// blob and replaces it with a larger array when a blob holds more than its length. The
        /// annotation readers pass it straight to the shape constructors, so each annotation has to
        /// be built before the next GetAnnotationPath call overwrites the buffer.
        /// </summary>
        protected double[] _pointHolder = new double[4096];
        /// <summary>
        /// Marker name treated like an empty name. Group readers delete rows that carry it, and
        /// ReadSetlists renames setlists that carry it.
        /// </summary>
        protected string   _blank = "<Blank>";
        protected ProgressListener _listener;
        /// <summary>
        /// Explicit storage directory set through StorageDir. While it is null, the getter falls
        /// back to StorageConfig.StorageDir.
        /// </summary>
        protected string    _storageDir;


        // Maps absolute ids to object pointers
        public SparseArray<SourceType>  _sourceMapping      = new SparseArray<SourceType>();
        /// <summary>
        /// Filled by ReadSongs and AddSong. RemoveHalfPagePos, RemoveBookmark, ReadBookmarks,
        /// ReadRecent, ReadKeys and the group constructors look songs up here by row id.
        /// </summary>
        public SparseArray<Song>        _songMapping        = new SparseArray<Song>();
        public SparseArray<Artist>      _artistMapping      = new SparseArray<Artist>();
        public SparseArray<Album>       _albumMapping       = new SparseArray<Album>();
        public SparseArray<Genre>       _genreMapping       = new SparseArray<Genre>();
        public SparseArray<CustomGroup> _customMapping      = new SparseArray<CustomGroup>();
        public SparseArray<Composer>    _composerMapping    = new SparseArray<Composer>();
        public SparseArray<Key>         _keyMapping         = new SparseArray<Key>();
        public SparseArray<Signature>   _signatureMapping   = new SparseArray<Signature>();
        public SparseArray<Year>        _yearMapping        = new SparseArray<Year>();
        /// <summary>
        /// Filled by ReadSetlists. ReadRecent and GetSetlistsForSong resolve setlist ids through
        /// this map, so setlists missing from it are silently dropped from their results.
        /// </summary>
        public SparseArray<Setlist>     _setlistMapping     = new SparseArray<Setlist>();
        public SparseArray<Collection>  _collectionMapping  = new SparseArray<Collection>();

        /// <summary>
        /// Construction
        /// </summary>
        public DatabaseManager(int tabletVersion, ProgressListener listener) {
            // The version value is kept in _tabletVersion and the listener in _listener; neither
            // is validated here, and a null listener is accepted.
            _tabletVersion = tabletVersion;
            _listener = listener;
            // Because LayerStr is static, constructing any manager resets the shared default layer
            // name for every instance.
            DatabaseManager.LayerStr = "Layer 1";
        }

        /// <summary>
        /// Writes the annotations of a page to the database
        /// </summary>
        public abstract bool AddSongAnnotations(Song song, AnnotationLayerList agl, int page);

        /// <summary>
        /// The directory of the database (should include trailing /)
        /// </summary>
        public string StorageDir {
            get {
                // An explicit value from the setter wins, even an empty string, which is returned
                // as it is. Only null falls through to the configured directory.
                if (_storageDir != null)
                    return _storageDir;
                else if (StorageConfig.StorageDir[0] == '/') {
                    // The first character of the configured directory picks the separator style: a
                    // leading '/' means forward slashes, anything else means backslashes. For
                    // example "C:\Sheets" becomes "C:\Sheets\" and "/data/sheets" becomes
                    // "/data/sheets/". The value is indexed at [0], so it must be non-empty.
                    if (!StorageConfig.StorageDir.EndsWith("/"))
                        return StorageConfig.StorageDir + "/";
                    else
                        return StorageConfig.StorageDir;
                }
                else {
                    if (!StorageConfig.StorageDir.EndsWith("\\"))
                        return StorageConfig.StorageDir + "\\";
                    else
                        return StorageConfig.StorageDir;
                }
            }
            set {
                // The stored value is normalised once here, so the getter can return it without
                // adding a separator each time.
                _storageDir = value;

                // Null and empty values skip the normalisation. Null later makes the getter fall
                // back to StorageConfig.
                if (_storageDir != null && _storageDir.Length > 0) {
                    // For example "/data/sheets" is stored as "/data/sheets/", and "D:\Music" as
                    // "D:\Music\".
                    if (_storageDir[0] == '/') {
                        if (!_storageDir.EndsWith("/"))
                            _storageDir += "/";
                    }
                    else {
                        if (!_storageDir.EndsWith("\\"))
                            _storageDir += "\\";
                    }
                }
            }
        }

        /// <summary>
        /// Flag, if true it will create maps when it reads from the database
        /// Disable this if you are not going to use the application (like during a push)
        /// Make sure you set this to true before running anything else though because it will be required to do a complete task
        /// </summary>
        public bool CreateDictionaries {
            get { return _createDictionaries;  }
            set { _createDictionaries = value; }
        }

        /// <summary>
        /// Last error that occurred (useful if there was a parse error)
        /// </summary>
        public string LastError {
            get { return _lastError; }
        }

        /// <summary>
        /// When set to true, the read limits in ReadSongs, ReadBookmarks and ReadLinks do not
        /// apply, whatever CoreConfig.IsPaid says. Each of those methods enforces its limit only
        /// while both this flag and CoreConfig.IsPaid are false.
        /// </summary>
        public bool ForcePaid {
            get { return _forcePaid;  }
            set { _forcePaid = value; }
        }

        /// <summary>
        /// Sets a callback to the progress listener (used to update task progress)
        /// </summary>
        public ProgressListener DbProgressListener {
            get { return _listener; }
            set { _listener = value; }
        }

        /// <summary>
        /// Gets the full path and filename for the database
        /// </summary>
        public static string GetDatabasePath() {
            // Starts from the current user's roaming application-data folder and joins the parts
            // with backslashes, so the result is a Windows-style path.
            string core_dir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Cynonix\\MobileSheetsProCompanion";

            // Creating the folder here lets the database file be created in it on the first open.
            // An existing folder is left untouched.
            if (!System.IO.Directory.Exists(core_dir))
                System.IO.Directory.CreateDirectory(core_dir);

            // The file name comes from the static DatabaseFileName, so changing that property
            // redirects every later open.
            return core_dir + "\\" + DatabaseFileName;
        }

        /// <summary>
        /// Opens the database
        /// 
        /// If not the create is called which will either create a new database or just opens it
        /// </summary>
        public bool OpenOrCreateDatabase(bool isNook) {
            // Uses the fixed application-data path and passes the caller's flag through to the
            // wrapper unchanged.
            string dbName = GetDatabasePath();

            try {                
                // If the wrapper returns false, the method stops here without running OnCreate or
                // OnUpgrade. A stored version below DB_VERSION runs OnUpgrade, which calls
                // OnCreate itself first. Any other version, including an equal or newer one, runs
                // OnCreate alone.
                if (!_db.OpenOrCreateDatabase(dbName, DB_VERSION, isNook))
                    return false;
                else if (_db.GetVersion() < DB_VERSION)
                    OnUpgrade(_db, _db.GetVersion(), DB_VERSION);
                else
                    OnCreate(_db);
            }
            catch (Exception e) {
                // Any exception from opening, creating or upgrading is shown to the user in a
                // message window, and false is returned.
                WindowManager.ShowMessage("Error creating database: " + e.ToString());
                return false;
            }

            return true;
        }
        public bool OpenOrCreateDatabase(string file) {
            try {
                if (!_db.OpenOrCreateDatabase(file, DB_VERSION, false))
                    return false;
                else if (_db.GetVersion() < DB_VERSION) {
                    OnUpgrade(_db, _db.GetVersion(), DB_VERSION);
                    _db.ExecSQL("PRAGMA user_version = " + DB_VERSION); // Update version number to the correct number
                }
                else
                    OnCreate(_db);
            }
            catch (Exception) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates the default genres and puts them in the database
        /// </summary>
        void CreateDefaultGenres(SQLiteDatabase db) {
            // The count is read once before the loop. If the table starts empty, every default
            // name is inserted without a lookup. Otherwise each name is looked up first, so
            // calling this again adds only the names that are absent.
            long  count = (long)db.ExecuteScalar("select count(*) from Genres");
            // One ContentValues object is reused for every insert and only ever holds the Type
            // key, so each insert carries the current name alone.
            ContentValues values = new ContentValues();
            string[] genreList = { "Acapella", "Acoustic", "Alternative", "Ballad", "Big Band",
                "Bluegrass", "Blues", "Christmas", "Classical", "Contemporary", "Country",
                "Dance", "Death Metal", "Disco", "Folk", "Hip Hop", "Instrumental", "Jazz",
                "Mambo", "Metal", "Musicals", "Oldies", "Other", "Pop", "Punk", "Rhythm and Blues",
                "Ragtime", "Rap", "Rock", "Soundtrack", "Techno", "Vocal", "Waltz", "Worship" };

            foreach (String genre in genreList) {
                if (count > 0) {
                    // The limit "1" stops the lookup after the first match, because existence is
                    // all that is checked.
                    var cursor = db.Query("Genres", new string[] { "Id" }, "Type = ?", new string[] { genre }, null, null, null, "1");

                    if (!cursor.MoveToFirst()) {
                        values.Put("Type", genre);
                        db.Insert("Genres", null, values);
                    }

                    // The cursor is closed on every iteration of the non-empty branch, whether or
                    // not a row was inserted.
                    cursor.Close();
                }
                else {
                    values.Put("Type", genre);
                    db.Insert("Genres", null, values);
                }
            }
        }

        /// <summary>
        /// Creates the default source types and puts them in the database
        /// </summary>
        void CreateDefaultSourceTypes(SQLiteDatabase db) {
            // Same pattern as the genre defaults: one count before the loop, then either blind
            // inserts into an empty table or a lookup per name.
            long count = (long)db.ExecuteScalar("select count(*) from SourceType");
            ContentValues values = new ContentValues();
            string[] sourceTypeList = { "Sheet Music", "Tab", "Lyrics", "Chords", "Lead Sheet", "Charts" };

            foreach (String sourceType in sourceTypeList) {
                if (count > 0) {
                    // A source type counts as present when any row has the same Type value. Only
                    // the missing ones are inserted.
                    var cursor = db.Query("SourceType", new string[] { "Id" }, "Type = ?", new string[] { sourceType }, null, null, null, "1");

                    if (!cursor.MoveToFirst()) {
                        values.Put("Type", sourceType);
                        db.Insert("SourceType", null, values);
                    }

                    cursor.Close();
                }
                else
                {
                    values.Put("Type", sourceType);
                    db.Insert("SourceType", null, values);
                }
            }
        }

        /// <summary>
        /// Creates the default keys and puts them in the database
        /// </summary>
        void CreateDefaultKeys(SQLiteDatabase db) {
            // The count is read once; an empty Key table gets every entry of Key.DEFAULT_KEYS
            // without lookups.
            long  count     = (long)db.ExecuteScalar("select count(*) from Key");
            ContentValues values = new ContentValues();

            foreach (String key in Key.DEFAULT_KEYS)
            {
                if (count > 0)
                {
                    // Keys are matched on the Name column, unlike genres and source types, which
                    // use Type.
                    var cursor = db.Query("Key", new string[] { "Id" }, "Name = ?", new string[] { key }, null, null, null, "1");

                    if (!cursor.MoveToFirst())
                    {
                        values.Put("Name", key);
                        db.Insert("Key", null, values);
                    }

                    cursor.Close();
                }
                else
                {
                    values.Put("Name", key);
                    db.Insert("Key", null, values);
                }
            }
        }
        
        /// <summary>
        /// Callback when the database is created
        /// 
        /// If we have no tables, we create all the tables, etc.
        /// </summary>
        public void OnCreate(SQLiteDatabase db)
        {
            // Every exception in table creation or default insertion is swallowed, so a failure
            // here is not visible to OpenOrCreateDatabase, which still returns true.
            try {
                // Create the tables
                DatabaseCreator.Create(db);

                // Create the default data if necessary
                if (!LibraryConfig.CreatedDatabaseDefaults) {
                    // The three default sets are inserted only while
                    // LibraryConfig.CreatedDatabaseDefaults is false. Their per-name lookups keep
                    // a repeated run from adding a name twice.
                    CreateDefaultGenres(db);
                    CreateDefaultSourceTypes(db);
                    CreateDefaultKeys(db);

                    // Make sure we only insert this once
                    var pref = new PreferenceDocument(CoreConfig.DEFAULT_PREFERENCE_NAME);

                    // The flag is saved in the default preference document and set in memory only
                    // if that document opens. Otherwise the flag stays false and a later OnCreate
                    // call runs the default inserts again.
                    if (pref.Open(true)) {
                        pref.PutValue<bool>("created_database_defaults", true);
                        pref.Commit();
                        LibraryConfig.CreatedDatabaseDefaults = true;
                    }
                }
            }
            catch (Exception) {

            }
        }

        /// <summary>
        /// Callback when the database needs to be upgraded
        /// </summary>
        public void OnUpgrade(SQLiteDatabase db, int oldVersion, int newVersion) {
            // Make sure the database has all the necessary tables
            OnCreate(db);

            // Upgrade the database
            DatabaseUpgrader.Upgrade(db, oldVersion, newVersion, this);
        }

        /// <summary>
        /// Flag for whether or not the database has cached commands
        /// </summary>
        public bool HasCachedCommands {
            // True when the wrapper still holds commands in its CachedCommands collection.
            get { return _db.CachedCommands.Count > 0; }
        }

        /// <summary>
        /// Sets whether or not the commands will be cached
        /// </summary>
        public bool CacheCommands {
            // Passes straight through to the wrapper's CacheCommands flag; this class keeps no
            // copy of its own.
            get { return _db.CacheCommands; }
            set { _db.CacheCommands = value; }
        }

        /// <summary>
        /// Retrieve the database
        /// </summary>
        public SQLiteDatabase GetDatabase() {
            return _db;
        }

        /// <summary>
        /// Close the connection to the database
        /// </summary>
        public void CloseDB() {
            // Both the IsOpen check and Close are wrapped in try blocks, so closing never throws
            // to the caller, and a null or already closed _db is skipped.
            try {
                if (_db != null && _db.IsOpen) {
                    try {
                        _db.Close();
                    }
                    catch (Exception) {
                        // Do nothing
                    }
                }
            }
            catch (Exception) {

            }
        }

        /// <summary>
        /// Writes every per-page row of one page for an already stored song: zoom, crop and beats
        /// per page always, and the bookmark, half-page position and annotations when they are
        /// present. Null song or page returns without writing anything. No transaction is opened
        /// here, so callers such as AddSong supply one.
        /// </summary>
        public void AddPage(Song song, PageInfo page, bool writeAnnotations) {
            if (song == null || page == null)
                return;

            // These three inserts run unconditionally, so calling AddPage twice for the same page
            // adds duplicate ZoomPerPage, Crop and MetronomeBeatsPerPage rows.
            AddPageZoom(song, page);
            AddPageCrop(song, page);
            AddPageBpp(song, page);

            // AddBookmark sets the bookmark's ParentSong to this song and gives it a new row id
            // and fresh timestamps.
            if (page.Bookmark != null)
                AddBookmark(song, page.Bookmark);

            if (page.HalfPagePos != null) {
                page.HalfPagePos.Id = -1; // Reset the id, if the id is set it will not add it!
                // With the id reset to -1, SetHalfPagePos takes its insert branch. It writes a row
                // under this song's id and stores the new row id back on page.HalfPagePos.
                SetHalfPagePos(song, page, page.HalfPagePos.Pos);
            }

            // Annotations are written only when the caller asks for them and the page has a layer
            // list. The page's absolute page number is passed to the abstract writer.
            if (writeAnnotations && page.Annotations != null)
                AddSongAnnotations(song, page.Annotations, page.AbsolutePage);
        }

        /// <summary>
        /// Adds a new song to the database along with all of the songs attributes.
        /// </summary>
        public virtual Song AddSong(List<Album> albums, List<Artist> artists, List<Genre> genres,
                                               List<SourceType> sourceTypes, List<Composer> composers,
                                               List<CustomGroup> customGroups, List<SongFile> files,
                                               List<AudioFile> audioFiles, List<PageInfo> pages,
                                               List<Key> keys, List<Signature> sigs,
                                               List<Year> years, List<Collection> collections, Song curSong)
        {
            // Creates a new song row from curSong and writes all of its child data in one
            // transaction, using the fresh id. Any exception rolls the transaction back and
            // returns null.
            try {
                // Every insert below, including those in called helpers that take an inTransaction
                // flag, runs inside this transaction, so a failure part way leaves no partial
                // song.
                _db.BeginTransaction();

                // First add the info about the song

                Song song;
                // One timestamp serves as both CreationDate and LastModified, for the row and for
                // the returned object alike.
                var curTime = TimeUtils.GetCurrentTimeAsMillis();
                var values    = new ContentValues();
                values.Put("Title", curSong.Title);
                values.Put("SortTitle", curSong.CustomSortTitle);
                values.Put("Difficulty", curSong.Difficulty);
                values.Put("Keywords", curSong.Keywords);
                values.Put("Custom", curSong.Custom);
                values.Put("Custom2", curSong.Custom2);
                // The row starts with LastPage 0, while the returned object keeps
                // curSong.LastViewedPage.
                values.Put("LastPage", 0);
                values.Put("VerticalZoom", curSong.VerticalScrollZoom);
                values.Put("OrientationLock", curSong.OrientationLock);
                values.Put("Sharpen", curSong.Sharpen ? 1 : 0);
                values.Put("SharpenLevel", curSong.SharpenLevel);
                values.Put("Duration", curSong.Duration);
                values.Put("Stars", curSong.Rating);
                values.Put("CreationDate", curTime);
                values.Put("LastModified", curTime);
                values.Put("AutoStartAudio", curSong.AutoStartAudio ? 1 : 0);
                values.Put("SongId", curSong.SongId);

                // A non-negative curSong.Id is reused as the new row id only when no row with that
                // id exists yet. If a row does exist, Id is left out and the database assigns a
                // new one, so the returned song can end up with a different id than curSong.
                if (curSong.Id >= 0) {
                    using (var cursor = _db.Query("Songs", new string[] { "Id" }, "Id = ?", new string[] { curSong.Id.ToString() }, null, null, null, null)) {
                        if (!cursor.MoveToFirst()) // Don't add it again if it exists (shouldn't ever happen unless we did something wrong)
                            values.Put("Id", curSong.Id);
                    }
                }

                // pid is the id of the new Songs row. Every child row written below uses it
                // through song.Id.
                int pid = (int)_db.Insert("Songs", null, values);

                // The returned object is a new Song and not curSong. Its fields are copied from
                // curSong, apart from the new id and the timestamps.
                song = new Song(pid,      curSong.Title, curSong.CustomSortTitle, curSong.Difficulty, curSong.Keywords,
                                curSong.Custom, curSong.Custom2, curSong.Rating, curTime, curTime, curSong.Duration,
                                curSong.LastViewedPage, curSong.SongId);
                song.AutoStartAudio = curSong.AutoStartAudio;
                song.Sharpen = curSong.Sharpen;
                song.SharpenLevel = curSong.SharpenLevel;
                song.OrientationLock = curSong.OrientationLock;
                song.VerticalScrollZoom = curSong.VerticalScrollZoom;
                song.ScrollSettings = curSong.ScrollSettings;
                // ScrollSettings, MetronomeSettings and DisplaySettings are copied by reference.
                // Later steps that set Id, SongId or Tempos on them therefore change curSong's
                // objects too.
                song.MetronomeSettings = curSong.MetronomeSettings;
                song.DisplaySettings = curSong.DisplaySettings;
                // The sortable value is generated after the title fields are set, because it is
                // derived from them.
                song.GenerateSortableValue();

                // The same SongFile and PageInfo objects are added, not copies. The inserts below
                // overwrite their Id fields, and those changes are visible to whoever passed them
                // in.
                song.Files.AddRange(files);
                song.Pages.AddRange(pages);

                // A null albums list skips every group, both here and in the linking loop below.
                // When albums is non-null, all the other group lists are iterated later, so they
                // must be non-null as well.
                if (albums != null) {
                    song.SetAlbums(albums);
                    song.SetArtists(artists);
                    song.SetGenres(genres);
                    song.SetComposers(composers);
                    song.SetSourceTypes(sourceTypes);
                    song.SetCustomGroups(customGroups);
                    song.SetKeys(keys);
                    song.SetSignatures(sigs);
                    song.SetYears(years);
                    song.SetCollections(collections);
                }

                // totalPages is the sum of NumPages over the files. For example, files with 3 and
                // 5 pages give TotalPages 8.
                int totalPages = 0;

                // isNew true skips deleting old Files rows, since there are none for a new id.
                // inTransaction true makes UpdateSongFiles reuse this transaction instead of
                // opening and committing its own.
                UpdateSongFiles(song, true, true);

                foreach (SongFile file in files)
                    totalPages += file.NumPages;

                song.TotalPages = totalPages;
                // Marks the song as already holding its table values.
                song.TableValuesInitialized = true;

                // Add the song's links
                foreach (Link link in curSong.Links) {
                    // Each link is copied for the new song before it is stored, so curSong's links
                    // keep their ids. AddLink writes the copy's Owner id and stores the new row id
                    // on the copy.
                    var newLink = link.Clone(song);
                    song.Links.Add(newLink);
                    AddLink(newLink);
                }

                // Add the song's buttons
                foreach (SmartButton button in curSong.SmartButtons)
                {
                    // AddSmartButton sets the copy's Owner to the new song and opens its own
                    // transaction, nested inside this one.
                    var newButton = button.Clone(song);
                    song.SmartButtons.Add(newButton);
                    AddSmartButton(song, newButton);
                }

                foreach (PageInfo page in pages) {
                    // Annotations are written as well, so each page's zoom, crop, bookmark,
                    // half-page position and layers are stored under the new id.
                    AddPage(song, page, true);
                    // The page's bookmark is also registered on the song object after AddBookmark
                    // has stored it. The bookmark may be null here.
                    song.AddBookmark(page.Bookmark);
                }

                // audioFiles must be non-null even when it is empty. Its rows are written inside
                // this transaction because the flag passed is true.
                if (audioFiles.Count > 0)
                {
                    song.AudioFiles.AddRange(audioFiles);
                    UpdateSongAudioFiles(song, true, true);
                }

                // Runs after AddPage, so the default layer added here lives in memory only and
                // gets no database row with this call.
                foreach (PageInfo page in song.Pages)
                {
                    if (page.Annotations == null)
                        page.Annotations = new AnnotationLayerList();

                    // The default layer is visible, has index 0 and Id -1, and is named after the
                    // static LayerStr.
                    if (page.Annotations.Count == 0)
                        page.Annotations.Add(new AnnotationLayer(-1, LayerStr, page.AbsolutePage, true, 0));
                }

                // The group link rows need the new song id. Each AddSongToGroup call also adds the
                // group to the song's own lists and updates the group's LastModified.
                if (albums != null)
                {
                    // Record the albums too, since we have the song's new id
                    foreach (Album album in albums)
                        AddSongToGroup(album, song);

                    // Record the artists too, since we have the song's new id
                    foreach (Artist artist in artists)
                        AddSongToGroup(artist, song);

                    // Record the genres too, since we have the song's new id
                    foreach (Genre genre in genres)
                        AddSongToGroup(genre, song);

                    // Record the groups too, since we have the song's new id
                    foreach (CustomGroup group in customGroups)
                        AddSongToGroup(group, song);

                    // Record the composers too, since we have the song's new id
                    foreach (Composer composer in composers)
                        AddSongToGroup(composer, song);

                    // Record the source types too, since we have the song's new id
                    foreach (SourceType sourceType in sourceTypes)
                        AddSongToGroup(sourceType, song);

                    // Record the keys too, since we have the song's new id
                    foreach (Key key in keys)
                        AddSongToGroup(key, song);

                    // Record the signature too, since we have the song's new id
                    foreach (Signature sig in sigs)
                        AddSongToGroup(sig, song);

                    // Record the years too, since we have the song's new id
                    foreach (Year year in years)
                        AddSongToGroup(year, song);

                    // Record the collections too, since we have the song's new id
                    foreach (Collection col in collections)
                        AddSongToGroup(col, song);
                }

                // Add the tempos to the database first
                for (int i = 0; i < curSong.Tempos.Count; i++)
                { // Insert all new temps
                    // Each tempo is written with its position in the list as TempoIndex.
                    // CreateTempoMap later sorts by that index, so the order survives a reload.
                    int t = curSong.Tempos[i];
                    AddTempoForSong(curSong.Tempos[i], i, song);
                    song.Tempos.Add(t);
                }

                // CreateMetronomeSettings reads this object, so it must exist before that call.
                if (song.MetronomeSettings == null)
                    song.MetronomeSettings = new MetronomeSettings();

                // The metronome settings share the song's Tempos list, so later changes to
                // song.Tempos show up in them.
                song.MetronomeSettings.Tempos = song.Tempos;

                // Metronome settings created after the tempos are added
                CreateMetronomeSettings(song);

                // Add the song display settings
                if (song.DisplaySettings != null)
                    UpdateSongDisplaySettings(song);

                // Set up the MIDI commands
                foreach (MidiCommand cmd in curSong.MidiCommands) {
                    // AddMidiCommand writes the command under the new song id and sets cmd.Id on
                    // curSong's own command object. That same object is then added to the new
                    // song.
                    AddMidiCommand(cmd, song);
                    song.MidiCommands.Add(cmd);
                }

                // Creates auto-scroll settings from the global defaults when none exist, and
                // inserts or updates the AutoScroll row for the new id.
                SetAutoScrollSettings(song);

                // Add the notes!
                if (curSong.Notes != null) {
                    // The notes are cloned and given Id -1, so SetSongNotes inserts a new row
                    // instead of updating curSong's row. Empty note text makes SetSongNotes set
                    // song.Notes to null.
                    song.Notes = curSong.Notes.Clone();
                    song.Notes.Id = -1;
                    SetSongNotes(song);
                }

                // The song is registered in the map only after all child rows have been written,
                // so a failed add never appears in the map.
                _songMapping.Put(pid, song);

                // Marking the transaction successful before ending it commits everything written
                // since BeginTransaction.
                _db.SetTransactionSuccessful();
                _db.EndTransaction();

                return song;
            }
            catch (Exception)
            {

            }

            // Reached only after an exception. Ending the transaction without marking it
            // successful discards the inserts.
            if (_db.InTransaction())
                _db.EndTransaction();

            return null;
        }
        /// <summary>
        /// A function which handles all the Database work when a song's files is changed to reduce code repetition
        /// </summary>
        public void UpdateSongFiles(Song song, bool isNew, bool inTransaction) {
            // Opens a transaction only when the caller is not already in one. The commit near the
            // end is guarded by the same flag.
            if (!inTransaction)
                _db.BeginTransaction();
            try {
                // For an existing song, every Files row of the song is deleted first. The loop
                // then reinserts all of song.Files, so each file gets a new row id.
                if (!isNew)  // Delete the old files before adding the new ones
                    _db.Delete("Files", "SongId = ?", new string[] { song.Id.ToString() }); // Delete the old files

                // fileParams keeps SongId for the whole loop, and each iteration replaces the
                // per-file keys. tdParams only ever holds FileId.
                ContentValues fileParams = new ContentValues();
                ContentValues tdParams = new ContentValues();
                fileParams.Put("SongId", song.Id);

                foreach (SongFile file in song.Files)
                {
                    // The old id has to be captured before the insert below overwrites file.Id.
                    // The TextDisplaySettings rows are still keyed by the old id.
                    int oldFileId = file.Id;

                    // Paths are stored relative to StorageDir when AdjustRelativePaths is on.
                    // ReadAllFiles adds the directory back.
                    fileParams.Put("Path", RemoveStorageDirFromPath(file.AndroidPath));
                    fileParams.Put("PageOrder", file.PageOrder.Order);
                    fileParams.Put("FileSize", file.FileSize);
                    fileParams.Put("LastModified", file.LastModified);
                    fileParams.Put("Source", file.Source);
                    fileParams.Put("Type", file.FileType);
                    fileParams.Put("Password", file.Password);
                    fileParams.Put("SourceFilePageCount", file.NumOfSourceFilePages);
                    fileParams.Put("FileHash", file.Hash);

                    // The new row id replaces file.Id on the caller's SongFile object.
                    file.Id = (int)_db.Insert("Files", null, fileParams);

                    // If the file has settings in memory, they are written by their own id, or
                    // inserted when that id is negative.
                    if (file.TextDisplaySettings != null) {
                        UpdateTextDisplaySettings(song.Id, file, true);
                    }
                    else if (file.IsText || file.IsChordPro) {
                        // Otherwise a text or ChordPro file's existing settings row is moved over
                        // to the new file id. For example, rows with FileId 12 are updated to
                        // FileId 40 when the file was reinserted as row 40.
                        tdParams.Put("FileId", file.Id);
                        _db.Update("TextDisplaySettings", tdParams, "FileId = ?", new string[] { oldFileId.ToString() });
                    }
                }

                // An exception skips this step. Because of that, a transaction owned by this
                // method ends without being marked successful and its writes are undone.
                if (!inTransaction)
                    _db.SetTransactionSuccessful();
            }
            catch (Exception)
            {

            }			

            // The method's own transaction is always ended here, whether the work succeeded or an
            // exception was swallowed.
            if (!inTransaction)
                _db.EndTransaction();
        }

        /// <summary>
        /// A function which handles all the Database work when a song's files is changed to reduce code repetition
        /// </summary>
        public bool UpdateSongAudioFiles(Song song, bool isNew, bool inTransaction) {
            // Same delete-and-reinsert scheme as UpdateSongFiles, for audio files. The result is
            // true on success and false after any exception.
            try {
                if (!inTransaction)
                    _db.BeginTransaction();

                // For an existing song, all of its AudioFiles rows are removed, so every audio
                // file receives a new row id below.
                if (!isNew)  // Delete the old files before adding the new ones
                    _db.Delete("AudioFiles", "SongId = ?", new string[] { song.Id.ToString() }); // Delete the old files

                ContentValues values = new ContentValues();
                var files = song.AudioFiles;
                // files is the song's own list, so the ids assigned below are visible to every
                // holder of that list.
                var numFiles = files.Count();

                // SongId stays in values for every row; each iteration overwrites the per-file
                // keys.
                values.Put("SongId", song.Id);

                for (int i = 0; i < numFiles; i++) {
                    var file = files[i];
                    // Stored relative to StorageDir. CreateAudioFileMap adds the directory back
                    // when reading.
                    values.Put("File", RemoveStorageDirFromPath(file.AndroidPath));
                    values.Put("Title", file.Title);
                    values.Put("FileSource", file.Source);
                    values.Put("StartPos", file.StartPos);
                    values.Put("EndPos", file.EndPos);
                    values.Put("FileSize", file.FileSize);
                    values.Put("LastModified", file.LastModified);
                    values.Put("APosition", file.APos);
                    values.Put("BPosition", file.BPos);
                    values.Put("ABEnabled", file.ABLoopEnabled ? 1 : 0);
                    values.Put("FullDuration", file.FullDuration);
                    values.Put("Volume", file.Volume);
                    values.Put("Artist", file.Artist);
                    values.Put("PitchShift", file.PitchShift);
                    values.Put("TempoSpeed", file.TempoSpeed);
                    values.Put("AudioFileHash", file.Hash);

                    // Insert it into the database for next time so we don't have to compute the duration each time!
                    file.Id = (int)_db.Insert("AudioFiles", null, values);
                }

                // The method's own transaction is committed and ended inside the try, so the
                // EndTransaction after the catch runs only on the exception path.
                if (!inTransaction) {
                    _db.SetTransactionSuccessful();
                    _db.EndTransaction();
                }

                return true;
            }
            catch (Exception)
            {

            }			

            // Ends an owned transaction without marking it successful, which undoes the deletes
            // and inserts.
            if (!inTransaction)
                _db.EndTransaction();

            return false;
        }
        /// <summary>
        /// The value written is file.Volume, for the row matching file.Id, inside a transaction of
        /// its own.
        /// </summary>
        public bool UpdateAudioFileVolume(AudioFile file, double volume) {
            try {
                _db.BeginTransaction();

                ContentValues values = new ContentValues();
                values.Put("Volume", file.Volume);
                _db.Update("AudioFiles", values, "Id = ?", new string[] { file.Id.ToString() });

                _db.SetTransactionSuccessful();
                _db.EndTransaction();

                return true;
            }
            catch (Exception) {

            }

            // Reached only after an exception. It ends the transaction without marking it
            // successful.
            _db.EndTransaction();

            return false;
        }
        /// <summary>
        /// Writes the stored EndPos and FullDuration back to the file's row, so they can be read
        /// instead of computed next time. True only if a row with file.Id was updated.
        /// </summary>
        public bool FixAudioFileDuration(AudioFile file) {
            try {
                // Insert it into the database for next time so we don't have to compute the duration each time!
                ContentValues values = new ContentValues();
                values.Put("EndPos", file.EndPos);
                values.Put("FullDuration", file.FullDuration);

                return _db.Update("AudioFiles", values, "Id = ?", new string[] { file.Id.ToString() }) > 0;
            }
            catch (Exception) {

            }

            return false;
        }


        /// <summary>
        /// Updates multiple songs' text files.
        /// </summary>
        public bool UpdateTextDisplaySettings(List<Song> songs) {
            // One transaction covers all songs, so either every settings write is committed or,
            // after an exception, none is.
            _db.BeginTransaction();

            try {
                // Update the song so the recent display will update correctly
                // Also make sure the update time is changed
                foreach (Song song in songs) {
                    foreach (SongFile file in song.Files) {
                        // Only text and ChordPro files are written. The settings writer also needs
                        // non-null settings and non-negative ids, otherwise it returns false and
                        // nothing is stored for that file.
                        if (file.IsText || file.IsChordPro) {
                            UpdateTextDisplaySettings(song.Id, file, true);
                            // LastModified is bumped once per qualifying file, so a song with two
                            // text files is written twice with nearly the same time.
                            UpdateLastModified(song);
                        }
                    }
                }

                _db.SetTransactionSuccessful();
            }
            catch (Exception) {
            }

            _db.EndTransaction();

            // Returns true even if an exception discarded every write.
            return true;
        }
        /// <summary>
        /// Writes one file's text display settings, updating by settings.Id or, when allowed,
        /// inserting a new row. Nothing is written unless the settings exist and both songId and
        /// file.Id are non-negative.
        /// </summary>
        public bool UpdateTextDisplaySettings(int songId, SongFile file, bool allowNew) {
            if (file.TextDisplaySettings != null && songId >= 0 && file.Id >= 0)
            {
                try
                {
                    // Every settings field goes into values, including SongId and FileId, so an
                    // update also moves the row to the given song and file.
                    ContentValues values = new ContentValues();
                    TextDisplaySettings settings = file.TextDisplaySettings;
                    values.Put("SongId", songId);
                    values.Put("FileId", file.Id);
                    values.Put("FontFamily", settings.FontFamily);
                    values.Put("TitleSize", settings.TitleSize);
                    values.Put("MetaSize", settings.MetaSize);
                    values.Put("LyricsSize", settings.LyricsSize);
                    values.Put("ChordsSize", settings.ChordsSize);
                    values.Put("LineSpacing", settings.LineSpacing);
                    values.Put("ChordHighlight", settings.ChordHighlight);
                    values.Put("ChordColor", settings.ChordColor);
                    values.Put("ChordStyle", settings.ChordStyle);
                    values.Put("Transpose", settings.TransposeSteps);
                    values.Put("TransposeKey", settings.TransposeKey);
                    values.Put("Capo", settings.Capo);
                    values.Put("NumberChords", settings.NumberOfChords);
                    values.Put("ShowTitle", settings.ShowTitle ? 1 : 0);
                    values.Put("ShowMeta", settings.ShowMeta ? 1 : 0);
                    values.Put("ShowLyrics", settings.ShowLyrics ? 1 : 0);
                    values.Put("ShowChords", settings.ShowChords ? 1 : 0);
                    values.Put("EnableTranpose", settings.EnableTranspose ? 1 : 0);
                    values.Put("EnableCapo", settings.EnableCapo ? 1 : 0);
                    values.Put("ShowTabs", settings.ShowTabs ? 1 : 0);
                    values.Put("Structure", settings.Structure);
                    values.Put("Key", settings.DocKey.TotalKey);
                    values.Put("Encoding", settings.Encoding);
                    values.Put("TabSize", settings.TabSize);
                    values.Put("ChorusSize", settings.ChorusSize);
                    values.Put("RTL", settings.Rtl ? 1 : 0);
                    values.Put("UseSharps", settings.UseSharps);

                    // A stored settings row is updated in place by its own Id.
                    if (settings.Id >= 0) {
                        int rows = _db.Update("TextDisplaySettings", values, "Id = ? ", new string[] { settings.Id.ToString() });

                        // Any non-negative row count, zero included, counts as success. The insert
                        // below is therefore reached only when settings.Id is negative or Update
                        // reports a negative count.
                        if (rows >= 0)
                            return true;
                    }

                    // Without allowNew, a settings object that has never been stored yields false.
                    if (allowNew) {
                        // The new row id is kept on the settings object, so the next call updates
                        // that row.
                        settings.Id = (int)_db.Insert("TextDisplaySettings", null, values);
                        return settings.Id >= 0;
                    }
                }
                catch (Exception)
                {

                }
            }
            return false;
        }

        /// <summary>
        /// Updates only the key of the file's text display settings
        /// </summary>
        public bool UpdateTextDisplaySettingsKey(SongFile file) {
            // Requires settings and a stored file. Only the Key column changes; all other settings
            // columns keep their values.
            if (file.TextDisplaySettings != null && file.Id >= 0)
            {
                try
                {
                    ContentValues values = new ContentValues();
                    TextDisplaySettings settings = file.TextDisplaySettings;
                    values.Put("Key", settings.DocKey.TotalKey);

                    // Settings that were never stored, with a negative Id, are not inserted here;
                    // the method then returns false.
                    if (settings.Id >= 0)
                    {
                        int rows = _db.Update("TextDisplaySettings", values, "Id = ? ", new string[] { settings.Id.ToString() });

                        // A zero row count also returns true, because the check is rows >= 0.
                        if (rows >= 0)
                            return true;
                    }
                }
                catch (Exception e)
                {
                    // The exception text is kept in _lastError so the caller can read it after the
                    // false result.
                    _lastError = e.ToString();
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Updates the default text display settings with the data from the specified object
        /// </summary>
        /// <param name="settings">The data which will be used to update the defaults</param>
        public bool UpdateTextDisplaySettingsForAllSongs(TextDisplaySettings settings) {
            // A null settings object returns false without touching the database.
            if (settings == null)
                return false;

            try
            {
                ContentValues values = new ContentValues();
                values.Put("FontFamily", settings.FontFamily);
                values.Put("TitleSize", settings.TitleSize);
                values.Put("MetaSize", settings.MetaSize);
                values.Put("LyricsSize", settings.LyricsSize);
                values.Put("ChordsSize", settings.ChordsSize);
                values.Put("LineSpacing", settings.LineSpacing);
                values.Put("ChordHighlight", settings.ChordHighlight);
                values.Put("ChordColor", settings.ChordColor);
                values.Put("ChordStyle", settings.ChordStyle);
                values.Put("Transpose", settings.TransposeSteps);
                values.Put("TransposeKey", settings.TransposeKey);
                values.Put("Capo", settings.Capo);
                values.Put("NumberChords", settings.NumberOfChords);
                values.Put("ShowTitle", settings.ShowTitle ? 1 : 0);
                values.Put("ShowMeta", settings.ShowMeta ? 1 : 0);
                values.Put("ShowLyrics", settings.ShowLyrics ? 1 : 0);
                values.Put("ShowChords", settings.ShowChords ? 1 : 0);
                values.Put("EnableTranpose", settings.EnableTranspose ? 1 : 0);
                values.Put("EnableCapo", settings.EnableCapo ? 1 : 0);
                values.Put("ShowTabs", settings.ShowTabs ? 1 : 0);
                values.Put("Structure", settings.Structure);
                values.Put("Key", settings.DocKey.TotalKey);
                values.Put("Encoding", settings.Encoding);
                values.Put("TabSize", settings.TabSize);
                values.Put("ChorusSize", settings.ChorusSize);
                values.Put("RTL", settings.Rtl ? 1 : 0);
                values.Put("UseSharps", settings.UseSharps);
                // With no where clause, every TextDisplaySettings row receives these values. Id,
                // SongId and FileId are not in values, so each row keeps its owner.
                _db.Update("TextDisplaySettings", values, null, null);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Deletes every settings row of the song, one per file. True only if at least one row was
        /// removed.
        /// </summary>
        public bool DeleteTextDisplaySettings(Song song) {
            string[] param = { song.Id.ToString() };
            int num = _db.Delete("TextDisplaySettings", "SongId = ?", param);
            return num >= 1;
        }

        /// <summary>
        /// Adds a MIDI command and it's respective children
        /// </summary>
        public virtual bool AddMidiCommand(MidiCommand cmd, Song song) {
            // Locks on this manager so concurrent callers do not interleave the parent insert with
            // its sysex or child rows.
            lock (this) {
                ContentValues values = new ContentValues();
                values.Put("SongId", song.Id);
                values.Put("CommandType", cmd.Type);
                values.Put("Cable", cmd.Cable);
                values.Put("Channel", cmd.Channel);
                values.Put("MSB", cmd.MSB);
                values.Put("LSB", cmd.LSB);
                values.Put("Value", cmd.Value);
                values.Put("CustomField", cmd.CustomField);
                values.Put("SendOnLoad", cmd.SendOnLoad ? 1 : 0);
                values.Put("LoadOnRecv", cmd.LoadOnRecv ? 1 : 0);
                values.Put("SendMSB", cmd.SendMsb ? 1 : 0);
                values.Put("SendLSB", cmd.SendLsb ? 1 : 0);
                values.Put("SendValue", cmd.SendValue ? 1 : 0);
                values.Put("InputPort",  cmd.InputPort);
                values.Put("OutputPort", cmd.OutputPort);
                values.Put("Label", cmd.Label);

                // cmd.Id is set even when the insert fails and returns a negative id.
                int id = (int)_db.Insert("MIDI", null, values);
                cmd.Id = id;

                // A type 3 command carries a byte blob. It is stored in MidiSysex, keyed by the
                // parent row id, and ReadMidiCommands reads it back through GetMidiSysex.
                if (id >= 0 && cmd.Type == 3) {
                    values.Clear();
                    values.Put("MidiId", id);
                    values.Put("SongId", song.Id);

                    byte[] bytes = cmd.SysBytes;

                    // A null byte array is stored as an empty array, and the empty array is also
                    // written back onto the command, so later reads and writes see the same value.
                    if (bytes == null) {
                        bytes = new byte[0];
                        cmd.SysBytes = bytes;
                    }

                    values.Put("SysexBytes", bytes);
                    _db.Insert("MidiSysex", null, values);
                }
                else if (id >= 0 && cmd.Type == 7) {
                    foreach (var c in cmd.Commands)
                        AddChildMidiCommand(c, cmd, song);
                }

                return id >= 0;
            }
        }

        /// <summary>
        /// Writes one child of a batch command under the parent's id. It has fewer columns than a
        /// top-level MIDI row: no load, receive or port fields.
        /// </summary>
        public bool AddChildMidiCommand(MidiCommand cmd, MidiCommand parent, Song song)
        {
            ContentValues values = new ContentValues();
            values.Put("SongId", song.Id);
            values.Put("ParentId", parent.Id);
            values.Put("CommandType", cmd.Type);
            values.Put("Cable", cmd.Cable);
            values.Put("Channel", cmd.Channel);
            values.Put("MSB", cmd.MSB);
            values.Put("LSB", cmd.LSB);
            values.Put("Value", cmd.Value);
            values.Put("CustomField", cmd.CustomField);
            values.Put("SendMSB", cmd.SendMsb ? 1 : 0);
            values.Put("SendLSB", cmd.SendLsb ? 1 : 0);
            values.Put("SendValue", cmd.SendValue ? 1 : 0);
            values.Put("Label", cmd.Label);

            // The id of the BatchMIDI row; it keys the child's sysex row.
            int id = (int)_db.Insert("BatchMIDI", null, values);

            // Type 3 children store their byte blob in BatchMidiSysex, keyed by the child row id,
            // which GetBatchMidiSysex reads back.
            if (id >= 0 && cmd.Type == 3) {
                values.Clear();
                values.Put("MidiId", id);
                values.Put("SongId", song.Id);

                byte[] bytes = cmd.SysBytes;

                if (bytes == null) {
                    bytes = new byte[0];
                    cmd.SysBytes = bytes;
                }

                values.Put("SysexBytes", bytes);
                _db.Insert("BatchMidiSysex", null, values);
            }

            // cmd.Id is set only after the sysex insert, and also when the insert failed and the
            // id is negative.
            cmd.Id = id;
            return id >= 0;
        }

        /// <summary>
        /// Inserts one smart button, and its MIDI commands when its Action is 0, in one
        /// transaction. Owner is set first because AddSmartButtonMidi writes button.Owner.Id.
        /// </summary>
        public bool AddSmartButton(Song song, SmartButton button) {
            button.Owner = song;
            _db.BeginTransaction();

            try {
                string file = button.File;
                // A null file is stored as an empty string.
                if (file == null) file = "";
                // Buttons with Action 9 or 13 carry a file path. It is stored relative to
                // StorageDir, and ReadSmartButtons restores the directory for the same two
                // actions.
                if (button.Action == 9 || button.Action == 13)
                    file = RemoveStorageDirFromPath(file);

                ContentValues values = new ContentValues();
                values.Put("SongId", song.Id);
                values.Put("Label", button.Label);
                values.Put("Page", button.Page);
                values.Put("Action", button.Action);
                values.Put("Value", button.Value);
                values.Put("Value2", button.Value2);
                values.Put("XPos", button.X);
                values.Put("YPos", button.Y);
                values.Put("ZoomX", button.ZoomX);
                values.Put("ZoomY", button.ZoomY);
                values.Put("File", file);
                values.Put("Size", button.Size);
                values.Put("Version", button.Version);

                button.Id = (int)_db.Insert("SmartButtons", null, values);

                // Action 0 buttons carry MIDI commands, stored in SmartButtonMIDI under the new
                // button id.
                if (button.Id >= 0 && button.Action == 0) {
                    // Returning here skips SetTransactionSuccessful. The finally block then ends
                    // the transaction without success, and the button row is undone too.
                    if (!AddSmartButtonMidi(button))
                        return false;
                }

                _db.SetTransactionSuccessful();
            }
            finally {
                // The finally block ends the transaction on every path: normal return, early
                // false, or an exception that propagates to the caller.
                _db.EndTransaction();
            }

            return button.Id >= 0;
        }
        /// <summary>
        /// Replaces every smart button of the song: it deletes the old rows, then inserts each
        /// button again with a new id, all in one transaction.
        /// </summary>
        public bool UpdateSmartButtons(Song song) {
            _db.BeginTransaction();

            try {
                _db.Delete("SmartButtons", "SongId = ?", new string[] { song.Id.ToString() });

                // This first pass deletes MIDI and sysex rows by each button's current Id. It must
                // run before the insert loop below replaces button.Id with the new row id.
                foreach (var button in song.SmartButtons) {
                    // Buttons with an empty or null command list have no MIDI rows removed here.
                    if (button.MidiCmds != null && button.MidiCmds.Count > 0) {
                        string[] id = { button.Id.ToString() };
                        _db.Delete("SmartButtonMIDI", "ButtonId = ?", id);

                        foreach (var ca in button.MidiCmds) {
                            // Only type 3 commands have sysex rows, keyed by the command id.
                            if (ca.Type == 3)
                                _db.Delete("SmartMidiSysex", "MidiId = ?", new string[] { ca.Id.ToString() });
                        }
                    }
                }

                // Second pass: reinsert every button with the same relative-path rule as
                // AddSmartButton.
                foreach (var button in song.SmartButtons) {
                    string file = button.File;
                    if (file == null) file = "";
                    if (button.Action == 9 || button.Action == 13)
                        file = RemoveStorageDirFromPath(file);

                    ContentValues values = new ContentValues();
                    values.Put("SongId", song.Id);
                    values.Put("Label", button.Label);
                    values.Put("Page", button.Page);
                    values.Put("Action", button.Action);
                    values.Put("Value", button.Value);
                    values.Put("Value2", button.Value2);
                    values.Put("XPos", button.X);
                    values.Put("YPos", button.Y);
                    values.Put("ZoomX", button.ZoomX);
                    values.Put("ZoomY", button.ZoomY);
                    values.Put("File", file);
                    values.Put("Size", button.Size);
                    values.Put("Version", button.Version);

                    button.Id = (int)_db.Insert("SmartButtons", null, values);

                    if (button.Id >= 0 && button.Action == 0) {
                        // A MIDI failure returns false before SetTransactionSuccessful, so the
                        // finally block undoes the whole replacement.
                        if (!AddSmartButtonMidi(button))
                            return false;
                    }
                }

                _db.SetTransactionSuccessful();
            }
            finally {
                _db.EndTransaction();
            }

            return true;
        }
        /// <summary>
        /// Updates one stored button in place. MIDI rows are deleted using originalButton's command
        /// ids, then written again from button when its Action is 0.
        /// </summary>
        public bool UpdateSmartButton(SmartButton button, SmartButton originalButton) {
            _db.BeginTransaction();

            try {
                // This method has no null check on the file, unlike AddSmartButton.
                string file = button.File;

                if (button.Action == 9 || button.Action == 13)
                    file = RemoveStorageDirFromPath(file);

                // Only these columns are updated; ZoomX, ZoomY and Version keep their stored
                // values.
                ContentValues values = new ContentValues();
                values.Put("Action", button.Action);
                values.Put("Label", button.Label);
                values.Put("Value", button.Value);
                values.Put("Value2", button.Value2);
                values.Put("XPos", button.X);
                values.Put("YPos", button.Y);
                values.Put("Page", button.Page);
                values.Put("Size", button.Size);
                values.Put("File", file);

                // Both the MIDI delete and the button update use button.Id, so button and
                // originalButton are expected to refer to the same row.
                string[] param = { button.Id.ToString() };

                // The old commands come from originalButton, because button may already hold new
                // commands that have no rows yet.
                if (originalButton.MidiCmds != null && originalButton.MidiCmds.Count > 0) {
                    _db.Delete("SmartButtonMIDI", "ButtonId = ?", param);

                    foreach (var ca in originalButton.MidiCmds) {
                        if (ca.Type == 3)
                            _db.Delete("SmartMidiSysex", "MidiId = ?", new string[] { ca.Id.ToString() });
                    }
                }

                _db.Update("SmartButtons", values, "Id = ?", param);

                // Action 0 reinserts the MIDI commands, which AddSmartButtonMidi stores with new
                // ids on the command objects.
                if (button.Action == 0) {
                    if (!AddSmartButtonMidi(button))
                        return false;
                }

                _db.SetTransactionSuccessful();
            }
            finally {
                _db.EndTransaction();
            }

            return true;
        }

        /// <summary>
        /// Writes only Page, XPos and YPos. It returns true whether or not a row matched, and an
        /// exception reaches the caller after the finally block has ended the transaction.
        /// </summary>
        public bool UpdateSmartButtonPosition(SmartButton button) {
            _db.BeginTransaction();

            try {
                ContentValues values = new ContentValues();
                values.Put("Page", button.Page);
                values.Put("XPos", button.X);
                values.Put("YPos", button.Y);

                string[] param = { button.Id.ToString() };
                _db.Update("SmartButtons", values, "Id = ?", param);

                _db.SetTransactionSuccessful();
            }
            finally {
                _db.EndTransaction();
            }

            return true;
        }

        /// <summary>
        /// Deletes a smart button and all its children
        /// </summary>
        public bool DeleteSmartButton(SmartButton button) {
            // Deletes a button's MIDI and sysex rows, then the button row, without a transaction
            // of its own. True only if the button row was deleted.
            string[] param = { button.Id.ToString() };

            // The child rows are found through the in-memory MidiCmds list. A button whose list is
            // null or empty has no MIDI or sysex rows removed.
            if (button.MidiCmds != null && button.MidiCmds.Count > 0) {
                _db.Delete("SmartButtonMIDI", "ButtonId = ?", param);

                foreach (var ca in button.MidiCmds) {
                    if (ca.Type == 3)
                        _db.Delete("SmartMidiSysex", "MidiId = ?", new string[] { ca.Id.ToString() });
                }
            }

            return _db.Delete("SmartButtons", "Id = ?", param) > 0;
        }

        /// <summary>
        /// Adds MIDI commands to the SmartButtonMIDI table
        ///
        /// This function will return true if all the inserts worked, false if at least one failed
        /// </summary>
        public bool AddSmartButtonMidi(SmartButton button) {
            // Inserts every MIDI command of a button. It keeps going after a failed insert and
            // reports true only if every insert succeeded. Exceptions, including a null MidiCmds
            // list or Owner, are recorded in _lastError and return false.
            try {
                bool retVal = true;

                foreach(var cmd in button.MidiCmds) {
                    ContentValues values = new ContentValues();
                    // The button must already have its row id, and its Owner must be set, because
                    // both are written on each command row.
                    values.Put("ButtonId", button.Id);
                    values.Put("SongId", button.Owner.Id);
                    values.Put("CommandType", cmd.Type);
                    values.Put("Cable", cmd.Cable);
                    values.Put("Channel", cmd.Channel);
                    values.Put("MSB", cmd.MSB);
                    values.Put("LSB", cmd.LSB);
                    values.Put("Value", cmd.Value);
                    values.Put("CustomField", cmd.CustomField);
                    values.Put("SendMSB", cmd.SendMsb);
                    values.Put("SendLSB", cmd.SendLsb);
                    values.Put("SendValue", cmd.SendValue);
                    values.Put("OutputPort", cmd.OutputPort);
                    values.Put("Label", cmd.Label);

                    int id    = (int)_db.Insert("SmartButtonMIDI", null, values);
                    // The &= keeps a single failure in the result. For example, ids 5, -1 and 7
                    // leave retVal false, while all three rows that could be inserted still are.
                    retVal   &= id >= 0;
                    cmd.Id    = id;

                    // Type 3 commands also get a SmartMidiSysex row keyed by the command id.
                    // GetSmartMidiSysex reads it back.
                    if (id >= 0 && cmd.Type == 3) {
                        values.Clear();
                        values.Put("MidiId", id);
                        values.Put("SongId", button.Owner.Id);

                        byte[] bytes = cmd.SysBytes;

                        // A null byte array becomes an empty one, both on the command and in the
                        // stored row.
                        if (bytes == null) {
                            bytes = new byte[0];
                            cmd.SysBytes = bytes;
                        }

                        values.Put("SysexBytes", bytes);
                        _db.Insert("SmartMidiSysex", null, values);
                    }
                }

                return retVal;
            }
            catch (Exception e) {
                _lastError = e.ToString();
            }

            return false;
        }

        /// <summary>
        /// Writes one ZoomPerPage row with the portrait and landscape zoom and pan values and the
        /// half-page offsets, keyed by song id and absolute page. It always inserts and never
        /// updates.
        /// </summary>
        public bool AddPageZoom(Song song, PageInfo page) {
            ContentValues values = new ContentValues();
            values.Put("SongId", song.Id);
            values.Put("Page", page.AbsolutePage);
            values.Put("Zoom", page.PortraitZoom);
            values.Put("PortPanX", page.PortraitPanX);
            values.Put("PortPanY", page.PortraitPanY);
            values.Put("LandZoom", page.LandscapeZoom);
            values.Put("LandPanX", page.LandscapePanX);
            values.Put("LandPanY", page.LandscapePanY);
            values.Put("FirstHalfY", page.FirstHalfOffsetY);
            values.Put("SecondHalfY", page.SecondHalfOffsetY);

            return _db.Insert("ZoomPerPage", null, values) >= 0;
        }
        /// <summary>
        /// A page without Bounds is stored with a 0,0,0,0 rectangle, so every page passed here gets
        /// a Crop row.
        /// </summary>
        public bool AddPageCrop(Song song, PageInfo page) {
            ContentValues values = new ContentValues();
            values.Put("Page", page.AbsolutePage);
            values.Put("Left", page.Bounds == null ? 0 : page.Bounds.Left);
            values.Put("Top", page.Bounds == null ? 0 : page.Bounds.Top);
            values.Put("Right", page.Bounds == null ? 0 : page.Bounds.Right);
            values.Put("Bottom", page.Bounds == null ? 0 : page.Bounds.Bottom);
            values.Put("SongId", song.Id);
            values.Put("Rotation", page.Rotation);

            return _db.Insert("Crop", null, values) >= 0;
        }
        /// <summary>
        /// Stores the page's beats-per-page value. ReadMetronomeSettings maps it back to the page
        /// by absolute page number.
        /// </summary>
        public bool AddPageBpp(Song song, PageInfo page) {
            ContentValues values = new ContentValues();
            values.Put("SongId", song.Id);
            values.Put("Page", page.AbsolutePage);
            values.Put("BeatsPerPage", page.BeatsPerPage);

            return _db.Insert("MetronomeBeatsPerPage", null, values) >= 0;
        }
        /// <summary>
        /// Stores a half-page position, updating the row when the page's HalfPagePos already has a
        /// non-negative Id and inserting otherwise. The in-memory position is created or changed
        /// first, so it reflects pos even if the write fails.
        /// </summary>
        public bool SetHalfPagePos(Song song, PageInfo page, double pos) {
            ContentValues values = new ContentValues();
            values.Put("SongId", song.Id);
            values.Put("Page", page.AbsolutePage);

            if (page.HalfPagePos == null)
                page.HalfPagePos = new HalfPagePos(pos);
            else
                page.HalfPagePos.Pos = pos;

            values.Put("Position", pos);

            // Returns true only if the update matched a row. A stale Id whose row was deleted
            // yields false, and nothing is inserted.
            if (page.HalfPagePos.Id >= 0)
                return _db.Update("HalfPagePos", values, "Id = ?", new string[] { page.HalfPagePos.Id.ToString() }) > 0;

            // The new row id (a long) is kept on the HalfPagePos, so the next call updates that
            // row.
            page.HalfPagePos.Id = _db.Insert("HalfPagePos", null, values);
            return page.HalfPagePos.Id >= 0;
        }

        /// <summary>
        /// Deletes a stored half-page position and clears it from the page in memory. A null
        /// position or a negative Id returns false without touching the database.
        /// </summary>
        public bool RemoveHalfPagePos(Song song, HalfPagePos pos, int page) {
            if (pos == null || pos.Id < 0)
                return false;

            int count = _db.Delete("HalfPagePos", "Id = ?", new string[] { pos.Id.ToString() });

            // The page reference is cleared only if a row was actually deleted and a song was
            // given.
            if (count > 0 && song != null) {
                // Due to restricitons where data gets cached in high up objects in the library
                // we need to make sure we remove all references to the page here
                // So we grab the song manually.

                var libSong = _songMapping.Get(song.Id);

                if (libSong != null) {
                    var libPage = libSong.GetPageInfo(page);
                    if (libPage != null)
                        libPage.HalfPagePos = null;
                }

                // Sometimes we'll also get a copy instead of the actual song object (if the song was loaded outside the library)
                // but in the above case it would be a copy instead of the main song in the library
                // So we check both songs for the page and if they weren't the same then we remove it from them both

                if (!ReferenceEquals(song, libSong)) { // Check if these it's necessary to remove from both
                    // The caller's song is cleared separately only when it is a different object
                    // from the mapped one, so a page is never cleared twice.
                    var songPage = song.GetPageInfo(page);
                    if (songPage != null)
                        songPage.HalfPagePos = null;
                }
            }

            // True only when exactly one row was removed.
            return count == 1;
        }

        /// <summary>
        /// Replaces every Crop row of the song with one row per page that has Bounds, in one
        /// transaction. Pages without Bounds lose their crop row.
        /// </summary>
        public bool SetSongCrops(Song song) {
            try {
                _db.BeginTransaction();
                _db.Delete("Crop", "SongId = ?", new string[] { song.Id.ToString() }); // Delete the old crops

                // Insert the new crops
                ContentValues values = new ContentValues();
                // SongId stays in values for the whole loop; each page replaces the page,
                // rectangle and rotation keys.
                values.Put("SongId", song.Id);

                foreach (PageInfo page in song.Pages) {
                    if (page.Bounds != null) {
                        values.Put("Page", page.AbsolutePage);
                        values.Put("Left", page.Bounds.Left);
                        values.Put("Top", page.Bounds.Top);
                        values.Put("Right", page.Bounds.Right);
                        values.Put("Bottom", page.Bounds.Bottom);
                        values.Put("Rotation", page.Rotation);
                        _db.Insert("Crop", null, values);
                    }
                }

                _db.SetTransactionSuccessful();
                _db.EndTransaction();
                return true;
            }
            catch (Exception) {
                // After an exception the transaction ends without success, so the old crops remain
                // and false is returned.
                _db.EndTransaction();
            }
            return false;
        }

        /// <summary>
        /// Writes the song's auto-scroll row. New or unsaved settings are inserted, saved ones are
        /// updated by Id, and a saved Id whose row is missing falls back to an insert. When the
        /// song has no settings, a clone of the global defaults is created first and then inserted.
        /// </summary>
        public bool SetAutoScrollSettings(Song song) {
            ContentValues values = new ContentValues();
            bool insert = false;

            if (song.ScrollSettings == null) {
                song.ScrollSettings = ScrollConfig.ScrollSettings.Clone();
                insert = true;
            }

            // SongId is set on the settings object before it is written, so the in-memory settings
            // always name this song afterwards.
            song.ScrollSettings.SongId = song.Id;

            values.Put("SongId", song.ScrollSettings.SongId);
            values.Put("Behavior", song.ScrollSettings.Behavior);
            values.Put("PauseDuration", song.ScrollSettings.PauseDuration);
            values.Put("Speed", song.ScrollSettings.Speed);

            // Behavior 3 stores TotalDuration in the FixedDuration column; every other behavior
            // stores FixedDuration itself.
            if (song.ScrollSettings.Behavior == 3)
                values.Put("FixedDuration", song.ScrollSettings.TotalDuration);
            else
                values.Put("FixedDuration", song.ScrollSettings.FixedDuration);

            values.Put("ScrollPercent", song.ScrollSettings.PagePercent);
            values.Put("ScrollOnLoad", song.ScrollSettings.ScrollOnLoad ? 1 : 0);
            values.Put("TimeBeforeScroll", song.ScrollSettings.TimeBeforeScroll);

            // Inserts when the settings are newly created or have never been stored. A successful
            // insert records the new id and returns.
            if (insert || song.ScrollSettings.Id < 0) {
                long id = _db.Insert("AutoScroll", null, values);

                if (id >= 0) {
                    song.ScrollSettings.Id = (int)id;
                    return true;
                }
            }

            // A stored row is updated by its Id. This is also reached after a failed insert if the
            // cloned settings already carried a non-negative Id.
            if (song.ScrollSettings.Id >= 0) {
                int rows = _db.Update("AutoScroll", values, "Id = ?", new string[] { song.ScrollSettings.Id.ToString() });

                if (rows > 0)
                    return true;
            }

            // Example: settings with Id 5 whose row was deleted update 0 rows and arrive here, so
            // a new row is inserted and Id is replaced. Newly created settings never reinsert
            // here, so a failed first insert returns false.
            if (!insert) {
                long id = _db.Insert("AutoScroll", null, values);

                if (id >= 0) {
                    song.ScrollSettings.Id = (int)id;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Overwrites the scroll fields of every AutoScroll row with the given values in one
        /// transaction. SongId and Id are not in values, so each row keeps its song. In-memory
        /// settings objects are not changed.
        /// </summary>
        public bool UpdateAllScrollSettings(int behavior, int fixedDuration, int pagePercent, int pauseDuration, bool scrollOnLoad, int speed, int timeBeforeLoad)
        {
            try {
                _db.BeginTransaction();
                ContentValues values = new ContentValues();
                values.Put("Behavior", behavior);
                values.Put("PauseDuration", pauseDuration);
                values.Put("Speed", speed);
                values.Put("FixedDuration", fixedDuration);
                values.Put("ScrollPercent", pagePercent);
                values.Put("ScrollOnLoad", scrollOnLoad ? 1 : 0);
                // The timeBeforeLoad parameter is written to the TimeBeforeScroll column.
                values.Put("TimeBeforeScroll", timeBeforeLoad);
                _db.Update("AutoScroll", values, null, null);
                _db.SetTransactionSuccessful();
                _db.EndTransaction();

                return true;
            }
            catch (Exception e)
            {
                _lastError = e.ToString();
            }

            // Reached only after an exception. It ends the transaction without success, so no row
            // is changed.
            _db.EndTransaction();

            return false;
        }

        /// <summary>
        /// Writes the same scroll values to each song's AutoScroll row in one transaction. Only the
        /// database rows receive the passed values; each song's ScrollSettings object keeps its own
        /// fields, except for a new Id.
        /// </summary>
        public bool SetAutoScrollSettings(List<Song> songs, int behavior, int fixedDuration, int pagePercent, int pauseDuration, bool scrollOnLoad, int speed, int timeBeforeLoad) {
            try {
                _db.BeginTransaction();
                bool success = true;
                ContentValues values = new ContentValues();

                foreach (Song song in songs) {
                    bool insert = false;

                    // A song without settings gets a clone of the global defaults in memory, bound
                    // to its id, and is treated as new so a row is inserted.
                    if (song.ScrollSettings == null) {
                        song.ScrollSettings = ScrollConfig.ScrollSettings.Clone();
                        song.ScrollSettings.SongId = song.Id;
                        insert = true;
                    }

                    // values is reused for every song. Each iteration overwrites all of its keys,
                    // so no value carries over from the previous song.
                    values.Put("SongId", song.Id);
                    values.Put("Behavior", behavior);
                    values.Put("PauseDuration", pauseDuration);
                    values.Put("Speed", speed);
                    values.Put("FixedDuration", fixedDuration);
                    values.Put("ScrollPercent", pagePercent);
                    values.Put("ScrollOnLoad", scrollOnLoad ? 1 : 0);
                    values.Put("TimeBeforeScroll", timeBeforeLoad);

                    // New or never-stored settings are inserted. A failed insert marks the overall
                    // result false but does not stop the loop.
                    if (insert || song.ScrollSettings.Id < 0) {
                        long id = _db.Insert("AutoScroll", null, values);

                        if (id >= 0)
                            song.ScrollSettings.Id = (int)id;
                        else
                            success = false;
                    }
                    else {
                        if (song.ScrollSettings.Id >= 0) {
                            int rows = _db.Update("AutoScroll", values, "Id = ?", new string[] { song.ScrollSettings.Id.ToString() });

                            // An update that hits a row finishes this song. If it hits no row, the
                            // code below inserts a replacement.
                            if (rows > 0)
                                continue;
                        }

                        if (!insert) {
                            long id = _db.Insert("AutoScroll", null, values);

                            if (id >= 0)
                                song.ScrollSettings.Id = (int)id;
                            else
                                success = false;
                        }
                        else
                            success = false;
                    }
                }

                // The transaction is committed even when some songs failed, so partial results are
                // kept and the false return reports them.
                _db.SetTransactionSuccessful();
                _db.EndTransaction();

                return success;
            }
            catch (Exception)
            {

            }

            _db.EndTransaction();

            return false;
        }

        /// <summary>
        /// Creates a new source type row and its in-memory object, and registers the object in
        /// _sourceMapping. An empty name returns null without writing anything.
        /// </summary>
        public virtual SourceType AddNewSourceType(String type) {
            if (type.Length == 0)
                return null;

            long currentTime = TimeUtils.GetCurrentTimeAsMillis();
            // One timestamp is used both for the row's DateCreated and LastModified and for the
            // object's dates, so the two agree.
            int  id          = AddNewGroupType(                "SourceType", "Type",   type,   currentTime);

            if (id >= 0) {
                var newSourceType = new SourceType(id, type);
                newSourceType.CreationDate = currentTime;
                newSourceType.LastModified = currentTime;
                // The object is mapped by its new row id, so later group readers and FindGroup
                // lookups find it.
                _sourceMapping.Put(id, newSourceType);
                newSourceType.GenerateSortableValue();
                return newSourceType;
            }

            return null;
        }

        /// <summary>
        /// Same scheme as AddNewSourceType. Albums live in the Books table with their name in the
        /// Title column, and are registered in _albumMapping.
        /// </summary>
        public virtual Album AddNewAlbum(String title) {
            if (title.Length == 0)
                return null;

            long currentTime = TimeUtils.GetCurrentTimeAsMillis();
            int  id          = AddNewGroupType(                "Books",      "Title",  title,  currentTime);

            if (id >= 0) {
                var newAlbum = new Album(id, title);
                newAlbum.CreationDate = currentTime;
                newAlbum.LastModified = currentTime;
                _albumMapping.Put(id, newAlbum);
                newAlbum.GenerateSortableValue();
                return newAlbum;
            }

            return null;
        }

        /// <summary>
        /// Same scheme for artists: the Artists table, Name column, and _artistMapping.
        /// </summary>
        public virtual Artist AddNewArtist(String artistName) {
            if (artistName.Length == 0)
                return null;

            long currentTime = TimeUtils.GetCurrentTimeAsMillis();
            int  id          = AddNewGroupType(                "Artists", "Name", artistName, currentTime);

            if (id >= 0) {
                var newArtist = new Artist(id, artistName);
                newArtist.CreationDate = currentTime;
                newArtist.LastModified = currentTime;
                _artistMapping.Put(id, newArtist);
                newArtist.GenerateSortableValue();
                return newArtist;
            }

            return null;
        }

        /// <summary>
        /// Same scheme for genres: the Genres table, Type column, and _genreMapping.
        /// </summary>
        public virtual Genre AddNewGenre(String genre) {
            if (genre.Length == 0)
                return null;

            long currentTime = TimeUtils.GetCurrentTimeAsMillis();
            int  id          = AddNewGroupType(                "Genres", "Type", genre, currentTime);

            if (id >= 0) {
                var newGenre = new Genre(id, genre);
                newGenre.CreationDate = currentTime;
                newGenre.LastModified = currentTime;
                _genreMapping.Put(id, newGenre);
                newGenre.GenerateSortableValue();
                return newGenre;
            }

            return null;
        }

        /// <summary>
        /// Same scheme for custom groups: the CustomGroup table, Name column, and _customMapping.
        /// </summary>
        public virtual CustomGroup AddNewCustomGroup(String name) {
            if (name.Length == 0)
                return null;

            long currentTime = TimeUtils.GetCurrentTimeAsMillis();
            int  id          = AddNewGroupType(                "CustomGroup", "Name", name, currentTime);

            if (id >= 0) {
                var group = new CustomGroup(id, name);
                group.CreationDate = currentTime;
                group.LastModified = currentTime;
                _customMapping.Put(id, group);
                group.GenerateSortableValue();
                return group;
            }

            return null;
        }

        /// <summary>
        /// Same scheme for composers: the Composer table, Name column, and _composerMapping.
        /// </summary>
        public virtual Composer AddNewComposer(String name) {
            if (name.Length == 0)
                return null;

            long currentTime = TimeUtils.GetCurrentTimeAsMillis();
            int  id          = AddNewGroupType(                "Composer", "Name", name, currentTime);

            if (id >= 0) {
                var composer          = new Composer(id, name);
                composer.CreationDate = currentTime;
                composer.LastModified = currentTime;
                _composerMapping.Put(id, composer);
                composer.GenerateSortableValue();
                return composer;
            }

            return null;
        }

        /// <summary>
        /// Same scheme for keys: the Key table, Name column, and _keyMapping.
        /// </summary>
        public virtual Key AddNewKey(String name) {
            if (name.Length == 0)
                return null;

            long currentTime = TimeUtils.GetCurrentTimeAsMillis();
            int id           = AddNewGroupType("Key", "Name", name, currentTime);

            if (id >= 0) {
                var key = new Key(id, name);
                key.CreationDate = currentTime;
                key.LastModified = currentTime;
                _keyMapping.Put(id, key);
                key.GenerateSortableValue();
                return key;
            }

            return null;
        }

        /// <summary>
        /// Same scheme for years, which are stored by name as text: the Years table, Name column,
        /// and _yearMapping.
        /// </summary>
        public virtual Year AddNewYear(String name) {
            if (name.Length == 0)
                return null;

            long currentTime = TimeUtils.GetCurrentTimeAsMillis();
            int id = AddNewGroupType("Years", "Name", name, currentTime);

            if (id >= 0) {
                var year = new Year(id, name);
                year.CreationDate = currentTime;
                year.LastModified = currentTime;
                _yearMapping.Put(id, year);
                year.GenerateSortableValue();
                return year;
            }

            return null;
        }

        /// <summary>
        /// Same scheme for signatures: the Signature table, Name column, and _signatureMapping.
        /// </summary>
        public virtual Signature AddNewSignature(String name) {
            if (name.Length == 0)
                return null;

            long currentTime = TimeUtils.GetCurrentTimeAsMillis();
            int id = AddNewGroupType("Signature", "Name", name, currentTime);

            if (id >= 0) {
                var sig = new Signature(id, name);
                sig.CreationDate = currentTime;
                sig.LastModified = currentTime;
                _signatureMapping.Put(id, sig);
                sig.GenerateSortableValue();
                return sig;
            }

            return null;
        }


        /// <summary>
        /// Stores one tempo with its list position. A null song returns false; otherwise the result
        /// says whether the insert succeeded.
        /// </summary>
        public bool AddTempoForSong(int tempo, int tempoIndex, Song song) {
            if (song == null)
                return false;

            ContentValues values = new ContentValues();
            values.Put("SongId", song.Id);
            values.Put("Tempo", tempo);
            values.Put("TempoIndex", tempoIndex);

            return _db.Insert("Tempos", null, values) >= 0;
        }

        /// <summary>
        /// Remove the tempos and reinsert
        /// </summary>
        public bool UpdateTempos(Song song) {
            // A null song returns false. Otherwise every Tempos row of the song is deleted and
            // reinserted with its list index, without a transaction, so an interruption can leave
            // the song with only some of its tempos.
            if (song == null)
                return false;

            // Delete the tempos
            _db.Delete("Tempos", "SongId = ?", new string[] { song.Id.ToString() });

            // Reinsert
            for (int i = 0; i < song.Tempos.Count; i++)
                AddTempoForSong(song.Tempos[i], i, song);

            // Returns true even if some of the reinserts failed, because the results of
            // AddTempoForSong are ignored.
            return true;
        }

        /// <summary>
        /// Shared insert for the group tables. It writes the name into the given column together
        /// with the two timestamps and Ascending 1. It returns the new row id, or -1 on an empty
        /// name or an exception.
        /// </summary>
        protected int AddNewGroupType(String tableNameField, String strField, String fieldValue, long currentTime) {
            try 
            {
                if (fieldValue.Length == 0)
                    return -1;

                ContentValues values = new ContentValues();
                values.Put(strField, fieldValue);
                values.Put("DateCreated", currentTime);
                values.Put("LastModified", currentTime);
                values.Put("Ascending", 1);

                return (int)_db.Insert(tableNameField, null, values);
            }
            catch (Exception)
            {

            }

            return -1;
        }

        /// <summary>
        /// Adds all the songs to the group
        /// </summary>
        /// <param name="group">the group object</param>
        /// <param name="songs">The songs to be added</param>
        public bool AddSongsToGroup(SongGroup group, List<Song> songs) {
            // Links many songs to one group in a single transaction. The in-memory lists change
            // only if every link insert succeeded; otherwise the inserts are undone and false is
            // returned.
            if (songs == null || group == null)
                return false;

            try {
                _db.BeginTransaction();

                DbColumnList dbList = group.DbList;
                ContentValues values = new ContentValues();
                bool  success = true;

                // The group id stays in values; each song replaces the song id key before its
                // insert.
                values.Put(dbList.GROUP_SONGS_GROUP_ID, group.Id);
                foreach (Song song in songs)
                {
                    values.Put(dbList.GROUP_SONGS_SONG_ID, song.Id);
                    // The result is combined with &=, so one failed insert makes the whole call
                    // fail. The remaining inserts still run but are discarded when the transaction
                    // ends without success.
                    success &= _db.Insert(dbList.GROUP_SONGS_TABLE, null, values) >= 0;
                }

                if (success) {
                    // AddRange appends without a duplicate check, unlike the single-song path,
                    // which consults AllowsDuplicateSongs.
                    group.Songs.AddRange(songs);
                    foreach (Song song in songs)
                        AddGroupToSong(group, song, false);

                    _db.SetTransactionSuccessful();
                    _db.EndTransaction();
                    return true;
                }

                // Ending without SetTransactionSuccessful undoes every link row from this call.
                _db.EndTransaction();
                return false;
            }
            catch (Exception)
            {
                _db.EndTransaction();
            }

            return false;
        }

        /// <summary>
        /// Adds a song to the specified group
        /// </summary>
        public bool AddSongToGroup(SongGroup group, Song song)
        {
            // Adds the song to the group's in-memory list as well and bumps the group's
            // LastModified.
            return AddSongToGroup(group, song, true, true);
        }
        /// <summary>
        /// Inserts one link row and then syncs memory. The group lists the song at most once unless
        /// it allows duplicates, and the song always lists the group. Null song or group, a failed
        /// insert, or an exception returns false.
        /// </summary>
        public bool AddSongToGroup(SongGroup group, Song song, bool addToGroup, bool updateLastModified) {
            if (song == null || group == null)
                return false;

            try {
                DbColumnList dbList = group.DbList;
                    
                ContentValues values = new ContentValues();
                // The column and table names come from the group's DbList, so one method serves
                // every group kind.
                values.Put(dbList.GROUP_SONGS_GROUP_ID, group.Id);
                values.Put(dbList.GROUP_SONGS_SONG_ID,  song.Id);

                if (_db.Insert(dbList.GROUP_SONGS_TABLE, null, values) >= 0) {
                    bool add = true;

                    // Sometimes the song might be a duplicate, particularly on sync,
                    // so we'll check whether the group allows dups first and then,
                    // if it doesn't, check if it's in the group already!
                    if (!group.AllowsDuplicateSongs)
                        add = !group.Songs.Contains(song);

                    if (addToGroup && add)
                        group.AddSong(song); // Synchronize the library so we don't have to read new songs

                    // This runs whether or not the group list was changed, and passes false so the
                    // song's LastModified is not written.
                    AddGroupToSong(group, song, false); // The song lists the group too, as RemoveSongFromGroup takes it off

                    // setTime true stamps the group with the current time before the row is
                    // updated.
                    if (updateLastModified)
                        UpdateLastModified(group, true);

                    return true;
                }
            }
            catch (Exception)
            {

            }

            return false;
        }

        /// <summary>
        /// Matches by ToString text, not by reference or id. Two different group objects with the
        /// same text count as a match, and a null array gives false.
        /// </summary>
        private bool SongListContainsValue<T>(T[] groups, SongGroup groupToFind) where T : SongGroup {
            if (groups == null)
                return false;

            var groupStr = groupToFind.ToString();

            foreach (var group in groups) {
                if (group.ToString().Equals(groupStr))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Checks if the specified song contains the specified group
        /// </summary>
        public bool SongContainsGroup(Song song, SongGroup group) {
            // The GroupId picks which of the song's arrays to search: 1 collections, 2 artists, 3
            // albums, 4 genres, 5 keys, 6 source types, 7 custom groups, 8 composers, 9
            // signatures, 10 years.
            int groupId = group.GroupId;

            switch (groupId) {
                case 3:  return SongListContainsValue(song.Albums, group);
                case 2:  return SongListContainsValue(song.Artists, group);
                case 8:  return SongListContainsValue(song.Composers, group);
                case 7:  return SongListContainsValue(song.CustomGroups, group);
                case 4:  return SongListContainsValue(song.Genres, group);
                case 5:  return SongListContainsValue(song.Keys, group);
                case 9:  return SongListContainsValue(song.Signatures, group);
                case 6:  return SongListContainsValue(song.SourceTypes, group);
                case 10: return SongListContainsValue(song.Years, group);
                case 1:  return SongListContainsValue(song.Collections, group);
            }

            // Any other GroupId, for example a setlist's, gives false.
            return false;
        }

        /// <summary>
        /// Adds the specified group (the song can also contain this group)
        /// </summary>
        public void AddGroupToSong(SongGroup group, Song song, bool updateLastModified) {
            // Uses the same GroupId numbering as SongContainsGroup and casts the group to the
            // matching type. A group whose GroupId does not match its class would throw on the
            // cast.
            int groupId = group.GroupId;

            switch (groupId) {
                case 3:  song.AddAlbum((Album)group); break;
                case 2:  song.AddArtist((Artist)group); break;
                case 8:  song.AddComposer((Composer)group); break;
                case 7:  song.AddCustomGroup((CustomGroup)group); break;
                case 4:  song.AddGenre((Genre)group); break;
                case 5:  song.AddKey((Key)group); break;
                case 9:  song.AddSignature((Signature)group); break;
                case 6:  song.AddSourceType((SourceType)group); break;
                case 10: song.AddYear((Year)group); break;
                case 1:  song.AddCollection((Collection)group); break;
            }

            // The song's LastModified is updated when requested, even when the GroupId matched no
            // case and nothing was added.
            if (updateLastModified)
                UpdateLastModified(song);
        }

        /// <summary>
        /// Updates the LastModified field for the specified group
        /// </summary>
        public bool UpdateLastModified(SongGroup group, bool setTime) {
            // Writes the group's LastModified to its row through the DbList table and id column.
            // With setTime false, the value already on the object is written; RemoveSong relies on
            // this after setting a shared timestamp.
            bool retVal;
            try {
                if (setTime)
                    group.LastModified = TimeUtils.GetCurrentTimeAsMillis();

                String[] param = new String[] { group.Id.ToString() };

                DbColumnList dbList = group.DbList;

                ContentValues values = new ContentValues();
                values.Put("LastModified", group.LastModified);
                // True only if a row with the group's id was updated.
                retVal = _db.Update(dbList.GROUP_TABLE, values, dbList.GROUP_ID + " = ?", param) > 0;
            }
            catch (Exception e) {
                _lastError = e.ToString();
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Gets all the songs from the database and puts them in the provided list
        /// 
        /// NOTE: The group mappings need to be read first to properly create the song objects
        ///       unless CreateDictionaries is wanted to be false
        /// </summary>
        protected bool ReadSongs(List<Song> songs) {
            // Builds all lookup maps before scanning songs, so each song attaches its files, audio
            // files and tempos with a map lookup instead of a query per song.
            SparseArray<List<SongFile>>  files      = ReadAllFiles();            
            SparseArray<List<AudioFile>> audioFiles = null;

            try {
                // A failure building the audio map is replaced by an empty map, so songs simply
                // load without audio files.
                audioFiles = CreateAudioFileMap();
            }
            catch (Exception)
            {
                audioFiles = new SparseArray<List<AudioFile>>();
            }                        

            SparseArray<List<int>> songTempos = null;

            try {
                songTempos = CreateTempoMap();
            }
            catch (Exception)
            {
                songTempos = new SparseArray<List<int>>();
            }

            // Songs come back ordered by Title. The column indexes used below follow this
            // projection.
            var cursor = _db.Query("Songs", new string[] { "Id", "Title", "SortTitle", "Difficulty", "Keywords", "Custom", "Custom2", "Stars", "CreationDate", "LastModified", "Duration", "LastPage", "AutoStartAudio", "SongId" }, null, null, null, null, "Title", null);
            // The limit is active only while neither _forcePaid nor CoreConfig.IsPaid is set.
            bool isPro = !_forcePaid && (!CoreConfig.IsPaid);

            if (cursor.MoveToFirst()) {
                do{
                    try {
                        int pid = cursor.GetInt(0);

                        // A continue inside do-while jumps to the loop condition, so the cursor
                        // still advances past the skipped row.
                        if (pid < 0)
                            continue;

                        // Column 13 (SongId) is the last constructor argument, and column 12
                        // (AutoStartAudio) is read separately afterwards.
                        Song song = new Song(pid, cursor.GetString(1), cursor.GetString(2), cursor.GetInt(3), cursor.GetString(4), cursor.GetString(5),
                                             cursor.GetString(6), cursor.GetInt(7), cursor.GetLong(8), cursor.GetLong(9), cursor.GetInt(10), cursor.GetInt(11), cursor.GetInt(13));
                        song.AutoStartAudio = cursor.GetInt(12) > 0;

                        // Songs without audio rows keep whatever list the Song constructor
                        // created.
                        List<AudioFile> files2 = audioFiles.Get(pid);
                        if (files2 != null)
                            song.AudioFiles = files2;

                        // Get the file's that belong to the song and sort them based off of their PageOrder
                        List<SongFile> files3 = files.Get(pid);
                        if (files3 != null) {
                            // AddFile is called with false for each file, in the Id order that
                            // ReadAllFiles produced.
                            foreach (SongFile file in files3)
                                song.AddFile(file, false);
                        }

                        List<int> tempos = songTempos.Get(pid);
                        if (tempos != null)
                            song.Tempos = tempos;

                        song.GenerateSortableValue();
                        songs.Add(song);
                        // The song is mapped by id after its lists are attached. Group readers and
                        // ReadRecent resolve ids through this map.
                        _songMapping.Put(song.Id, song);
                    }
                    catch (Exception)
                    {

                    }                    
                }while (cursor.MoveToNext() && (!isPro || songs.Count() < 8));
            }

            cursor.Close();

            // Returns true even if some rows failed to load.
            return true;
        }

        /// <summary>
        /// Loads a song's bookmarks ordered by PageNum and adds each one to the song. With the
        /// limit active, at most two rows are processed.
        /// </summary>
        public void ReadBookmarks(Song obj, String[] strId) {
            var cursor = _db.Query("Bookmarks", null, "SongId = ?", strId, null, null, "PageNum", null);
            bool isPro = !_forcePaid && (!CoreConfig.IsPaid);
            int count  = 0;

            if (cursor.MoveToFirst()) {
                do{
                    try {
                        // Columns 0, 2, 3 and 4 are read by position, so the Bookmarks table's
                        // column order must match.
                        Bookmark bookmark = new Bookmark(cursor.GetInt(0), cursor.GetString(2), cursor.GetInt(3), cursor.GetInt(4), obj);
                        obj.AddBookmark(bookmark);
                    }
                    catch (Exception) {

                    }

                    // count grows even for rows that failed, so with the limit active a broken row
                    // still uses up one of the two slots.
                    count++;
                } while (cursor.MoveToNext() && (!isPro || count < 2));
            }

            cursor.Close();
        }

        /// <summary>
        /// Appends a song's links in Id order. The limit counts song.Links itself, so links already
        /// in the list count towards the ten.
        /// </summary>
        public void ReadLinks(Song song, String[] strId) {
            var cursor = _db.Query("Links", null, "SongId = ?", strId, null, null, "Id", null);
            bool isPro = !_forcePaid && (!CoreConfig.IsPaid);
            var links  = song.Links;

            if (cursor.MoveToFirst()) {
                do{
                    try {
                        // Every field is read by column position from the unprojected query, so
                        // the Links table's column order has to match these indexes.
                        Link link = new Link(cursor.GetInt(0), cursor.GetFloat(2), cursor.GetFloat(3), cursor.GetFloat(4), cursor.GetFloat(5), cursor.GetInt(6),
                                             cursor.GetInt(7), cursor.GetFloat(8), cursor.GetFloat(9), cursor.GetFloat(10), cursor.GetFloat(11), song,
                                             cursor.GetInt(12), cursor.GetInt(13));
                        links.Add(link);
                    }
                    catch (Exception) {

                    }
                } while (cursor.MoveToNext() && (!isPro || links.Count() < 10));
            }

            cursor.Close();
        }

        /// <summary>
        /// Loads all smart buttons of a song in Id order, with no limit, and for Action 0 buttons
        /// also their MIDI commands.
        /// </summary>
        public void ReadSmartButtons(Song song, String[] songId) {
            var cursor = _db.Query("SmartButtons", new string[] { "Id", "Label", "XPos", "YPos", "Page", "ZoomX", "ZoomY", "Action", "Value", "Value2", "File", "Size", "Version" }, "SongId = ?", songId, null, null, "Id", null);
            var buttons = song.SmartButtons;

            if (cursor.MoveToFirst()) {
                do {
                    try {
                        int action   = cursor.GetInt(7);
                        string file  = cursor.GetString(10);

                        // Actions 13 and 9 store a relative file path, so the storage directory is
                        // added back, mirroring AddSmartButton.
                        if (action == 13 || action == 9)
                            file = AddStorageDirToPath(file);

                        SmartButton button = new SmartButton(cursor.GetInt(0), cursor.GetString(1), cursor.GetFloat(2), cursor.GetFloat(3), cursor.GetInt(4), cursor.GetFloat(5),
                                                                            cursor.GetFloat(6), action, cursor.GetInt(8), cursor.GetInt(9), file, cursor.GetInt(11), song, cursor.GetInt(12));

                        // Only Action 0 buttons have SmartButtonMIDI rows. Reading them needs
                        // button.Id, which the constructor set from column 0.
                        if (button.Action == 0)
                            ReadSmartButtonsMidi(button);

                        buttons.Add(button);
                    }
                    catch (Exception e) {
                        _lastError = e.ToString();
                    }
                } while (cursor.MoveToNext());
            }

            cursor.Close();
        }

        /// <summary>
        /// Replaces the button's MidiCmds with a fresh list filled from its SmartButtonMIDI rows.
        /// Any failure leaves the list partly filled rather than null.
        /// </summary>
        public void ReadSmartButtonsMidi(SmartButton button) {
            try {
                button.MidiCmds = new List<MidiCommand>();
                var cursor = _db.Query("SmartButtonMIDI", new string[] { "Id", "CommandType", "Cable", "Channel", "MSB", "LSB", "Value", "CustomField", "SendMSB", "SendLSB", "SendValue", "OutputPort", "Label" }, "ButtonId = ?", new string[] { button.Id.ToString() }, null, null, null, null);

                if (cursor.MoveToFirst()) {
                    do {
                        try {
                            int id = cursor.GetInt(0);

                            // A type 3 command is kept only if its sysex row exists; otherwise the
                            // command is dropped from the list.
                            if (cursor.GetInt(1) == 3) {
                                byte[] bytes = GetSmartMidiSysex(id);

                                if (bytes != null)
                                    button.MidiCmds.Add(new MidiCommand(cursor.GetString(12), id, cursor.GetInt(2), cursor.GetInt(3), bytes, false, false, "", cursor.GetString(11)));
                            }
                            else {
                                // Other types take the full field set. Columns 8 to 10 become the
                                // send flags, and the two false values fill the send-on-load and
                                // load-on-receive flags, which this table does not have.
                                button.MidiCmds.Add(new MidiCommand(cursor.GetString(12), cursor.GetInt(0), cursor.GetInt(1), cursor.GetInt(2), cursor.GetInt(3), cursor.GetInt(4), cursor.GetInt(5),
                                                                                 cursor.GetInt(6), cursor.GetInt(7), false, false, cursor.GetInt(8) > 0, cursor.GetInt(9) > 0,
                                                                                 cursor.GetInt(10) > 0, "", cursor.GetString(11)));
                            }
                        }
                        catch (Exception e) {
                            _lastError = e.ToString();
                        }
                    } while (cursor.MoveToNext());
                }

                cursor.Close();
            }
            catch (Exception) {

            }
        }

        /// <summary>
        /// Reads all the files from the database and returns them in a hash table based off of the SongId in the Files table
        /// </summary>
        public SparseArray<List<SongFile>> ReadAllFiles() {
            // Returns null only when there is no database object. Otherwise the map is returned,
            // possibly empty after an error.
            if (_db == null)
                return null;

            SparseArray<List<SongFile>> outHash = new SparseArray<List<SongFile>>();
            Cursor cursor = null;

            try {
                // Ordering by Id keeps each song's files in insertion order, because
                // UpdateSongFiles inserts them in list order.
                cursor = _db.Query("Files", new string[] { "Path", "Source", "Type", "PageOrder", "FileSize", "LastModified", "Id", "Password", "SongId", "SourceFilePageCount", "FileHash" }, null, null, null, null, "Id", null);

                if (cursor.MoveToFirst()) {
                    do{
                        try {
                            // The stored relative path is made absolute again. The constructor
                            // gets page order text, size, modified time, source page count and
                            // hash from their columns.
                            SongFile file = new SongFile(AddStorageDirToPath(cursor.GetString(0)), cursor.GetInt(1), cursor.GetInt(2), cursor.GetString(3), cursor.GetLong(4), cursor.GetLong(5), cursor.GetInt(9), cursor.GetInt(10));
                            file.Id = cursor.GetInt(6);
                            file.Password = cursor.GetString(7);
                            // A null password column becomes an empty string, so callers never see
                            // null.
                            if (file.Password == null) file.Password = "";
                            int songId = cursor.GetInt(8);
                            List<SongFile> list = outHash.Get(songId);

                            // The first file of each song creates its list. Later files of the
                            // same song are appended to it.
                            if (list == null) {
                                list = new List<SongFile>();
                                outHash.Put(songId, list);
                            }

                            list.Add(file);
                        }
                        catch (Exception e)
                        {
                            _lastError = e.ToString();
                        }
                    } while (cursor.MoveToNext());
                }
            }
            catch (Exception) {

            }

            if (cursor != null)
                cursor.Close();

            return outHash;
        }

        /// <summary>
        /// Reads the song's display settings from the first matching row. When there is no row,
        /// song.DisplaySettings is left as it was.
        /// </summary>
        public void ReadSongDisplaySettings(Song song) {
            var cursor = _db.Query("SongDisplaySettings", new string[] { "Id", "UseDefaultAdapter", "PortraitAdapterType", "LandscapeAdapterType", "UseDefaultScaleMode", "PortraitScaleMode", "LandscapeScaleMode" }, "SongId = ?", new String[] { song.Id.ToString() }, null, null, null, null);

            if (cursor.MoveToFirst()) {
                try {
                    song.DisplaySettings = new SongDisplaySettings(cursor.GetInt(0), cursor.GetInt(1) > 0,
                                                                  cursor.GetInt(2), cursor.GetInt(3),
                                                                  cursor.GetInt(4) > 0,
                                                                  cursor.GetInt(5), cursor.GetInt(6));
                }
                catch (Exception e) {
                    _lastError = e.ToString();
                }

            }

            cursor.Close();
        }

        /// <summary>
        /// Inserts the settings when they have no Id yet, otherwise updates the row with that Id.
        /// Null song or settings returns false.
        /// </summary>
        public bool UpdateSongDisplaySettings(Song song) {
            if (song == null || song.DisplaySettings == null)
                return false;

            try {
                ContentValues values = new ContentValues();
                SongDisplaySettings settings = song.DisplaySettings;

                values.Put("SongId", song.Id);
                values.Put("UseDefaultAdapter", settings.UseDefaultDisplayModes ? 1 : 0);
                values.Put("PortraitAdapterType", settings.PortraitAdapterType);
                values.Put("LandscapeAdapterType", settings.LandscapeAdapterType);
                values.Put("UseDefaultScaleMode", settings.UseDefaultScaleModes ? 1 : 0);
                values.Put("PortraitScaleMode", settings.PortraitScaleMode);
                values.Put("LandscapeScaleMode", settings.LandscapeScaleMode);

                if (song.DisplaySettings.Id < 0) {
                    song.DisplaySettings.Id = (int)_db.Insert("SongDisplaySettings", null, values);
                    // The new row id is kept on the settings, so later calls update instead of
                    // inserting again.
                    return song.DisplaySettings.Id >= 0;
                }

                int rows = _db.Update("SongDisplaySettings", values, "Id = ?", new string[] { song.DisplaySettings.Id.ToString() });

                // An update that matches no row returns false, and no insert is attempted.
                if (rows > 0)
                    return true;
            }
            catch (Exception e) {
                _lastError = e.ToString();
            }

            return false;
        }

        /// <summary>
        /// Requires settings that were stored. Deletes every row of the song and always clears
        /// song.DisplaySettings, even when nothing was deleted.
        /// </summary>
        public bool RemoveSongDisplaySettings(Song song) {
            if (song == null || song.DisplaySettings == null || song.DisplaySettings.Id < 0)
                return false;

            bool success = _db.Delete("SongDisplaySettings", "SongId = ?", new string[] { song.Id.ToString() }) > 0;
            song.DisplaySettings = null;

            return success;
        }

        /// <summary>
        /// Reads settings only for the song's first file, and only if it is text or ChordPro. Other
        /// songs are left untouched.
        /// </summary>
        public void ReadTextDisplaySettings(Song song) {
            var file = song.Files.Count() > 0 ? song.Files[0] : null;
            if (file == null || (!file.IsText && !file.IsChordPro))
                return;

            // The rows are ordered by Id and only the first is used, so older rows win if a file
            // has more than one.
            var cursor = _db.Query("TextDisplaySettings", new string[] { "Id", "FontFamily", "TitleSize", "MetaSize", "LyricsSize", "ChordsSize", "LineSpacing", "ChordHighlight", "ChordColor", "ChordStyle", "Transpose", "TransposeKey", "Capo", "NumberChords", "ShowTitle", "ShowMeta", "ShowLyrics", "ShowChords", "EnableTranpose", "EnableCapo", "ShowTabs", "Structure", "Key", "Encoding", "TabSize", "ChorusSize", "RTL", "UseSharps" }, "FileId = ?", new string[] { file.Id.ToString() }, null, null, "Id", null);

            if (cursor.MoveToFirst()) {
                try {
                    var settings = new TextDisplaySettings(cursor.GetInt(0));
                    // The settings are attached before the fields are filled. An exception part
                    // way leaves the file with partly filled settings.
                    file.TextDisplaySettings = settings;

                    settings.FileId = file.Id;
                    settings.FontFamily = cursor.GetInt(1);
                    settings.TitleSize = cursor.GetInt(2);
                    settings.MetaSize = cursor.GetInt(3);
                    settings.LyricsSize = cursor.GetInt(4);
                    settings.ChordsSize = cursor.GetInt(5);
                    settings.LineSpacing = cursor.GetFloat(6);
                    settings.ChordHighlight = cursor.GetInt(7);
                    settings.ChordColor = cursor.GetInt(8);
                    settings.ChordStyle = cursor.GetInt(9);
                    settings.TransposeSteps = cursor.GetInt(10);
                    settings.TransposeKey = cursor.GetInt(11);
                    settings.Capo = cursor.GetInt(12);
                    settings.NumberOfChords = cursor.GetInt(13);
                    settings.ShowTitle = cursor.GetInt(14) == 1;
                    settings.ShowMeta = cursor.GetInt(15) == 1;
                    settings.ShowLyrics = cursor.GetInt(16) == 1;
                    settings.ShowChords = cursor.GetInt(17) == 1;
                    settings.EnableTranspose = cursor.GetInt(18) == 1;
                    settings.EnableCapo = cursor.GetInt(19) == 1;
                    settings.ShowTabs = cursor.GetInt(20) == 1;
                    settings.Structure = cursor.GetString(21);
                    // A null Structure column becomes an empty string.
                    if (settings.Structure == null) settings.Structure = "";
                    // The key is rebuilt from the stored integer, the same TotalKey value that the
                    // writers store.
                    settings.DocKey = new SelbeVel.Text.Key(cursor.GetInt(22));
                    settings.Encoding = cursor.GetInt(23);
                    settings.TabSize = cursor.GetInt(24);
                    settings.ChorusSize = cursor.GetInt(25);
                    settings.Rtl = cursor.GetInt(26) == 1;
                    settings.UseSharps = cursor.GetInt(27);
                }
                catch (Exception) {

                }
            }
            else
                file.TextDisplaySettings = new TextDisplaySettings(-1);

            cursor.Close();
        }

        /// <summary>
        /// Applies zoom and pan rows to the matching pages by absolute page number. Rows for pages
        /// the song doesn't have are ignored.
        /// </summary>
        protected void ReadZooms(Song song, String[] songId) {
            var cursor = _db.Query("ZoomPerPage", new string[] { "Page", "Zoom", "PortPanX", "PortPanY", "LandZoom", "LandPanX", "LandPanY", "FirstHalfY", "SecondHalfY" }, "SongId = ?", songId, null, null, null, null);

            if (cursor.MoveToFirst()) {
                do{
                    try {
                        var page = song.GetPageInfo(cursor.GetInt(0));

                        if (page != null) {
                            page.PortraitZoom      = cursor.GetFloat(1);
                            page.PortraitPanX      = cursor.GetFloat(2);
                            page.PortraitPanY      = cursor.GetFloat(3);
                            page.LandscapeZoom     = cursor.GetFloat(4);
                            page.LandscapePanX     = cursor.GetFloat(5);
                            page.LandscapePanY     = cursor.GetFloat(6);
                            page.FirstHalfOffsetY  = cursor.GetInt(7);
                            page.SecondHalfOffsetY = cursor.GetInt(8);
                        }
                    }
                    catch (Exception) {

                    }
                } while (cursor.MoveToNext());
            }

            cursor.Close();
        }

        /// <summary>
        /// Applies crop rectangles and rotation by absolute page number, again ignoring rows for
        /// missing pages.
        /// </summary>
        protected void ReadCrops(Song song, String[] songId) {
            var cursor = _db.Query("Crop", new string[] { "Page", "Left", "Top", "Right", "Bottom", "Rotation" }, "SongId = ?", songId, null, null, null, null);

            if (cursor.MoveToFirst()) {
                do{
                    try {
                        var page = song.GetPageInfo(cursor.GetInt(0));

                        if (page != null) {
                            page.Bounds   = new Rect(cursor.GetInt(1), cursor.GetInt(2), cursor.GetInt(3), cursor.GetInt(4));
                            page.Rotation = cursor.GetInt(5);
                        }
                    }
                    catch (Exception) {

                    }
                } while (cursor.MoveToNext());
            }

            cursor.Close();
        }

        /// <summary>
        /// Attaches each stored half-page position, with its row id, to the matching page, so later
        /// SetHalfPagePos calls update that row.
        /// </summary>
        protected void ReadHalfPagePositions(Song song, String[] songId) {
            using (var cursor = _db.Query("HalfPagePos", new string[] { "Id", "Page", "Position" }, "SongId = ?", songId, null, null, null, null)) {
                if (cursor.MoveToFirst()) {
                    do {
                        try {
                            var page = song.GetPageInfo(cursor.GetInt(1));

                            if (page != null)
                                page.HalfPagePos = new HalfPagePos(cursor.GetLong(0), cursor.GetFloat(2));
                        }
                        catch (Exception) {

                        }
                    } while (cursor.MoveToNext());
                }
            }
        }

        /// <summary>
        /// Builds song id to audio files from one query ordered by Id, so each list keeps insertion
        /// order.
        /// </summary>
        public SparseArray<List<AudioFile>>  CreateAudioFileMap() {
            SparseArray<List<AudioFile>>  map = new SparseArray<List<AudioFile>>();

            try {
                var cursor = _db.Query("AudioFiles", new string[] { "Id", "Title", "File", "FileSource", "FileSize", "LastModified", "StartPos", "EndPos", "APosition", "BPosition", "ABEnabled", "FullDuration", "SongId", "Volume", "Artist", "PitchShift", "TempoSpeed", "AudioFileHash" }, null, null, null, null, "Id", null);

                if (cursor.MoveToFirst()) {
                    do {
                        try {
                            int sId = cursor.GetInt(12);
                            List<AudioFile> songFiles = map.Get(sId);

                            // The list is created before the path check, so a song whose audio
                            // rows all have empty paths still gets an empty list.
                            if (songFiles == null) {
                                songFiles = new List<AudioFile>();
                                map.Put(sId, songFiles);
                            }

                            // The stored path is made absolute. An empty path stays empty and that
                            // row is skipped.
                            var path = AddStorageDirToPath(cursor.GetString(2));

                            if (path.Length > 0)
                                songFiles.Add(new AudioFile(cursor.GetInt(0), cursor.GetString(1), path, cursor.GetInt(3), cursor.GetLong(4), cursor.GetLong(5),
                                                            cursor.GetInt(6), cursor.GetInt(7), cursor.GetInt(8), cursor.GetInt(9), cursor.GetInt(10) == 1,  cursor.GetInt(11),
                                                            cursor.GetFloat(13), cursor.GetString(14), cursor.GetInt(15), cursor.GetFloat(16), cursor.GetInt(17)));
                        }
                        catch (Exception) {

                        }
                    } while (cursor.MoveToNext());
                }

                cursor.Close();
            }
            catch (Exception) {

            }

            return map;
        }

        /// <summary>
        /// Builds song id to tempos from one query ordered by TempoIndex. For example, rows (song
        /// 4, index 1, 120) and (song 4, index 0, 90) give song 4 the list [90, 120].
        /// </summary>
        public SparseArray<List<int>>  CreateTempoMap() {
            SparseArray<List<int>>  map = new SparseArray<List<int>>();

            try {
                var cursor = _db.Query("Tempos", new string[] { "Tempo", "SongId" }, null, null, null, null, "TempoIndex", null);

                if (cursor.MoveToFirst()) {
                    do {
                        try {
                            int sId = cursor.GetInt(1);
                            List<int> tempos = map.Get(sId);

                            if (tempos == null) {
                                tempos = new List<int>();
                                map.Put(sId, tempos);
                            }

                            tempos.Add(cursor.GetInt(0));
                        }
                        catch (Exception) {

                        }
                    } while (cursor.MoveToNext());
                }

                cursor.Close();
            }
            catch (Exception) {

            }

            return map;
        }

        /// <summary>
        /// Writes only the AutoStartAudio flag; true if the song's row was updated.
        /// </summary>
        public bool SetAutoStartAudio(Song song) {
            ContentValues values = new ContentValues();
            values.Put("AutoStartAudio", song.AutoStartAudio ? 1 : 0);
            return _db.Update("Songs", values, "Id = ?", new string[] { song.Id.ToString() }) > 0;
        }

        /// <summary>
        /// Always replaces the song's metronome settings with a new object that shares song.Tempos,
        /// so ReadSongs must have attached the tempos first.
        /// </summary>
        public void ReadMetronomeSettings(Song song, String[] songId) {
            var cursor = _db.Query("MetronomeSettings", new string[] { "Id", "Sig1", "Sig2", "Subdivision", "SoundFX", "AccentFirst", "AutoStart", "CountIn", "NumberCount", "AutoTurn" }, "SongId = ?", songId, null, null, "Id", null);
            bool hasSettings = false;
            song.MetronomeSettings = new MetronomeSettings();
            song.MetronomeSettings.Tempos = song.Tempos;

            // Only the first row by Id is read.
            if (cursor.MoveToFirst()) {
                hasSettings = true;

                try {
                    song.MetronomeSettings.Id          = cursor.GetInt(0);
                    song.MetronomeSettings.Sig1        = cursor.GetInt(1);
                    song.MetronomeSettings.Sig2        = cursor.GetInt(2);
                    song.MetronomeSettings.SubDiv      = cursor.GetInt(3);
                    song.MetronomeSettings.SoundFx     = cursor.GetInt(4);
                    song.MetronomeSettings.AccentFirst = cursor.GetInt(5) == 1;
                    song.MetronomeSettings.AutoStart   = cursor.GetInt(6) == 1;
                    song.MetronomeSettings.CountIn     = cursor.GetInt(7) == 1;
                    song.MetronomeSettings.MeasureCount = cursor.GetInt(8);
                    song.MetronomeSettings.AutoTurn = cursor.GetInt(9) == 1;
                }
                catch (Exception) {

                }
            }

            cursor.Close();

            // A song without a settings row gets one inserted with the new object's default
            // values, which also gives it an Id.
            if (!hasSettings) {
                CreateMetronomeSettings(song);
            }

            // Beats per page are applied to the matching pages by absolute page number; rows for
            // missing pages are ignored.
            cursor = _db.Query("MetronomeBeatsPerPage", new string[] { "Page", "BeatsPerPage" }, "SongId = ?", songId, null, null, null, null);

            if (cursor.MoveToFirst()) {
                do {
                    try {
                        int absPage = cursor.GetInt(0);
                        int bp = cursor.GetInt(1);
                        var page = song.GetPageInfo(absPage);

                        if (page != null)
                            page.BeatsPerPage = bp;
                    }
                    catch (Exception) {

                    }
                } while (cursor.MoveToNext());
            }

            cursor.Close();
        }

        /// <summary>
        /// Inserts a new settings row from song.MetronomeSettings, which must be non-null, and
        /// stores the new id on it. It does not check for an existing row, so calling it twice
        /// gives two rows.
        /// </summary>
        public bool CreateMetronomeSettings(Song song) {
            var settings = song.MetronomeSettings;

            ContentValues values = new ContentValues();
            values.Put("SongId", song.Id);
            values.Put("Sig1", settings.Sig1);
            values.Put("Sig2", settings.Sig2);
            values.Put("Subdivision", settings.SubDiv);
            values.Put("SoundFX", settings.SoundFx);
            values.Put("AccentFirst", settings.AccentFirst ? 1 : 0);
            values.Put("AutoStart", settings.AutoStart ? 1 : 0);
            values.Put("CountIn", settings.CountIn ? 1 : 0);
            values.Put("NumberCount", settings.MeasureCount);
            values.Put("AutoTurn", settings.AutoTurn ? 1 : 0);

            settings.Id = (int)_db.Insert("MetronomeSettings", null, values);

            return settings.Id >= 0;
        }

        public bool UpdateMetronomeSettings(Song song) {
            var settings = song.MetronomeSettings;

            // Settings without an Id are inserted instead. Otherwise the row with that Id is
            // overwritten, and the result is true only if it was found.
            if (settings.Id < 0) // Just create it if it doesn't exist
                return CreateMetronomeSettings(song);

            ContentValues values = new ContentValues();
            values.Put("SongId", song.Id);
            values.Put("Sig1", settings.Sig1);
            values.Put("Sig2", settings.Sig2);
            values.Put("Subdivision", settings.SubDiv);
            values.Put("SoundFX", settings.SoundFx);
            values.Put("AccentFirst", settings.AccentFirst ? 1 : 0);
            values.Put("AutoStart", settings.AutoStart ? 1 : 0);
            values.Put("CountIn", settings.CountIn ? 1 : 0);
            values.Put("NumberCount", settings.MeasureCount);
            values.Put("AutoTurn", settings.AutoTurn ? 1 : 0);

            return _db.Update("MetronomeSettings", values, "Id = ?", new string[] { settings.Id.ToString() }) > 0;
        }

        /// <summary>
        /// Appends the song's top-level MIDI commands, loading sysex bytes for type 3 and child
        /// commands for type 7.
        /// </summary>
        public void ReadMidiCommands(Song song, String[] strId) {
            using (var cursor = _db.Query("MIDI", new string[] { "Id", "CommandType", "Cable", "Channel", "MSB", "LSB", "Value", "CustomField", "SendOnLoad", "LoadOnRecv", "SendMSB", "SendLSB", "SendValue", "InputPort", "OutputPort", "Label" }, "SongId = ?", strId, null, null, null, null)) {
                if (cursor == null)
                    return;

                if (cursor.MoveToFirst()) {
                    do {
                        try {
                            int id   = cursor.GetInt(0);
                            int type = cursor.GetInt(1);
                            string label = cursor.GetString(15);

                            if (type == 3) {
                                byte[] bytes = GetMidiSysex(id);

                                // A type 3 command without a sysex row is dropped.
                                if (bytes != null)
                                    song.MidiCommands.Add(new MidiCommand(label, id, cursor.GetInt(2), cursor.GetInt(3), bytes, cursor.GetInt(8) == 1, cursor.GetInt(9) == 1, cursor.GetString(13), cursor.GetString(14)));
                            }
                            else if (type == 7) {
                                // Type 7 commands are built with their children from BatchMIDI; an
                                // empty child list is kept.
                                List<MidiCommand> cmds = GetBatchCommands(id);
                                song.MidiCommands.Add(new MidiCommand(label, id, cursor.GetInt(2), cursor.GetInt(3), cmds, cursor.GetInt(8) == 1, cursor.GetInt(9) == 1, cursor.GetString(13), cursor.GetString(14)));
                            }
                            else
                                song.MidiCommands.Add(new MidiCommand(label, cursor.GetInt(0), cursor.GetInt(1), cursor.GetInt(2), cursor.GetInt(3), cursor.GetInt(4), cursor.GetInt(5),
                                                                                   cursor.GetInt(6), cursor.GetInt(7), cursor.GetInt(8) == 1, cursor.GetInt(9) == 1,
                                                                                   cursor.GetInt(10) > 0, cursor.GetInt(11) > 0, cursor.GetInt(12) > 0, cursor.GetString(13), cursor.GetString(14)));
                        }
                        catch (Exception) {

                        }
                    } while (cursor.MoveToNext());
                }
            }
        }

        /// <summary>
        /// Loads the children of one batch command in Id order. Each child is built with the flags
        /// false and true and with empty port strings, since BatchMIDI has no such columns.
        /// </summary>
        public List<MidiCommand> GetBatchCommands(int parentId) {
            List<MidiCommand> cmds = new List<MidiCommand>();
            var cursor = _db.Query("BatchMIDI", new string[] { "Id", "CommandType", "Cable", "Channel", "MSB", "LSB", "Value", "CustomField", "SendMSB", "SendLSB", "SendValue", "Label" }, "ParentId = ?", new string[] { parentId.ToString() }, null, null, "Id", null);

            if (cursor.MoveToFirst()) {
                do {
                    try {
                        var id   = cursor.GetInt(0);
                        var type = cursor.GetInt(1);
                        var label = cursor.GetString(11);

                        if (type == 3) {
                            // As with the other readers, a type 3 child without a sysex row is
                            // dropped.
                            byte[] bytes = GetBatchMidiSysex(cursor.GetInt(0));

                            if (bytes != null)
                                cmds.Add(new MidiCommand(label, id, cursor.GetInt(2), cursor.GetInt(3), bytes, false, true, "", ""));
                        }
                        else
                            cmds.Add(new MidiCommand(label, id, type, cursor.GetInt(2), cursor.GetInt(3), cursor.GetInt(4), cursor.GetInt(5),
                                                          cursor.GetInt(6), cursor.GetInt(7), false, true, cursor.GetInt(8) > 0, cursor.GetInt(9) > 0,
                                                          cursor.GetInt(10) > 0, "", ""));
                    }
                    catch (Exception e) {
                        _lastError = e.ToString();
                    }
                } while (cursor.MoveToNext());
            }

            cursor.Close();
            return cmds;
        }

        /// <summary>
        /// Gets the sysex file for this midi object
        /// </summary>
        public byte[] GetMidiSysex(int midiId) {
            // Returns the blob of the first matching sysex row, or null when none exists. The
            // using block closes the cursor on both paths.
            using (var cursor = _db.Query("MidiSysex", new string[] { "SysexBytes" }, "MidiId = ?", new string[] { midiId.ToString() }, null, null, null, null)) {
                if (cursor.MoveToFirst())
                    return cursor.GetBlob(0);
            }

            return null;
        }
        /// <summary>
        /// Same lookup against BatchMidiSysex; the cursor is closed before either return.
        /// </summary>
        public byte[] GetBatchMidiSysex(int midiId) {
            var cursor = _db.Query("BatchMidiSysex", new string[] { "SysexBytes" }, "MidiId = ?", new string[] { midiId.ToString() }, null, null, null, null);

            if (cursor.MoveToFirst()) {
                var data = cursor.GetBlob(0);
                cursor.Close();
                return data;
            }

            cursor.Close();

            return null;
        }
        /// <summary>
        /// Same lookup against SmartMidiSysex, used for smart button commands.
        /// </summary>
        public byte[] GetSmartMidiSysex(int midiId) {
            var cursor = _db.Query("SmartMidiSysex", new string[] { "SysexBytes" }, "MidiId = ?", new string[] { midiId.ToString() }, null, null, null, null);

            if (cursor.MoveToFirst()) {
                var data = cursor.GetBlob(0);
                cursor.Close();
                return data;
            }

            cursor.Close();

            return null;
        }
        /// <summary>
        /// Same lookup against MidiActionSysex.
        /// </summary>
        public byte[] GetMidiActionSysex(int midiId) {
            var cursor = _db.Query("MidiActionSysex", new string[] { "SysexBytes" }, "MidiId = ?", new string[] { midiId.ToString() }, null, null, null, null);

            if (cursor.MoveToFirst()) {
                var data = cursor.GetBlob(0);
                cursor.Close();
                return data;
            }

            cursor.Close();

            return null;
        }

        /// <summary>
        /// Loads the first AutoScroll row by Id, reading the columns by position in table order.
        /// </summary>
        public void ReadScrollSettings(Song song, String[] songId) {
            var cursor = _db.Query("AutoScroll", null, "SongId = ?", songId, null, null, "Id", null);

            if (cursor.MoveToFirst()) {
                try {
                    song.ScrollSettings = new AutoScrollSettings(cursor.GetInt(0), cursor.GetInt(1), cursor.GetInt(2), cursor.GetInt(3), cursor.GetInt(4), cursor.GetInt(5), cursor.GetInt(6), cursor.GetInt(7) == 1, cursor.GetInt(8));
                }
                catch (Exception) {

                }
            }
            else {
                // A song with no row gets default settings, and SetAutoScrollSettings inserts
                // them. Reading a song can therefore write to the database.
                SetAutoScrollSettings(song);
            }

            cursor.Close();
        }

        /// <summary>
        /// Reads the layers first, so pages have their layers before annotations are added to them.
        /// Then it builds one annotation object per AnnotationsBase row, ordered by page and layer,
        /// and skips rows it cannot use. It always returns true.
        /// </summary>
        public bool ReadAnnotations(Song song, String[] strId, MusicFontManager fontManager) {
            var isText = song.IsText();
            ReadLayers(song, strId);

            using (var cursor = _db.Query("AnnotationsBase", new string[] { "Id", "Page", "Type", "Opacity", "Zoom", "ZoomY", "SourcePageWidth", "SourcePageHeight", "Layer", "Version" }, "SongId = ?", strId, null, null, "Page,Layer", null)) {
                int page = 0;

                if (cursor.MoveToFirst()) {
                    do {
                        try {
                            page = cursor.GetInt(1);

                            // A negative page is treated as page 0.
                            if (page < 0)
                                page = 0; // In case it glitches out...don't want it to crash

                            var pageInfo = song.GetPageInfo(page);

                            // For text songs, pages are appended from the first file until the
                            // requested page exists. The pages of text songs are created on
                            // demand.
                            while (pageInfo == null && isText) {
                                song.AddPage(song.Files[0]);
                                pageInfo = song.GetPageInfo(page);
                            }

                            if (pageInfo == null)
                                continue;

                            int id       = cursor.GetInt(0);
                            int type     = cursor.GetInt(2);
                            int opacity  = cursor.GetInt(3);
                            double zoomX = cursor.GetFloat(4);
                            double zoomY = cursor.GetFloat(5);
                            double srcPageWidth  = cursor.GetDouble(6);
                            double srcPageHeight = cursor.GetDouble(7);
                            var layer    = cursor.GetInt(8);
                            var version  = cursor.GetInt(9);

                            // A zero horizontal zoom becomes 1, and a zero vertical zoom copies
                            // the horizontal one. For example, (0, 0) becomes (1, 1) and (2, 0)
                            // becomes (2, 2).
                            if (zoomX == 0) zoomX = 1;
                            if (zoomY == 0) zoomY = zoomX;

                            // Version 0 rows get a source page size of 0 passed to the
                            // constructors.
                            if (version == 0) {
                                srcPageWidth  = 0;
                                srcPageHeight = 0;
                            }

                            if (type < 0 || type > 6)
                                continue; // Type is undefined

                            // Loads the point data into _pointHolder. Rows without points are
                            // skipped, whatever their type.
                            int numPoints = GetAnnotationPath(id);
                            if (numPoints <= 0)
                                continue;

                            Annotation annotation = null;

                            // Types 1 and 2 are pen strokes, 3 is a stamp, 6 a shape, and 0, 4 and
                            // 5 are text boxes.
                            if (type == 1 || type == 2)
                                annotation = ReadPenAnnotation(id, layer, numPoints, type, opacity, zoomX, zoomY, pageInfo, srcPageWidth, srcPageHeight, version);
                            else if (type == 3)
                                annotation = ReadStampAnnotation(id, layer, opacity, zoomX, zoomY, pageInfo, srcPageWidth, srcPageHeight, fontManager, version);
                            else if (type == 6)
                                annotation = ReadShapeAnnotation(id, layer, numPoints, opacity, zoomX, zoomY, pageInfo, srcPageWidth, srcPageHeight, version);
                            else
                                annotation = ReadTextBoxAnnotation(id, layer, opacity, zoomX, zoomY, pageInfo, srcPageWidth, srcPageHeight, version);

                            if (annotation == null)
                                continue;

                            // The annotation goes into the layer whose index matches the row's
                            // Layer value.
                            pageInfo.Annotations.AddAnnotation(layer, annotation);
                        }
                        catch (Exception) {

                        }
                    } while (cursor.MoveToNext());
                }
            }

            return true;
        }

        /// <summary>
        /// Adds each stored layer to its page in page and index order. Afterwards, every page still
        /// without layers gets the default layer, so ReadAnnotations always has a layer to add to.
        /// </summary>
        private void ReadLayers(Song song, String[] strId) {
            var isText = song.IsText();

            using (var cursor = _db.Query("Layers", new string[] { "Id", "Page", "LayerIndex", "Name", "Visible" }, "SongId = ?", strId, null, null, "Page,LayerIndex", null)) {
                if (cursor.MoveToFirst()) {
                    do {
                        try {
                            int id       = cursor.GetInt(0);
                            int page     = cursor.GetInt(1);
                            int layer    = cursor.GetInt(2);
                            string name  = cursor.GetString(3);
                            bool visible = cursor.GetInt(4) == 1;

                            var pageInfo = song.GetPageInfo(page);

                            // Text songs grow their pages until the requested page exists, as in
                            // ReadAnnotations.
                            while (pageInfo == null && isText) {
                                song.AddPage(song.Files[0]);
                                pageInfo = song.GetPageInfo(page);
                            }

                            // For a non-text song, a layer row for a missing page throws here. The
                            // catch records the error in _lastError and the row is skipped.
                            pageInfo.Annotations.Add(new AnnotationLayer(id, name, page, visible, layer));
                        }
                        catch (Exception e) {
                            _lastError = e.ToString();
                        }
                    } while (cursor.MoveToNext());
                }

                foreach (var pageInfo in song.Pages) {
                    // The default layer has Id -1, so DeleteAnnotationLayers never tries to delete
                    // it.
                    if (pageInfo.Annotations.Count == 0)
                        pageInfo.Annotations.Add(new AnnotationLayer(-1, LayerStr, pageInfo.AbsolutePage, true, 0));
                }
            }
        }

        /// <summary>
        /// Builds a pen annotation from the newest DrawAnnotations row for the base id. Type 1
        /// always becomes a FreeForm. Type 2 reads a subtype: 0 line, 1 rectangle, 2 freeform.
        /// Out-of-range subtype or cap values, or too few coordinates, return null.
        /// </summary>
        protected Annotation ReadPenAnnotation(int baseId, int group, int numPoints, int type, int opacity, double zoomX, double zoomY, PageInfo info, double srcPageWidth, double srcPageHeight, int version) {
            using (var cursor = _db.Query("DrawAnnotations", null, "BaseId = ?", new string[] { baseId.ToString() }, null, null, "Id DESC", "1")) {
                Annotation retObj = null;

                if (cursor.MoveToFirst()) {
                    bool freeForm = type == 2;
                    int annoType  = 0;

                    if (freeForm) {
                        annoType = cursor.GetInt(5);
                        if (annoType < 0 || annoType > 2)
                            return null; // Type is undefined
                    }

                    int id      = cursor.GetInt(0);
                    int color   = cursor.GetInt(2);
                    double size = cursor.GetFloat(4);
                    int cap     = cursor.GetInt(6);

                    // Cap must be between 0 and 4. Where a boolean is taken, cap 3 is passed as
                    // true.
                    if (cap < 0 || cap > 4)
                        return null;

                    if (!freeForm || annoType == 2) {
                        // numPoints counts doubles, not points. For example, 6 values make 3
                        // points and pass this check, while 4 values are rejected.
                        if (numPoints < 5)
                            return null; // Needs at least 3 points

                        retObj = new FreeForm(id, baseId, group, _pointHolder, numPoints, color, size, freeForm, cap == 3, opacity, zoomX, zoomY, info, srcPageWidth, srcPageHeight, version);
                    }
                    else { // Here we just have a Line or a Rectangle
                        // Four doubles are two points. Lines take the count; rectangles read their
                        // corners from the shared buffer.
                        if (numPoints < 4)
                            return null; // Needs at least 2 points

                        if (annoType == 0)
                            retObj = new Line(id, baseId, group, _pointHolder, numPoints, color, size, true, cap, opacity, zoomX, zoomY, info, srcPageWidth, srcPageHeight, version);
                        else {
                            int fillColor = cursor.GetInt(3);
                            retObj = new Rectangle(id, baseId, group, _pointHolder, color, fillColor, size, true, cap == 3, opacity, zoomX, zoomY, info, srcPageWidth, srcPageHeight, version);
                        }
                    }
                }

                return retObj;
            }
        }
        /// <summary>
        /// Builds a shape from the newest DrawAnnotations row: subtype 0 line, 1 rectangle, 2
        /// ellipse, 3 arrow, 4 and 5 crescendo with the last flag false and true, 6 piano staff.
        /// </summary>
        protected Annotation ReadShapeAnnotation(int baseId, int group, int numPoints, int opacity, double zoomX, double zoomY, PageInfo info, double srcPageWidth, double srcPageHeight, int version) {
            using (var cursor = _db.Query("DrawAnnotations", null, "BaseId = ?", new string[] { baseId.ToString() }, null, null, "Id DESC", "1")) {
                Annotation retObj = null;

                if (cursor.MoveToFirst()) {
                    // Values outside 0 to 6 make the whole annotation be skipped.
                    int annoType = cursor.GetInt(5);
                    if (annoType < 0 || annoType > 6)
                        return null; // Type is undefined

                    int id      = cursor.GetInt(0);
                    int color   = cursor.GetInt(2);
                    double size = cursor.GetFloat(4);
                    int cap     = cursor.GetInt(6);

                    if (cap < 0 || cap > 4)
                        return null;

                    if (annoType == 0)
                        retObj = new Line(id, baseId, group, _pointHolder, numPoints, color, size, false, cap, opacity, zoomX, zoomY, info, srcPageWidth, srcPageHeight, version);
                    else if (annoType == 3)
                        retObj = new Arrow(id, baseId, group, _pointHolder,  color, size, opacity, zoomX, zoomY, info, srcPageWidth, srcPageHeight, version);
                    else if (annoType == 4)
                        retObj = new Crescendo(id, baseId, group, _pointHolder,  color, size, zoomX, zoomY, info, srcPageWidth, srcPageHeight, version, false);
                    else if (annoType == 5)
                        retObj = new Crescendo(id, baseId, group, _pointHolder,  color, size, zoomX, zoomY, info, srcPageWidth, srcPageHeight, version, true);
                    else if (annoType == 6)
                        retObj = new PianoStaff(id, baseId, group, _pointHolder, zoomX, zoomY, info, srcPageWidth, srcPageHeight, version);
                    else {
                        // Only rectangles and ellipses read a fill colour from column 3.
                        int fillColor = cursor.GetInt(3);

                        if (annoType == 2)
                            retObj = new Ellipse(id, baseId, group, _pointHolder, color, fillColor, size, opacity, zoomX, zoomY, info, srcPageWidth, srcPageHeight, version);
                        else
                            retObj = new Rectangle(id, baseId, group, _pointHolder, color, fillColor, size, false, cap == 3, opacity, zoomX, zoomY, info, srcPageWidth, srcPageHeight, version);
                    }
                }

                return retObj;
            }
        }

        /// <summary>
        /// Builds a stamp from the newest StampAnnotations row. Bitmap and SVG stamps resolve an
        /// image path; any other type is font-based and uses the string in column 7 plus a font
        /// index.
        /// </summary>
        protected Annotation ReadStampAnnotation(int baseId, int group, int opacity, double zoomX, double zoomY, PageInfo info, double srcPageWidth, double srcPageHeight, MusicFontManager fontManager, int version) {
            using (var cursor = _db.Query("StampAnnotations", null, "BaseId = ?", new string[] { baseId.ToString() }, null, null, "Id DESC", "1")) {
                Annotation retObj = null;

                if (cursor.MoveToFirst()) {
                    int type    = cursor.GetInt(2);
                    double size = cursor.GetFloat(3);
                    string path;
                    int color   = cursor.GetInt(5);
                    int index   = cursor.GetInt(6);
                    StampImage stampData;

                    if (type == StampImage.IMAGE_TYPE_BITMAP) {
                        path = cursor.GetString(4);

                        // Bitmap paths starting with "raw:" are used as they are. Others are
                        // placed under the stamps folder of StorageConfig.StorageDir, not of the
                        // StorageDir property.
                        if (!path.StartsWith("raw:")) {
                            path = StorageConfig.StorageDir + "\\stamps\\" + path;
                        }
                        stampData = new StampImage(path, size, type);
                    }
                    else if (type == StampImage.IMAGE_TYPE_SVG) {
                        // SVG paths are always placed under the stamps folder.
                        path = StorageConfig.StorageDir + "\\stamps\\" + cursor.GetString(4);
                        stampData = new StampImage(path, size, type);
                    }
                    else {
                        stampData = new StampImage(cursor.GetString(7), size, type);
                        stampData.FontIndex = index;
                    }

                    stampData.SetColor(color);
                    retObj = new Stamp(cursor.GetInt(0), baseId, group, _pointHolder, stampData, opacity, zoomX, zoomY, info, srcPageWidth, srcPageHeight, version);
                }

                return retObj;
            }
        }

        /// <summary>
        /// Builds a text box from the newest TextboxAnnotations row for the base id, reading
        /// columns 2 to 13 by position.
        /// </summary>
        protected Annotation ReadTextBoxAnnotation(int baseId, int group, int opacity, double zoomX, double zoomY, PageInfo info, double srcPageWidth, double srcPageHeight, int version) {
            using (var cursor = _db.Query("TextboxAnnotations", null, "BaseId = ?", new string[] { baseId.ToString() }, null, null, "Id DESC", "1")) {
                Annotation retObj = null;

                if (cursor.MoveToFirst())
                    retObj = new TextBox(cursor.GetInt(0), baseId, group, _pointHolder, cursor.GetInt(2), cursor.GetInt(7), cursor.GetInt(8),
                                              cursor.GetFloat(11), cursor.GetInt(4), cursor.GetFloat(5), cursor.GetInt(6), cursor.GetString(3),
                                              cursor.GetInt(9), cursor.GetInt(10) > 0, opacity, cursor.GetInt(12) > 0, zoomX, zoomY, cursor.GetFloat(13), info, srcPageWidth, srcPageHeight, version);

                return retObj;
            }
        }

        /// <summary>
        /// Decodes the first points blob of the annotation into _pointHolder and returns how many
        /// doubles were written, or 0 when there is no row. For example, an 80-byte blob gives 10
        /// doubles.
        /// </summary>
        protected int GetAnnotationPath(int id) {
            using (var cursor = _db.Query("AnnotationPoints", new string[] { "Points" }, "AnnotationId = ?", new string[] { id.ToString() }, null, null, "Id", null)) {
                int index = 0;

                if (cursor.MoveToFirst()) {
                    byte[] b = cursor.GetBlob(0);
                    // Each 8-byte group is one double, read by BitConverter in the machine's byte
                    // order.
                    var numDoubles = b.Length / 8; // We assume that all points are doubles here

                    // The buffer only ever grows, so a large blob keeps the bigger array for all
                    // later reads.
                    if (numDoubles > _pointHolder.Length)
                        _pointHolder = new double[numDoubles];

                    for (int i = 0; i < b.Length; i += 8)
                        _pointHolder[index++] = BitConverter.ToDouble(b, i);
                }

                return index;
            }
        }

        /// <summary>
        /// Lists the bookmarks flagged ShowInLibrary = 1, with their parent songs looked up in
        /// _songMapping, so songs must be read first. With the limit active, at most two rows are
        /// processed.
        /// </summary>
        public List<Bookmark> ReadBookmarks() {
            var cursor = _db.Query("Bookmarks", null, "ShowInLibrary = 1", null, null, null, null, null);
            bool isPro = !_forcePaid && (!CoreConfig.IsPaid);
            int count  = 0;
            List<Bookmark> bookmarks = new List<Bookmark>();

            if (cursor.MoveToFirst()) {
                do {
                    try {
                        Bookmark bookmark = new Bookmark(cursor.GetInt(0), cursor.GetString(2), cursor.GetInt(3), cursor.GetInt(4), null);
                        bookmark.SongId = cursor.GetInt(1);
                        // A bookmark whose song is not mapped keeps a null ParentSong but is still
                        // returned.
                        bookmark.ParentSong = _songMapping.Get(bookmark.SongId);
                        bookmark.CreationDate = cursor.GetLong(5);
                        bookmark.LastModified = cursor.GetLong(6);
                        bookmarks.Add(bookmark);
                        bookmark.GenerateSortableValue();
                    }
                    catch (Exception) {

                    }

                    count++;
                } while (cursor.MoveToNext() && (!isPro || count < 2));
            }

            cursor.Close();

            return bookmarks;
        }

        /// <summary>
        /// Loads all albums ordered by title into the list and _albumMapping. Rows with an empty or
        /// "&lt;Blank&gt;" title are collected and deleted together with their links after the
        /// scan.
        /// </summary>
        protected bool ReadAlbums(List<Album> albums) {
            List<int> badAlbums = null;

            using (var cursor = _db.Query("Books", null, null, null, null, null, "Title", null)) {
                if (cursor.MoveToFirst()) {
                    do {
                        try {
                            int id = cursor.GetInt(0);

                            // The song ids are fetched before the title check, so rows that end up
                            // rejected still cost one query.
                            List<int> songs = GetSongsForAlbum(id);
                            var title  = cursor.GetString(1);

                            // Can't have albums without titles
                            if (title.Length == 0 || title.Equals(_blank)) {
                                if (badAlbums == null)
                                    badAlbums = new List<int>();

                                badAlbums.Add(id);
                                continue;
                            }

                            Album album = new Album(id, title, songs, _songMapping);
                            album.SortBy = cursor.GetInt(2);
                            album.Ascending = cursor.GetInt(3) > 0;
                            album.CreationDate = cursor.GetLong(4);
                            album.LastModified = cursor.GetLong(5);

                            albums.Add(album);
                            _albumMapping.Put(album.Id, album);
                            album.GenerateSortableValue();
                        }
                        catch (Exception) {
                        }
                    } while (cursor.MoveToNext());
                }

                if (badAlbums != null && badAlbums.Count > 0) {
                    // The deletions are committed in one transaction after the cursor loop, so
                    // rows are never deleted while the cursor still reads from the table.
                    BeginTransaction();

                    foreach (int id in badAlbums)
                        DeleteGroupById(id, "BookSongs", "BookId", "Books", "Id");

                    EndTransaction(true);
                }

                return true;
            }
        }

        /// <summary>
        /// Same scheme as ReadAlbums for the Artists table. The query has no order, so the list is
        /// sorted in memory afterwards.
        /// </summary>
        protected bool ReadArtists(List<Artist> artists) {
            List<int> badArtists = null;

            using (var cursor = _db.Query("Artists", null, null, null, null, null, null, null)) {
                if (cursor.MoveToFirst()) {
                    do {
                        try {
                            int id = cursor.GetInt(0);
                            List<int> songs = GetSongsForArtist(id);
                            var name = cursor.GetString(1);

                            // Can't have artists without names
                            if (name.Length == 0 || name.Equals(_blank)) {
                                if (badArtists == null)
                                    badArtists = new List<int>();

                                badArtists.Add(id);
                                continue;
                            }

                            Artist artist = new Artist(id, name, songs, _songMapping);
                            artist.SortBy = cursor.GetInt(2);
                            artist.Ascending = cursor.GetInt(3) > 0;
                            artist.CreationDate = cursor.GetLong(4);
                            artist.LastModified = cursor.GetLong(5);

                            artists.Add(artist);
                            _artistMapping.Put(id, artist);
                            artist.GenerateSortableValue();
                        }
                        catch (Exception) {
                        }
                    } while (cursor.MoveToNext());
                }

                // Sorts with the Artist type's default comparison.
                artists.Sort();

                if (badArtists != null && badArtists.Count > 0) {
                    BeginTransaction();

                    foreach (int id in badArtists)
                        DeleteGroupById(id, "ArtistsSongs", "ArtistId", "Artists", "Id");

                    EndTransaction(true);
                }

                return true;
            }
        }

        /// <summary>
        /// Same scheme for genres. A null Type is skipped silently, while empty or "&lt;Blank&gt;"
        /// names are deleted along with their GenresSongs rows.
        /// </summary>
        protected bool ReadGenres(List<Genre> genres) {
            List<int> badGenres = null;

            using (var cursor = _db.Query("Genres", new String[] { "Id", "Type", "SortBy", "Ascending", "DateCreated", "LastModified" }, null, null, null, null, null, null)) {
                if (cursor.MoveToFirst()) {
                    do {
                        try {
                            int id     = cursor.GetInt(0);
                            String type = cursor.GetString(1);

                            if (type != null) {
                                // Can't have genres without name
                                if (type.Length == 0 || type.Equals(_blank)) {
                                    if (badGenres == null)
                                        badGenres = new List<int>();

                                    badGenres.Add(id);
                                    continue;
                                }
                                else {                        
                                    List<int> songs = GetSongsForGenre(id);

                                    Genre genre = new Genre(id, type, songs, _songMapping);
                                    genre.SortBy       = cursor.GetInt(2);
                                    genre.Ascending    = cursor.GetInt(3) > 0;
                                    genre.CreationDate = cursor.GetLong(4);
                                    genre.LastModified = cursor.GetLong(5);

                                    genres.Add(genre);
                                    _genreMapping.Put(id, genre);
                                    genre.GenerateSortableValue();
                                }
                            }

                            
                        }
                        catch (Exception) {
                        }
                    } while (cursor.MoveToNext());
                }

                // Sorted in memory after loading, because the query is unordered.
                genres.Sort();

                if (badGenres != null && badGenres.Count > 0) {
                    BeginTransaction();

                    foreach (int id in badGenres)
                        DeleteGroupById(id, "GenresSongs", "GenreId", "Genres", "Id");

                    EndTransaction(true);
                }

                return true;
            }
        }
        
        /// <summary>
        /// Same scheme for custom groups. Here null, empty and "&lt;Blank&gt;" names are all
        /// deleted.
        /// </summary>
        protected bool ReadCustomGroups(List<CustomGroup> groups) {
            List<int> badGroups = null;

            using (var cursor = _db.Query("CustomGroup", new String[] { "Id", "Name", "SortBy", "Ascending", "DateCreated", "LastModified" }, null, null, null, null, null, null)) {
                if (cursor.MoveToFirst()) {
                    do {
                        try {
                            int id     = cursor.GetInt(0);
                            String name = cursor.GetString(1);

                            // Can't have groups without names
                            if (name == null || name.Length == 0 || name.Equals(_blank)) {
                                if (badGroups == null)
                                    badGroups = new List<int>();

                                badGroups.Add(id);
                                continue;
                            }

                            List<int> songs = GetSongsForCustomGroup(id);

                            CustomGroup group = new CustomGroup(id, name, songs, _songMapping);
                            group.SortBy       = cursor.GetInt(2);
                            group.Ascending    = cursor.GetInt(3) > 0;
                            group.CreationDate = cursor.GetLong(4);
                            group.LastModified = cursor.GetLong(5);

                            groups.Add(group);
                            _customMapping.Put(id, group);
                            group.GenerateSortableValue();
                        }
                        catch (Exception) {
                        }
                    } while (cursor.MoveToNext());
                }

                groups.Sort();

                if (badGroups != null && badGroups.Count > 0) {
                    BeginTransaction();

                    foreach (int id in badGroups)
                        DeleteGroupById(id, "CustomGroupSongs", "GroupId", "CustomGroup", "Id");

                    EndTransaction(true);
                }

                return true;
            }
        }

        /// <summary>
        /// Same scheme for composers, ordered by Name in the query. Null names are skipped, empty
        /// or "&lt;Blank&gt;" names are deleted.
        /// </summary>
        protected bool ReadComposers(List<Composer> composers) {
            List<int> badComposers = null;

            using (var cursor = _db.Query("Composer", new String[] { "Id", "Name", "SortBy", "Ascending", "DateCreated", "LastModified" }, null, null, null, null, "Name", null)) {
                if (cursor.MoveToFirst()) {
                    do {
                        try {
                            int id = cursor.GetInt(0);
                            String name = cursor.GetString(1);

                            if (name != null) {
                                // Can't have composers without names
                                if (name.Length == 0 || name.Equals(_blank)) {
                                    if (badComposers == null)
                                        badComposers = new List<int>();

                                    badComposers.Add(id);
                                    continue;
                                }
                                else {
                                    List<int> songs = GetSongsForComposer(id);

                                    Composer composer = new Composer(id, name, songs, _songMapping);
                                    composer.SortBy = cursor.GetInt(2);
                                    composer.Ascending = cursor.GetInt(3) > 0;
                                    composer.CreationDate = cursor.GetLong(4);
                                    composer.LastModified = cursor.GetLong(5);

                                    composers.Add(composer);
                                    _composerMapping.Put(id, composer);
                                    composer.GenerateSortableValue();
                                }
                            }
                        }
                        catch (Exception) {
                        }
                    } while (cursor.MoveToNext());
                }

                if (badComposers != null && badComposers.Count > 0) {
                    BeginTransaction();

                    foreach (int id in badComposers)
                        DeleteGroupById(id, "ComposerSongs", "ComposerId", "Composer", "Id");

                    EndTransaction(true);
                }

                return true;
            }
        }

        /// <summary>
        /// Same scheme for source types, ordered by Type. Null types are skipped, and empty or
        /// "&lt;Blank&gt;" types are deleted with their links.
        /// </summary>
        protected bool ReadSourceTypes(List<SourceType> sourceTypes) {
            List<int> badSourceTypes = null;

            using (var cursor = _db.Query("SourceType", new String[] { "Id", "Type", "SortBy", "Ascending", "DateCreated", "LastModified" }, null, null, null, null, "Type", null)) {
                if (cursor.MoveToFirst()) {
                    do {
                        try {
                            int id     = cursor.GetInt(0);
                            String type = cursor.GetString(1);

                            if (type != null) {
                                // Can't have genres without name
                                if (type.Length == 0 || type.Equals(_blank)) {
                                    if (badSourceTypes == null)
                                        badSourceTypes = new List<int>();

                                    badSourceTypes.Add(id);
                                    continue;
                                }
                                else {
                                    List<int> songs = GetSongsForSourceType(id);

                                    SourceType sourceType = new SourceType(id, type, songs, _songMapping);
                                    sourceType.SortBy       = cursor.GetInt(2);
                                    sourceType.Ascending    = cursor.GetInt(3) > 0;
                                    sourceType.CreationDate = cursor.GetLong(4);
                                    sourceType.LastModified = cursor.GetLong(5);

                                    sourceTypes.Add(sourceType);
                                    _sourceMapping.Put(id, sourceType);
                                    sourceType.GenerateSortableValue();
                                }
                            }
                        }
                        catch (Exception) {
                        }
                    } while (cursor.MoveToNext());
                }

                if (badSourceTypes != null && badSourceTypes.Count > 0)    {
                    BeginTransaction();

                    foreach (int id in badSourceTypes)
                        DeleteGroupById(id, "SourceTypeSongs", "SourceTypeId", "SourceType", "Id");

                    EndTransaction(true);
                }

                return true;
            }
        }

        /// <summary>
        /// Reads the recently opened songs and setlists from the database
        /// </summary>
        protected bool ReadRecent(List<RecentEntry> recent) {
            // Locks the list while filling it, so other users that lock the same list don't see it
            // half filled.
            lock (recent) {
                // Newest entries come first because the rows are ordered by descending Id.
                var cursor = _db.Query("Recent", null, null, null, null, null, "Id DESC", null);

                if (cursor.MoveToFirst()) {
                    do {
                        try {
                            var pid  = cursor.GetInt(1);
                            var type = cursor.GetInt(2);

                            // Entries are resolved through the maps, so songs and setlists must
                            // already be read. Entries for unknown ids or other types are dropped.
                            if (type == RecentEntry.RECENT_TYPE_SONG) {
                                var song = _songMapping.Get(pid);

                                if (song != null) {
                                    var entry = new RecentEntry(cursor.GetInt(0), song);
                                    recent.Add(entry);
                                }
                            }
                            else if (type == RecentEntry.RECENT_TYPE_SETLIST) {
                                var setlist = _setlistMapping.Get(pid);

                                if (setlist != null) {
                                    var entry = new RecentEntry(cursor.GetInt(0), setlist);
                                    recent.Add(entry);
                                }
                            }
                        }
                        catch (Exception) {

                        }
                    } while (cursor.MoveToNext());
                }

                cursor.Close();
            }

            return true;
        }

        /// <summary>
        /// Loads setlists ordered by name. Unlike the groups, blank names are not deleted: they are
        /// renamed in memory to "&lt;Blank&gt;1", "&lt;Blank&gt;2" and so on, in query order, while
        /// the rows keep their names.
        /// </summary>
        protected bool ReadSetlists(List<Setlist> setlists) {
            int blankValue = 1;
            using (var cursor = _db.Query("Setlists", new String[] { "Id", "Name", "SortBy", "LastPage", "LastIndex", "Ascending", "DateCreated", "LastModified" }, null, null, null, null, "Name", null)) {
                if (cursor.MoveToFirst()) {
                    do {
                        try {
                            int id = cursor.GetInt(0);
                            String name = cursor.GetString(1);

                            if (String.IsNullOrEmpty(name) || name.Equals(_blank)) {
                                name = _blank + blankValue;
                                blankValue++;
                            }
                            
                            List<int> songs = GetSongsForSetlist(id);

                            // Column 2 (SortBy) is passed to the constructor, and the remaining
                            // columns set page, song index, order and dates.
                            Setlist  setlist      = new Setlist(id, name, songs, _songMapping, cursor.GetInt(2));
                            setlist.LastPage      = cursor.GetInt(3);
                            setlist.LastSong      = cursor.GetInt(4);
                            setlist.Ascending     = cursor.GetInt(5) > 0;
                            setlist.CreationDate  = cursor.GetLong(6);
                            setlist.LastModified  = cursor.GetLong(7);

                            setlists.Add(setlist);
                            _setlistMapping.Put(id, setlist);
                            setlist.GenerateSortableValue();
                        }
                        catch (Exception) {
                        }
                    } while (cursor.MoveToNext());
                }

                return true;
            }
        }

        /// <summary>
        /// Reads the song notes for a setlist.
        /// 
        /// The setlist will not contain the notes by default because unless the user
        /// plays the setlist, it's probably unnecessary.
        /// </summary>
        public bool ReadSetlistNotes(Setlist setlist) {
            // Notes are loaded at most once per setlist. A non-null map, even an empty one, or a
            // setlist that was never stored returns false.
            if (setlist.Id < 0 || setlist.SongNotesMap != null)
                return false;

            // The map is created before the query, so a setlist without notes still counts as
            // loaded.
            setlist.SongNotesMap = new SparseArray<SetlistSongNotes>();

            var cursor = _db.Query("SetlistSongNotes", new String[] { "Id", "SongId", "ShowNotesOnLoad", "DisplayTime", "Notes", "TextSize", "Alignment" }, "SetlistId=?", new String[] { setlist.Id.ToString() }, null, null, null, null);

            if (cursor.MoveToFirst()) {
                do {
                    try {
                        SetlistSongNotes setNotes = new SetlistSongNotes(cursor.GetInt(0), cursor.GetInt(1), setlist.Id, cursor.GetString(4), cursor.GetInt(2) > 0, cursor.GetInt(3), cursor.GetInt(5), cursor.GetInt(6));
                        // Notes are keyed by song id, so a later row for the same song replaces an
                        // earlier one.
                        setlist.SongNotesMap[setNotes.SongId] = setNotes;
                    }
                    catch (Exception e) {
                        _lastError = e.ToString();
                    }
                } while (cursor.MoveToNext());
            }

            cursor.Close();

            return true;
        }
        
        /// <summary>
        /// Same scheme for collections. Null, empty or "&lt;Blank&gt;" titles are deleted with
        /// their CollectionSong rows.
        /// </summary>
        protected bool ReadCollections(List<Collection> collections) {
            List<int> badCollections = null;

            using (var cursor = _db.Query("Collections", null, null, null, null, null, "Name", null)) {
                if (cursor.MoveToFirst()) {
                    do {
                        try {
                            int id = cursor.GetInt(0);

                            String title  = cursor.GetString(1);

                            // Can't have collections without titles
                            if (String.IsNullOrEmpty(title) || title.Equals(_blank)) {
                                if (badCollections == null)
                                    badCollections = new List<int>();

                                badCollections.Add(id);
                                continue;
                            }

                            List<int> songs = GetSongsForCollection(id);

                            Collection collection = new Collection(id, title, songs, _songMapping);
                            collection.SortBy       = cursor.GetInt(2);
                            collection.Ascending    = cursor.GetInt(3) > 0;
                            collection.CreationDate = cursor.GetLong(4);
                            collection.LastModified = cursor.GetLong(5);

                            collections.Add(collection);
                            _collectionMapping.Put(id, collection);
                            collection.GenerateSortableValue();
                        }
                        catch (Exception) {
                        }
                    } while (cursor.MoveToNext());
                }

                if (badCollections != null && badCollections.Count > 0)
                {
                    BeginTransaction();

                    foreach (int id in badCollections)
                        DeleteGroupById(id, "CollectionSong", "CollectionId", "Collections", "Id");

                    EndTransaction(true);
                }

                return true;
            }
        }

        /// <summary>
        /// Loads keys without their songs, removes blank keys, and then joins keys and songs in one
        /// pass over KeySongs. Songs must already be in _songMapping.
        /// </summary>
        protected void ReadKeys(List<Key> keys) {
            List<int> badKeys = null;

            using (var cursor = _db.Query("Key", new String[] { "Id", "Name", "SortBy", "Ascending", "DateCreated", "LastModified" }, null, null, null, null, "Name", null)) {
                if (cursor.MoveToFirst()) {
                    do {
                        try {
                            int id = cursor.GetInt(0);
                            String name = cursor.GetString(1);

                            if (name != null) {
                                // Can't have names
                                if (name.Length == 0 || name.Equals(_blank)) {
                                    if (badKeys == null)
                                        badKeys = new List<int>();

                                    badKeys.Add(id);
                                    continue;
                                }

                                // Keys are built without song ids; the join at the end fills both
                                // sides.
                                Key key = new Key(id, name);
                                key.SortBy       = cursor.GetInt(2);
                                key.Ascending    = cursor.GetInt(3) > 0;
                                key.CreationDate = cursor.GetLong(4);
                                key.LastModified = cursor.GetLong(5);

                                keys.Add(key);
                                _keyMapping.Put(id, key);
                            }
                        }
                        catch (Exception) {
                        }
                    } while (cursor.MoveToNext());
                }
            }

            // Blank keys are deleted before the join, so their link rows are gone and cannot
            // match.
            if (badKeys != null && badKeys.Count > 0) {
                BeginTransaction();

                foreach (int id in badKeys)
                    DeleteGroupById(id, "KeySongs", "KeyId", "Key", "Id");

                EndTransaction(true);
            }

            // Now we apply all the songs to keys at the end
            // because we can't do it any other way
            using (var cursor = _db.Query("KeySongs", new String[] { "KeyId", "SongId" }, null, null, null, null, "Id", null)) {
                if (cursor.MoveToFirst()) {
                    do {
                        try {
                            int keyId  = cursor.GetInt(0);
                            int songId = cursor.GetInt(1);

                            var key  = _keyMapping.Get(keyId);
                            var song = _songMapping.Get(songId);

                            // A link row is applied only if both the key and the song are mapped.
                            // The key gets the song and the song gets the key.
                            if (key != null && song != null) {
                                key.AddSong(song);
                                song.AddKey(key);
                            }
                        }
                        catch (Exception) {
                        }
                    } while (cursor.MoveToNext());
                }
            }
        }

        /// <summary>
        /// Same scheme as the other groups, for years ordered by name. Null names are skipped,
        /// empty or "&lt;Blank&gt;" names are deleted.
        /// </summary>
        protected void ReadYears(List<Year> years) {
            List<int> badYears = null;

            using (var cursor = _db.Query("Years", new String[] { "Id", "Name", "SortBy", "Ascending", "DateCreated", "LastModified" }, null, null, null, null, "Name", null)) {
                if (cursor.MoveToFirst()) {
                    do {
                        try {
                            int id = cursor.GetInt(0);
                            String name = cursor.GetString(1);

                            if (name != null) {
                                // Can't have names
                                if (name.Length == 0 || name.Equals(_blank)) {
                                    if (badYears == null)
                                        badYears = new List<int>();

                                    badYears.Add(id);
                                    continue;
                                }

                                List<int> songs = GetSongsForYear(id);

                                Year year = new Year(id, name, songs, _songMapping);
                                year.SortBy = cursor.GetInt(2);
                                year.Ascending = cursor.GetInt(3) > 0;
                                year.CreationDate = cursor.GetLong(4);
                                year.LastModified = cursor.GetLong(5);

                                years.Add(year);
                                _yearMapping.Put(id, year);
                                year.GenerateSortableValue();
                            }
                        }
                        catch (Exception) {
                        }
                    } while (cursor.MoveToNext());
                }
            }

            if (badYears != null && badYears.Count > 0) {
                BeginTransaction();

                foreach (int id in badYears)
                    DeleteGroupById(id, "YearsSongs", "YearId", "Years", "Id");

                EndTransaction(true);
            }
        }

        /// <summary>
        /// Same scheme for signatures ordered by name. Null names are skipped, empty or
        /// "&lt;Blank&gt;" names are deleted with their links.
        /// </summary>
        protected void ReadSignatures(List<Signature> sigs) {
            List<int> badSigs = null;

            using (var cursor = _db.Query("Signature", new String[] { "Id", "Name", "SortBy", "Ascending", "DateCreated", "LastModified" }, null, null, null, null, "Name", null)) {
                if (cursor.MoveToFirst()) {
                    do {
                        try {
                            int id = cursor.GetInt(0);
                            String name = cursor.GetString(1);

                            if (name != null) {
                                // Can't have names
                                if (name.Length == 0 || name.Equals(_blank)) {
                                    if (badSigs == null)
                                        badSigs = new List<int>();

                                    badSigs.Add(id);
                                    continue;
                                }

                                List<int> songs = GetSongsForSignature(id);

                                Signature sig = new Signature(id, name, songs, _songMapping);
                                sig.SortBy = cursor.GetInt(2);
                                sig.Ascending = cursor.GetInt(3) > 0;
                                sig.CreationDate = cursor.GetLong(4);
                                sig.LastModified = cursor.GetLong(5);

                                sigs.Add(sig);
                                _signatureMapping.Put(id, sig);
                                sig.GenerateSortableValue();
                            }
                        }
                        catch (Exception) {
                        }
                    } while (cursor.MoveToNext());
                }
            }

            if (badSigs != null && badSigs.Count > 0) {
                BeginTransaction();

                foreach (int id in badSigs)
                    DeleteGroupById(id, "SignatureSongs", "SignatureId", "Signature", "Id");

                EndTransaction(true);
            }
        }

        protected List<int> GetSongsForAlbum(int albumId) {
            // Albums are linked to songs through the BookSongs table with its BookId column.
            return GetObjectsInGroup(albumId, "BookSongs", "SongId", "BookId", "Id");
        }

        protected List<int> GetSongsForArtist(int artistId) {
            return GetObjectsInGroup(artistId, "ArtistsSongs", "SongId", "ArtistId", "Id");
        }

        protected List<int> GetSongsForGenre(int genreId) {
            return GetObjectsInGroup(genreId, "GenresSongs", "SongId", "GenreId", "Id");
        }

        protected List<int> GetSongsForSourceType(int sourceTypeId) {
            return GetObjectsInGroup(sourceTypeId, "SourceTypeSongs", "SongId", "SourceTypeId", "Id");
        }

        protected List<int> GetSongsForCustomGroup(int groupId) {
            return GetObjectsInGroup(groupId, "CustomGroupSongs", "SongId", "GroupId", "Id");
        }

        protected List<int> GetSongsForComposer(int composerId) {
            return GetObjectsInGroup(composerId, "ComposerSongs", "SongId", "ComposerId", "Id");
        }

        protected List<int> GetSongsForSetlist(int setlistId) {
            // Setlist links are ordered by their row Id, so the songs come back in insertion
            // order.
            return GetObjectsInGroup(setlistId, "SetlistSong", "SongId", "SetlistId", "Id");
        }

        protected List<int> GetSongsForCollection(int collectionId) {
            return GetObjectsInGroup(collectionId, "CollectionSong", "SongId", "CollectionId", "Id");
        }

        protected List<int> GetSongsForKey(int keyId) {
            return GetObjectsInGroup(keyId, "KeySongs", "SongId", "KeyId", "Id");
        }

        protected List<int> GetSongsForYear(int yearId) {
            return GetObjectsInGroup(yearId, "YearsSongs", "SongId", "YearId", "Id");
        }

        protected List<int> GetSongsForSignature(int sigId) {
            return GetObjectsInGroup(sigId, "SignatureSongs", "SongId", "SignatureId", "Id");
        }

        /// <summary>
        /// Returns the object ids linked to one group, ordered by the given column. An empty list
        /// means no links.
        /// </summary>
        protected List<int> GetObjectsInGroup(int groupId, String tableName, String objectIdFieldName, String groupIdFieldName, String groupIdName) {
            var cursor = _db.Query(tableName, new String[] { objectIdFieldName }, groupIdFieldName + " = ?", new String[] { groupId.ToString() }, null, null, groupIdName, null);
            List<int> songs = new List<int>();

            if (cursor.MoveToFirst()) {
                int num = 0;

                do{
                    songs.Add(cursor.GetInt(0));
                    num++;
                } while (cursor.MoveToNext());
            }

            cursor.Close();

            return songs;
        }

        public List<SourceType> GetSourceTypesForSong(Song song) {
            // The source types of one song, resolved through _sourceMapping.
            return GetObjectsForSong(song, _sourceMapping, "SourceTypeSongs", "SourceTypeId", "SongId");
        }

        public List<Artist> GetArtistsForSong(Song song) {
            return GetObjectsForSong(song, _artistMapping, "ArtistsSongs", "ArtistId", "SongId");
        }

        public List<Album> GetAlbumsForSong(Song song) {
            return GetObjectsForSong(song, _albumMapping, "BookSongs", "BookId", "SongId");
        }

        public List<Genre> GetGenresForSong(Song song) {
            return GetObjectsForSong(song, _genreMapping, "GenresSongs", "GenreId", "SongId");
        }

        public List<CustomGroup> GetCustomGroupsForSong(Song song) {
            return GetObjectsForSong(song, _customMapping, "CustomGroupSongs", "GroupId", "SongId");
        }

        public List<Composer> GetComposersForSong(Song song) {
            return GetObjectsForSong(song, _composerMapping, "ComposerSongs", "ComposerId", "SongId");
        }

        public List<Key> GetKeysForSong(Song song) {
            return GetObjectsForSong(song, _keyMapping, "KeySongs", "KeyId", "SongId");
        }

        public List<Year> GetYearsForSong(Song song) {
            return GetObjectsForSong(song, _yearMapping, "YearsSongs", "YearId", "SongId");
        }

        public List<Signature> GetSignaturesForSong(Song song) {
            return GetObjectsForSong(song, _signatureMapping, "SignatureSongs", "SignatureId", "SongId");
        }

        public List<Setlist> GetSetlistsForSong(Song song) {
            // Setlists come from the SetlistSong table. RemoveSong depends on this lookup before
            // it deletes those rows.
            return GetObjectsForSong(song, _setlistMapping, "SetlistSong", "SetlistId", "SongId");
        }

        public List<Collection> GetCollectionsForSong(Song song) {
            return GetObjectsForSong(song, _collectionMapping, "CollectionSong", "CollectionId", "SongId");
        }

        /// <summary>
        /// Resolves a song's link rows to mapped objects. Ids missing from the map are dropped and
        /// duplicates collapse in the HashSet, so the order of the result is not defined.
        /// </summary>
        public List<T> GetObjectsForSong<T>(Song song, SparseArray<T> map, String tableName, String objectIdFieldName, String songIdFieldName) {
            List<T> retVal = new List<T>();
            HashSet<T> group = new HashSet<T>();
            Cursor cursor = null;

            try {
                cursor = _db.Query(tableName, new String[] { objectIdFieldName }, songIdFieldName + " = ?", new String[] { song.Id.ToString() }, null, null, null, null);

                if (cursor.MoveToFirst()) {
                    do {
                        var obj = map.Get(cursor.GetInt(0));

                        if (obj != null)
                            group.Add(obj);
                    } while (cursor.MoveToNext());
                }
            }
            catch (Exception) {
            }

            if (cursor != null)
                cursor.Close();

            retVal.AddRange(group);

            return retVal;
        }

        /// <summary>
        /// Deletes a song and all its dependent rows, and removes it from its groups and setlists
        /// in memory. It opens no transaction itself, so rows already deleted before an exception
        /// stay deleted unless a caller's transaction undoes them.
        /// </summary>
        protected bool RemoveSong(Song song) {
            if (song == null)
                return false;

            Song originalSong = new Song();
            // A shallow snapshot taken before anything changes, so the catch can restore the
            // song's fields.
            originalSong.Clone(song, false);

            try {
                String[] param = { song.Id.ToString() };

                // Delete all references to the song in the tables
                DeleteSongAnnotations(song, param, true);
                _db.Delete("Recent", "Song = ?", param);
                _db.Delete("Files", "SongId = ?", param);
                _db.Delete("TextDisplaySettings", "SongId = ?", param);
                _db.Delete("ZoomPerPage", "SongId = ?", param);
                _db.Delete("Tempos", "SongId = ?", param);
                _db.Delete("Crop", "SongId = ?", param);
                _db.Delete("HalfPagePos", "SongId = ?", param);
                _db.Delete("AutoScroll", "SongId = ?", param);
                _db.Delete("MetronomeSettings", "SongId = ?", param);
                _db.Delete("MetronomeBeatsPerPage", "SongId = ?", param);
                _db.Delete("AudioFiles", "SongId = ?", param);
                _db.Delete("Bookmarks", "SongId = ?", param);
                _db.Delete("Links", "SongId = ?", param);
                _db.Delete("SetlistSongNotes", "SongId = ?", param);
                _db.Delete("SongNotes", "SongId = ?", param);
                _db.Delete("SongDisplaySettings", "SongId = ?", param);

                // All the relationship tables
                var currentTime = TimeUtils.GetCurrentTimeAsMillis();

                if (song.Collections != null) {
                    foreach (Collection collection in song.Collections) {
                        collection.Songs.Remove(song);
                        // The delete removes all of the song's links of this kind on the first
                        // pass, so later iterations of the same loop delete nothing.
                        _db.Delete("CollectionSong", "SongId = ?", param);

                        collection.LastModified = currentTime;
                        // false keeps the shared timestamp set just above instead of stamping each
                        // group with a new time.
                        UpdateLastModified(collection, false);
                    }
                }

                if (song.Albums != null) {
                    foreach (Album album in song.Albums) {
                        album.Songs.Remove(song);
                        _db.Delete("BookSongs", "SongId = ?", param);

                        album.LastModified = currentTime;
                        UpdateLastModified(album, false);
                    }
                }

                if (song.Artists != null) {
                    foreach (Artist artist in song.Artists) {
                        artist.Songs.Remove(song);
                        _db.Delete("ArtistsSongs", "SongId = ?", param);

                        artist.LastModified = currentTime;
                        UpdateLastModified(artist, false);
                    }
                }

                if (song.Genres != null) {
                    foreach (Genre genre in song.Genres) {
                        genre.Songs.Remove(song);
                        _db.Delete("GenresSongs", "SongId = ?", param);

                        genre.LastModified = currentTime;
                        UpdateLastModified(genre, false);
                    }
                }

                if (song.CustomGroups != null) {
                    foreach (CustomGroup group in song.CustomGroups) {
                        group.Songs.Remove(song);
                        _db.Delete("CustomGroupSongs", "SongId = ?", param);

                        group.LastModified = currentTime;
                        UpdateLastModified(group, false);
                    }
                }

                if (song.Composers != null) {
                    foreach (Composer composer in song.Composers) {
                        composer.Songs.Remove(song);
                        _db.Delete("ComposerSongs", "SongId = ?", param);

                        composer.LastModified = currentTime;
                        UpdateLastModified(composer, false);
                    }
                }

                if (song.SourceTypes != null) {
                    foreach (SourceType sourceType in song.SourceTypes) {
                        sourceType.Songs.Remove(song);
                        _db.Delete("SourceTypeSongs", "SongId = ?", param);

                        sourceType.LastModified = currentTime;
                        UpdateLastModified(sourceType, false);
                    }
                }

                if (song.Keys != null) {
                    foreach (Key key in song.Keys) {
                        key.Songs.Remove(song);
                        _db.Delete("KeySongs", "SongId = ?", param);

                        key.LastModified = currentTime;
                        UpdateLastModified(key, false);
                    }
                }

                if (song.Years != null) {
                    foreach (Year year in song.Years) {
                        year.Songs.Remove(song);
                        _db.Delete("YearsSongs", "SongId = ?", param);

                        year.LastModified = currentTime;
                        UpdateLastModified(year, false);
                    }
                }

                if (song.Signatures != null) {
                    foreach (Signature sig in song.Signatures) {
                        sig.Songs.Remove(song);
                        _db.Delete("SignatureSongs", "SongId = ?", param);

                        sig.LastModified = currentTime;
                        UpdateLastModified(sig, false);
                    }
                }

                // Update the setlist objects as well. If setlist SongNotes has been loaded, updated them as well
                var setlists = GetSetlistsForSong(song);

                foreach (var setlist in setlists) {
                    // Repeats until nothing is left, so a song that appears in a setlist several
                    // times is removed every time.
                    while (setlist.RemoveSong(song)) {/* Do Nothing */ }

                    if (setlist.SongNotesMap != null)
                        setlist.SongNotesMap.Remove(song.Id);

                    _db.Delete("SetlistSong", "SongId = ?", param);
                    setlist.LastModified = currentTime;
                    UpdateLastModified(setlist, false);
                }

                // Finally remove the song
                _db.Delete("Songs", "Id = ?", param);

                return true;
            }
            catch (Exception) {
                // Try restore the song
                song.Clone(originalSong, false);

                CheckAddSong(song.Collections, song);
                CheckAddSong(song.Albums, song);
                CheckAddSong(song.Artists, song);
                CheckAddSong(song.Genres, song);
                CheckAddSong(song.CustomGroups, song);
                CheckAddSong(song.Composers, song);
                CheckAddSong(song.SourceTypes, song);
                CheckAddSong(song.Keys, song);
                CheckAddSong(song.Years, song);
                CheckAddSong(song.Signatures, song);
            }

            return false;
        }

        /// <summary>
        /// Adds the song back only to groups that don't list it, so restoring twice doesn't
        /// duplicate it. A null array is skipped.
        /// </summary>
        private void CheckAddSong<T>(T[] list, Song song) where T : SongGroup {
            if (list != null) {
                foreach (var obj in list) {
                    if (!obj.Songs.Contains(song)) obj.Songs.Add(song);
                }
            }
        }

        /// <summary>
        /// Removes all base rows of the song, then the detail rows, using the annotations held on
        /// its pages. When the caller is not in a transaction, one is opened and committed here.
        /// </summary>
        public void DeleteSongAnnotations(Song song, String[] strId, bool inTransaction) {
            if (!inTransaction)
                _db.BeginTransaction();

            try {
                _db.Delete("AnnotationsBase", "SongId = ?", strId);

                // The detail rows are found through the in-memory annotations, so annotations not
                // loaded into song.Pages leave their detail rows behind. deleteBase is false
                // because the base rows were already deleted by song id.
                foreach (PageInfo pageInfo in song.Pages) {
                    if (pageInfo.Annotations != null)
                        DeleteAnnotations(pageInfo.Annotations, false);
                }
            }
            catch (Exception e) {
                _lastError = e.ToString();
            }

            // An owned transaction is committed even if the exception was swallowed, so whatever
            // was deleted before it stays deleted.
            if (!inTransaction && _db.InTransaction()) {
                _db.SetTransactionSuccessful();
                _db.EndTransaction();
            }
        }

        /// <summary>
        /// Deletes all annotations in the AnnotationList
        ///
        /// The object is an AnnotationList because the page # is sometimes unclear and an index instead of clear page number is given
        /// </summary>
        public bool DeleteAnnotations(AnnotationLayerList objList) {
            // Null returns false. An empty list returns true without a transaction. Otherwise the
            // annotations and layers are deleted in one transaction, and any exception undoes them
            // all.
            if (objList == null)
                return false;

            if (objList.Count == 0)
                return true;

            bool retVal = false;
            _db.BeginTransaction();

            try {
                DeleteAnnotations(objList, true);
                _db.SetTransactionSuccessful();
                retVal = true;
            }
            catch (Exception) {

            }

            _db.EndTransaction();
            return retVal;
        }

        /// <summary>
        /// Deletes annotation details by base id. It doesn't touch layers, and deletes the base
        /// rows only when deleteBase is true.
        /// </summary>
        public void DeleteAnnotations(List<int> baseIds, bool deleteBase) {
            // One array is reused for every id, so each delete binds the current id.
            String[] strId = new string [] { "" };
            foreach (int baseId in baseIds) {
                strId[0] = baseId.ToString();
                _db.Delete("AnnotationPoints", "AnnotationId = ?", strId);
                _db.Delete("DrawAnnotations", "BaseId = ?", strId);
                _db.Delete("StampAnnotations", "BaseId = ?", strId);
                _db.Delete("TextboxAnnotations", "BaseId = ?", strId);
                if (deleteBase) _db.Delete("AnnotationsBase", "Id = ?", strId);
            }
        }

        /// <summary>
        /// Deletes the rows of every annotation in every layer, keyed by its BaseId, then the
        /// layers themselves. The points table is keyed by AnnotationId, which holds the base id.
        /// </summary>
        public void DeleteAnnotations(AnnotationLayerList objList, bool deleteBase) {
            String[] strId = new string[] { "" };
            foreach (var layer in objList.Layers) {
                foreach (Annotation anno in layer.Annotations) {
                    strId[0] = anno.BaseId.ToString();
                    _db.Delete("AnnotationPoints", "AnnotationId = ?", strId);
                    _db.Delete("DrawAnnotations", "BaseId = ?", strId);
                    _db.Delete("StampAnnotations", "BaseId = ?", strId);
                    _db.Delete("TextboxAnnotations", "BaseId = ?", strId);
                    if (deleteBase) _db.Delete("AnnotationsBase", "Id = ?", strId);
                }
            }

            DeleteAnnotationLayers(objList);
        }

        /// <summary>
        /// Only layers with a stored id are deleted; default layers with Id -1 are skipped.
        /// </summary>
        public void DeleteAnnotationLayers(AnnotationLayerList layers) {
            String[] strId = new string[] { "" };
            foreach (var layer in layers.Layers) {
                if (layer.Id >= 0) {
                    strId[0] = layer.Id.ToString();

                    _db.Delete("Layers", "Id = ?", strId);
                }
            }
        }

        /// <summary>
        /// Adds the BookDir at the front of the specified path if necessary
        /// </summary>
        public String AddStorageDirToPath(String path) {
            // Turns a stored relative path into an absolute one under StorageDir. Empty paths and
            // paths that are already absolute are returned unchanged, and so is every path when
            // AdjustRelativePaths is false.
            if (path.Length == 0)
                return path;

            if (AdjustRelativePaths == true) {
                var storageDir = StorageDir;

                // The separator style follows StorageDir. A '/'-style directory prefixes any path
                // not starting with '/'.
                if (storageDir[0] == '/') {
                    if (path[0] != '/')
                        path = storageDir + path;
                }
                else {
                    // A backslash-style directory prefixes paths that CommonUtils.PathIsRooted
                    // reports as not rooted, and converts their slashes. For example, "pdf/a.pdf"
                    // with "C:\Sheets\" gives "C:\Sheets\pdf\a.pdf".
                    if (!CommonUtils.PathIsRooted(path))
                        path = storageDir + path.Replace('/', '\\');
                }

                return path;
            }

            return path;
        }

        /// <summary>
        /// Removes the BookDir from the front of the specified path if necessary
        /// </summary>
        public String RemoveStorageDirFromPath(String path) {
            // Turns an absolute path under StorageDir into a stored relative path, the reverse of
            // AddStorageDirToPath. Empty paths, and every path when AdjustRelativePaths is false,
            // are returned unchanged.
            if (path.Length == 0)
                return path;

            if (AdjustRelativePaths == true) {
                int oldLen;
                var storageDir = StorageDir;

                if (storageDir[0] == '/') {
                    // Replace removes every occurrence of the directory text, not only a leading
                    // one. The comparison is case-sensitive.
                    if (path[0] == '/')
                        path = path.Replace(storageDir, "");
                }
                else {                    
                    // Only rooted paths are changed. For example, "C:\Sheets\pdf\a.pdf" with
                    // "C:\Sheets\" becomes "pdf\a.pdf" and then "pdf/a.pdf".
                    if (CommonUtils.PathIsRooted(path)) {
                        oldLen = path.Length;
                        path = path.Replace(storageDir, "");

                        // Slashes are converted only when the directory was found. A path outside
                        // StorageDir stays absolute and keeps its backslashes.
                        if (path.Length != oldLen)
                            path = path.Replace('\\', '/'); // Replace the windows directory slashes with Android ones
                    }
                }

                return path;
            }

            return path;
        }

        /// <summary>
        /// Updates file.NumOfSourceFilePages column
        /// </summary>
        public bool UpdateNumPagesInFile(SongFile file) {
            // Writes the source file page count for the file's row. Any non-negative update count,
            // zero included, is reported as success.
            try {
                ContentValues values = new ContentValues();

                values.Put("SourceFilePageCount", file.NumOfSourceFilePages);
                return _db.Update("Files", values, "Id = ?", new string[] { file.Id.ToString() }) >= 0;
            }
            catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Writes only the hash. Zero updated rows still counts as success.
        /// </summary>
        public bool UpdateFileHash(SongFile file) {
            try {
                ContentValues values = new ContentValues();

                values.Put("FileHash", file.Hash);
                return _db.Update("Files", values, "Id = ?", new string[] { file.Id.ToString() }) >= 0;
            }
            catch (Exception) {
                return false;
            }
        }

        public bool UpdateFileHashAndLastModified(SongFile file, long length, long lastModified) {
            try {
                // The object's size and time are set before the Id check, so they change even when
                // nothing is written.
                file.FileSize     = length;
                file.LastModified = lastModified;

                // A file without a stored row returns false after updating only the in-memory
                // fields.
                if (file.Id < 0)
                    return false;

                ContentValues values = new ContentValues();

                values.Put("FileHash", file.Hash);
                values.Put("FileSize", length);
                values.Put("LastModified", lastModified);

                return _db.Update("Files", values, "Id = ?", new string[] { file.Id.ToString() }) >= 0;
            }
            catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Updates the path of the file in the DB
        /// </summary>
        public bool UpdateFilePath(SongFile file) {
            // Stores the file's Path relative to StorageDir. No try block here, so an exception
            // reaches the caller.
            ContentValues values = new ContentValues();
            values.Put("Path", RemoveStorageDirFromPath(file.Path));
            return _db.Update("Files", values, "Id = ?", new string[] { file.Id.ToString() }) >= 0;
        }

        /// <summary>
        /// Updates the path of the audio file in the DB
        /// </summary>
        public bool UpdateAudioFilePath(AudioFile file) {
            // Same as UpdateFilePath, for the File column of AudioFiles.
            ContentValues values = new ContentValues();
            values.Put("File", RemoveStorageDirFromPath(file.Path));
            return _db.Update("AudioFiles", values, "Id = ?", new string[] { file.Id.ToString() }) >= 0;
        }

        /// <summary>
        /// Updates the AudioFileHash column
        /// </summary>
        public bool UpdateAudioFileHash(AudioFile file) {
            // Writes only the audio hash. Zero updated rows still counts as success.
            try {
                ContentValues values = new ContentValues();

                values.Put("AudioFileHash", file.Hash);
                return _db.Update("AudioFiles", values, "Id = ?", new string[] { file.Id.ToString() }) >= 0;
            }
            catch (Exception) {
                return false;
            }
        }

        public bool UpdateAudioFileHashAndLastModified(AudioFile file, long length, long lastModified) {
            try {
                // As with song files, the object is updated even when the file has no row yet.
                file.FileSize     = length;
                file.LastModified = lastModified;

                if (file.Id < 0)
                    return false;

                ContentValues values = new ContentValues();

                values.Put("AudioFileHash", file.Hash);
                values.Put("FileSize", length);
                values.Put("LastModified", lastModified);

                return _db.Update("AudioFiles", values, "Id = ?", new string[] { file.Id.ToString() }) >= 0;
            }
            catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Updates the paths of the files in the DB
        /// </summary>
        public bool UpdateFilePathsForSong(List<String> files, List<int> fileIds) {
            // files and fileIds are parallel lists: entry i of files is written to the row
            // fileIds[i], so fileIds needs at least as many entries. No transaction is opened.
            var numFiles = files.Count();
            ContentValues values = new ContentValues();
            bool success = true;

            for (int i = 0; i < numFiles; i++) {
                var path = files[i];
                File file = new File(path);

                values.Put("Path", RemoveStorageDirFromPath(path));
                // The modification time is read from the file at the new path, so the row matches
                // the file as it is now.
                values.Put("LastModified", file.LastModified);
                // The result is combined with &=, so one failed update makes the whole result
                // false, while the other updates still run.
                success &= _db.Update("Files", values, "Id = ?", new string[] { fileIds[i].ToString() }) >= 0;
            }

            return success;
        }

        /// <summary>
        /// Gets all the audio file paths of the song and fills fileIds with their ids
        /// </summary>
        public List<String> GetAudioFilesForSong(Song song, List<int> fileIds) {
            // fileIds is cleared first and then filled in the same order as the returned paths, so
            // the two lists stay parallel.
            fileIds.Clear();
            List<String> files = new List<String>();

            // A missing database or a null song gives an empty path list and an empty id list.
            if (_db == null || song == null)
                return files;

            // Ordered by Id, so the lists can be handed straight to UpdateAudioFilePathsForSong
            // after the paths are changed.
            Cursor cursor = _db.Query("AudioFiles", new string[] { "File", "Id" }, "SongId = ?", new string[] { song.Id.ToString() }, null, null, "Id", null);

            if (cursor.MoveToFirst()) {
                do {
                    try {
                        files.Add(AddStorageDirToPath(cursor.GetString(0)));
                        fileIds.Add(cursor.GetInt(1));
                    }
                    catch (Exception) {

                    }
                } while (cursor.MoveToNext());
            }

            cursor.Close();

            return files;
        }

        /// <summary>
        /// Updates the paths of the audio files in the DB
        /// </summary>
        public bool UpdateAudioFilePathsForSong(List<String> files, List<int> fileIds) {
            var numFiles = files.Count();
            ContentValues values = new ContentValues();
            bool success = true;

            // Same parallel-list scheme as UpdateFilePathsForSong. Here values is cleared on each
            // pass, though every key is overwritten anyway.
            for (int i = 0; i < numFiles; i++) {
                var path = files[i];
                File file = new File(path);

                values.Clear();
                values.Put("File", RemoveStorageDirFromPath(path));
                values.Put("LastModified", file.LastModified);
                success &= _db.Update("AudioFiles", values, "Id = ?", new string[] { fileIds[i].ToString() }) >= 0;
            }

            return success;
        }

        /// <summary>
        /// This method finds a book instance in the DB with the specified type
        /// 
        /// This is particularly useful for not adding two objects with the same name to the database
        /// </summary>
        public SongGroup FindGroup<T>(DbColumnList dbList, String value, SparseArray<T> map) where T : SongGroup {
            // Looks up an existing group by name and returns the mapped object for the first
            // matching row. It returns null when nothing matches, when the id isn't mapped, or on
            // an exception.
            SongGroup retVal = null;
            Cursor cursor  = null;

            try {
                // SQLite's LIKE ignores case for ASCII letters and treats % and _ as wildcards, so
                // "rock" finds "Rock" and a value containing % can match other names.
                cursor = _db.Query(dbList.GROUP_TABLE, new String[] { dbList.GROUP_ID }, dbList.GROUP_VALUE + " LIKE ?", new String[] { value }, null, null, null, null);
                if (cursor.MoveToFirst()) {
                    int id = cursor.GetInt(0);
                    retVal = map.Get(id);
                }
            }
            catch (Exception) {

            }

            if (cursor != null)
                cursor.Close();

            return retVal;
        }

        /// <summary>
        /// Inserts a new bookmark for the song and stores the new row id on it. Null bookmark or
        /// song returns false.
        /// </summary>
        public bool AddBookmark(Song song, Bookmark bookmark) {
            if (bookmark == null || song == null)
                return false;

            bookmark.ParentSong = song;

            var currentTime = TimeUtils.GetCurrentTimeAsMillis();
            // Both dates are overwritten with the current time, even if the bookmark already had
            // them.
            bookmark.CreationDate = currentTime;
            bookmark.LastModified = currentTime;

            ContentValues values = new ContentValues();
            values.Put("SongId", song.Id);
            values.Put("Name", bookmark.Name);
            values.Put("PageNum", bookmark.PageNum);
            values.Put("ShowInLibrary", bookmark.ShowInLibrary ? 1 : 0);
            values.Put("DateCreated", bookmark.CreationDate);
            values.Put("LastModified", bookmark.LastModified);
            bookmark.Id = (int)_db.Insert("Bookmarks", null, values);

            return bookmark.Id >= 0;
        }

        /// <summary>
        /// Deletes one bookmark row and clears the page reference, both in the mapped library song
        /// and in the caller's song when that is a different object. A null bookmark returns false.
        /// </summary>
        public bool RemoveBookmark(Song song, Bookmark bookmark) {
            if (bookmark != null) {
                int count = _db.Delete("Bookmarks", "Id = ?", new string[] { bookmark.Id.ToString() });

                if (count > 0 && song != null) {
                    // Due to restricitons where data gets cached in high up objects in the library
                    // we need to make sure we remove all references to the page bookmark here
                    // So we grab the song manually and remove all page bookmarks there.

                    var libSong = _songMapping.Get(song.Id);

                    if (libSong != null) {
                        PageInfo libPage = libSong.GetPageInfo(bookmark.PageNum);

                        if (libPage != null)
                            libPage.Bookmark = null;
                    }

                    // Sometimes we'll also get a copy instead of the actual song object (if the song was loaded outside the library)
                    // but in the above case it would be a copy instead of the main song in the library
                    // So we check both songs for the page and if they weren't the same then we remove it from them both

                    if (!ReferenceEquals(song, libSong)) { // Check if these it's necessary to remove from both
                        // The bookmark's PageNum is used as the absolute page to find.
                        PageInfo libPage = song.GetPageInfo(bookmark.PageNum);

                        if (libPage != null)
                            libPage.Bookmark = null;
                    }
               }

                // True only when exactly one row was deleted.
                return count == 1;
            }

            return false;
        }

        /// <summary>
        /// Rewrites name, page, library flag and a fresh LastModified. CreationDate is not written,
        /// and the result is true only if exactly one row matched.
        /// </summary>
        public bool UpdateBookmark(Song song, Bookmark bookmark) {
            ContentValues values = new ContentValues();
            bookmark.LastModified = TimeUtils.GetCurrentTimeAsMillis();

            values.Put("SongId", song.Id);
            values.Put("Name", bookmark.Name);
            values.Put("PageNum", bookmark.PageNum);
            values.Put("ShowInLibrary", bookmark.ShowInLibrary ? 1 : 0);
            values.Put("LastModified", bookmark.LastModified);

            return _db.Update("Bookmarks", values, "Id = ?", new string[] { bookmark.Id.ToString() }) == 1;
        }

        /// <summary>
        /// Adds a Link to the database
        /// </summary>
        public bool AddLink(Link newLink) {
            // Owner must be set, because its id is the SongId of the row. The new row id is stored
            // on the link, even when it is negative.
            ContentValues values = new ContentValues();
            values.Put("SongId",     newLink.Owner.Id);
            values.Put("StartPage",  newLink.StartPage);
            values.Put("StartPointX", newLink.StartX);
            values.Put("StartPointY", newLink.StartY);
            values.Put("EndPage",     newLink.EndPage);
            values.Put("EndPointX",   newLink.EndX);
            values.Put("EndPointY",   newLink.EndY);
            values.Put("ZoomXStart",  newLink.StartZoomX);
            values.Put("ZoomYStart", newLink.StartZoomY);
            values.Put("ZoomXEnd", newLink.EndZoomX);
            values.Put("ZoomYEnd", newLink.EndZoomY);
            values.Put("Radius", newLink.Radius);
            values.Put("Version", newLink.Version);

            int id = (int)_db.Insert("Links", null, values);
            newLink.Id = id;

            return id >= 0;
        }

        /// <summary>
        /// Remove's a link from a song
        /// </summary>
        public bool RemoveLink(Link link) {
            // Links never stored, with a negative Id, and null links return false without a query.
            if (link == null || link.Id < 0)
                return false;

            return _db.Delete("Links", "Id = ?", new string[] { link.Id.ToString() }) == 1;
        }

        /// <summary>
        /// Adds all the songs links
        /// </summary>
        public bool UpdateLinks(Song song) {
            // Replaces every link row of the song with the current in-memory list, in one
            // transaction. Each link receives a new row id.
            try {
                _db.BeginTransaction();

                _db.Delete("Links", "SongId = ?", new string[] { song.Id.ToString() });

                foreach (Link link in song.Links) {
                    AddLink(link);
                }

                // The song's LastModified is updated inside the same transaction, so it is undone
                // together with the links if something fails.
                UpdateLastModified(song);

                _db.SetTransactionSuccessful();
                _db.EndTransaction();
                return true;
            }
            catch (Exception) {
                // Ending without success undoes the delete and the inserts, so the old links
                // remain.
                if (_db.InTransaction())
                    _db.EndTransaction();
            }

            return false;
        }

        /// <summary>
        /// Updates the link radius
        /// </summary>
        public bool UpdateLinkRadius(Link link) {
            // Writes only the radius. On success it also updates the owner song's LastModified.
            if (link == null || link.Id < 0)
                return false;

            ContentValues values = new ContentValues();
            values.Put("Radius", link.Radius);

            bool success = _db.Update("Links", values, "Id = ?", new string[] { link.Id.ToString() }) > 0;

            if (success && link.Owner != null)
                UpdateLastModified(link.Owner);

            return success;
        }

        /// <summary>
        /// Updates every link of every song in the setlist in one transaction. A song in the
        /// setlist more than once is processed each time, and each successful link update writes
        /// its song's LastModified again.
        /// </summary>
        public bool UpdateSetlistLinkRadius(Setlist setlist) {
            if (setlist == null)
                return false;

            _db.BeginTransaction();

            foreach (var song in setlist.Songs) {
                foreach (var link in song.Links) {
                    UpdateLinkRadius(link);
                }
            }

            // Committed whatever the individual updates returned; the method always reports true
            // for a non-null setlist.
            _db.SetTransactionSuccessful();
            _db.EndTransaction();

            return true;
        }

        /// <summary>
        /// Saves the song's notes: empty text deletes the stored row and clears song.Notes;
        /// otherwise the row is updated by Id, or inserted when there is no Id or the update
        /// matched no row. Null notes return false.
        /// </summary>
        public bool SetSongNotes(Song song) {
            if (song.Notes == null)
                return false;

            // Don't add empty notes
            if (song.Notes.Notes.Length == 0) {
                if (song.Notes.Id >= 0)
                    _db.Delete("SongNotes", "Id = ?", new string[] { song.Notes.Id.ToString() });

                // The notes object is dropped even if it had no stored row, and the method reports
                // true.
                song.Notes = null;
                return true;
            }

            // Values are built outside the try block, so an exception while reading the notes
            // reaches the caller.
            ContentValues values = new ContentValues();
            values.Put("ShowNotesOnLoad", song.Notes.ShowOnLoad ? 1 : 0);
            values.Put("DisplayTime", song.Notes.DisplayTime);
            values.Put("Notes", song.Notes.Notes);
            values.Put("TextSize", song.Notes.TextSize);
            values.Put("Alignment", song.Notes.TextAlignment);
            values.Put("SongId", song.Id);

            try {
                if (song.Notes.Id >= 0) {
                    // An update that matches no row falls through to an insert, so notes whose row
                    // was deleted get a new one.
                    if (_db.Update("SongNotes", values, "Id = ?", new string[] { song.Notes.Id.ToString() }) > 0)
                        return true;
                }

                long id = _db.Insert("SongNotes", null, values);

                // The new id is stored even when the insert failed and the id is negative, so the
                // next call inserts again.
                song.Notes.Id = (int)id;
                return id >= 0;
            }
            catch (Exception e) {
                _lastError = e.ToString();
            }

            return false;
        }

        /// <summary>
        /// Deletes a group from the DB using the group id
        /// This is useful because all the groups share the same functionality
        /// 
        /// returns whether or not a group was deleted
        /// </summary>
        protected bool DeleteGroupById(int id, String songsTableName, String songsIdColName, String tableName, String idColName) {
            // Deletes the link rows first and then the group row. A negative id returns false, and
            // so does an exception.
            if (id < 0)
                return false;

            try {
                String[] param = new String[] { id.ToString() };

                _db.Delete(songsTableName, songsIdColName + " = ?", param);
                _db.Delete(tableName,      idColName + " = ?", param);

                return true;
            }
            catch (Exception) {

            }

            return false;
        }

        /// <summary>
        /// Whether or not we are within a transaction
        /// </summary>
        public bool inTransaction() {
            // Reports whether the wrapper currently has an open transaction.
            return _db.InTransaction();
        }

        /// <summary>
        /// Begins a transaction with the database
        /// 
        /// Use when you want to perform several commands in a batch (can improve the performance dramatically)
        /// </summary>
        public void BeginTransaction() {
            // Public wrapper, so group readers and outside callers can batch deletes;
            // EndTransaction(bool) closes it.
            _db.BeginTransaction();
        }

        /// <summary>
        /// Ends the transaction
        /// If not successful, this will cause an error and undo an insert.update/delete
        /// </summary>
        public void EndTransaction(bool successful) {
            // Marks the transaction successful only when asked to. Ending it without that mark
            // undoes its writes.
            if (successful)
                _db.SetTransactionSuccessful();

            _db.EndTransaction();
        }

        /// <summary>
        /// Updates the LastModified field for the specified song
        /// </summary>
        public bool UpdateLastModified(Song song) {
            // Stamps the song object and its row with the current time. True only if the row was
            // found; on an exception, false is returned and the in-memory time may already be
            // changed.
            try {
                long currentTime = TimeUtils.GetCurrentTimeAsMillis();

                ContentValues values = new ContentValues();
                // The object's time is set before the update, so it changes even if the write
                // fails.
                song.LastModified = currentTime;

                values.Put("LastModified", song.LastModified);
                return _db.Update("Songs", values, "Id = ?", new String[] { song.Id.ToString() }) > 0;
            }
            catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Finds the number of stamp items in the database that match this file path
        /// </summary>
        public int FindNumberOfStampsForFile(String path) {
            // Counts the stamp rows whose FilePath equals the given path exactly, by stepping the
            // cursor once per row. An exception counts as 0.
            try {
                using (var cursor = _db.Query("StampAnnotations", new string[] { "Id" }, "FilePath = ?", new string[] { path }, null, null, null, null)) {
                    int retVal = 0;

                    if (cursor.MoveToFirst()) {
                        // The first row is counted when MoveToFirst succeeds, and each successful
                        // MoveToNext adds one more, so an empty result stays 0.
                        retVal++;

                        while (cursor.MoveToNext())
                            retVal++;
                    }

                    return retVal;
                }
            }
            catch (Exception) {
                return 0;
            }
        }
    }
}
