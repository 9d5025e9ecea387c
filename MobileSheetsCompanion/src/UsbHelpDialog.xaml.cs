using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Help dialog for USB requirements
    /// </summary>
    public partial class UsbHelpDialog : Window
    {
        /// <summary>
        /// Constructor. Just initializes window.
        /// </summary>
        public UsbHelpDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Handles hyperlinks, which launch an external browser on whatever link the users clicked.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // On .NET (unlike .NET Framework) the shell is not used by default; it is what opens
            // the link in the default browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            // Marking it handled stops the hyperlink from attempting its own navigation.
            e.Handled = true;
        }
    }
}
