using System.Windows;

namespace SelbeVel
{
    /// <summary>
    /// Asks for the password of a protected PDF. It shows the file's path and starts with the
    /// given password filled in. ShowDialog returns true for OK; Cancel or closing the window
    /// returns false. Callers loop while the renderer rejects the password, setting Title to say
    /// the last one was wrong.
    /// </summary>
    public partial class PasswordDialog : Window
    {
        public PasswordDialog(string path, string password)
        {
            this.InitializeComponent();
            tbPath.Text = path;
            pbPassword.Password = password ?? "";
            Loaded += (s, e) => pbPassword.Focus();
        }

        /// <summary>
        /// The password as typed; read it after ShowDialog returned true.
        /// </summary>
        public string Password
        {
            get { return pbPassword.Password; }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
