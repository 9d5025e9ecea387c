/*
 * Shows the library's setlists and returns the one the user picks through SelectedObject with a
 * true DialogResult. The pick comes either from a double-click on an entry or from OK on the
 * current selection. SelectionChanged enables OK only while an entry is selected.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SelbeVel;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for AddToSetlistDlg.xaml
    /// </summary>
    public partial class AddToSetlistDlg : Window
    {
        public Setlist SelectedObject { get; set; }
        private LibraryDataManager _ldm;

        public AddToSetlistDlg()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Binds the list to the given manager's setlists; the parameterless constructor leaves the
        /// list unbound.
        /// </summary>
        public AddToSetlistDlg(LibraryDataManager ldm)
        {
            InitializeComponent();

            _ldm = ldm;
            setlistList.ItemsSource = _ldm.Setlists;
        }

        /// <summary>
        /// Walks up from the clicked visual to its ListBoxItem, so a double-click on empty space or
        /// outside any entry leaves the dialog open.
        /// </summary>
        private void setlistList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Get the visual object that is the target of the mouse click.
            DependencyObject hitResult = (DependencyObject)VisualTreeHelper.HitTest(setlistList, e.GetPosition(setlistList)).VisualHit;

            //Get list box item from the visual object.
            while (hitResult != null)
            {
                if (hitResult is ListBoxItem)
                    break;
                hitResult = VisualTreeHelper.GetParent(hitResult);
            }

            if (hitResult == null)
                return;

            var item = (Setlist)((ListBoxItem)hitResult).Content;
            if (item != null)
            {
                SelectedObject = item;
                // Setting DialogResult on a modally shown window closes it.
                DialogResult = true;
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            SelectedObject = (Setlist)setlistList.SelectedItem;
            DialogResult = true;
        }

        private void setlistList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            btnOK.IsEnabled = setlistList.SelectedIndex >= 0;
        }
    }
}
