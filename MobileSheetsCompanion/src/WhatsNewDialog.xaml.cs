using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for WhatsNewDialog.xaml
    /// </summary>
    public partial class WhatsNewDialog : Window
    {
        private ObservableCollection<Release> _releases;

        /// <summary>
        /// Constructor. Reads change log.
        /// </summary>
        public WhatsNewDialog()
        {
            InitializeComponent();
            _releases = new ObservableCollection<Release>();

            // Parse the change document
            XmlDocument doc = new XmlDocument();
            try
            {
                // A relative path, resolved against the process's current directory.
                doc.Load("change_log.xml");
                // Skips the first child, expected to be the XML declaration, to reach the root
                // element. Without a declaration NextSibling is null, and the catch leaves the
                // list empty.
                foreach (XmlNode node in doc.FirstChild.NextSibling.SelectNodes(".//Release"))
                {
                    Release r = new Release();
                    // A Release without a Title attribute throws. Releases read before it are kept
                    // and the rest are skipped.
                    r.Title = node.Attributes["Title"].Value;
                    foreach (XmlNode n2 in node.SelectNodes("Note"))
                    {
                        r.Notes.Add(n2.InnerText);
                    }
                    _releases.Add(r);
                    if (_releases.Count == 1)
                    {
                        // Release raises no change notifications. The flag only takes effect
                        // because ItemsSource is assigned after parsing. Only the first release in
                        // the file starts expanded.
                        r.IsExpanded = true;
                    }
                }
            }
            catch (Exception) { }

            tvChanges.ItemsSource = _releases;
        }

        /// <summary>
        /// OK button event handler. Closes this dialog.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }

    /// <summary>
    /// Release container. Contains a list of notes, a title, and flags for if  expanded or selected
    /// </summary>
    public class Release
    {
        public string Title { get; set; }
        public bool IsExpanded { get; set; }
        public bool IsSelected { get; set; }
        public ObservableCollection<string> Notes { get; set; }

        public Release()
        {
            Notes = new ObservableCollection<string>();
        }
    }
}
