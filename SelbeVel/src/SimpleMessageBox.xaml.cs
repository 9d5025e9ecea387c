/*
 * Shows a message in a dialog with one OK button. The Create overloads set the message and
 * optionally the title, and the OK handler sets DialogResult to true, which closes a window opened
 * with ShowDialog.
 */
using System.Windows;
using System.Windows.Controls;

namespace SelbeVel
{
    /// <summary>
    /// Interaction logic for SimpleMessageBox.xaml
    /// </summary>
    public partial class SimpleMessageBox : Window
    {
        public SimpleMessageBox()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// No title is set here, so the window keeps the Title it has after InitializeComponent.
        /// </summary>
        public static SimpleMessageBox Create(string message)
        {
            return new SimpleMessageBox
            {
                Message = message,
            };
        }
        
        public static SimpleMessageBox Create(string title, string message)
        {
            return new SimpleMessageBox
            {
                Title = title,
                Message = message,
            };
        }

        public string Message
        {
            get { return tbMessage.Text; }
            set { tbMessage.Text = value; }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
