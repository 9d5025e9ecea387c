/*
 * Opens PDF files through PdfLibrary, counts pages, measures page sizes, and sets PdfLibrary's
 * limits on open PDFs and memory for a setlist. LoadPdf returns a document id or a negative PDF_*
 * code. When a password is needed it asks the user on the UI thread, marshalling the call there
 * from other threads, and can store the password it was given. GetNumOfPages and GetPageSize read
 * the cached SongFile.DocumentId. CalculateLimits first works out how many PDFs can be open at
 * once, then splits the memory budget across them.
 */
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
        /// <summary>
        /// Has the same signature as LoadPdf so that Dispatcher.Invoke can rerun LoadPdf on the UI
        /// thread.
        /// </summary>
        private delegate void LoadPdfDelegate(SongFile file, Song song, ref bool needPassword, string password, bool primaryThread, bool savePassword, int page, out int documentId);

        /// <summary>
        /// Negative document ids. Any value of zero or more is a valid PdfLibrary document id.
        /// </summary>
        public const int PDF_AWAITING_PASSWORD = -4;
        public const int PDF_NOT_INITIALIZED = -3;
        public const int PDF_NO_OPEN_SLOTS = -2;
        public const int PDF_FAILED_TO_LOAD = -1;
        /// <summary>
        /// Returned by GetNumOfPages, not LoadPdf, when a PDF is still waiting for its password.
        /// </summary>
        public const int REQUESTING_PASSWORD = -2;

        /// <summary>
        /// The number of PDFs PdfLibrary may keep open. CalculateLimits sets it and
        /// CalculateMemoryLimit may lower it.
        /// </summary>
        private int _maxPdfFilesToLoad = DEFAULT_MAX_FILES_TO_LOAD;

        public const int DEFAULT_MAX_FILES_TO_LOAD = 6;

        /// <summary>
        /// Total memory that CalculateMemoryLimit divides evenly among the open PDFs.
        /// </summary>
        private int _maxMemory;

        /// <summary>
        /// Passed as the last argument of every PdfLibrary.LoadPdf call.
        /// </summary>
        private bool _forceLoad;

        /// <summary>
        /// Supplies Ldm, which saves the password of a song already stored in the library.
        /// </summary>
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
        /// Loads a PDF and returns its id through documentId. needPassword is set by PdfLibrary.
        /// When primaryThread is true, a password prompt is shown directly, and it repeats until
        /// the load succeeds or the user cancels. When primaryThread is false, the whole call is
        /// repeated on the UI thread instead.
        /// </summary>
        public void LoadPdf(SongFile file, Song song, ref bool needPassword, string password, bool primaryThread, bool savePassword, int page, out int documentId)
        {
            string path = file.Path;
            if (!file.Exists)
            {
                documentId = FileManager.PDF_FAILED_TO_LOAD;
                return;
            }
            // Any exception thrown by PdfLibrary is ignored, so the call falls back to this
            // failure code.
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
                    // The prompt is modal, so this branch must run on the UI thread. Each rejected
                    // password shows the dialog again with a retry title.
                    if (primaryThread)
                    {
                        string txt = null;
                        do
                        {
                            PasswordDialog dlg = new PasswordDialog(file.Path, password);
                            dlg.Owner = WindowManager.ApplicationWindow;
                            if (txt != null)
                            {
                                dlg.Title = txt;
                            }
                            bool? dlgResult = dlg.ShowDialog();
                            // If the user cancels, the method returns failure and saves no
                            // password.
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
                        // Slot 4 is set to true so the nested call prompts. The positions follow
                        // the delegate's parameters: slot 2 is needPassword and slot 7 is
                        // documentId.
                        object[] args = new object[] { file, song, needPassword, password, true, savePassword, page, documentId };
                        Application.Current.Dispatcher.Invoke(new LoadPdfDelegate(LoadPdf), args);
                        // The results are read back from the ref and out slots. The nested call
                        // has already handled saving the password, so this call returns here.
                        needPassword = (bool)args[2];
                        documentId = (int)args[7];
                        return;
                    }
                }
                else
                {
                    // A failure that needs no password cannot be retried.
                    return;
                }
            }
            else if (documentId == FileManager.PDF_NO_OPEN_SLOTS)
            {
                return;
            }

            // Reached only after a successful load. The password is saved only when it is not
            // empty and differs from the one the file already has.
            if (savePassword && password.Length > 0 && song != null)
            {
                if (!password.Equals(file.Password))
                {
                    // A song with a negative Id is not stored yet, so the password is only set on
                    // the file object.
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
        /// Returns the page count, or a negative value when the count is unknown. A PDF that has
        /// not been loaded yet is loaded here, prompting if needed, and its id is cached on the
        /// file. An image always counts as one page.
        /// </summary>
        public int GetNumOfPages(Song song, SongFile file)
        {
            if (file.IsPdf)
            {
                int documentId = file.DocumentId;
                // With a null song the PDF is never loaded, so a file without an id returns -1.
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
        /// Returns the page's width and height in pixels, with width and height swapped for 90 and
        /// 270 degree rotations. It returns null for a null page, an unloaded PDF, an unreadable
        /// image or an unknown file type.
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
                // RelativePage is mapped to the page number within the PDF before PdfLibrary
                // measures it with the rotation applied.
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
                        info = BitmapFrame.Create(new Uri(path), BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
                    }
                    catch (Exception)
                    {
                        // Second attempt with the default cache option if loading with OnLoad
                        // throws. If both attempts fail, info stays null and the method returns
                        // null.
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
                // ChordPro and text pages have a fixed 900 by 1200 layout size. Blank pages use
                // double that.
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
        /// Slides a window of totalPagesToRender pages over the setlist and returns the largest
        /// number of PDF files the window touches, capped at DEFAULT_MAX_FILES_TO_LOAD. For
        /// example, two songs that each have one two-page PDF, with four pages to render, reach
        /// both files in the first window and give 2.
        /// </summary>
        private int CalculateMaxFilesToLoad(Setlist setlist, int totalPagesToRender) {
            // Three or fewer pages on screen are assumed to need just one open PDF.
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
                Song[] songArray = new Song[totalPagesToRender];
                // fileArray[i] is the file that shows setlist page i. The window passes are built
                // on that array.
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
                // The window is never wider than the whole setlist.
                if (totalPagesToRender >= setlist.TotalPages)
                {
                    totalPagesToRender = setlist.TotalPages;
                }
                for (int cur = 1; cur < totalPagesToRender; cur++)
                {

                    // Moves to the next file once the current one's pages are used up, and to the
                    // next song after its last file. Each PDF entered is counted once.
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

                    // When GetSong returns null, curFile keeps the last file, so the remaining
                    // pages repeat it.
                    fileArray[cur] = curFile;
                    songArray[cur] = curSong;

                    curSongPage++;
                }

                maxFiles = numFiles;

                // Each step drops the page leaving the window and adds the page entering it.
                for (int cur = totalPagesToRender; cur < setlist.TotalPages; cur++)
                {
                    int prev = cur - totalPagesToRender;
                    // Counts a PDF as leaving only when its last page drops out, which is when the
                    // following page belongs to another file.
                    if (!Object.ReferenceEquals(fileArray[prev], fileArray[prev + 1]) && fileArray[prev].IsPdf)
                    {
                        numFiles--;
                    }
                    for (int shift = 0; shift < totalPagesToRender - 1; shift++)
                    {
                        songArray[shift] = songArray[shift + 1];
                    }

                    // The same file advance as the first pass, but here maxFiles also records each
                    // new peak.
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

                return Math.Min(maxFiles, FileManager.DEFAULT_MAX_FILES_TO_LOAD);

            }

        }

        /// <summary>
        /// Splits _maxMemory evenly among the open PDFs. If each share would be under 16,777,216
        /// bytes, it drops one file and tries again, stopping at one file. For example, 67,108,864
        /// bytes over 6 files gives 11,184,810, then 13,421,772 over 5, then exactly 16,777,216
        /// over 4, which is accepted.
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
                    // PdfLibrary is given the lowered file count before the memory share is
                    // recalculated.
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
        /// Sets PdfLibrary's open-file and memory limits for showing totalPagesToRender pages of
        /// the setlist. The file count must be set first because the memory share depends on it.
        /// </summary>
        public void CalculateLimits(Setlist setlist, int totalPagesToRender)
        {
            _maxPdfFilesToLoad = FileManager.DEFAULT_MAX_FILES_TO_LOAD;
            // A setlist with one song or none keeps the default file count without scanning its
            // pages.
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
}
