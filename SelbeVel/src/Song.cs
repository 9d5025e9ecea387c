using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text;

namespace SelbeVel
{
    /// <summary>
    /// One song of the library: the Songs row (title, sort title, difficulty, keywords, custom
    /// fields, rating, dates, duration, song number and display options), the song's files and
    /// their pages, its audio files, tempos, links, smart buttons, MIDI commands, bookmarks, notes
    /// and settings, and the groups it belongs to.
    /// </summary>
    /// <remarks>
    /// Equality is by reference: songs are used as dictionary keys while their Id can still
    /// change (a new song gets its Id when it is inserted), so Equals and GetHashCode are not
    /// overridden.
    /// PropertyChanged is raised with the names that SongWrapper shows in the library table, for
    /// example "DifficultyStr" when Difficulty changes and "ArtistsStr" when the artists change.
    /// </remarks>
    public class Song : SortableBase, INotifyPropertyChanged, IComparable<Song>
    {
        private int _id = -1;
        private string _title = "";
        private string _customSortTitle = "";
        private int _difficulty;
        private string _keywords = "";
        private string _custom = "";
        private string _custom2 = "";
        private int _rating;
        private long _dateCreated;
        private long _lastModified;
        private int _duration;
        private int _lastViewedPage;
        private int _songId;

        private readonly List<SongFile> _files = new List<SongFile>();
        private readonly List<PageInfo> _pages = new List<PageInfo>();
        private List<AudioFile> _audioFiles = new List<AudioFile>();
        private List<int> _tempos = new List<int>();
        private readonly List<Link> _links = new List<Link>();
        private readonly List<SmartButton> _smartButtons = new List<SmartButton>();
        private readonly List<MidiCommand> _midiCommands = new List<MidiCommand>();
        private readonly List<Bookmark> _bookmarks = new List<Bookmark>();

        private Album[] _albums = new Album[0];
        private Artist[] _artists = new Artist[0];
        private Genre[] _genres = new Genre[0];
        private Composer[] _composers = new Composer[0];
        private CustomGroup[] _customGroups = new CustomGroup[0];
        private SourceType[] _sourceTypes = new SourceType[0];
        private Key[] _keys = new Key[0];
        private Signature[] _signatures = new Signature[0];
        private Year[] _years = new Year[0];
        private Collection[] _collections = new Collection[0];

        private bool _isColoredForSetlist;
        private bool _isColoredForCollection;
        private bool _isColoredForArtist;
        private bool _isColoredForAlbum;
        private bool _isColoredForGenre;
        private bool _isColoredForKey;
        private bool _isColoredForSourceType;
        private bool _isColoredForCustomGroup;
        private bool _isColoredForComposer;
        private bool _isColoredForSignature;
        private bool _isColoredForYear;

        private static readonly DateTime _origin = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// An empty song that is not in the database yet (Id -1).
        /// </summary>
        public Song()
        {
        }

        /// <summary>
        /// Builds a song from a Songs row, in the column order DatabaseManager.ReadSongs reads it.
        /// Null strings are stored as "".
        /// </summary>
        public Song(int id, string title, string customSortTitle, int difficulty, string keywords, string custom,
                    string custom2, int rating, long dateCreated, long lastModified, int duration, int lastViewedPage,
                    int songId)
        {
            _id = id;
            _title = title ?? "";
            _customSortTitle = customSortTitle ?? "";
            _difficulty = difficulty;
            _keywords = keywords ?? "";
            _custom = custom ?? "";
            _custom2 = custom2 ?? "";
            _rating = rating;
            _dateCreated = dateCreated;
            _lastModified = lastModified;
            _duration = duration;
            _lastViewedPage = lastViewedPage;
            _songId = songId;
        }

        #region Songs row

        public int Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public string Title
        {
            get { return _title; }
            set
            {
                value = value ?? "";
                if (_title != value)
                {
                    _title = value;
                    OnPropertyChanged("Title");
                }
            }
        }

        /// <summary>
        /// The title used for sorting instead of Title; "" when not set. Column SortTitle.
        /// </summary>
        public string CustomSortTitle
        {
            get { return _customSortTitle; }
            set { _customSortTitle = value ?? ""; }
        }

        public int Difficulty
        {
            get { return _difficulty; }
            set
            {
                if (_difficulty != value)
                {
                    _difficulty = value;
                    OnPropertyChanged("Difficulty");
                    OnPropertyChanged("DifficultyStr");
                }
            }
        }

        /// <summary>
        /// The value of the library's difficulty column. It is an int because SongWrapper.DifficultyStr
        /// is declared as one; it equals Difficulty.
        /// </summary>
        public int DifficultyStr
        {
            get { return _difficulty; }
        }

        public string Keywords
        {
            get { return _keywords; }
            set { _keywords = value ?? ""; }
        }

        public string Custom
        {
            get { return _custom; }
            set
            {
                value = value ?? "";
                if (_custom != value)
                {
                    _custom = value;
                    OnPropertyChanged("Custom");
                }
            }
        }

        public string Custom2
        {
            get { return _custom2; }
            set
            {
                value = value ?? "";
                if (_custom2 != value)
                {
                    _custom2 = value;
                    OnPropertyChanged("Custom2");
                }
            }
        }

        /// <summary>
        /// Column Stars.
        /// </summary>
        public int Rating
        {
            get { return _rating; }
            set
            {
                if (_rating != value)
                {
                    _rating = value;
                    OnPropertyChanged("Rating");
                }
            }
        }

        /// <summary>
        /// Milliseconds since 1970 UTC. Column CreationDate.
        /// </summary>
        public long DateCreated
        {
            get { return _dateCreated; }
            set
            {
                if (_dateCreated != value)
                {
                    _dateCreated = value;
                    OnPropertyChanged("DateCreated");
                    OnPropertyChanged("DateCreatedStr");
                }
            }
        }

        /// <summary>
        /// Milliseconds since 1970 UTC.
        /// </summary>
        public long LastModified
        {
            get { return _lastModified; }
            set
            {
                if (_lastModified != value)
                {
                    _lastModified = value;
                    OnPropertyChanged("LastModified");
                    OnPropertyChanged("LastModifiedStr");
                }
            }
        }

        public string DateCreatedStr
        {
            get { return FormatTime(_dateCreated); }
        }

        public string LastModifiedStr
        {
            get { return FormatTime(_lastModified); }
        }

        /// <summary>
        /// Length of the song in seconds.
        /// </summary>
        public int Duration
        {
            get { return _duration; }
            set
            {
                if (_duration != value)
                {
                    _duration = value;
                    OnPropertyChanged("Duration");
                    OnPropertyChanged("DurationStr");
                }
            }
        }

        public string GetDurationAsString()
        {
            return TimeUtils.GetDurationAsString(_duration);
        }

        public TimeSpan GetDurationAsTimeSpan()
        {
            return TimeSpan.FromSeconds(_duration);
        }

        /// <summary>
        /// The page the song was last shown at. Column LastPage.
        /// </summary>
        public int LastViewedPage
        {
            get { return _lastViewedPage; }
        }

        /// <summary>
        /// The number the user gives the song, not the database Id. Column SongId.
        /// </summary>
        public int SongId
        {
            get { return _songId; }
            set { _songId = value; }
        }

        public bool AutoStartAudio { get; set; }

        public bool Sharpen { get; set; }

        public int SharpenLevel { get; set; } = 4;

        public int OrientationLock { get; set; }

        /// <summary>
        /// Column VerticalZoom.
        /// </summary>
        public float VerticalScrollZoom { get; set; } = 1f;

        /// <summary>
        /// Sets the columns that LibraryDataManager.ReadSongData loads when the song is initialised.
        /// </summary>
        public void SetSongData(int orientationLock, float verticalZoom, bool sharpen, int sharpenLevel)
        {
            OrientationLock = orientationLock;
            VerticalScrollZoom = verticalZoom;
            Sharpen = sharpen;
            SharpenLevel = sharpenLevel;
        }

        /// <summary>
        /// Number of pages of the song. AddFile and AddPage keep it up to date; callers that fill
        /// Pages themselves set it.
        /// </summary>
        public int TotalPages { get; set; }

        /// <summary>
        /// True once the values kept in other tables (pages, bookmarks, links, settings, ...) have
        /// been loaded.
        /// </summary>
        public bool TableValuesInitialized { get; set; }

        #endregion

        #region Children

        public List<SongFile> Files
        {
            get { return _files; }
        }

        /// <summary>
        /// The pages of all files in song order; Pages[i].AbsolutePage is i.
        /// </summary>
        public List<PageInfo> Pages
        {
            get { return _pages; }
        }

        public List<AudioFile> AudioFiles
        {
            get { return _audioFiles; }
            set
            {
                _audioFiles = value ?? new List<AudioFile>();
                OnPropertyChanged("AudioFilesStr");
                OnPropertyChanged("HasAudioText");
            }
        }

        public List<int> Tempos
        {
            get { return _tempos; }
            set
            {
                _tempos = value ?? new List<int>();
                OnPropertyChanged("TemposStr");
            }
        }

        public List<Link> Links
        {
            get { return _links; }
        }

        public List<SmartButton> SmartButtons
        {
            get { return _smartButtons; }
        }

        public List<MidiCommand> MidiCommands
        {
            get { return _midiCommands; }
        }

        /// <summary>
        /// The song's bookmarks in page order.
        /// </summary>
        public List<Bookmark> Bookmarks
        {
            get { return _bookmarks; }
        }

        /// <summary>
        /// Null when the song has no notes.
        /// </summary>
        public SongNotes Notes { get; set; }

        /// <summary>
        /// Null until loaded or set.
        /// </summary>
        public AutoScrollSettings ScrollSettings { get; set; }

        /// <summary>
        /// Null until loaded or set.
        /// </summary>
        public MetronomeSettings MetronomeSettings { get; set; }

        /// <summary>
        /// Null when the song uses the global display settings.
        /// </summary>
        public SongDisplaySettings DisplaySettings { get; set; }

        /// <summary>
        /// Adds a file and one page for each page of its page order to the end of the song, unless
        /// skipPages is set, for callers that add the pages themselves.
        /// </summary>
        public void AddFile(SongFile file, bool skipPages)
        {
            if (file == null)
            {
                return;
            }

            _files.Add(file);

            if (!skipPages)
            {
                int fileIndex = _files.Count - 1;
                int numPages = file.NumPages;
                for (int i = 0; i < numPages; i++)
                {
                    _pages.Add(CreatePage(file, fileIndex, i, _pages.Count));
                }

                TotalPages += numPages;
            }

            OnPropertyChanged("FilesStr");
            OnPropertyChanged("FileSizesStr");
        }

        /// <summary>
        /// Adds one page after the last page of the file; text files gain pages this way as
        /// their layout is computed. Later pages and their bookmarks move down by one.
        /// </summary>
        public void AddPage(SongFile file)
        {
            if (file == null)
            {
                return;
            }

            int relativePage = 0;
            int insertAt = -1;
            for (int i = 0; i < _pages.Count; i++)
            {
                if (ReferenceEquals(_pages[i].File, file))
                {
                    relativePage++;
                    insertAt = i + 1;
                }
            }

            if (insertAt < 0)
            {
                insertAt = Math.Min(GetStartingPage(file), _pages.Count);
            }

            _pages.Insert(insertAt, CreatePage(file, _files.IndexOf(file), relativePage, insertAt));

            for (int i = insertAt + 1; i < _pages.Count; i++)
            {
                PageInfo page = _pages[i];
                page.AbsolutePage++;
                if (page.Bookmark != null)
                {
                    page.Bookmark.PageNum++;
                }
            }

            TotalPages++;
        }

        /// <summary>
        /// Returns null when page is not a page of the song.
        /// </summary>
        public PageInfo GetPageInfo(int page)
        {
            if (page < 0 || page >= _pages.Count)
            {
                return null;
            }

            return _pages[page];
        }

        /// <summary>
        /// The song page at which the file starts: the first page that belongs to it, or, when
        /// none does, the page count of the files before it.
        /// </summary>
        public int GetStartingPage(SongFile file)
        {
            for (int i = 0; i < _pages.Count; i++)
            {
                if (ReferenceEquals(_pages[i].File, file))
                {
                    return i;
                }
            }

            int start = 0;
            foreach (SongFile f in _files)
            {
                if (ReferenceEquals(f, file))
                {
                    break;
                }

                start += f.NumPages;
            }

            return start;
        }

        /// <summary>
        /// The FilePath.FILE_TYPE_* of the file the page belongs to, FILE_TYPE_INVALID when there
        /// is no such page.
        /// </summary>
        public int GetFileType(int page)
        {
            SongFile file = GetFileForPage(page);
            return file == null ? FilePath.FILE_TYPE_INVALID : file.FileType;
        }

        /// <summary>
        /// The path of the file the page belongs to, "" when there is no such page.
        /// </summary>
        public string GetFilePath(int page)
        {
            SongFile file = GetFileForPage(page);
            return file == null || file.Path == null ? "" : file.Path;
        }

        /// <summary>
        /// True when the song is made of a text or ChordPro file, whose pages are laid out from the
        /// text; the first file decides.
        /// </summary>
        public bool IsText()
        {
            return _files.Count > 0 && _files[0] != null && _files[0].IsTextBased;
        }

        /// <summary>
        /// Adds the bookmark in page order and puts it on its page.
        /// </summary>
        public void AddBookmark(Bookmark bookmark)
        {
            if (bookmark == null)
            {
                return;
            }

            int index = _bookmarks.Count;
            for (int i = 0; i < _bookmarks.Count; i++)
            {
                if (_bookmarks[i].PageNum > bookmark.PageNum)
                {
                    index = i;
                    break;
                }
            }

            _bookmarks.Insert(index, bookmark);

            PageInfo page = GetPageInfo(bookmark.PageNum);
            if (page != null)
            {
                page.Bookmark = bookmark;
            }
        }

        public string FilesStr
        {
            get
            {
                List<string> names = new List<string>(_files.Count);
                foreach (SongFile file in _files)
                {
                    names.Add(file == null ? "" : file.Name);
                }

                return string.Join(", ", names);
            }
        }

        /// <summary>
        /// The file names joined with ", ", as GenerateSongListDialog shows them.
        /// </summary>
        public string FileString
        {
            get { return FilesStr; }
        }

        public string FileSizesStr
        {
            get
            {
                List<string> sizes = new List<string>(_files.Count);
                foreach (SongFile file in _files)
                {
                    sizes.Add(file == null ? "" : FormatFileSize(file.FileSize));
                }

                return string.Join(", ", sizes);
            }
        }

        public string AudioFilesStr
        {
            get
            {
                List<string> names = new List<string>(_audioFiles.Count);
                foreach (AudioFile file in _audioFiles)
                {
                    names.Add(file == null ? "" : file.Name);
                }

                return string.Join(", ", names);
            }
        }

        public string TemposStr
        {
            get { return string.Join(", ", _tempos); }
        }

        #endregion

        #region Groups

        public Album[] Albums
        {
            get { return _albums; }
            set
            {
                _albums = value ?? new Album[0];
                OnPropertyChanged("AlbumsStr");
            }
        }

        public Artist[] Artists
        {
            get { return _artists; }
            set
            {
                _artists = value ?? new Artist[0];
                OnPropertyChanged("ArtistsStr");
            }
        }

        public Genre[] Genres
        {
            get { return _genres; }
            set
            {
                _genres = value ?? new Genre[0];
                OnPropertyChanged("GenresStr");
            }
        }

        public Composer[] Composers
        {
            get { return _composers; }
            set
            {
                _composers = value ?? new Composer[0];
                OnPropertyChanged("ComposersStr");
            }
        }

        public CustomGroup[] CustomGroups
        {
            get { return _customGroups; }
            set
            {
                _customGroups = value ?? new CustomGroup[0];
                OnPropertyChanged("CustomGroupsStr");
            }
        }

        public SourceType[] SourceTypes
        {
            get { return _sourceTypes; }
            set
            {
                _sourceTypes = value ?? new SourceType[0];
                OnPropertyChanged("SourceTypesStr");
            }
        }

        public Key[] Keys
        {
            get { return _keys; }
            set
            {
                _keys = value ?? new Key[0];
                OnPropertyChanged("KeysStr");
            }
        }

        public Signature[] Signatures
        {
            get { return _signatures; }
            set
            {
                _signatures = value ?? new Signature[0];
                OnPropertyChanged("SignaturesStr");
            }
        }

        public Year[] Years
        {
            get { return _years; }
            set
            {
                _years = value ?? new Year[0];
                OnPropertyChanged("YearsStr");
            }
        }

        public Collection[] Collections
        {
            get { return _collections; }
            set
            {
                _collections = value ?? new Collection[0];
                OnPropertyChanged("CollectionsStr");
            }
        }

        public void AddAlbum(Album album)
        {
            Albums = Added(_albums, album);
        }

        public void AddArtist(Artist artist)
        {
            Artists = Added(_artists, artist);
        }

        public void AddGenre(Genre genre)
        {
            Genres = Added(_genres, genre);
        }

        public void AddComposer(Composer composer)
        {
            Composers = Added(_composers, composer);
        }

        public void AddCustomGroup(CustomGroup group)
        {
            CustomGroups = Added(_customGroups, group);
        }

        public void AddSourceType(SourceType sourceType)
        {
            SourceTypes = Added(_sourceTypes, sourceType);
        }

        public void AddKey(Key key)
        {
            Keys = Added(_keys, key);
        }

        public void AddSignature(Signature signature)
        {
            Signatures = Added(_signatures, signature);
        }

        public void AddYear(Year year)
        {
            Years = Added(_years, year);
        }

        public void AddCollection(Collection collection)
        {
            Collections = Added(_collections, collection);
        }

        public void RemoveAlbum(Album album)
        {
            Albums = Removed(_albums, album);
        }

        public void RemoveArtist(Artist artist)
        {
            Artists = Removed(_artists, artist);
        }

        public void RemoveGenre(Genre genre)
        {
            Genres = Removed(_genres, genre);
        }

        public void RemoveComposer(Composer composer)
        {
            Composers = Removed(_composers, composer);
        }

        public void RemoveCustomGroup(CustomGroup group)
        {
            CustomGroups = Removed(_customGroups, group);
        }

        public void RemoveSourceType(SourceType sourceType)
        {
            SourceTypes = Removed(_sourceTypes, sourceType);
        }

        public void RemoveKey(Key key)
        {
            Keys = Removed(_keys, key);
        }

        public void RemoveSignature(Signature signature)
        {
            Signatures = Removed(_signatures, signature);
        }

        public void RemoveYear(Year year)
        {
            Years = Removed(_years, year);
        }

        public void RemoveCollection(Collection collection)
        {
            Collections = Removed(_collections, collection);
        }

        public void SetAlbums(List<Album> list)
        {
            Albums = ToArray(list);
        }

        public void SetArtists(List<Artist> list)
        {
            Artists = ToArray(list);
        }

        public void SetGenres(List<Genre> list)
        {
            Genres = ToArray(list);
        }

        public void SetComposers(List<Composer> list)
        {
            Composers = ToArray(list);
        }

        public void SetCustomGroups(List<CustomGroup> list)
        {
            CustomGroups = ToArray(list);
        }

        public void SetSourceTypes(List<SourceType> list)
        {
            SourceTypes = ToArray(list);
        }

        public void SetKeys(List<Key> list)
        {
            Keys = ToArray(list);
        }

        public void SetSignatures(List<Signature> list)
        {
            Signatures = ToArray(list);
        }

        public void SetYears(List<Year> list)
        {
            Years = ToArray(list);
        }

        public void SetCollections(List<Collection> list)
        {
            Collections = ToArray(list);
        }

        public string AlbumsStr
        {
            get { return JoinGroups(_albums); }
        }

        public string ArtistsStr
        {
            get { return JoinGroups(_artists); }
        }

        public string GenresStr
        {
            get { return JoinGroups(_genres); }
        }

        public string ComposersStr
        {
            get { return JoinGroups(_composers); }
        }

        public string CustomGroupsStr
        {
            get { return JoinGroups(_customGroups); }
        }

        public string SourceTypesStr
        {
            get { return JoinGroups(_sourceTypes); }
        }

        public string KeysStr
        {
            get { return JoinGroups(_keys); }
        }

        public string SignaturesStr
        {
            get { return JoinGroups(_signatures); }
        }

        public string YearsStr
        {
            get { return JoinGroups(_years); }
        }

        public string CollectionsStr
        {
            get { return JoinGroups(_collections); }
        }

        #endregion

        #region Library colouring

        // Set by the group panels to highlight the songs of the selected group in the library.

        public bool IsColoredForSetlist
        {
            get { return _isColoredForSetlist; }
            set { SetColored(ref _isColoredForSetlist, value, "IsColoredForSetlist"); }
        }

        public bool IsColoredForCollection
        {
            get { return _isColoredForCollection; }
            set { SetColored(ref _isColoredForCollection, value, "IsColoredForCollection"); }
        }

        public bool IsColoredForArtist
        {
            get { return _isColoredForArtist; }
            set { SetColored(ref _isColoredForArtist, value, "IsColoredForArtist"); }
        }

        public bool IsColoredForAlbum
        {
            get { return _isColoredForAlbum; }
            set { SetColored(ref _isColoredForAlbum, value, "IsColoredForAlbum"); }
        }

        public bool IsColoredForGenre
        {
            get { return _isColoredForGenre; }
            set { SetColored(ref _isColoredForGenre, value, "IsColoredForGenre"); }
        }

        public bool IsColoredForKey
        {
            get { return _isColoredForKey; }
            set { SetColored(ref _isColoredForKey, value, "IsColoredForKey"); }
        }

        public bool IsColoredForSourceType
        {
            get { return _isColoredForSourceType; }
            set { SetColored(ref _isColoredForSourceType, value, "IsColoredForSourceType"); }
        }

        public bool IsColoredForCustomGroup
        {
            get { return _isColoredForCustomGroup; }
            set { SetColored(ref _isColoredForCustomGroup, value, "IsColoredForCustomGroup"); }
        }

        public bool IsColoredForComposer
        {
            get { return _isColoredForComposer; }
            set { SetColored(ref _isColoredForComposer, value, "IsColoredForComposer"); }
        }

        public bool IsColoredForSignature
        {
            get { return _isColoredForSignature; }
            set { SetColored(ref _isColoredForSignature, value, "IsColoredForSignature"); }
        }

        public bool IsColoredForYear
        {
            get { return _isColoredForYear; }
            set { SetColored(ref _isColoredForYear, value, "IsColoredForYear"); }
        }

        #endregion

        #region Sorting

        /// <summary>
        /// The text the sort key is built from: CustomSortTitle when set, otherwise Title.
        /// </summary>
        public override string GetNonSortableValue()
        {
            return _customSortTitle.Length > 0 ? _customSortTitle : _title;
        }

        /// <summary>
        /// Forgets the cached sort key and builds it again, for when CustomSortTitle has changed.
        /// </summary>
        public void ResetSortableValue()
        {
            _lastNonSortableValue = null;
            GenerateSortableValue();
        }

        /// <summary>
        /// Orders by sort key (culture-aware, ignoring case), then by Id. A null song comes first.
        /// </summary>
        public int CompareTo(Song other)
        {
            if (other == null)
            {
                return 1;
            }

            int result = string.Compare(GetSortableValue(), other.GetSortableValue(), StringComparison.CurrentCultureIgnoreCase);
            if (result != 0)
            {
                return result;
            }

            return _id.CompareTo(other._id);
        }

        public override string ToString()
        {
            return _title;
        }

        #endregion

        #region Clone

        /// <summary>
        /// Copies every value of source into this song, so this song becomes a copy of it; used to
        /// take a snapshot of a song and to copy an edited copy back. The library colouring flags
        /// stay as they are. Without deepCopy the lists are new lists holding the same child
        /// objects (files, pages, links, ...) and the settings objects are shared; with deepCopy
        /// the children and settings are copied too.
        /// </summary>
        public void Clone(Song source, bool deepCopy)
        {
            if (source == null || ReferenceEquals(source, this))
            {
                return;
            }

            _id = source._id;
            _title = source._title;
            _customSortTitle = source._customSortTitle;
            _difficulty = source._difficulty;
            _keywords = source._keywords;
            _custom = source._custom;
            _custom2 = source._custom2;
            _rating = source._rating;
            _dateCreated = source._dateCreated;
            _lastModified = source._lastModified;
            _duration = source._duration;
            _lastViewedPage = source._lastViewedPage;
            _songId = source._songId;
            AutoStartAudio = source.AutoStartAudio;
            Sharpen = source.Sharpen;
            SharpenLevel = source.SharpenLevel;
            OrientationLock = source.OrientationLock;
            VerticalScrollZoom = source.VerticalScrollZoom;
            TotalPages = source.TotalPages;
            TableValuesInitialized = source.TableValuesInitialized;

            _albums = (Album[])source._albums.Clone();
            _artists = (Artist[])source._artists.Clone();
            _genres = (Genre[])source._genres.Clone();
            _composers = (Composer[])source._composers.Clone();
            _customGroups = (CustomGroup[])source._customGroups.Clone();
            _sourceTypes = (SourceType[])source._sourceTypes.Clone();
            _keys = (Key[])source._keys.Clone();
            _signatures = (Signature[])source._signatures.Clone();
            _years = (Year[])source._years.Clone();
            _collections = (Collection[])source._collections.Clone();

            _tempos = new List<int>(source._tempos);
            _files.Clear();
            _pages.Clear();
            _links.Clear();
            _smartButtons.Clear();
            _midiCommands.Clear();
            _bookmarks.Clear();

            if (deepCopy)
            {
                CopyChildrenDeep(source);
            }
            else
            {
                _files.AddRange(source._files);
                _pages.AddRange(source._pages);
                _audioFiles = new List<AudioFile>(source._audioFiles);
                _links.AddRange(source._links);
                _smartButtons.AddRange(source._smartButtons);
                _midiCommands.AddRange(source._midiCommands);
                _bookmarks.AddRange(source._bookmarks);
                Notes = source.Notes;
                ScrollSettings = source.ScrollSettings;
                MetronomeSettings = source.MetronomeSettings;
                DisplaySettings = source.DisplaySettings;
            }

            SetSortableValue(source.GetSortableValue());
            _lastNonSortableValue = source._lastNonSortableValue;

            // An empty name tells bound views that every property may have changed.
            OnPropertyChanged(string.Empty);
        }

        private void CopyChildrenDeep(Song source)
        {
            foreach (SongFile file in source._files)
            {
                _files.Add(file == null ? null : new SongFile(file));
            }

            foreach (PageInfo page in source._pages)
            {
                PageInfo copy = new PageInfo(page, true);
                int fileIndex = source._files.IndexOf(page.File);
                if (fileIndex >= 0)
                {
                    copy.File = _files[fileIndex];
                }

                if (copy.Bookmark != null)
                {
                    copy.Bookmark.ParentSong = this;
                }

                _pages.Add(copy);
            }

            // Bookmarks on pages were copied with their pages; the list refers to those copies.
            foreach (Bookmark bookmark in source._bookmarks)
            {
                PageInfo sourcePage = source.GetPageInfo(bookmark.PageNum);
                PageInfo page = GetPageInfo(bookmark.PageNum);
                Bookmark copy;
                if (sourcePage != null && ReferenceEquals(sourcePage.Bookmark, bookmark) && page != null && page.Bookmark != null)
                {
                    copy = page.Bookmark;
                }
                else
                {
                    copy = bookmark.Clone();
                    copy.ParentSong = this;
                }

                _bookmarks.Add(copy);
            }

            _audioFiles = new List<AudioFile>(source._audioFiles.Count);
            foreach (AudioFile file in source._audioFiles)
            {
                _audioFiles.Add(file == null ? null : new AudioFile(file));
            }

            foreach (Link link in source._links)
            {
                _links.Add(link.Clone(this));
            }

            foreach (SmartButton button in source._smartButtons)
            {
                _smartButtons.Add(button.Clone(this));
            }

            foreach (MidiCommand command in source._midiCommands)
            {
                _midiCommands.Add(command.Clone());
            }

            Notes = source.Notes == null ? null : source.Notes.Clone();
            ScrollSettings = source.ScrollSettings == null ? null : source.ScrollSettings.Clone();
            DisplaySettings = source.DisplaySettings == null ? null : source.DisplaySettings.Clone();
            if (source.MetronomeSettings == null)
            {
                MetronomeSettings = null;
            }
            else
            {
                MetronomeSettings = source.MetronomeSettings.Clone();
                MetronomeSettings.Tempos = _tempos;
            }
        }

        #endregion

        #region Helpers

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void SetColored(ref bool field, bool value, string propertyName)
        {
            if (field != value)
            {
                field = value;
                OnPropertyChanged(propertyName);
            }
        }

        private static PageInfo CreatePage(SongFile file, int fileIndex, int relativePage, int absolutePage)
        {
            PageInfo page = new PageInfo(relativePage, absolutePage);
            page.Bounds = new Rect(0, 0, 0, 0);
            page.Annotations = new AnnotationLayerList();
            page.File = file;
            page.FileIndex = fileIndex;
            return page;
        }

        private SongFile GetFileForPage(int page)
        {
            PageInfo info = GetPageInfo(page);
            if (info == null)
            {
                return null;
            }

            if (info.File != null)
            {
                return info.File;
            }

            if (info.FileIndex >= 0 && info.FileIndex < _files.Count)
            {
                return _files[info.FileIndex];
            }

            return null;
        }

        /// <summary>
        /// A new array with the group appended; the same array when the group is null or already
        /// in it.
        /// </summary>
        private static T[] Added<T>(T[] groups, T group) where T : SongGroup
        {
            if (group == null || Array.IndexOf(groups, group) >= 0)
            {
                return groups;
            }

            T[] result = new T[groups.Length + 1];
            Array.Copy(groups, result, groups.Length);
            result[groups.Length] = group;
            return result;
        }

        /// <summary>
        /// A new array without the group (matched by reference); the same array when it is not in
        /// it.
        /// </summary>
        private static T[] Removed<T>(T[] groups, T group) where T : SongGroup
        {
            if (group == null || Array.IndexOf(groups, group) < 0)
            {
                return groups;
            }

            List<T> result = new List<T>(groups.Length);
            foreach (T item in groups)
            {
                if (!ReferenceEquals(item, group))
                {
                    result.Add(item);
                }
            }

            return result.ToArray();
        }

        private static T[] ToArray<T>(List<T> list) where T : SongGroup
        {
            return list == null ? new T[0] : list.ToArray();
        }

        private static string JoinGroups(SongGroup[] groups)
        {
            if (groups == null || groups.Length == 0)
            {
                return "";
            }

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < groups.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append(", ");
                }

                if (groups[i] != null)
                {
                    sb.Append(groups[i].GetNonSortableValue());
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Milliseconds since 1970 UTC as a local short date and time, the way SongFile shows its
        /// dates.
        /// </summary>
        private static string FormatTime(long millis)
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            DateTime date = _origin.AddTicks(TimeSpan.TicksPerMillisecond * millis).ToLocalTime();
            return date.ToString(culture.DateTimeFormat.ShortDatePattern + " " + culture.DateTimeFormat.ShortTimePattern, culture);
        }

        private static string FormatFileSize(long bytes)
        {
            if (bytes < 1024)
            {
                return bytes.ToString(CultureInfo.CurrentCulture) + " B";
            }

            double size = bytes / 1024.0;
            if (size < 1024)
            {
                return size.ToString("0.#", CultureInfo.CurrentCulture) + " KB";
            }

            size /= 1024.0;
            if (size < 1024)
            {
                return size.ToString("0.#", CultureInfo.CurrentCulture) + " MB";
            }

            size /= 1024.0;
            return size.ToString("0.##", CultureInfo.CurrentCulture) + " GB";
        }

        #endregion
    }
}
