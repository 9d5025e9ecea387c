/*
 * Tracks the reader's position in a setlist played page by page. InitializeSetlist applies the
 * setlist's sort mode and keeps a clone as the active setlist, whose song order is the one shown.
 * It then builds a table from each absolute page to the index of its song. SetPage, IsSongChange
 * and GetSongIndex read that table, so OnPageCountChanged must rebuild it whenever page counts
 * change. Clear releases open PDF documents before dropping the active setlist, and
 * FindOpenPDFSlot frees an open document lying farther from the current page than a requested one.
 */
using System;
using System.Collections.Generic;

namespace SelbeVel
{
    public class SetlistController
    {
        /// <summary>
        /// For each absolute page of the active setlist, the index of its song in the active order;
        /// null until PopulateIndexList runs, after Clear, or when no setlist is active.
        /// </summary>
        private int[] _songIndexList;
        /// <summary>
        /// Starts at -1, so IsSongChange reports no change while no table exists (GetSongIndex also
        /// gives -1); Clear sets it to 0 instead.
        /// </summary>
        private int _curSongIndex = -1;
        private int _absolutePageNum;
        private int _relativePageNum;
        private Song _curSong;

        private MobileSheetsCommonApp _app;

        /// <summary>
        /// A clone of _loadedSetlist whose Songs hold the sorted or shuffled order, so reordering
        /// never touches the setlist that was passed in.
        /// </summary>
        private Setlist _activeSetlist;
        private Setlist _loadedSetlist;

        public SetlistController(MobileSheetsCommonApp app)
        {
            _app = app;
        }

        public void InitializeSetlist(Setlist setlist)
        {
            // A null setlist only drops the active setlist; the loaded setlist, page numbers and
            // index table keep their values.
            if (setlist == null)
            {
                _activeSetlist = null;
                return;
            }

            setlist.CalculateTotalPages();

            // Sort modes 1, 3, 4 and 5 fill the loaded setlist's SortedList, and mode 2 calls
            // GetSongs, whose ShuffledList is used below. They must run before cloning, because
            // the clone copies those lists.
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

            _activeSetlist = _loadedSetlist.CloneSetlist();

            // Any other mode, such as manual order 0, keeps the clone's songs in their stored
            // order.
            if (setlist.SortBy == 1 || setlist.SortBy == 5 || setlist.SortBy == 3
                || setlist.SortBy == 4)
            {
                _activeSetlist.Songs = _activeSetlist.SortedList;
            }
            else if (setlist.SortBy == 2)
            {
                _activeSetlist.Songs = _activeSetlist.ShuffledList;
            }

            // The count is taken from the loaded list, but the first song from the active order.
            // Both lists hold the same Song objects, so the initialization loop below reaches
            // every song whatever the order.
            List<Song> songs = setlist.Songs;
            int size = songs.Count;
            _curSong = size > 0 ? (_activeSetlist.Songs[0]) : null;

            if (_activeSetlist.HasSongsNeedingInit)
            {
                // All songs whose table values are not yet loaded are initialized inside one
                // transaction; songs with a negative id are skipped.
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
            // Page totals are recalculated first, because PopulateIndexList sizes its table from
            // TotalPages.
            if (_activeSetlist != null)
            {
                _activeSetlist.CalculateTotalPages();
                PopulateIndexList();
            }
        }

        /// <summary>
        /// Fills one entry per page with the song's index in the active order. For example, songs
        /// of 2 and 3 pages give [0, 0, 1, 1, 1]. Any song with zero pages takes no entry, but its
        /// index is still counted.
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
            if (_activeSetlist != null)
            {
                // A page outside the table gives -1, and the position stays unchanged.
                int songIndex = GetSongIndex(page);

                if (songIndex < 0)
                {
                    return false;
                }

                _curSong = _activeSetlist.GetSong(songIndex);
                _curSongIndex = songIndex;
                _absolutePageNum = page;
                // The song's index comes from the table, and the page within the song from
                // Setlist.GetRelativePage.
                _relativePageNum = _activeSetlist.GetRelativePage(page);

                return true;
            }
            return false;
        }

        public bool SetPage(int songIndex, int relativePage)
        {
            if (_activeSetlist != null)
            {
                // Only negative indexes are refused. An index past the end is accepted, and
                // CurSong becomes null.
                if (songIndex < 0)
                {
                    return false;
                }

                _curSong = _activeSetlist.GetSong(songIndex);
                _curSongIndex = songIndex;
                // For songs of 2 and 3 pages, song 1 with relative page 2 gives 2 + 2 = 4.
                _absolutePageNum = _activeSetlist.GetFirstPageForSong(songIndex) + relativePage;
                _relativePageNum = relativePage;

                return true;
            }

            return false;
        }

        public bool IsSongChange(int page)
        {
            // A page outside the table gives -1, which counts as a change whenever a song index is
            // set.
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
                // The song's file type for that page is compared with 1.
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

        public void Clear()
        {
            // This must run before _activeSetlist is nulled, because it walks the active setlist's
            // songs. OriginalSetlist keeps the loaded setlist after Clear.
            ClearDocumentIds();
            _songIndexList = null;
            _activeSetlist = null;
            _curSong = null;
            _curSongIndex = 0;
            _absolutePageNum = 0;
            _relativePageNum = 0;
            _songIndexList = null;
        }

        public void ClearDocumentIds()
        {
            if (_activeSetlist != null)
            {
                foreach (Song song in _activeSetlist.Songs)
                {
                    foreach (SongFile file in song.Files)
                    {
                        // A non-negative DocumentId marks an open document. Once cleared, the file
                        // is reset to PDF_NOT_INITIALIZED, so a song that appears twice is not
                        // cleared again.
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

        public bool FindOpenPDFSlot(int page)
        {
            if (_activeSetlist == null)
            {
                return false;
            }
            // Only open documents on pages farther from the current page than the requested page
            // are given up.
            int offset = Math.Abs(_absolutePageNum - page);
            SongFile closestPdf = null;
            try
            {
                int leftCursor = 0;
                int rightCursor = _activeSetlist.TotalPages - 1;

                // Two cursors start at the first and last pages and move inward, testing whichever
                // lies farther from the current page (ties go to the right). The first open PDF
                // found is therefore the farthest one. For example, with the current page at 10
                // and 20 pages, page 0 (distance 10) is tested before page 19 (distance 9).
                while (leftCursor != rightCursor)
                {
                    int leftOffset = Math.Abs(_absolutePageNum - leftCursor);
                    int rightOffset = Math.Abs(_absolutePageNum - rightCursor);
                    // Once both cursors are within the requested distance, no remaining page is
                    // farther away, so nothing is freed.
                    if (leftOffset <= offset && rightOffset <= offset)
                    {
                        return false;
                    }

                    if (leftOffset > rightOffset)
                    {

                        int songIndex = GetSongIndex(leftCursor);
                        Song song = _activeSetlist.GetSong(songIndex);
                        // The page within the song is the cursor's distance from the song's first
                        // absolute page.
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
                        // The document is closed, and every file sharing its id is marked
                        // PDF_NO_OPEN_SLOTS, so no file keeps pointing at the closed document.
                        PdfLibrary.ForceClearDocument(closestPdf);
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
            // Any exception ends the search silently. The result only tells whether a file was
            // chosen.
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
