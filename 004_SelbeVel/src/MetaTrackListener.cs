using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using SelbeVel;
using Microsoft.Win32;
using System.IO;
using System.Collections;
using System.Windows.Controls;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime;
using System.Threading;


namespace SelbeVel
{
    public class FileManager
    {
        private delegate void LoadPdfDelegate(SongFile file, Song song, ref bool needPassword, string password, bool primaryThread, bool savePassword, int page, out int documentId);

        public const int PDF_AWAITING_PASSWORD = -4;
        public const int PDF_NOT_INITIALIZED = -3;
        public const int PDF_NO_OPEN_SLOTS = -2;
        public const int PDF_FAILED_TO_LOAD = -1;
        /// <summary>
        /// Shares the value -2 with PDF_NO_OPEN_SLOTS. It is returned by GetNumOfPages, not by the
        /// loader.
        /// </summary>
        public const int REQUESTING_PASSWORD = -2;

        private int _maxPdfFilesToLoad = DEFAULT_MAX_FILES_TO_LOAD;

        public const int DEFAULT_MAX_FILES_TO_LOAD = 6;

        private int _maxMemory;

        private bool _forceLoad;

        private MobileSheetsCommonApp _app;

        public FileManager()
        {
            _app = null;
        }
        public FileManager(MobileSheetsCommonApp app)
        {
            _app = app;
        }

        /// <summary>
        /// Opens a PDF in the native renderer and returns its document id through documentId. It
        /// stays PDF_FAILED_TO_LOAD when the file does not exist or the load fails. On the UI
        /// thread, a password-protected file brings up a password dialog until the load succeeds or
        /// the user cancels. A non-negative id leads to the password being saved when savePassword
        /// is set.
        /// </summary>
        public void LoadPdf(SongFile file, Song song, ref bool needPassword, string password, bool primaryThread, bool savePassword, int page, out int documentId)
        {
            string path = file.Path;
            if (!file.Exists)
            {
                documentId = FileManager.PDF_FAILED_TO_LOAD;
                return;
            }
            // Set before the try, because a throwing native call leaves documentId unassigned.
            documentId = FileManager.PDF_FAILED_TO_LOAD;

            try
            {
                documentId = PdfLibrary.LoadPdf(path, true, ref needPassword, password, ForceLoad());
            }
            catch (Exception)
            {
            }

            if (documentId == FileManager.PDF_FAILED_TO_LOAD)
            {
                if (needPassword)
                {
                    // The password dialog needs the UI thread. Other threads hand the whole call
                    // to the application dispatcher.
                    if (primaryThread)
                    {
                        string txt = null;
                        // Loops until the renderer accepts the password. From the second pass on,
                        // the dialog title tells the user the last password was wrong.
                        do
                        {
                            PasswordDialog dlg = new PasswordDialog(file.Path, password);
                            dlg.Owner = WindowManager.ApplicationWindow;
                            if (txt != null)
                            {
                                dlg.Title = txt;
                            }
                            bool? dlgResult = dlg.ShowDialog();
                            // Cancelling the dialog ends the load as a failure.
                            if (dlgResult == false)
                            {
                                documentId = FileManager.PDF_FAILED_TO_LOAD;
                                return;
                            }
                            password = dlg.Password;
                            documentId = PdfLibrary.LoadPdf(path, true, ref needPassword, password, ForceLoad());
                            if (documentId < 0)
                            {
                                txt = "Invalid password entered. Try again.";
                            }
                        } while (documentId < 0);
                    }
                    else
                    {
                        object[] args = new object[] { file, song, needPassword, password, true, savePassword, page, documentId };
                        Application.Current.Dispatcher.Invoke(new LoadPdfDelegate(LoadPdf), args);
                        needPassword = (bool)args[2];
                        documentId = (int)args[7];
                        return;
                    }
                }
                else
                {
                    return;
                }
            }
            else if (documentId == FileManager.PDF_NO_OPEN_SLOTS)
            {
                return;
            }

            // Only a non-empty password that differs from the stored one is saved, and only when a
            // song is given.
            if (savePassword && password.Length > 0 && song != null)
            {
                if (!password.Equals(file.Password))
                {
                    // A song with a non-negative id is written through the library data manager.
                    // Any other song only keeps the password on the file object.
                    if (song.Id >= 0)
                    {
                        _app.Ldm.UpdatePassword(file, password);
                    }
                    else
                    {
                        file.Password = password;
                    }
                }
            }
        }

      

        /// <summary>
        /// Page count by file type. A PDF is loaded first when it has no document id yet and a song
        /// is given. The method returns REQUESTING_PASSWORD while a password is awaited, -1 for
        /// other failures or unknown types, and always 1 for an image.
        /// </summary>
        public int GetNumOfPages(Song song, SongFile file)
        {
            if (file.IsPdf)
            {
                int documentId = file.DocumentId;
                if (documentId < 0 && song != null)
                {
                    bool needPassword = false;
                    LoadPdf(file, song, ref needPassword, file.Password, true, false, 0, out documentId);
                    if (documentId >= 0)
                    {
                        file.DocumentId = documentId;
                    }
                }
                if (documentId < 0)
                {
                    if (documentId == FileManager.PDF_AWAITING_PASSWORD)
                    {
                        return FileManager.REQUESTING_PASSWORD;
                    }
                    else
                    {
                        return -1;
                    }
                }
                else
                {
                    return PdfLibrary.GetPdfPageCount(documentId);
                }
            }
            else if (file.IsImage)
            {
                return 1;
            }
            else if (file.IsChordPro || file.IsText || file.IsBlank)
            {
                return file.NumPages;
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Page size in pixels with rotation applied. It returns null for a null page, an unloaded
        /// PDF, an image that cannot be read, or an unknown file type.
        /// </summary>
        public NPointF GetPageSize(PageInfo page, System.Drawing.Point screenSize)
        {
            if (page == null)
                return null;
            int documentId = page.File.DocumentId;
            if (page.File.IsPdf && documentId < 0) return null;
            NPointF size = new NPointF();

            if (page.File.IsPdf)
            {
                // The relative page is mapped to the file's own page number before the renderer is
                // asked.
                int pageNum = page.File.GetPage(page.RelativePage);
                size.X = PdfLibrary.GetImageWidth(page.File, pageNum, page.Rotation);
                size.Y = PdfLibrary.GetImageHeight(page.File, pageNum, page.Rotation);
            }
            else if (page.File.IsImage)
            {
                string path = page.File.Path;
                try
                {
                    BitmapFrame info = null;
                    try
                    {
                        // Tries a full OnLoad decode first, then falls back to the default cache
                        // option if that throws.
                        info = BitmapFrame.Create(new Uri(path), BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
                    }
                    catch (Exception)
                    {
                        try
                        {
                            info = BitmapFrame.Create(new Uri(path), BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.Default);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    if (info != null)
                    {
                        // A quarter turn swaps width and height.
                        if (page.Rotation == 90 || page.Rotation == 270)
                        {
                            size.X = info.PixelHeight;
                            size.Y = info.PixelWidth;
                        }
                        else
                        {
                            size.X = info.PixelWidth;
                            size.Y = info.PixelHeight;
                        }
                    }
                    else
                    {
                        return null;
                    }
                }
                catch (Exception)
                {
                    return null;
                }
            }
            else if (page.File.IsChordPro || page.File.IsText)
            {
                // Text and ChordPro pages get a fixed 3:4 size. Blank pages use the same ratio at
                // twice the size.
                size.X = 900.0;
                size.Y = 1200.0;
            }
            else if (page.File.IsBlank)
            {
                size.X = 1800.0;
                size.Y = 2400.0;
            }
            else
            {
                return null;
            }
            return size;
        }

        /// <summary>
        /// Works out how many PDF files can be open at once while a window of totalPagesToRender
        /// consecutive pages slides across the whole setlist. It returns the largest number of
        /// distinct PDF files seen in any one window, capped at DEFAULT_MAX_FILES_TO_LOAD. For
        /// example, with a 4 page window over song A (PDF, 3 pages) then song B (PDF, 2 pages),
        /// pages 2 to 5 touch both PDFs, so the result is 2.
        /// </summary>
        private int CalculateMaxFilesToLoad(Setlist setlist, int totalPagesToRender) {
            // A window of three pages or fewer is treated as needing only one open file.
            if (totalPagesToRender <= 3)
            {
                return 1;
            }
            else
            {
                int maxFiles = 1;
                int numFiles = 0;

                int curSongPage = 0;
                Song curSong;
                SongFile curFile;
                // songArray holds the window's songs. fileArray holds one file per setlist page,
                // so it is indexed by absolute page.
                Song[] songArray = new Song[totalPagesToRender];
                SongFile[] fileArray = new SongFile[setlist.TotalPages];
                int songIndex = 0;
                int fileIndex = 0;
                songArray[0] = setlist.GetSong(songIndex);
                curSong = songArray[0];
                curSongPage = 1;
                curFile = curSong.Files[0];
                fileArray[0] = curFile;
                if (curFile.IsPdf)
                {
                    numFiles++;
                }
                // The window can never be larger than the setlist. This also keeps the first loop
                // inside fileArray.
                if (totalPagesToRender >= setlist.TotalPages)
                {
                    totalPagesToRender = setlist.TotalPages;
                }
                for (int cur = 1; cur < totalPagesToRender; cur++)
                {

                    // The current file's pages are used up, so move to its next file, or to the
                    // first file of the next song when the song has no more files. numFiles counts
                    // a PDF once, when the walk enters it.
                    if (curSong != null && curSongPage >= curFile.NumPages)
                    {

                        fileIndex++;
                        if (fileIndex >= curSong.Files.Count)
                        {
                            songIndex++;
                            fileIndex = 0;
                            curSongPage = 0;
                            curSong = setlist.GetSong(songIndex);
                            if (curSong != null)
                            {
                                curFile = curSong.Files[fileIndex];
                                if (curFile.IsPdf)
                                {
                                    numFiles++;
                                }
                            }
                        }
                        else
                        {
                            curSongPage = 0;
                            curFile = curSong.Files[fileIndex];
                            if (curFile.IsPdf)
                            {
                                numFiles++;
                            }
                        }
                    }

                    fileArray[cur] = curFile;
                    songArray[cur] = curSong;

                    curSongPage++;
                }

                // The PDF count for the first window is the starting maximum.
                maxFiles = numFiles;

                for (int cur = totalPagesToRender; cur < setlist.TotalPages; cur++)
                {
                    // prev is the page that leaves the window as page cur enters it.
                    int prev = cur - totalPagesToRender;
                    // The leaving page's file drops out of the window only when the page right
                    // after it belongs to a different file. Only then is a PDF taken off the
                    // count.
                    if (!Object.ReferenceEquals(fileArray[prev], fileArray[prev + 1]) && fileArray[prev].IsPdf)
                    {
                        numFiles--;
                    }
                    // Shifts the song window left by one so the new song can go in the last slot.
                    for (int shift = 0; shift < totalPagesToRender - 1; shift++)
                    {
                        songArray[shift] = songArray[shift + 1];
                    }

                    if (curSong != null && curSongPage >= curFile.NumPages)
                    {
                        fileIndex++;
                        if (fileIndex >= curSong.Files.Count)
                        {
                            songIndex++;
                            fileIndex = 0;
                            curSongPage = 0;
                            curSong = setlist.GetSong(songIndex);
                            if (curSong != null)
                            {
                                curFile = curSong.Files[fileIndex];
                                if (curFile.IsPdf)
                                {
                                    numFiles++;
                                    // Only a newly entered PDF can raise the count, so the maximum
                                    // is checked only here.
                                    if (numFiles > maxFiles)
                                    {
                                        maxFiles = numFiles;
                                    }
                                }
                            }
                        }
                        else
                        {
                            curSongPage = 0;
                            curFile = curSong.Files[fileIndex];
                            if (curFile.IsPdf)
                            {
                                numFiles++;
                                if (numFiles > maxFiles)
                                {
                                    maxFiles = numFiles;
                                }
                            }
                        }
                    }

                    fileArray[cur] = curFile;
                    songArray[totalPagesToRender - 1] = curSong;

                    curSongPage++;
                }

                // Even a setlist with many short PDFs never asks for more than the default number
                // of open files.
                return Math.Min(maxFiles, FileManager.DEFAULT_MAX_FILES_TO_LOAD);

            }

        }

        /// <summary>
        /// Splits _maxMemory evenly across the open PDF files. While each share would be under 16
        /// MiB (16777216 bytes), it drops one file and tries again. For example, 64 MiB across 6
        /// files is about 10.7 MiB each, across 5 it is 12.8 MiB, and across 4 it is exactly 16
        /// MiB, so 4 files at 16 MiB each are set. The recursion stops at one file at the latest.
        /// </summary>
        void CalculateMemoryLimit()
        {
            if (_maxPdfFilesToLoad > 0)
            {

                int totalMem = 0;

                totalMem = (int)(_maxMemory / _maxPdfFilesToLoad);

                if (totalMem < 16777216 && _maxPdfFilesToLoad > 1)
                {
                    _maxPdfFilesToLoad--;
                    // The renderer's file limit is lowered before the next try, so it always
                    // matches _maxPdfFilesToLoad.
                    PdfLibrary.SetMaxFilesToLoad(_maxPdfFilesToLoad);
                    CalculateMemoryLimit();
                }
                else
                {
                    try
                    {
                        PdfLibrary.SetMaxMemory(totalMem);
                    }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Sets the renderer's open file limit first and then the per-file memory, because the
        /// memory share depends on the file count.
        /// </summary>
        public void CalculateLimits(Setlist setlist, int totalPagesToRender)
        {
            _maxPdfFilesToLoad = FileManager.DEFAULT_MAX_FILES_TO_LOAD;
            // A setlist of one song keeps the default file limit, and the window walk is skipped.
            if (setlist.Songs.Count > 1)
            {
                _maxPdfFilesToLoad = CalculateMaxFilesToLoad(setlist, totalPagesToRender);
            }

            try
            {
                PdfLibrary.SetMaxFilesToLoad(_maxPdfFilesToLoad);
            }
            catch (Exception) { }

            CalculateMemoryLimit();
        }

        public bool ForceLoad()
        {
            return _forceLoad;
        }

        public void SetForceLoad(bool force)
        {
            _forceLoad = force;
        }
    }

    public class MobileSheetsCommonApp
    {
        /// <summary>
        /// Single shared instance, created when the class is first used.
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
        /// Closes any open library database and builds a new manager. Only the first attempt passes
        /// the progress listener to the manager's constructor.
        /// </summary>
        public void LoadDatabase(DatabaseManager.ProgressListener listener, int attempt)
        {
            if (Ldm != null)
            {
                Ldm.CloseDB();
            }
            Ldm = new LibraryDataManager(TabletConfig.TabletVersion, attempt == 0 ? listener : null);
            // When a restore is requested, the backup file (the database path plus "_backup") is
            // copied over the database before it is opened in PopulateLibrary.
            if (_restoreDatabase)
            {
                try
                {
                    string path = DatabaseManager.GetDatabasePath();
                    System.IO.File.Copy(path + "_backup", path, true);
                }
                catch (Exception)
                {
                    WindowManager.ShowWarning("The database restore has failed", "Failed to restore");
                }
            }
            // The first attempt with a listener populates the library on a new thread and reports
            // through listener.LoadingFinished. Later attempts run on the calling thread.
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

        /// <summary>
        /// Opens or creates the database, then fills the library objects. The formatters get their
        /// formats afterwards. An existing filter manager is kept.
        /// </summary>
        private void PopulateLibrary(DatabaseManager.ProgressListener listener, int attempt)
        {
            Ldm.DbProgressListener = listener;
            Ldm.OpenOrCreateDatabase(TabletConfig.IsNook);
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

    public class PdfLibrary
    {
        /// <summary>
        /// Every native call below holds a lock on this object, so only one thread uses the
        /// renderer at a time.
        /// </summary>
        private static DllAccess _dll = new DllAccess();
        private class DllAccess
        {
            [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern int GetPdfPageCount(int documentId);

            [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern int GetImageWidth(int documentId, int page, int rotation);
            [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern int GetImageHeight(int documentId, int page, int rotation);

            [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern void RenderBitmap(int documentId, int pageNum, double zoomX, double zoomY, int rotation,
                int left, int top, int width, int height, bool savePage, int bpWidth, int bpHeight, out int byteCount, out IntPtr bytes);

            [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern void FreeMemory(ref IntPtr memory);
            [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern void ClearCaches();
            [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern int ClearDocument(int documentId);
            [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern int ForceClearDocument(int documentId);
            [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern int FreeForceLoadedDocument();

            [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern int LoadPdf([MarshalAs(UnmanagedType.LPStr)] String fileName, bool tryrepair, ref bool needPassword, [MarshalAs(UnmanagedType.LPStr)] String password, bool forceLoad);

            [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern int SetMaxFilesToLoad(int filesToLoad);

            [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern int SetMaxMemory(int maxMemory);

            [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetNightMode(bool nightMode);

            [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern int GetPdfLinks(int docId, int page);
            [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern bool GetPdfLink(int index, out IntPtr arrayPtr);
            [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern void DeletePdfLinks();
        }

        /// <summary>
        /// A negative id returns 0 pages without calling the renderer.
        /// </summary>
        public static int GetPdfPageCount(int documentId)
        {
            lock (_dll)
            {
                if (documentId >= 0)
                {
                    return DllAccess.GetPdfPageCount(documentId);
                }
                else
                    return 0;
            }
        }

        public static int GetPdfPageCount(SongFile file)
        {
            lock (_dll)
            {
                int documentId = file.DocumentId;
                if (documentId >= 0)
                {
                    return DllAccess.GetPdfPageCount(documentId);
                }
                else
                    return 0;
            }
        }

        /// <summary>
        /// For a file with no valid document id, byteCount is 0 and bytes is IntPtr.Zero.
        /// </summary>
        public static void RenderBitmap(SongFile file, int pageNum, double zoomX, double zoomY, int rotation, int left, int top, 
            int width, int height, bool savePage, int bpWidth, int bpHeight, out int byteCount, out IntPtr bytes)
        {
            lock (_dll)
            {
                int documentId = file.DocumentId;
                if (documentId >= 0)
                {
                    DllAccess.RenderBitmap(documentId, pageNum, zoomX, zoomY, rotation, left, top, width, height, savePage, bpWidth, bpHeight, out byteCount, out bytes);
                }
                else
                {
                    byteCount = 0;
                    bytes = IntPtr.Zero;
                }
            }
        }
        public static void RenderBitmap(int documentId, int pageNum, double zoomX, double zoomY, int rotation, int left, int top,
            int canvasWidth, int canvasHeight, bool savePage, int bpWidth, int bpHeight, out int byteCount, out IntPtr bytes)
        {
            lock (_dll)
            {
                if (documentId >= 0)
                {
                    DllAccess.RenderBitmap(documentId, pageNum, zoomX, zoomY, rotation, left, top, canvasWidth, canvasHeight, savePage, bpWidth, bpHeight, out byteCount, out bytes);
                }
                else
                {
                    byteCount = 0;
                    bytes = IntPtr.Zero;
                }
            }
        }

        public static void ClearCaches()
        {
            lock (_dll)
            {
                DllAccess.ClearCaches();
            }
        }

        public static int ClearDocument(SongFile file)
        {
            {
                lock (_dll)
                {
                    int documentId = file.DocumentId;
                    if (documentId >= 0)
                    {
                        return DllAccess.ClearDocument(documentId);
                    }
                    return 0;
                }

            }
        }
        public static int ClearDocument(int documentId)
        {
            {
                lock (_dll)
                {
                    if (documentId >= 0)
                    {
                        return DllAccess.ClearDocument(documentId);
                    }
                    return 0;
                }

            }
        }

        public static int ForceClearDocument(SongFile file)
        {
            {
                lock (_dll)
                {
                    int documentId = file.DocumentId;
                    if (documentId >= 0)
                    {
                        return DllAccess.ForceClearDocument(documentId);
                    }
                    return 0;
                }
            }
        }

        public static void FreeForceLoadedDocument()
        {
            {
                lock (_dll)
                {
                    DllAccess.FreeForceLoadedDocument();
                }
            }
        }

        public static int LoadPdf(string fileName, bool tryrepair, ref bool needPassword, string password, bool forceLoad)
        {
            lock (_dll)
            {
                return DllAccess.LoadPdf(GetPath(fileName), tryrepair, ref needPassword, password, forceLoad);
            }
        }

        /// <summary>
        /// The native loader takes an ANSI (LPStr) path. A path with any non-ASCII character is
        /// therefore copied into the application data folder under its name with those characters
        /// stripped, and the copy is opened. An existing copy with that name is reused. If the copy
        /// fails, the original path is returned unchanged.
        /// </summary>
        protected static string GetPath(string fileName)
        {
            // replace non ascii characters
            string replaced = System.Text.RegularExpressions.Regex.Replace(fileName, @"[^\u0000-\u007F]", string.Empty);
            if (fileName.Equals(replaced))
            {
                return replaced;
            }
            else
            {
                string fn = CommonUtils.GetFileName(replaced);
                string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Cynonix\\MobileSheetsProCompanion", fn);
                if (!System.IO.File.Exists(file))
                {
                    try
                    {
                        System.IO.File.Copy(fileName, file);
                    }
                    catch (Exception) {
                        return fileName;
                    }
                }
                return file;
            }
        }

        public static int GetImageWidth(SongFile file, int page, int rotation)
        {
            lock (_dll)
            {
                int documentId = file.DocumentId;
                if (documentId >= 0)
                {
                    return DllAccess.GetImageWidth(documentId, page, rotation);
                }
                return 0;
            }
        }
        public static int GetImageHeight(SongFile file, int page, int rotation)
        {
            lock (_dll)
            {
                int documentId = file.DocumentId;
                if (documentId >= 0)
                {
                    return DllAccess.GetImageHeight(documentId, page, rotation);
                }
                return 0;
            }
        }
        
        
        public static int GetImageWidth(int documentId, int page, int rotation)
        {
            lock (_dll)
            {
                if (documentId >= 0)
                {
                    return DllAccess.GetImageWidth(documentId, page, rotation);
                }
                return 0;
            }
        }
        public static int GetImageHeight(int documentId, int page, int rotation)
        {
            lock (_dll)
            {
                if (documentId >= 0)
                {
                    return DllAccess.GetImageHeight(documentId, page, rotation);
                }
                return 0;
            }
        }

        public static void SetNightMode(bool enabled)
        {
            lock (_dll)
            {
                DllAccess.SetNightMode(enabled);
            }
        }

        public static void SetMaxMemory(int bytes)
        {
            lock (_dll)
            {
                DllAccess.SetMaxMemory(bytes);
            }
        }

        public static void FreeMemory(ref IntPtr memory)
        {
            lock (_dll)
            {
                DllAccess.FreeMemory(ref memory);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public class PdfLinkStruct
        {
            public Int32 type;
            public float left;
            public float top;
            public float right;
            public float bottom;
            public int page;
            [MarshalAsAttribute(UnmanagedType.LPStr)]
            public String fileOrUrl;
        }
        /// <summary>
        /// The renderer keeps one link list between GetPdfLinks and DeletePdfLinks. The lock is
        /// held for the whole read so another thread cannot replace the list part way through.
        /// Returns null when there are no links or no document.
        /// </summary>
        public static PdfLinkStruct[] GetPdfLinks(SongFile file, int page)
        {
            lock (_dll)
            {
                int docId = file.DocumentId;
                if (docId >= 0)
                {

                    int arraySize = DllAccess.GetPdfLinks(docId, page);
                    if (arraySize > 0)
                    {
                        PdfLinkStruct[] result = new PdfLinkStruct[arraySize];
                        int structSize = Marshal.SizeOf(typeof(PdfLinkStruct));
                        for (int index = 0; index < arraySize; index++)
                        {
                            IntPtr arrayPos = IntPtr.Zero;
                            DllAccess.GetPdfLink(index, out arrayPos);
                            // Each link is copied into managed memory before the native list is
                            // deleted.
                            result[index] = (PdfLinkStruct)Marshal.PtrToStructure(arrayPos, typeof(PdfLinkStruct));
                        }
                        DllAccess.DeletePdfLinks();
                        return result;
                    }
                    else
                        return null;
                }
                return null;
            }
        }

        public static void SetMaxFilesToLoad(int numFiles)
        {
            lock (_dll)
            {
                DllAccess.SetMaxFilesToLoad(numFiles);
            }
        }
    }

    /// <summary>
    /// Tracks the current song and page while moving through the active setlist. The active setlist
    /// is a clone of the loaded one, with songs in their sorted or shuffled order.
    /// </summary>
    public class SetlistController
    {
        private int[] _songIndexList;
        private int _curSongIndex = -1;
        private int _absolutePageNum;
        private int _relativePageNum;
        private Song _curSong;

        private MobileSheetsCommonApp _app;

        private Setlist _activeSetlist;
        private Setlist _loadedSetlist;

        public SetlistController(MobileSheetsCommonApp app)
        {
            _app = app;
        }

        /// <summary>
        /// A null setlist clears the active setlist. Otherwise totals are recalculated, the sort
        /// mode is applied (1 alphabetical, 2 shuffled, 3 date created, 4 last modified, 5
        /// numeric), the position is reset to the first page, and the page-to-song index is
        /// rebuilt.
        /// </summary>
        public void InitializeSetlist(Setlist setlist)
        {
            if (setlist == null)
            {
                _activeSetlist = null;
                return;
            }

            setlist.CalculateTotalPages();

            if (setlist.SortBy == 1)
            {
                setlist.SortAlpha(MobileSheetsCommonApp.Instance.TitleFormatter);
            }
            else if (setlist.SortBy == 3)
            {
                setlist.SortDateCreated(MobileSheetsCommonApp.Instance.TitleFormatter);
            }
            else if (setlist.SortBy == 4)
            {
                setlist.SortLastModified(MobileSheetsCommonApp.Instance.TitleFormatter);
            }
            else if (setlist.SortBy == 5)
            {
                setlist.SortNumerically(MobileSheetsCommonApp.Instance.TitleFormatter);
            }
            else if (setlist.SortBy == 2)
            {
                setlist.GetSongs();
            }

            _loadedSetlist = setlist;
            _absolutePageNum = 0;
            _relativePageNum = 0;
            _curSongIndex = 0;

            // The clone is taken after sorting, so the list for the active mode can become its
            // song order.
            _activeSetlist = _loadedSetlist.CloneSetlist();

            if (setlist.SortBy == 1 || setlist.SortBy == 5 || setlist.SortBy == 3
                || setlist.SortBy == 4)
            {
                _activeSetlist.Songs = _activeSetlist.SortedList;
            }
            else if (setlist.SortBy == 2)
            {
                _activeSetlist.Songs = _activeSetlist.ShuffledList;
            }

            // The count comes from the loaded setlist, while the first song comes from the active
            // one.
            List<Song> songs = setlist.Songs;
            int size = songs.Count;
            _curSong = size > 0 ? (_activeSetlist.Songs[0]) : null;

            // Songs are initialized inside one transaction. Songs with a negative id are skipped.
            if (_activeSetlist.HasSongsNeedingInit)
            {
                _app.Ldm.BeginTransaction();
                for (int index = 0; index < size; index++)
                {
                    Song song = songs[index];
                    if (!song.TableValuesInitialized && song.Id >= 0)
                    {
                        _app.Ldm.InitializeSong(song, true);
                    }
                }
                _app.Ldm.EndTransaction(true);
            }
            PopulateIndexList();
        }

        public void OnPageCountChanged()
        {
            if (_activeSetlist != null)
            {
                _activeSetlist.CalculateTotalPages();
                PopulateIndexList();
            }
        }

        /// <summary>
        /// Builds a table from absolute page to song index. For example, songs of 2 and 3 pages
        /// give [0,0,1,1,1]. The table is left null when there is no setlist or the total is
        /// negative.
        /// </summary>
        public void PopulateIndexList()
        {
            _songIndexList = null;
            if (_activeSetlist == null || _activeSetlist.TotalPages < 0)
            {
                return;
            }
            _songIndexList = new int[_activeSetlist.TotalPages];
            int pageIndex = 0;
            int curIndex = 0;

            foreach (Song song in _activeSetlist.Songs)
            {
                for (int pageNum = 0; pageNum < song.TotalPages; pageNum++)
                {
                    _songIndexList[pageNum + pageIndex] = curIndex;
                }
                curIndex++;
                pageIndex += song.TotalPages;
            }
        }

        //Return false to avoid reloading
        public bool SetPage(int page)
        {
            // Returns false for a page that is outside the index table.
            if (_activeSetlist != null)
            {
                int songIndex = GetSongIndex(page);

                if (songIndex < 0)
                {
                    return false;
                }

                _curSong = _activeSetlist.GetSong(songIndex);
                _curSongIndex = songIndex;
                _absolutePageNum = page;
                _relativePageNum = _activeSetlist.GetRelativePage(page);

                return true;
            }
            return false;
        }

        public bool SetPage(int songIndex, int relativePage)
        {
            if (_activeSetlist != null)
            {
                if (songIndex < 0)
                {
                    return false;
                }

                _curSong = _activeSetlist.GetSong(songIndex);
                _curSongIndex = songIndex;
                // The absolute page is the song's first page plus the relative page.
                _absolutePageNum = _activeSetlist.GetFirstPageForSong(songIndex) + relativePage;
                _relativePageNum = relativePage;

                return true;
            }

            return false;
        }

        public bool IsSongChange(int page)
        {
            return !(_curSongIndex == GetSongIndex(page));
        }

        public Setlist OriginalSetlist
        {
            get { return _loadedSetlist; }
        }

        public Setlist ActiveSetlist
        {
            get { return _activeSetlist; }
        }

        public Song CurSong
        {
            get { return _curSong; }
        }

        public int CurSongIndex
        {
            get { return _curSongIndex; }
            set { _curSongIndex = value; }
        }

        public int RelativePageNum
        {
            get { return _relativePageNum; }
            set { _relativePageNum = value; }
        }

        public int AbsolutePageNum
        {
            get { return _absolutePageNum; }
            set { _absolutePageNum = value; }
        }

        public int TotalPages
        {
            get
            {
                if (_activeSetlist == null)
                    return 0;
                else
                    return _activeSetlist.TotalPages;
            }
        }

        public bool IsPdf(int songIndex, int page)
        {
            if (_songIndexList == null || songIndex < 0)
            {
                return false;
            }
            Song song = _activeSetlist.GetSong(songIndex);
            bool isPdf = false;
            if (song != null)
            {
                isPdf = song.GetFileType(page) == 1;
            }
            return isPdf;
        }

        public int GetSongIndex(int page)
        {
            if (_songIndexList == null || page >= _songIndexList.Length || page < 0)
            {
                return -1;
            }
            return _songIndexList[page];
        }

        public Song GetSong(int songIndex)
        {
            if (_activeSetlist == null)
            {
                return null;
            }
            return _activeSetlist.GetSong(songIndex);
        }

        /// <summary>
        /// Document ids are released while the active setlist is still set, because
        /// ClearDocumentIds walks its songs.
        /// </summary>
        public void Clear()
        {
            ClearDocumentIds();
            _songIndexList = null;
            _activeSetlist = null;
            _curSong = null;
            _curSongIndex = 0;
            _absolutePageNum = 0;
            _relativePageNum = 0;
            _songIndexList = null;
        }

        /// <summary>
        /// Releases each loaded document in the renderer and marks the file as not initialized, so
        /// it is loaded again when next needed.
        /// </summary>
        public void ClearDocumentIds()
        {
            if (_activeSetlist != null)
            {
                foreach (Song song in _activeSetlist.Songs)
                {
                    foreach (SongFile file in song.Files)
                    {
                        if (file.DocumentId >= 0)
                        {
                            PdfLibrary.ClearDocument(file);
                            file.DocumentId = FileManager.PDF_NOT_INITIALIZED;
                        }
                    }
                }
            }
        }

        public static bool SongHasPdfs(Song song)
        {
            if (song == null)
            {
                return false;
            }

            foreach (SongFile file in song.Files)
            {
                if (file.IsPdf)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Frees a renderer slot by closing the loaded PDF farthest from the current page. Cursors
        /// move inward from both ends of the setlist, always from the side farther from the current
        /// page. The search stops without closing anything once both cursors are no farther away
        /// than the requested page. Returns true only when a document was closed.
        /// </summary>
        public bool FindOpenPDFSlot(int page)
        {
            if (_activeSetlist == null)
            {
                return false;
            }
            int offset = Math.Abs(_absolutePageNum - page);
            SongFile closestPdf = null;
            try
            {
                int leftCursor = 0;
                int rightCursor = _activeSetlist.TotalPages - 1;

                while (leftCursor != rightCursor)
                {
                    int leftOffset = Math.Abs(_absolutePageNum - leftCursor);
                    int rightOffset = Math.Abs(_absolutePageNum - rightCursor);
                    if (leftOffset <= offset && rightOffset <= offset)
                    {
                        return false;
                    }

                    if (leftOffset > rightOffset)
                    {

                        int songIndex = GetSongIndex(leftCursor);
                        Song song = _activeSetlist.GetSong(songIndex);
                        int relPage = leftCursor - _activeSetlist.GetFirstPageForSong(songIndex);
                        SongFile file = song.Pages[relPage].File;
                        if (file.IsPdf)
                        {

                            if (file.DocumentId >= 0)
                            {
                                closestPdf = file;
                                break;
                            }
                        }
                        leftCursor++;
                    }
                    else
                    {

                        int songIndex = GetSongIndex(rightCursor);
                        Song song = _activeSetlist.GetSong(songIndex);
                        int relPage = rightCursor - _activeSetlist.GetFirstPageForSong(songIndex);
                        SongFile file = song.Pages[relPage].File;
                        if (file.IsPdf)
                        {

                            if (file.DocumentId >= 0)
                            {
                                closestPdf = file;
                                break;
                            }
                        }
                        rightCursor--;
                    }
                }
                if (closestPdf != null)
                {
                    int documentId = closestPdf.DocumentId;
                    if (documentId >= 0)
                    {
                        PdfLibrary.ForceClearDocument(closestPdf);
                        // Every file sharing the closed document id is marked PDF_NO_OPEN_SLOTS,
                        // not just the one found.
                        closestPdf.DocumentId = FileManager.PDF_NO_OPEN_SLOTS;

                        foreach (Song song in _activeSetlist.Songs)
                        {
                            foreach (SongFile file in song.Files)
                            {
                                if (file.DocumentId == documentId)
                                {
                                    file.DocumentId = FileManager.PDF_NO_OPEN_SLOTS;
                                }
                            }
                        }
                    }

                }
            }
            catch (Exception) { }
            return closestPdf != null;
        }

        public bool SetlistHasText
        {
            get
            {
                if (_activeSetlist == null)
                {
                    return false;
                }
                foreach (Song song in _activeSetlist.Songs)
                {
                    if (song.IsText())
                    {
                        return true;
                    }
                }
                return false;
            }
        }
    }
}
