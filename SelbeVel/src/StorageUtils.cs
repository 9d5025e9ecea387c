using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;

namespace SelbeVel
{    
    /// <summary>
    /// Page counting, file writing and file swapping for songs. The FILE_TYPE_* values must match
    /// the codes returned by FilePath.DetermineFileType.
    /// </summary>
    public class StorageUtils
    {        
        private const int FILE_TYPE_IMAGE = 0;
        private const int FILE_TYPE_PDF = 1;
        private const int FILE_TYPE_TEXT = 2;
        private const int FILE_TYPE_CHORD_PRO = 3;
        private const int FILE_TYPE_OTHER_TEXT = 5;
        private const int STORAGE_TYPE_LOCAL = 1;

        /// <summary>
        /// Options carried through a swap: password handling, whether to retry a PDF, and whether
        /// to recompute crop bounds.
        /// </summary>
        public class SwapStateHolder
        {
            public string Password { get; set; }

            //whether or not to keep the current password when swapping for a pdf (e.g. if only the current file failed to open)
            public bool SavePassword { get; set; }

            //whether or not to retry the pdf (prompt for password if still encrypted)
            public bool RetryPdf { get; set; }

            public bool AutoCrop { get; set; }

            public SwapStateHolder()
            {
                Password = "";
                SavePassword = false;
                RetryPdf = false;
                AutoCrop = true;
            }
        }

        /// <summary>
        /// Determine the number of available pages for a file (PDF, image or text)
        /// Does not support StorageType.GDrive
        /// </summary>
        /// <param name="path"></param>
        /// <param name="password"></param>
        /// <returns>0 for unreadable (e.g. password protected), 1 for images, >= 1 for PDFs and text files, -1 for unknown types</returns>
        public static int GetNumPages(string path, string password)
        {
            int fileType = FilePath.DetermineFileType(path);

            string ext = CommonUtils.GetExtension(path);
            if (fileType == FILE_TYPE_PDF)
            {
                bool needsPassword = false;
                int docId = -1;

                File file = new File(path);
                // A missing file counts as unreadable and returns 0, the same as a
                // password-protected one.
                if (!file.Exists) {
                    return 0;
                }

                // Any load exception leaves docId at -1, so the method returns 0 instead of
                // throwing.
                try {
                    docId = PdfLibrary.LoadPdf(path, true, ref needsPassword, password, true); //needsPassword is output parameter
                }
                catch (Exception) { //most likely out of memory
                }

                if (docId < 0) {
                    return 0;
                }

                int numPages = PdfLibrary.GetPdfPageCount(docId);
                // The document is released right after counting, so nothing stays loaded.
                PdfLibrary.ClearDocument(docId);
                return numPages;
            }
            else if (fileType == FILE_TYPE_IMAGE) {
                return 1;
            }
            else if (fileType == FILE_TYPE_TEXT || fileType == FILE_TYPE_CHORD_PRO || fileType == FILE_TYPE_OTHER_TEXT) {
                File textFile = new File(path);
                // This SongFile is temporary and used only to paginate. It has a hash of 0, page
                // order "1-1" and one page until layout sets the real count.
                SongFile textSongFile = new SongFile(path, 1, fileType, "1-1", textFile.Length, textFile.LastModified, 1, 0);
                textSongFile.TextDisplaySettings = new TextDisplaySettings(-1);
                textSongFile.LocalPath = path;
                textSongFile.IsFromTablet = false; //withou this, initializeTextDocument may call updateDisplaySettings

                //default to local default encoding type for this (normal) song
                string charset = CommonUtils.DetectCharset(path);
                if (charset != null)
                {
                    textSongFile.TextDisplaySettings.Encoding = TextConfig.EncodingToEnum(charset);
                }
                textSongFile.TextDisplaySettings.Rtl = TextDocument.IsRtlFile(path, textSongFile.TextDisplaySettings.Encoding);

                // A plain text file may turn out to be ChordPro. ChordPro and other text types go
                // straight to the ChordPro parser.
                TextDocument textDocument = fileType == FILE_TYPE_TEXT ? ChordProDocument.ChooseDocumentType(textFile, path, textSongFile.TextDisplaySettings.Encoding) : new ChordProDocument();

                // The file type is switched so layout follows ChordPro rules.
                if (textDocument.IsChordPro && fileType == FILE_TYPE_TEXT)
                    textSongFile.SetFileType(FILE_TYPE_CHORD_PRO);

                // Font size is set before initialization because the page count depends on it.
                if (TextConfig.AutoSizeFont)
                {
                    TextDocument.CalculateMaxFontSize(textSongFile); //set maxStartingTextSize to something that would take up the entire space
                }
                if (!TextDocument.InitializeTextDocument(textDocument, textSongFile, true))
                {
                    return 0;
                }
                else
                {
                    return textDocument.NumPages;
                }
            }
            // Types that are not PDF, image or text return -1.
            return -1;
        }

        /// <summary>
        /// Saves the file at the given input stream to the destination folder
        /// </summary>
        /// <returns></returns>
        public static bool WriteBytesToFile(byte[] dataHolder, long len, File file, FileInputStream input) {
            // Copies exactly len bytes, one buffer-sized chunk at a time. For example, len 10000
            // with a 4096 buffer writes 4096, 4096, then 1808.
            long bytesCopied = 0;

            //we write the contents of the input to the file; if we encounter any errors, we skip the rest of the input; the using block makes sure the output stream is closed
            try { using (FileOutputStream output = new FileOutputStream(file.Path)) {

                while (bytesCopied < len) {
                    int len2 = 0;
                    int bytesRead = 0;
                    int bytesAdded = (len - bytesCopied > dataHolder.Length) ? dataHolder.Length : (int) (len - bytesCopied);
                    // Read may return fewer bytes than asked, so the chunk is refilled until full
                    // or the input runs out.
                    while (bytesAdded > len2 && (bytesRead = input.Read(dataHolder, len2, bytesAdded - len2)) > 0) {
                        len2 += bytesRead;
                    }
                    // The input ended with nothing read for this chunk, so the copy stops short of
                    // len.
                    if (bytesRead == -1 && len2 == 0) { //check for unexpected IOExceptions
                        return false;
                    } else {
                        output.Write(dataHolder, 0, len2);
                        bytesCopied += len2;
                    }
                }
            }} catch (Exception) {
                try {
                    // Skips the rest of this entry so the input stays positioned after it. Errors
                    // from the skip are ignored.
                    input.Skip(len - bytesCopied);
                } catch (Exception) { }

                return false;
            }
            return true;
        }

        /// <summary>
        /// Swap the given existing file for the new physical file
        /// </summary>
        /// <returns></returns>
        public static bool SwapFileForSong(Song song, LibraryDataManager ldm, SongFile existingFile, int numExistingPages, string newFile, string androidPath, bool autoCrop) {
            //Have to pass in the path to store in the db, because it might be converted (i.e. currently only used to support google drive converted files)

            int fileType = FilePath.DetermineFileType(newFile);

            int numNewPages = 0;
            // -1 means take the page count from the existing file.
            if (numExistingPages == -1) numExistingPages = existingFile.NumPages;

            string passToUse = "";
            int newDocId = -1;

            try {
                File currentFile = new File(newFile);
                if (fileType == FILE_TYPE_PDF)
                {
                    bool needsPassword = false;
                    int docId = PdfLibrary.LoadPdf(newFile, true, ref needsPassword, "", false);

                    // A -2 result gets exactly one retry after the PDF caches are cleared.
                    if (docId == -2)
                    {
                        PdfLibrary.ClearCaches();
                        docId = PdfLibrary.LoadPdf(newFile, true, ref needsPassword, "", false);
                    }

                    //display password dialog if the pdf needs a password
                    if (docId < 0 && needsPassword)
                    {
                        string passwordMessage = null; //used if the first attempt fails because of a bad password (shows some extra text)
                        // Keeps asking until a password opens the file. Cancelling returns false,
                        // and nothing is left to clear because newDocId is still -1.
                        while (docId < 0) //if the password was incorrect, we try again
                        {   
                            PasswordDialog dialog = new PasswordDialog(newFile, passToUse);
                            dialog.Owner = WindowManager.ApplicationWindow;
                            if (passwordMessage != null) {
                                dialog.Title = passwordMessage;
                            }
                            bool? result = dialog.ShowDialog();
                            if (result == false)
                            {
                                docId = -1;
                                return false;
                            }

                            passToUse = dialog.Password;

                            docId = PdfLibrary.LoadPdf(newFile, true, ref needsPassword, passToUse, false);
                            if (docId < 0)
                            { //wrong password; ask again
                                passwordMessage = "Invalid password entered. Try again.";
                            }
                        }
                    }
                    else if (docId < 0)
                    { //couldn't load the file
                        MessageBox.Show("Failed to load file: " + newFile, "Swap Failed");
                        return false;
                    }

                    // Recorded so the finally block releases this document on every exit path.
                    newDocId = docId;

                    numNewPages = PdfLibrary.GetPdfPageCount(docId);
                }
                else if (fileType == FILE_TYPE_IMAGE)
                {
                    numNewPages = 1;
                }
                else if (fileType == FILE_TYPE_TEXT || fileType == FILE_TYPE_CHORD_PRO)
                {
                    File textFile = new File(newFile);
                    int fileHash = FileUtils.Hash(newFile);
                    SongFile textSongFile = new SongFile(newFile, 1, fileType, "1-1", textFile.Length, textFile.LastModified, 1, fileHash);
                    textSongFile.TextDisplaySettings = new TextDisplaySettings(-1);
                    textSongFile.LocalPath = newFile;
                    textSongFile.IsFromTablet = false; //withou this, initializeTextDocument may call updateDisplaySettings

                    //default to local default encoding type for this (normal) song
                    string charset = CommonUtils.DetectCharset(newFile);
                    if (charset != null) {
                        textSongFile.TextDisplaySettings.Encoding = TextConfig.EncodingToEnum(charset);
                    }

                    textSongFile.TextDisplaySettings.Rtl = TextDocument.IsRtlFile(newFile, textSongFile.TextDisplaySettings.Encoding);

                    TextDocument textDocument = fileType == FILE_TYPE_TEXT ? ChordProDocument.ChooseDocumentType(currentFile, newFile, textSongFile.TextDisplaySettings.Encoding) : new ChordProDocument();

                    if (textDocument.IsChordPro && fileType == FILE_TYPE_TEXT)
                        textSongFile.SetFileType(FILE_TYPE_CHORD_PRO);

                    if (TextConfig.AutoSizeFont) {
                        TextDocument.CalculateMaxFontSize(textSongFile); //set maxStartingTextSize to something that would take up the entire space
                    }
                    if (!TextDocument.InitializeTextDocument(textDocument, textSongFile, true))
                    {
                        MessageBox.Show(String.Format(Properties.Resources.TextDocumentFailed, newFile));
                        return false;
                    }

                    numNewPages = textDocument.NumPages;
                }

                //this will be set if the last page in the song doesn't match the last page in this file and the file is going to be swapped
                int lastPage = 0;
                // lastPage is the highest page used by the existing order. It is only needed when
                // the page count changes.
                if (numExistingPages != numNewPages) {
                    int len = existingFile.NumPages;
                    for (int i = 0; i < len; i++) {
                        int page = existingFile.GetPage(i);
                        if (page > lastPage) {
                            lastPage = page;
                        }
                    }
                }

                int startingPage = song.GetStartingPage(existingFile);

                //update the file order
                bool resize = numExistingPages != numNewPages;
                // True when the existing order is the default full range, such as "1-5" for 5
                // pages.
                bool fileOrderSame = existingFile.PageOrder.ToString().Equals("1-" + numExistingPages);

                int indexOfFile = song.Files.IndexOf(existingFile);

                // A custom order is kept if the size is unchanged, or if it still fits the new
                // file. For example, order "3-5" kept over 8 new pages gives lastPage 5 < 8; over
                // 4 new pages it resets to "1-4".
                string fileOrder = !resize || (lastPage < numNewPages && !existingFile.IsBlank && !fileOrderSame) ?
                    existingFile.PageOrder.ToString() : "1-" + numNewPages;

                int newFileHash = FileUtils.Hash(newFile);
                SongFile newSongFile = new SongFile(androidPath, STORAGE_TYPE_LOCAL,
                        fileType, fileOrder, currentFile.Length, currentFile.LastModified, numNewPages, newFileHash);
                newSongFile.IsFromTablet = false; //withou this, initializeTextDocument may call updateDisplaySettings
                newSongFile.LocalPath = newFile;

                //retain the existing file's display settings (if they have them) if it's a txt file
                if (fileType == FILE_TYPE_TEXT || fileType == FILE_TYPE_CHORD_PRO)
                {
                    if (existingFile.IsText || existingFile.IsChordPro) {
                        newSongFile.TextDisplaySettings = existingFile.TextDisplaySettings;
                    } else {
                        newSongFile.TextDisplaySettings = new TextDisplaySettings(-1);

                        //default to local default encoding type for this (normal) song
                        string charset = CommonUtils.DetectCharset(newFile);
                        if (charset != null) {
                            newSongFile.TextDisplaySettings.Encoding = TextConfig.EncodingToEnum(charset);
                        }

                        newSongFile.TextDisplaySettings.Rtl = TextDocument.IsRtlFile(newFile, newSongFile.TextDisplaySettings.Encoding);

                        if (TextConfig.AutoSizeFont) {
                            TextDocument.CalculateMaxFontSize(newSongFile); //set maxStartingTextSize to something that would take up the entire space
                        }
                    }
                } else if (song.IsText()) { //get rid of the text storage data if we're changing from a text file to another type
                    ldm.DeleteTextDisplaySettings(song);
                }

                // The file is replaced in place so indexOfFile stays valid for the FileIndex of
                // new pages.
                song.Files[indexOfFile] = newSongFile;
                newSongFile.Password = passToUse;
                newSongFile.DocumentId = newDocId;

                int newNumPages = newSongFile.NumPages;

                // Index of the first song page after the swapped file's new range.
                int lastLogicalPage = startingPage + newNumPages; //the first logical page after the pages to swap
                int oldLogicalPages = existingFile.NumPages;
                if (resize) {
                    int difference = newNumPages - oldLogicalPages;
                    if (difference != 0) {
                        song.TotalPages += difference;

                        //adjust the page count
                        if (oldLogicalPages > newNumPages) {
                            //need to clear some pages
                            for (int j = lastLogicalPage; j < startingPage + oldLogicalPages; j++) {
                                PageInfo info = song.Pages[lastLogicalPage];

                                if (info.Annotations != null) {
                                    ldm.DeleteAnnotations(info.Annotations);
                                    ldm.DeleteAnnotationLayers(info.Annotations);
                                }

                                song.Pages.RemoveAt(lastLogicalPage);
                            }
                        } else {
                            //need to add some pages
                            for (int k = oldLogicalPages; k < oldLogicalPages + difference; k++) {
                                PageInfo info = new PageInfo(k, k + startingPage);

                                info.Bounds = new Rect(0, 0, 0, 0);
                                info.Annotations = new AnnotationLayerList();
                                info.File = newSongFile;
                                info.FileIndex = indexOfFile;

                                song.Pages.Insert(k + startingPage, info);
                            }
                        }

                        //increment the absolute page of later pages
                        int tPages = song.Pages.Count;
                        // Every page after the new range shifts by difference, along with its
                        // bookmark.
                        for (int i = startingPage + newNumPages; i < tPages; i++) {
                            PageInfo page = song.Pages[i];
                            page.AbsolutePage += difference;
                            if (page.Bookmark != null) {
                                page.Bookmark.PageNum += difference;
                            }
                        }

                        //shuffle the links if it's over a certain page
                        int numLinks = song.Links.Count;
                        for (int i = 0; i < numLinks; i++) {
                            Link link = song.Links[i];

                            if (oldLogicalPages > newNumPages) {
                                // Links touching a removed page are dropped. i and numLinks step
                                // back so the next link is not skipped.
                                if ((link.StartPage >= lastLogicalPage && link.StartPage < startingPage + oldLogicalPages) || (link.EndPage >= lastLogicalPage && link.EndPage < startingPage + oldLogicalPages)) {
                                    song.Links.RemoveAt(i);
                                    --i;
                                    --numLinks;
                                    continue;
                                }
                            }

                            // Link ends past the old range shift by difference.
                            if (link.StartPage >= startingPage + oldLogicalPages) {
                                link.StartPage += difference;
                            }

                            if (link.EndPage >= startingPage + oldLogicalPages) {
                                link.EndPage += difference;
                            }
                        }

                        //shuffle the smart buttons
                        numLinks = song.SmartButtons.Count;
                        for (int i = 0; i < numLinks; i++) {
                            SmartButton link = song.SmartButtons[i];

                            //if resize smaller and there's a smart button on a deleted page, delete it
                            if (oldLogicalPages > newNumPages && link.Page >= lastLogicalPage && link.Page < startingPage + oldLogicalPages) {
                                song.SmartButtons.RemoveAt(i);
                                --i;
                                --numLinks;
                                continue;
                            }

                            //it's after the changed pages; adjust the page

                            if (link.Page >= startingPage + oldLogicalPages) {
                                link.Page += difference;
                            }
                        }
                    }
                }

                //update the page's reference to the new SongFile
                SinglePageRenderer tbr = null;
                int textBoundsMargin = 10;
                System.Windows.Point renderScaleFactor = new Point();
                for (int i = startingPage; i < startingPage + newNumPages; i++) {
                    PageInfo info = song.Pages[i];
                    info.File = newSongFile;

                    if (!newSongFile.IsText && !newSongFile.IsChordPro && autoCrop) {
                        //refresh the crop
                        if (tbr == null) {
                            tbr = new SinglePageRenderer();
                            // The margin scales with density, rounded to nearest. For example,
                            // density 2 gives 16.
                            textBoundsMargin = (int) (DisplayConfig.Density * 8 + 0.5f);
                        }

                        System.Windows.Media.Imaging.BitmapSource bitmap = tbr.RenderPage(song, newSongFile, i, out renderScaleFactor);
                        
                        info.Bounds = ImageProcessor.CalculateAutoCropBounds(bitmap, textBoundsMargin);
                        // Bounds are divided by the render scale to store them in unscaled page
                        // coordinates.
                        info.Bounds.Left = (int) (info.Bounds.Left / renderScaleFactor.X);
                        info.Bounds.Top = (int)(info.Bounds.Top / renderScaleFactor.X);
                        info.Bounds.Right = (int)(info.Bounds.Right / renderScaleFactor.X);
                        info.Bounds.Bottom = (int)(info.Bounds.Bottom / renderScaleFactor.X);
                    }
                    else {
                        // Text files, or runs with auto-crop off, get empty bounds.
                        info.Bounds = new Rect(0, 0, 0, 0);
                    }
                }
                if (tbr != null) {
                    // Releases the renderer once all pages are cropped.
                    tbr.Clear();
                }

                // The in-memory song is already changed at this point, so a failed write leaves it
                // out of step with the database.
                if (!ldm.UpdateSongData(song, song, false)) {
                    MessageBox.Show("The database update failed. The song may be invalid and require editing.",
                                    "Swap Failed");
                    return false;
                }

                ldm.UpdateLastModified(song);

                return true;
            } finally {
                // Releases the loaded PDF whether the swap succeeded, failed or threw.
                if (newDocId >= 0) {
                    PdfLibrary.ClearDocument(newDocId);
                }
            }
        }
    }
}
