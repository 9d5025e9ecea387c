/*
 * Shows an existing and a new file path and asks the user to confirm swapping them, with auto-crop
 * and delete-existing options. The option values live in static fields, so choices made in one
 * dialog are preset in the next dialog opened in the same process; OK passes them to the caller's
 * callback and then closes with a true result.
 */
using SelbeVel;
using System;
using System.Windows;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for SwapFileDialog.xaml
    /// </summary>
    public partial class SwapFileDialog : Window
    {
        private Action<bool, bool> _onSwapConfirmed;
        private static bool _doAutoCrop = false;
        private static bool _deleteExisting = true;

        public SwapFileDialog()
        {
            InitializeComponent();
        }

        public SwapFileDialog(string existingFile, string newFile, Action<bool, bool> onSwapConfirmed)
		{
			InitializeComponent();

			tbExistingPath.Text = existingFile;
			tbNewPath.Text = newFile;
			_onSwapConfirmed = onSwapConfirmed;

            // Prefs
            cbAutocrop.IsChecked = _doAutoCrop;
            cbDeleteExisting.IsChecked = _deleteExisting;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
			_onSwapConfirmed(_doAutoCrop, _deleteExisting);
            DialogResult = true;
        }

        private void cbAutocrop_Checked(object sender, RoutedEventArgs e)
        {
            // An indeterminate (null) check state counts as false.
            _doAutoCrop = cbAutocrop.IsChecked == true;
        }

        private void cbDeleteExisting_Checked(object sender, RoutedEventArgs e)
        {
            _deleteExisting = cbDeleteExisting.IsChecked == true;
        }
    }
}
