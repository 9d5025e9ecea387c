/*
 * A WPF dialog that asks for a page count through an up-down control, can be preset with an
 * existing count, and exposes the chosen count after OK sets DialogResult to true.
 */
using System.Windows;
using System.Windows.Controls;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for EditBlankPageDialog.xaml
    /// </summary>
    public partial class EditBlankPageDialog : Window
    {
        public int NumberOfPages { get; private set; }

        public EditBlankPageDialog()
        {
            InitializeComponent();
        }

        public EditBlankPageDialog(int existingNumber) 
        {
            InitializeComponent();
            // The preset value is written only once the window has loaded, not straight after
            // InitializeComponent.
            Loaded += (object s, RoutedEventArgs e) =>
            {
                upDownPages.Value = existingNumber;
            };
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // If the control has no value, 1 is stored.
            NumberOfPages = upDownPages.Value ?? 1;
            DialogResult = true;
        }
    }
}
