/*
 * Downloads an installer into a folder under the roaming application data directory as soon as the
 * dialog is constructed, and shows the percentage progress that WebClient reports. When the
 * download ends without error and the user has not cancelled, it ends adb processes running from
 * this program's folder. It then runs the installer passively with that folder as the target,
 * waits for it, relaunches the companion executable and exits the process. The _cancelled flag
 * connects the Cancel button to the completion handler. Any failure during setup shows a message
 * and closes the window.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Net;

namespace Updater
{
    // ReSharper disable ExceptionNotDocumented
    public partial class InstallerDownloadDialog : System.Windows.Window
    {
        /// <summary>
        /// Set only by the Cancel button. The download keeps running, but DownloadCompleted does
        /// nothing once this is true.
        /// </summary>
        private bool _cancelled;

        private string _dataFolder;

        public InstallerDownloadDialog()
        {
            InitializeComponent();
            try
            {
                // data path
                _dataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\MobileSheetsProCompanion";
                if (!Directory.Exists(_dataFolder))
                    Directory.CreateDirectory(_dataFolder);
                try
                {
                    // A leftover installer is removed first. If the delete fails, the error is
                    // ignored and the download still targets the same path.
                    if (File.Exists(_dataFolder + "\\MobileSheetsProCompanion.exe"))
                        File.Delete(_dataFolder + "\\MobileSheetsProCompanion.exe");
                }
                // ReSharper restore EmptyGeneralCatchClause
                catch (Exception)
                {
                }
                // The download starts on the UI thread, so WebClient raises these events through
                // that thread's synchronization context and the handlers can update controls
                // directly.
                var client = new WebClient();
                client.DownloadFileCompleted += DownloadCompleted;
                client.DownloadProgressChanged += ProgressChanged;
                client.DownloadFileAsync(new Uri("https://www.updates.example/mobilesheets/MobileSheetsProCompanion.exe"), _dataFolder + "\\MobileSheetsProCompanion.exe");
            }
            catch (Exception)
            {
                MessageBox.Show(this, "Unable to download update.");
                Close();
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Title = "Cancelling downloading";
            _cancelled = true;
            Close();
        }

        private void ProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // ProgressPercentage runs from 0 to 100, and the label mirrors it, for example "42%".
            downloadProgress.Value = e.ProgressPercentage;
            percentageLabel.Content = e.ProgressPercentage + "%";
        }

        private void DownloadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (!_cancelled)
            {
                // A failed or WebClient-cancelled download gets the same message, and the
                // installer is not run.
                if (e.Error != null || e.Cancelled)
                {
                    MessageBox.Show(this, "Unable to download update.");
                    Close();
                    return;
                }
                string folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\MobileSheetsProCompanion\\";
                try
                {
                    Directory.CreateDirectory(folder);
                }
                catch (System.Exception) { }

                try
                {

                    using (FileStream writeStream = new FileStream(folder + "test", FileMode.OpenOrCreate))
                    {
                        writeStream.Close();
                    }
                }
                catch (Exception) { }

                // Ending these processes keeps their executables from being held open while the
                // installer writes into this program's folder.
                KillAdb();

                // run installer
                try
                {
                    string exeFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    string installerPath = _dataFolder + "\\MobileSheetsProCompanion.exe";
                    // For exeFolder C:\Apps\X this yields /v"/passive INSTALLDIR=\"C:\Apps\X\"".
                    // The text after /v is handed on to the inner install, which runs with minimal
                    // UI into that folder.
                    string silentParam = "/v\"/passive INSTALLDIR=\\\"" + exeFolder + "\\\"\"";
                    // WaitForExit blocks the UI thread until the installer ends, so the relaunch
                    // below sees the installed files.
                    Process.Start(new ProcessStartInfo(installerPath, silentParam) { UseShellExecute = true }).WaitForExit();
                    Process.Start(exeFolder + "\\MobileSheetsCompanion.exe");
                    Environment.Exit(0);
                }
                catch (System.Exception)
                {
                    // Reached when either process fails to start. The window then stays open.
                    MessageBox.Show("Unable to execute MobileSheets installer: " + _dataFolder + "\\MobileSheetsProCompanion.exe. Do you have anti-virus software running?", "Unable To Execute Installer");
                }
            }
        }

        private void KillAdb()
        {
            string exeFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            try
            {
                Process[] processes = Process.GetProcesses();
                foreach (Process process in processes)
                {
                    if (process.ProcessName.Equals("adb"))
                    {
                        // The substring match also accepts adb copies in subfolders of exeFolder.
                        // An exception from reading any process's MainModule ends the whole scan
                        // through the outer catch.
                        if (process.MainModule.FileName.Contains(exeFolder))
                            process.Kill();
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
