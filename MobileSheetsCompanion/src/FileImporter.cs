using System;
using System.Text;
using System.Xml;
using System.Threading;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Threading;

using SelbeVel;
using SelbeVel.Annotations;

using File = SelbeVel.File;
using Rectangle = SelbeVel.Annotations.Rectangle;
using Environment = System.Environment;

namespace MobileSheetsCompanion
{
    /**
     * This class imports new files/songs into the app.
     */
    public class FileImporter : TrackSendListener
    {
        /// <summary>
        /// Title modes read by GetTitleForFile: mode 0 passes the file name through
        /// CommonUtils.ExtractSongName, and any other value only strips the last extension.
        /// </summary>
        public const int GUESS_TITLE_FROM_FILENAME = 0;
        public const int USE_FILENAME_AS_TITLE = 1;

        /// <summary>
        /// Conflict answers returned by FileConflictDialog and carried out by HandleUserAction and
        /// HandleMsfUserAction. They are also kept in _chosenAction, _chosenAudioAction and
        /// _lastUserAction, so a later conflict can repeat them when apply-to-all is set.
        /// </summary>
        public const int USER_ACTION_USE_ORIGINAL_FILE = 0;
        public const int USER_ACTION_RENAME = 1;
        public const int USER_ACTION_OVERWRITE = 2;
        public const int USER_ACTION_UPDATE = 3;
        public const int USER_ACTION_SKIP_FILE = 4;

        /// <summary>
        /// Answers from SongConflictDialog, held in _songMatchAction, where -1 means no answer yet;
        /// any value other than UPDATE makes ImportSongs add a separate song.
        /// </summary>
        public const int SONG_ACTION_UPDATE = 0;
        public const int SONG_ACTION_CREATE = 1;

        /// <summary>
        /// Answers from the setlist match prompt. On UPDATE, ImportSetlists gives the new setlist
        /// the old one's id and ImportMssFile reuses the found setlist; on CREATE, a second setlist
        /// with the same name is added.
        /// </summary>
        public const int SETLIST_ACTION_UPDATE = 0;
        public const int SETLIST_ACTION_CREATE = 1;

        // File types as returned by FilePath.DetermineFileType.
        private const int FILE_TYPE_IMAGE = 0;
        private const int FILE_TYPE_PDF = 1;
        private const int FILE_TYPE_TEXT = 2;
        private const int FILE_TYPE_CHORDPRO = 3;
        /// <summary>
        /// A placeholder song file has no content: ImportMssFile accepts it with an empty file
        /// name, and ReadSongFile reads no file bytes for it and gives it an empty path.
        /// </summary>
        private const int FILE_TYPE_PLACEHOLDER = 5;
        private const int FILE_TYPE_AUDIO = 6;
        private const int FILE_TYPE_FREEHAND = 7;
        /// <summary>
        /// A TIFF-convertible file is turned into an image by FileUtils.ConvertToTiff in ImportFile
        /// and is treated exactly like FILE_TYPE_IMAGE from then on.
        /// </summary>
        private const int FILE_TYPE_TIFF_CONVERTIBLE = 8;
        private const int FILE_TYPE_OPENSONG = 9;

        // The newest msf version that can be imported.
        private const int MAX_MSF_VERSION = 23;

        /// <summary>
        /// Callbacks the importer uses to report progress, store finished songs and check for
        /// cancellation. The long loops poll IsCanceled, and the dialog handlers call Cancel when
        /// the user dismisses a prompt, so both are called from the worker thread as well as from
        /// UI-thread code.
        /// </summary>
        public interface FileImportListener
        {
            /// <summary>
            /// Receives the name of the file being imported and the running count from
            /// _currentFile, which counts only files that passed the empty-or-hidden check.
            /// </summary>
            void UpdateProgress(string fileName, int totalSum);

            /// <summary>
            /// Receives one formatted line per song or setlist taken from an archive, built from
            /// the resource format strings loaded at the start of ImportMobileSheetsFile.
            /// </summary>
            void UpdateMsfProgress(string message);

            /// <summary>
            /// Called once per song before AddFiles renders its pages to find crop bounds, and only
            /// when auto-cropping is on.
            /// </summary>
            void OnCropping(string fileName, int totalSum);

            // Adds the song object to the currently loaded database.
            Song AddSongToDatabase(Song song, TextDocument doc, GroupAddList list);

            // Cancels the import.
            void Cancel();

            // True if the import was canceled, false otherwise.
            bool IsCanceled();

            /// <summary>
            /// Returns the groups chosen for the import; HandleUpdateSongs merges them into each
            /// matched song, and a null or empty list skips that merge.
            /// </summary>
            GroupAddList GetGroupList();
        }

        // The FileImportListener attached to this import task.
        private FileImportListener _listener;

        // The title mode to use for newly imported files.
        private int _titleType;

        // Counter/helper variables.
        private int _currentFile;
        /// <summary>
        /// _errorCount rises by one per failed file or aborted archive step and is exposed as
        /// ErrorCount. HandleImages decrements _currentFile again when adding the queued images
        /// fails.
        /// </summary>
        private int _errorCount;

        // List of files that failed to import.
        private List<string> _failedImports = new List<string>();

        // The files that were imported.
        private List<Song> _songs = new List<Song>();

        /// <summary>
        /// Songs added or updated during this run, in import order; StartImport clears the list and
        /// EndImport sends it to the tablet.
        /// </summary>
        public List<Song> Songs => _songs;

        // Stores the applications singleton.
        private MobileSheetsCommonApp _app;

        /// <summary>
        /// Scratch buffer of one million bytes passed to every StorageUtils.WriteBytesToFile call
        /// that copies bytes embedded in an archive out to disk.
        /// </summary>
        private byte[] _dataBuffer = new byte[1000000];

        private float _density;

        // Enables or disables automatic title bar cropping.
        private bool _autoCrop = true;

        // The action the user chose to perform on the next conflict.
        private int _chosenAction = -1;

        // The action the user chose to perform on next audio conflict
        private int _chosenAudioAction = -1;

        // The action to perform when a setlist matches.
        // -1 = no action taken, 0 = update setlist, 1 = create new setlist.
        private int _setlistMatchAction = -1;

        // The action to perform when a song matches.
        // -1 = no action taken, 0 = update song, 1 = create new song.
        private int _songMatchAction = -1;

        // True if user wants to apply to all songs.
        private bool _applyToAll;

        // True if user wants to update listed setlists
        private bool _applyToAllSongs;

        // The song match action chosen when applying to all songs.
        private int _allSongsMatchAction = -1;

        // Holds the path to use in the event of a conflict.
        private string _chosenPath;

        // True if the last tested output path existed, false otherwise.
        private bool _lastFileExists;

        // True if a conflict is detected, false otherwise.
        private bool _conflictDetected;

        // True if the file was exactly the same as on the tablet.
        private bool _identicalFile;

        // True if new song or false if just updating.
        private bool _songIsNew = true;

        // Whether or not a new setlist or updated old one.
        private bool _setlistIsNew = true;

        // Last user action
        private int _lastUserAction = -1;

        // The string for extracting a setlist.
        private String _extractSetlistStr;

        // The string for extracting a setlist song.
        private String _extractSetlistSongStr;

        // The string for extracting a song.
        private String _extractSongStr;

        /// <summary>
        /// Renders pages for auto-crop. It is created only when auto-cropping is on, so it stays
        /// null otherwise, and ClearRenderer checks for that.
        /// </summary>
        private SinglePageRenderer _pageRenderer;

        // Used to store false positive ID's.
        private byte[] _idBuffer = new byte[4];

        // The current version of the msf file being processed.
        private int _currentMsfVersion = -1;

        // The base file path.
        private string _filePrefix;

        // The song currently being imported.
        private Song _currentSong;

        // The last pipeline used in import.
        private TextDocument _lastDoc;

        // Map of already imported files.
        private Dictionary<string, string> _fileMap;

        // Actial sum of files attempting to be imported.
        private int _fileCount;

        // Flags for msf imports
        private bool _includesMetadata = true;
        /// <summary>
        /// ImportMobileSheetsFile overwrites these flags from each archive header; archives older
        /// than version 5 carry no flags and get all four set to true.
        /// </summary>
        private bool _includesAnnotations = true;
        private bool _includesMidi = true;
        private bool _includesAudioFiles = true;
        /// <summary>
        /// _savedDocId carries the id of a password-protected PDF out of the dialog loop in
        /// HandlePDF, which runs on the UI thread; it is reset to -1 before each prompt.
        /// </summary>
        private int _savedDocId = -1;
        /// <summary>
        /// When true, only audio files pass ImportFile's type filter; when false, audio files are
        /// the ones skipped.
        /// </summary>
        private bool _importAudio;

        /// <summary>
        /// _handler carries every tablet request made here: existence and hash checks, song and
        /// track sends, stamp files and song updates. _primaryDispatcher is the UI thread's
        /// dispatcher, and its Invoke blocks the worker until the dialog it shows closes.
        /// </summary>
        private ConnectionHandler _handler;
        private Dispatcher _primaryDispatcher;

        // Used on import to prevent identical files from being imported
        private bool _avoidDuplicates;

        // List of the songs that have been updated by this import so that, it can also be applied to matching audio files.
        private List<Song> _updatedSongs = new List<Song>();

        // Used for ensuring worker thread gets call to fufill a request.
        private AutoResetEvent _handlerEvent = new AutoResetEvent(false);
        /// <summary>
        /// _handlerEvent is signalled by the handler callbacks in GetOutputPath, GetMsfOutputPath
        /// and AreFilesIdentical. _audioWaitEvent is signalled by OnTrackPaths once the tablet
        /// reports where the sent audio tracks landed.
        /// </summary>
        private AutoResetEvent _audioWaitEvent = new AutoResetEvent(false);

        // Used for receiving a hash from the client
        private int _tabletHash;

        // Whether or not the last imported file was an update
        private bool _lastWasUpdate;

        // True if user wants to update song the file matches, if any matches exist.
        private bool _updateOnMatch;

        /// <summary>
        /// Per-directory image queue owned by the caller of ImportFile. Consecutive images with
        /// close names collect in Images while LastWasImage is true, and ImportFile or
        /// EndOfDirectory later turns the whole queue into one song.
        /// </summary>
        public class ImportDataHolder
        {
            public bool LastWasImage;
            public List<File> Images = new List<File>();
        } 

        // For keeping track of MSS song titles present in the library
        public Dictionary<string, int> SongCountMap { get; private set; } = new Dictionary<string, int>();

        /// <summary>
        /// Stores collaborators and settings only; Initialize must still be called to create the
        /// status buffer before any import method appends to it.
        /// </summary>
        public FileImporter(FileImportListener listener, int titleMode, bool autoCrop, 
            ConnectionHandler handler, Dispatcher dispatcher)
        {
            _listener = listener;
            _app = MobileSheetsCommonApp.Instance;
            _autoCrop = autoCrop;
            _density = DisplayConfig.Density;
            _titleType = titleMode;
            _primaryDispatcher = dispatcher;
            _handler = handler;

            // The renderer is needed only by the crop step in AddFiles, which checks the same
            // flag.
            if (_autoCrop)
                _pageRenderer = new SinglePageRenderer();
        }

        // Title to use for the next imported file. If provided this title will be used regardless of the
        // GetTitleMode() result.
        protected string _titleToUse;

        /// <summary>
        /// Human-readable log of the run, one entry per line; it is null until Initialize runs.
        /// </summary>
        private StringBuilder _statusBuffer;

        public void Initialize()
        {
            _statusBuffer = new StringBuilder();
        }

        // The song that has audio and is currently being imported.
        private Song _songWithAudio;

        /// <summary>
        /// Filled by DatabaseUpgrader.CreateStampMap the first time a pre-version-18 stamp is read,
        /// then reused for the rest of the importer's life.
        /// </summary>
        private SparseArray<string> _stampPathMap;

        /**
         * Determines the title to use, based on the provided file name, if no title is provided.
         **/
        public string GetTitleForFile(string fileName)
        {
            // A title given to ImportFile wins and is consumed. Clearing it here means only the
            // first AddFiles call after ImportFile sees it, and every later lookup falls back to
            // the file name.
            if (!string.IsNullOrEmpty(_titleToUse))
            {
                string title = _titleToUse;
                _titleToUse = null;
                return title;
            }

            string extractedTitle;
            if (_titleType == GUESS_TITLE_FROM_FILENAME)
                extractedTitle = CommonUtils.ExtractSongName(fileName, false);
            else
            {
                // Example in filename mode: 'My Song.v2.pdf' becomes 'My Song.v2' because only the
                // last dot counts, and 'README', with no dot, is returned unchanged.
                int pos = fileName.LastIndexOf('.');
                if (pos >= 0)
                    extractedTitle = fileName.Substring(0, pos);
                else
                    extractedTitle = fileName;
            }

            return extractedTitle;
        }

        /**
         * Called in order to indicate it's starting import process.
         */
        public void StartImport()
        {
            // Only the song list is reset; counters, failed-import names and remembered conflict
            // answers carry over between runs of the same importer.
            _songs.Clear();
        }

        /**
         * Called after all files are imported.
         */
        public void EndImport()
        {

            // Sends every song collected in _songs since StartImport to the tablet in one handler
            // call.
            _handler.SendSongs(_songs, null);

        }

        /**
         * Called to import a new song/file from a source.
         * 
         * @param f - The file to import.
         * @param holder - Holds the queued images of the current directory.
         * @param title - The title to use for the imported file.
         * 
         * @returns True if the import process should continue, false otherwise.
         */
        public bool ImportFile(File f, ImportDataHolder holder, String title)
        {
            // Without a listener there is no way to store songs or check for cancellation, so the
            // import stops before anything is counted.
            if (_listener == null)
                return false;

            // Unpaid installs stop at eight library songs. Returning false tells the caller to
            // stop the whole import, not just this file, and the same check is repeated after each
            // step below that can add songs.
            if (!CoreConfig.IsPaid && _app.Ldm.Songs.Count >= 8)
            {
                _statusBuffer.Append(SelbeVel.Properties.Resources.FreeSongLimitReached);
                _statusBuffer.Append("\r\n");
                return false;
            }

            string fileName = f.Name;

            // Force use of user specified title.
            _titleToUse = title;

            // DetermineFileType returns -1 for unsupported names; such files are passed over
            // silently and still return true, so the caller moves on to the next file.
            int fileType = FilePath.DetermineFileType(fileName);

            // Audio and non-audio imports are separate passes: with _importAudio set, only audio
            // files go through; otherwise audio files are skipped here.
            if (fileType == -1 || (_importAudio && fileType != FILE_TYPE_AUDIO) || 
                (!_importAudio && fileType == FILE_TYPE_AUDIO))
                // If this is anything but audio, always skip it when we're importing an audio.
                return true;

            // _fileCount + filesReceived = total files
            _fileCount++;

            // Such a file counts in _fileCount but not in _currentFile, so the progress number
            // skips files that were logged as failed here.
            if (f.Length == 0 || f.IsHidden)
            {
                // if file is hidden, that means we couldn't download it and empty placeholder file was created instead.
                _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.FileImportFailed, fileName));
                _statusBuffer.Append("\n");
                _failedImports.Add(fileName);
                _errorCount++;
                return true;
            }

            _currentFile++;

            // A successful conversion swaps in the converted file and its name, so everything
            // below treats it as a plain image; a failed conversion is logged and the loop
            // continues.
            if (fileType == FILE_TYPE_TIFF_CONVERTIBLE)
            {
                string convertedPath = FileUtils.ConvertToTiff(f.Path);
                if (convertedPath != null)
                {
                    fileType = FILE_TYPE_IMAGE;
                    fileName = CommonUtils.GetFileName(convertedPath);
                    f = new File(convertedPath);
                }
                else
                {
                    // StatusBuffer returns the same _statusBuffer instance, so this logs exactly
                    // like the other failure paths.
                    StatusBuffer.Append(string.Format(SelbeVel.Properties.Resources.FileImportFailed, fileName));
                    StatusBuffer.Append("\n");
                    _failedImports.Add(fileName);
                    _errorCount++;
                    return true;
                }
            }

            bool isImage = fileType == FILE_TYPE_IMAGE;

            // If the current file is not an image, but the last file was, we can safely assume we
            // are done with those images and begin adding them to the library.
            if (holder.LastWasImage)
            {
                // Until a new image file is encountered, we don't need to do this process.
                // But for text and pdf files, we do.
                if (!isImage || !NamesAreClose(fileName, holder.Images[0].Name, 3))
                {
                    // The queue is flushed when a non-image arrives, or when the new image's name
                    // is not close to the first queued one under NamesAreClose with a tolerance of
                    // 3; a close image just joins the queue below. Clearing the flag matters,
                    // because this block reads holder.Images[0] whenever the flag is set, and
                    // HandleImages empties that list.
                    holder.LastWasImage = false;
                    // HandleImages clears holder.Images, so the queue is empty before the current
                    // file can be queued.
                    HandleImages(holder.Images, false);

                    // Flushing may have added a song, so the free-tier limit is checked again
                    // before the current file can add another.
                    if (!CoreConfig.IsPaid && _app.Ldm.Songs.Count >= 8)
                    {
                        _statusBuffer.Append(SelbeVel.Properties.Resources.FreeSongLimitReached);
                        _statusBuffer.Append("\r\n");
                        return false;
                    }
                }
            }

            // Progress is reported after the flush, so the listener sees the current file rather
            // than the flushed images.
            _listener.UpdateProgress(fileName, _currentFile);

            if (fileType == FILE_TYPE_PDF)
            {
                HandlePDF(f);
            }
            else if (isImage)
            {
                // Images are not imported yet; they wait until a later file or EndOfDirectory
                // decides that the group is complete.
                holder.LastWasImage = true;
                holder.Images.Add(f);
            }
            else if (fileType == FILE_TYPE_TEXT || fileType == FILE_TYPE_CHORDPRO)
                HandleTextFile(f, fileType);
            else if (fileType == FILE_TYPE_FREEHAND)
            {
                _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.ConvertingFreehand, fileName));
                _statusBuffer.Append("\n");
                // All images converted from one freehand file become pages of a single song,
                // because the list goes to HandleImages in one call.
                List<string> convertedPaths = FreehandFileUtils.ConvertFreehandFile(f.Path);

                if (convertedPaths == null || convertedPaths.Count == 0)
                {
                    _statusBuffer.Append("\n");
                    _failedImports.Add(fileName);
                    _errorCount++;
                }
                else
                {
                    List<File> images = new List<File>();
                    foreach (string convertedPath in convertedPaths)
                        images.Add(new File(convertedPath));
                    HandleImages(images, false);

                    if (!CoreConfig.IsPaid && _app.Ldm.Songs.Count >= 8)
                    {
                        _statusBuffer.Append(SelbeVel.Properties.Resources.FreeSongLimitReached);
                        _statusBuffer.Append("\r\n");
                        return false;
                    }
                }
            }
            else if (fileType == FILE_TYPE_OPENSONG)
            {
                _statusBuffer.Append("Converting OpenSong file " + fileName + " to chord pro\n");
                // The converted file is imported with FILE_TYPE_CHORDPRO forced, so HandleTextFile
                // builds a ChordProDocument for it without guessing the type again.
                string convertedPath = FileUtils.ConvertOpenSong(f.Path);

                if (convertedPath == null)
                {
                    _statusBuffer.Append("\n");
                    _failedImports.Add(fileName);
                    _errorCount++;
                }
                else
                {
                    HandleTextFile(new File(convertedPath), FILE_TYPE_CHORDPRO);
                }
            }

            // True also covers files that failed to convert; only the listener check and the
            // free-tier limit return false.
            return true;
        }

        /// <summary>
        /// Records a file that could not be downloaded with the same log line and counters as a
        /// failed local import, without changing _fileCount.
        /// </summary>
        public void OnDropboxDownloadFailed(string fileName)
        {
            _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.FileImportFailed, fileName));
            _statusBuffer.Append("\n");
            _failedImports.Add(fileName);
            _errorCount++;
        }

        /**
         * Called when all files in a directory have been read.
         * 
         * @param holder - Holds the queued images of the directory.
         */
        public void EndOfDirectory(ImportDataHolder holder)
        {
            // Very important!
            // If a directory ends with an image (directories are sorted in alphabetical order)
            // the image queue will never be processed because the import process always reserves the last
            // image for processing when the next file is read so that the client knows that it's done
            // reading from one dir and moving on to the next. Obviously the client is not aware of this
            // when a directory is finishing and needs to be the one to process it.
            if (holder.LastWasImage)
            {
                // Clearing the flag keeps ImportFile from reading the first queued image of a list
                // that HandleImages is about to empty.
                holder.LastWasImage = false;
                HandleImages(holder.Images, false);
            }
        }

        // The identifiers used to locate the sections within a msf file.
        private const uint IDENTIFIER_MAIN = 0xFFFF0001;
        /// <summary>
        /// Section markers of the archive format. Each is a 32-bit big-endian value found by
        /// FindIdentifier, and most opening markers have a matching END_ marker. Readers search for
        /// the end marker after reading a section, so any bytes they did not consume are skipped on
        /// the way.
        /// </summary>
        private const uint IDENTIFIER_METADATA = 0xFFFF0099;
        private const uint IDENTIFIER_SONGS = 0xFFFF0100;
        private const uint SETLIST_SECTION = 0xFFFF0101;
        private const uint SETLIST_SONG_NOTES_SECTION = 0xFFFF0102;
        private const uint END_SETLIST_SONG_NOTES = 0xFFFF0103;
        private const uint END_SETLIST = 0xFFFF0119;
        private const uint IDENTIFIER_SONG = 0xFFFF0120;
        private const uint IDENTIFIER_SONG_PAGE = 0xFFFF0121;
        private const uint SONG_BOOKMARK = 0xFFFF0122;
        private const uint END_SONG_BOOKMARK = 0xFFFF0123;
        private const uint SONG_PAGE_BOUNDS = 0xFFFF0124;
        private const uint END_SONG_PAGE_BOUNDS = 0xFFFF0125;
        private const uint SONG_ANNOTATION = 0xFFFF0126;
        private const uint END_SONG_ANNOTATION = 0xFFFF0135;
        private const uint SONG_HALF_PAGE = 0xFFFF0136;
        private const uint END_SONG_HALF_PAGE = 0xFFFF0137;
        private const uint END_SONG_PAGE = 0xFFFF0139;
        private const uint SONG_AUDIO_FILE = 0xFFFF0140;
        private const uint END_SONG_AUDIO_FILE = 0xFFFF0144;
        private const uint SONG_LINK_POINT = 0xFFFF0145;
        private const uint END_SONG_LINK_POINT = 0xFFFF0147;
        private const uint SONG_MIDI_COMMAND = 0xFFFF0148;
        private const uint END_SONG_MIDI_COMMAND = 0xFFFF0153;
        private const uint SONG_METRONOME_SETTINGS = 0xFFFF0154;
        private const uint END_SONG_METRONOME_SETTINGS = 0xFFFF0157;
        private const uint SONG_SMART_BUTTON = 0xFFFF0158;
        private const uint END_SONG_SMART_BUTTON = 0xFFFF0161;
        private const uint SONG_SCROLL_SETTINGS = 0xFFFF0170;
        private const uint END_SONG_SCROLL_SETTINGS = 0xFFFF0179;
        private const uint SONG_ANNOTATION_LAYER = 0xFFFF0180;
        private const uint END_SONG_ANNOTATION_LAYER = 0xFFFF0189;
        private const uint SONG_DISPLAY_SETTINGS = 0xFFFF0190;
        private const uint END_SONG_DISPLAY_SETTINGS = 0xFFFF0199;
        private const uint SONG_FILE = 0xFFFF0501;
        private const uint SONG_FILE_TEXT_DISPLAY = 0xFFFF0502;
        private const uint END_SONG_FILE_TEXT_DISPLAY = 0xFFFF0519;
        private const uint END_SONG_FILE = 0xFFFF0529;
        private const uint END_SONG = 0xFFFF0999;

        /// <summary>
        /// Imports one XML setlist. It finds or creates the setlist by name, resolves each Song
        /// node to a library song (creating a placeholder song when none matches), and replaces the
        /// setlist's contents with the result. Returns true once the setlist was written, even when
        /// UpdateGroupSongs failed and was logged; an exception outside the per-song loop is logged
        /// as a failed file and returns false.
        /// </summary>
        public bool ImportMssFile(string path)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(path);

                Setlist setlist = null;
                List<Song> songs = new List<Song>();

                if (_listener.IsCanceled())
                    return false;

                // A missing Setlist/Name node makes SelectSingleNode return null and this line
                // throw, which the outer catch turns into a failed import of the whole file.
                string setlistName = doc.SelectSingleNode(".//Setlist/Name").InnerText;
                setlist = _app.Ldm.FindSetlistByTitle(setlistName);

                // Only prompt if a match is detected
                if (setlist != null)
                {
                    // The prompt blocks until it is answered. Dismissing it cancels the import and
                    // leaves _setlistMatchAction at -1, which is why cancellation is checked
                    // before the action is read.
                    PromptOnSetlistMatch(setlistName);

                    if (_listener.IsCanceled())
                        return false;
                }

                // With a match and UPDATE chosen, the found setlist object is reused; in every
                // other case a new setlist is created, even if an old one has the same name.
                if (setlist == null || _setlistMatchAction == SETLIST_ACTION_CREATE)
                {
                    setlist = _app.Ldm.AddSetlist(setlistName);
                    _statusBuffer.Append("Created setlist named " + setlistName + "\n");
                }
                else
                    _statusBuffer.Append("Updating setlist named " + setlistName + "\n");

                XmlNodeList nodes = doc.SelectNodes(".//Song");
                foreach (XmlNode node in nodes)
                {
                    try
                    {
                        // Title, FileName and FileType are required: a missing element throws, and
                        // the catch below skips just this song. SongId is optional.
                        string title = node.SelectSingleNode("Title").InnerText;
                        var e = node.SelectSingleNode("SongId");
                        string songIdStr = e?.InnerText;
                        string fileName = node.SelectSingleNode("FileName").InnerText;
                        int fileType = int.Parse(node.SelectSingleNode("FileType").InnerText);

                        int songId = 0;
                        // A SongId that does not parse leaves songId at 0, which turns off the id
                        // lookup and falls back to matching by title.
                        if (!string.IsNullOrEmpty(songIdStr))
                            int.TryParse(songIdStr, out songId);

                        // A song needs a title and either a file name or the placeholder type;
                        // otherwise it is dropped from the setlist without a message.
                        if (title.Length > 0 && (fileName.Length > 0 || fileType == FILE_TYPE_PLACEHOLDER))
                        {
                            if (fileType != -1)
                            {
                                List<Song> matchingSongs = new List<Song>();

                                // Matching runs in two stages. Among songs found by id, one with a
                                // file of the same name and type is preferred, and failing that
                                // the first id candidate is taken. Title candidates are tried the
                                // same way only when the id stage yields nothing.
                                if (songId > 0)
                                {
                                    List<Song> idCandidates = _app.Ldm.FindSongsBySongId(songId);
                                    foreach (Song candidate in idCandidates)
                                    {
                                        foreach (SongFile songFile in candidate.Files)
                                        {
                                            if (songFile.Name.Equals(fileName) && fileType == songFile.FileType)
                                            {
                                                matchingSongs.Add(candidate);
                                                // One matching file is enough to accept the
                                                // candidate.
                                                break;
                                            }
                                        }
                                    }
                                    // Make sure if we found a match for the id, we at least import it.
                                    if (matchingSongs.Count == 0 && idCandidates.Count > 0)
                                    {
                                        matchingSongs.Add(idCandidates[0]);
                                    }
                                }

                                if (matchingSongs.Count == 0)
                                {
                                    List<Song> titleCandidates = _app.Ldm.FindSongsByTitle(title);
                                    foreach (Song candidate in titleCandidates)
                                    {
                                        foreach (SongFile songFile in candidate.Files)
                                        {
                                            if (songFile.Name.Equals(fileName) && fileType == songFile.FileType)
                                            {
                                                matchingSongs.Add(candidate);
                                                break;
                                            }
                                        }
                                    }
                                    // Make sure if we found a match for the title, we at least import it.
                                    if (matchingSongs.Count == 0 && titleCandidates.Count > 0)
                                    {
                                        matchingSongs.Add(titleCandidates[0]);
                                    }
                                }

                                // Only the first match is used, even when several songs qualify.
                                if (matchingSongs.Count > 0)
                                {
                                    songs.Add(matchingSongs[0]);
                                }
                                else if (!CoreConfig.IsPaid && _app.Ldm.Songs.Count >= 8)
                                {
                                    _statusBuffer.Append(SelbeVel.Properties.Resources.FreeSongLimitReached);
                                    _statusBuffer.Append("\r\n");
                                }
                                else
                                {
                                    // There is a song in the requested setlist that isn't in the database.
                                    // Since we can't have a blank setlist, create a placeholder song in this case
                                    // that can be updated when they update in the tablet.
                                    _statusBuffer.Append(string.Format("No matching song was found for '{0}'. " +
                                        "Creating placeholder song.\n", title));
                                    // The placeholder gets one file of placeholder type with an
                                    // empty path and page range '1-1'. TableValuesInitialized is
                                    // set before AddSong; HandleUpdateSongs checks the same flag
                                    // before calling InitializeSong.
                                    Song placeholderSong = new Song();
                                    placeholderSong.Title = title;
                                    placeholderSong.AddFile(new SongFile("", -1, 
                                        FILE_TYPE_PLACEHOLDER, "1-1", 0, 0, 1, 0), false);
                                    placeholderSong.TableValuesInitialized = true;
                                    placeholderSong = _app.Ldm.AddSong(placeholderSong);
                                    // AddSong may return null, and the song is then left out of
                                    // the setlist.
                                    if (placeholderSong != null)
                                        songs.Add(placeholderSong);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Just keep going if something is borked
                    }
                }

                // Reached only when creating the setlist failed, since a found or created setlist
                // is assigned above.
                if (setlist == null)
                {
                    string name = CommonUtils.GetFileName(path);
                    _statusBuffer.Append(string.Format(
                        "A setlist name was not found in {0}. The file is invalid.\n", name));
                    _failedImports.Add(name);
                    _errorCount++;
                    return false;
                }

                // Add songs to the setlist
                setlist.Songs.Clear();
                // The setlist's song list is replaced rather than merged, in the order the XML
                // lists its songs; dropped songs leave no gap.
                foreach (Song s in songs)
                    setlist.AddSong(s);

                // Update the setlist in the database
                if (!_app.Ldm.UpdateGroupSongs(setlist))
                {
                    string name = CommonUtils.GetFileName(path);
                    _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.FileImportFailed, name));
                    _statusBuffer.Append("\n");
                    _failedImports.Add(name);
                    _errorCount++;
                }

                return true;

            }
            catch (Exception)
            {
                string name = CommonUtils.GetFileName(path);
                _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.FileImportFailed, name));
                _statusBuffer.Append("\n");
                _failedImports.Add(name);
                _errorCount++;
            }

            return false;
        }

        /**
         * Called to import mobilesheets file
         */
        public bool ImportMobileSheetsFile(string path, GroupAddList groups)
        {
            // Reads the archive header and dispatches to ImportSetlists or ImportSongs. The header
            // holds a fixed int checked against a constant, the IDENTIFIER_MAIN marker, a version
            // int, four flag bytes from version 5 on, then the metadata and songs markers, a
            // content type and an item count. Each failed step logs a message, raises the error
            // count and returns false, and exceptions are logged as a failed file.
            try
            {
                // _fileMap lives for one archive. It maps each path stored in the archive to the
                // output path chosen for it, so a file shared by several songs is written only
                // once.
                _fileMap = new Dictionary<string, string>();

                using (var input = new FileInputStream(path))
                {
                    // Setlist and song match answers from a previous archive are cleared here;
                    // ImportSetlists and ImportSongs also reset them for each setlist and song.
                    _setlistMatchAction = -1;
                    _songMatchAction = -1;

                    _fileCount++;

                    // The progress format strings are loaded once and kept for later archives.
                    if (_extractSetlistStr == null)
                    {
                        _extractSongStr = SelbeVel.Properties.Resources.ExtractingSong;
                        _extractSetlistStr = SelbeVel.Properties.Resources.ExtractingSetlist;
                        _extractSetlistSongStr = SelbeVel.Properties.Resources.ExtractingSongFromSetlist;
                    }

                    // Check the identifier
                    int identifier = input.ReadInt();
                    // A file whose first int differs from the expected archive signature is
                    // rejected before any section is searched.
                    if (identifier != -15755212)
                    {
                        _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.MsfNotValid, path));
                        _statusBuffer.Append("\n");
                        _errorCount++;
                        return false;
                    }

                    // Move on to the main section of the structure
                    if (!FindIdentifier(input, IDENTIFIER_MAIN))
                    {
                        _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.MsfImportError, path));
                        _statusBuffer.Append("\n");
                        _errorCount++;
                        return false;
                    }

                    // _currentMsfVersion gates most optional fields read below and in the Read
                    // helpers, so it must be set before any of them runs.
                    _currentMsfVersion = input.ReadInt();

                    // Read the flags.
                    if (_currentMsfVersion >= 5)
                    {
                        _includesMetadata = input.Read() > 0;
                        _includesAnnotations = input.Read() > 0;
                        _includesMidi = input.Read() > 0;
                        _includesAudioFiles = input.Read() > 0;
                    }
                    else
                    {
                        _includesMetadata = true;
                        _includesAnnotations = true;
                        _includesMidi = true;
                        _includesAudioFiles = true;
                    }

                    // A negative version is treated as a corrupt header.
                    if (_currentMsfVersion < 0 || !FindIdentifier(input, IDENTIFIER_METADATA))
                    {
                        _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.MsfImportError, path));
                        _statusBuffer.Append("\n");
                        _errorCount++;
                        return false;
                    }

                    // The version is compared with MAX_MSF_VERSION only after the metadata marker
                    // has been found, and a newer archive is refused outright.
                    if (_currentMsfVersion > MAX_MSF_VERSION)
                    {
                        _statusBuffer.Append(SelbeVel.Properties.Resources.MsfVersionMismatch);
                        _statusBuffer.Append("\n");
                        _errorCount++;
                        return false;
                    }

                    if (!FindIdentifier(input, IDENTIFIER_SONGS))
                    {
                        _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.MsfImportError, path));
                        _statusBuffer.Append("\n");
                        _errorCount++;
                        return false;
                    }

                    // The contents of the file can either be a list of songs or a list of setlists.
                    // Both will have a song list, but only setlists will have a setlist list.
                    int type = input.ReadInt();

                    // Get the number of setlists or songs included with this file.
                    int size = input.ReadInt();

                    // Content type 2 means setlists, each carrying its own songs; any other value
                    // is read as a plain list of size songs. The using block closes the stream
                    // whichever path returns.
                    if (type == 2)
                    {
                        // Import the setlists
                        return ImportSetlists(input, size, path);
                    }
                    else
                    {
                        // Import the songs
                        return ImportSongs(input, size, path, groups, null);
                    }
                }
            }
            catch (Exception)
            {
                _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.FileImportFailed, CommonUtils.GetFileName(path)));
                _statusBuffer.Append("\n");
                _failedImports.Add(CommonUtils.GetFileName(path));
                _errorCount++;
            }

            return false;
        }

        /**
         * Called when a .msf file to import contains setlists.
         **/
        protected bool ImportSetlists(FileInputStream input, int count, string path)
        {
            // Reads count setlists in order. For each one it finds the SETLIST_SECTION marker,
            // reads the name and song count, asks about a setlist with the same name, reads
            // optional per-song notes, imports the songs into a fresh Setlist, then replaces or
            // adds it in the library and attaches the notes. Any missing marker or failed step
            // stops the whole archive with false.
            string name;
            for (int x = 0; x < count; x++)
            {
                // Find the setlist sector
                if (!FindIdentifier(input, SETLIST_SECTION))
                {
                    _errorCount++;
                    return false;
                }

                name = input.ReadUTF();

                // The number of songs in the setlist.
                int songSetSize = input.ReadInt();

                if (_listener != null)
                    _listener.UpdateMsfProgress(string.Format(_extractSetlistStr, name));

                _setlistMatchAction = -1;
                // Both are reset per setlist, so an answer given for one setlist does not carry
                // over to the next.
                _setlistIsNew = true;

                // Create the dest setlist
                Setlist dest = new Setlist(name);

                // Check if setlist already exists.
                Setlist matchedSetlist = _app.Ldm.FindSetlistByTitle(name);
                // On UPDATE, the new setlist takes the old one's id, and the old one is deleted
                // after its songs are imported; on CREATE, both setlists end up in the library
                // with the same name.
                if (matchedSetlist != null)
                {
                    PromptOnSetlistMatch(dest.Name);

                    if (_listener.IsCanceled())
                        return false;

                    // Handle actions
                    if (_setlistMatchAction == SETLIST_ACTION_UPDATE)
                    {
                        _setlistIsNew = false;
                        dest.Id = matchedSetlist.Id;
                    }
                }

                string msg = string.Format(SelbeVel.Properties.Resources.MsfImportSetlist, dest.Name, songSetSize);
                _statusBuffer.Append(msg);
                _statusBuffer.Append("\n");

                // Ignore the text color
                input.SkipBytes(4 * 3);

                // From version 4, the notes block holds one entry per song in setlist order: a
                // flag byte, then for flagged songs an optional song id (version 15 and up), the
                // text, a show flag, a show time and, from version 6, text size and alignment.
                // Unflagged songs store null so that list positions stay aligned with song
                // positions.
                List<SetlistSongNotes> setlistSongNotes = new List<SetlistSongNotes>();
                if (_currentMsfVersion >= 4)
                {
                    if (!FindIdentifier(input, SETLIST_SONG_NOTES_SECTION))
                    {
                        _errorCount++;
                        return false;
                    }

                    for (int y = 0; y < songSetSize; y++)
                    {
                        bool hasNotes = input.Read() > 0;
                        if (hasNotes)
                        {
                            int noteSongId = -1;
                            if (_currentMsfVersion >= 15)
                                noteSongId = input.ReadInt();

                            string notes = input.ReadUTF();
                            bool show = input.Read() > 0;
                            int showTime = input.ReadInt();

                            // Older archives lack size and alignment, so the current display
                            // defaults are used.
                            int textSize = DisplayConfig.SongNotesTextSize;
                            int textAlignment = DisplayConfig.SongNotesTextAlignment;
                            if (_currentMsfVersion >= 6)
                            {
                                textSize = input.ReadInt();
                                textAlignment = input.ReadInt();
                            }

                            SetlistSongNotes song = new SetlistSongNotes(-1, noteSongId, -1, notes, show,
                                showTime, textSize, textAlignment);
                            setlistSongNotes.Add(song);
                        }
                        else
                            setlistSongNotes.Add(null);
                    }

                    if (!FindIdentifier(input, END_SETLIST_SONG_NOTES))
                    {
                        _errorCount++;
                        return false;
                    }
                }

                // Songs are read with an empty group list and with dest as the parent, so
                // ImportSongs appends each added or updated song to dest.Songs.
                if (!ImportSongs(input, songSetSize, path, new GroupAddList(), dest))
                {
                    // A cancel also makes ImportSongs return false, so the error text is logged
                    // only when the import was not cancelled, while the error count still rises.
                    if (!_listener.IsCanceled())
                    {
                        _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.MsfImportError, path));
                        _statusBuffer.Append("\n");
                    }
                    _errorCount++;
                    return false;
                }

                if (_listener.IsCanceled())
                    return false;

                // If updating (setlist with same name already existed), delete and re-add it.
                if (!_setlistIsNew)
                {
                    // Update means delete, then re-add: the old setlist is removed only after all
                    // its songs were imported, and dest is then added carrying the old id.
                    if (!_app.Ldm.DeleteSetlist(matchedSetlist))
                    {
                        _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.MsfImportSetlistFailed, dest.Name));
                        _statusBuffer.Append("\n");
                        _errorCount++;
                        return false;
                    }
                }

                // Add the setlist.
                if (!_app.Ldm.AddSetlist(dest))
                {
                    _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.MsfImportSetlistFailed, dest.Name));
                    _statusBuffer.Append("\n");
                    _errorCount++;
                    return false;
                }

                // Add setlist song notes.
                if (_currentMsfVersion >= 4 && setlistSongNotes.Count > 0)
                {
                    // All note writes share one transaction. Notes without a stored song id, or
                    // from archives before version 15, are bound to the song at the same index in
                    // dest.Songs, so this relies on ImportSongs having appended the songs in
                    // archive order; for example, the notes at index 2 go to dest.Songs[2].
                    _app.Ldm.BeginTransaction();

                    dest.SongNotesMap = new SparseArray<SetlistSongNotes>();
                    int setlistSongCnt = setlistSongNotes.Count;
                    for (int y = 0; y < setlistSongCnt; y++)
                    {
                        SetlistSongNotes notes = setlistSongNotes[y];
                        if (notes != null)
                        {
                            if (notes.SongId < 0 || _currentMsfVersion < 15)
                                notes.SongId = dest.Songs[y].Id;
                            notes.SetlistId = dest.Id;

                            dest.SongNotesMap.Put(notes.SongId, notes);
                            _app.Ldm.SetSetlistSongNotes(dest, notes);
                        }
                    }

                    _app.Ldm.EndTransaction(true);
                }

                // Find the end of the setlist
                if (!FindIdentifier(input, END_SETLIST))
                {
                    _errorCount++;
                    return false;
                }
            }

            return true;
        }

        // Break up file representation of entities
        protected void ConvertToList(string values, List<string> list)
        {
            // Splits a pre-version-8 comma list. For example, 'Rock,,Pop' yields 'Rock' and 'Pop':
            // empty entries are dropped, and spaces around names are kept.
            string[] items = values.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string s in items)
            {
                if (s.Length > 0)
                    list.Add(s);
            }
        }

        /// <summary>
        /// Appends each item of source that dest does not yet contain, using List.Contains, so what
        /// counts as a duplicate is whatever Equals means for T. A null source adds nothing, and
        /// new items go at the end of dest.
        /// </summary>
        public static void AddNonDuplicates<T>(List<T> source, List<T> dest)
        {
            if (source == null)
                return;

            foreach (T t in source)
            {
                if (!dest.Contains(t))
                    dest.Add(t);
            }
        }

        protected void ReadStringList(FileInputStream input, List<string> list)
        {
            // Layout from version 8 on: an int count followed by that many UTF strings; a count of
            // zero or less reads nothing more.
            int count = input.ReadInt();
            for (int x = 0; x < count; x++)
                list.Add(input.ReadUTF());
        }

        /**
         * Called to import songs from an msf file.
         * 
         * @param input - The input stream of the file being read
         * @param count - The number of songs in the set.
         * 
         * @returns True if import completed successfully.
         */
        protected bool ImportSongs(FileInputStream input, int count, string path, GroupAddList groups, Setlist parentSetlist)
        {
            // Reads count song records and adds each to the library, or updates a matched song. A
            // record holds the title, an optional song id, a metadata block when the header says
            // metadata is included, page records closed by END_SONG_PAGE, then tagged sections for
            // audio, links, smart buttons, MIDI, metronome, scroll, display and files, closed by
            // END_SONG. Audio is sent to the tablet and awaited before groups are resolved and the
            // song is saved; the first structural error, failed save or cancel returns false.
            uint id;

            for (int x = 0; x < count; x++)
            {
                // Checked before each song, so a long archive stops as soon as the library holds
                // eight songs on an unpaid install.
                if (!CoreConfig.IsPaid && _app.Ldm.Songs.Count >= 8)
                {
                    _statusBuffer.Append(SelbeVel.Properties.Resources.FreeSongLimitReached);
                    _statusBuffer.Append("\r\n");
                    _errorCount++;
                    return false;
                }

                // Read the next entity.
                if (!FindIdentifier(input, IDENTIFIER_SONG))
                {
                    _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.MsfImportError, path));
                    _statusBuffer.Append("\n");
                    _errorCount++;
                    return false;
                }

                List<string> albums = new List<string>();
                List<string> artists = new List<string>();
                List<string> genres = new List<string>();
                List<string> sources = new List<string>();
                List<string> customs = new List<string>();
                List<string> composers = new List<string>();
                List<string> keys = new List<string>();
                List<string> signatures = new List<string>();
                List<string> years = new List<string>();
                List<string> collections = new List<string>();

                // Clear the current values
                _currentSong = null;
                // Per-song state read by GetMsfOutputPath: _currentSong and _songIsNew let it
                // reuse paths that already belong to the song being updated, without prompting.
                _songMatchAction = -1;
                _songIsNew = true;

                // Get the title
                Song song = new Song();
                song.Title = input.ReadUTF();
                Song existingSong = null;

                // The song id exists only from version 12 on; 0 means no id and skips the id
                // lookup.
                int songId = 0;
                if (_currentMsfVersion >= 12)
                    songId = input.ReadInt();

                if (_listener != null)
                {
                    if (parentSetlist != null)
                        _listener.UpdateMsfProgress(string.Format(_extractSetlistSongStr, song.Title, parentSetlist.Name));
                    else
                        _listener.UpdateMsfProgress(string.Format(_extractSongStr, song.Title));
                }

                // Check if this song was matched with anything.
                if (songId > 0)
                {
                    // The first song with that id is taken as the match.
                    List<Song> possibleMatches = _app.Ldm.FindSongsBySongId(songId);
                    if (possibleMatches.Count > 0)
                        existingSong = possibleMatches[0];
                }

                // If not, find anything else by title
                int extraMatches = 0;
                // SongCountMap counts how often each title has gone through title matching in this
                // importer, and extraMatches is the number of earlier songs with this title. For
                // example, in a setlist update the first 'Intro' gets 0 and is updated silently,
                // while a second 'Intro' gets 1 and goes through the prompt or the apply-to-all
                // answer.
                if (existingSong == null)
                {
                    existingSong = _app.Ldm.FindSongByTitle(song.Title);
                    extraMatches = SongCountMap.Get(song.Title, 0);
                    SongCountMap[song.Title] = extraMatches + 1;
                }

                if (existingSong != null)
                {
                    if (_setlistMatchAction == SETLIST_ACTION_UPDATE && extraMatches == 0)
                        _songMatchAction = SONG_ACTION_UPDATE;
                    else if (_applyToAllSongs)
                        _songMatchAction = _allSongsMatchAction;
                    else
                    {
                        // PromptOnSongMatch stores the answer in _songMatchAction, and also in
                        // _allSongsMatchAction, for when the user ticked apply to all; dismissing
                        // it cancels the import.
                        PromptOnSongMatch(existingSong.Title);

                        if (_listener.IsCanceled())
                            return false;
                    }
                    // Any answer other than update, create included, keeps _songIsNew true, so a
                    // separate song is added.
                    if (_songMatchAction == SONG_ACTION_UPDATE)
                    {
                        _songIsNew = false;
                        song.Id = existingSong.Id;
                        _currentSong = existingSong;
                    }
                }
                
                if (_listener.IsCanceled())
                    return false;

                SongNotes notes = null;
                // The metadata block is present only when the archive header flag says so; without
                // it the reader goes straight to the page count.
                if (_includesMetadata)
                {
                    song.CustomSortTitle = input.ReadUTF();

                    // Older versions store the groups as comma separated strings
                    if (_currentMsfVersion < 8)
                    {
                        // Before version 8, each group type was one comma-separated string; from
                        // version 8 on, it is a counted string list.
                        ConvertToList(input.ReadUTF(), albums);
                        ConvertToList(input.ReadUTF(), artists);
                        ConvertToList(input.ReadUTF(), genres);
                        ConvertToList(input.ReadUTF(), sources);
                    }
                    else
                    {
                        ReadStringList(input, albums);
                        ReadStringList(input, artists);
                        ReadStringList(input, genres);
                        ReadStringList(input, sources);
                    }

                    // Get misc metadata
                    song.Keywords = input.ReadUTF();
                    song.Custom = input.ReadUTF();
                    song.Custom2 = input.ReadUTF();

                    // The old types
                    if (_currentMsfVersion < 8)
                    {
                        ConvertToList(input.ReadUTF(), customs);
                        ConvertToList(input.ReadUTF(), composers);
                    }
                    else
                    {
                        ReadStringList(input, customs);
                        ReadStringList(input, composers);
                    }

                    // Get misc metadata
                    song.Difficulty = input.ReadInt();

                    // The old types
                    if (_currentMsfVersion < 8)
                    {
                        ConvertToList(input.ReadUTF(), keys);
                        ConvertToList(input.ReadUTF(), signatures);
                        ConvertToList(input.ReadUTF(), years);
                    }
                    else
                    {
                        ReadStringList(input, keys);
                        ReadStringList(input, signatures);
                        ReadStringList(input, years);
                    }

                    song.Duration = input.ReadInt();
                    song.Rating = input.ReadInt();

                    // Get the tempo count, and tempo's
                    int tempoCount = input.ReadInt();
                    // A count followed by that many tempo ints.
                    for (int y = 0; y < tempoCount; y++)
                        song.Tempos.Add(input.ReadInt());

                    // Get the collections
                    if (_currentMsfVersion >= 9)
                    {
                        // Collections exist from version 9 on.
                        ReadStringList(input, collections);
                    }
                }

                // Get the pages count
                song.TotalPages = input.ReadInt();

                if (_includesMetadata)
                {
                    // Second metadata block, after the page count; it ends with 32 bytes that are
                    // skipped below.
                    song.OrientationLock = input.ReadInt();
                    song.VerticalScrollZoom = input.ReadFloat();
                    song.Sharpen = input.Read() > 0;
                    song.SharpenLevel = input.ReadInt();
                    song.AutoStartAudio = input.Read() > 0;

                    // Read the song notes.
                    if (input.Read() > 0)
                    {
                        // Notes block: the text, then a show flag and display time from version 4,
                        // then size and alignment from version 6. The notes are saved only after
                        // the song has its final id.
                        notes = new SongNotes();
                        notes.Notes = input.ReadUTF();

                        if (_currentMsfVersion >= 4)
                        {
                            notes.ShowOnLoad = input.Read() > 0;
                            notes.DisplayTime = input.ReadInt();
                        }

                        if (_currentMsfVersion >= 6)
                        {
                            notes.TextSize = input.ReadInt();
                            notes.TextAlignment = input.ReadInt();
                        }
                    }

                    // These 32 bytes are read past without being interpreted.
                    input.SkipBytes(32);
                }

                // Get the page count.
                int pageCount = input.ReadInt();
                // Each page starts at IDENTIFIER_SONG_PAGE, with any bytes before it skipped by
                // FindIdentifier. Next come the absolute page and page group ints and, with
                // metadata, the zoom, pan, offset, rotation and beats fields.
                for (int y = 0; y < pageCount; y++)
                {
                    if (_listener.IsCanceled())
                        return false;

                    // Get the page info header
                    if (!FindIdentifier(input, IDENTIFIER_SONG_PAGE))
                    {
                        _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.MsfImportError, path));
                        _statusBuffer.Append("\n");
                        _errorCount++;
                        return false;
                    }

                    // Read the page settings
                    int absolutePage = input.ReadInt();
                    int pageGroup = input.ReadInt();
                    PageInfo info = new PageInfo(absolutePage, pageGroup);
                    info.Annotations = new AnnotationLayerList();

                    if (_includesMetadata)
                    {
                        info.PortraitZoom = input.ReadFloat();
                        info.PortraitPanX = input.ReadFloat();
                        info.PortraitPanY = input.ReadFloat();
                        info.LandscapeZoom = input.ReadFloat();
                        info.LandscapePanX = input.ReadFloat();
                        info.LandscapePanY = input.ReadFloat();
                        info.FirstHalfOffsetY = input.ReadInt();
                        info.SecondHalfOffsetY = input.ReadInt();
                        info.Rotation = input.ReadInt();
                        info.BeatsPerPage = input.ReadInt();
                    }

                    // Tagged sections follow until END_SONG_PAGE. Each step reads one int as a
                    // tag, and values not listed in the switch are passed over, so the reader
                    // advances four bytes at a time until it meets a known tag.
                    while (true)
                    {
                        id = (uint)input.ReadInt();
                        switch (id)
                        {
                            case SONG_BOOKMARK:
                                info.Bookmark = new Bookmark(-1, input.ReadUTF(), info.AbsolutePage, input.ReadByte(), song);
                                if (!FindIdentifier(input, END_SONG_BOOKMARK))
                                {
                                    _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.MsfImportError, path));
                                    _statusBuffer.Append("\n");
                                    _errorCount++;
                                    return false;
                                }
                                break;
                            case SONG_PAGE_BOUNDS:
                                info.Bounds = new SelbeVel.Rect(input.ReadInt(), input.ReadInt(),
                                    input.ReadInt(), input.ReadInt());
                                if (!FindIdentifier(input, END_SONG_PAGE_BOUNDS))
                                {
                                    _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.MsfImportError, path));
                                    _statusBuffer.Append("\n");
                                    _errorCount++;
                                    return false;
                                }
                                break;
                            case SONG_ANNOTATION:
                                // Read errors in an annotation or layer are swallowed; the
                                // FindIdentifier call that follows then scans forward to the end
                                // marker, so a damaged annotation is dropped while the rest of the
                                // page is kept.
                                try
                                {
                                    ReadAnnotation(input, info);
                                }
                                catch (Exception)
                                {
                                }

                                // Make sure we got to the end
                                if (!FindIdentifier(input, END_SONG_ANNOTATION))
                                {
                                    _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.MsfImportError, path));
                                    _statusBuffer.Append("\n");
                                    _errorCount++;
                                    return false;
                                }
                                break;
                            case SONG_ANNOTATION_LAYER:
                                try
                                {
                                    ReadLayer(input, info);
                                }
                                catch (Exception)
                                {
                                }

                                // Make sure we got to the end
                                if (!FindIdentifier(input, END_SONG_ANNOTATION_LAYER))
                                {
                                    _statusBuffer.Append($"Unrecoverable error while importing file {path}. Aborting import.");
                                    _statusBuffer.AppendLine();
                                    _errorCount++;
                                    return false;
                                }
                                break;
                            case SONG_HALF_PAGE:
                                try
                                {
                                    info.HalfPagePos = new HalfPagePos();
                                    info.HalfPagePos.Pos = input.ReadFloat();
                                }
                                catch (Exception)
                                {
                                }

                                if (!FindIdentifier(input, END_SONG_HALF_PAGE))
                                {
                                    StatusBuffer.Append(string.Format(SelbeVel.Properties.Resources.MsfImportError, path));
                                    StatusBuffer.Append("\n");
                                    _errorCount++;
                                    return false;
                                }
                                break;
                        }
                        // We are done with this page if its the end identifier.
                        if (id == END_SONG_PAGE)
                            break;
                    }

                    // Make sure the page has at least one layer
                    if (info.Annotations.Count == 0)
                        info.Annotations.Add(new AnnotationLayer(-1, DatabaseManager.LayerStr, info.AbsolutePage, true, 0));

                    // Pages are appended in archive order, and their index in song.Pages is what
                    // the file-to-page mapping below relies on.
                    song.Pages.Add(info);
                }

                // Song-level sections may come in any order until END_SONG. As in the page loop,
                // an unrecognised int is skipped and the next int is read; cancellation is checked
                // before each tag.
                while (true)
                {
                    if (_listener.IsCanceled())
                        return false;

                    id = (uint)input.ReadInt();
                    if (id == SONG_AUDIO_FILE)
                    {
                        // ReadAudioFile may prompt about a path conflict, so cancellation is
                        // checked again before the end marker is searched.
                        ReadAudioFile(input, song);

                        if (_listener.IsCanceled())
                            return false;

                        // Find the end.
                        if (!FindIdentifier(input, END_SONG_AUDIO_FILE))
                        {
                            _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.MsfImportError, path));
                            _statusBuffer.Append("\n");
                            _errorCount++;
                            return false;
                        }
                    }
                    else if (id == SONG_LINK_POINT)
                    {
                        ReadLinkPoint(input, song);

                        // Find the end.
                        if (!FindIdentifier(input, END_SONG_LINK_POINT))
                        {
                            _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.MsfImportError, path));
                            _statusBuffer.Append("\n");
                            _errorCount++;
                            return false;
                        }
                    }
                    else if (id == SONG_SMART_BUTTON)
                    {
                        ReadSmartButton(input, song);

                        // Find the end.
                        if (!FindIdentifier(input, END_SONG_SMART_BUTTON))
                        {
                            _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.MsfImportError, path));
                            _statusBuffer.Append("\n");
                            _errorCount++;
                            return false;
                        }
                    }
                    else if (id == SONG_MIDI_COMMAND)
                    {
                        // A MIDI command section holds one command; nested commands, if any, are
                        // read inside ReadMidiCommand.
                        song.MidiCommands.Add(ReadMidiCommand(input));

                        // Find the end.
                        if (!FindIdentifier(input, END_SONG_MIDI_COMMAND))
                        {
                            _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.MsfImportError, path));
                            _statusBuffer.Append("\n");
                            _errorCount++;
                            return false;
                        }
                    }
                    else if (id == SONG_METRONOME_SETTINGS)
                    {
                        ReadMetronomeSettings(input, song);

                        // Find the end.
                        if (!FindIdentifier(input, END_SONG_METRONOME_SETTINGS))
                        {
                            _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.MsfImportError, path));
                            _statusBuffer.Append("\n");
                            _errorCount++;
                            return false;
                        }
                    }
                    else if (id == SONG_SCROLL_SETTINGS)
                    {
                        ReadScrollSettings(input, song);

                        // Find the end.
                        if (!FindIdentifier(input, END_SONG_SCROLL_SETTINGS))
                        {
                            _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.MsfImportError, path));
                            _statusBuffer.Append("\n");
                            _errorCount++;
                            return false;
                        }
                    }
                    else if (id == SONG_DISPLAY_SETTINGS)
                    {
                        ReadDisplaySettings(input, song);

                        // Find the end.
                        if (!FindIdentifier(input, END_SONG_DISPLAY_SETTINGS))
                        {
                            _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.MsfImportError, path));
                            _statusBuffer.AppendLine();
                            _errorCount++;
                            return false;
                        }
                    }
                    else if (id == SONG_FILE)
                    {
                        // ReadSongFile may open conflict dialogs and copy the file out of the
                        // stream.
                        ReadSongFile(input, song);

                        if (_listener.IsCanceled())
                            return false;

                        // Find the end.
                        if (!FindIdentifier(input, END_SONG_FILE))
                        {
                            _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.MsfImportError, path));
                            _statusBuffer.Append("\n");
                            _errorCount++;
                            return false;
                        }
                    }
                    else if (id == END_SONG)
                        break;
                }

                // Save the audio file if it exists
                if (song.AudioFiles.Count > 0)
                {
                    // When subdirectories are on, the audio goes under a folder named after the
                    // trimmed title, as prepared by FileUtils.PrepareFilename.
                    string relativeDir = "";
                    if (StorageConfig.CreateSubdirectories)
                        relativeDir = FileUtils.PrepareFilename(song.Title.Trim());

                    // _songWithAudio is the song OnTrackPaths fills in, so it is set before
                    // SendTracks and stays set until the wait below ends. A song not yet in the
                    // library is announced with the next id the library will hand out.
                    _songWithAudio = song;
                    if (!_handler.SendTracks(song, song.Id < 0 ? _app.Ldm.GetNextSongId() : song.Id, 1, relativeDir, this))
                    {
                        // A failed send shows an error on the UI thread and cancels the entire
                        // import, not just this song.
                        _primaryDispatcher.Invoke(() =>
                        {
                            MessageBox.Show(WindowManager.ApplicationWindow,
                                "An error was encountered while adding or modifying song. Verify that the connection is still valid to the wireless network.", "Error Adding or Modifing Song",
                                MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        });
                        _listener.Cancel();
                        return false;
                    }

                    // Waits in one-second slices so that a cancel or a lost connection ends the
                    // wait; otherwise it waits until OnTrackPaths signals.
                    while (!_audioWaitEvent.WaitOne(1000))
                    {
                        if (_listener.IsCanceled() || !_handler.IsConnected)
                        {
                            if (!_listener.IsCanceled())
                                _listener.Cancel();

                            return false;
                        }
                    }

                    _songWithAudio = null;
                }

                // Nothing to do if there are no files.
                if (song.Files.Count == 0 || _listener.IsCanceled())
                    continue;

                // Update the file page ref.
                int page = 0;
                // A song with no files, or a cancelled import, was skipped just above without
                // being saved or counted. Pages are assigned to files in order, each file taking
                // as many pages as its NumPages: for example, files of 2 and 3 pages map pages 0-1
                // to file 0 and pages 2-4 to file 1. This expects song.Pages to hold at least the
                // sum of all NumPages values.
                int fileSize = song.Files.Count;
                for (int y = 0; y < fileSize; y++)
                {
                    SongFile file = song.Files[y];
                    int filePages = file.NumPages;
                    for (int z = page; z < page + filePages; z++)
                    {
                        PageInfo info = song.Pages[z];
                        info.File = file;
                        info.FileIndex = y;
                    }
                    page += filePages;
                }

                // Import the groups
                List<Album> listAlb = new List<Album>();
                // Each group name is looked up through the library's mapping for its type and
                // created when missing; a failed creation is logged and the name dropped. The same
                // pattern repeats for each group type below.
                foreach (string albumName in  albums)
                {
                    Album alb;
                    SongGroup group = _app.Ldm.FindGroup<Album>(Album._dbList, albumName, _app.Ldm._albumMapping);
                    if (group != null)
                        alb = (Album) group;
                    else
                        alb = _app.Ldm.AddNewAlbum(albumName);

                    if (alb == null)
                    {
                        _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.FailedAddGroup, albumName));
                        _statusBuffer.Append("\n");
                    }
                    else
                        listAlb.Add(alb);
                }
                // Groups the caller chose for the whole import are appended after the song's own
                // groups, skipping ones already present.
                AddNonDuplicates(groups.Albums, listAlb);

                List<Artist> listArtists = new List<Artist>();
                foreach (string artistName in artists)
                {
                    Artist artist;
                    SongGroup group = _app.Ldm.FindGroup<Artist>(Artist._dbList, artistName, _app.Ldm._artistMapping);
                    if (group != null)
                        artist = (Artist)group;
                    else
                        artist = _app.Ldm.AddNewArtist(artistName);

                    if (artist == null)
                    {
                        _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.FailedAddGroup, artistName));
                        _statusBuffer.Append("\n");
                    }
                    else
                        listArtists.Add(artist);
                }
                AddNonDuplicates(groups.Artists, listArtists);

                List<Genre> listGenre = new List<Genre>();
                foreach (string genreName in genres)
                {
                    Genre genre;
                    SongGroup group = _app.Ldm.FindGroup<Genre>(Genre._dbList, genreName, _app.Ldm._genreMapping);
                    if (group != null)
                        genre = (Genre)group;
                    else
                        genre = _app.Ldm.AddNewGenre(genreName);

                    if (genre == null)
                    {
                        _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.FailedAddGroup, genreName));
                        _statusBuffer.Append("\n");
                    }
                    else
                        listGenre.Add(genre);
                }
                AddNonDuplicates(groups.Genres, listGenre);

                List<SourceType> listSource = new List<SourceType>();
                foreach (string sourceName in sources)
                {
                    SourceType source;
                    SongGroup group = _app.Ldm.FindGroup<SourceType>(SourceType._dbList, sourceName, _app.Ldm._sourceMapping);
                    if (group != null)
                        source = (SourceType)group;
                    else
                        source = _app.Ldm.AddNewSourceType(sourceName);

                    if (source == null)
                    {
                        _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.FailedAddGroup, sourceName));
                        _statusBuffer.Append("\n");
                    }
                    else
                        listSource.Add(source);
                }
                AddNonDuplicates(groups.SourceTypes, listSource);

                List<CustomGroup> listCustom = new List<CustomGroup>();
                foreach (string customName in customs)
                {
                    CustomGroup custom;
                    SongGroup group = _app.Ldm.FindGroup<CustomGroup>(CustomGroup._dbList, customName, _app.Ldm._customMapping);
                    if (group != null)
                        custom = (CustomGroup)group;
                    else
                        custom = _app.Ldm.AddNewCustomGroup(customName);

                    if (custom == null)
                    {
                        _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.FailedAddGroup, customName));
                        _statusBuffer.Append("\n");
                    }
                    else
                        listCustom.Add(custom);
                }
                AddNonDuplicates(groups.CustomGroups, listCustom);

                List<Composer> listComposer = new List<Composer>();
                foreach (string composerName in composers)
                {
                    Composer composer;
                    SongGroup group = _app.Ldm.FindGroup<Composer>(Composer._dbList, composerName, _app.Ldm._composerMapping);
                    if (group != null)
                        composer = (Composer)group;
                    else
                        composer = _app.Ldm.AddNewComposer(composerName);
                    if (composer == null)
                    {
                        _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.FailedAddGroup, composerName));
                        _statusBuffer.Append("\n");
                    }
                    else
                        listComposer.Add(composer);
                }
                AddNonDuplicates(groups.Composers, listComposer);

                List<Key> listKey = new List<Key>();
                foreach (string keyName in keys)
                {
                    Key key;
                    SongGroup group = _app.Ldm.FindGroup<Key>(Key._dbList, keyName, _app.Ldm._keyMapping);
                    if (group != null)
                        key = (Key)group;
                    else
                        key = _app.Ldm.AddNewKey(keyName);
                    if (key == null)
                    {
                        _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.FailedAddGroup, keyName));
                        _statusBuffer.Append("\n");
                    }
                    else
                        listKey.Add(key);
                }
                AddNonDuplicates(groups.Keys, listKey);

                List<Signature> listSignature = new List<Signature>();
                foreach (string signatureName in signatures)
                {
                    Signature signature;
                    SongGroup group = _app.Ldm.FindGroup<Signature>(Signature._dbList, signatureName, _app.Ldm._signatureMapping);
                    if (group != null)
                        signature = (Signature)group;
                    else
                        signature = _app.Ldm.AddNewSignature(signatureName);

                    if (signature == null)
                    {
                        _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.FailedAddGroup, signatureName));
                        _statusBuffer.Append("\n");
                    }
                    else
                        listSignature.Add(signature);
                }
                AddNonDuplicates(groups.Signatures, listSignature);

                List<Year> listYears = new List<Year>();
                foreach (string yearName in years)
                {
                    Year year;
                    SongGroup group = _app.Ldm.FindGroup<Year>(Year._dbList, yearName, _app.Ldm._yearMapping);
                    if (group != null)
                        year = (Year)group;
                    else
                        year = _app.Ldm.AddNewYear(yearName);

                    if (year == null)
                    {
                        _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.FailedAddGroup, yearName));
                        _statusBuffer.Append("\n");
                    }
                    else
                        listYears.Add(year);
                }
                AddNonDuplicates(groups.Years, listYears);

                List<Collection> listCollections = new List<Collection>();
                foreach (string collectionName in collections)
                {
                    Collection collection;
                    SongGroup group = _app.Ldm.FindGroup<Collection>(Collection._dbList, collectionName, _app.Ldm._collectionMapping);
                    if (group != null)
                        collection = (Collection)group;
                    else
                        collection = _app.Ldm.AddCollection(collectionName);

                    if (collection == null)
                    {
                        _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.FailedAddGroup,  collectionName));
                        _statusBuffer.Append("\n");
                    }
                    else
                        listCollections.Add(collection);
                }
                AddNonDuplicates(groups.Collections, listCollections);

                // ==============================================================
                //    Finally add or update the song
                // ==============================================================

                if (_songIsNew)
                {
                    // A new song is stored with all its groups, files, audio files and pages in
                    // one call, and a null result aborts the archive.
                    Song addedSong = _app.Ldm.AddSong(listAlb, listArtists, listGenre, listSource, listComposer, listCustom, 
                        song.Files, song.AudioFiles, song.Pages, listKey, listSignature, listYears, listCollections, song);

                    if (addedSong == null)
                    {
                        _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.MsfImportSongFailed, song.Title));
                        _statusBuffer.Append("\n");
                        _errorCount++;
                        return false;
                    }

                    // The new song is also recorded as a recent entry.
                    _app.Ldm.AddRecentObjectToDB(new RecentEntry(-1, addedSong));

                    // Update the current IDs.
                    if (addedSong.ScrollSettings != null)
                        addedSong.ScrollSettings.SongId = addedSong.Id;

                    // A song with no metronome section in the archive gets default settings, so
                    // CreateMetronomeSettings always has an object to store.
                    if (addedSong.MetronomeSettings == null)
                        addedSong.MetronomeSettings = new MetronomeSettings();

                    _app.Ldm.CreateMetronomeSettings(addedSong);

                    if (parentSetlist != null)
                        parentSetlist.AddSong(addedSong);
                    // existingSong now names the stored song in both branches, so the notes,
                    // setlist and status code below works the same for new and updated songs.
                    existingSong = addedSong;
                }
                else
                {
                    // The matched song is updated in the library with the imported values and the
                    // new group lists; a failed update aborts the archive.
                    if (!_app.Ldm.UpdateSong(song, existingSong, listAlb, listArtists, listGenre, listComposer, listCustom,
                            listKey, listSignature, listSource, listYears, listCollections, false))
                    {
                        _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.MsfImportSongFailed, song.Title));
                        _statusBuffer.Append("\n");
                        _errorCount++;
                        return false;
                    }

                    // Sync up values from the import song onto existing song
                    song.TableValuesInitialized = true;
                    existingSong.Clone(song, false);

                    if (parentSetlist != null)
                        parentSetlist.AddSong(existingSong);
                }

                // Save song notes if there are any
                if (notes != null)
                {
                    // Notes are bound to the stored song's id only now, because a new song has no
                    // id until AddSong returns.
                    notes.SongId = existingSong.Id;
                    existingSong.Notes = notes;
                    _app.Ldm.SetSongNotes(existingSong);
                }

                if (_listener.IsCanceled())
                    return false;

                // Setlists in the caller's group list also receive the song; ImportSetlists passes
                // a fresh list, so this matters for plain song archives.
                if (groups.Setlists != null)
                {
                    foreach (Setlist l in groups.Setlists)
                        _app.Ldm.AddSongToGroup(l, existingSong);
                }

                _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.MsfImportSuccess, existingSong.Title));
                _statusBuffer.Append("\n");
                _songs.Add(existingSong);
            }

            return true;
        }

        protected void PromptOnSetlistMatch(String title)
        {
            // Shows a three-way prompt on the UI thread and blocks the worker until it closes.
            // Create and Update set _setlistMatchAction; Cancel, or dismissing the dialog, cancels
            // the whole import and resets the action to -1, which callers detect through
            // IsCanceled.
            _primaryDispatcher.Invoke(() =>
            {
                MessageBoxEx messageBox = new MessageBoxEx();
                messageBox.Owner = WindowManager.ApplicationWindow;
                messageBox.Title = SelbeVel.Properties.Resources.SetlistMatchTitle;

                string msg = string.Format(SelbeVel.Properties.Resources.SetlistMatchFound, title);
                messageBox.Message = msg;
                messageBox.SetPositiveButton("Create", () =>
                {
                    _setlistMatchAction = SETLIST_ACTION_CREATE;
                });
                messageBox.SetNeutralButton(SelbeVel.Properties.Resources.Update, () =>
                {
                    _setlistMatchAction = SETLIST_ACTION_UPDATE;
                });
                messageBox.SetNegativeButton(SelbeVel.Properties.Resources.Cancel, () =>
                {
                    _listener.Cancel();
                    _setlistMatchAction = -1;
                });

                if (messageBox.ShowDialog() == false)
                {
                    _listener.Cancel();
                    _setlistMatchAction = -1;
                }
            });
        }

        protected void PromptOnSongMatch(String title)
        {
            // Blocks until SongConflictDialog closes. A dismissed dialog cancels the import;
            // otherwise the chosen action is stored both for this song and as the apply-to-all
            // answer, and the ApplyToAll tick decides whether ImportSongs keeps asking.
            _primaryDispatcher.Invoke(() =>
            {
                SongConflictDialog dialog = new SongConflictDialog(title);
                dialog.Owner = WindowManager.ApplicationWindow;
                if (dialog.ShowDialog() == false)
                {
                    _listener.Cancel();
                    _songMatchAction = -1;
                    return;
                }

                _songMatchAction = dialog.SelectedAction;
                _applyToAllSongs = dialog.ApplyToAll;
                _allSongsMatchAction = dialog.SelectedAction;
            });
        }

        /**
         * Called to read the audio file information
         */
        protected void ReadAudioFile(FileInputStream input, Song song)
        {
            // Reads one audio record: position, name, durations and crop points, a half flag and
            // its duration, speed (version 2 and up), key (5 and up), hash (23 and up), the file
            // name, reverb level and mix (11 and up), the byte size and the path stored in the
            // archive, followed by the file bytes. The order of these reads must match the writer
            // exactly.
            int pos = input.ReadInt();
            string name = input.ReadUTF();

            int duration = input.ReadInt();
            int playDuration = input.ReadInt();
            int cropStart = input.ReadInt();
            int cropEnd = input.ReadInt();

            int isHalft = input.Read();
            int halftDur = input.ReadInt();
            float speed = 1.0f;

            string key = "";
            int reverbLevel = 0;
            float reverbMix = 1f;
            int hash = 0;
            if (_currentMsfVersion >= 2)
            {
                speed = input.ReadFloat();
            }
            if (_currentMsfVersion >= 5)
            {
                key = input.ReadUTF();
            }
            if (_currentMsfVersion >= 23)
            {
                hash = input.ReadInt();
            }

            string fileName = input.ReadUTF();

            if (_currentMsfVersion >= 11)
            {
                reverbLevel = input.ReadInt();
                reverbMix = input.ReadFloat();
            }

            long filesize = input.ReadLong();

            // Read the common path.
            string commonPath = input.ReadUTF();

            // Check if we've already imported this song
            string cachedPath = null;
            // A stored path already seen in this archive reuses the output path chosen the first
            // time and writes nothing; only a new path goes to GetMsfOutputPath, which may prompt.
            _fileMap.TryGetValue(commonPath, out cachedPath);
            bool newFile = cachedPath == null;
            if (newFile)
            {
                cachedPath = GetMsfOutputPath(song.Title, fileName, true, filesize, input);
            }

            // The path might be blank, in this case the file is skipped
            if (cachedPath.Length > 0)
            {
                // Get the copy path
                string copyParent = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                    "\\Cynonix\\MobileSheetsProCompanion";
                // Archive bytes are copied into a folder under the user's application data
                // directory, and this local copy becomes the audio file's LocalPath.
                if (!Directory.Exists(copyParent))
                    Directory.CreateDirectory(copyParent);

                // GetCopyPath keeps only the final name part, so the copy lands directly in that
                // folder whatever directories the stored name contains.
                string copyPath = GetCopyPath(copyParent, fileName);
                if (newFile)
                {
                    // Write the data
                    StorageUtils.WriteBytesToFile(_dataBuffer, filesize, new File(copyPath), input);
                    _fileMap[commonPath] = cachedPath;
                }

                // Archives before version 23 carry no hash, so it is computed from the local copy;
                // an empty file keeps 0.
                if (hash == 0 && filesize > 0)
                    hash = FileUtils.Hash(copyPath);

                AudioFile audioFile = new AudioFile(-1, name, cachedPath, pos, filesize, new File(copyPath).LastModified,
                    duration, playDuration, cropStart, cropEnd, isHalft > 0, halftDur, speed,
                    key, reverbLevel, reverbMix, hash);
                // Only a freshly copied file points at its local copy and is marked as not yet on
                // the tablet, which is what OnTrackPaths looks for later.
                if (newFile)
                {
                    audioFile.LocalPath = copyPath;
                    audioFile.IsFromTablet = false;
                }

                // Reached only for a non-empty output path; an empty path leaves the song without
                // this audio record.
                song.AudioFiles.Add(audioFile);
            }
            else
            {
                // Skip the file unless it was already consumed by an update
                if (_chosenAudioAction != USER_ACTION_UPDATE)
                    input.Skip(filesize);
            }
        }

        /**
         * Builds the path of a local copy of the named file inside the given folder.
         */
        private static string GetCopyPath(string copyParent, string fileName)
        {
            // Builds the copy path from the base folder plus only the final name component. For
            // example, base 'C:\Data' and name 'dir\x.mp3' give 'C:\Data\x.mp3'. A result outside
            // the base folder, or equal to it as with an empty name, throws IOException, which the
            // import's outer catch logs as a failed file.
            string baseDir = Path.GetFullPath(copyParent).TrimEnd('\\') + "\\";
            string fullPath = Path.GetFullPath(Path.Combine(baseDir, Path.GetFileName(fileName)));
            if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) || fullPath.Length == baseDir.Length)
                throw new IOException("Invalid file name: " + fileName);
            return fullPath;
        }

        public void OnTrackPaths(List<string> paths)
        {
            // Handler callback after SendTracks. Paths are matched by position to the audio files
            // of _songWithAudio that are not yet on the tablet, in list order, so the handler must
            // report them in the order they were sent. Setting _audioWaitEvent releases the wait
            // loop in ImportSongs.
            int i = 0;
            foreach (AudioFile audioFile in _songWithAudio.AudioFiles)
            {
                if (!audioFile.IsFromTablet)
                {
                    audioFile.IsFromTablet = true;
                    audioFile.TransferComplete = true;
                    audioFile.AndroidPath = paths[i++];
                }
            }

            _audioWaitEvent.Set();
        }

        /**
         * Called to read a link point.
         */
        protected void ReadLinkPoint(FileInputStream input, Song song)
        {
            // Reads a link: type, page index, rectangle, zoom, pan and rotation as floats widened
            // to double, the orientation and, from version 18, a key action; earlier archives get
            // key action 0.
            int type = input.ReadInt();
            int pageIndex = input.ReadInt();
            double x = input.ReadFloat();
            double y = input.ReadFloat();
            double width = input.ReadFloat();
            double height = input.ReadFloat();
            double zoom = input.ReadFloat();
            double pX = input.ReadFloat();
            double pY = input.ReadFloat();
            double rotation = input.ReadFloat();
            int orientation = input.ReadInt();
            int keyAction = 0;
            if (_currentMsfVersion >= 18)
            {
                keyAction = input.ReadInt();
            }

            // Create the link
            song.Links.Add(new Link(-1, (double)x, (double)y,
                (double)width, (double)height, type, pageIndex, zoom, pX, pY, rotation, song, orientation, keyAction));
        }

        /**
         * Called to read a smart button.
         */
        protected void ReadSmartButton(FileInputStream input, Song song)
        {
            // Reads a smart button whose tail depends on the action value. Action 0 is followed by
            // a counted list of MIDI commands; actions 9, 13 and 14 by a file path, where 9 and 13
            // get the storage directory added through AddStorageDirToPath; any other action reads
            // nothing more.
            string value = input.ReadUTF();
            int type = input.ReadInt();
            int action = input.ReadInt();
            int color = input.ReadInt();
            int textColor = input.ReadInt();

            // Get the position and size
            double x = input.ReadFloat();
            double y = input.ReadFloat();
            double width = input.ReadFloat();
            double height = input.ReadFloat();

            // Buttons are shown by default in archives before version 10.
            int showButton = 1;
            if (_currentMsfVersion >= 10)
                showButton = input.ReadInt();
            int keyAction = 0;
            if (_currentMsfVersion >= 18)
            {
                keyAction = input.ReadInt();
            }

            SmartButton button;

            // Commands
            if (action == 0)
            {
                List<MidiCommand> commands = new List<MidiCommand>();

                // Read the command count
                int commandCount = input.ReadInt();
                for (int y2 = 0; y2 < commandCount; y2++)
                    commands.Add(ReadMidiCommand(input));

                button = new SmartButton(-1, value, x, y, type, width, height, commands, showButton, song, keyAction);
            }
            // Actions that reference a file
            else if (action == 9 || action == 13 || action == 14)
            {
                string viewFile = input.ReadUTF();

                if (action == 9 || action == 13)
                    viewFile = _app.Ldm.AddStorageDirToPath(viewFile);

                button = new SmartButton(-1, value, x, y, type, width, height, action, color, textColor,
                    viewFile, showButton, song, keyAction);
            }
            // Anything else
            else
            {
                button = new SmartButton(-1, value, x, y, type, width, height, action, color, textColor,
                    null, showButton, song, keyAction);
            }

            song.SmartButtons.Add(button);
        }

        /**
         * Called to read a midi command.
         */
        protected MidiCommand ReadMidiCommand(FileInputStream input)
        {
            // Reads one MIDI command: type, port, channel, three data bytes, bpm, two include
            // flags, three enable flags from version 7 and a name from version 14. Type 3 is
            // followed by a length-prefixed byte array, and type 7 by a counted list of further
            // commands; other types use only the fixed fields.
            int type = input.Read();
            int port = input.Read();
            int channel = input.Read();
            int data1 = input.Read();
            int data2 = input.Read();
            int data3 = input.Read();
            int bpm = input.ReadInt();
            int includeInBanks = input.Read();
            int includeInPages = input.Read();
            int enabled = 1;
            int doSend = 1;
            int doReceive = 1;
            if (_currentMsfVersion >= 7)
            {
                enabled = input.Read();
                doSend = input.Read();
                doReceive = input.Read();
            }
            string name = "";
            if (_currentMsfVersion >= 14)
            {
                name = input.ReadUTF();
            }
            if (type == 3)
            {
                int length = input.ReadInt();
                byte[] byteArray = new byte[length];
                input.Read(byteArray,0, length);
                var cmd = new MidiCommand(name, -1, port, channel, byteArray, includeInBanks >= 1, includeInPages >= 1, 
                    "", "");
                cmd.SysBytes = byteArray;
                return cmd;
            }
            else if (type == 7)
            {
                List<MidiCommand> commands = new List<MidiCommand>();
                int cmdCount = input.ReadInt();
                for (int x = 0; x < cmdCount; x++)
                {
                    // Recursion lets a grouped command hold further grouped commands as deep as
                    // the data goes.
                    commands.Add(ReadMidiCommand(input));
                }

                var cmd = new MidiCommand(name, -1, port, channel, commands, includeInBanks >= 1, includeInPages >= 1, 
                    "", "");
                return cmd;
            }
            else
                return new MidiCommand(name, -1, type, port, channel,
                data1, data2, data3, bpm, includeInBanks >= 1, includeInPages >= 1, enabled >= 1, doSend >= 1, doReceive >= 1, 
                "", "");
        }

        /**
         * Called to read the metronome settings
         */
        protected void ReadMetronomeSettings(FileInputStream input, Song song)
        {
            // Fixed layout with no version gates: two signature ints, subdivision and sound ints,
            // three flag bytes, the measure count and a last flag byte.
            MetronomeSettings settings = new MetronomeSettings(-1);
            settings.Sig1 = input.ReadInt();
            settings.Sig2 = input.ReadInt();
            settings.SubDiv = input.ReadInt();
            settings.SoundFx = input.ReadInt();
            settings.AccentFirst = input.Read() > 0;
            settings.AutoStart = input.Read() > 0;
            settings.CountIn = input.Read() > 0;
            settings.MeasureCount = input.ReadInt();
            settings.AutoTurn = input.Read() > 0;
            song.MetronomeSettings = settings;
        }

        /**
         * Called to read the scroll settings
         */
        protected void ReadScrollSettings(FileInputStream input, Song song)
        {
            // Reads mode, direction, orientation, speed, current bar, a reset flag and source,
            // then builds the settings with the song's current id.
            int mode = input.ReadInt();
            int direction = input.ReadInt();
            int orientation = input.ReadInt();

            // Get the speed
            int speed = input.ReadInt();
            int currentBar = input.ReadInt();
            bool resetToFirstPage = input.Read() > 0;
            int source = input.ReadInt();

            // Example: mode 3 with a stored speed of 2500 in an archive before version 20 becomes
            // 2 through integer division.
            if (mode == 3 && _currentMsfVersion < 20)
                speed /= 1000;

            song.ScrollSettings = new AutoScrollSettings(-1, song.Id, mode,
                direction, orientation, speed, currentBar, resetToFirstPage, source);
        }

        protected void ReadDisplaySettings(FileInputStream input, Song song)
        {
            // Reads a flag byte, two ints, a flag byte and two ints. C# evaluates arguments left
            // to right, so the constructor's parameter order is also the stream order.
            song.DisplaySettings = new SongDisplaySettings(-1, input.Read() > 0, input.ReadInt(), input.ReadInt(),
                input.Read() > 0, input.ReadInt(), input.ReadInt());
        }

        /**
         * Read the portion of the file corresponding to this song file.
         */
        protected void ReadSongFile(FileInputStream input, Song song)
        {
            // Get the file type
            int pos = input.ReadInt();
            // Reads one song file record: position, type, page order, name, password, page count
            // (version 18 and up), hash (23 and up), byte size and stored path, then the file
            // bytes and, for text types, an optional display block. Placeholder files stop after
            // the stored path.
            int type = input.ReadInt();
            string pageOrder = input.ReadUTF();

            string name = input.ReadUTF();

            string password = input.ReadUTF();

            int numPages = 0;
            int hash = 0;
            if (_currentMsfVersion >= 18)
            {
                numPages = input.ReadInt();
            }
            if (_currentMsfVersion >= 23)
            {
                hash = input.ReadInt();
            }
            long filesize = input.ReadLong();

            string commonPath = input.ReadUTF();

            // A placeholder keeps an empty path and bypasses _fileMap and the conflict check.
            if (type == FILE_TYPE_PLACEHOLDER)
            {
                SongFile f = new SongFile("", pos, type, pageOrder, filesize, CommonUtils.CurrentTime, numPages, 0);
                song.Files.Add(f);
                return;
            }

            // Check if we've already imported this song
            string cachedPath = null;
            // Same reuse rule as in ReadAudioFile: a stored path seen earlier in this archive is
            // not written again.
            _fileMap.TryGetValue(commonPath, out cachedPath);
            bool newFile = cachedPath == null;
            if (newFile)
            {
                cachedPath = GetMsfOutputPath(song.Title, name, false, filesize, input);
            }

            // The path might be blank, in this case we must move on.
            if (cachedPath.Length > 0)
            {
                File outputFile = new File(cachedPath);

                // Get the copy path
                string copyParent = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                    "\\Cynonix\\MobileSheetsProCompanion";
                
                if (!Directory.Exists(copyParent))
                    Directory.CreateDirectory(copyParent);

                string copyPath = GetCopyPath(copyParent, name);
                if (newFile)
                {
                    // Write the data
                    StorageUtils.WriteBytesToFile(_dataBuffer, filesize, new File(copyPath), input);
                    _fileMap[commonPath] = cachedPath;
                }

                // A missing hash is computed from the local copy.
                if (filesize > 0 && hash == 0 && outputFile != null)
                    hash = FileUtils.Hash(copyPath);

                // Read the file.
                SongFile f = new SongFile(cachedPath, pos, type, pageOrder, filesize, new File(copyPath).LastModified,
                    numPages, hash);
                if (newFile)
                {
                    f.LocalPath = copyPath;
                    f.IsFromTablet = false;
                }
                // The password stored in the archive is carried over onto the file as read.
                f.Password = password;

                song.Files.Add(f);

                // If the file was text, read its text file parameters.
                if (type == FILE_TYPE_TEXT || type == FILE_TYPE_CHORDPRO)
                {
                    // Without metadata, the text file gets default display settings; with
                    // metadata, a flag byte of exactly 1 says a display block follows.
                    if (_includesMetadata)
                    {

                        int hasDisplay = input.Read();
                        if (hasDisplay == 1)
                        {
                            // Read the tag
                            FindIdentifier(input, SONG_FILE_TEXT_DISPLAY);

                            // The display block reads byte, short, int and float fields in a fixed
                            // order, with version gates for transpose key (3 and up),
                            // right-to-left (14 and up), sharps (16 and up) and chorus and tab
                            // sizes (22 and up).
                            TextDisplaySettings display = new TextDisplaySettings(-1);
                            display.FontFamily = input.Read();
                            display.TitleSize = input.ReadShort();
                            display.MetaSize = input.ReadShort();
                            display.LyricsSize = input.ReadShort();
                            display.ChordsSize = input.ReadShort();
                            display.LineSpacing = input.ReadFloat();
                            display.ChordHighlight = input.ReadInt();
                            display.ChordColor = input.ReadInt();
                            display.ChordStyle = input.ReadInt();
                            display.TransposeSteps = input.Read();

                            if (_currentMsfVersion >= 3)
                                display.TransposeKey = input.Read();
                            else
                                display.TransposeKey = 0;

                            display.Capo = input.Read();
                            display.NumberOfChords = input.Read();
                            display.Structure = input.ReadUTF();
                            display.DocKey = new SelbeVel.Text.Key(input.Read());
                            display.ShowTitle = input.Read() > 0;
                            display.ShowMeta = input.Read() > 0;
                            display.ShowLyrics = input.Read() > 0;
                            display.EnableTranspose = input.Read() > 0;
                            display.EnableCapo = input.Read() > 0;
                            display.ShowTabs = input.Read() > 0;
                            display.Encoding = input.Read();

                            if (_currentMsfVersion >= 14)
                            {
                                display.Rtl = input.Read() > 0;
                            }

                            if (_currentMsfVersion >= 16)
                            {
                                display.UseSharps = input.Read();
                            }

                            if (_currentMsfVersion >= 22)
                            {
                                display.ChorusSize = input.ReadInt();
                                display.TabSize = input.ReadInt();
                            }

                            // Find the end.
                            FindIdentifier(input, END_SONG_FILE_TEXT_DISPLAY);

                            f.TextDisplaySettings = display;
                        }
                    }
                    else
                    {
                        f.TextDisplaySettings = new TextDisplaySettings(-1);
                    }
                }
            }
            else
            {
                // Skip the file unless it was already consumed by an update
                if (_chosenAction != USER_ACTION_UPDATE)
                    input.SkipBytes(filesize);
            }
        }

        /**
         * Called to read a page layer
         */
        protected void ReadLayer(FileInputStream input, PageInfo info)
        {
            // Reads a layer name, page, visibility byte (only 1 means visible) and position. A
            // layer with the same page and name already on the page only has its visibility
            // updated; otherwise a new layer is inserted at the position, or appended when the
            // position is at or past the end. Example: with two layers, position 1 inserts between
            // them and position 5 appends.
            string layerName = input.ReadUTF();
            int page = input.ReadInt();
            bool visible = input.Read() == 1;
            int pos = input.ReadInt();

            if (info.Annotations == null)
                info.Annotations = new AnnotationLayerList();

            bool exists = false;
            foreach (AnnotationLayer layer in info.Annotations.Layers)
            {
                if (layer.Page == page && layer.Name.Equals(layerName))
                {
                    layer.IsVisible = visible;
                    exists = true;
                }
            }

            if (!exists)
            {
                if (pos < info.Annotations.Count)
                {
                    info.Annotations.Layers.Insert(pos, new AnnotationLayer(-1, layerName, page, visible, pos));
                }
                else
                    info.Annotations.Add(new AnnotationLayer(-1, layerName, page, visible, pos));
            }
        }

        protected double[] FixOldPoints(double[] points, double lineWidth)
        {
            // Converts an old point list to the newer layout. A pair of float.MaxValue values
            // marks a break, and here each such pair is moved behind the point that follows it.
            // The result is prefixed with three header values: 1, the number of values written and
            // the line width. Example: [1,2,Max,Max,3,4] with width 5 becomes
            // [1,6,5,1,2,3,4,Max,Max]. An even number of values is expected.
            double[] newPoints = new double[points.Length];

            int readPos = 0, writePos = 0;
            while (readPos < points.Length)
            {
                // Write the x
                newPoints[writePos++] = points[readPos++];
                // Write the y
                newPoints[writePos++] = points[readPos++];

                if (readPos < points.Length && (newPoints[writePos - 2] == float.MaxValue) 
                    && (newPoints[writePos - 1] == float.MaxValue))
                {
                    newPoints[writePos - 2] = points[readPos++];
                    newPoints[writePos - 1] = points[readPos++];

                    newPoints[writePos] = float.MaxValue;
                    newPoints[writePos + 1] = float.MaxValue;

                    writePos += 2;
                }
            }

            double[] points2 = new double[writePos + 3];
            points2[0] = 1;
            points2[1] = writePos;
            points2[2] = lineWidth;
            Array.Copy(newPoints, 0, points2, 3, writePos);
            return points2;
        }

        protected void ReadAnnotation(FileInputStream input, PageInfo info)
        {
            // Read the layer, type and alpha
            int layer = input.ReadInt(), type = input.Read(), alpha = input.Read();
            float lastX = input.ReadFloat(), lastY = input.ReadFloat();

            int version = 0;
            double zoomX = 0.0, zoomY = 0.0;
            if (_currentMsfVersion < 18)
            {
                // Older archives store alpha on a 0 to 255 scale; dividing by 2.55 maps it to 0 to
                // 100, so 255 becomes 100 and 128 becomes 50.
                alpha = (int)(alpha / 2.55);
            }
            else
            {
                version = input.ReadInt();
                if (_currentMsfVersion < 19)
                {
                    zoomX = input.ReadInt();
                    zoomY = input.ReadInt();
                }
                else
                {
                    zoomX = input.ReadFloat();
                    zoomY = input.ReadFloat();
                }
            }
            
            if (info.Annotations == null)
                info.Annotations = new AnnotationLayerList();

            // An out-of-range layer index is clamped to the last layer, and a page with no layers
            // first gets the default one. Example: index 3 on a page with two layers goes to layer
            // 1.
            if (layer >= info.Annotations.Count)
            {
                if (info.Annotations.Count == 0)
                    info.Annotations.Add(new AnnotationLayer(-1, DatabaseManager.LayerStr, info.AbsolutePage, true, 0));
                layer = info.Annotations.Count - 1;
            }

            int shapeType = 0;
            bool hasShape = type == 2;
            if (type == 1 || hasShape || type == 6)
            {
                shapeType = input.Read();

                // Before version 18, a non-6 record with shape byte 2 is turned into type 6, and a
                // type 2 record with shape byte 3 gets shape byte 2, while hasShape keeps the
                // original type 2 meaning. Example: an old type 1 record with shape byte 2 ends up
                // in the shape branch as an Ellipse.
                if (type != 6 && _currentMsfVersion < 18)
                {
                    if (shapeType == 2)
                    {
                        type = 6;
                        shapeType = 2;
                    }
                    else if (shapeType == 3)
                    {
                        if (hasShape)
                            shapeType = 2;
                    }
                }
            }
            
            if (type == 1 || (hasShape && shapeType == 2))
            {
                // Freeform record: color, width, fill mode and a counted list of floats. Before
                // version 18 the width is an int, two extra ints are read and discarded, and the
                // points are rewritten by FixOldPoints; a fill value of 3 marks the stroke as
                // filled.
                int color = input.ReadInt();
                if (_currentMsfVersion < 18)
                {
                    input.ReadInt();
                }
                double width = _currentMsfVersion < 18 ? input.ReadInt() : input.ReadFloat();
                int filled = input.ReadInt();
                if (_currentMsfVersion < 18)
                {
                    input.ReadInt();
                }
                int numPointsInFloat = input.ReadInt();
                double[] points = new double[numPointsInFloat];
                for (int x = 0; x < numPointsInFloat; x++)
                {
                    points[x] = input.ReadFloat();
                }
                if (_currentMsfVersion < 18)
                {
                    points = FixOldPoints(points, width);
                }

                info.Annotations.AddAnnotation(layer, 
                    new FreeForm(-1, -1, layer, points, points.Length, color, width, false, filled == 3,
                        alpha, lastX, lastY, info, zoomX, zoomY, version));
            }
            else if (type == 6 || hasShape)
            {
                // Shape record: outline color, fill color, width, fill mode and the point list.
                // Shape byte 0 builds a Line and 1 a Rectangle; without the original type 2, bytes
                // 2 to 6 build an Ellipse, Arrow, Crescendo (passing whether the byte is 5) or
                // PianoStaff. Other bytes add nothing, although the record has been consumed.
                int color = input.ReadInt();
                int fillColor = input.ReadInt();
                double width = _currentMsfVersion < 18 ? input.ReadInt() : input.ReadFloat();
                int fillMode = input.ReadInt();
                if (_currentMsfVersion < 18)
                {
                    input.ReadInt();
                }
                int numPointsInFloat = input.ReadInt();
                double[] points = new double[numPointsInFloat];
                for (int x = 0; x < numPointsInFloat; x++)
                {
                    points[x] = input.ReadFloat();
                }

                if (shapeType == 0)
                {
                    info.Annotations.AddAnnotation(layer,
                        new Line(-1, -1, layer, points, points.Length, color, width, hasShape, fillMode,
                            alpha, lastX, lastY, info, zoomX, zoomY, version));
                }
                else if (shapeType == 1)
                {
                    info.Annotations.AddAnnotation(layer,
                        new Rectangle(-1, -1, layer, points, color, fillColor, width, hasShape, fillMode == 3,
                            alpha, lastX, lastY, info, zoomX, zoomY, version));
                }
                else if (!hasShape)
                {
                    if (shapeType == 2)
                    {
                        info.Annotations.AddAnnotation(layer,
                            new Ellipse(-1, -1, layer, points, color, fillColor, width,
                                alpha, lastX, lastY, info, zoomX, zoomY, version));
                    }
                    else if (shapeType == 3)
                    {
                        info.Annotations.AddAnnotation(layer,
                            new Arrow(-1, -1, layer, points, color, width, alpha, lastX, lastY, info,
                                zoomX, zoomY, version));
                    }
                    else if (shapeType == 4 || shapeType == 5)
                    {
                        info.Annotations.AddAnnotation(layer,
                            new Crescendo(-1, -1, layer, points, color, width, lastX, lastY, info,
                                zoomX, zoomY, version, shapeType == 5));
                    }
                    else if (shapeType == 6)
                    {
                        info.Annotations.AddAnnotation(layer,
                            new PianoStaff(-1, -1, layer, points, lastX, lastY, info,
                                zoomX, zoomY, version));
                    }
                }
            }
            else if (type == 0)
            {
                // Text record. Before version 18 the width is an int, and one extra float is read
                // and multiplied into the rotation; a scale float follows from version 19 on, and
                // the scale otherwise stays 1.
                int size = input.ReadInt();
                string text = input.ReadUTF();
                int color = input.ReadInt();
                int alignment = input.Read();
                double rotation = input.ReadFloat();
                int textStyle = input.ReadInt();
                int fontSize = input.ReadInt();
                int fontFamily = input.ReadInt();
                bool bgColor = input.Read() > 0;
                double width = _currentMsfVersion < 18 ? input.ReadInt() : input.ReadFloat();
                bool hasBoundingRect = input.Read() > 0;
                double scale = 1.0;
                if (_currentMsfVersion < 18)
                {
                    rotation *= input.ReadFloat();
                }
                if (_currentMsfVersion >= 19)
                {
                    scale = input.ReadFloat();
                }
                int numPoints = input.ReadInt();
                double[] points = new double[numPoints];
                for (int x = 0; x < numPoints; x++)
                {
                    points[x] = input.ReadFloat();
                }

                TextBox textBox = new TextBox(-1, -1, layer, points, size, fontSize, fontFamily, width,
                    alignment, rotation, textStyle, text, color, bgColor, alpha, hasBoundingRect,
                    lastX, lastY, scale, info, zoomX, zoomY, version);
                info.Annotations.AddAnnotation(layer, textBox);
            }
            else if (type == 3)
            {
                // Pre-version-18 stamps name their image through a code looked up in
                // _stampPathMap, skip a string and store an int size multiplied by 0.12; such
                // stamps are always drawn black.
                if (_currentMsfVersion < 18)
                {
                    if (_stampPathMap == null)
                    {
                        _stampPathMap = new SparseArray<string>();
                        DatabaseUpgrader.CreateStampMap(_stampPathMap);
                    }

                    double density = 0.12;
                    int code = input.ReadInt();
                    string path = _stampPathMap[code];
                    input.ReadUTF();

                    double stampSize = input.ReadInt() * density;
                    StampImage si = new StampImage(path, stampSize, StampImage.IMAGE_TYPE_BITMAP);
                    si.SetColor(Colors.BLACK);
                    int numPoints = input.ReadInt();
                    double[] points = new double[numPoints];
                    for (int x = 0; x < numPoints; x++)
                    {
                        points[x] = input.ReadFloat();
                    }

                    info.Annotations.AddAnnotation(layer, new Stamp(-1, -1, layer, points, si, alpha, lastX, lastY, info,
                        zoomX, zoomY, version));
                }
                else
                {
                    // Read the stamp type
                    int imageType = input.ReadInt();

                    // Get the size
                    double size = input.ReadFloat();
                    int color = input.ReadInt();
                    string path = input.ReadUTF();

                    string stampDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                        "\\Cynonix\\MobileSheetsProCompanion";
                    if (!Directory.Exists(stampDir))
                        Directory.CreateDirectory(stampDir);

                    // Non-font stamps whose path does not start with 'raw:' carry their image
                    // bytes in the archive. The bytes are copied to the local folder under their
                    // file name and sent to the tablet, and the stamp then uses the local path.
                    // Stamp types other than bitmap and SVG read a font index below instead.
                    if (imageType != StampImage.IMAGE_TYPE_FONT && !path.StartsWith("raw:"))
                    {
                        var commonPath = CommonUtils.GetFileName(path);

                        // Read the filesize
                        long filesize = input.ReadLong();

                        // Output the new file
                        path = GetCopyPath(stampDir, commonPath);
                        StorageUtils.WriteBytesToFile(_dataBuffer, filesize,
                            new File(path), input);

                        _handler.SendStampFile(path);
                    }

                    StampImage si;
                    if (imageType == StampImage.IMAGE_TYPE_BITMAP)
                        si = new StampImage(path, size, imageType);
                    else if (imageType == StampImage.IMAGE_TYPE_SVG)
                        si = new StampImage(path, size, imageType);
                    else
                    {
                        // Get the font index to use
                        int fontIndex = input.ReadInt();
                        si = new StampImage(path, size, imageType);
                        si.FontIndex = fontIndex;
                    }

                    si.SetColor(color);
                    int numPoints = input.ReadInt();
                    double[] points = new double[numPoints];
                    for (int x = 0; x < numPoints; x++)
                    {
                        points[x] = input.ReadFloat();
                    }

                    info.Annotations.AddAnnotation(layer, new Stamp(-1, -1, layer, points, si, alpha, lastX, lastY, info, 
                        zoomX, zoomY, version));
                }
            }
        }

        /**
         * Locates the given identifier using unsigned bytes in the file stream.
         */
        protected bool FindIdentifier(FileInputStream input, uint identifier)
        {
            // Reads four bytes, then slides a four-byte window forward one byte at a time until
            // its big-endian value equals the identifier or the stream ends. Bytes before the
            // marker are consumed and discarded, which is how callers skip fields they did not
            // read. Example: bytes AA FF FF 00 01 first give AA FF FF 00, then FF FF 00 01, which
            // matches IDENTIFIER_MAIN. The window lives in _idBuffer, so calls must not overlap.
            try
            {
                input.Read(_idBuffer, 0, 4);
            }
            catch (Exception)
            {
                return false;
            }

            int actualId;
            do
            {
                actualId = (_idBuffer[0] & 0xFF) << 24 | (_idBuffer[1] & 0xFF) << 16 |
                    (_idBuffer[2] & 0xFF) << 8 | (_idBuffer[3] & 0xFF);

                if (actualId == (int)identifier)
                    return true;

                _idBuffer[0] = _idBuffer[1];
                _idBuffer[1] = _idBuffer[2];
                _idBuffer[2] = _idBuffer[3];
                try
                {
                    int next = input.ReadByte();
                    if (next < 0)
                        return false;
                    _idBuffer[3] = (byte)next;
                }
                catch (Exception)
                {
                    return false;
                }
            } while (actualId != (int)identifier);

            return false;
        }

        /**
         * Called to handle a text/chordpro file import.
         */
        protected void HandleTextFile(File file, int fileType)
        {
            // Builds a one-file song from a text or ChordPro file. It detects the encoding and
            // right-to-left text, chooses a document type (plain text becomes ChordPro when the
            // chosen document reports it), lays the document out to count pages and passes the
            // file to AddFiles. _lastDoc holds the document only for that call, because AddFiles
            // copies its display settings and hands it to the listener.
            int hash = FileUtils.Hash(file.Path);
            SongFile f = new SongFile(file.Path, 1, fileType, "1-1", file.Length, file.LastModified, 0, hash);

            // Get the settings
            TextDisplaySettings settings = new TextDisplaySettings(-1);

            // Check the encoding
            string ec = CommonUtils.DetectCharset(f.Path);
            if (ec != null)
                settings.Encoding = TextConfig.EncodingToEnum(ec);

            // Apply them
            f.TextDisplaySettings = settings;
            f.IsFromTablet = false;
            f.LocalPath = file.Path;

            settings.Rtl = TextDocument.IsRtlFile(file.Path, settings.Encoding);

            // Create the doc
            TextDocument txtDoc;
            if (fileType == FILE_TYPE_TEXT)
                txtDoc = ChordProDocument.ChooseDocumentType(file, f.Path, settings.Encoding);
            else
                txtDoc = new ChordProDocument();

            if (txtDoc.IsChordPro && fileType == FILE_TYPE_TEXT)
                fileType = FILE_TYPE_CHORDPRO;

            if (TextConfig.AutoSizeFont)
                TextDocument.CalculateMaxFontSize(f);

            // If it failed, abort.
            if (!TextDocument.InitializeTextDocument(txtDoc, f, true))
            {
                _primaryDispatcher.Invoke(() =>
                {
                    // A document that fails to initialise is reported in a message box, and no
                    // song is added; it is not counted as an error.
                    MessageBox.Show(string.Format(SelbeVel.Properties.Resources.TextDocumentFailed, file.Path));
                });
                return;
            }

            // Cache the last doc.
            _lastDoc = txtDoc;

            // Check the number of pages
            int numPages = txtDoc.NumPages;

            f.NumOfSourceFilePages = numPages;

            // Add the file.
            List<File> subFiles = new List<File>();
            subFiles.Add(file);
            AddFiles(subFiles, numPages, fileType);

            // Clear the doc
            _lastDoc = null;
        }

        /**
         * Unites all of the images off the queue into one song.
         */
        protected void HandleImages(List<File> images, bool dropbox)
        {
            // Imports the whole queue as one song with one page per image. On failure the progress
            // counter is stepped back and, when the flag is set, each image file is deleted,
            // ignoring errors. The list is cleared in every case, which empties the caller's
            // queue.
            if (!AddFiles(images, 1, FILE_TYPE_IMAGE))
            {
                _currentFile--;
                if (dropbox)
                {
                    foreach (File f in images)
                    {
                        try
                        {
                            // Delete the downloaded copy
                            f.Delete();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            images.Clear();
        }

        /**
         * Handles the display of a message box to the user.
         */
        private void ShowMessageBox(string msg, string title)
        {
            // A null title shows a plain message; otherwise an error box with that title. Both
            // block the worker until the box is dismissed.
            if (title != null)
            {
                _primaryDispatcher.Invoke(() =>
                {
                    MessageBox.Show(WindowManager.ApplicationWindow, msg, title, MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }
            else
            {
                _primaryDispatcher.Invoke(() =>
                {
                    MessageBox.Show(WindowManager.ApplicationWindow, msg);
                });
            }
        }

        /**
         * Handles importing of the pdf file.
         */
        private void HandlePDF(File f)
        {
            // Opens the PDF to count its pages, asking for a password when needed, then passes it
            // to AddFiles as a single file. A document that cannot be opened, a dismissed password
            // prompt or any exception ends in one failed-import entry.
            string fileName = f.Name;
            string path = f.Path;

            try
            {
                bool needPass = false;
                int docId = PdfLibrary.LoadPdf(path, true, ref needPass, "", false);

                // Get a password first if necessary... 
                if (docId < 0 && needPass)
                {
                    // The password loop runs on the UI thread and repeats until a password opens
                    // the document or the user dismisses the dialog; the last id comes back
                    // through _savedDocId. Each wrong entry shows an error, and the next dialog is
                    // pre-filled with it.
                    _savedDocId = -1;

                    _primaryDispatcher.Invoke(() =>
                    {
                        var pass = "";
                        while (_savedDocId < 0 & needPass)
                        {
                            PasswordDialog dlg = new PasswordDialog(path, pass);
                            dlg.Owner = WindowManager.ApplicationWindow;
                            if (dlg.ShowDialog() != true)
                            {
                                break;
                            }
                            pass = dlg.Password;
                            _savedDocId = PdfLibrary.LoadPdf(path, true, ref needPass, pass, false);

                            if (_savedDocId < 0)
                            {
                                ShowMessageBox("The provided password is incorrect. Try again.", "Incorrect password");
                            }
                        }
                    });

                    docId = _savedDocId;
                }

                if (docId >= 0)
                {
                    int numPages = PdfLibrary.GetPdfPageCount(docId);
                    // Only the page count is needed, so the loaded document is released before the
                    // song is built.
                    PdfLibrary.ClearDocument(docId);
                    List<File> subFiles = new List<File>();
                    subFiles.Add(new File(path));

                    AddFiles(subFiles, numPages, FILE_TYPE_PDF);
                    return;
                }
            }
            catch (Exception)
            {
            }

            _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.FileImportFailed, fileName));
            _statusBuffer.Append("\n");
            _failedImports.Add(fileName);
            _errorCount++;
        }

        /**
         * Adds new song/file to the database, and to the entire application.
         * 
         * @param fileList - All files that are to be added the the new song.
         * 
         * @returns True if all files were added correctly, false otherwise.
         */
        protected bool AddFiles(List<File> fileList, int numPages, int fileType)
        {
            // Turns a list of local files into one song. For each file, GetOutputPath picks the
            // tablet path (possibly asking the user), and the outcome decides whether the file is
            // added, reused from the tablet, dropped or treated as an update of existing songs.
            // The remaining files become SongFiles, matching audio is attached, pages are
            // auto-cropped and the listener stores the song. Returns false on cancel, on an empty
            // path that was not an update unless update-on-match handled it, or when storing
            // fails.
            string name = fileList[0].Name;

            // The title comes from the first file, so a title set by ImportFile is consumed here.
            string title = GetTitleForFile(name);

            // Create the list of output paths.
            List<bool> newFile = new List<bool>();
            // outputList starts as a copy of the inputs and is overwritten by index, so both lists
            // are shrunk together whenever a file is dropped.
            List<File> outputList = new List<File>(fileList);
            for (int x = 0; x < fileList.Count; x++)
            {
                File inputFile = fileList[x];
                string filePath = inputFile.Path;

                string outputPath = GetOutputPath(title, filePath, false, false, false);
                newFile.Add(true);
                if (_listener.IsCanceled())
                    return false;

                // If this is a conflict for a multi file song, and the user selected skip,
                // remove the file matching this path and continue.
                if (_conflictDetected && _chosenAction == USER_ACTION_SKIP_FILE)
                {
                    // Dropping a file steps x back so that the next file, now at the same index,
                    // is not skipped, and the file no longer counts toward FileCount.
                    fileList.RemoveAt(x);
                    outputList.RemoveAt(x);
                    x--;
                    _fileCount--;
                    continue;
                }

                // When the library does not manage files and duplicates should be avoided, a path
                // already used by a song turns into an update with no output path.
                if (!StorageConfig.ManageFiles && _avoidDuplicates && _app.Ldm.GetSongFileCount(outputPath) > 0)
                {
                    _chosenAction = USER_ACTION_UPDATE;
                    outputPath = "";
                }

                // Handle the conflict, if any occurred.
                if (_conflictDetected && _chosenAction == USER_ACTION_USE_ORIGINAL_FILE ||
                    _identicalFile)
                {
                    // We didn't just use the original file path.
                    newFile[x] = false;
                    // The file stays where it already is on the tablet; newFile marks it so the
                    // stored song's file is flagged as on the tablet after saving.
                    outputList[x] = new File(outputPath);
                }
                else
                {
                    // A non-empty path becomes the file's destination.
                    if (outputPath.Length > 0)
                    {
                        // Replace the output
                        outputList[x] = new File(outputPath);
                    }
                    // The file was already present or updated, so it is not added again.
                    else if (_chosenAction == USER_ACTION_UPDATE)
                    {
                        // An update leaves the existing songs in place: the file is removed from
                        // this song, and FileCount is reduced only when there was no conflict and
                        // duplicate avoidance or update-on-match is on.
                        fileList.RemoveAt(x);
                        outputList.RemoveAt(x);
                        x--;

                        if (!_conflictDetected)
                        {
                            if (_avoidDuplicates || _updateOnMatch)
                            {
                                _fileCount--;
                            }
                        }

                        // Audio association runs with forced update for each song recorded in
                        // _updatedSongs. The list is copied first, because ImportMatchingAudio
                        // calls GetOutputPath, which clears _updatedSongs.
                        if (LibraryConfig.AssociateAudioAutomatically)
                        {
                            foreach (Song updatedSong in new List<Song>(_updatedSongs))
                            {
                                List<File> singleFile = new List<File>();
                                singleFile.Add(inputFile);
                                if (!ImportMatchingAudio(singleFile, title, updatedSong, null, true))
                                    return false;
                            }
                        }
                    } 
                    else
                    {
                        // An empty path without an update means the file was skipped or the prompt
                        // was closed; the result is _lastWasUpdate, which only the update-on-match
                        // branch of GetOutputPath sets to true.
                        if (_lastWasUpdate)
                        {
                            _fileCount--;
                        }
                        return _lastWasUpdate;
                    }
                }
            }

            // If every file was dropped, nothing is left to store, and this counts as success.
            if (fileList.Count == 0 || _listener.IsCanceled())
                return true;

            // Create the song
            Song song = new Song();
            song.Title = title;
            System.Windows.Point zoom = new System.Windows.Point();
            for (int x = 0; x < fileList.Count; x++)
            {
                string filePath = fileList[x].Path;

                File f = new File(filePath);

                // Create the song file
                int endRange = fileType == FILE_TYPE_IMAGE ? 1 : numPages;
                int hash = FileUtils.Hash(f.Path);
                SongFile sFile = new SongFile(outputList[x].Path, 1, fileType, "1-" + endRange,
                    f.Length, f.LastModified, numPages, hash);
                sFile.IsFromTablet = false;
                sFile.LocalPath = filePath;

                // Check for text docs
                if (fileType == FILE_TYPE_TEXT || fileType == FILE_TYPE_CHORDPRO)
                {
                    // Text files copy the display settings from _lastDoc, which HandleTextFile
                    // sets just before calling here; encoding and right-to-left direction are then
                    // detected again from the local file.
                    sFile.TextDisplaySettings = new TextDisplaySettings(-1);
                    sFile.TextDisplaySettings.Set(_lastDoc.Settings.DisplaySettings);

                    // Check the encoding
                    string ec = CommonUtils.DetectCharset(filePath);
                    if (ec != null)
                        sFile.TextDisplaySettings.Encoding = TextConfig.EncodingToEnum(ec);

                    sFile.TextDisplaySettings.Rtl = TextDocument.IsRtlFile(sFile.Path,
                        sFile.TextDisplaySettings.Encoding);

                    if (TextConfig.AutoSizeFont)
                        TextDocument.CalculateMaxFontSize(sFile);
                }

                song.AddFile(sFile, false);
            }

            // Associate the audio files
            GroupAddList dbLists = null;
            // When audio tags should also fill fields, a fresh group list collects them and goes
            // to AddSongToDatabase with the song.
            if (LibraryConfig.AssociateAudioAutomatically)
            {
                if (LibraryConfig.UseAudioForFields)
                    dbLists = new GroupAddList();

                if (!ImportMatchingAudio(fileList, title, song, dbLists, false))
                    return false;
            }

            // If auto crop is true, perform it.
            if (_autoCrop)
            {
                if (_listener != null)
                    _listener.OnCropping(name, _currentFile);

                // Padding is ten pixels scaled by density. Text and ChordPro pages are not
                // cropped; for other pages, bounds found on the rendered bitmap are divided by the
                // render zoom to get page coordinates, so with zoom 2 a left edge of 40 becomes
                // 20.
                int pad = (int)(DisplayConfig.Density * 10);
                int pageCount = song.Pages.Count;
                for (int x = 0; x < pageCount; x++)
                {
                    if (_listener.IsCanceled())
                        break;

                    PageInfo info = song.Pages[x];
                    if (!info.File.IsText && !info.File.IsChordPro)
                    {
                        var src = _pageRenderer.RenderPage(song, info.File, x, out zoom);
                        info.Bounds = ImageProcessor.CalculateAutoCropBounds(src, pad);
                        info.Bounds.Left = (int)(info.Bounds.Left / zoom.X);
                        info.Bounds.Top = (int)(info.Bounds.Top / zoom.X);
                        info.Bounds.Right = (int)(info.Bounds.Right / zoom.X);
                        info.Bounds.Bottom = (int)(info.Bounds.Bottom / zoom.X);
                    }
                }

                // Cached renders are released once the song's pages are done.
                _pageRenderer.Clear();
            }

            // The listener stores the song and returns null on failure; _lastDoc is still set at
            // this point for text imports.
            Song outSong = _listener.AddSongToDatabase(song, _lastDoc, dbLists);

            // Some problem occurred while saving the song.
            if (outSong == null)
            {
                foreach (File f in fileList)
                {
                    string name2 = f.Name;
                    _statusBuffer.Append(string.Format(SelbeVel.Properties.Resources.FileImportFailed, name2));
                    _statusBuffer.Append("\n");
                    _failedImports.Add(name2);
                    _errorCount++;
                }

                return false;
            }

            _songs.Add(outSong);

            // Marked files
            for (int x = 0; x < newFile.Count; x++)
            {
                // Files that reused an existing tablet copy are flagged as on the tablet, with
                // their tablet path as the local path.
                if (!newFile[x])
                {
                    outSong.Files[x].IsFromTablet = true;
                    outSong.Files[x].LocalPath = outSong.Files[x].AndroidPath;
                }
            }

            return true;
        }

        /* 
         * Associates audio files in the same directory whose names match the imported files with the song.
         */
        private bool ImportMatchingAudio(List<File> fileList, string title, Song song, GroupAddList groupList, bool forceUpdate)
        {
            // Finds audio files next to the imported files and attaches them to the song. An audio
            // file matches when its lower-cased name without extension is a prefix of an imported
            // file's lower-cased name; for example, 'hymn.pdf' picks up 'hymn.mp3' and also
            // 'hym.wav'. Each match gets a tablet path from GetOutputPath and has its tags read
            // through TagLib before it is added with a hash and duration.
            string[] audioFormatsArray = { "mp3", "3gp", "mp4", "m4a", "aac", "ts", "flac", "mid", "xmf", "mxmf", 
                "rtttl", "rtx", "ota", "imy", "ogg", "mkv", "wav", "mkv"   
            };
            Dictionary<string, bool> audioFileLookup = new Dictionary<string, bool>();
            foreach(string a in audioFormatsArray)
            {
                audioFileLookup[a] = true;
            }

            // All files are taken to share the first file's directory, which is listed again for
            // each imported file.
            string directory = Path.GetDirectoryName(fileList[0].Path);
            foreach (File fileTmp in fileList)
            {
                string name = fileTmp.Name.ToLower();

                var audioFiles = Directory.EnumerateFiles(directory);
                foreach (string file in audioFiles)
                {
                    string extNameStr = CommonUtils.GetExtension(file);

                    bool isValid = false;
                    if (audioFileLookup.TryGetValue(extNameStr, out isValid))
                    {
                        if (isValid)
                        {
                            string finalPath = null;

                            string extractAudioFilename = CommonUtils.GetFileNameWithoutExtension(file).ToLower();

                            if (name.StartsWith(extractAudioFilename))
                            {
                                finalPath = file;

                                // forceUpdate lets GetOutputPath update the existing songs' copy
                                // of this audio instead of prompting.
                                string outputAudioPath = GetOutputPath(title, finalPath, false, true, forceUpdate);

                                // Use the existing file if it is already on the tablet
                                if ((_conflictDetected && _chosenAction == USER_ACTION_USE_ORIGINAL_FILE) ||
                                    _identicalFile)
                                {
                                    // A file already on the tablet keeps its source path as its
                                    // output path.
                                    outputAudioPath = finalPath;
                                }
                                else
                                {
                                    // If we are supposed to skip this file....
                                    if (_chosenAction == USER_ACTION_UPDATE || _chosenAction == USER_ACTION_SKIP_FILE)
                                        continue;

                                    // Make sure import process wasn't canceled
                                    if (_listener != null && _listener.IsCanceled())
                                        return false;
                                }

                                string audioTitle, artist;
                                int duration;

                                // The title becomes 'artist - title', preferring the album artist
                                // and otherwise using the first artist.
                                TagLib.File tFile = TagLib.File.Create(file);
                                try
                                {
                                    duration = (int) tFile.Properties.Duration.TotalMilliseconds;
                                    if (tFile.Tag.FirstAlbumArtist != null)
                                    {
                                        audioTitle = tFile.Tag.FirstAlbumArtist + " - " + tFile.Tag.Title;
                                        artist = tFile.Tag.FirstAlbumArtist;
                                    }
                                    else
                                    {
                                        audioTitle = tFile.Tag.FirstArtist + " - " + tFile.Tag.Title;
                                        artist = tFile.Tag.FirstArtist;
                                    }
                                }
                                catch (Exception)
                                {
                                    continue;
                                }

                                // An empty title, or the text 'null' in any case, falls back to
                                // the output file name.
                                if (audioTitle.Length == 0 || audioTitle.Equals("null", StringComparison.OrdinalIgnoreCase))
                                {
                                    audioTitle = CommonUtils.GetFileName(outputAudioPath);
                                }

                                // Audio with zero duration is not attached.
                                if (duration != 0)
                                {
                                    // Populate the fields for this song
                                    if (LibraryConfig.UseAudioForFields && groupList != null)
                                    {
                                        PopulateFieldsWithAudio(song, finalPath, groupList);
                                    }

                                    File audioFile = new File(file);
                                    // Reusing the source path keeps the file's own modified time;
                                    // a new destination gets the current time.
                                    long time = finalPath.Equals(outputAudioPath) ? audioFile.LastModified : TimeUtils.GetCurrentTimeAsMillis();
                                    int audioHash = FileUtils.Hash(file);
                                    AudioFile audio = new AudioFile(-1, audioTitle, outputAudioPath, 1,
                                        audioFile.Length, time, 0, duration, duration, 0.75f, artist, 0, 1f, audioHash);
                                    audio.IsFromTablet = false;
                                    audio.LocalPath = finalPath;
                                    song.AudioFiles.Add(audio);

                                    // When updating existing songs, the audio list is saved at
                                    // once for each match.
                                    if (forceUpdate)
                                    {
                                        _app.Ldm.UpdateSongAudioFiles(song, false, false);
                                    }

                                    if (FilePath.DetermineFileType(file) == FILE_TYPE_IMAGE)
                                        break;
                                }
                            }
                        }
                    }
                }
            }

            return true;
        }

        /* populate tag fields with audio metadata */
        public void PopulateFieldsWithAudio(Song song, string inputPath, GroupAddList groupList)
        {
            // Reads the album, artist, composer, genre and year tags and adds the matching library
            // groups to groupList, creating groups that do not exist yet; the artist prefers the
            // album artist. A song without a duration takes the audio length in whole seconds, so
            // 185400 ms gives 185. Any failure is ignored, keeping whatever was added so far.
            try
            {
                LibraryDataManager ldm = _app.Ldm;
                TagLib.File tFile = TagLib.File.Create(inputPath);
                string value = tFile.Tag.Album;

                if ((value != null) && value.Length > 0)
                {
                    var group = ldm.FindSongGroup(Album._dbList, value, 3);
                    if (group == null)
                        group = ldm.AddNewAlbum(value);

                    if (group != null)
                        groupList.Albums.Add((Album)group);
                }

                string name;
                if (tFile.Tag.FirstAlbumArtist != null)
                {
                    name = tFile.Tag.FirstAlbumArtist;
                }
                else 
                { 
                    name = tFile.Tag.FirstArtist;
                }

                if (!string.IsNullOrEmpty(name))
                {
                    var group = ldm.FindSongGroup(Artist._dbList, name, 2);
                    if (group == null)
                        group = ldm.AddNewArtist(name);

                    if (group != null)
                        groupList.Artists.Add((Artist)group);
                }

                name = tFile.Tag.FirstComposer;
                if (!string.IsNullOrEmpty(name))
                {
                    var group = ldm.FindSongGroup(Composer._dbList, name, 8);
                    if (group == null)
                        group = ldm.AddNewComposer(name);

                    if (group != null)
                        groupList.Composers.Add((Composer)group);
                }

                name = tFile.Tag.FirstGenre;
                if (!string.IsNullOrEmpty(name))
                {
                    var group = ldm.FindSongGroup(Genre._dbList, name, 4);
                    if (group == null)
                        group = ldm.AddNewGenre(name);

                    if (group != null)
                        groupList.Genres.Add((Genre) group);
                }

                if (tFile.Tag.Year > 0)
                {
                    string year = tFile.Tag.Year.ToString();
                    if (year != null && year.Length > 0)
                    {
                        var group = ldm.FindSongGroup(Year._dbList, year, 10);
                        if (group == null)
                            group = ldm.AddNewYear(year);

                        if (group != null)
                            groupList.Years.Add((Year)group);
                    }
                }

                // Finally if has the duration of audio file and song duration is not initialized
                if (song.Duration == 0)
                    song.Duration = (int)(tFile.Properties.Duration.TotalMilliseconds / 1000);
            }
            catch (Exception)
            {

            }
        }

        /* For singular file comparisons for when duplication avoidance is enabled. */
        public bool AreFilesIdentical(string inputPath, string outputPath)
        {
            // Compares a local hash with the hash the tablet reports for outputPath. When the
            // request was sent, the worker waits up to 30 seconds for the callback, then compares
            // with _tabletHash; a cancel during the wait returns false.
            int inputFileHash = FileUtils.Hash(inputPath);
            if (_handler.GetHashForFile(outputPath, -980477317,
                (otherHash) =>
                {
                    _tabletHash = otherHash;
                    _handlerEvent.Set();
                }))
            {
                _handlerEvent.WaitOne(30000);
            }

            if (_listener.IsCanceled())
                return false;

            return inputFileHash == _tabletHash;
        }

        /**
         * Determines the output path to use for the provided input file.
         *
         * @param inputFile - A string containing the input file path.
         *
         * @returns A string containing the output path, or "" if it already exists.
         */
        public string GetOutputPath(string title, string inputFile, bool force, bool isAudio, 
            bool forceAudioUpdate)
        {
            // Works out where a file goes on the tablet and settles any conflict there. The path
            // is the storage directory, an optional subdirectory from the title and the file's
            // name, and the tablet is asked whether it exists. A missing file returns the path
            // unchanged; for an existing one, identical content becomes an update (empty path) or
            // is reused as is, and otherwise a remembered answer, update-on-match or a dialog
            // decides, returning _chosenPath.
            _updatedSongs.Clear();

            _lastWasUpdate = false;

            _conflictDetected = false;
            _identicalFile = false;
            // The previous answer is reloaded so that apply-to-all can repeat it, while the flags
            // describing the last outcome are reset for this file.
            _chosenAction = _lastUserAction;
            StringBuilder buff = new StringBuilder(StorageConfig.StorageDir.Length + inputFile.Length);
            buff.Append(StorageConfig.StorageDir);
            buff.Append(TabletConfig.PathDelimiter);

            if (StorageConfig.CreateSubdirectories)
            {
                // With an empty title, the subdirectory name is taken from the file name.
                if (title.Length == 0)
                    title = CommonUtils.ExtractSongName(inputFile, true);

                // Add the subdirectory
                buff.Append(FileUtils.PrepareFilename(title));
                buff.Append(TabletConfig.PathDelimiter);
            }

            // _filePrefix is the directory part; the rename dialog callback uses it to rebuild the
            // full path from a new file name.
            _filePrefix = buff.ToString();

            // Get the name of the file being imported.
            string name = new File(inputFile).Name;
            buff.Append(name);

            // Check if the output path exists.
            string outputPath = buff.ToString();

            _handler.CheckIfFileExists(outputPath, (exists) =>
            {
                _lastFileExists = exists;
                _handlerEvent.Set();
            });

            // Waits at most five seconds for the existence reply.
            _handlerEvent.WaitOne(5000);
            if (_listener.IsCanceled())
                return "";

            // If the file didn't exist, its safe to use the original
            // output path.
            if (!_lastFileExists)
                return outputPath;

            List<Song> songs;
            if (isAudio)
                songs = _app.Ldm.FindSongsUsingAudioFile(outputPath);
            else
                songs = _app.Ldm.FindSongsUsingFile(outputPath);

            // Check if the files are identical
            if (songs.Count > 0 && AreFilesIdentical(inputFile, outputPath))
            {
                if (_listener.IsCanceled())
                    return "";

                // Identical content becomes an update when duplicates are avoided, update-on-match
                // is on, or audio is being force-updated; matched songs are recorded for audio
                // association, except when the file itself is audio.
                if (_avoidDuplicates || _updateOnMatch || isAudio & forceAudioUpdate)
                {
                    if (!isAudio)
                        _updatedSongs.AddRange(songs);

                    _chosenAction = USER_ACTION_UPDATE;
                    return "";
                }

                // Otherwise the identical file is reused where it is.
                _identicalFile = true;
                return outputPath;
            }
            else if (songs.Count > 0 & isAudio && forceAudioUpdate)
            {
                // Audio with different content and forced update refreshes the matching songs'
                // audio entries from the new file instead of prompting.
                HandleUpdateAudio(inputFile, outputPath, songs);
                _chosenAction = USER_ACTION_UPDATE;  // Don't resend
                return "";
            }

            // Get a filename to use. If we've already handled the same action for the last
            // file and the user specified to apply to all, do so.
            // Otherwise, prompt the user for the new action.

            // Conflict detected.
            _conflictDetected = true;
            _chosenPath = "";
            // A remembered overwrite, use-original or skip with apply-to-all is repeated without
            // asking. Update-on-match updates non-audio files used by songs. A remembered rename
            // with apply-to-all opens the rename dialog on the UI thread, any other remembered
            // answer with apply-to-all is repeated when songs use the file, and everything else
            // prompts.
            if ((_chosenAction == USER_ACTION_OVERWRITE || _chosenAction == USER_ACTION_USE_ORIGINAL_FILE
                || _chosenAction == USER_ACTION_SKIP_FILE) && _applyToAll)
            {
                HandleUserAction(_chosenAction, inputFile, outputPath, songs);
            }
            else if (_updateOnMatch && !isAudio && songs.Count > 0)
            {
                _chosenAction = USER_ACTION_UPDATE;  // Don't resend
                _chosenPath = "";
                _lastWasUpdate = true;
                HandleUpdateSongs(inputFile, outputPath, songs);

            }
            else if (_applyToAll && _chosenAction == USER_ACTION_RENAME)
            {
                // Alert the user.
                _primaryDispatcher.Invoke(() =>
                {
                    HandleUserAction(_chosenAction, inputFile, outputPath, songs);
                });

            }
            else if (_applyToAll && songs.Count > 0)
            {
                HandleUserAction(_chosenAction, inputFile, outputPath, songs);
            }
            else
            {
                // Alert the user.
                PromptUserForAction(inputFile, outputPath, songs);
            }

            return _chosenPath;
        }

        /**
         * Called to perform a certain action based on user specified action.
         */
        protected void HandleUserAction(int action, string inputFile, string outputFile, List<Song> songs)
        {
            // Carries out a conflict answer and remembers it in _chosenAction and _lastUserAction.
            // Rename opens a dialog whose callback sets _chosenPath from _filePrefix and the new
            // name, and closing that dialog prompts again. Update empties the path and updates the
            // matched songs, overwrite and use-original keep the original path, and skip empties
            // it.
            _updatedSongs.Clear();

            // Cache the action taken
            _chosenAction = action;
            _lastUserAction = action;
            switch (action)
            {

                case USER_ACTION_RENAME:
                    // Prompt the user.

                    if (new RenameFileDialog(SelbeVel.Properties.Resources.RenameSelectNew, outputFile, _handler,
                        (newPath) =>
                        {
                            _chosenPath = _filePrefix + CommonUtils.GetFileName(newPath);
                        }) { Owner = WindowManager.ApplicationWindow }.ShowDialog() == false)
                    {
                        PromptUserForAction(inputFile, outputFile, songs);
                    }

                    break;

                case USER_ACTION_UPDATE:
                    _chosenPath = "";
                    HandleUpdateSongs(inputFile, outputFile, songs);
                    break;

                // Replacing and using the original file effectively do the same
                // thing.
                case USER_ACTION_USE_ORIGINAL_FILE:
                case USER_ACTION_OVERWRITE:
                    _chosenPath = outputFile;
                    break;

                case USER_ACTION_SKIP_FILE:
                    _chosenPath = "";
                    break;

            }
        }

        /** 
         * Only send updated fields to server for song update to avoid recreating everything
         */
        protected void HandleUpdateSongs(string inputFile, string outputFile, List<Song> songs)
        {
            // Updates songs that already use the file: each is loaded fully if needed and recorded
            // in _updatedSongs, and the new file is sent to the tablet for them. When the listener
            // has groups chosen for the import, they are merged into each song's groups and saved,
            // the song joins the chosen setlists, and cached commands are sent with a progress
            // task. Exceptions are swallowed.
            _updatedSongs.Clear();

            try
            {
                if (songs.Count == 0)
                    return;

                foreach (Song song in songs)
                {
                    if (!song.TableValuesInitialized)
                        _app.Ldm.InitializeSong(song, false);
                }

                _updatedSongs.AddRange(songs);

                _handler.SendSongUpdate(inputFile, outputFile, songs);

                // Update the fields for this song
                if (_listener != null)
                {
                    GroupAddList gal = _listener.GetGroupList();
                    if (gal != null && !gal.IsEmpty)
                    {
                        // Update the local copy and associate the other songs in case content has also changed
                        foreach (Song song in songs)
                        {
                            GroupAddList tmp = new GroupAddList(song);
                            AddNonDuplicates(gal.Keys, tmp.Keys);
                            AddNonDuplicates(gal.Albums, tmp.Albums);
                            AddNonDuplicates(gal.Artists, tmp.Artists);
                            AddNonDuplicates(gal.Signatures, tmp.Signatures);
                            AddNonDuplicates(gal.Genres, tmp.Genres);
                            AddNonDuplicates(gal.Composers, tmp.Composers);
                            AddNonDuplicates(gal.CustomGroups, tmp.CustomGroups);
                            AddNonDuplicates(gal.Years, tmp.Years);
                            AddNonDuplicates(gal.SourceTypes, tmp.SourceTypes);
                            AddNonDuplicates(gal.Collections, tmp.Collections);
                            AddNonDuplicates(gal.Setlists, tmp.Setlists);

                            _app.Ldm.UpdateSong(song, song, tmp.Albums, tmp.Artists, tmp.Genres, tmp.Composers,
                                tmp.CustomGroups, tmp.Keys, tmp.Signatures, tmp.SourceTypes, tmp.Years,
                                tmp.Collections, false);

                            foreach (Setlist l in gal.Setlists)
                                _app.Ldm.AddSongToGroup(l, song);
                        }

                        // Send changes to client
                        {
                            var progress = new TaskProgress("Sending changes", 1,
                                (TaskProgress.TaskManager)_handler.Owner, true);
                            _handler.SendCachedCommands(progress);
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        protected void HandleUpdateAudio(string inputFile, string outputPath, List<Song> songs)
        {
            // Refreshes, in each song, the audio entry whose tablet path equals outputPath
            // ignoring case: title, artist, full duration and modified time are taken from the new
            // file's tags, and the song's audio list is saved. Songs whose tags were read are sent
            // to the tablet together at the end.
            try
            {
                if (songs.Count == 0)
                    return;

                AudioFile existingAudioFile = null;
                List<Song> updatedSongs = new List<Song>();
                foreach (Song song in songs)
                {
                    foreach (AudioFile audio in song.AudioFiles)
                    {
                        if (audio.AndroidPath.Equals(outputPath, StringComparison.OrdinalIgnoreCase))
                        {
                            existingAudioFile = audio;
                            break;
                        }
                    }

                    if (existingAudioFile != null)
                    {
                        string albumArtist, title;
                        int duration;

                        TagLib.File tagfile = TagLib.File.Create(inputFile);
                        try
                        {
                            duration = (int)tagfile.Properties.Duration.TotalMilliseconds;
                            if (tagfile.Tag.FirstAlbumArtist != null)
                            {
                                title = tagfile.Tag.FirstAlbumArtist + " - " + tagfile.Tag.Title;
                                albumArtist = tagfile.Tag.FirstAlbumArtist;
                            }
                            else
                            {
                                title = tagfile.Tag.FirstArtist + " - " + tagfile.Tag.Title;
                                albumArtist = tagfile.Tag.FirstArtist;
                            }

                            long fileLastModified = new File(inputFile).LastModified;

                            existingAudioFile.Title = title;
                            existingAudioFile.Artist = albumArtist;
                            existingAudioFile.FullDuration = duration;
                            existingAudioFile.LastModified = fileLastModified;

                            // Record updated songs so they can be sent to the client
                            updatedSongs.Add(song);
                        }
                        catch (Exception)
                        {
                        }
                        _app.Ldm.UpdateSongAudioFiles(song, false, false);
                    }
                }

                if (updatedSongs.Count > 0)
                    _handler.SendSongUpdate(inputFile, outputPath, updatedSongs);
            }
            catch (Exception)
            {

            }
        }

        /* For updating other versions with new file */
        protected void HandleUpdateSongsMsf(string outputFile, List<Song> songs, long fileSize, FileInputStream input)
        {
            // Copies the file's bytes out of the archive into the local folder under its tablet
            // file name and sends that copy as an update for the songs. Because the bytes are
            // consumed here, ReadSongFile and ReadAudioFile do not skip them again when the chosen
            // action is update.
            try
            {
                if (songs.Count == 0)
                    return;

                // Output new file to storage dir
                string commonPath = CommonUtils.GetFileName(outputFile);
                string copyParent = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                    "\\Cynonix\\MobileSheetsProCompanion";
                
                if (!Directory.Exists(copyParent))
                    Directory.CreateDirectory(copyParent);

                copyParent = copyParent + "\\" + commonPath;
                StorageUtils.WriteBytesToFile(_dataBuffer, fileSize, new File(copyParent), input);

                _handler.SendSongUpdate(copyParent, outputFile, songs);

            }
            catch (Exception)
            {

            }
        }

        /**
         * Prompts the user with what action to perform in case of a path conflict.
         */
        protected void PromptUserForAction(string inputFile, string outputFile, List<Song> songs)
        {

            // Shows the conflict dialog on the UI thread, passing whether any songs use the file.
            // A confirmed choice stores the apply-to-all tick and runs the action; dismissing
            // cancels the import and counts an error.
            _primaryDispatcher.Invoke(() =>
            {
                // Prompt the user with the options.
                FileConflictDialog dialog = new FileConflictDialog(
                    string.Format(SelbeVel.Properties.Resources.FileNameConflictTitle, outputFile), songs.Count > 0);
                dialog.Owner = WindowManager.ApplicationWindow;

                if (dialog.ShowDialog() == true)
                {
                    _applyToAll = dialog.ApplyToAll;
                    HandleUserAction(dialog.SelectedAction, inputFile, outputFile, songs);
                }
                else
                {
                    _listener.Cancel();
                    _errorCount++;
                }
            });
        }

        /* The file size is for determining whether we want to store the incoming file */
        public string GetMsfOutputPath(string title, string name, bool isAudio, long fileSize, 
            FileInputStream input)
        {
            // Archive version of GetOutputPath. It builds the same kind of tablet path, asks
            // whether it exists and returns it unchanged when it does not. When the song being
            // updated already uses that path, the path is reused without asking; otherwise the
            // remembered answer for that kind of file, audio or not, is repeated when apply-to-all
            // covers overwrite or use-original, and anything else prompts on the UI thread.
            _conflictDetected = false;
            _identicalFile = false;

            StringBuilder buff = new StringBuilder(StorageConfig.StorageDir.Length + name.Length);
            buff.Append(StorageConfig.StorageDir);
            buff.Append(TabletConfig.PathDelimiter);

            if (StorageConfig.CreateSubdirectories)
            {
                // Add the subdirectory
                buff.Append(FileUtils.PrepareFilename(title));
                buff.Append(TabletConfig.PathDelimiter);
            }

            _filePrefix = buff.ToString();
            buff.Append(name);
            string path = buff.ToString();

            // Handle renaming if the path exists
            _handler.CheckIfFileExists(path, (exists) =>
            {
                _lastFileExists = exists;
                _handlerEvent.Set();
            });

            _handlerEvent.WaitOne(5000);

            // If the file didn't exist, its safe to use the original
            // output path.
            if (!_lastFileExists) { 
                return path;
            }

            List<Song> songs;
            if (isAudio)
                songs = _app.Ldm.FindSongsUsingAudioFile(path);
            else
                songs = _app.Ldm.FindSongsUsingFile(path);

            // Special case for when importing new stuff for an existing song
            // so that existing assets aren't destroyed
            if (!_songIsNew && songs.Contains(_currentSong))
            {

                // Don't prompt because user must have approved the operation when
                // selecting to update something
                _chosenPath = path;
                
                return _chosenPath;
            }

            // Get a filename to use. If we've already handled the same action for the last
            // file and the user specified to apply to all, do so.
            // Otherwise, prompt the user for the new action.

            // Conflict detected.
            _conflictDetected = true;
            _chosenPath = "";

            bool audioOverwriteOrOriginal = _chosenAudioAction == USER_ACTION_OVERWRITE || _chosenAudioAction == USER_ACTION_USE_ORIGINAL_FILE;
            bool overwriteOrOriginal = _chosenAction == USER_ACTION_OVERWRITE || _chosenAction == USER_ACTION_USE_ORIGINAL_FILE;

            if ((isAudio && (audioOverwriteOrOriginal && _applyToAll)) || 
                (!isAudio && (overwriteOrOriginal && _applyToAll)))
            {
                HandleMsfUserAction(_chosenAction, name, new File(path), songs, isAudio, fileSize, input);
            }
            else
            {
                // Alert the user.
                _primaryDispatcher.Invoke(() =>
                {
                    // The condition is tested again on the UI thread before prompting.
                    if ((isAudio && (audioOverwriteOrOriginal && _applyToAll)) ||
                        (!isAudio && (overwriteOrOriginal && _applyToAll)))
                    {
                        HandleMsfUserAction(_chosenAction, name, new File(path), songs, isAudio,
                            fileSize, input);
                    }
                    else
                    {
                        PromptUserForMsfAction(name, new File(path), songs, isAudio, fileSize, input);
                    }
                });
            }

            return _chosenPath;
        }

        /**
         * Prompts the user with what action to perform in case of a path conflict.
         */
        protected void PromptUserForMsfAction(string name, File outputFile, List<Song> songs, bool isAudio,
            long fileSize, FileInputStream input)
        {
            // Same as PromptUserForAction but for archive files; dismissing cancels the import
            // without counting an error.
            _primaryDispatcher.Invoke(() =>
            {
                // Prompt the user with the options.
                FileConflictDialog dialog = new FileConflictDialog(
                    string.Format(SelbeVel.Properties.Resources.FileNameConflictTitle, outputFile.Name), songs.Count > 0);
                dialog.Owner = WindowManager.ApplicationWindow;

                if (dialog.ShowDialog() == true)
                {
                    _applyToAll = dialog.ApplyToAll;
                    HandleMsfUserAction(dialog.SelectedAction, name, outputFile, songs, isAudio,
                        fileSize, input);
                }
                else
                {
                    _listener.Cancel();
                }

            });
        }

        /**
         * Called to perform a certain action based on user specified action.
         */
        protected void HandleMsfUserAction(int action, string name, File outputFile, List<Song> songs, 
            bool isAudio, long fileSize, FileInputStream input)
        {
            // Cache the action taken
            if (isAudio)
                _chosenAudioAction = action;
            else
                _chosenAction = action;
            // Audio and document answers are remembered separately, so an apply-to-all answer for
            // one kind does not decide the other. Rename sets _chosenPath through the dialog
            // callback, update writes the bytes out through HandleUpdateSongsMsf and empties the
            // path, overwrite and use-original keep the path, and skip empties it so the caller
            // skips the bytes.
            switch (action)
            {

                case USER_ACTION_RENAME:
                    // Prompt the user.
                    if (new RenameFileDialog(SelbeVel.Properties.Resources.RenameSelectNew, outputFile.Path, _handler,
                        (newPath) =>
                        {
                            _chosenPath = _filePrefix + CommonUtils.GetFileName(newPath);
                        }) { Owner = WindowManager.ApplicationWindow }.ShowDialog() == false)
                    {
                        PromptUserForMsfAction(name, outputFile, songs, isAudio, fileSize, input);
                    }
                    break;

                case USER_ACTION_UPDATE:
                    _chosenPath = "";
                    HandleUpdateSongsMsf(outputFile.Path, songs, fileSize, input);
                    break;

                // Replacing and using the original file effectively do the same
                // thing.
                case USER_ACTION_USE_ORIGINAL_FILE:
                case USER_ACTION_OVERWRITE:
                    _chosenPath = outputFile.Path;
                    break;

                case USER_ACTION_SKIP_FILE:
                    _chosenPath = "";
                    break;

            }
        }

        /**
         * Determines whether or not the two file names are close enough to belong to the same group.
         */
        public static bool NamesAreClose(string file1, string file2, int numToIgnore)
        {
            // Decides whether two image names belong to the same song. The full names, extensions
            // included, must each be longer than numToIgnore and differ in length by at most 2.
            // After the extensions are stripped, a middle section is compared and, if it matches,
            // either the first numToIgnore characters or the characters from minSize minus
            // numToIgnore up to minSize must match too. Example with 3: 'page01.png' and
            // 'page02.png' pass, because the middle section is empty and 'pag' matches. Any
            // exception counts as not close.
            try
            {
                int file1Len = file1.Length;
                int file2Len = file2.Length;

                // Make sure they're long enough at least
                if (file1Len < numToIgnore + 1 || file2Len < numToIgnore + 1 || 
                    Math.Abs(file1Len - file2Len) > 2)
                    return false;

                file1 = CommonUtils.GetFileNameWithoutExtension(file1);
                file2 = CommonUtils.GetFileNameWithoutExtension(file2);

                file1Len = file1.Length;
                file2Len = file2.Length;

                int minSize = Math.Min(file1Len, file2Len);

                minSize = minSize - numToIgnore;

                if (RegionMatches(file1, numToIgnore, file2, numToIgnore, minSize - numToIgnore))
                {

                    // Check the first set of characters
                    bool safe = true;
                    for (int x = 0; x < numToIgnore; x++)
                    {
                        if (file1[x] != file2[x])
                        {
                            safe = false;
                            break;
                        }
                    }

                    if (safe)
                        return true;

                    for (int x = minSize - numToIgnore; x < minSize; x++)
                    {
                        if (file1[x] != file2[x])
                            return false;
                    }
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /**
         * Checks if the source string has the same offsets as the other.
         */
        protected static bool RegionMatches(string src, int srcStart, string other, int otherStart, int length)
        {
            // Compares length characters of src from srcStart with other from otherStart. It
            // returns false for null strings or when either string is too short counted from
            // srcStart, and true for a length of zero or less. Example: ('abcd', 1, 'xbcy', 1, 2)
            // compares 'bc' with 'bc' and returns true.
            if (src == null || other == null)
            {
                return false;
            }

            if (srcStart < 0 || other.Length - srcStart < length)
            {
                return false;
            }

            if (srcStart < 0 || src.Length - srcStart < length)
            {
                return false;
            }

            if (length <= 0)
            {
                return true;
            }

            for (int x = 0; x < length; x++)
            {
                if (src[srcStart + x] != other[otherStart + x])
                    return false;
            }

            return true;
        }

        /**
         * Locates the given identifier using unsigned bytes in the file stream.
         */
        public static bool FindFileIdentifier(FileInputStream input, uint identifier)
        {
            // Static form of FindIdentifier with its own four-byte window, so IsSetlistFile can
            // scan a stream without an importer instance.
            byte[] _idBuffer = new byte[4];

            try
            {
                input.Read(_idBuffer, 0, 4);
            }
            catch (Exception)
            {
                return false;
            }

            int actualId;
            do
            {
                actualId = (_idBuffer[0] & 0xFF) << 24 | (_idBuffer[1] & 0xFF) << 16 |
                    (_idBuffer[2] & 0xFF) << 8 | (_idBuffer[3] & 0xFF);

                if (actualId == (int)identifier)
                    return true;

                _idBuffer[0] = _idBuffer[1];
                _idBuffer[1] = _idBuffer[2];
                _idBuffer[2] = _idBuffer[3];
                try
                {
                    _idBuffer[3] = (byte)input.Read();
                }
                catch (Exception)
                {
                    return false;
                }
            } while (actualId != (int)identifier);

            return false;
        }

        public static bool IsSetlistFile(string path)
        {
            // Peeks at an archive without importing it: it checks the leading signature, scans to
            // the songs marker and returns true when the content type there is 2, the value
            // ImportMobileSheetsFile treats as setlists. Any read error returns false.
            try
            {
                using (var input = new FileInputStream(path))
                {
                    // Check the identifier
                    if (input.ReadInt() != -15755212)
                        return false;

                    // Move on to the songs section
                    if (!FindFileIdentifier(input, IDENTIFIER_SONGS))
                        return false;

                    // The content type is 2 for setlists
                    int type = input.ReadInt();

                    return type == 2;
                }
            }
            catch (Exception)
            {

            }

            return false;
        }

        public void ClearRenderer()
        {
            // Releases the crop renderer's cached pages, and does nothing when auto-cropping was
            // off.
            if (_pageRenderer != null)
                _pageRenderer.Clear();
        }

        /// <summary>
        /// Read-only views of the run's state; ailedImports returns the list of failed file names
        /// itself, not a copy.
        /// </summary>
        public List<String> ailedImports => _failedImports;
        public int CurrentFilePos => _currentFile;
        public int ErrorCount => _errorCount;
        public StringBuilder StatusBuffer => _statusBuffer;
        public int FileCount => _fileCount;

        /// <summary>
        /// AvoidDuplicates and UpdateOnMatch make GetOutputPath and AddFiles turn a path already
        /// used by library songs into an update instead of a prompt; they are read for every file.
        /// </summary>
        public bool AvoidDuplicates { get => _avoidDuplicates; set => _avoidDuplicates = value; }
        public bool UpdateOnMatch { get => _updateOnMatch; set => _updateOnMatch = value; }
    }
}
