using System.Windows;

namespace SelbeVel
{
    /// <summary>
    /// Gives library code access to the application's main window, used as the owner of dialogs
    /// and for its Dispatcher. The Companion's MainWindow sets it.
    /// </summary>
    public static class WindowManager
    {
        public static Window ApplicationWindow { get; set; }

        /// <summary>
        /// Shows a message box. Library code that can also run without a window calls this
        /// instead of MessageBox, so only a shown message needs the desktop framework.
        /// </summary>
        public static void ShowMessage(string text)
        {
            MessageBox.Show(text);
        }

        public static void ShowWarning(string text, string caption)
        {
            MessageBox.Show(text, caption, MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }
    }
}
