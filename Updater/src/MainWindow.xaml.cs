/*
 * Shows a change log of releases and lets the user start an installer download. The constructor
 * starts an asynchronous download of an XML change log into a folder under the user's application
 * data. When that finishes, the file is parsed into Release objects, deleted, and bound to the
 * tvChanges tree. On load, an optional -location argument centres the window over a given
 * rectangle. Clicking install first kills running companion processes, then opens the download
 * dialog owned by this window.
 */
using System;
using System.Linq;
using System.Windows;
using System.Collections.ObjectModel;
using System.Net;
using System.Xml;
using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using System.Collections.Generic;

namespace Updater
{
    // ReSharper disable ExceptionNotDocumented
    public partial class MainWindow
    {
        /// <summary>
        /// Bound to tvChanges; it is filled only by DownloadCompleted.
        /// </summary>
        private ObservableCollection<Release> _releases;

        private string _dataFolder;

        public MainWindow()
        {
            InitializeComponent();
            _releases = new ObservableCollection<Release>();
            // Has no trailing separator, so later paths append a backslash before the file name.
            _dataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\MobileSheetsProCompanion";
            // Starts before Loaded fires; DownloadCompleted sets tvChanges.ItemsSource whenever
            // the download ends, even on failure.
            DownloadChangeLog();
            Loaded += MainWindow_Loaded;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                string[] args = Environment.GetCommandLineArgs();
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i].Equals("-location"))
                    {
                        // Expects four numbers after -location: left, top, width, height. Missing
                        // or unparseable values throw into the empty catch and leave the default
                        // position. Example: left 100, width 800 and window width 400 give Left
                        // 300.
                        double left = double.Parse(args[i + 1]);
                        double top = double.Parse(args[i + 2]);
                        double width = double.Parse(args[i + 3]);
                        double height = double.Parse(args[i + 4]);
                        Left = left + ((width - ActualWidth) / 2);
                        Top = top + ((height - ActualHeight) / 2);
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void btnInstall_Click(object sender, RoutedEventArgs e)
        {
            // Runs before the dialog is shown; failures to list or kill processes are swallowed.
            EndCompanionProcess();

            InstallerDownloadDialog installerDownloadDialog = new InstallerDownloadDialog
            {
                Owner = this
            };
            // Show is modeless, so this window stays usable while the dialog is open.
            installerDownloadDialog.Show();
        }

        private void EndCompanionProcess()
        {
            try
            {
                // ReSharper disable EmptyGeneralCatchClause
                Process[] processesByName = Process.GetProcessesByName("MobileSheetsCompanion");
                foreach (Process p in processesByName)
                {
                    try
                    {
                        p.Kill();
                    }
                    catch (Exception) { /* Do nothing */ }
                }
                // ReSharper restore EmptyGeneralCatchClause
            }
            catch (Exception) { /* Do nothing */ }
        }

        private void DownloadChangeLog()
        {
            var client = new WebClient();
            client.DownloadFileCompleted += DownloadCompleted;
            client.DownloadFileAsync(new Uri("http://www.updates.example/mobilesheets/change_log.xml"), _dataFolder + "\\change_log.xml");
        }

        /// <summary>
        /// Runs even when the download failed or was cancelled, because e.Error is not checked; a
        /// missing file makes Load throw into the empty catch.
        /// </summary>
        private void DownloadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            var doc = new XmlDocument();
            // A null resolver stops external entities and DTDs from being fetched while loading.
            doc.XmlResolver = null;
            try
            {
                doc.Load(_dataFolder + "\\change_log.xml");

                // Skips the document's first child and searches for Release elements at any depth
                // beneath the next sibling.
                XmlNode releasesNode = doc.FirstChild.NextSibling;

                List<XmlNode> releaseNodes = releasesNode.SelectNodes(".//Release").OfType<XmlNode>().ToList();
                foreach (XmlNode releaseNode in releaseNodes)
                {
                    var release = new Release();
                    // A Release without a Title attribute throws, which abandons the remaining
                    // releases but keeps those already added.
                    release.Title = releaseNode.Attributes["Title"].Value;

                    List<XmlNode> noteNodes = releaseNode.SelectNodes("Note").OfType<XmlNode>().ToList();
                    foreach (XmlNode noteNode in noteNodes)
                        release.Notes.Add(noteNode.InnerText);

                    _releases.Add(release);
                    // Only the first release added is expanded by default.
                    if (_releases.Count == 1)
                        release.IsExpanded = true;
                }
                // Reached only after a successful parse; any exception skips the delete.
                File.Delete(_dataFolder + "\\change_log.xml");
            }
            catch (Exception)
            {
            }
            // Sits outside the try so the tree is bound even when loading fails, possibly to an
            // empty collection.
            tvChanges.ItemsSource = _releases;
        }
    }
}
