/*
 * Lets the user pick one entry from a list box and reports its position to a callback and through
 * SelectedIndex. Entries come either from a song's file names or from any list given to Populate,
 * shown with ToString. In both cases items are added in a Loaded handler, so the list fills only
 * when the window is shown, and Populate must be called before then.
 */
using SelbeVel;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for SwapSelectFileDialog.xaml
    /// </summary>
    public partial class SwapSelectFileDialog : Window
    {
        public Action<int> _onFileSelected;
        public int SelectedIndex { get; private set; }

        public SwapSelectFileDialog()
        {
            InitializeComponent();
        }

        public SwapSelectFileDialog(Song song, Action<int> onFileSelected)
        {
            InitializeComponent();
            _onFileSelected = onFileSelected;
            Loaded += (object o, RoutedEventArgs s) => {
                foreach (SongFile file in song.Files)
                {
                    lbFiles.Items.Add(file.Name);
                }
            };
        }

        /// <summary>
        /// Adds no entries itself; Populate supplies them.
        /// </summary>
        public SwapSelectFileDialog(Action<int> onSelected)
        {
            InitializeComponent();
            _onFileSelected = onSelected;
        }

        public void Populate<T>(List<T> selections)
        {
            Loaded += (object o, RoutedEventArgs s) => {
                foreach (var selection in selections)
                {
                    lbFiles.Items.Add(selection.ToString());
                }
            };
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            SelectedIndex = lbFiles.SelectedIndex;
            // The callback is null when the parameterless constructor is used, so the result is
            // then read only from SelectedIndex.
            if (_onFileSelected != null)
            {
                _onFileSelected(SelectedIndex);
            }
            DialogResult = true;
        }

        private void lbFiles_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click that leaves nothing selected gives -1, so it is ignored instead of
            // closing the dialog.
            if (lbFiles.SelectedIndex < 0)
            {
                return;
            }
            SelectedIndex = lbFiles.SelectedIndex;
            if (_onFileSelected != null)
            {
                _onFileSelected(SelectedIndex);
            }
            DialogResult = true;
        }

        private void lbFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            btnOK.IsEnabled = lbFiles.SelectedIndex >= 0;
        }
    }
}
