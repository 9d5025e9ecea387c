using SelbeVel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Utility;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for SongEditorDialog.xaml
    /// </summary>
    /// <remarks>
    /// The song editor: creates, edits or copies one song. SongManager holds the song being
    /// edited and writes it to the library; this window shows it, collects the user's changes
    /// into SongManager.Song and, once SongManager has saved, sends the song to the tablet.
    /// </remarks>
    public partial class SongEditorDialog : Window, TrackSendListener
    {
        /// <summary>
        /// Values of ApplyRotation and ApplyCrop, in the order of SongEditorSettings' combo boxes.
        /// </summary>
        private const int ApplyToCurrentPage = 0;
        private const int ApplyToCurrentFile = 1;
        private const int ApplyToAllFiles = 2;

        private SongManager _manager;
        private SongEditorDisplayEngine _engine;
        private ConnectionHandler _handler;
        private MainWindow _owner;
        private GroupListManager _listManager;
        private MidiFormatter _midiFormatter = new MidiFormatter(true);
        private List<string> _midiLines = new List<string>();

        private Song _requestedSong;        //the song whose tablet files were requested for the preview
        private Song _addedSong;            //the song SongManager inserted (new songs and copies)
        private Song _songWithAudio;        //the song whose local tracks are being sent
        private Action<Song> _onNewSongAction;
        private int _audioStorageLocation = 1;
        private int _currentPage;

        /// <summary>
        /// Set once the editor has started closing; SongManager shows no more prompts then.
        /// </summary>
        public bool _closing;

        public SongEditorDialog(int initialTab, Song song, bool isCopy, ConnectionHandler handler, MainWindow owner, List<string> filesToAdd)
        {
            InitializeComponent();

            _handler = handler;
            _owner = owner;

            LoadSettings();

            if (song == null)
            {
                Title = "New Song";
            }
            else if (isCopy)
            {
                Title = "Copy Song";
            }
            else
            {
                Title = "Edit Song - " + song.Title;
            }

            // The preview engine exists before any file is added: SongManager releases its open
            // documents when too many PDFs are open.
            _engine = new SongEditorDisplayEngine(MobileSheetsCommonApp.Instance);

            // A loaded song's MIDI commands, bookmarks, crops and annotations are read on demand;
            // SongManager's copy and the MIDI list need them from the start.
            MobileSheetsCommonApp.Instance.Ldm.InitializeSong(song, false);
            _manager = new SongManager(this, song, isCopy, filesToAdd);
            _manager.Initialize();

            lbFiles.ItemsSource = _manager.InputFiles;

            // Set up inputbox grouping; the boxes exist from here on, since files added on open
            // may carry groups in their metadata.
            _listManager = new GroupListManager((SongGroup group) => {
                    _handler.Connector.SendCachedCommands(null, true);
                },
                emptyLyricist,
                emptyComposer,
                this
            );

            _listManager.InputBoxArtists = new MultiInputBox(cbArtists);
            _listManager.InputBoxComposers = new MultiInputBox(cbComposers);
            _listManager.InputBoxAlbums = new MultiInputBox(cbAlbums);
            _listManager.InputBoxGenres = new MultiInputBox(cbGenres);
            _listManager.InputBoxSourceTypes = new MultiInputBox(cbSources);
            _listManager.InputBoxKeys = new MultiInputBox(cbKeys);
            _listManager.InputBoxSignatures = new MultiInputBox(cbSignatures);
            _listManager.InputBoxCustomGroups = new MultiInputBox(cbCustomGroup);
            _listManager.InputBoxSetlists = new MultiInputBox(cbSetlists);
            _listManager.InputBoxCollections = new MultiInputBox(cbCollections);
            _listManager.InputBoxYears = new MultiInputBox(cbYears);

            _listManager.SetupGroupViews();

            // The song's own groups, as SongManager read them from the library.
            _listManager.InputBoxArtists.SetValues(CreateList(_manager.Artists));
            _listManager.InputBoxComposers.SetValues(CreateList(_manager.Composers));
            _listManager.InputBoxAlbums.SetValues(CreateList(_manager.Albums));
            _listManager.InputBoxGenres.SetValues(CreateList(_manager.Genres));
            _listManager.InputBoxSourceTypes.SetValues(CreateList(_manager.SourceTypes));
            _listManager.InputBoxKeys.SetValues(CreateList(_manager.Keys));
            _listManager.InputBoxSignatures.SetValues(CreateList(_manager.Signatures));
            _listManager.InputBoxCustomGroups.SetValues(CreateList(_manager.CustomGroups));
            _listManager.InputBoxSetlists.SetValues(CreateList(_manager.Setlists));
            _listManager.InputBoxCollections.SetValues(CreateList(_manager.Collections));
            _listManager.InputBoxYears.SetValues(CreateList(_manager.Years));

            // An empty custom group name leaves the default label in place.
            if (LibraryConfig.CustomGroupName.Length > 0)
            {
                lblCustomGroup.Text = LibraryConfig.CustomGroupName + ":";
            }

            if (initialTab >= 0 && initialTab < tabControl.Items.Count)
            {
                tabControl.SelectedIndex = initialTab;
            }

            void emptyLyricist()
            {
            }

            void emptyComposer()
            {
            }
        }

        #region Members used by SongManager and SongEditorSettings

        public ConnectionHandler Handler
        {
            get { return _handler; }
        }

        public MainWindow WindowOwner
        {
            get { return _owner; }
        }

        /// <summary>
        /// Null until the window has loaded; SongManager reads that as "the fields are not shown
        /// yet".
        /// </summary>
        public TabItem FieldsTab { get; private set; }

        public TabItem FilesTab { get; private set; }

        public GroupListManager ListManager
        {
            get { return _listManager; }
        }

        public SongEditorDisplayEngine Engine
        {
            get { return _engine; }
        }

        /// <summary>
        /// Where a rotation applies: 0 the current page, 1 all pages of its file, 2 all files.
        /// </summary>
        public int ApplyRotation { get; set; }

        /// <summary>
        /// Where a crop applies: 0 the current page, 1 all pages of its file, 2 all files.
        /// </summary>
        public int ApplyCrop { get; set; }

        /// <summary>
        /// Crop the pages of each file as it is added.
        /// </summary>
        public bool AutoCrop { get; set; }

        /// <summary>
        /// Take the title from the first added file's name while the title is empty.
        /// </summary>
        public bool GuessTitleFromFileName { get; set; }

        /// <summary>
        /// Called by SongManager with the song it inserted into the library. The editor keeps it
        /// to send it to the tablet, then hands it on to the action the opener set.
        /// </summary>
        public Action<Song> OnNewSongAction
        {
            get { return OnSongInserted; }
            set { _onNewSongAction = value; }
        }

        /// <summary>
        /// Takes a list of a particular group type and converts it to a list of strings which is
        /// easier to work with.
        /// </summary>
        public static List<string> CreateList<T>(List<T> list) where T : SongGroup
        {
            List<string> newList = new List<string>();

            foreach (T group in list)
            {
                newList.Add(group.ToString());
            }

            return newList;
        }

        public void ShowTitleError()
        {
            MessageBox.Show(this, "You must enter a title for the song.", "Enter a Title",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            tbTitle.Focus();
        }

        /// <summary>
        /// The tablet path a file belongs at: the storage folder, then the song's folder when
        /// subdirectories are on, then the file's name. With guessTitle, a song that has no title
        /// yet takes its folder name from the file's name, as the title would be guessed.
        /// ignoreSubdirectory puts the file straight in the storage folder.
        /// </summary>
        public string DetermineOutputPath(string path, bool guessTitle, bool ignoreSubdirectory)
        {
            var title = "";
            if (!ignoreSubdirectory)
            {
                title = tbTitle.Text.Trim();
                if (title.Length == 0 && guessTitle)
                {
                    title = CommonUtils.ExtractSongName(path, true);
                }
            }

            return BuildOutputPath(path, title);
        }

        /// <summary>
        /// The tablet path for a local file being added, or "" when the user cancelled. Unless
        /// force is set, a path the tablet already has, or that another file of this song
        /// already takes, is only used after the user chose Replace or gave a new name. isAudio
        /// looks the path up among the songs' audio files instead of their files. A null title
        /// means the title typed in the editor.
        /// </summary>
        public string GetOutputPath(string inputPath, bool force, bool isAudio, string title)
        {
            var path = (title == null) ? DetermineOutputPath(inputPath, true, false) : BuildOutputPath(inputPath, title.Trim());

            if (force)
            {
                return path;
            }

            var takenBySong = _manager.OutputFiles.Contains(path);
            var exists = takenBySong;
            if (!exists && _handler != null && _handler.IsConnected)
            {
                // The answer is dispatched to this (the UI) thread, so the dispatcher keeps running
                // in a nested frame while it is awaited, for at most 5 seconds.
                var answered = new DispatcherFrame();
                var timeout = new DispatcherTimer(TimeSpan.FromSeconds(5), DispatcherPriority.Normal, (s, a) => answered.Continue = false, Dispatcher);
                var existsOnTablet = false;
                if (_handler.CheckIfFileExists(path, (fileExists) =>
                {
                    existsOnTablet = fileExists;
                    answered.Continue = false;
                }))
                {
                    Dispatcher.PushFrame(answered);
                }
                timeout.Stop();
                exists = existsOnTablet;
            }

            if (!exists)
            {
                return path;
            }

            var ldm = MobileSheetsCommonApp.Instance.Ldm;
            var count = isAudio ? ldm.FindSongsUsingAudioFile(path).Count : ldm.FindSongsUsingFile(path).Count;

            //it exists, and no one is using it, so just overwrite it
            if (count == 0 && !takenBySong)
            {
                return path;
            }

            if (_closing)
            {
                return "";
            }

            //prompt for a replace or rename
            var result = "";
            var conflictTitle = String.Format(SelbeVel.Properties.Resources.FileNameConflictTitle, CommonUtils.GetFileName(path));
            var message = (count > 1) ? String.Format(SelbeVel.Properties.Resources.FileNameConflictMsgMany, count) : SelbeVel.Properties.Resources.FileNameConflictMsg;

            MessageBoxEx dlg = MessageBoxEx.Create(conflictTitle, message)
                .SetPositiveButton(SelbeVel.Properties.Resources.Replace, () =>
                {
                    result = path;
                })
                .SetNeutralButton(SelbeVel.Properties.Resources.Rename, () =>
                {
                    var renameDlg = new RenameFileDialog(SelbeVel.Properties.Resources.RenameSelectNew, path, _handler, (newPath) =>
                    {
                        result = newPath;
                    });
                    renameDlg.Owner = this;
                    renameDlg.ShowDialog();
                })
                .SetNegativeButton(SelbeVel.Properties.Resources.Cancel, () => { });

            dlg.Owner = this;
            dlg.ShowDialog();

            return result;
        }

        /// <summary>
        /// Called by SongManager after the song was written to the library: the tablet files
        /// nothing uses any more are deleted, then the song and its new audio tracks are sent.
        /// </summary>
        public void OnChangesCommitted(List<string> tempFilesToDelete)
        {
            if (_handler == null || !_handler.IsConnected)
            {
                return;
            }

            // Blank pages have no file on the tablet.
            var pathsToDelete = new List<string>();
            foreach (var path in tempFilesToDelete)
            {
                if (path.Length > 0)
                {
                    pathsToDelete.Add(path);
                }
            }

            if (pathsToDelete.Count > 0)
            {
                _handler.DeleteFiles(pathsToDelete);
            }

            // An edited song was copied back into the library's song; a new song or a copy was
            // inserted as a new one.
            var song = _manager.OriginalSong ?? _addedSong;
            if (song == null)
            {
                return;
            }

            _handler.SendSong(song, _manager.TempFilesToDelete);

            var hasLocalTracks = false;
            foreach (AudioFile audioFile in song.AudioFiles)
            {
                if (!audioFile.IsFromTablet)
                {
                    hasLocalTracks = true;
                    break;
                }
            }

            if (hasLocalTracks)
            {
                string remotePath = "";
                if (StorageConfig.CreateSubdirectories)
                    remotePath = FileUtils.PrepareFilename(song.Title.Trim());

                // OnTrackPaths reads this field when the tablet answers.
                _songWithAudio = song;
                var storageLocation = _audioStorageLocation;

                // Sending waits for the connection, which is busy sending the song.
                var thread = new Thread(() =>
                {
                    if (!_handler.SendTracks(song, song.Id, storageLocation, remotePath, this))
                    {
                        _manager.PrimaryDispatcher.BeginInvoke((Action)(() =>
                        {
                            MessageBox.Show(WindowManager.ApplicationWindow,
                                "An error was encountered while sending the song's audio tracks. Verify that the connection is still valid to the wireless network.", "Error Sending Audio",
                                MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        }));
                    }
                });
                thread.IsBackground = true;
                thread.Start();
            }
        }

        void TrackSendListener.OnTrackPaths(List<string> paths)
        {
            int i = 0;
            foreach (AudioFile audioFile in _songWithAudio.AudioFiles)
            {
                if (!audioFile.IsFromTablet && i < paths.Count)
                {
                    audioFile.IsFromTablet = true;
                    audioFile.TransferComplete = true;
                    audioFile.AndroidPath = paths[i++];
                }
            }
        }

        public void OnFileAdded(SongFile file)
        {
            var files = new List<SongFile>();
            files.Add(file);
            OnFilesAdded(files);
        }

        /// <summary>
        /// New files are cropped if AutoCrop is set, may name the song, and are shown.
        /// </summary>
        public void OnFilesAdded(List<SongFile> files)
        {
            if (files.Count == 0)
            {
                return;
            }

            if (AutoCrop)
            {
                var pages = new List<int>();
                foreach (var file in files)
                {
                    pages.AddRange(GetPagesOfFile(file));
                }
                CropPages(pages);
            }

            if (GuessTitleFromFileName && tbTitle.Text.Trim().Length == 0 && !files[0].IsBlank)
            {
                var first = files[0];
                var title = CommonUtils.ExtractSongName(first.LocalPath.Length > 0 ? first.LocalPath : first.AndroidPath, true);
                tbTitle.Text = title;
                _manager.Song.Title = title;
            }

            var index = _manager.Song.Files.IndexOf(files[0]);
            if (index >= 0)
            {
                lbFiles.SelectedIndex = index;
                _currentPage = _manager.Song.GetStartingPage(files[0]);
            }

            RefreshPreview();
        }

        /// <summary>
        /// The song's fields were read from a text or ChordPro file: show them.
        /// </summary>
        public void OnSongMetaChanged(Song song)
        {
            LoadFields(song);
        }

        /// <summary>
        /// The rotate and crop buttons say where they apply.
        /// </summary>
        public void OnSettingsChanged()
        {
            btnRotateLeft.ToolTip = "Rotate " + DescribeScope(ApplyRotation) + " to the left";
            btnRotateRight.ToolTip = "Rotate " + DescribeScope(ApplyRotation) + " to the right";
            btnCrop.ToolTip = "Crop " + DescribeScope(ApplyCrop) + " to its content";
        }

        #endregion

        #region Window events

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _engine.Initialize(true, previewGrid);

            // Files given on open (a new song only) are added once the window can own the
            // prompts adding may show.
            if (_manager.FilesToAdd != null && _manager.FilesToAdd.Count > 0)
            {
                AddFiles(new List<string>(_manager.FilesToAdd));
            }

            LoadFields(_manager.Song);
            ShowConfiguredFields();
            RefreshAudioList();
            RefreshMidiList();
            OnSettingsChanged();

            FieldsTab = fieldsTab;
            FilesTab = filesTab;

            RequestTabletFiles();
            RefreshPreview();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            _closing = true;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (_requestedSong != null && _handler != null)
            {
                _handler.FreeRequest(_requestedSong);
            }

            _engine.SetlistController.Clear();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            StoreFields();

            // A local track is saved and sent with the tablet path it is stored at, as the
            // importer does.
            foreach (AudioFile audioFile in _manager.Song.AudioFiles)
            {
                if (!audioFile.IsFromTablet)
                {
                    var path = GetOutputPath(audioFile.LocalPath, false, true, null);
                    if (path.Length == 0)
                    {
                        return;
                    }
                    audioFile.AndroidPath = path;
                }
            }

            if (_manager.CommitChanges())
            {
                Close();
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SongEditorSettings(this);
            dlg.Owner = this;
            dlg.ShowDialog();
        }

        #endregion

        #region Files tab

        private void btnAddFiles_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog();
            dlg.Filter = "Image, PDF or Text Files|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.pdf;*.txt;*.cho;*.chordpro;*.crd;*.chopro;*.pro;*.fh;*.bin;*.tif;*.tiff";
            dlg.DereferenceLinks = true;
            dlg.Multiselect = true;
            dlg.RestoreDirectory = true;
            dlg.ValidateNames = true;

            if (dlg.ShowDialog(this) == true)
            {
                // A text or ChordPro file may fill in fields, which are then shown from the song,
                // so what was typed goes into the song first.
                StoreFields();
                AddFiles(new List<string>(dlg.FileNames));
            }
        }

        private void btnAddBlank_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new EditBlankPageDialog();
            dlg.Owner = this;
            if (dlg.ShowDialog() != true)
            {
                return;
            }

            var file = CreateBlankFile(dlg.NumberOfPages);
            var description = DescribeBlankFile(file);
            _manager.InputFiles.Add(description);
            _manager.OutputFiles.Add(description);
            _manager.Song.AddFile(file, false);

            OnFileAdded(file);
        }

        private void btnPageOrder_Click(object sender, RoutedEventArgs e)
        {
            EditSelectedFile();
        }

        private void lbFiles_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            EditSelectedFile();
        }

        private void btnRemoveFile_Click(object sender, RoutedEventArgs e)
        {
            var index = lbFiles.SelectedIndex;
            if (index < 0)
            {
                return;
            }

            if (MessageBox.Show(this, "Are you sure you want to remove " + _manager.InputFiles[index] + " from the song?",
                    "Confirm Removal", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                return;
            }

            // The three lists stay index-aligned.
            var oldFiles = new List<SongFile>(_manager.Song.Files);
            _manager.Song.Files.RemoveAt(index);
            _manager.InputFiles.RemoveAt(index);
            _manager.OutputFiles.RemoveAt(index);
            RebuildPages(oldFiles);

            RefreshPreview();
        }

        private void btnBookmarks_Click(object sender, RoutedEventArgs e)
        {
            var song = _manager.Song;
            if (song.TotalPages == 0)
            {
                MessageBox.Show(this, "Add a file or blank page before adding bookmarks.", "Bookmarks",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The dialog edits bookmarks in place, so it gets copies that reach the library's
            // song only on saving.
            for (int i = 0; i < song.Pages.Count; i++)
            {
                if (song.Pages[i].Bookmark != null)
                {
                    CopyPage(i);
                }
            }

            var dlg = new BookmarkManagerDlg(MobileSheetsCommonApp.Instance.Ldm, song);
            dlg.Owner = this;
            dlg.ShowDialog();

            // The library keeps each bookmark with its page.
            for (int i = 0; i < song.Pages.Count; i++)
            {
                Bookmark bookmark = null;
                foreach (var b in song.Bookmarks)
                {
                    if (b.PageNum == i)
                    {
                        bookmark = b;
                        break;
                    }
                }

                if (song.Pages[i].Bookmark != bookmark)
                {
                    var copy = new PageInfo(song.Pages[i]);
                    copy.Bookmark = bookmark;
                    song.Pages[i] = copy;
                }
            }
        }

        private void lbFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var index = lbFiles.SelectedIndex;
            btnPageOrder.IsEnabled = index >= 0;
            btnRemoveFile.IsEnabled = index >= 0;

            if (index >= 0 && index < _manager.Song.Files.Count)
            {
                var start = _manager.Song.GetStartingPage(_manager.Song.Files[index]);
                if (start != _currentPage && start < _manager.Song.Pages.Count)
                {
                    _currentPage = start;
                    ShowPreviewPage();
                }
            }
        }

        private void btnPrevPage_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPage > 0)
            {
                _currentPage--;
                ShowPreviewPage();
            }
        }

        private void btnNextPage_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPage < _manager.Song.Pages.Count - 1)
            {
                _currentPage++;
                ShowPreviewPage();
            }
        }

        private void btnRotateLeft_Click(object sender, RoutedEventArgs e)
        {
            RotatePages(-90);
        }

        private void btnRotateRight_Click(object sender, RoutedEventArgs e)
        {
            RotatePages(90);
        }

        private void btnCrop_Click(object sender, RoutedEventArgs e)
        {
            CropPages(GetPagesInScope(ApplyCrop));
            RefreshPreview();
        }

        /// <summary>
        /// Adds local files: each gets its tablet path first, and a file whose path the user
        /// cancelled is left out. TIFFs go one at a time through AddFile, which converts them.
        /// </summary>
        private void AddFiles(List<string> paths)
        {
            var inputs = new List<string>();
            var outputs = new List<string>();
            foreach (var path in paths)
            {
                var output = GetOutputPath(path, false, false, null);
                if (output.Length == 0)
                {
                    continue;
                }

                if (FilePath.DetermineFileType(path) == FilePath.FILE_TYPE_TIFF || paths.Count == 1)
                {
                    _manager.AddFile(path, output);
                }
                else
                {
                    inputs.Add(path);
                    outputs.Add(output);
                }
            }

            if (inputs.Count > 0)
            {
                _manager.AddFiles(inputs, outputs);
            }
        }

        /// <summary>
        /// Page order for a file, page count for blank pages. The file is replaced by an edited
        /// copy, so the library's song is untouched until the changes are saved.
        /// </summary>
        private void EditSelectedFile()
        {
            var index = lbFiles.SelectedIndex;
            if (index < 0)
            {
                return;
            }

            var song = _manager.Song;
            var file = song.Files[index];
            SongFile edited;

            if (file.IsBlank)
            {
                var dlg = new EditBlankPageDialog(file.NumPages);
                dlg.Owner = this;
                if (dlg.ShowDialog() != true || dlg.NumberOfPages == file.NumPages)
                {
                    return;
                }

                edited = new SongFile(file);
                edited.SetPageOrder("1-" + dlg.NumberOfPages);
                edited.NumOfSourceFilePages = dlg.NumberOfPages;
                var description = DescribeBlankFile(edited);
                _manager.InputFiles[index] = description;
                _manager.OutputFiles[index] = description;
            }
            else
            {
                var dlg = new PageOrderDialog(file.PageOrder.ToString(), song, file, _manager.FileManager);
                dlg.Owner = this;
                if (dlg.ShowDialog() != true || dlg.PageOrder.Equals(file.PageOrder.ToString()))
                {
                    return;
                }

                edited = new SongFile(file);
                edited.SetPageOrder(dlg.PageOrder);
            }

            var oldFiles = new List<SongFile>(song.Files);
            song.Files[index] = edited;
            RebuildPages(oldFiles);

            _currentPage = song.GetStartingPage(edited);
            lbFiles.SelectedIndex = index;
            RefreshPreview();
        }

        private static SongFile CreateBlankFile(int numPages)
        {
            // Blank pages have no file behind them, so nothing is sent for them.
            var file = new SongFile("", FilePath.FILE_SOURCE_INTERNAL, FilePath.FILE_TYPE_BLANK, "1-" + numPages, numPages, 0);
            file.IsFromTablet = true;
            return file;
        }

        private static string DescribeBlankFile(SongFile file)
        {
            if (file.NumPages > 1)
            {
                return String.Format(SelbeVel.Properties.Resources.BlankPagesDesc, file.NumPages);
            }
            return SelbeVel.Properties.Resources.BlankPageDesc;
        }

        /// <summary>
        /// Lays the song's pages out again after its files changed. A page that still exists
        /// keeps its rotation, crop, annotations, bookmark and settings on a copy, at its new
        /// place; the song's bookmark list follows the pages.
        /// </summary>
        private void RebuildPages(List<SongFile> oldFiles)
        {
            var song = _manager.Song;
            var oldPages = new List<PageInfo>(song.Pages);
            song.Pages.Clear();

            for (int fileIndex = 0; fileIndex < song.Files.Count; fileIndex++)
            {
                var file = song.Files[fileIndex];
                for (int i = 0; i < file.NumPages; i++)
                {
                    PageInfo page = null;
                    foreach (var oldPage in oldPages)
                    {
                        // A page read from the library may only know its file by index.
                        var oldFile = oldPage.File;
                        if (oldFile == null && oldPage.FileIndex >= 0 && oldPage.FileIndex < oldFiles.Count)
                        {
                            oldFile = oldFiles[oldPage.FileIndex];
                        }

                        if (ReferenceEquals(oldFile, file) && oldPage.RelativePage == i)
                        {
                            page = new PageInfo(oldPage);
                            break;
                        }
                    }

                    if (page == null)
                    {
                        page = new PageInfo(i, song.Pages.Count);
                        page.Bounds = new SelbeVel.Rect(0, 0, 0, 0);
                        page.Annotations = new AnnotationLayerList();
                    }

                    page.File = file;
                    page.AbsolutePage = song.Pages.Count;
                    page.FileIndex = fileIndex;
                    // The copied bookmark is the page's own, so it can move with it.
                    if (page.Bookmark != null)
                    {
                        page.Bookmark.PageNum = song.Pages.Count;
                    }
                    song.Pages.Add(page);
                }
            }

            song.TotalPages = song.Pages.Count;

            song.Bookmarks.Clear();
            foreach (var page in song.Pages)
            {
                if (page.Bookmark != null)
                {
                    song.Bookmarks.Add(page.Bookmark);
                }
            }

            if (_currentPage >= song.Pages.Count)
            {
                _currentPage = Math.Max(0, song.Pages.Count - 1);
            }
        }

        /// <summary>
        /// Puts a copy of the page in the song and returns it, so a change to it does not reach
        /// the library's song before saving.
        /// </summary>
        private PageInfo CopyPage(int index)
        {
            var song = _manager.Song;
            var original = song.Pages[index];
            var copy = new PageInfo(original);
            song.Pages[index] = copy;

            // The copy has its own bookmark; the song's list takes it in place of the old one.
            if (original.Bookmark != null)
            {
                var at = song.Bookmarks.IndexOf(original.Bookmark);
                if (at >= 0)
                {
                    song.Bookmarks[at] = copy.Bookmark;
                }
            }
            return copy;
        }

        private List<int> GetPagesOfFile(SongFile file)
        {
            var pages = new List<int>();
            var song = _manager.Song;
            for (int i = 0; i < song.Pages.Count; i++)
            {
                if (ReferenceEquals(song.Pages[i].File, file))
                {
                    pages.Add(i);
                }
            }
            return pages;
        }

        private List<int> GetPagesInScope(int scope)
        {
            var song = _manager.Song;
            var pages = new List<int>();
            if (_currentPage >= song.Pages.Count)
            {
                return pages;
            }

            if (scope == ApplyToCurrentFile)
            {
                return GetPagesOfFile(song.Pages[_currentPage].File);
            }

            if (scope == ApplyToAllFiles)
            {
                for (int i = 0; i < song.Pages.Count; i++)
                {
                    pages.Add(i);
                }
                return pages;
            }

            pages.Add(_currentPage);
            return pages;
        }

        private static string DescribeScope(int scope)
        {
            if (scope == ApplyToCurrentFile)
                return "all pages of the current file";
            if (scope == ApplyToAllFiles)
                return "all pages";
            return "the current page";
        }

        private void RotatePages(int degrees)
        {
            foreach (var i in GetPagesInScope(ApplyRotation))
            {
                var page = CopyPage(i);
                page.Rotation = ((page.Rotation + degrees) % 360 + 360) % 360;
            }

            RefreshPreview();
        }

        /// <summary>
        /// Crops each PDF or image page to its content, as a swapped file is cropped
        /// (StorageUtils.SwapFileForSong). Pages whose file is not here yet are left alone.
        /// </summary>
        private void CropPages(List<int> pages)
        {
            var song = _manager.Song;
            SinglePageRenderer renderer = null;
            int textBoundsMargin = 10;

            foreach (var i in pages)
            {
                var file = song.Pages[i].File;
                if (file == null || !file.IsCroppable || !file.Exists)
                {
                    continue;
                }

                if (renderer == null)
                {
                    renderer = new SinglePageRenderer();
                    textBoundsMargin = (int)(DisplayConfig.Density * 8 + 0.5f);
                }

                Point renderScaleFactor;
                var bitmap = renderer.RenderPage(song, file, i, out renderScaleFactor);
                if (bitmap == null)
                {
                    continue;
                }

                var bounds = ImageProcessor.CalculateAutoCropBounds(bitmap, textBoundsMargin);
                // Bounds are divided by the render scale to store them in unscaled page
                // coordinates.
                bounds.Left = (int)(bounds.Left / renderScaleFactor.X);
                bounds.Top = (int)(bounds.Top / renderScaleFactor.X);
                bounds.Right = (int)(bounds.Right / renderScaleFactor.X);
                bounds.Bottom = (int)(bounds.Bottom / renderScaleFactor.X);

                CopyPage(i).Bounds = bounds;
            }

            if (renderer != null)
            {
                renderer.Clear();
            }
        }

        #endregion

        #region Fields tab

        private void btnConfigureFields_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new ConfigureFieldsDialog();
            dlg.Owner = this;
            if (dlg.ShowDialog() == true)
            {
                ShowConfiguredFields();
            }
        }

        /// <summary>
        /// Shows the song's fields in the controls. The groups are in the input boxes already.
        /// </summary>
        private void LoadFields(Song song)
        {
            tbTitle.Text = song.Title;
            tbCustomSortTitle.Text = song.CustomSortTitle;
            upDownSongId.Value = song.SongId;
            cbRating.SelectedIndex = Math.Max(0, Math.Min(song.Rating, cbRating.Items.Count - 1));
            upDownDifficulty.Value = song.Difficulty + 1;
            tbKeywords.Text = song.Keywords;
            tbCustom.Text = song.Custom;
            tbCustom2.Text = song.Custom2;
            tbTempos.Text = CommonUtils.ToString(song.Tempos, ", ");
            upDownDuration.Value = song.GetDurationAsTimeSpan();
        }

        /// <summary>
        /// Copies the controls into the song SongManager saves.
        /// </summary>
        private void StoreFields()
        {
            var song = _manager.Song;
            song.Title = tbTitle.Text.Trim();
            song.CustomSortTitle = tbCustomSortTitle.Text.Trim();
            song.SongId = upDownSongId.Value ?? 0;
            song.Rating = Math.Max(0, cbRating.SelectedIndex);
            song.Difficulty = (upDownDifficulty.Value ?? 1) - 1;
            song.Keywords = tbKeywords.Text.Trim();
            song.Custom = tbCustom.Text.Trim();
            song.Custom2 = tbCustom2.Text.Trim();

            // Tempos are typed as numbers separated by commas or spaces; anything else is
            // dropped.
            song.Tempos.Clear();
            foreach (var part in tbTempos.Text.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int tempo;
                if (int.TryParse(part, out tempo) && tempo > 0)
                {
                    song.Tempos.Add(tempo);
                }
            }

            var duration = upDownDuration.Value ?? TimeSpan.Zero;
            song.Duration = (int)duration.TotalSeconds;
        }

        /// <summary>
        /// Shows the rows FieldConfig asks for; the title is always shown.
        /// </summary>
        private void ShowConfiguredFields()
        {
            customSortTitleLayout.Visibility = FieldConfig.ShowCustomSortTitle ? Visibility.Visible : Visibility.Collapsed;
            songIdLayout.Visibility = FieldConfig.ShowSongId ? Visibility.Visible : Visibility.Collapsed;
            ratingLayout.Visibility = FieldConfig.ShowRating ? Visibility.Visible : Visibility.Collapsed;
            difficultyLayout.Visibility = FieldConfig.ShowDifficulty ? Visibility.Visible : Visibility.Collapsed;
            setlistsLayout.Visibility = FieldConfig.ShowSetlists ? Visibility.Visible : Visibility.Collapsed;
            collectionsLayout.Visibility = FieldConfig.ShowCollections ? Visibility.Visible : Visibility.Collapsed;
            keysLayout.Visibility = FieldConfig.ShowKeys ? Visibility.Visible : Visibility.Collapsed;
            artistsLayout.Visibility = FieldConfig.ShowArtists ? Visibility.Visible : Visibility.Collapsed;
            composersLayout.Visibility = FieldConfig.ShowComposers ? Visibility.Visible : Visibility.Collapsed;
            genresLayout.Visibility = FieldConfig.ShowGenres ? Visibility.Visible : Visibility.Collapsed;
            albumsLayout.Visibility = FieldConfig.ShowAlbums ? Visibility.Visible : Visibility.Collapsed;
            yearsLayout.Visibility = FieldConfig.ShowYears ? Visibility.Visible : Visibility.Collapsed;
            sourcesLayout.Visibility = FieldConfig.ShowSources ? Visibility.Visible : Visibility.Collapsed;
            customGroupLayout.Visibility = FieldConfig.ShowCustomGroup ? Visibility.Visible : Visibility.Collapsed;
            signaturesLayout.Visibility = FieldConfig.ShowSignatures ? Visibility.Visible : Visibility.Collapsed;
            keywordsLayout.Visibility = FieldConfig.ShowKeywords ? Visibility.Visible : Visibility.Collapsed;
            customLayout.Visibility = FieldConfig.ShowCustom ? Visibility.Visible : Visibility.Collapsed;
            custom2Layout.Visibility = FieldConfig.ShowCustom2 ? Visibility.Visible : Visibility.Collapsed;
            temposLayout.Visibility = FieldConfig.ShowTempos ? Visibility.Visible : Visibility.Collapsed;
            durationLayout.Visibility = FieldConfig.ShowDuration ? Visibility.Visible : Visibility.Collapsed;
        }

        #endregion

        #region Audio tab

        private void btnSelectAudio_Click(object sender, RoutedEventArgs e)
        {
            SelectAudio();
        }

        private void lvAudio_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            SelectAudio();
        }

        private void SelectAudio()
        {
            var dlg = new SelectMusicDialog(WindowOwner, _manager.Song, null);
            dlg.Owner = this;
            if (dlg.ShowDialog() == true)
            {
                // Where the tablet stores the tracks sent after saving.
                _audioStorageLocation = dlg.StorageLocation;
                RefreshAudioList();
            }
        }

        private void RefreshAudioList()
        {
            var tracks = new List<SelectMusicDialog.AudioTrack>();
            foreach (AudioFile audioFile in _manager.Song.AudioFiles)
            {
                var track = new SelectMusicDialog.AudioTrack();
                track.Title = audioFile.Title;
                track.File = audioFile.Path;
                track.Local = !audioFile.IsFromTablet;
                track.Source = audioFile.IsFromTablet ? "Tablet" : "PC";
                tracks.Add(track);
            }
            lvAudio.ItemsSource = tracks;
        }

        #endregion

        #region MIDI tab

        private void lbMidi_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            btnEditMidi.IsEnabled = lbMidi.SelectedIndex >= 0;
            btnRemoveMidi.IsEnabled = lbMidi.SelectedIndex >= 0;
        }

        private void lbMidi_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            EditMidiCommand();
        }

        private void btnAddMidi_Click(object sender, RoutedEventArgs e)
        {
            // The song's own commands: a top level dialog (no parent).
            MidiCommandDialog dlg = new MidiCommandDialog(false, true, true);
            dlg.Owner = this;

            if (dlg.ShowDialog() == true)
            {
                _manager.Song.MidiCommands.Add(dlg.Command);
                RefreshMidiList();
            }
        }

        private void btnEditMidi_Click(object sender, RoutedEventArgs e)
        {
            EditMidiCommand();
        }

        private void btnRemoveMidi_Click(object sender, RoutedEventArgs e)
        {
            int index = lbMidi.SelectedIndex;
            if (index < 0 || index >= _manager.Song.MidiCommands.Count)
                return;

            if (MessageBox.Show(this,
                    "Are you sure you want to remove the MIDI Command: " + _midiLines[index] + "?",
                    "Confirm Removal", MessageBoxButton.OKCancel
                ) == MessageBoxResult.OK)
            {
                _manager.Song.MidiCommands.RemoveAt(index);
                RefreshMidiList();
            }
        }

        private void EditMidiCommand()
        {
            int index = lbMidi.SelectedIndex;
            if (index < 0 || index >= _manager.Song.MidiCommands.Count)
                return;

            MidiCommandDialog dlg = new MidiCommandDialog(_manager.Song.MidiCommands[index], false, true, true);
            dlg.Owner = this;

            if (dlg.ShowDialog() == true)
            {
                // The edited command replaces the old one, which the library's song still holds.
                _manager.Song.MidiCommands[index] = dlg.Command;
                RefreshMidiList();
                lbMidi.SelectedIndex = index;
            }
        }

        private void RefreshMidiList()
        {
            _midiLines = new List<string>();
            foreach (MidiCommand cmd in _manager.Song.MidiCommands)
            {
                _midiLines.Add(_midiFormatter.Format(cmd));
            }
            lbMidi.ItemsSource = _midiLines;
        }

        #endregion

        #region Preview

        /// <summary>
        /// Asks the tablet for the song's files, so the preview can show them; the files arrive
        /// one at a time.
        /// </summary>
        private void RequestTabletFiles()
        {
            if (_handler == null || !_handler.IsConnected)
            {
                return;
            }

            // The tablet sends the files of the song in its library, in that song's order.
            var song = _manager.OriginalSong ?? _manager.CopySong;
            if (song == null)
            {
                return;
            }

            var needed = false;
            foreach (var file in song.Files)
            {
                if (!file.IsBlank && file.IsFromTablet && !file.TransferComplete)
                {
                    needed = true;
                    break;
                }
            }

            if (!needed)
            {
                return;
            }

            _requestedSong = song;
            _handler.TransferSong(song, new SongFileRequestListener((transferred, index) =>
            {
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (!_closing)
                    {
                        RefreshPreview();
                    }
                }));
            }));
        }

        /// <summary>
        /// Shows the song as it is now in the preview, at the current page: the first time the
        /// song is loaded, after that its pages are rendered again.
        /// </summary>
        private void RefreshPreview()
        {
            if (_engine.ActiveSetlist == null)
            {
                _engine.LoadSong(_manager.Song);
            }
            else
            {
                _engine.Reload();
            }

            ShowPreviewPage();
        }

        private void ShowPreviewPage()
        {
            var total = _manager.Song.Pages.Count;
            if (_currentPage >= total)
            {
                _currentPage = Math.Max(0, total - 1);
            }

            _engine.ShowPage(_currentPage);

            tbPageNum.Text = (total == 0 ? 0 : _currentPage + 1) + " / " + total;
            btnPrevPage.IsEnabled = _currentPage > 0;
            btnNextPage.IsEnabled = _currentPage < total - 1;
        }

        #endregion

        /// <summary>
        /// StorageDir, a delimiter, the song's folder and a delimiter when subdirectories are on
        /// and there is a title, then the file's name: "/sdcard/MS" + "/" + "Song A" + "/" +
        /// "a.pdf".
        /// </summary>
        private static string BuildOutputPath(string path, string title)
        {
            var sb = new StringBuilder(StorageConfig.StorageDir.Length + path.Length);
            sb.Append(StorageConfig.StorageDir);
            sb.Append(TabletConfig.PathDelimiter);

            if (StorageConfig.CreateSubdirectories && title.Length > 0)
            {
                sb.Append(FileUtils.PrepareFilename(title));
                sb.Append(TabletConfig.PathDelimiter);
            }

            sb.Append(CommonUtils.GetFileName(path));
            return sb.ToString();
        }

        private void LoadSettings()
        {
            var prefs = new PreferenceDocument("song_editor_settings");

            // The defaults are those of SongEditorSettings' controls when nothing was saved.
            ApplyRotation = ApplyToCurrentPage;
            ApplyCrop = ApplyToCurrentPage;
            AutoCrop = true;
            GuessTitleFromFileName = true;

            if (prefs.Open(false))
            {
                ApplyRotation = prefs.GetInt("apply_rotation", ApplyRotation);
                ApplyCrop = prefs.GetInt("apply_crop", ApplyCrop);
                AutoCrop = prefs.GetBoolean("auto_crop", AutoCrop);
                GuessTitleFromFileName = prefs.GetBoolean("guess_title_from_name", GuessTitleFromFileName);
            }
        }

        private void OnSongInserted(Song song)
        {
            _addedSong = song;
            if (_onNewSongAction != null)
            {
                _onNewSongAction(song);
            }
        }
    }
}
