/*
 * Shows a confirmation window with a caller-supplied message and an optional delete checkbox;
 * after OK is pressed, DeleteFiles reports whether that checkbox was ticked.
 */
using System.Windows;
using System.Windows.Controls;

namespace SelbeVel
{
    /// <summary>
    /// Interaction logic for ConfirmDeleteDialog.xaml
    /// </summary>
    public partial class ConfirmDeleteDialog : Window
    {
        #region Constructor
        public ConfirmDeleteDialog()
        {
            InitializeComponent();
        }

        public ConfirmDeleteDialog(string message, bool isSong)
        {
            InitializeComponent();
            lblMessage.Text = message;
            // For anything other than a song the checkbox is collapsed, so the user sees only the
            // message.
            if (!isSong)
            {
                cbDelete.Visibility = Visibility.Collapsed;
            }
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// A null checkbox state counts as unchecked, and setting DialogResult to true closes the
        /// modal dialog.
        /// </summary>
        void btnOK_Click(object sender, RoutedEventArgs e)
        {
            _delete = (cbDelete.IsChecked == true);
            this.DialogResult = true;
        }
        #endregion

        #region Properties
        public bool DeleteFiles { get { return _delete; } }
        #endregion

        #region Member Variables
        bool _delete = true;
        #endregion
    }
}
