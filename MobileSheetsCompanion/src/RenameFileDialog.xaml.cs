/*
 * A WPF dialog that picks a new name for a tablet file, keeping it in the same folder as the
 * existing file. On load it proposes the old name with "(1)" before the extension. It asks the
 * connection handler whether that name exists, and asks again each time the delayed text watcher
 * fires on edited text. The asynchronous answer enables OK for a free name or Replace for a taken
 * one. Confirming passes the full new path to the caller's callback, and _closed keeps late
 * answers from touching the closed dialog.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SelbeVel;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for RenameFileDialog.xaml
    /// </summary>
    public partial class RenameFileDialog : Window
    {
        private ConnectionHandler _handler;

        private string _existingFile;
        private string _basePath;
        private Action<string> _onFileRenamed;

        /// <summary>
        /// Set when the user commits or cancels, so a pending existence callback leaves the
        /// controls alone.
        /// </summary>
        private bool _closed = false;

        public RenameFileDialog(string title, string existingFile, ConnectionHandler handler, Action<string> onFileRenamed)
        {
            _handler = handler;
            InitializeComponent();

            Title = title;
            _existingFile = existingFile;
            _onFileRenamed = onFileRenamed;

            // Keeps everything before the last delimiter, so "a/b/song.pdf" with "/" gives "a/b".
            // The existing path must contain the delimiter.
            _basePath = _existingFile.Substring(0, _existingFile.LastIndexOf(TabletConfig.PathDelimiter));

            Loaded += (object o, RoutedEventArgs e) => {
                Initialize();
            };
        }

        private void CheckIfFileExists(string name)
        {
            string location = _basePath + TabletConfig.PathDelimiter + name;

            // A true return means the query was sent and the callback will answer later. A false
            // return means it could not be sent, so the dialog reports the error and closes with a
            // false result.
            if (_handler.CheckIfFileExists(location, (bool exists) =>
            {
                if (!_closed)
                {
                    if (exists)
                    {
                        Title = "Provide File Name - File Already Exists";
                    }
                    else
                    {
                        Title = "Provide File Name";
                    }

                    // Exactly one of OK and Replace is enabled, depending on whether the name is
                    // taken.
                    btnOK.IsEnabled = !exists;
                    btnReplace.IsEnabled = exists;

                    tbName.IsEnabled = true;

                    Keyboard.Focus(tbName);
                }
            }))
            {
                // This suffix is added to the current title, and the callback later replaces the
                // whole title.
                Title += " - Checking Tablet SD Card";
                btnOK.IsEnabled = false;
                tbName.IsEnabled = false;
            }
            else
            {
                MessageBox.Show(this, "Error while checking tablet SD card. The connection may have failed", "Connection Failed");
                DialogResult = false;
                Close();
            }
            
        }

        protected void Initialize()
        {
            int num = 1;

            string ext = CommonUtils.GetExtension(_existingFile);
            string fileName = CommonUtils.GetFileNameWithoutExtension(_existingFile);
            
            // With num fixed at 1, "song.pdf" becomes "song(1).pdf".
            tbName.Text = fileName + "(" + num + ")." + ext;

            tbName.Focus();
            if (tbName.Text.Length > 0)
            {
                // A zero-length selection at Length - 1 puts the caret before the last character,
                // which for "song(1).pdf" is position 10.
                tbName.Select(tbName.Text.Length - 1, 0);
            }

            new DelayedTextWatcher(tbName, 500, () =>
            {
                // Empty text disables both buttons without querying the tablet.
                if (tbName.Text.Length > 0)
                {
                    CheckIfFileExists(tbName.Text);
                }
                else
                {
                    btnOK.IsEnabled = false;
                    btnReplace.IsEnabled = false;
                }
            });

            // Checks the proposed name right away, without waiting for the watcher.
            CheckIfFileExists(tbName.Text);
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (tbName.Text.Length > 0)
            {
                // The callback runs before DialogResult closes the window.
                _onFileRenamed(_basePath + TabletConfig.PathDelimiter + tbName.Text);
                _closed = true;
                DialogResult = true;
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Only marks the dialog closed, so pending callbacks stop updating it.
            _closed = true;
        }

        private void btnReplace_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show("Are you sure you want to replace the existing file?", "Confirm Replacement", MessageBoxButton.OKCancel);
            // Renaming goes ahead only when the user confirms and the name is non-empty.
            // Cancelling the prompt leaves the dialog open.
            if (result == MessageBoxResult.OK && tbName.Text.Length > 0)
            {
                _onFileRenamed(_basePath + TabletConfig.PathDelimiter + tbName.Text);
                _closed = true;
                DialogResult = true;
            }
        }
    }
}
