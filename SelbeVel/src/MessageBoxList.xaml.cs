/*
 * Lets the user pick one string from a list: Create sets the title and items, the Loaded handler
 * binds the items to the list box, and the first selection records its index and closes the
 * dialog.
 */
using System.Collections.Generic;

namespace SelbeVel
{
    /// <summary>
    /// Interaction logic for MessageBoxList.xaml
    /// </summary>
    public partial class MessageBoxList
    {
        public MessageBoxList()
        {
            InitializeComponent();
            Loaded += MessageBoxList_Loaded;
        }

        private void MessageBoxList_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Items are bound only here, so they must be set before the window loads; later
            // changes to Items are not shown.
            if (_items != null) 
                lbChoices.ItemsSource= _items;
        }

        public static MessageBoxList Create(string title, List<string> list)
        {
            return new MessageBoxList() { Title = title, Items = list};
        }

        public List<string>? Items { get { return _items; } set { _items = value; } }

        public int SelectedIndex { get { return _selectedIndex; } }

        private void lbChoices_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            _selectedIndex = lbChoices.SelectedIndex;
            DialogResult = true;
        }

        private List<string>? _items;
        private int _selectedIndex = -1;
    }
}
