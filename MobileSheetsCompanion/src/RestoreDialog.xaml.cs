/*
 * Sends a local backup file (.msb) to the tablet over the connector's send socket, then waits for
 * the tablet to finish restoring. btnStart_Click opens the file and copies the chosen options into
 * fields on the UI thread. It then starts StartRestore on a separate thread, which holds the
 * connector lock while it writes a header and streams the file. The worker reports back through
 * OnRestoreTransferred or OnRestoreFailed, which move onto the UI thread. Cancelling by button or
 * by closing closes the file, sets _canceled and disconnects the handler. The option checkboxes
 * are loaded from the "default" preference document and saved back on close.
 */
using System;
using System.Windows;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for RestoreDialog.xaml
    /// </summary>
    public partial class RestoreDialog : System.Windows.Window
    {
        /// <summary>
        /// True from Start until success, failure or cancel. The success callback and both cancel
        /// prompts depend on it.
        /// </summary>
        private bool _isTransferInProgress;
        /// <summary>
        /// Opened by btnStart_Click, and closed by whichever of success, failure or cancel runs.
        /// </summary>
        private System.IO.FileStream _fs;
        private System.IO.BinaryReader _br;
        private string _filePath;
        private bool _createSubDirs = true;
        private bool _deleteAllFiles = true;
        private bool _restoreSettings;
        /// <summary>
        /// Index selected in cbRestoreTo, sent to the tablet as a 4-byte value.
        /// </summary>
        private int _restoreLocation = 1;
        private long _fileSize;
        /// <summary>
        /// Running count of bytes sent, read by UpdateProgress on the UI thread.
        /// </summary>
        private long _bytesSent;
        /// <summary>
        /// Set by the cancel paths and polled by the worker thread between chunks and after
        /// streaming.
        /// </summary>
        private bool _canceled;
        private Window _windowOwner;
        private ConnectionHandler _handler;

        public RestoreDialog()
        {
            this.InitializeComponent();
        }

        public RestoreDialog(ConnectionHandler handler, Window owner)
        {
            this.InitializeComponent();
            this._handler = handler;
            this._windowOwner = owner;

            // The restore-location choice is shown only for Android tablets.
            if (!SelbeVel.TabletConfig.IsAndroidTablet)
                restoreToLayout.Visibility = Visibility.Collapsed;

            try
            {
                Utility.PreferenceDocument doc = new Utility.PreferenceDocument("default");

                // Any failure to read preferences is swallowed, and the checkboxes keep their XAML
                // defaults.
                if (doc.Open(true))
                {
                    bool deleteAllFiles = doc.GetBoolean("BackupDeleteAllFiles", true);
                    bool restoreSettings = doc.GetBoolean("BackupRestoreSettings", true);

                    int restoreLocation = doc.GetInt("BackupRestoreLocation", 1);

                    cbDeleteAll.IsChecked = deleteAllFiles;
                    cbRestoreSettings.IsChecked = restoreSettings;
                    cbRestoreTo.SelectedIndex = restoreLocation;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// If showing the box with this window as owner throws, it is shown again without an owner.
        /// A second failure is ignored.
        /// </summary>
        private void SafeMessageBox(string msg, string title)
        {
            try
            {
                System.Windows.MessageBox.Show(this, msg, title);
            }
            catch (Exception)
            {
                try
                {
                    System.Windows.MessageBox.Show(msg, title);
                }
                catch (Exception)
                {
                }
            }
        }

        private void SafeMessageBox(string msg)
        {
            try
            {
                System.Windows.MessageBox.Show(this, msg);
            }
            catch (Exception)
            {
                try
                {
                    System.Windows.MessageBox.Show(msg);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Internal method to process all transfer completed steps.
        /// </summary>
        private void InternalRestoreTransferred()
        {
            // Runs on the UI thread. The reader is closed before its underlying stream.
            this._br.Close();
            this._fs.Close();
            this._br.Dispose();
            this._fs.Dispose();

            this.btnStart.IsEnabled = true;
            this.cbDeleteAll.IsEnabled = true;
            this.cbRestoreSettings.IsEnabled = true;
            this.tbMessage.Text = "Backup successfully transferred";

            // The success message appears before _isTransferInProgress is cleared, and the worker
            // stays blocked inside Invoke until it is dismissed.
            SafeMessageBox(this.tbFile.Text + " has been successfully transferred to the tablet.", "Backup Transferred Successfully");

            _isTransferInProgress = false;

            try
            {
                // Setting DialogResult throws if the window was not opened with ShowDialog, so the
                // failure is ignored.
                this.DialogResult = true;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Notifies this window that the backup has been transferred.
        /// </summary>
        public void OnRestoreTransferred()
        {
            // Skipped once a cancel has cleared the flag, so a cancelled restore never reports
            // success. Invoke keeps the worker waiting until the UI work is done.
            if (_isTransferInProgress)
                this.pbTransfer.Dispatcher.Invoke(new Action(InternalRestoreTransferred));
        }

        public void SetText(string msg)
        {
            this.tbMessage.Text = msg;
        }

        public void RestoreFailed()
        {
            this._br.Close();
            this._fs.Close();
            this._br.Dispose();
            this._fs.Dispose();

            // The file is always closed, but the message and the close happen only while the
            // window is still shown.
            if (this.IsVisible && this.IsLoaded)
            {
                SafeMessageBox("The restore has failed. There may be problems with the tablet restoring the song files or a connectivity problem.");

                try
                {
                    // Setting DialogResult closes a modal window; a window that is not modal falls
                    // back to Close.
                    this.DialogResult = false;
                }
                catch (Exception)
                {
                    try
                    {
                        this.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        public void OnRestoreFailed()
        {
            // Queued without waiting, because the worker thread calls this after it has released
            // the connector lock.
            this.Dispatcher.BeginInvoke(new Action(RestoreFailed));
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog();

            dlg.DefaultExt = "msb";
            dlg.Filter = "MobileSheets Backup (*.msb)|*.msb";

            var result = dlg.ShowDialog();

            if (result == true)
            {
                this.tbFile.Text = dlg.FileName;
                // Start becomes usable only after a file has been picked.
                this.btnStart.IsEnabled = this.tbFile.Text.Length > 0;
            }
        }

        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            this.btnStart.IsEnabled = false;

            try
            {
                _isTransferInProgress = true;

                // Options are copied into fields here because the worker thread must not read WPF
                // controls.
                _filePath = this.tbFile.Text;
                _fs = new System.IO.FileStream(_filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                _br = new System.IO.BinaryReader(_fs);
                _fileSize = _fs.Length;

                this.tbMessage.Text = "Initializing restore...";

                // Whether to create subdirectories comes from the global storage setting, not from
                // this dialog.
                _createSubDirs = SelbeVel.StorageConfig.CreateSubdirectories;
                _deleteAllFiles = this.cbDeleteAll.IsChecked == true;
                _restoreSettings = this.cbRestoreSettings.IsChecked == true;

                _restoreLocation = this.cbRestoreTo.SelectedIndex;

                this.cbDeleteAll.IsEnabled = false;
                this.cbRestoreTo.IsEnabled = false;
                this.cbRestoreSettings.IsEnabled = false;

                this.btnBrowse.IsEnabled = false;

                // Any exception before this point, such as the file failing to open, resets the
                // dialog through the catch below.
                System.Threading.Thread restoreThread = new System.Threading.Thread(StartRestore);
                restoreThread.Start();
            }
            catch (Exception ex)
            {
                _isTransferInProgress = false;
                this.btnStart.IsEnabled = true;
                System.Windows.MessageBox.Show(this, "Failed to complete library restore due to: " + ex.ToString());
            }
        }

        private void UpdateProgress()
        {
            // For example, 25 MiB sent of a 100 MiB file gives 25%, and tbBytes shows 75, the
            // remaining whole MiB. The result is clamped to 0 through 100.
            int percent = (int)(((double)_bytesSent / (double)_fileSize) * 100.0);

            percent = Math.Min(percent, 100);
            this.pbTransfer.Value = percent;

            this.tbPercent.Text = percent.ToString() + "%";
            this.tbBytes.Text = Math.Max((_fileSize - _bytesSent) / (1024 * 1024), 0).ToString();
        }

        private void StartRestore()
        {
            // Runs on the worker thread and holds the connector lock from here until it returns on
            // any path.
            _canceled = false;

            SocketConnector connector = _handler.Connector;
            connector.Lock();

            connector.Log("Starting restore of backup file: " + _filePath);

            //let the handler know we're transferring stuff so it doesn't disconnect
            connector.IsSending = true;

            Action updateProgress = this.UpdateProgress;

            try
            {
                // Each value in the header is sent most significant byte first, and the order must
                // match what the tablet reads. The order is: this value, the subdirectory flag,
                // the delete-all flag, the optional settings flag, then an optional marker with
                // the 8-byte file size, and the restore location.
                byte[] data = BitConverter.GetBytes(31);
                Array.Reverse(data);

                connector.SendSocket.Send(data, data.Length, System.Net.Sockets.SocketFlags.None);

                data = BitConverter.GetBytes(_createSubDirs ? 1 : 0);
                Array.Reverse(data);

                connector.SendSocket.Send(data, data.Length, System.Net.Sockets.SocketFlags.None);

                data = BitConverter.GetBytes(_deleteAllFiles ? 1 : 0);
                Array.Reverse(data);

                connector.SendSocket.Send(data, data.Length, System.Net.Sockets.SocketFlags.None);

                // Only tablets at version 10301 or later, and iOS devices, get the settings flag.
                if (connector.TabletVersion >= 10301 || connector.IsIOS)
                {
                    data = BitConverter.GetBytes(_restoreSettings ? 1 : 0);
                    Array.Reverse(data);

                    connector.SendSocket.Send(data, data.Length, System.Net.Sockets.SocketFlags.None);
                }

                // Tablets at 10100 or later, and iOS devices, get a marker followed by the file
                // size as an 8-byte value.
                if (connector.TabletVersion >= 10100 || connector.IsIOS)
                {
                    data = BitConverter.GetBytes(131071);
                    Array.Reverse(data);

                    connector.SendSocket.Send(data, data.Length, System.Net.Sockets.SocketFlags.None);

                    data = BitConverter.GetBytes(_fileSize);
                    Array.Reverse(data);

                    connector.SendSocket.Send(data, data.Length, System.Net.Sockets.SocketFlags.None);
                }

                connector.IsRestoringLibrary = true;

                data = BitConverter.GetBytes(_restoreLocation);
                Array.Reverse(data);

                connector.SendSocket.Send(data, data.Length, System.Net.Sockets.SocketFlags.None);

                // Streams the file in chunks of 8 MiB (8,388,608 bytes). A 20 MiB file goes as 8,
                // 8 and 4 MiB.
                byte[] outData = new byte[1048576 * 8];

                int size = 0;
                int sizeExpect = 0;
                int sentTotalSize = 0;

                long bytesSentTotal = 0;

                while (bytesSentTotal < _fileSize)
                {
                    if (_canceled)
                    {
                        connector.IsSending = false;
                        connector.Unlock();
                        return;
                    }

                    sentTotalSize = 0;
                    size = 0;

                    // The chunk size is the smaller of the buffer and the bytes still left in the
                    // file, so the cast to int cannot overflow.
                    sizeExpect = _fileSize - bytesSentTotal > outData.Length ? outData.Length : (int)(_fileSize - bytesSentTotal);

                    // BinaryReader.Read may return fewer bytes than asked, so reads repeat until
                    // the chunk is full or the file ends.
                    while (size < sizeExpect)
                    {
                        int read = _br.Read(outData, size, sizeExpect - size);

                        if (read <= 0)
                            break;

                        size += read;
                    }

                    // Goes back to the loop head, where the cancel check releases the lock and
                    // returns.
                    if (_canceled)
                        continue;

                    // Socket.Send may accept only part of the buffer, so the rest is offered again
                    // until the whole chunk has gone.
                    do
                    {
                        sentTotalSize += connector.SendSocket.Send(outData, sentTotalSize, size - sentTotalSize, System.Net.Sockets.SocketFlags.None);
                    }
                    while (sentTotalSize < size);

                    _bytesSent += size;
                    bytesSentTotal += size;

                    this.Dispatcher.BeginInvoke(updateProgress);
                }

                if (_canceled)
                {
                    connector.IsSending = false;
                    connector.Unlock();
                    return;
                }

                // Shutting down the send side tells the tablet that the file data is complete.
                connector.SendSocket.Shutdown(System.Net.Sockets.SocketShutdown.Send);

                if (connector.TabletVersion >= 10109 || connector.IsIOS)
                {
                    // Newer tablets and iOS devices are polled every 100 ms until
                    // IsRestoringLibrary turns false or the connection drops. Older tablets get no
                    // wait, and the flag is cleared here.
                    while (connector.IsRestoringLibrary && connector.IsConnected && connector.SendSocket.Connected)
                    {
                        System.Threading.Thread.Sleep(100);
                    }

                    if (_canceled)
                    {
                        connector.IsSending = false;
                        connector.Unlock();
                        return;
                    }
                }
                else
                    connector.IsRestoringLibrary = false;

                OnRestoreTransferred();

                connector.IsSending = false;

                // The connector lock is held for another second after the success callback
                // returns.
                System.Threading.Thread.Sleep(1000);
                connector.Unlock();
            }
            catch (Exception)
            {
                _isTransferInProgress = false;
                connector.IsSending = false;
                connector.Unlock();
                OnRestoreFailed();
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (_isTransferInProgress)
            {
                if (System.Windows.MessageBox.Show(this, "WARNING: Cancelling the restore now will result in errors while loading songs whose " +
                    "files were not extracted. The companion app must also disconnect from the tablet." +
                    "\r\n\r\nAre you sure you want to cancel the library restore?",
                    "Confirm Cancellation", MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) == MessageBoxResult.OK)
                {
                    try
                    {
                        // Closing the file makes the worker's next read fail, which stops the
                        // streaming.
                        this._br.Close();
                        this._fs.Close();
                        this._br.Dispose();
                        this._fs.Dispose();
                    }
                    catch (Exception)
                    {
                    }

                    _canceled = true;

                    if (_handler != null)
                        _handler.Disconnect();

                    _isTransferInProgress = false;

                    this.btnStart.IsEnabled = true;
                    this.cbDeleteAll.IsEnabled = true;
                    this.cbRestoreSettings.IsEnabled = true;
                    this.tbMessage.Text = "Restore cancelled.";

                    try
                    {
                        // Closing here raises Window_Closing, which no longer prompts because the
                        // flag is clear, and saves the preferences.
                        this.DialogResult = false;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            else
            {
                try
                {
                    this.DialogResult = false;
                }
                catch (Exception)
                {
                }
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Centers the dialog on its owner: an owner at Left 100 with Width 800 and a dialog
            // 400 wide gives Left 300.
            this.Left = this._windowOwner.Left + ((this._windowOwner.Width - this.ActualWidth) / 2.0);
            this.Top = this._windowOwner.Top + ((this._windowOwner.Height - this.ActualHeight) / 2.0);
        }

        public bool TransferInProgress { get { return _isTransferInProgress; } }

        /// <summary>
        /// During a transfer, closing asks for the same confirmation as Cancel; if the user
        /// declines, the window stays open. Preferences are saved on every close that goes ahead.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_isTransferInProgress)
            {
                MessageBoxResult res = MessageBoxResult.Cancel;

                try
                {
                    res = System.Windows.MessageBox.Show(this, "WARNING: Cancelling the restore now will result in errors while loading songs whose " +
                    "files were not extracted. The companion app must also disconnect from the tablet." +
                    "\r\n\r\nAre you sure you want to cancel the library restore?",
                    "Confirm Cancellation", MessageBoxButton.OKCancel, MessageBoxImage.Exclamation);
                }
                catch (Exception)
                {
                    // Falls back to a box with no owner if showing it with this window as owner
                    // throws.
                    res = System.Windows.MessageBox.Show("WARNING: Cancelling the restore now will result in errors while loading songs whose " +
                        "files were not extracted. The companion app must also disconnect from the tablet." +
                        "\r\n\r\nAre you sure you want to cancel the library restore?",
                        "Confirm Cancellation", MessageBoxButton.OKCancel, MessageBoxImage.Exclamation);
                }

                if (res == System.Windows.MessageBoxResult.OK)
                {
                    try
                    {
                        this._br.Close();
                        this._fs.Close();
                        this._br.Dispose();
                        this._fs.Dispose();
                    }
                    catch (Exception)
                    {
                    }

                    try
                    {
                        _canceled = true;

                        _handler.Disconnect();

                        _isTransferInProgress = false;
                        this.btnStart.IsEnabled = true;
                        this.cbDeleteAll.IsEnabled = true;
                        this.cbRestoreSettings.IsEnabled = true;
                        this.tbMessage.Text = "Restore cancelled.";
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    try
                    {
                        // The window stays open and this return skips saving preferences.
                        e.Cancel = true;
                    }
                    catch (Exception)
                    {
                    }

                    return;
                }
            }

            try
            {
                // Saves the current checkbox and combo states under the same keys the constructor
                // reads.
                Utility.PreferenceDocument doc = new Utility.PreferenceDocument("default");

                if (doc.Open(true))
                {
                    doc.PutValue<bool>("BackupDeleteAllFiles", cbDeleteAll.IsChecked == true);
                    doc.PutValue<bool>("BackupRestoreSettings", cbRestoreSettings.IsChecked == true);
                    doc.PutValue<int>("BackupRestoreLocation", cbRestoreTo.SelectedIndex);
                    doc.Commit();
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
