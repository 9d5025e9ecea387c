/*
 * Drives a WPF dialog that saves a library backup streamed from a tablet into a local .msb file.
 * The user picks a path with Browse, and Start opens the file and asks the ConnectionHandler for a
 * backup. The handler then reports progress through the public On* callbacks. Byte chunks are
 * written to the file straight away, and UI updates are posted to the dispatcher. The shared
 * _isTransferInProgress flag gates every callback, so once it is cleared by success, cancel or
 * close, later chunks are ignored; the stream fields are only valid between Start and that point.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.IO;
using Microsoft.Win32;
using Utility;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for BackupDialog.xaml
    /// </summary>
    public partial class BackupDialog : Window
    {
        #region Static Fields

        public static int BACKUP_VERSION_1_CODE = 1234567890;
        public static int BACKUP_VERSION_2_CODE = 1234567891;
        public static int BACKUP_VERSION_3_CODE = 1234567892;
        public static int BACKUP_VERSION_4_CODE = 1234567893;
        public static int BACKUP_VERSION_5_CODE = 1234567894;
        public static int BACKUP_VERSION_6_CODE = 1234567895;
        public static long MAGIC_KEY = 1287706427353294236L;
        #endregion

        #region Member Fields
        /// <summary>
        /// Window that Window_Loaded centres this dialog over; it is only set by the two-argument
        /// constructor.
        /// </summary>
        private Window _windowOwner;
        private ConnectionHandler _handler;
        /// <summary>
        /// Cached delegates bound to the int and double overloads of InternalBackupProgress, so
        /// each Dispatcher.BeginInvoke call reaches the intended overload.
        /// </summary>
        private Action<int> _progressDel;
        private Action<double> _progressDel2;
        private bool _isTransferInProgress;
        private FileStream _fs;
        private BinaryWriter _bw;
        private string _filePath;

        /// <summary>
        /// Defaults only; btnStart_Click overwrites these from the checkboxes before the request is
        /// sent.
        /// </summary>
        private bool _needAudio = true; 
        private bool _backupSettings = true;
        /// <summary>
        /// Set per file by InternalOnBackupNewFile; while false, OnBackupProgress skips the
        /// remaining-size text updates.
        /// </summary>
        private bool _showKb = false; 
        #endregion
        #region Constructors

        public BackupDialog()
        {
            InitializeComponent();
        }

        public BackupDialog(ConnectionHandler handler, Window owner)
        {
            InitializeComponent();
            _handler = handler;
            _windowOwner = owner;
            _progressDel = InternalBackupProgress;
            _progressDel2 = InternalBackupProgress;
        }
        #endregion
        #region Properties
        /// <summary>
        /// Reflects the audio checkbox as it was when the last backup started, or true if none was
        /// started.
        /// </summary>
        public bool NeedAudio {  get { return _needAudio; } }
        #endregion
        #region Helper (EDT) Methods        
        private void InternalBackupProgress(int kbRemaining)
        {
            tbBytes.Text = kbRemaining.ToString();
        }

        /// <summary>
        /// percent is a fraction: 0.427 sets the bar to 42.7 and the text to "42%", because the int
        /// cast truncates.
        /// </summary>
        private void InternalBackupProgress(double percent)
        {
            pbTransfer.Value = percent * 100;
            int t = (int)(percent * 100);
            tbPercent.Text = t.ToString()+"%";
        }

        private void InternalBackupTransferred()
        {
            // The flag is captured and then cleared before closing, so the closing caused by
            // setting DialogResult does not trigger the cancel prompt in Window_Closing, and the
            // success box appears only if no cancel got there first.
            bool wasInProgress = _isTransferInProgress;
            _isTransferInProgress = false;
            try
            {
                _bw.Close();
                _fs.Close();
                _bw.Dispose();
                _fs.Dispose();
            }
            catch (Exception ex)
            {
            }
            btnStart.IsEnabled = true;
            tbMessage.Text = "Backup successful";
            try
            {
                if (wasInProgress)
                {
                    MessageBox.Show(this, "The library has been successfully backed up to " + tbFile.Text, "Backup Successful");
                }
                // Setting DialogResult closes the window but throws if the window was not opened
                // with ShowDialog; in that case Close is tried instead.
                DialogResult = true; 
            }
            catch (Exception ex)
            {
                try
                {
                    Close();
                }
                catch (Exception ex0)
                {
                }
            }
        }

        
        public void InternalOnBackupNewFile(string path, string title, int totalBytes)
        {
            // A null path and title together mark the database file itself rather than a song
            // file.
            if (path == null && title == null)
            {
                tbSong.Text = "Transferring database file...";
                tbCurrentFile.Text = "mobilesheets.db";
            }
            else
            {
                tbSong.Text = title;
                tbCurrentFile.Text = path;
            }
            // For example, 4999 shows the fixed "< 5MB" label and suppresses per-chunk updates,
            // while 12000 shows "12000" and lets later chunks refresh the count.
            _showKb = totalBytes >= 5000;
            tbBytes.Text = _showKb ? totalBytes.ToString() : "< 5MB" ;
        }
        #endregion
        #region Callback Hooks

        public void OnBackupTransferred() {
            // Success handling touches controls, so it is posted to the UI dispatcher whatever
            // thread calls this.
            pbTransfer.Dispatcher.BeginInvoke(new Action(InternalBackupTransferred));
        }

        public void OnBackupNewFile(string path, string title, int totalBytes)
        {
            if (!_isTransferInProgress)
                return;
            pbTransfer.Dispatcher.BeginInvoke(new Action<string, string, int>(InternalOnBackupNewFile), path, title, totalBytes);
        }
        /// <summary>
        /// The chunk is written synchronously on the caller's thread, and only the label update is
        /// dispatched. Writes stop as soon as the flag is cleared, which keeps them away from
        /// closed streams.
        /// </summary>
        public void OnBackupProgress(int kbRemaining, byte[] buf, int offset, int len)
        {
            if (!_isTransferInProgress)
                return;
            if (_showKb && kbRemaining > 0)
            {
                pbTransfer.Dispatcher.BeginInvoke(_progressDel, kbRemaining);
            }
            // Data is appended in arrival order, so the file contents follow the order in which
            // the handler delivers chunks.
            _bw.Write(buf, offset, len);
        }

        public void OnBackupProgress(double percent)
        {
            if (!_isTransferInProgress)
                return;
            pbTransfer.Dispatcher.BeginInvoke(_progressDel2, percent);
        }

        

        public void SetText(string msg)
        {
            tbMessage.Text = msg;
        }

        /// <summary>
        /// Runs on the UI thread through OnBackupFailed. It closes the streams and deletes the
        /// partial file so that no truncated backup is left behind.
        /// </summary>
        public void BackupFailed()
        {
            _bw.Close();
            _fs.Close();
            _bw.Dispose();
            _fs.Dispose();
            if (System.IO.File.Exists(_filePath))
            {
                try
                {
                    System.IO.File.Delete(_filePath);
                }
                catch (Exception ex)
                {
                }
            }
            // The message and close are skipped when the window is no longer shown, for example
            // after it has already been closed.
            if (this.IsVisible && this.IsLoaded)
            {
                try
                {
                    MessageBox.Show(this, "The backup has failed. There may be problems with the tablet backing up the files or a connectivity problem.");
                    DialogResult = false; 
                }
                catch (Exception ex)
                {
                }
                try
                {
                    Close();
                }
                catch (Exception ex)
                {
                }
            }
        }

        public void OnBackupFailed()
        {
            this.Dispatcher.BeginInvoke(new Action(BackupFailed));
        }
        #endregion

        #region UI Event Handlers
        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog fd = new SaveFileDialog();
            fd.DefaultExt = "msb";
            fd.Filter = "MobileSheets Backup (*.msb)|*.msb";
            // Suggests a date-stamped name such as MobileSheets_ followed by yyyy-MM-dd.
            fd.FileName = "MobileSheets_" + DateTime.Now.ToString("yyyy-MM-dd") + ".msb";
            PreferenceDocument pref = new PreferenceDocument("default");
            if (pref.Open(true))
            {
                // The last used folder is kept in the "default" preference document. It is applied
                // only if it still exists, and otherwise the dialog's own initial folder is used.
                string s0 = pref.GetString("last_backup_path", "");
                if (s0.Length > 0 && System.IO.Directory.Exists(s0))
                {
                    fd.InitialDirectory = s0;
                }
            }
            if (fd.ShowDialog() == true)
            {
                string dir = System.IO.Path.GetDirectoryName(fd.FileName);
                // The directory is saved right after a file is chosen, before any backup runs, so
                // the next browse starts there even if this backup is never started.
                pref.PutValue<string>("last_backup_path", dir);
                pref.Commit();
                tbFile.Text = fd.FileName;
                btnStart.IsEnabled = tbFile.Text.Length > 0;
            }
        }

        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            // Disabled first so that a second click cannot open another stream while this request
            // is pending.
            btnStart.IsEnabled = false; 
            try
            {
                _isTransferInProgress = true;
                _filePath = tbFile.Text;
                _needAudio = cbBackupAudio.IsChecked == true;
                _backupSettings = cbBackupSettings.IsChecked == true;
                // FileMode.Create truncates an existing file at this path.
                _fs = new FileStream(_filePath, FileMode.Create);
                _bw = new BinaryWriter(_fs);
                tbMessage.Text = "Transferring data from tablet...";
                // The stream must be open before this call, because progress callbacks may start
                // writing to _bw at once.
                _handler.RequestBackup(_needAudio, _backupSettings);
            }
            catch (Exception ex)
            {
                _isTransferInProgress = false;
                // On failure the flag is reset first so that stray callbacks are ignored. The file
                // is deleted only if it was actually opened.
                if (_fs != null && _fs.CanWrite)
                {
                    _fs.Close();
                    try
                    {
                        System.IO.File.Delete(_filePath);
                    }
                    catch (Exception)
                    {
                    }
                }
                btnStart.IsEnabled = true;
                MessageBox.Show(this, "Failed to initialize backup due to: " + ex.ToString());
            }
        }

        /// <summary>
        /// Cancel clicked. 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // are we cancelling an in-progress backup? 
            if (_isTransferInProgress)
            {
                // Only an OK answer aborts the transfer; Cancel leaves it running and keeps the
                // dialog open.
                if (MessageBox.Show(this, "Are you sure you want to cancel the backup?", "Confirm Cancellation", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
                {
                    _isTransferInProgress = false;
                    _bw.Close();
                    _fs.Close();
                    _bw.Dispose();
                    _fs.Dispose();
                    // Streams are closed before the handler is told to stop; the flag is cleared
                    // first, so later chunks are ignored rather than written.
                    _handler.CancelBackup();
                    
                    btnStart.IsEnabled = true;
                    tbMessage.Text = "Backup cancelled.";
                    // delete the file if it has been created already. 
                    try
                    {
                        System.IO.File.Delete(_filePath);
                    }
                    catch (Exception ex)
                    {
                    }
                    try
                    {
                        DialogResult = false; 
                    }
                    catch (Exception ex)
                    {
                    }
                }
                // Returns here, so the no-transfer branch below, which just dismisses the dialog,
                // does not run.
                return;
            }
            try
            {
                DialogResult = false; 
            }
            catch (Exception ex)
            {
            }
        }
        #endregion

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Centres the dialog on the owner: an owner at Left 100 with Width 800 and a dialog
            // ActualWidth of 400 gives Left = 100 + (800 - 400) / 2 = 300.
            this.Left = _windowOwner.Left + ((_windowOwner.Width - this.ActualWidth) / 2);
            this.Top = _windowOwner.Top + ((_windowOwner.Height - this.ActualHeight) / 2);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // are we cancelling an in-progress backup? 
            if (_isTransferInProgress)
            {
                MessageBoxResult result = MessageBoxResult.Cancel;
                try
                {
                    // If showing the box with this window as owner throws, the ownerless overload
                    // is used so the user is still asked.
                    result = MessageBox.Show(this, "Are you sure you want to cancel the backup?", "Confirm Cancellation", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                }
                catch (Exception ex)
                {
                    result = MessageBox.Show( "Are you sure you want to cancel the backup?", "Confirm Cancellation", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                }
                // OK cleans up just as the Cancel button does and lets the close go ahead; any
                // other answer sets e.Cancel, so the window stays open and the transfer keeps
                // running.
                if ( result == MessageBoxResult.OK)
                {
                    _bw.Close();
                    _fs.Close();
                    _bw.Dispose();
                    _fs.Dispose();
                    _handler.CancelBackup();
                    
                    _isTransferInProgress = false;
                    btnStart.IsEnabled = true;
                    tbMessage.Text = "Backup cancelled.";
                    // delete the file if it has been created already. 
                    try
                    {
                        System.IO.File.Delete(_filePath);
                    }
                    catch (Exception ex)
                    {
                    }
                    //  make the flow continue. 
                }
                else
                    e.Cancel = true; 
            }
        }
    }
}
