using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Asks what an import does with a song whose title matches a song already in the library.
    /// </summary>
    public partial class SongConflictDialog : Window
    {
        private const int GWL_STYLE = -16;
        private const int WS_MAXIMIZEBOX = 0x00010000;
        private const int WS_MINIMIZEBOX = 0x00020000;

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hwnd, int index, int value);

        /// <summary>
        /// FileImporter.SONG_ACTION_UPDATE (0) or FileImporter.SONG_ACTION_CREATE (1).
        /// </summary>
        public int SelectedAction { get; private set; }

        public bool ApplyToAll { get; private set; }

        /// <summary>
        /// The handle exists only once the window has been created, which is why this runs from
        /// Loaded and not the constructor.
        /// </summary>
        private void HideMinimizeAndMaximizeButtons() {
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            int currentStyle = GetWindowLong(hwnd, GWL_STYLE);
            SetWindowLong(hwnd, GWL_STYLE, (currentStyle & ~WS_MAXIMIZEBOX & ~WS_MINIMIZEBOX));
        }

        public SongConflictDialog(string title) {
            InitializeComponent();
            // The XAML text carries a {0} placeholder that receives the song's title.
            msg.Text = String.Format(msg.Text, title);
        }

        /// <summary>
        /// The codes are FileImporter's song actions; update is checked by default.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e) {
            if (rbCreateNew.IsChecked == true) {
                SelectedAction = FileImporter.SONG_ACTION_CREATE;
            } else {
                SelectedAction = FileImporter.SONG_ACTION_UPDATE;
            }

            ApplyToAll = (cbApplyAll.IsChecked == true);

            DialogResult = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            HideMinimizeAndMaximizeButtons();
        }
    }
}
