/*
 * Holds the application's single shared state: the library data manager, bitmap manager, title and
 * caption formatters, filter manager, and the song, setlist and page chosen for cropping or
 * annotating. LoadDatabase closes any open library, creates a new LibraryDataManager and, when
 * RestoreDatabase is set, copies the backup file over the database file. It then fills the library
 * through PopulateLibrary. The first attempt with a listener does this on a new thread, and
 * LoadingFinished reports when it is done; any other call does it on the calling thread.
 */
using System;
using System.Threading;

namespace SelbeVel
{
    public class MobileSheetsCommonApp
    {
        /// <summary>
        /// Created when the type is initialised; GroupListManager falls back to this instance's Ldm
        /// when it was given no library.
        /// </summary>
        private static MobileSheetsCommonApp _app = new MobileSheetsCommonApp();
        public static MobileSheetsCommonApp Instance
        {
            get { return _app; }
        }

        private LibraryDataManager _ldm;
        private BitmapManager _bitmapManager;

        private SongFormatter _titleFormatter = new SongFormatter();
        private SongFormatter _captionFormatter = new SongFormatter();
        private FilterManager _filterManager;

        private Setlist _setlistToCrop;
        private Song _songToCrop;

        private Song _annotateSong;
        private int _annotateRelPage;
        private int _annotateAbsPage;

        private bool _restoreDatabase;

        public MobileSheetsCommonApp()
        {

        }

        public void LoadDatabase(DatabaseManager.ProgressListener listener)
        {
            LoadDatabase(listener, 0);
        }

        /// <summary>
        /// The listener goes to the LibraryDataManager constructor only on attempt 0. For example,
        /// attempt 1 with a listener passes null there, yet PopulateLibrary still runs
        /// synchronously and reports to that listener.
        /// </summary>
        public void LoadDatabase(DatabaseManager.ProgressListener listener, int attempt)
        {
            if (Ldm != null)
            {
                Ldm.CloseDB();
            }
            // Ldm is replaced before loading starts, so during a background load other code sees a
            // library that is not yet populated.
            Ldm = new LibraryDataManager(TabletConfig.TabletVersion, attempt == 0 ? listener : null);
            if (_restoreDatabase)
            {
                try
                {
                    string path = DatabaseManager.GetDatabasePath();
                    // Overwrites the database with the file named by the database path plus
                    // "_backup", before PopulateLibrary opens it. On failure a warning is shown
                    // and loading goes on with the current file.
                    System.IO.File.Copy(path + "_backup", path, true);
                }
                catch (Exception)
                {
                    WindowManager.ShowWarning("The database restore has failed", "Failed to restore");
                }
            }
            if (attempt == 0 && listener != null)
            {
                Thread thread = new Thread(delegate ()
                {
                    PopulateLibrary(listener, attempt);
                });
                thread.Start();
            }
            else
            {
                PopulateLibrary(listener, attempt);
            }
        }

        private void PopulateLibrary(DatabaseManager.ProgressListener listener, int attempt)
        {
            Ldm.DbProgressListener = listener;
            Ldm.OpenOrCreateDatabase(TabletConfig.IsNook);
            // A new BitmapManager is made on every load, while the FilterManager below is kept
            // across reloads once it exists.
            _bitmapManager = new BitmapManager();
            Ldm.PopulateLibraryObjects(false);
            _titleFormatter.SetFormat(LibraryConfig.SongTitleFormat);
            _captionFormatter.SetFormat(LibraryConfig.SongCaptionFormat);
            if (_filterManager == null)
                _filterManager = new FilterManager();

            if (listener != null)
            {
                listener.LoadingFinished();
            }
        }

        public LibraryDataManager Ldm
        {
            get { return _ldm; }
            set { _ldm = value; }
        }

        public BitmapManager BitmapManager
        {
            get { return _bitmapManager; }
            set { _bitmapManager = value; }
        }

        public FilterManager FilterManager { 
            get { return _filterManager; }
            set { _filterManager = value; }
        }

        public SongFormatter TitleFormatter
        {
            get { return _titleFormatter; }
            set { _titleFormatter = value; }
        }

        public SongFormatter CaptionFormatter
        {
            get { return _captionFormatter; }
            set { _captionFormatter = value; }
        }

        public Setlist SetlistToCrop
        {
            get { return _setlistToCrop; }
            set { _setlistToCrop = value; }
        }

        public Song SongToCrop
        {
            get { return _songToCrop; }
            set { _songToCrop = value; }
        }

        public Song AnnotateSong 
        {
            get { return _annotateSong; }
            set { _annotateSong = value; }
        }

        public int AnnotateRelPage
        {
            get { return _annotateRelPage; }
            set { _annotateRelPage = value; }
        }
        public int AnnotateAbsPage
        {
            get { return _annotateAbsPage; }
            set { _annotateAbsPage = value; }
        }
        public bool RestoreDatabase
        {
            get { return _restoreDatabase; }
            set { _restoreDatabase = value; }
        }
    }
}
