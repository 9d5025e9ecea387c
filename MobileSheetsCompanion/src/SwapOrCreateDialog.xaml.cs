/*
 * Modal prompt that lets the user create new, replace or skip for a named item, with options to
 * apply the choice to all and, for replace, to auto-crop. The message text is a format string
 * filled with the name. The results are exposed as read-only properties once OK is pressed. The
 * minimize and maximize boxes are removed through Win32 after the window loads.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace MobileSheetsCompanion
{
    public partial class SwapOrCreateDialog : Window
    {
        private const int GWL_STYLE = -16;
        private const int WS_MAXIMIZEBOX = 0x00010000;
        private const int WS_MINIMIZEBOX = 0x00020000;

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hwnd, int index, int value);

        /// <summary>
        /// 0 means create new, 1 replace and 2 skip, and the value stays 0 if no radio button is
        /// checked.
        /// </summary>
        public int SelectedAction { get; private set; }

        public bool ApplyToAll { get; private set; }

        public bool AutoCrop { get; private set; }

        private void HideMinimizeAndMaximizeButtons() {
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            int currentStyle = GetWindowLong(hwnd, GWL_STYLE);
            // Clears only the two box bits, keeping every other style flag.
            SetWindowLong(hwnd, GWL_STYLE, (currentStyle & ~WS_MAXIMIZEBOX & ~WS_MINIMIZEBOX));
        }

        public SwapOrCreateDialog(string name) {
            InitializeComponent();
            // The label's initial text serves as the format string, so a {0} in it receives the
            // name.
            msg.Text = String.Format(msg.Text, name);
        }

        private void rbReplace_Checked(object sender, RoutedEventArgs e) {
            // The auto-crop box is visible only while Replace is checked.
            cbAutoCrop.Visibility = (rbReplace.IsChecked == true) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e) {
            if (rbCreateNew.IsChecked == true) {
                SelectedAction = 0;
            }

            if (rbReplace.IsChecked == true) {
                SelectedAction = 1;
            } else if (rbSkip.IsChecked == true) {
                SelectedAction = 2;
            }

            ApplyToAll = (cbApplyAll.IsChecked == true);
            // The box keeps its checked state while hidden, so AutoCrop can be true with an action
            // other than replace.
            AutoCrop = (cbAutoCrop.IsChecked == true);

            DialogResult = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            // The native handle exists by Loaded, which is why this does not run in the
            // constructor.
            HideMinimizeAndMaximizeButtons();
        }
    }
}
