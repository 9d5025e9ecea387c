/*
 * Lets the user pick one collection from the library's collection list and hands it back through
 * SelectedObject. Confirming with OK or double-clicking an item sets a true dialog result, and
 * Cancel sets false. The OK button is enabled only while the list has a selection. The
 * parameterless constructor only builds the UI and leaves the list without data.
 */
using SelbeVel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for AddToCollectionDlg.xaml
    /// </summary>
    public partial class AddToCollectionDlg : Window
    {
        private LibraryDataManager _ldm;

        public Collection SelectedObject { get; set; }

        /// <summary>
        /// Don't delete, used by xaml.
        /// </summary>
        public AddToCollectionDlg()
        {
            InitializeComponent();
        }

        public AddToCollectionDlg(LibraryDataManager ldm)
        {
            InitializeComponent();

            _ldm = ldm;
            // The list shows the manager's Collections directly, so each item's content is a
            // Collection object.
            collectionList.ItemsSource = _ldm.Collections;
        }

        private void collectionList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Climbs from the clicked visual up to its enclosing ListBoxItem. A double-click on
            // empty list space finds no item, and nothing is selected.
            DependencyObject depObj = VisualTreeHelper.HitTest(collectionList, e.GetPosition(collectionList)).VisualHit;
            while (depObj != null && !(depObj is ListBoxItem))
                depObj = VisualTreeHelper.GetParent(depObj);

            if (depObj != null)
            {
                Collection s = (Collection)((ListBoxItem)depObj).Content;
                if (s != null)
                {
                    SelectedObject = s;
                    this.DialogResult = true;
                }
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // This relies on the selection handler having disabled OK while SelectedIndex is -1.
            // Otherwise the cast would yield null.
            SelectedObject = (Collection)collectionList.SelectedItem;
            this.DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void collectionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            btnOK.IsEnabled = collectionList.SelectedIndex >= 0;
        }
    }
}
