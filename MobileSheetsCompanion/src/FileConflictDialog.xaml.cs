/*
 * A modal dialog that asks how to resolve a file conflict. After OK, the caller reads
 * SelectedAction as a code from 0 to 4 (use original, rename, overwrite, update existing, skip)
 * and ApplyToAll from the check box. When the update option is turned off, its radio button is
 * hidden and the layout is shrunk by fixed amounts.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace MobileSheetsCompanion {

    /// <summary>
    /// Interaction logic for FileConflictDialog.xaml
    /// </summary>
    public partial class FileConflictDialog : Window{
        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hwnd, int index, int value);

        private const int GWL_STYLE = -16;
        private const int WS_MAXIMIZEBOX = 0x00010000;
        private const int WS_MINIMIZEBOX = 0x00020000;

        private string _title;
        private bool _showUpdateOption;

        public int SelectedAction { get; private set; }
        public bool ApplyToAll { get; private set; }

        /// <summary>
        /// Clears the minimize and maximize bits in the Win32 window style. It needs a real window
        /// handle, so it is called from Window_Loaded and not from the constructor.
        /// </summary>
        void HideMinimizeAndMaximizeButtons() {
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            var currentStyle = GetWindowLong(hwnd, GWL_STYLE);
            SetWindowLong(hwnd, GWL_STYLE, (currentStyle & ~WS_MAXIMIZEBOX & ~WS_MINIMIZEBOX));
        }

        public FileConflictDialog(string title, bool showUpdateOption) {
            InitializeComponent();
            _title = title;
            _showUpdateOption = showUpdateOption;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e) {
            // If no radio button is checked, SelectedAction keeps its earlier value, which is 0 by
            // default.
            if (rbUseOriginal.IsChecked == true) SelectedAction = 0;
            else if (rbRename.IsChecked == true) SelectedAction = 1;
            else if (rbOverwrite.IsChecked == true) SelectedAction = 2;
            else if (rbUpdateExisting.IsChecked == true) SelectedAction = 3;
            else if (rbSkipFile.IsChecked == true) SelectedAction = 4;
            ApplyToAll = cbApplyAll.IsChecked == true;

            DialogResult = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            Title = _title;

            HideMinimizeAndMaximizeButtons();

            // The fixed heights and margins close the gap left by the collapsed update option and
            // must match the XAML layout.
            if (!_showUpdateOption) {
                rbUpdateExisting.Visibility = Visibility.Collapsed;
                groupBox1.Height = 121;
                rbSkipFile.Margin = new Thickness(6, 72, 0, 0);
                cbApplyAll.Margin = new Thickness(23, 146, 0, 0);
                this.Height = 239;
            }
        }
    }
}
