/*
 * Holds the data behind the song editor dialog: a working clone of the song being created, edited
 * or copied, its group selections (artists, setlists, keys and the rest), and two path lists kept
 * in step with the song's files by index. The constructor loads the song's current groups and
 * keeps copies of its setlists and collections. Initialize fills the path lists, and
 * AddFile/AddFiles check, convert and load new files into the working song. CommitChanges checks
 * the song and may first show an asynchronous rename prompt that calls it again. It then updates
 * the existing song or inserts a new one through the app's Ldm object and passes the files to
 * remove back to the dialog.
 */
using SelbeVel;
using static SelbeVel.DatabaseManager;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace MobileSheetsCompanion
{
    public class SongManager
    {
        /// <summary>
        /// These values are compared with the result of FilePath.DetermineFileType to choose how a
        /// file is loaded; ValidateFile treats a result of -1 as an unknown type and rejects it.
        /// </summary>
        private const int FileTypeImage = 0;
        private const int FileTypePdf = 1;
        private const int FileTypeText = 2;
        private const int FileTypeChordPro = 3;
        private const int FileTypeFreehand = 7;
        private const int FileTypeTiff = 8;
        private const int FileTypeOpenSong = 9;

        private MobileSheetsCommonApp _app;
        
        private Dispatcher _primaryDispatcher;

        private SongEditorDialog _dialog;
        /// <summary>
        /// Edits go to this clone, so _originalSong keeps its state until CommitChanges copies the
        /// clone back into it after a successful database update.
        /// </summary>
        private Song _song = new Song();    //represents the current state of the song being edited/created
        private Song _originalSong;         //the initial state of the song being edited (used to detect changes)
        private Song _copySong;             //original song being copied from
        /// <summary>
        /// Holds the song's current group selections; the public group properties read and replace
        /// these lists, and CommitChanges rebuilds every one of them from the dialog's input boxes
        /// before saving.
        /// </summary>
        private GroupAddList _lists = new GroupAddList();
        /// <summary>
        /// A separate copy of the setlists the song had when the editor opened; CommitChanges
        /// passes it to ResolveDelta as the "before" side, so the copy must not follow later
        /// changes to _lists.Setlists.
        /// </summary>
        private List<Setlist> _originalSetlists;
        private List<Collection> _originalCollections;
        private List<string> _filesToAdd;
        /// <summary>
        /// _inputFiles and _outputFiles are parallel to _song.Files by index: entry i holds the
        /// source and the destination path of file i, and CheckForRename and ProcessOutputPath rely
        /// on that match when they write _outputFiles[index] and _song.Files[index] together.
        /// </summary>
        private ObservableCollection<string> _inputFiles;
        private List<string> _outputFiles;
        private FileManager _fileManager;
        public List<string> TempFilesToDelete { get; private set; }

        private bool _somethingChanged;
        private bool _collectionsChanged;
        private bool _isEdit;
        private bool _isCopy;

        /// <summary>
        /// A null song means a new song, and only in that case is filesToAdd kept. A non-null song
        /// means an edit, or a copy when isCopy is set. The dispatcher is taken from the running
        /// WPF application, so the manager must be built after Application.Current exists.
        /// </summary>
        public SongManager(SongEditorDialog dlg, Song song, bool isCopy, List<string> filesToAdd)
        {
            _originalSetlists = new List<Setlist>();
            _originalCollections = new List<Collection>();
            _outputFiles = new List<string>();
            _inputFiles = new ObservableCollection<string>();
            TempFilesToDelete = new List<string>();

            _primaryDispatcher = Application.Current.Dispatcher;

            _dialog = dlg;
            _app = MobileSheetsCommonApp.Instance;
            _originalSong = song;
            _isCopy = isCopy;

            // Cloning into _song keeps the editor's changes off the caller's object until a commit
            // succeeds.
            if (song != null)
            {
                _song.Clone(song, false);
                _isEdit = true;
            }
            else
            {
                _filesToAdd = filesToAdd;
            }

            //get the fields from the song (create separate lists to capture the changes)
            if (_originalSong != null)
            {
                // Groups are read for edits and copies alike, so a copy starts with the same
                // artists, setlists and other selections as its source.
                _lists.Albums = _app.Ldm.GetAlbumsForSong(song);
                _lists.Artists = _app.Ldm.GetArtistsForSong(song);
                _lists.Genres = _app.Ldm.GetGenresForSong(song);
                _lists.CustomGroups = _app.Ldm.GetCustomGroupsForSong(song);
                _lists.Composers = _app.Ldm.GetComposersForSong(song);
                _lists.Keys = _app.Ldm.GetKeysForSong(song);
                _lists.Signatures = _app.Ldm.GetSignaturesForSong(song);
                _lists.SourceTypes = _app.Ldm.GetSourceTypesForSong(song);
                _lists.Setlists = _app.Ldm.GetSetlistsForSong(song);
                _lists.Collections = _app.Ldm.GetCollectionsForSong(song);
                _lists.Years = _app.Ldm.GetYearsForSong(song);

                // AddRange copies the elements into the lists made above, so replacing
                // _lists.Setlists or _lists.Collections later leaves these copies unchanged.
                _originalSetlists.AddRange(_lists.Setlists);
                _originalCollections.AddRange(_lists.Collections);

                // For a copy the source moves to _copySong and _originalSong is cleared, which
                // sends CommitChanges down the insert branch. CheckForRename also skips renaming
                // when _copySong is set. The id of -1 marks the clone as not yet stored.
                if (isCopy)
                {
                    _copySong = _originalSong;
                    _originalSong = null;
                    _song.Id = -1;
                
                    // The text display settings get id -1 too, so the copy is stored with its own
                    // settings row and does not point at the source song's row.
                    if (_song.IsText() && _song.Files.Count > 0 && _song.Files[0].TextDisplaySettings != null)
                    {
                        _song.Files[0].TextDisplaySettings.Id = -1;
                    }
                }
            }

            _fileManager = new FileManager(_app);
        }

        /// <summary>
        /// Call this once after construction, before any AddFile, so that the path lists start in
        /// the same order as the files already in the song.
        /// </summary>
        public void Initialize()
        {
            foreach (var file in _song.Files)
            {
                var filename = file.AndroidPath;
                // Blank pages have no real path, so a localized label is shown instead. For
                // example, a blank entry with NumPages 3 is labelled with BlankPagesDesc formatted
                // with 3, and a single blank page uses BlankPageDesc.
                if (file.IsBlank)
                {
                    if (file.NumPages > 1)
                    {
                        filename = String.Format(SelbeVel.Properties.Resources.BlankPagesDesc, file.NumPages);
                    }
                    else
                    {
                        filename = SelbeVel.Properties.Resources.BlankPageDesc;
                    }
                }
                // Input and output start out identical, so HandleFileCopy skips these entries
                // unless something later changes the output path.
                _inputFiles.Add(filename);
                _outputFiles.Add(filename);
            }
        }

        public Song Song { get { return _song; } }

        public Song CopySong { get { return _copySong; } }

        public Song OriginalSong { get { return _originalSong; } }

        public bool IsEdit { get { return _isEdit; } }

        public bool IsCopy { get { return _isCopy; } }

        /// <summary>
        /// Group properties pass straight through to _lists; a setter replaces the whole list
        /// reference, and CommitChanges overwrites these lists again from the input boxes.
        /// </summary>
        public List<Genre> Genres
        {
            get { return _lists.Genres; }
            set { _lists.Genres = value; }
        }

        public List<Artist> Artists
        {
            get { return _lists.Artists; }
            set { _lists.Artists = value; }
        }

        public List<Album> Albums
        {
            get { return _lists.Albums; }
            set { _lists.Albums = value; }
        }

        public List<CustomGroup> CustomGroups
        {
            get { return _lists.CustomGroups; }
            set { _lists.CustomGroups = value; }
        }

        public List<Composer> Composers
        {
            get { return _lists.Composers; }
            set { _lists.Composers = value; }
        }

        public List<Key> Keys
        {
            get { return _lists.Keys; }
            set { _lists.Keys = value; }
        }

        public List<Signature> Signatures
        {
            get { return _lists.Signatures; }
            set { _lists.Signatures = value; }
        }

        public List<SourceType> SourceTypes
        {
            get { return _lists.SourceTypes; }
            set { _lists.SourceTypes = value; }
        }

        public List<Setlist> Setlists
        {
            get { return _lists.Setlists; }
            set { _lists.Setlists = value; }
        }

        public List<Collection> Collections
        {
            get { return _lists.Collections; }
            set { _lists.Collections = value; }
        }

        public List<Year> Years
        {
            get { return _lists.Years; }
            set { _lists.Years = value; }
        }

        /// <summary>
        /// Before-edit copies made in the constructor; ResolveDelta in CommitChanges compares
        /// Setlists against OriginalSetlists to decide which setlist memberships to add or remove.
        /// </summary>
        public List<Setlist> OriginalSetlists
        {
            get { return _originalSetlists; }
            set { _originalSetlists = value; }
        }

        public List<Collection> OriginalCollections
        {
            get { return _originalCollections; }
            set { _originalCollections = value; }
        }

        public List<string> FilesToAdd { get { return _filesToAdd; } }

        /// <summary>
        /// Parallel to _song.Files; see the field comments for the index rule.
        /// </summary>
        public ObservableCollection<string> InputFiles
        {
            get { return _inputFiles; }
            set { _inputFiles = value; }
        }

        public List<string> OutputFiles
        {
            get { return _outputFiles; }
            set { _outputFiles = value; }
        }

        public bool SomethingChanged
        {
            get { return _somethingChanged; }
            set { _somethingChanged = value; }
        }

        public bool CollectionsChanged
        {
            get { return _collectionsChanged; }
            set { _collectionsChanged = value; }
        }

        public FileManager FileManager
        {
            get { return _fileManager; }
            set { _fileManager = value; }
        }

        public Dispatcher PrimaryDispatcher { get { return _primaryDispatcher; } }

        /// <summary>
        /// Checks run in order, and the first failure switches the dialog to the tab that needs
        /// fixing and returns false. An empty title is reported before an empty file list.
        /// </summary>
        public bool ValidateSong()
        {
            //check title
            if (_song.Title.Length == 0)
            {
                _dialog.FieldsTab.IsSelected = true;
                _dialog.ShowTitleError();
                return false;
            }

            //check files
            if (_song.Files.Count == 0)
            {
                _dialog.FilesTab.IsSelected = true;
                MessageBox.Show(_dialog, "You must add at least one file or blank page.", "Add a File",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Walks the two parallel lists and copies each input to its output when they differ.
        /// File.Copy(string, string) does not overwrite, so an existing destination throws. Any
        /// exception, from the copy or from the delete after it, sets the output entry back to the
        /// input path, so the list then names the file that actually holds the data.
        /// </summary>
        protected void HandleFileCopy(bool deleteOriginals, List<string> inputFiles, List<string> outputFiles)
        {
            int i = 0;
            int count = inputFiles.Count;
            while (i < count)
            {
                var input = inputFiles[i];
                var output = outputFiles[i];

                if (input.Equals(output))
                {
                    i++;
                    continue;
                }

                try
                {
                    System.IO.File.Copy(input, output);

                    // Originals are deleted only after their copy succeeded, so a failed copy
                    // never loses the source file.
                    if (deleteOriginals)
                    {
                        System.IO.File.Delete(input);
                    }
                }
                catch (Exception)
                {
                    outputFiles[i] = input;
                }

                i++;
            }
        }

        /// <summary>
        /// Settles one destination path for file index. The existence check is asynchronous, so all
        /// later work runs in its callback. A missing file is simply taken and the song committed.
        /// An existing file leads to a Replace/Rename/Cancel prompt, and each accepting choice
        /// calls CommitChanges again and closes the dialog if the commit succeeds.
        /// </summary>
        private void ProcessOutputPath(string path, bool isAudio, int index, bool loadNext, Action onFinish)
        {
            var paths = new List<string>();
            paths.Add(path);

            // Checked before the callback: true when another entry in this song already writes to
            // the same path.
            var inOutputPaths = _outputFiles.Contains(path);

            _dialog.Handler.CheckIfFilesExists(paths, (exists) =>
            {
                // Only one path is sent, so exists holds the result for that path.
                for (int i = 0; i < exists.Count; i++)
                {
                    if (!exists[i])
                    {
                        // The path is free, so the file takes it and the commit is retried.
                        // CheckForRename then compares against the updated output path.
                        _outputFiles[index] = path;
                        _song.Files[index].AndroidPath = path;
                        if (CommitChanges())
                        {
                            _dialog.Close();
                        }
                        continue;
                    }

                    // Counts the songs in the database that already use this path, in the audio or
                    // the document file table depending on isAudio.
                    var count = isAudio ? _app.Ldm.FindSongsUsingAudioFile(path).Count : _app.Ldm.FindSongsUsingFile(path).Count;
                    //it exists, and no one is using it, so just overwrite it
                    if (count == 0)
                    {
                        // When no song uses the file and no other entry in this editor writes to
                        // it, the path is recorded at once; the prompt below still asks whether to
                        // replace or rename.
                        if (!inOutputPaths)
                        {
                            _outputFiles[index] = path;
                            _song.Files[index].AndroidPath = path;
                        }
                        else
                        {
                            //we are overwriting a file that is being combined with another file
                            count = 1;
                        }

                    }

                    //prompt for a replace or rename
                    var title = String.Format(SelbeVel.Properties.Resources.FileNameConflictTitle, CommonUtils.GetFileName(path));
                    // With count 3, for example, the plural message is used and formatted with 3;
                    // with 0 or 1 the unformatted single message is used.
                    var message = (count > 1) ? SelbeVel.Properties.Resources.FileNameConflictMsgMany : SelbeVel.Properties.Resources.FileNameConflictMsg;
                    if (count > 1) 
                    {
                        message = String.Format(message, count);
                    }

                    //show the message
                    MessageBoxEx dlg = MessageBoxEx.Create(title, message)
                        .SetPositiveButton(SelbeVel.Properties.Resources.Replace, () =>
                        {
                            if (!isAudio) //audio file already overwritten, and has correct path
                            {
                                _outputFiles[index] = path;
                                _song.Files[index].AndroidPath = path;
                                if (CommitChanges())
                                {
                                    _dialog.Close();
                                }
                            }
                        })
                        .SetNeutralButton(SelbeVel.Properties.Resources.Rename, () =>
                        {
                            // The rename dialog returns the chosen path in its callback, which
                            // takes the place of the conflicting path for this file and retries
                            // the commit.
                            var renameDlg = new RenameFileDialog(SelbeVel.Properties.Resources.RenameSelectNew, path, _dialog.Handler, (newPath) =>
                            {
                                if (!isAudio) //audio file already overwritten, and has correct path
                                {
                                    _outputFiles[index] = newPath;
                                    _song.Files[index].AndroidPath = newPath;
                                    if (CommitChanges())
                                    {
                                        _dialog.Close();
                                    }
                                }
                            });

                            // Neither prompt is shown once the editor window has started closing,
                            // because the prompts are owned by that window.
                            if (!_dialog._closing)
                            {
                                renameDlg.Owner = _dialog;
                                renameDlg.ShowDialog();
                            }
                        })
                        .SetNegativeButton(SelbeVel.Properties.Resources.Cancel, () => { });

                    if (!_dialog._closing)
                    {
                        dlg.Owner = _dialog;
                        dlg.ShowDialog();
                    }
                    
                }
            });
        }

        /// <summary>
        /// Returns true when a rename is now pending. The caller must then stop, because
        /// ProcessOutputPath will call CommitChanges again from its callback. Copies are never
        /// renamed, and the check runs only when subdirectories are turned on.
        /// </summary>
        private bool CheckForRename(bool loadNext, Action onFinish)
        {
            //don't rename on copy
            if (_copySong != null)
            {
                return false;
            }

            if (StorageConfig.CreateSubdirectories)
            {
                int i = 0;
                int count = OutputFiles.Count;
                while (i < count)
                {
                    var path = OutputFiles[i];
                    
                    // Only files that land in the storage folder and are not from the tablet are
                    // checked, and their expected path comes from the dialog's
                    // DetermineOutputPath. OutputFiles[i] and _song.Files[i] are read together, so
                    // the two lists must be the same length and in the same order.
                    if (path.StartsWith(StorageConfig.StorageDir) && !_song.Files[i].IsFromTablet)
                    {
                        var expected = _dialog.DetermineOutputPath(path, false, false);
                        if (!expected.Equals(path))
                        {
                            // Only the first mismatch is handled each time. Any others are found
                            // when the callback calls CommitChanges and this check runs again.
                            ProcessOutputPath(expected, false, i, loadNext, onFinish);
                            return true;
                        }
                        
                    }

                    i++;
                }
                
                return false;
            }

            return false;
        }

        public bool CommitChanges()
        {
            // Stops when the song is invalid or a rename prompt was started; in the second case
            // the same commit is finished later from the prompt's callback.
            if (!ValidateSong() || CheckForRename(false, null))
            {
                return false;
            }
            
            // Files collected here are handed to the dialog through OnChangesCommitted at the end;
            // none of them is deleted in this method.
            var tempFilesToDelete = new List<string>();

            //create lists of groups, adding options as needed...process one at a time to prevent taking too long
            _lists.SourceTypes = _app.Ldm.FindOrCreateGroups<SourceType>(_dialog.ListManager.InputBoxSourceTypes.GetValues(), (int)GroupType.SOURCE_TYPE, true);
            // The true argument lets FindOrCreateGroups create any group whose name is not found
            // yet, so text typed in an input box becomes a stored group before the song is saved.
            _lists.Artists = _app.Ldm.FindOrCreateGroups<Artist>(_dialog.ListManager.InputBoxArtists.GetValues(), (int)GroupType.ARTIST, true);
            _lists.Albums = _app.Ldm.FindOrCreateGroups<Album>(_dialog.ListManager.InputBoxAlbums.GetValues(), (int)GroupType.ALBUM, true);
            _lists.Genres = _app.Ldm.FindOrCreateGroups<Genre>(_dialog.ListManager.InputBoxGenres.GetValues(), (int)GroupType.GENRE, true);
            _lists.Composers = _app.Ldm.FindOrCreateGroups<Composer>(_dialog.ListManager.InputBoxComposers.GetValues(), (int)GroupType.COMPOSER, true);
            _lists.Keys = _app.Ldm.FindOrCreateGroups<Key>(_dialog.ListManager.InputBoxKeys.GetValues(), (int)GroupType.KEY, true);
            _lists.Signatures = _app.Ldm.FindOrCreateGroups<Signature>(_dialog.ListManager.InputBoxSignatures.GetValues(), (int)GroupType.SIGNATURE, true);
            _lists.Setlists = _app.Ldm.FindOrCreateGroups<Setlist>(_dialog.ListManager.InputBoxSetlists.GetValues(), (int)GroupType.SETLIST, true);
            _lists.Collections = _app.Ldm.FindOrCreateGroups<Collection>(_dialog.ListManager.InputBoxCollections.GetValues(), (int)GroupType.COLLECTION, true);
            _lists.CustomGroups = _app.Ldm.FindOrCreateGroups<CustomGroup>(_dialog.ListManager.InputBoxCustomGroups.GetValues(), (int)GroupType.CUSTOM_GROUP, true);
            _lists.Years = _app.Ldm.FindOrCreateGroups<Year>(_dialog.ListManager.InputBoxYears.GetValues(), (int)GroupType.YEAR, true);

            // A non-null _originalSong means an edit that updates the stored song. A new song, or
            // a copy (whose original was cleared in the constructor), goes to the insert branch.
            if (_originalSong != null) 
            {
               
                if (StorageConfig.ManageFiles)
                {
                    //delete the original paths we were using and didn't use during the edit process
                    //only if we were using up to 1 of that file, this is because multiple songs could 
                    //use the same file, and prompting for files to delete could get ridiculous when just editing notes for an arbitrary list
                    foreach (var originalFile in _originalSong.Files)
                    {
                        var deleted = false;
                        // The flag is set when a tablet file in the edited song still has the
                        // original path. Files added from this computer are skipped, so their
                        // paths never keep an original file.
                        foreach (var file in _song.Files)
                        {
                            if (!file.IsFromTablet)
                            {
                                continue;
                            }
                            if (originalFile.AndroidPath.Equals(file.AndroidPath))
                            {
                                deleted = true;
                                break;
                            }
                        }
                        // An original file is queued only when nothing in the edited song kept its
                        // path and the database counts at most one song using it. A file shared by
                        // two songs is never queued.
                        if (!deleted && _app.Ldm.GetSongFileCount(originalFile.AndroidPath) <= 1)
                        {
                            tempFilesToDelete.Add(originalFile.AndroidPath);
                        }
                    }
                }
                
                //copy bookmarks to the new files in case the user did a crop/delete/rotate

                var usedNewFiles = new SparseBooleanArray();
                // Each original file is matched to an edited file with the same name and the same
                // page order text. usedNewFiles stops one edited file from matching two originals,
                // so two identical entries pair off in order.
                foreach (var originalFile in _originalSong.Files)
                {
                    SongFile foundFile = null;
                    for (int i = 0; i < _song.Files.Count; i ++)
                    {
                        if (_song.Files[i].Name.Equals(originalFile.Name) && !usedNewFiles.Get(i) 
                            && _song.Files[i].PageOrder.ToString().Equals(originalFile.PageOrder.ToString()))
                        {
                            foundFile = _song.Files[i];
                            usedNewFiles[i] = true;
                            break;
                        }
                    }
                    
                    if (foundFile != null)
                    {
                        // Page indexes are offset by each file's starting page within its song.
                        // For example, an original file starting at page 3 with 2 pages, matched
                        // to a file now starting at page 0, maps pages 3 and 4 onto pages 0 and 1.
                        var fileStart = _originalSong.GetStartingPage(originalFile);
                        var newFileStart = _song.GetStartingPage(foundFile);
                        for (int i = 0; i < originalFile.NumPages; i++)
                        {
                            PageInfo originalPageInfo = _originalSong.Pages[i + fileStart];
                            PageInfo newPageInfo = _song.Pages[i + newFileStart];
                            // Only a bookmark the song still lists at this page is put back; the
                            // editor clears a page whose bookmark the user deleted or moved.
                            if (originalPageInfo.Bookmark != null && newPageInfo.Bookmark == null && _song.Bookmarks.Contains(originalPageInfo.Bookmark)
                                && originalPageInfo.Bookmark.PageNum == i + fileStart)
                            {
                                newPageInfo.Bookmark = originalPageInfo.Bookmark;
                                // The bookmark's page number is changed to its new position, so in
                                // the example above a bookmark on page 4 moves to page 1.
                                newPageInfo.Bookmark.PageNum = (i + newFileStart);
                            }
                        }
                    }
                }

                //copy links/buttons over if they are missing, and only if they exist
                //so we don't copy over links/buttons pertaining to hidden pages and we lose them when we hit
                //save on a rotated/deleted/packaged file
                if (_originalSong.Links.Count != _song.Links.Count)
                {
                    foreach (var link in _originalSong.Links)
                    {
                        // A link is restored only when both of its pages still exist; with
                        // TotalPages 5, a link ending on page 5 is dropped because pages run from
                        // 0 to 4.
                        if (!_song.Links.Contains(link) && link.StartPage < _song.TotalPages && link.EndPage < _song.TotalPages)
                        {
                            _song.Links.Add(link);
                        }
                    }
                }

                // The same rule as for links: a missing smart button is restored only if its page
                // is below TotalPages, and only when the counts differ.
                if (_originalSong.SmartButtons.Count != _song.SmartButtons.Count)
                {
                    foreach (var button in _originalSong.SmartButtons)
                    {
                        if (!_song.SmartButtons.Contains(button) && button.Page < _song.TotalPages)
                        {
                            _song.SmartButtons.Add(button);
                        }
                    }
                }

                //update the db
                if (!_app.Ldm.UpdateSong(_song, _originalSong, _lists.Albums, _lists.Artists, _lists.Genres, _lists.Composers, _lists.CustomGroups, _lists.Keys, _lists.Signatures, _lists.SourceTypes, _lists.Years, _lists.Collections, false))
                {
                    // On a failed update the method returns before the original song, the setlists
                    // or the dialog are changed, so the editor stays open with the user's edits.
                    MessageBox.Show(_dialog, SelbeVel.Properties.Resources.DbUpdateFailed);
                    return false;
                }

                //If a song originally had a text display settings object but some failure occurred and it doesn't anymore (eg. Scoop It Up)
                //then remove it from the db so it isn't left orphaned
                if (_originalSong.IsText() && !_song.IsText())
                {
                    _app.Ldm.DeleteTextDisplaySettings(_originalSong);
                }

                //need the changed id so new setlists contain this song
                //update our original song to the data in our song, since we want to compare to that next time
                _originalSong.Clone(_song, false);

                //update the setlists
                _app.Ldm.BeginTransaction();
                // The transaction wraps the setlist changes for this song. _originalSetlists,
                // copied in the constructor, is the before-state being compared.
                _app.Ldm.ResolveDelta<Setlist>(Setlists, _originalSetlists.ToArray(), _song, _originalSong, true);
                _app.Ldm.EndTransaction(true);

                // The owning window re-sorts its list so the edited song appears in its new order.
                _dialog.WindowOwner.Sort();
            }
            else
            {
                //insert into the db
                var added = _app.Ldm.AddSong(_lists.Albums, _lists.Artists, _lists.Genres, _lists.SourceTypes, _lists.Composers, _lists.CustomGroups, _song.Files, _song.AudioFiles, _song.Pages, _lists.Keys, _lists.Signatures, _lists.Years, _lists.Collections, _song);
                // A null result means the insert failed; the user is told and the dialog stays
                // open.
                if (added == null)
                {
                    MessageBox.Show(_dialog, SelbeVel.Properties.Resources.DbUpdateFailed);
                    return false;
                }

                //show it in the list
                _app.Ldm.AddRecentObjectToDB(new RecentEntry(-1, added));

                // Setlist membership is added here one list at a time, because Setlists is not
                // among the groups passed to AddSong.
                foreach (var list in _lists.Setlists)
                {
                    _app.Ldm.AddSongToGroup(list, added);
                }

                // An optional callback set by whoever opened the dialog, given the stored song
                // object returned by AddSong.
                if (_dialog.OnNewSongAction != null)
                {
                    _dialog.OnNewSongAction(added);
                }
            }

            // Reached after either branch succeeds; only an edit with file management turned on
            // can put paths in this list.
            _dialog.OnChangesCommitted(tempFilesToDelete);

            return true;
        }

        /// <summary>
        /// Adds one file to the working song and to both path lists, then notifies the dialog. An
        /// empty output path means nothing is added. Freehand and OpenSong files are converted
        /// first, and each result goes through this method again. PDFs and text files are opened to
        /// count their pages.
        /// </summary>
        public void AddFile(string inputPath, string outputPath)
        {
            if (outputPath.Length == 0)
            {
                return;
            }

            var type = FilePath.DetermineFileType(inputPath);
            // Only a non-null result from ConvertToTiff lets loading continue, with the result
            // loaded as an image. A null result shows an error and the file is not added.
            if (type == FileTypeTiff)
            {
                //pdfio only supports tiffs in so many ways -- need to convert them to png if we can
                var converted = FileUtils.ConvertToTiff(inputPath);
                if (converted != null)
                {
                    inputPath = converted;
                    type = FileTypeImage;
                }
                else
                {
                    var newPath = System.IO.Path.GetDirectoryName(inputPath) + @"\" + System.IO.Path.GetFileNameWithoutExtension(inputPath) + ".png";
                    MessageBox.Show(_dialog, "Error encountered replacing " + inputPath + " with " + newPath);
                    return;
                }
            }

            var numPages = 1;
            
            var documentId = -1;

            //handle freehands
            if (type == FileTypeFreehand)
            {
                var converted = FreehandFileUtils.ConvertFreehandFile(inputPath);
                if (converted == null || converted.Count == 0)
                {
                    MessageBox.Show(_dialog, String.Format(SelbeVel.Properties.Resources.UnableOpenFhand, inputPath));
                    return;
                }

                // Each converted file is validated and, if valid, added by calling this method
                // again. After the first failure, validated becomes false and is passed as
                // showErrorMsg, so the user sees one error message however many of the later files
                // fail.
                bool validated = true;
                foreach (var freehand in converted)
                {
                    if (ValidateFile(freehand, validated))
                    {
                        var outPath = _dialog.GetOutputPath(freehand, false, false, null);
                        if (outputPath.Length > 0)
                        {
                            AddFile(freehand, outPath);
                        }
                    }
                    else
                    {
                        validated = false;
                    }
                }

                return;
            }
            else if (type == FileTypeOpenSong)
            {
                // The converted file is loaded through this method in place of the OpenSong file,
                // so the OpenSong path itself is never stored in the song.
                var converted = FileUtils.ConvertOpenSong(inputPath);
                if (converted == null)
                {
                    MessageBox.Show("Failed to convert OpenSong file " + inputPath + " to chord pro");
                }
                else
                {
                    if (ValidateFile(converted, true))
                    {
                        var outPath = _dialog.GetOutputPath(converted, false, false, null);
                        if (outPath.Length > 0)
                        {
                            AddFile(converted, outPath);
                        }
                    }
                }
                return;
            }
            else if (!ValidateFile(inputPath, true))
            {
                return;
            }

            // File here is the project's own type (System.IO.File is static and has no
            // constructor); it supplies the length and last-modified values recorded in the
            // SongFile.
            File file = new File(inputPath);
            var hash = FileUtils.Hash(inputPath);

            // The entry starts as one page with page order "1-1". The order is widened below once
            // the real page count is known.
            var songFile = new SongFile(outputPath, 1, type, "1-1", file.Length, file.LastModified, 1, hash);
            songFile.IsFromTablet = false;
            songFile.LocalPath = inputPath;

            if (type == FileTypePdf)
            {
                var isPasswordInvalid = false;
                // LoadPdf reports its result through documentId: -1 means failure, -4 cancelled,
                // -2 too many open documents, and any other value is the document id kept on the
                // file.
                _fileManager.LoadPdf(songFile, _song, ref isPasswordInvalid, "", true, true, 0, out documentId);

                if (documentId == -1)
                {
                    MessageBox.Show(_dialog, String.Format(SelbeVel.Properties.Resources.FailOpenPdf, inputPath));
                    return;
                }
                else if (documentId == -4) //cancelled
                {
                    return;
                }
                else if (documentId == -2) //too many open
                {
                    // Clears the document ids held by the setlist controller, then tries again
                    // with the same paths. The retry returns on its own, so this call adds nothing
                    // further.
                    _dialog.Engine.SetlistController.ClearDocumentIds();
                    AddFile(inputPath, outputPath);
                    return;
                }
                else
                {
                    songFile.DocumentId = documentId;
                    numPages = PdfLibrary.GetPdfPageCount(songFile);
                }
            }
            else if (type == FileTypeText || type == FileTypeChordPro)
            {
                //determine text file settings
                songFile.TextDisplaySettings = new TextDisplaySettings(-1);
                var encoding = CommonUtils.DetectCharset(songFile.Path);
                if (encoding != null)
                {
                    songFile.TextDisplaySettings.Encoding = TextConfig.EncodingToEnum(encoding);
                }

                TextDocument doc = null;
                
                if (type == FileTypeText)
                {
                    // For a plain text file, ChooseDocumentType inspects the content and may
                    // return a ChordPro document. The file's type is then changed to ChordPro so
                    // it is stored with the matching type.
                    doc = ChordProDocument.ChooseDocumentType(file, inputPath, songFile.TextDisplaySettings.Encoding);
                }
                else
                {
                    doc = new ChordProDocument();
                }

                if (doc.IsChordPro && type == FileTypeText)
                {
                    songFile.SetFileType(FileTypeChordPro);
                }

                // Font size is worked out before the document is initialized, so initialization
                // uses the computed size.
                if (TextConfig.AutoSizeFont)
                {
                    TextDocument.CalculateMaxFontSize(songFile);
                }

                if (!TextDocument.InitializeTextDocument(doc, songFile, true))
                {
                    MessageBox.Show(_dialog, String.Format(SelbeVel.Properties.Resources.TextDocumentFailed, inputPath));
                    return;
                }

                if (TextConfig.UseFieldsForSongs)
                {
                    // Metadata from the document, such as title, key and tempos, is copied into
                    // the song and into the dialog's inputs only when this option is on.
                    PopulateSongFields(doc, songFile);
                }

                numPages = doc.NumPages;
            }

            //update paging
            if (numPages > 1)
            {
                // For example, a 4-page PDF gets page order "1-4" and 4 source pages; a single
                // page keeps "1-1".
                songFile.SetPageOrder("1-" + numPages);
                songFile.NumOfSourceFilePages = numPages;
            }

            // Both path lists and the song's files grow together here, which keeps entry i of each
            // list on the same file.
            _inputFiles.Add(inputPath);
            _outputFiles.Add(outputPath);
            _song.AddFile(songFile, false);

            _dialog.OnFileAdded(songFile);
        }

        /// <summary>
        /// Batch form of AddFile, with a single OnFilesAdded call at the end. The caller's two
        /// lists are changed in place. Files converted from freehand or OpenSong are appended to
        /// the end and handled later in the loop, and every rejected or converted entry is removed.
        /// Lists that are empty or of different lengths are ignored.
        /// </summary>
        public void AddFiles(List<string> inputPaths, List<string> outputPaths)
        {
            if (outputPaths.Count == 0 || inputPaths.Count != outputPaths.Count)
            {
                return;
            }

            List<SongFile> songFilesToAdd = new List<SongFile>();

            for (int i = 0; i < inputPaths.Count; i++)
            {
                var inputPath = inputPaths[i];
                var outputPath = outputPaths[i];

                var type = FilePath.DetermineFileType(inputPath);
                var numPages = 1;
                var documentId = -1;

                // The loop bound reads inputPaths.Count on every pass, so converted files appended
                // here are processed later. For example, with [a.fhand, b.pdf] where a converts to
                // x and y, the lists become [a, b, x, y]. Removing a gives [b, x, y], and i drops
                // to -1, so the next pass handles b.
                if (type == FileTypeFreehand)
                {
                    var converted = FreehandFileUtils.ConvertFreehandFile(inputPath);
                    if (converted == null || converted.Count == 0)
                    {
                        MessageBox.Show(_dialog, String.Format(SelbeVel.Properties.Resources.UnableOpenFhand, inputPath));
                    }
                    else
                    {
                        bool validated = true;
                        foreach (var freehand in converted) 
                        {
                            if (ValidateFile(freehand, validated))
                            {
                                var outPath = _dialog.GetOutputPath(freehand, false, false, null);
                                if (outPath.Length > 0)
                                {
                                    inputPaths.Add(freehand);
                                    outputPaths.Add(outPath);
                                }
                            }
                            else
                            {
                                validated = false;
                            }
                        }
                    }
                    
                    // The freehand entry is removed whether or not conversion worked, and i is
                    // decremented so the item that moves into slot i is not skipped.
                    inputPaths.RemoveAt(i);
                    outputPaths.RemoveAt(i);
                    i--;
                    
                }
                else if (type == FileTypeOpenSong)
                {
                    var converted = FileUtils.ConvertOpenSong(inputPath);
                    if (converted == null)
                    {
                        MessageBox.Show("Failed to convert OpenSong file " + inputPath + " to chord pro");
                    }
                    else
                    {
                        if (ValidateFile(converted, true))
                        {
                            var outPath = _dialog.GetOutputPath(converted, false, false, null);
                            if (outPath.Length > 0)
                            {
                                inputPaths.Add(converted);
                                outputPaths.Add(outPath);
                            }
                        }
                    }
                    // The OpenSong entry is removed in the same way, since its converted file, if
                    // any, is already queued at the end.
                    inputPaths.RemoveAt(i);
                    outputPaths.RemoveAt(i);
                    i--;
                }
                else
                {
                    if (!ValidateFile(inputPath, true))
                    {
                        // A file that fails validation is skipped and the rest of the batch
                        // is still processed.
                        inputPaths.RemoveAt(i);
                        outputPaths.RemoveAt(i);
                        i--;
                        continue;
                    }

                    File file = new File(inputPath);
                    var hash = FileUtils.Hash(inputPath);

                    var songFile = new SongFile(outputPath, 1, type, "1-1", file.Length, file.LastModified, 1, hash);
                    songFile.IsFromTablet = false;
                    songFile.LocalPath = inputPath;

                    if (type == FileTypePdf)
                    {
                        var isPasswordInvalid = false;
                        _fileManager.LoadPdf(songFile, _song, ref isPasswordInvalid, "", true, true, 0, out documentId);

                        // Unlike AddFile, the load is retried only once here after the document
                        // ids are cleared.
                        if (documentId == -2) //too many open
                        {
                            _dialog.Engine.SetlistController.ClearDocumentIds();
                            _fileManager.LoadPdf(songFile, _song, ref isPasswordInvalid, "", true, true, 0, out documentId);
                        }

                        // Failed and cancelled PDFs are removed from both lists, so after the loop
                        // the caller's lists hold only the files actually added.
                        if (documentId == -1)
                        {
                            MessageBox.Show(_dialog, String.Format(SelbeVel.Properties.Resources.FailOpenPdf, inputPath));
                            inputPaths.RemoveAt(i);
                            outputPaths.RemoveAt(i);
                            i--;
                            continue;
                        }
                        else if (documentId == -4) //cancelled
                        {
                            inputPaths.RemoveAt(i);
                            outputPaths.RemoveAt(i);
                            i--;
                            continue;
                        }
                        else
                        {
                            songFile.DocumentId = documentId;
                            numPages = PdfLibrary.GetPdfPageCount(songFile);
                        }
                    }
                    else if (type == FileTypeText || type == FileTypeChordPro)
                    {
                        //determine text file settings
                        songFile.TextDisplaySettings = new TextDisplaySettings(-1);
                        var encoding = CommonUtils.DetectCharset(songFile.Path);
                        if (encoding != null)
                        {
                            songFile.TextDisplaySettings.Encoding = TextConfig.EncodingToEnum(encoding);
                        }

                        TextDocument doc = null;

                        if (type == FileTypeText)
                        {
                            doc = ChordProDocument.ChooseDocumentType(file, inputPath, songFile.TextDisplaySettings.Encoding);
                        }
                        else
                        {
                            doc = new ChordProDocument();
                        }

                        if (doc.IsChordPro && type == FileTypeText)
                        {
                            songFile.SetFileType(FileTypeChordPro);
                        }

                        if (TextConfig.AutoSizeFont)
                        {
                            TextDocument.CalculateMaxFontSize(songFile);
                        }

                        if (!TextDocument.InitializeTextDocument(doc, songFile, true))
                        {
                            MessageBox.Show(_dialog, String.Format(SelbeVel.Properties.Resources.TextDocumentFailed, inputPath));
                            inputPaths.RemoveAt(i);
                            outputPaths.RemoveAt(i);
                            i--;
                            continue;
                        }

                        if (TextConfig.UseFieldsForSongs)
                        {
                            PopulateSongFields(doc, songFile);
                        }

                        numPages = doc.NumPages;
                    }

                    //update paging
                    if (numPages > 1)
                    {
                        songFile.SetPageOrder("1-" + numPages);
                        songFile.NumOfSourceFilePages = numPages;
                    }

                    // The path lists and the song grow in step here as in AddFile, and each added
                    // SongFile is also kept for the single batch notification.
                    _inputFiles.Add(inputPath);
                    _outputFiles.Add(outputPath);
                    _song.AddFile(songFile, false);

                    songFilesToAdd.Add(songFile);
                }

                
            }

            _dialog.OnFilesAdded(songFilesToAdd);
        }

        /// <summary>
        /// Merges groups found in a file's metadata into the current selection. It does nothing
        /// when none were found. Otherwise the input box's choices are refreshed from the full
        /// list, so that newly created groups can be chosen. Each found group not already selected
        /// is then added to the selection list and shown in the box.
        /// </summary>
        private static void AddNewValues<T>(MultiInputBox inputBox, List<T> allList, List<T> newList, List<T> existingList) where T : SongGroup
        {
            if (newList.Count > 0)
            {
                inputBox.UpdateItems(SongEditorDialog.CreateList(allList));
                foreach (T group in newList)
                {
                    if (!existingList.Contains(group))
                    {
                        existingList.Add(group);
                        inputBox.AddValue(group.ToString());
                    }
                }
            }
        }

        protected void PopulateSongFields(TextDocument doc, SongFile file)
        {
            // The cast gives null for other document types, and the title, capo, tempo and
            // duration steps below are then skipped.
            ChordProDocument chordPro = doc as ChordProDocument; //not always chordpro, but often is - parses keywords for chordpro only

            var groupAddList = new GroupAddList();
            // AddMetadata fills groupAddList with the groups named in the document; they are
            // merged into the selections below.
            ChordProDocument.AddMetadata(doc.Settings, _app.Ldm, _song, groupAddList, file);

            //update the input boxes with our new items
            AddNewValues(_dialog.ListManager.InputBoxKeys, _app.Ldm.Keys, groupAddList.Keys, _lists.Keys);
            AddNewValues(_dialog.ListManager.InputBoxAlbums, _app.Ldm.Albums, groupAddList.Albums, _lists.Albums);
            AddNewValues(_dialog.ListManager.InputBoxArtists, _app.Ldm.Artists, groupAddList.Artists, _lists.Artists);
            AddNewValues(_dialog.ListManager.InputBoxComposers, _app.Ldm.Composers, groupAddList.Composers, _lists.Composers);
            AddNewValues(_dialog.ListManager.InputBoxYears, _app.Ldm.Years, groupAddList.Years, _lists.Years);
            AddNewValues(_dialog.ListManager.InputBoxSignatures, _app.Ldm.Signatures, groupAddList.Signatures, _lists.Signatures);
            AddNewValues(_dialog.ListManager.InputBoxCollections, _app.Ldm.Collections, groupAddList.Collections, _lists.Collections);
            AddNewValues(_dialog.ListManager.InputBoxSetlists, _app.Ldm.Setlists, groupAddList.Setlists, _lists.Setlists);
            AddNewValues(_dialog.ListManager.InputBoxGenres, _app.Ldm.Genres, groupAddList.Genres, _lists.Genres);
            AddNewValues(_dialog.ListManager.InputBoxCustomGroups, _app.Ldm.CustomGroups, groupAddList.CustomGroups, _lists.CustomGroups);
            AddNewValues(_dialog.ListManager.InputBoxSourceTypes, _app.Ldm.SourceTypes, groupAddList.SourceTypes, _lists.SourceTypes);

            //handle the special case where the window has already loaded
            if (_dialog.FieldsTab != null)
            {
                _dialog.OnSongMetaChanged(_song);
            }
            
            if (chordPro != null)
            {
                var chordProSettings = chordPro.GetChordProSettings();
                if (chordProSettings.Titles.Count > 0)
                {
                    // The first non-empty title wins and is written to both the song and the title
                    // box; empty titles are skipped.
                    foreach (string title in chordProSettings.Titles)
                    {
                        if (title.Length > 0)
                        {
                            _song.Title = title;
                            _dialog.tbTitle.Text = title;
                            break;
                        }
                    }
                }

                TextDisplaySettings settings = file.TextDisplaySettings;
                if (chordProSettings.Structure != null)
                {
                    settings.Structure = chordProSettings.Structure;
                }

                // A negative capo or duration means the document gave none, so the existing value
                // is kept; 0 is a valid capo and is applied.
                if (chordProSettings.Capo >= 0)
                {
                    settings.Capo = chordProSettings.Capo;
                }

                if (chordProSettings.Tempos.Count > 0)
                {
                    // Document tempos replace the song's tempos rather than being added to them,
                    // and the box shows them joined with ", ".
                    _song.Tempos.Clear();
                    _song.Tempos.AddRange(chordProSettings.Tempos);
                    _dialog.tbTempos.Text = CommonUtils.ToString(_song.Tempos, ", ");
                }

                if (chordProSettings.Duration >= 0)
                {
                    _song.Duration = chordProSettings.Duration;
                    try
                    {
                        // Any exception while setting the duration control is ignored; the song's
                        // Duration has already been set.
                        _dialog.upDownDuration.Value = _song.GetDurationAsTimeSpan();
                    }
                    catch (Exception) { }
                }

            }
        }

        /// <summary>
        /// Returns false for an unknown file type. It also returns false whenever the song already
        /// holds a text or ChordPro file, because such a file cannot be combined with anything.
        /// Image files must also decode. showErrorMsg controls only whether a message is shown; the
        /// result is the same either way.
        /// </summary>
        public bool ValidateFile(string path, bool showErrorMsg)
        {
            var type = FilePath.DetermineFileType(path);
            if (type == -1)
            {
                return false;
            }

            //can't combine a text with anything
            foreach (var file in _song.Files)
            {
                //can't combine any file with a txt file (will mess up the text settings)
                if (file.IsText)
                {
                    if (showErrorMsg)
                    {
                        var message = (type == FileTypeText) ? SelbeVel.Properties.Resources.OnlyOneTextFile : SelbeVel.Properties.Resources.CantCombineText;

                        MessageBox.Show(_dialog, message);
                    }

                    return false;
                }
                //chordpro as well
                else if (file.IsChordPro)
                {
                    if (showErrorMsg)
                    {
                        var message = (type == FileTypeChordPro) ? SelbeVel.Properties.Resources.OnlyOneChordProFile : SelbeVel.Properties.Resources.CantCombineChordPro;
                        MessageBox.Show(_dialog, message);
                    }

                    return false;
                }
            }


            //is it a valid image file?
            if (type == FileTypeImage)
            {
                try
                {
                    // Reading PixelHeight forces the image to decode. The OnLoad cache option is
                    // tried first and the Default option second, and only when both throw is the
                    // file reported as invalid.
                    try
                    {
                        var height = BitmapFrame.Create(new Uri(path),
                        BitmapCreateOptions.IgnoreColorProfile,
                        BitmapCacheOption.OnLoad).PixelHeight;
                    }
                    catch (Exception)
                    {
                        var height = BitmapFrame.Create(new Uri(path),
                        BitmapCreateOptions.IgnoreColorProfile,
                        BitmapCacheOption.Default).PixelHeight;
                    }
                }
                catch (Exception)
                {
                    MessageBox.Show(_dialog, SelbeVel.Properties.Resources.SelFileInvalid);
                    return false;
                }
            }

            return true;
        }
    }
}
