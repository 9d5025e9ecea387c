using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using SelbeVel;
using Utility;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// The Companion's main window: the library list and the group tabs, the menus, and the end
    /// of the connection that the tablet's events reach (through ConnectionHandler). Connection
    /// callbacks arrive on the connector's threads and are moved to the UI thread here.
    /// </summary>
    public partial class MainWindow : Window, TaskProgress.TaskManager, DatabaseManager.ProgressListener, FileImporter.FileImportListener
    {
        // SongEditorDialog tabs, as GroupControl numbers them.
        private const int FilesTabIndex = 0;
        private const int DataTabIndex = 1;
        private const int SelectDefaultGroup = -1;

        private ConnectionHandler _connectionHandler;
        private TabletConnection _tabletConnection;
        private TabManager _tabManager;
        private SwapFileManager _swapFileManager;

        /// <summary>
        /// The rows of the library list, one per song of the loaded library.
        /// </summary>
        private ObservableCollection<SongWrapper> _librarySongs = new ObservableCollection<SongWrapper>();
        private string _sortColumn = "Title";
        private ListSortDirection _sortDirection = ListSortDirection.Ascending;

        /// <summary>
        /// TabManager.Initialize runs once, on the first library load; later loads refresh the tabs.
        /// </summary>
        private bool _tabsInitialized;
        private bool _libraryLoaded;
        private string _tabletName;

        /// <summary>
        /// Set while BackupDialog is open; the backup callbacks arrive on the listen thread.
        /// </summary>
        private volatile BackupDialog _backupDialog;

        /// <summary>
        /// The tablet's music library; null until it is requested and has arrived.
        /// </summary>
        private volatile List<MusicLibraryEntry> _musicEntries;

        // The running "Import files" task.
        private volatile bool _importRunning;
        private volatile bool _importCancelled;
        private GroupAddList _importGroups;

        public MainWindow()
        {
            InitializeComponent();

            // Library code uses this window as dialog owner and dispatcher, the connector included,
            // so it is set before the connection exists.
            WindowManager.ApplicationWindow = this;

            libraryList.ItemsSource = _librarySongs;
            ViewUtils.MainListView = libraryList;
            ViewUtils.SetupListView(libraryList, true);
            Sort();

            SetText("Waiting for a tablet...");

            // Order matters: the tablet list, the tabs and the swap manager all use the handler.
            // In Wi-Fi mode the handler starts listening for tablets at once; in USB mode it
            // connects through adb.
            _connectionHandler = new ConnectionHandler(this, Settings._broadcastPort, Settings._sendPort, Settings._recvPort);
            _tabletConnection = new TabletConnection(_connectionHandler, this);
            _tabManager = new TabManager(tabControl);
        }

        #region Connection

        /// <summary>
        /// A tablet's broadcast arrived (UDP thread). isPaid is the broadcast's connection id; only
        /// 1 marks the paid app. With auto-connect on, the first tablet heard is connected to;
        /// otherwise it is listed in the tablet window for the user to choose.
        /// </summary>
        public void OnTabletFound(int isPaid, string name, IPEndPoint endPoint)
        {
            // Broadcasts may arrive while this window is still being built.
            ConnectionHandler handler = _connectionHandler;
            TabletConnection tabletConnection = _tabletConnection;
            if (handler == null || tabletConnection == null)
                return;

            if (Settings._autoConnect)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (handler.IsConnected || handler.Connecting)
                        return;
                    SetText("Connecting to Tablet...");
                    ConnectToTablet(isPaid == 1, name, endPoint);
                }));
                return;
            }

            tabletConnection.AddTablet(isPaid, name, endPoint);
        }

        /// <summary>
        /// Connects to the tablet the user chose. The connector always uses the send port, whatever
        /// the endpoint's port. Whether the tablet runs the paid app is reported again by the
        /// tablet once connected (CoreConfig.IsPaid).
        /// </summary>
        public void ConnectToTablet(bool isPaid, string name, IPEndPoint ip)
        {
            _tabletName = name;
            _connectionHandler.ConnectToTablet(ip);
        }

        /// <summary>
        /// Only reached on a manual connection, which has no broadcast name: the tablet's product
        /// name is shown instead. The connector passes whether a backup exists as the first
        /// argument.
        /// </summary>
        public void OnSettingsReported(bool isPaid, string tabletName)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (string.IsNullOrEmpty(_tabletName))
                    _tabletName = tabletName;
                SetText("Connected to " + _tabletName);
            }));
        }

        /// <summary>
        /// The tablet's database has been written to DatabaseManager.GetDatabasePath() (listen
        /// thread). It is loaded on a worker thread; LoadingFinished shows it.
        /// </summary>
        public void OnDatabaseCopied()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                SetProgressText("Loading library...");
                MobileSheetsCommonApp.Instance.LoadDatabase(this);
            }));
        }

        /// <summary>
        /// Raised on every disconnect, from any thread: the library list and the tabs are cleared.
        /// </summary>
        public void OnDisconnect()
        {
            // An empty list ends SelectMusicDialog's wait for a library that will not come; the
            // next library load sets it back to null.
            _musicEntries = new List<MusicLibraryEntry>();

            Dispatcher.BeginInvoke(new Action(() =>
            {
                _libraryLoaded = false;
                _tabletName = null;
                ClearLibraryList();
                if (_tabsInitialized)
                {
                    foreach (TabInfo info in _tabManager.Tabs)
                    {
                        if (info.Tab != null)
                            info.Tab.OnDisconnect();
                    }
                }
                SetText("Disconnected from tablet");
                SetProgressText("");
            }));
        }

        /// <summary>
        /// Follows OnDisconnect when the connection broke. In USB mode the connector's USB start
        /// (adb, the device check, the loopback connect) runs again.
        /// </summary>
        public void OnConnectionLost()
        {
            SetText("Connection to tablet lost");
            if (Settings._syncMode == Settings.ConnectionType.USB)
                _connectionHandler.Connector.StartConnection();
        }

        /// <summary>
        /// The status line; may be called from any thread.
        /// </summary>
        public void SetText(string text)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action<string>(SetText), text);
                return;
            }
            tbStatus.Text = text;
        }

        /// <summary>
        /// The progress text beside the status; may be called from any thread.
        /// </summary>
        public void SetProgressText(string text)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action<string>(SetProgressText), text);
                return;
            }
            tbProgress.Text = text;
        }

        public LibraryDataManager LDM
        {
            get { return MobileSheetsCommonApp.Instance.Ldm; }
        }

        private bool IsLibraryReady
        {
            get { return _libraryLoaded && _connectionHandler.IsConnected; }
        }

        #endregion

        #region Library loading (DatabaseManager.ProgressListener)

        void DatabaseManager.ProgressListener.CreateStarted()
        {
            SetProgressText("Creating library database...");
        }

        void DatabaseManager.ProgressListener.CreateFinished(bool successful)
        {
            if (!successful)
                SetProgressText("Unable to create the library database");
        }

        void DatabaseManager.ProgressListener.UpgradeStarted()
        {
            SetProgressText("Upgrading library database...");
        }

        void DatabaseManager.ProgressListener.UpgradeFinished(bool successful)
        {
            if (!successful)
                SetProgressText("Unable to upgrade the library database");
        }

        void DatabaseManager.ProgressListener.LoadingSongs()
        {
            SetProgressText("Loading songs...");
        }

        /// <summary>
        /// Raised on the loading thread.
        /// </summary>
        void DatabaseManager.ProgressListener.LoadingFinished()
        {
            Dispatcher.BeginInvoke(new Action(OnLibraryLoaded));
        }

        private void OnLibraryLoaded()
        {
            LibraryDataManager ldm = MobileSheetsCommonApp.Instance.Ldm;

            // From here on every change to the library is queued as a command for the tablet
            // (SendCachedCommands sends them). Nothing else turns this on.
            ldm.CacheCommands = true;

            // The swap manager keeps the library it is given, so it is made for each library.
            _swapFileManager = new SwapFileManager(this, _connectionHandler, ldm);
            _musicEntries = null;

            FillLibraryList();

            // The tablet's settings may have renamed the custom group column.
            ViewUtils.OnConfigRead();

            if (!_tabsInitialized)
            {
                _tabManager.Initialize(this, _connectionHandler);
                _tabsInitialized = true;
            }
            else
            {
                foreach (TabInfo info in _tabManager.Tabs)
                {
                    if (info.Tab != null)
                        info.Tab.FilterManager.Ldm = ldm;
                }
                _tabManager.PopulateTabControl();
                RefreshEditors(this, SelectDefaultGroup);
            }

            _libraryLoaded = true;
            SetText("Connected to " + (string.IsNullOrEmpty(_tabletName) ? "tablet" : _tabletName));
            SetProgressText("");
        }

        /// <summary>
        /// Fills the library list with every song of the loaded library.
        /// </summary>
        private void FillLibraryList()
        {
            ClearLibraryList();
            LibraryDataManager ldm = LDM;
            if (ldm == null)
                return;

            // Detached while filling, so the list is reset once instead of once per song.
            libraryList.ItemsSource = null;
            foreach (Song song in new List<Song>(ldm.Songs))
            {
                _librarySongs.Add(new SongWrapper(song));
            }
            libraryList.ItemsSource = _librarySongs;
            Sort();
        }

        private void ClearLibraryList()
        {
            foreach (SongWrapper wrapper in _librarySongs)
            {
                wrapper.Dispose();
            }
            _librarySongs.Clear();
        }

        #endregion

        #region Views

        /// <summary>
        /// Rebuilds every group tab after songs or groups changed: their groups (the selected group
        /// stays selected) and their library lists. source is the window that asks; the callers
        /// pass SelectDefaultGroup (-1) as groupToSelect, which keeps each tab's selection.
        /// </summary>
        public void RefreshEditors(Window source, int groupToSelect)
        {
            if (!_tabsInitialized)
                return;

            foreach (TabInfo info in _tabManager.Tabs)
            {
                if (info.Tab != null)
                {
                    info.Tab.RefreshGroups();
                    info.Tab.FilterList();
                }
            }
        }

        /// <summary>
        /// Applies the current sort (column and direction) to the library list again, e.g. after a
        /// song's title changed.
        /// </summary>
        public void Sort()
        {
            ListCollectionView view = (ListCollectionView)CollectionViewSource.GetDefaultView(_librarySongs);
            view.CustomSort = new ListSorter(_sortColumn, _sortDirection);
        }

        private void libraryList_HeaderClick(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader header = e.OriginalSource as GridViewColumnHeader;
            if (header == null || header.Role == GridViewColumnHeaderRole.Padding)
                return;

            // A new column starts ascending; the same column again flips the direction.
            string column = header.Column.Header as string;
            _sortDirection = column == _sortColumn && _sortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
            _sortColumn = column;
            Sort();
        }

        /// <summary>
        /// Sorts SongWrapper rows by a column of the song lists. sortBy is the column's header text
        /// (ViewUtils.ColumnData.Name); the row property it shows (ColumnData.Property) gives the
        /// value. Dates and durations sort by their values, not their text; equal values, and
        /// columns without a row property, keep the title order.
        /// </summary>
        public class ListSorter : System.Collections.IComparer
        {
            private string _property = "Title";
            private PropertyInfo _propertyInfo;
            private ListSortDirection _direction;

            public ListSorter(string sortBy, ListSortDirection direction)
            {
                _direction = direction;
                foreach (ViewUtils.ColumnData data in ViewUtils.ColumnMap.Values)
                {
                    if (data.Name == sortBy)
                    {
                        _property = data.Property;
                        break;
                    }
                }
                _propertyInfo = typeof(SongWrapper).GetProperty(_property);
            }

            public int Compare(object x, object y)
            {
                SongWrapper a = x as SongWrapper;
                SongWrapper b = y as SongWrapper;
                if (a == null || b == null)
                    return a == b ? 0 : (a == null ? -1 : 1);

                int result = CompareValues(a, b);
                if (result == 0)
                    result = a.CompareTo(b);
                return _direction == ListSortDirection.Ascending ? result : -result;
            }

            private int CompareValues(SongWrapper a, SongWrapper b)
            {
                switch (_property)
                {
                    case "DateCreatedStr":
                        return a.Song.DateCreated.CompareTo(b.Song.DateCreated);
                    case "LastModifiedStr":
                        return a.Song.LastModified.CompareTo(b.Song.LastModified);
                    case "DurationStr":
                        return a.Song.Duration.CompareTo(b.Song.Duration);
                }

                // Title, and any column the rows have no property for, use the song's own order
                // (its sortable title).
                if (_property == "Title" || _propertyInfo == null)
                    return a.CompareTo(b);

                object va = _propertyInfo.GetValue(a);
                object vb = _propertyInfo.GetValue(b);
                if (va is string || vb is string)
                    return string.Compare(va as string ?? "", vb as string ?? "", StringComparison.CurrentCultureIgnoreCase);
                if (va == null || vb == null)
                    return va == vb ? 0 : (va == null ? -1 : 1);
                IComparable comparable = va as IComparable;
                return comparable != null ? comparable.CompareTo(vb) : 0;
            }
        }

        /// <summary>
        /// The free version's limit, the one FileImporter applies: without the paid app a library
        /// holds at most 8 songs. When it is reached the user is told and true is returned.
        /// </summary>
        public static bool IsAtSongLimit()
        {
            LibraryDataManager ldm = MobileSheetsCommonApp.Instance.Ldm;
            if (!CoreConfig.IsPaid && ldm != null && ldm.Songs.Count >= 8)
            {
                MessageBox.Show(WindowManager.ApplicationWindow, SelbeVel.Properties.Resources.FreeSongLimitReached, "Song Limit Reached", MessageBoxButton.OK, MessageBoxImage.Information);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Shows a task's progress beside the status (called on the UI thread).
        /// </summary>
        void TaskProgress.TaskManager.OnTaskProgress(TaskProgress task)
        {
            if (task.IsFinished || (task.TotalSteps > 0 && task.Progress >= task.TotalSteps))
                tbProgress.Text = "";
            else if (task.TotalSteps > 1)
                tbProgress.Text = task.DisplayedText + " (" + task.Progress + "/" + task.TotalSteps + ")";
            else
                tbProgress.Text = task.DisplayedText;
        }

        #endregion

        #region Backup callbacks (listen thread)

        public void OnBackupTransferred()
        {
            BackupDialog dialog = _backupDialog;
            if (dialog != null)
                dialog.OnBackupTransferred();
        }

        /// <summary>
        /// path and title are both null for the database file.
        /// </summary>
        public void OnBackupNewFile(string path, string title, int totalBytes)
        {
            BackupDialog dialog = _backupDialog;
            if (dialog != null)
                dialog.OnBackupNewFile(path, title, totalBytes);
        }

        /// <summary>
        /// Every byte of the backup passes through here; BackupDialog writes it to the file on
        /// this thread.
        /// </summary>
        public void OnBackupProgress(int kbRemaining, byte[] buf, int offset, int len)
        {
            BackupDialog dialog = _backupDialog;
            if (dialog != null)
                dialog.OnBackupProgress(kbRemaining, buf, offset, len);
        }

        public void OnBackupProgress(double percent)
        {
            BackupDialog dialog = _backupDialog;
            if (dialog != null)
                dialog.OnBackupProgress(percent);
        }

        public bool OnBackupNeedAudio()
        {
            BackupDialog dialog = _backupDialog;
            return dialog != null && dialog.NeedAudio;
        }

        public void OnBackupFailed()
        {
            BackupDialog dialog = _backupDialog;
            if (dialog != null)
                dialog.OnBackupFailed();
        }

        #endregion

        #region Music library (SelectMusicDialog)

        /// <summary>
        /// The tablet's music library; null until it has arrived.
        /// </summary>
        public List<MusicLibraryEntry> MusicEntries
        {
            get { return _musicEntries; }
        }

        /// <summary>
        /// Asks the tablet for its music library; OnMusicLibraryTransferred receives it.
        /// </summary>
        public void InitializeMusicLibrary()
        {
            if (!_connectionHandler.IsConnected)
            {
                // Nothing would answer, so SelectMusicDialog gets an empty library.
                _musicEntries = new List<MusicLibraryEntry>();
                return;
            }
            _connectionHandler.RequestMusicLibrary();
        }

        public void OnMusicLibraryTransferred(List<MusicLibraryEntry> libraryList)
        {
            _musicEntries = libraryList;
        }

        #endregion

        #region File menu

        /// <summary>
        /// Enables the entries that need a connection or a library.
        /// </summary>
        private void fileMenu_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            bool connected = _connectionHandler.IsConnected;
            miManualConnect.IsEnabled = !connected && !_connectionHandler.Connecting;
            miUsbMode.IsChecked = Settings._syncMode == Settings.ConnectionType.USB;
            miUsbMode.IsEnabled = connected || !_connectionHandler.Connecting;
            miImportFiles.IsEnabled = IsLibraryReady && !_importRunning;
            miBatchImport.IsEnabled = IsLibraryReady;
            miBackup.IsEnabled = connected;
            miRestore.IsEnabled = connected;
            miGenerateSongList.IsEnabled = LDM != null;
        }

        private void miManualConnect_Click(object sender, RoutedEventArgs e)
        {
            ManualConnectDialog dialog = new ManualConnectDialog(Settings._manualTabletIP.Address.GetAddressBytes());
            dialog.Owner = this;
            if (dialog.ShowDialog() != true)
                return;

            Settings._manualTabletIP = new IPEndPoint(new IPAddress(dialog.IPAddress), Settings._sendPort);

            // Remembered as the next manual connection's address (App reads it at start).
            PreferenceDocument doc = new PreferenceDocument(App.CONNECTION_PREFS);
            if (doc.Open(true))
            {
                doc.PutValue<string>(App.MANUAL_IP_KEY, Settings._manualTabletIP.Address.ToString());
                doc.Commit();
            }

            // The tablet's name arrives with its settings (OnSettingsReported).
            _tabletName = null;
            SetText("Connecting to Tablet...");
            _connectionHandler.ManualConnect(Settings._manualTabletIP);
        }

        /// <summary>
        /// Switches between Wi-Fi and USB: the current mode ends as on closing, the chosen one is
        /// saved for the next start (App reads it) and started as the connector starts it.
        /// </summary>
        private void miUsbMode_Click(object sender, RoutedEventArgs e)
        {
            CloseConnection();
            Settings._syncMode = miUsbMode.IsChecked ? Settings.ConnectionType.USB : Settings.ConnectionType.Wifi;
            PreferenceDocument doc = new PreferenceDocument(App.CONNECTION_PREFS);
            if (doc.Open(true))
            {
                doc.PutValue<int>(App.CONNECTION_TYPE_KEY, (int)Settings._syncMode);
                doc.Commit();
            }

            _connectionHandler.Connector.StartConnection();
        }

        /// <summary>
        /// Imports files the user picks: ImportDialog collects the options, then a FileImporter
        /// imports them on a worker thread with this window as its listener and sends the new
        /// songs to the tablet.
        /// </summary>
        private void miImportFiles_Click(object sender, RoutedEventArgs e)
        {
            if (IsAtSongLimit())
                return;

            OpenFileDialog fileDialog = new OpenFileDialog();
            fileDialog.Multiselect = true;
            fileDialog.Title = "Select the Files to Import";
            if (fileDialog.ShowDialog(this) != true)
                return;

            ImportDialog dialog = new ImportDialog(new List<string>(fileDialog.FileNames), _connectionHandler);
            dialog.Owner = this;
            if (dialog.ShowDialog() != true)
                return;

            _importGroups = dialog.Groups;
            _importCancelled = false;
            _importRunning = true;

            List<string> paths = dialog.Paths;
            int titleType = dialog.TitleType;
            bool autoCrop = dialog.AutoCrop;
            bool avoidDuplicates = dialog.DuplicateBehavior == ImportDialog.DUPLICATE_BEHAVIOR_IGNORE;
            new Thread(() => ImportFiles(paths, titleType, autoCrop, avoidDuplicates)).Start();
        }

        private void ImportFiles(List<string> paths, int titleType, bool autoCrop, bool avoidDuplicates)
        {
            FileImporter importer = null;
            try
            {
                importer = new FileImporter(this, titleType, autoCrop, _connectionHandler, Dispatcher);
                importer.AvoidDuplicates = avoidDuplicates;
                importer.Initialize();
                importer.StartImport();

                FileImporter.ImportDataHolder holder = new FileImporter.ImportDataHolder();
                bool completed = true;
                // SwapOrCreateDialog's choice (0 create new, 1 replace, 2 skip), kept for the
                // remaining files once Apply to all is ticked.
                int swapAction = 0;
                bool swapAutoCrop = false;
                bool swapApplyToAll = false;
                foreach (string path in paths)
                {
                    if (_importCancelled)
                    {
                        completed = false;
                        break;
                    }
                    // MobileSheets export (.msf) and setlist (.mss) files have their own importers,
                    // which count and report a bad file themselves.
                    string extension = Path.GetExtension(path).ToLowerInvariant();
                    if (extension == ".msf")
                        importer.ImportMobileSheetsFile(path, _importGroups);
                    else if (extension == ".mss")
                        importer.ImportMssFile(path);
                    else
                    {
                        // A file whose title is an existing song's may replace that song's file.
                        string name = Path.GetFileName(path);
                        Song match = LDM.FindSongByTitle(importer.GetTitleForFile(name));
                        if (match != null && !swapApplyToAll)
                        {
                            Dispatcher.Invoke(() =>
                            {
                                SwapOrCreateDialog dialog = new SwapOrCreateDialog(name);
                                dialog.Owner = this;
                                // Cancel stops the import, as the importer's own prompts do.
                                if (dialog.ShowDialog() != true)
                                    _importCancelled = true;
                                swapAction = dialog.SelectedAction;
                                swapAutoCrop = dialog.AutoCrop;
                                swapApplyToAll = dialog.ApplyToAll;
                            });
                            if (_importCancelled)
                            {
                                completed = false;
                                break;
                            }
                        }
                        if (match != null && swapAction == 1)
                            Dispatcher.Invoke(() => _swapFileManager.StartSwap(match, 0, path, swapAutoCrop));
                        // False stops the import, e.g. at the free version's song limit.
                        else if ((match == null || swapAction == 0) && !importer.ImportFile(new SelbeVel.File(path), holder, null))
                        {
                            completed = false;
                            break;
                        }
                    }
                }
                // Images are queued until the next file, so the last ones are added here.
                if (completed)
                    importer.EndOfDirectory(holder);

                if (!_importCancelled)
                {
                    SetProgressText("Sending files to tablet...");
                    importer.EndImport();
                }
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() => MessageBox.Show(this, "Unrecoverable error encountered during import: " + ex.ToString(), "Import Failed", MessageBoxButton.OK, MessageBoxImage.Exclamation));
            }
            Dispatcher.BeginInvoke(new Action(() => OnImportFinished(importer)));
        }

        private void OnImportFinished(FileImporter importer)
        {
            _importRunning = false;
            SetProgressText("");
            if (importer != null && importer.StatusBuffer != null && !_importCancelled)
            {
                importer.StatusBuffer.AppendLine().Append("Successfully imported ").Append(importer.FileCount - importer.ErrorCount).Append(" of ").Append(importer.FileCount).Append(" files").AppendLine();
                ImportResultsDialog results = new ImportResultsDialog(importer.StatusBuffer.ToString());
                results.Owner = this;
                results.ShowDialog();
            }
            FillLibraryList();
            RefreshEditors(this, SelectDefaultGroup);
        }

        void FileImporter.FileImportListener.UpdateProgress(string fileName, int totalSum)
        {
            SetProgressText("Adding Song #" + totalSum + " - " + fileName);
        }

        void FileImporter.FileImportListener.UpdateMsfProgress(string message)
        {
            SetProgressText(message);
        }

        void FileImporter.FileImportListener.OnCropping(string fileName, int totalSum)
        {
            SetProgressText("Cropping Song #" + totalSum + " - " + fileName);
        }

        /// <summary>
        /// Adds an imported song with the groups chosen in ImportDialog and those the importer
        /// found (import thread). A text song takes its fields from its ChordPro metadata when the
        /// text settings say so.
        /// </summary>
        Song FileImporter.FileImportListener.AddSongToDatabase(Song song, TextDocument doc, GroupAddList listToAdd)
        {
            MobileSheetsCommonApp app = MobileSheetsCommonApp.Instance;
            GroupAddList list = new GroupAddList();
            if (_importGroups != null)
                list.Add(_importGroups);
            if (listToAdd != null)
                list.Add(listToAdd);

            if (doc != null && song.IsText() && TextConfig.UseFieldsForSongs)
                BatchImportDialog.ApplyTextFields(app.Ldm, song, doc, list);

            Song added = app.Ldm.AddSong(list.Albums, list.Artists, list.Genres, list.SourceTypes, list.Composers, list.CustomGroups, song.Files, song.AudioFiles, song.Pages, list.Keys, list.Signatures, list.Years, list.Collections, song);
            if (added != null)
            {
                app.Ldm.AddRecentObjectToDB(new RecentEntry(-1, added));
                // Setlists are linked one by one once the song exists.
                foreach (Setlist setlist in list.Setlists)
                    app.Ldm.AddSongToGroup(setlist, added);
            }
            return added;
        }

        void FileImporter.FileImportListener.Cancel()
        {
            _importCancelled = true;
        }

        bool FileImporter.FileImportListener.IsCanceled()
        {
            return _importCancelled;
        }

        GroupAddList FileImporter.FileImportListener.GetGroupList()
        {
            return _importGroups;
        }

        private void miBatchImport_Click(object sender, RoutedEventArgs e)
        {
            BatchImportDialog dialog = new BatchImportDialog(LDM, _connectionHandler);
            dialog.Owner = this;
            if (dialog.ShowDialog() == true)
            {
                FillLibraryList();
                RefreshEditors(this, SelectDefaultGroup);
            }
        }

        private void miBackup_Click(object sender, RoutedEventArgs e)
        {
            // The backup callbacks reach the dialog while it is open.
            _backupDialog = new BackupDialog(_connectionHandler, this);
            _backupDialog.Owner = this;
            _backupDialog.ShowDialog();
            _backupDialog = null;
        }

        private void miRestore_Click(object sender, RoutedEventArgs e)
        {
            RestoreDialog dialog = new RestoreDialog(_connectionHandler, this);
            dialog.Owner = this;
            dialog.ShowDialog();
        }

        /// <summary>
        /// Extracts the song files of a backup (.msb) into a folder, without a tablet: BackupReader
        /// finds the songs and their records on a worker thread, then ExtractProgress writes them.
        /// </summary>
        private void miExtract_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileDialog = new OpenFileDialog();
            fileDialog.DefaultExt = "msb";
            fileDialog.Filter = "MobileSheets Backup (*.msb)|*.msb";
            fileDialog.Title = "Select the Backup to Extract Songs From";
            if (fileDialog.ShowDialog(this) != true)
                return;

            OpenFolderDialog folderDialog = new OpenFolderDialog();
            folderDialog.Title = "Select the Folder to Extract the Songs To";
            if (folderDialog.ShowDialog(this) != true)
                return;

            string backupPath = fileDialog.FileName;
            string outputDir = folderDialog.FolderName;
            SetProgressText("Reading backup...");
            new Thread(() =>
            {
                FileStream stream = null;
                bool read = false;
                List<Song> songs = new List<Song>();
                Dictionary<Song, long> offsets = new Dictionary<Song, long>();
                Dictionary<string, long> fileOffsets = new Dictionary<string, long>();
                try
                {
                    stream = new FileStream(backupPath, FileMode.Open, FileAccess.Read);
                    read = BackupReader.Read(stream, songs, offsets, fileOffsets);
                }
                catch (Exception)
                {
                }
                Dispatcher.BeginInvoke(new Action(() => ExtractSongs(stream, read, songs, offsets, fileOffsets, outputDir)));
            }).Start();
        }

        private void ExtractSongs(FileStream stream, bool read, List<Song> songs, Dictionary<Song, long> offsets, Dictionary<string, long> fileOffsets, string outputDir)
        {
            SetProgressText("");
            if (!read)
            {
                if (stream != null)
                    stream.Close();
                MessageBox.Show(this, "The backup file could not be read.", "Extraction Failed", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // BackupReader leaves no audio files on the songs when the backup holds no audio.
            ExtractProgress dialog = new ExtractProgress(stream, songs, offsets, fileOffsets, outputDir, true);
            dialog.Owner = this;
            dialog.ShowDialog();
            stream.Close();
        }

        private void miGenerateSongList_Click(object sender, RoutedEventArgs e)
        {
            GenerateSongListDialog dialog = new GenerateSongListDialog(LDM);
            dialog.Owner = this;
            dialog.ShowDialog();
        }

        #endregion

        #region Library list menu

        private void libraryList_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            bool ready = IsLibraryReady;
            int selected = libraryList.SelectedItems.Count;
            miNewSong.IsEnabled = ready;
            miEditSong.IsEnabled = ready && selected > 0;
            miDeleteSongs.IsEnabled = ready && selected > 0;
            miAddToSetlist.IsEnabled = ready && selected > 0;
            miAddToCollection.IsEnabled = ready && selected > 0;
            miSwapFile.IsEnabled = ready && selected == 1;
        }

        private List<Song> GetSelectedSongs()
        {
            List<Song> songs = new List<Song>();
            foreach (object item in libraryList.SelectedItems)
            {
                SongWrapper wrapper = item as SongWrapper;
                if (wrapper != null)
                    songs.Add(wrapper.Song);
            }
            return songs;
        }

        private void miNewSong_Click(object sender, RoutedEventArgs e)
        {
            if (IsAtSongLimit())
                return;

            SongEditorDialog dialog = new SongEditorDialog(FilesTabIndex, null, false, _connectionHandler, this, null);
            dialog.OnNewSongAction = OnNewSong;
            dialog.Owner = this;
            dialog.Closed += delegate
            {
                RefreshEditors(this, SelectDefaultGroup);
            };
            dialog.Show();
        }

        /// <summary>
        /// The song editor inserted a new song into the library.
        /// </summary>
        private void OnNewSong(Song song)
        {
            _librarySongs.Add(new SongWrapper(song));
            Sort();
        }

        private void miEditSong_Click(object sender, RoutedEventArgs e)
        {
            foreach (Song song in GetSelectedSongs())
            {
                SongEditorDialog dialog = new SongEditorDialog(DataTabIndex, song, false, _connectionHandler, this, null);
                dialog.Owner = this;
                dialog.Closed += delegate
                {
                    RefreshEditors(this, SelectDefaultGroup);
                };
                dialog.Show();
            }
        }

        /// <summary>
        /// Deletes the selected songs from the library and the tablet. When the files go too, the
        /// tablet deletes them first, while its database still knows the song.
        /// </summary>
        private void miDeleteSongs_Click(object sender, RoutedEventArgs e)
        {
            List<Song> songs = GetSelectedSongs();
            if (songs.Count == 0)
                return;

            string message = songs.Count == 1 ? "Are you sure you want to delete the song \"" + songs[0].Title + "\"?"
                : "Are you sure you want to delete the " + songs.Count + " selected songs?";
            ConfirmDeleteDialog dialog = new ConfirmDeleteDialog(message, true);
            dialog.Owner = this;
            if (dialog.ShowDialog() != true)
                return;

            bool deleteFiles = dialog.DeleteFiles;
            foreach (Song song in songs)
            {
                if (deleteFiles)
                    _connectionHandler.DeleteSongFiles(song.Id);
                LDM.RemoveSong(song, deleteFiles, deleteFiles, false);

                for (int i = _librarySongs.Count - 1; i >= 0; i--)
                {
                    if (_librarySongs[i].Song == song)
                    {
                        _librarySongs[i].Dispose();
                        _librarySongs.RemoveAt(i);
                    }
                }
                if (_tabsInitialized)
                {
                    foreach (TabInfo info in _tabManager.Tabs)
                    {
                        if (info.Tab != null)
                            info.Tab.RemoveSong(song);
                    }
                }
            }
            _connectionHandler.SendCachedCommands(new TaskProgress("Transferring song changes", 1, this, true));
            RefreshEditors(this, SelectDefaultGroup);
        }

        private void miAddToSetlist_Click(object sender, RoutedEventArgs e)
        {
            AddToSetlistDlg dialog = new AddToSetlistDlg(LDM);
            dialog.Owner = this;
            if (dialog.ShowDialog() == true && dialog.SelectedObject != null)
                AddSongsToGroup(dialog.SelectedObject, "setlist");
        }

        private void miAddToCollection_Click(object sender, RoutedEventArgs e)
        {
            AddToCollectionDlg dialog = new AddToCollectionDlg(LDM);
            dialog.Owner = this;
            if (dialog.ShowDialog() == true && dialog.SelectedObject != null)
                AddSongsToGroup(dialog.SelectedObject, "collection");
        }

        /// <summary>
        /// Adds the selected songs to a setlist or collection, as GroupControl adds a song to its
        /// group, and sends the change.
        /// </summary>
        private void AddSongsToGroup(SongGroup group, string groupType)
        {
            foreach (Song song in GetSelectedSongs())
            {
                if (!group.AllowsDuplicateSongs && group.Songs.Contains(song))
                    continue;

                if (!LDM.AddSongToGroup(group, song))
                {
                    MessageBox.Show(this, "Error adding song \"" + song.Title + "\" to " + groupType, "Error Adding Song", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    continue;
                }
                // A shuffled group gets the new song at its end; sorted groups are sorted again
                // when they are shown.
                if (group.ShuffledList != null)
                    group.ShuffledList.Add(song);
            }
            _connectionHandler.SendCachedCommands(new TaskProgress("Transferring " + groupType + " changes", 1, this, true));
            RefreshEditors(this, SelectDefaultGroup);
        }

        private void miSwapFile_Click(object sender, RoutedEventArgs e)
        {
            List<Song> songs = GetSelectedSongs();
            if (songs.Count == 1 && _swapFileManager != null)
                _swapFileManager.StartSwap(songs[0]);
        }

        #endregion

        #region View and Help menus

        private void miConfigureColumns_Click(object sender, RoutedEventArgs e)
        {
            ColumnConfigDialog dialog = new ColumnConfigDialog();
            dialog.Owner = this;
            dialog.ShowDialog();
        }

        /// <summary>
        /// Before the first library load there are no tabs yet: the dialog then edits the saved
        /// tab states, which TabManager.Initialize reads.
        /// </summary>
        private void miTabOrder_Click(object sender, RoutedEventArgs e)
        {
            TabOrderDialog dialog = new TabOrderDialog(_tabsInitialized ? _tabManager : null);
            dialog.Owner = this;
            if (dialog.ShowDialog() == true && _tabsInitialized)
                _tabManager.PopulateTabControl();
        }

        private void miUsbHelp_Click(object sender, RoutedEventArgs e)
        {
            UsbHelpDialog dialog = new UsbHelpDialog();
            dialog.Owner = this;
            dialog.ShowDialog();
        }

        private void miWhatsNew_Click(object sender, RoutedEventArgs e)
        {
            WhatsNewDialog dialog = new WhatsNewDialog();
            dialog.Owner = this;
            dialog.ShowDialog();
        }

        private void miAbout_Click(object sender, RoutedEventArgs e)
        {
            AboutWindow dialog = new AboutWindow();
            dialog.Owner = this;
            dialog.ShowDialog();
        }

        #endregion

        /// <summary>
        /// Ends a running import, then the connection. The program then shuts down
        /// (App.xaml: ShutdownMode OnMainWindowClose).
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            _importCancelled = true;
            CloseConnection();
        }

        /// <summary>
        /// Ends the connection: the tablet is told, the broadcast listener stops and, in USB mode,
        /// adb's port forwarding is removed.
        /// </summary>
        private void CloseConnection()
        {
            try
            {
                _connectionHandler.Disconnect();
            }
            catch (Exception)
            {
            }

            try
            {
                _connectionHandler.Connector.CloseBroadcast();
            }
            catch (Exception)
            {
            }

            if (Settings._syncMode == Settings.ConnectionType.USB)
            {
                try
                {
                    SocketConnector.CloseAdb();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
