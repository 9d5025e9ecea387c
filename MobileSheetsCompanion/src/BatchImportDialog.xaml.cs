/*
 * Runs a WPF dialog that imports every matching file under a chosen folder into the song library,
 * then sends any audio tracks to the connected tablet. The folder comes from a browse dialog, a
 * drag-and-drop or the constructor. The options come from a preference document and are saved
 * again when the window closes. Clicking OK copies the control values into fields, then starts a
 * worker thread that walks the folder tree through a FileImporter. The importer calls back into
 * this dialog to add songs, report progress and check for cancellation. When folder metadata is
 * on, the depth and relative path of the folder being scanned are kept in shared fields, and
 * AddSongToDatabase turns those folder names into groups or custom fields.
 */
using Gat.Controls;
using SelbeVel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Utility;

namespace MobileSheetsCompanion
{
    public partial class BatchImportDialog : Window, DragDropHandler.DragDropListener, TrackSendListener, FileImporter.FileImportListener
    {
        public const int USER_ACTION_USE_ORIGINAL_FILE    = 0;
        public const int USER_ACTION_RENAME               = 1;
        public const int USER_ACTION_OVERWRITE            = 2;
        public const int USER_ACTION_UPDATE               = 3;
        public const int USER_ACTION_SKIP_FILE            = 4;
        private FileImporter _importer;
        private LibraryDataManager _ldm;
        private string _dir = "";
        private bool _cancelled;
        private bool _recursiveScan = true;
        private int _titleType;
        private bool _autoCrop = true;
        private bool _avoidDuplicates;
        private bool _updateOnMatch;
        private bool _populateMeta;
        private bool _showErrors = true;
        private string _lastPath = "";
        private string _keywords = "";
        private string _custom = "";
        private string _custom2 = "";
        private string _fileFilter = "*.*";
        /// <summary>
        /// Matches only when the whole input is made of the listed characters, so
        /// tbFilter_PreviewTextInput rejects a keystroke that is one of them.
        /// </summary>
        private Regex _illegalFilterChars = new Regex("^[|\\\\?<\":>+\\[\\]\\/'’]+$");
        /// <summary>
        /// The same character set, matched one character at a time, so tbFilter_TextChanged can
        /// strip every such character from the filter text, including pasted text.
        /// </summary>
        private Regex _illegalCharRegex = new Regex("[|\\\\?<\":>+\\[\\]\\/'’]");
        /// <summary>
        /// The relative subfolder path (for example "\Rock\Queen") and its depth for the folder
        /// being scanned. ImportDirectory writes them and AddSongToDatabase reads them; both are
        /// written only when metadata population is on.
        /// </summary>
        private string _currentImportDir = "";
        private int _currentDepth;
        private bool _applyFormatToEnd = true;
        /// <summary>
        /// Released by OnTrackPaths once the tablet reports where it stored a song's tracks;
        /// StartImport waits on it for each song that has audio.
        /// </summary>
        private AutoResetEvent _audioWaitEvent = new AutoResetEvent(false);
        private ConnectionHandler _handler;
        private PreferenceDocument _doc;
        private MobileSheetsCommonApp _app;
        private GroupListManager _listManager;
        private GroupAddList _groups = new GroupAddList();
        /// <summary>
        /// The default folder layout: the first three folder levels map to artist, album and genre.
        /// Either slash may separate fields.
        /// </summary>
        private string _formatStr = "%ARTIST%\\%ALBUM%\\%GENRE%";
        private List<MetadataFormatField> _formatFields = new List<MetadataFormatField>();
        private bool _collectionsChanged;
        private AutoResetEvent _handlerEvent = new AutoResetEvent(false);
        private SelbeVel.SparseBooleanArray _idMap = new SelbeVel.SparseBooleanArray();
        private SinglePageRenderer _pageRenderer;
        /// <summary>
        /// The song whose tracks are being sent, so OnTrackPaths knows which audio files the
        /// returned paths belong to.
        /// </summary>
        private Song _songWithAudio;
        private const string BI_PREF_NAME = "batch_import";
        private const string BI_LAST_PATH_KEY = "LastPath";
        private const string BI_SCAN_SUB_DIRS_KEY = "ScanSubDirs";
        private const string BI_AVOID_DUPLICATES_KEY = "AvoidDuplicates";
        private const string BI_TITLE_TYPE = "TitleType";
        private const string BI_UPDATE_ON_MATCH = "UpdateSongs";
        private const string BI_AUTO_CROP = "AutoCrop";
        private const string BI_FILE_FILTER = "FileFilter";
        private const string BI_POPULATE_META = "PopulateMeta";
        private const string BI_DIR_FORMAT = "MetaDirFormat";
        private const string BI_APPLY_FORMAT_END = "ApplyFormatToEnd";
        private Action<string> _textAction;

        public BatchImportDialog()
        {
            this.InitializeComponent();
        }

        public BatchImportDialog(LibraryDataManager ldm, ConnectionHandler handler)
        {
            this.InitializeComponent();
            // The callback reads _handler when it runs, not when it is created, so assigning the
            // handler a few lines later is enough. The other two callbacks do nothing.
            this._listManager = new GroupListManager((Action<SongGroup>)(group =>
            {
                this._handler.Connector.SendCachedCommands(null, true);
            }), (Action)(() => { }), (Action)(() => { }), this);
            this._app = MobileSheetsCommonApp.Instance;
            this._ldm = ldm;
            this._handler = handler;
            this.progressBar1.IsIndeterminate = false;
            this._doc = new PreferenceDocument("batch_import");
            // Preferences are applied only if the document opens; otherwise the field initializers
            // above stay as the defaults.
            if (this._doc.Open(true))
            {
                this._lastPath = this._doc.GetString("LastPath", "");
                this._recursiveScan = this._doc.GetBoolean("ScanSubDirs", this._recursiveScan);
                this._avoidDuplicates = this._doc.GetBoolean("AvoidDuplicates", this._avoidDuplicates);
                this._updateOnMatch = this._doc.GetBoolean("UpdateSongs", this._updateOnMatch);
                this._autoCrop = this._doc.GetBoolean("AutoCrop", this._autoCrop);
                this._titleType = this._doc.GetInt("TitleType", this._titleType);
                this._fileFilter = this._doc.GetString("FileFilter", "*.*");
                this._populateMeta = this._doc.GetBoolean("PopulateMeta", this._populateMeta);
                this._formatStr = this._doc.GetString("MetaDirFormat", this._formatStr);
                this._applyFormatToEnd = this._doc.GetBoolean("ApplyFormatToEnd", this._applyFormatToEnd);
                // These checkboxes are set before their Checked/Unchecked handlers are attached
                // further down, so no handler runs here. The enabled states are therefore set by
                // hand just below.
                this.cbScanSubs.IsChecked = this._recursiveScan;
                this.cbAvoidDuplicate.IsChecked = this._avoidDuplicates;
                this.cbTitle.SelectedIndex = this._titleType;
                this.cbPopulateMeta.IsChecked = this._populateMeta;
                // Parses the stored format string without writing it back, so _formatStr keeps its
                // saved form until the user edits the format.
                this.ParseMetaFields();
                this.RefreshMetaDirFormat(false);
                if (!this._recursiveScan)
                    this.cbPopulateMeta.IsEnabled = false;
                else if (this._populateMeta)
                    this.tbFormat.IsEnabled = true;
            }
            // Dropping files or folders anywhere on the grid reaches OnDrop through the listener
            // interface.
            new DragDropHandler(this.grid, (DragDropHandler.DragDropListener)this, DataFormats.FileDrop, false, false);
            this.cbPopulateMeta.Checked += new RoutedEventHandler(this.cbPopulateMeta_Checked);
            this.cbPopulateMeta.Unchecked += new RoutedEventHandler(this.cbPopulateMeta_Checked);
            this.cbScanSubs.Checked += new RoutedEventHandler(this.cbScanSubs_Checked);
            this.cbScanSubs.Unchecked += new RoutedEventHandler(this.cbScanSubs_Checked);
            // Shrinks the window to the screen's work area if its designed size does not fit.
            if (SystemParameters.WorkArea.Width < this.Width)
                this.Width = SystemParameters.WorkArea.Width;
            if (SystemParameters.WorkArea.Height < this.Height)
                this.Height = SystemParameters.WorkArea.Height;
            this._listManager.InputBoxArtists = new MultiInputBox(this.cbArtists);
            this._listManager.InputBoxComposers = new MultiInputBox(this.cbComposers);
            this._listManager.InputBoxAlbums = new MultiInputBox(this.cbAlbums);
            this._listManager.InputBoxGenres = new MultiInputBox(this.cbGenres);
            this._listManager.InputBoxSourceTypes = new MultiInputBox(this.cbSources);
            this._listManager.InputBoxKeys = new MultiInputBox(this.cbKeys);
            this._listManager.InputBoxSignatures = new MultiInputBox(this.cbSignatures);
            this._listManager.InputBoxCustomGroups = new MultiInputBox(this.cbCustomGroup);
            this._listManager.InputBoxSetlists = new MultiInputBox(this.cbSetlists);
            this._listManager.InputBoxCollections = new MultiInputBox(this.cbCollections);
            this._listManager.InputBoxYears = new MultiInputBox(this.cbYears);
            this._listManager.SetupGroupViews();
        }

        public BatchImportDialog(
          LibraryDataManager ldm,
          ConnectionHandler handler,
          string initialPath) : this(ldm, handler)
        {
            // A path that is not an existing folder is ignored, leaving the dialog as if opened
            // without one and the OK button untouched.
            if (!Directory.Exists(initialPath))
                return;
            this._dir = initialPath;
            this.textBlock1.Text = this._dir;
            this.btnOK.IsEnabled = true;
        }

        /// <summary>
        /// Rebuilds _formatFields from _formatStr. Both '/' and '\' split fields, empty parts are
        /// dropped, and any token for which GetField returns -1 is skipped, so unknown tokens
        /// vanish without error.
        /// </summary>
        protected void ParseMetaFields()
        {
            this._formatFields.Clear();
            foreach (string str in this._formatStr.Split(new char[2]
            {
        '/',
        '\\'
            }, StringSplitOptions.RemoveEmptyEntries))
            {
                int field = MetadataFormatField.GetField(str);
                if (field != -1)
                    this._formatFields.Add(new MetadataFormatField(field));
            }
        }

        /// <summary>
        /// Joins the field strings with "/" and shows them in tbFormat with spaces around each
        /// slash. Example: fields with Str "A" and "B" give "A/B" and display "A / B". Only when
        /// updateFormatStr is true does the joined text replace _formatStr.
        /// </summary>
        protected void RefreshMetaDirFormat(bool updateFormatStr)
        {
            StringBuilder sb = new StringBuilder();
            foreach (MetadataFormatField formatField in this._formatFields)
            {
                if (sb.Length > 0)
                    sb.Append("/");
                sb.Append(formatField.Str);
            }
            string str = sb.ToString();
            if (updateFormatStr)
                this._formatStr = str;
            this.tbFormat.Text = str.Replace("/", " / ");
        }

        private void btnBrowseDir_Click(object sender, RoutedEventArgs e)
        {
            OpenDialogView openDialogView = new OpenDialogView();
            OpenDialogViewModel dataContext = (OpenDialogViewModel)((FrameworkElement)openDialogView).DataContext;
            ((OpenDialogViewModelBase)dataContext).IsDirectoryChooser = true;
            ((OpenDialogViewModelBase)dataContext).CanSelectFiles = true;
            ((OpenDialogViewModelBase)dataContext).OpenText = "Select";
            ((OpenDialogViewModelBase)dataContext).Owner = this;
            ((OpenDialogViewModelBase)dataContext).StartupLocation = WindowStartupLocation.CenterOwner;
            ((OpenDialogViewModelBase)dataContext).Caption = "Select Batch Import Directory";
            // An empty filter box falls back to "*.*" so the chooser still lists every file.
            string str = this.tbFilter.Text;
            if (string.IsNullOrEmpty(str))
                str = "*.*";
            ((OpenDialogViewModelBase)dataContext).FileFilter = str;
            if (this._lastPath.Length > 0)
                openDialogView.InitialDirectory = this._lastPath + "\\";
            bool? nullable = ((OpenDialogViewModelBase)dataContext).Show();
            // Returns unless Show gave true; a false or null result leaves the current folder
            // unchanged.
            if (!(nullable.GetValueOrDefault() == true & nullable.HasValue))
                return;
            if (((OpenDialogViewModelBase)dataContext).SelectedFile != null)
            {
                // Selecting an existing file imports its containing folder. A selected path that
                // is not an existing file is used as a folder.
                if (System.IO.File.Exists(((OpenDialogViewModelBase)dataContext).SelectedFile.Path))
                    this._dir = Path.GetDirectoryName(((OpenDialogViewModelBase)dataContext).SelectedFile.Path);
                else
                    this._dir = ((OpenDialogViewModelBase)dataContext).SelectedFile.Path;
            }
            else if (((OpenDialogViewModelBase)dataContext).SelectedFolder != null)
            {
                this._dir = ((OpenDialogViewModelBase)dataContext).SelectedFolder.Path;
            }
            else
            {
                // Last fallback is the typed path. If nothing was selected or typed, the dialog
                // state stays as it was.
                if (((OpenDialogViewModelBase)dataContext).SelectedFilePath == null)
                    return;
                this._dir = ((OpenDialogViewModelBase)dataContext).SelectedFilePath;
                if (System.IO.File.Exists(this._dir))
                    this._dir = Path.GetDirectoryName(this._dir);
            }
            this.btnOK.IsEnabled = true;
            this.textBlock1.Text = this._dir;
            this._lastPath = this._dir;
            // The preference is only staged here; it is written to storage when Window_Closing
            // commits.
            this._doc.PutValue<string>("LastPath", this._lastPath);
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens once the library is at its song limit.
            if (MainWindow.IsAtSongLimit())
                return;
            this.progressBar1.IsEnabled = true;
            this.progressBar1.IsIndeterminate = true;
            // Every option is copied from the controls into fields here, on the UI thread, because
            // StartImport runs on a worker thread and reads only the fields.
            this.tbKeywords.Text = this.tbKeywords.Text.Trim();
            this.tbCustom.Text = this.tbCustom.Text.Trim();
            this.tbCustom2.Text = this.tbCustom2.Text.Trim();
            this._titleType = this.cbTitle.SelectedIndex;
            this._keywords = this.tbKeywords.Text;
            this._custom = this.tbCustom.Text;
            this._custom2 = this.tbCustom2.Text;
            this._recursiveScan = this.cbScanSubs.IsChecked == true;
            this._avoidDuplicates = this.cbAvoidDuplicate.IsChecked == true;
            this._autoCrop = this.cbAutoCrop.IsChecked == true;
            this._updateOnMatch = this.cbUpdateSongs.IsChecked == true;
            this._populateMeta = this.cbPopulateMeta.IsChecked == true;
            this._fileFilter = this.tbFilter.Text;
            if (this._fileFilter.Length == 0)
                this._fileFilter = "*.*";
            this._showErrors = true;
            // Builds the groups the user picked in the group boxes. AddSongToDatabase later adds
            // these groups to every imported song.
            this._listManager.GenerateItems();
            this._groups.SetGroups(this._listManager);
            // OK stays disabled while the worker runs so a second import cannot start. Cancel
            // turns it back on.
            this.btnOK.IsEnabled = false;
            new Thread(new ThreadStart(this.StartImport)).Start();
        }

        protected void SetProgressBarFull()
        {
            this.progressBar1.IsIndeterminate = false;
            this.progressBar1.Maximum = 100.0;
            this.progressBar1.Value = 100.0;
        }

        /// <summary>
        /// Runs on the worker thread started by btnOK_Click. The order matters: the importer is
        /// configured and initialized, the folder tree is imported, EndImport runs only if not
        /// cancelled, and then each song's audio is sent one song at a time. Any exception is
        /// reported in a message box, and the dialog is left open.
        /// </summary>
        public void StartImport()
        {
            try
            {
                if (this._autoCrop)
                    this._pageRenderer = new SinglePageRenderer();
                this._currentDepth = 0;
                this._currentImportDir = "";
                this._importer = new FileImporter(this, this._titleType, this._autoCrop, this._handler, this.Dispatcher);
                this._importer.AvoidDuplicates = this._avoidDuplicates;
                this._importer.UpdateOnMatch = this._updateOnMatch;
                this._importer.Initialize();
                // The root folder has an empty relative path and depth 0, so with metadata on, its
                // own files get no folder metadata.
                this.ImportDirectory(this._dir, "", 0);
                this.SetText("Sending files to tablet...");
                if (!this._cancelled)
                    this._importer.EndImport();
                foreach (Song song in this._importer.Songs)
                {
                    if (song.AudioFiles.Count > 0)
                    {
                        string remotePath = "";
                        // When subdirectories are enabled, tracks go to a remote folder named
                        // after the song's trimmed title. Otherwise the remote path stays empty.
                        if (StorageConfig.CreateSubdirectories)
                            remotePath = FileUtils.PrepareFilename(song.Title.Trim());
                        this._songWithAudio = song;
                        this._handler.SendTracks(song, song.Id, 1, remotePath, this);
                        // Waits in one-second steps until OnTrackPaths releases the event. A
                        // cancel or a lost connection ends the whole import at once and shows the
                        // results reached so far.
                        while (!this._audioWaitEvent.WaitOne(1000))
                        {
                            if (this._cancelled || !this._handler.IsConnected)
                            {
                                this.Dispatcher.Invoke(() => this.ShowResults());
                                return;
                            }
                        }
                    }
                }
                this.Dispatcher.Invoke(() => this.ShowResults());
            }
            catch (Exception ex)
            {
                this.Dispatcher.Invoke((Action)(() => MessageBox.Show(this, "Unrecoverable error encountered during batch import: " + ex.ToString(), "Batch Import Failed", MessageBoxButton.OK, MessageBoxImage.Exclamation)));
            }
        }

        /// <summary>
        /// Called on the UI thread. Unless cancelled, it appends a summary and shows every status
        /// line in a results window. Example: 10 files with 2 errors append "Successfully imported
        /// 8 of 10 files". In both cases the dialog then closes.
        /// </summary>
        public void ShowResults()
        {
            this.SetProgressBarFull();
            if (!this._cancelled)
            {
                this.Dispatcher.Invoke((Action)(() =>
                {
                    this._importer.StatusBuffer.AppendLine().Append("Successfully imported ").Append(this._importer.FileCount - this._importer.ErrorCount).Append(" of ").Append(this._importer.FileCount).Append(" files").AppendLine().AppendLine();
                    new ImportResultsDialog(this._importer.StatusBuffer.ToString())
                    {
                        Owner = this
                    }.ShowDialog();
                }));
            }
            this.CloseDialog();
        }

        public void CloseDialog()
        {
            try
            {
                // WPF throws when DialogResult is set on a window not shown with ShowDialog; the
                // exception is swallowed so closing never fails.
                this.DialogResult = true;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Safe to call from the worker thread: the text goes to the UI thread with BeginInvoke, so
        /// the caller does not wait. The delegate is created once and reused.
        /// </summary>
        public void SetText(string text)
        {
            if (this._textAction == null)
                this._textAction = t => this.tbProgress.Text = t;
            this.tbProgress.Dispatcher.BeginInvoke(this._textAction, text);
        }

        /// <summary>
        /// Blocks the worker thread until the user answers a Yes/No/Cancel box on the UI thread.
        /// </summary>
        private MessageBoxResult GetMessageBoxResult(string msg, string title) => this.Dispatcher.Invoke(() => MessageBox.Show(this, msg, title, MessageBoxButton.YesNoCancel, MessageBoxImage.Exclamation));

        /// <summary>
        /// Returns the folder's files matching the filter in sorted order, or null if the folder
        /// cannot be listed. In that case the user is asked whether to keep seeing errors: No mutes
        /// later prompts, Cancel stops the import, and Yes just skips this folder.
        /// </summary>
        private string[] GetDirFiles(string currentDir)
        {
            string[] files = (string[])null;
            try
            {
                files = Directory.GetFiles(currentDir, this._fileFilter);
            }
            catch (Exception ex)
            {
                if (this._showErrors)
                {
                    MessageBoxResult result = this.GetMessageBoxResult("Skipping folder '" + currentDir + "' due to following error: " + ex.ToString() + "\r\n\r\nContinue showing errors?", "Error reading folder");
                    if (result == MessageBoxResult.No)
                        this._showErrors = false;
                    else if (result == MessageBoxResult.Cancel)
                        this.Dispatcher.Invoke(() => this.Cancel());
                }
                return (string[])null;
            }
            try
            {
                // A failed sort is ignored and the files keep the order Directory.GetFiles
                // returned.
                Array.Sort<string>(files);
            }
            catch (Exception ex)
            {
            }
            return files;
        }

        /// <summary>
        /// Imports one folder's files, then recurses into its subfolders in sorted order when
        /// recursive scanning is on. combinedSubPath gains one "\name" per level; for example the
        /// root is "", its child Rock is "\Rock" at depth 1, and Rock's child Queen is
        /// "\Rock\Queen" at depth 2.
        /// </summary>
        protected void ImportDirectory(string currentDir, string combinedSubPath, int depth)
        {
            string[] dirFiles = this.GetDirFiles(currentDir);
            // A folder that could not be read is skipped along with all of its subfolders.
            if (dirFiles == null)
                return;
            // One holder is shared by all files in this folder and then handed to EndOfDirectory.
            FileImporter.ImportDataHolder dataHolder = new FileImporter.ImportDataHolder();
            // These shared values stay this folder's until its EndOfDirectory has run, because
            // subfolders are entered only after that. They are not restored after recursion.
            if (this._populateMeta)
            {
                this._currentDepth = depth;
                this._currentImportDir = combinedSubPath;
            }
            foreach (string fileName in dirFiles)
            {
                // Stops this folder at the first file the importer refuses or on cancel.
                // EndOfDirectory and the subfolders are then skipped too.
                if (this._cancelled || !this._importer.ImportFile(new SelbeVel.File(fileName), dataHolder, null))
                    return;
            }
            this._importer.EndOfDirectory(dataHolder);
            if (this._cancelled)
                return;
            try
            {
                if (!this._recursiveScan || this._cancelled)
                    return;
                try
                {
                    string[] directories = Directory.GetDirectories(currentDir);
                    Array.Sort<string>(directories);
                    foreach (string path in directories)
                    {
                        if (this._cancelled)
                            break;
                        try
                        {
                            // An error inside one subfolder is caught here, so the remaining
                            // sibling folders are still imported unless the user picks Cancel.
                            this.ImportDirectory(path, combinedSubPath + "\\" + Path.GetFileName(path), depth + 1);
                        }
                        catch (Exception ex)
                        {
                            if (this._showErrors)
                            {
                                MessageBoxResult result = this.GetMessageBoxResult("Error adding songs from folder " + path + " due to error: " + ex.ToString() + "\r\n\r\nContinue showing errors?", "Error importing folder");
                                if (result == MessageBoxResult.No)
                                    this._showErrors = false;
                                else if (result == MessageBoxResult.Cancel)
                                {
                                    this.Dispatcher.Invoke(() => this.Cancel());
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Reached when the subfolder list itself cannot be read. With errors muted,
                    // the folder's subfolders are skipped silently.
                    if (!this._showErrors)
                        return;
                    MessageBoxResult result = this.GetMessageBoxResult("Error adding songs from folder " + currentDir + " due to error: " + ex.ToString() + "\r\n\r\nContinue showing errors?", "Error importing folder");
                    if (result == MessageBoxResult.No)
                        this._showErrors = false;
                    else if (result == MessageBoxResult.Cancel)
                        this.Dispatcher.Invoke(() => this.Cancel());
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// A null title shows a plain message box; otherwise the box uses an error icon.
        /// </summary>
        private void ShowMessageBox(string msg, string title)
        {
            if (title != null)
                this.Dispatcher.Invoke((Action)(() => MessageBox.Show(this, msg, title, MessageBoxButton.OK, MessageBoxImage.Hand)));
            else
                this.Dispatcher.Invoke((Action)(() => MessageBox.Show(this, msg)));
        }

        /// <summary>
        /// Touches controls, so it must run on the UI thread; the worker reaches it through
        /// Dispatcher.Invoke. Setting the flag makes the loops in StartImport and ImportDirectory
        /// stop at their next check.
        /// </summary>
        private void Cancel()
        {
            this._cancelled = true;
            this.tbProgress.Text = "Cancelling batch import...";
            this.btnCancel.IsEnabled = false;
            this.btnOK.IsEnabled = true;
        }

        /// <summary>
        /// Turns the folder names of path into group entries on list, or into the song's custom
        /// fields, following _formatFields in order. Each loop pass uses the next format field,
        /// even when that field's code has no matching case.
        /// </summary>
        protected void PopulateListFromDirs(GroupAddList list, string path, int depth, Song song)
        {
            string[] folders = path.Split(new char[2]
            {
        '/',
        '\\'
            }, StringSplitOptions.RemoveEmptyEntries);
            int length = folders.Length;
            // Depth caps how many path parts are used, the trailing ones with ApplyFormatToEnd and
            // the leading ones without, so a song in the top folder (depth 0) gets no folder metadata.
            int usedCount = Math.Min(this._formatFields.Count, depth);
            // When the path has fewer parts than the fields in use, applying from the end starts
            // at the first folder and skips the leading fields. Example: 3 fields, path
            // "\Rock\Queen" at depth 2: usedCount = 2, firstFolder = 0, field starts at 1, so
            // "Rock" feeds field 1 and "Queen" feeds field 2.
            int firstFolder = this._applyFormatToEnd ? length - usedCount : 0;
            if (firstFolder < 0)
                firstFolder = 0;
            int field = this._applyFormatToEnd ? this._formatFields.Count - (length - firstFolder) : 0;
            // With apply-to-end on, maps the deepest folder names onto the last format fields. Example: path
            // "\Rock\Queen\Live" (3 parts), depth 3 and 2 fields: usedCount = 2, firstFolder = 1, so "Queen"
            // feeds field 0 and "Live" feeds field 1. Without ApplyFormatToEnd the top folders
            // feed the fields instead: "Rock" and "Queen".
            for (int folder = firstFolder; folder < length && folder < firstFolder + usedCount; ++folder)
            {
                switch (this._formatFields[field++].Field)
                {
                    case 0:
                        this._ldm.CheckNewGroup<Artist>(Artist._dbList, folders[folder], SongGroup.GROUP_TYPE_ARTISTS, list.Artists);
                        break;
                    case 1:
                        this._ldm.CheckNewGroup<Album>(Album._dbList, folders[folder], SongGroup.GROUP_TYPE_ALBUMS, list.Albums);
                        break;
                    case 2:
                        this._ldm.CheckNewGroup<Genre>(Genre._dbList, folders[folder], SongGroup.GROUP_TYPE_GENRES, list.Genres);
                        break;
                    case 3:
                        this._ldm.CheckNewGroup<Composer>(Composer._dbList, folders[folder], SongGroup.GROUP_TYPE_COMPOSERS, list.Composers);
                        break;
                    case 4:
                        this._ldm.CheckNewGroup<SourceType>(SourceType._dbList, folders[folder], SongGroup.GROUP_TYPE_SOURCE_TYPES, list.SourceTypes);
                        break;
                    case 5:
                        this._ldm.CheckNewGroup<CustomGroup>(CustomGroup._dbList, folders[folder], SongGroup.GROUP_TYPE_CUSTOM_GROUPS, list.CustomGroups);
                        break;
                    case 6:
                        this._ldm.CheckNewGroup<SelbeVel.Key>(SelbeVel.Key._dbList, folders[folder], SongGroup.GROUP_TYPE_KEYS, list.Keys);
                        break;
                    case 7:
                        this._ldm.CheckNewGroup<Signature>(Signature._dbList, folders[folder], SongGroup.GROUP_TYPE_SIGNATURES, list.Signatures);
                        break;
                    case 8:
                        // Custom and Custom2 are set directly on the song. Because this runs after
                        // AddSongToDatabase copies the dialog's custom text, the folder name
                        // replaces that text.
                        song.Custom = folders[folder];
                        break;
                    case 9:
                        song.Custom2 = folders[folder];
                        break;
                    case 10:
                        this._ldm.CheckNewGroup<Year>(Year._dbList, folders[folder], SongGroup.GROUP_TYPE_YEARS, list.Years);
                        break;
                    case 11:
                        this._ldm.CheckNewGroup<Collection>(Collection._dbList, folders[folder], SongGroup.GROUP_TYPE_COLLECTIONS, list.Collections);
                        break;
                    case 12:
                        this._ldm.CheckNewGroup<Setlist>(Setlist._dbList, folders[folder], SongGroup.GROUP_TYPE_SETLISTS, list.Setlists);
                        break;
                }
            }
        }

        /// <summary>
        /// Called back during the import to store one song. It merges the dialog's groups with any
        /// groups the importer supplied, applies the dialog's keywords and custom text, and adds
        /// text-file metadata and then folder metadata. It returns the stored song, or null if
        /// AddSong gave none.
        /// </summary>
        public Song AddSongToDatabase(Song song, TextDocument doc, GroupAddList listToAdd)
        {
            GroupAddList list = new GroupAddList();
            list.Add(this._groups);
            if (listToAdd != null)
                list.Add(listToAdd);
            // These overwrite whatever the song already held, so every song in a batch gets the
            // same keywords and custom text.
            song.Keywords = this._keywords;
            song.Custom = this._custom;
            song.Custom2 = this._custom2;
            if (list == null)
                list = new GroupAddList();
            if (song.IsText() && TextConfig.UseFieldsForSongs)
                ApplyTextFields(this._app.Ldm, song, doc, list);
            // Folder metadata is applied last, so it can add to or replace values from the text
            // fields and the dialog.
            if (this._populateMeta)
                this.PopulateListFromDirs(list, this._currentImportDir, this._currentDepth, song);
            Song song1 = ((DatabaseManager)this._app.Ldm).AddSong(list.Albums, list.Artists, list.Genres, list.SourceTypes, list.Composers, list.CustomGroups, song.Files, song.AudioFiles, song.Pages, list.Keys, list.Signatures, list.Years, list.Collections, song);
            // Only a song that was actually added is recorded as recent and placed into setlists.
            // Setlists are attached after the song exists, not through AddSong.
            if (song1 != null)
            {
                this._app.Ldm.AddRecentObjectToDB(new RecentEntry(-1, song1));
                foreach (Setlist setlist in list.Setlists)
                    ((DatabaseManager)this._app.Ldm).AddSongToGroup((SongGroup)setlist, song1);
            }
            return song1;
        }

        /// <summary>
        /// A text song takes its title, structure, capo, tempos and duration from its ChordPro
        /// metadata, and the groups it names go into list. The main window's import does the same.
        /// </summary>
        public static void ApplyTextFields(LibraryDataManager ldm, Song song, TextDocument doc, GroupAddList list)
        {
            // Expects the song to have at least one file; that first file receives the text
            // display settings.
            SongFile songFile = song.Files[0];
            ChordProDocument chordProDocument = doc as ChordProDocument;
            // Runs for any text document. The steps below apply only to ChordPro documents.
            ChordProDocument.AddMetadata((DocumentSettings)doc.Settings, ldm, song, list, songFile);
            if (chordProDocument != null)
            {
                ChordProSettings chordProSettings = chordProDocument.GetChordProSettings();
                if (((DocumentSettings)chordProSettings).Titles.Count > 0)
                {
                    // Uses the first non-empty title and ignores later ones; if every title is
                    // empty, the song keeps its title.
                    foreach (string title in ((DocumentSettings)chordProSettings).Titles)
                    {
                        if (title.Length > 0)
                        {
                            song.Title = title;
                            break;
                        }
                    }
                }
                TextDisplaySettings textDisplaySettings = songFile.TextDisplaySettings;
                if (chordProSettings.Structure != null)
                    textDisplaySettings.Structure = chordProSettings.Structure;
                // Negative capo or duration values are treated as unset and leave the song's
                // values unchanged.
                if (chordProSettings.Capo >= 0)
                    textDisplaySettings.Capo = chordProSettings.Capo;
                if (chordProSettings.Tempos.Count > 0)
                {
                    // Document tempos replace the song's tempos rather than being added to them.
                    song.Tempos.Clear();
                    song.Tempos.AddRange((IEnumerable<int>)chordProSettings.Tempos);
                }
                if (chordProSettings.Duration >= 0)
                    song.Duration = chordProSettings.Duration;
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e) => this.Cancel();

        /// <summary>
        /// Setting the cancel flag lets a running import stop at its next check. Every option is
        /// then read back from the controls and saved; this commit is the only place the preference
        /// document is written, so LastPath changes from browsing or dropping persist only here.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            this._cancelled = true;
            this._recursiveScan = this.cbScanSubs.IsChecked == true;
            this._avoidDuplicates = this.cbAvoidDuplicate.IsChecked == true;
            this._autoCrop = this.cbAutoCrop.IsChecked == true;
            this._updateOnMatch = this.cbUpdateSongs.IsChecked == true;
            this._titleType = this.cbTitle.SelectedIndex;
            this._fileFilter = this.tbFilter.Text;
            this._populateMeta = this.cbPopulateMeta.IsChecked == true;
            this._doc.PutValue<string>("LastPath", this._lastPath);
            this._doc.PutValue<bool>("ScanSubDirs", this._recursiveScan);
            this._doc.PutValue<bool>("AvoidDuplicates", this._avoidDuplicates);
            this._doc.PutValue<int>("TitleType", this._titleType);
            this._doc.PutValue<bool>("AutoCrop", this._autoCrop);
            this._doc.PutValue<bool>("UpdateSongs", this._updateOnMatch);
            this._doc.PutValue<string>("FileFilter", this._fileFilter);
            this._doc.PutValue<bool>("PopulateMeta", this._populateMeta);
            this._doc.PutValue<string>("MetaDirFormat", this._formatStr);
            this._doc.PutValue<bool>("ApplyFormatToEnd", this._applyFormatToEnd);
            this._doc.Commit();
        }

        /// <summary>
        /// Applies the loaded options to the controls, including the auto-crop and update
        /// checkboxes that the constructor does not set. A non-empty custom group name replaces the
        /// label text.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (LibraryConfig.CustomGroupName.Length > 0)
                this.lblCustomGroup.Text = LibraryConfig.CustomGroupName + ":";
            this.cbTitle.SelectedIndex = this._titleType;
            this.cbScanSubs.IsChecked = this._recursiveScan;
            this.cbAvoidDuplicate.IsChecked = this._avoidDuplicates;
            this.cbUpdateSongs.IsChecked = this._updateOnMatch;
            this.cbAutoCrop.IsChecked = this._autoCrop;
            this.tbFilter.Text = this._fileFilter;
        }

        /// <summary>
        /// Lists each group's display text, taken from ToString, in the same order as the input
        /// list.
        /// </summary>
        protected List<string> CreateList<T>(List<T> list) where T : SelbeVel.SongGroup
        {
            List<string> names = new List<string>();
            foreach (T obj in list)
                names.Add(obj.ToString());
            return names;
        }

        /// <summary>
        /// Marks the input handled, which discards the keystroke, when it consists only of
        /// characters in the blocked set.
        /// </summary>
        private void tbFilter_PreviewTextInput(object sender, TextCompositionEventArgs e) => e.Handled = this._illegalFilterChars.IsMatch(e.Text);

        public bool CollectionsChanged => this._collectionsChanged;

        public bool AllowDragStart(UIElement element) => true;

        public DragDropEffects OnDragStarted(UIElement element, object data) => DragDropEffects.None;

        public void OnDragOver(UIElement element, Point pos)
        {
        }

        /// <summary>
        /// Only the first dropped item is used, and a dropped file stands for its containing
        /// folder. The path is not checked to be a folder before the OK button is enabled.
        /// </summary>
        public void OnDrop(UIElement element, object data)
        {
            string[] paths = (string[])data;
            if (paths == null || paths.Length == 0)
                return;
            string str = paths[0];
            if (System.IO.File.Exists(str))
                str = Path.GetDirectoryName(str);
            this._dir = str;
            this.btnOK.IsEnabled = true;
            this.textBlock1.Text = this._dir;
            this._lastPath = this._dir;
            this._doc.PutValue<string>("LastPath", this._lastPath);
        }

        /// <summary>
        /// Folder metadata needs subfolders, so turning recursive scanning off disables the
        /// metadata checkbox and the format box.
        /// </summary>
        private void cbScanSubs_Checked(object sender, RoutedEventArgs e)
        {
            this._recursiveScan = this.cbScanSubs.IsChecked == true;
            this.cbPopulateMeta.IsEnabled = this._recursiveScan;
            this.tbFormat.IsEnabled = this._recursiveScan && this.cbPopulateMeta.IsChecked == true;
        }

        /// <summary>
        /// The format box is editable only while both recursive scanning and metadata population
        /// are on.
        /// </summary>
        private void cbPopulateMeta_Checked(object sender, RoutedEventArgs e) => this.tbFormat.IsEnabled = this._recursiveScan && this.cbPopulateMeta.IsChecked == true;

        /// <summary>
        /// Opens the format editor. When the editor's callback runs, it replaces the fields and the
        /// apply-to-end choice, then rewrites _formatStr in "/" form.
        /// </summary>
        private void tbFormat_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            MetadataFormatDialog metadataFormatDialog = new MetadataFormatDialog((Action<List<MetadataFormatField>, bool>)((list, applyToEnd) =>
            {
                this._formatFields = list;
                this._applyFormatToEnd = applyToEnd;
                this.RefreshMetaDirFormat(true);
            }), this._formatFields, this._applyFormatToEnd);
            metadataFormatDialog.Owner = this;
            metadataFormatDialog.ShowDialog();
        }

        /// <summary>
        /// Removes every character in the blocked set from the filter text, including text that
        /// arrived by paste.
        /// </summary>
        private void tbFilter_TextChanged(object sender, TextChangedEventArgs e) => this.tbFilter.Text = this._illegalCharRegex.Replace(this.tbFilter.Text, "");

        /// <summary>
        /// Hands the tablet's stored paths, in order, to the current song's audio files that are
        /// not yet marked as from the tablet, then wakes the worker waiting in StartImport. The
        /// list needs at least one path per such file.
        /// </summary>
        public void OnTrackPaths(List<string> paths)
        {
            int pathIndex = 0;
            foreach (AudioFile audioFile in this._songWithAudio.AudioFiles)
            {
                if (!audioFile.IsFromTablet)
                {
                    audioFile.IsFromTablet = true;
                    audioFile.TransferComplete = true;
                    audioFile.AndroidPath = paths[pathIndex++];
                }
            }
            this._audioWaitEvent.Set();
        }

        /// <summary>
        /// Progress callbacks from the importer. They go through SetText, so they are safe to call
        /// from the worker thread.
        /// </summary>
        public void UpdateProgress(string fileName, int totalSum) => this.SetText("Adding Song #" + totalSum.ToString() + " - " + fileName);

        public void UpdateMsfProgress(string message) => this.SetText(message);

        public void OnCropping(string fileName, int totalSum) => this.SetText("Cropping Song #" + totalSum.ToString() + " - " + fileName);

        /// <summary>
        /// Same effect as the dialog's own Cancel and likewise changes controls. It is called
        /// through the importer's listener interface.
        /// </summary>
        void FileImporter.FileImportListener.Cancel()
        {
            this._cancelled = true;
            this.tbProgress.Text = "Cancelling batch import...";
            this.btnCancel.IsEnabled = false;
            this.btnOK.IsEnabled = true;
        }

        /// <summary>
        /// Reports the shared cancel flag, which the dialog's Cancel, the listener Cancel and
        /// Window_Closing all set.
        /// </summary>
        public bool IsCanceled() => this._cancelled;

        /// <summary>
        /// Returns the dialog-wide groups built in btnOK_Click, the same ones AddSongToDatabase
        /// merges into every song.
        /// </summary>
        public GroupAddList GetGroupList() => this._groups;
    }
}
