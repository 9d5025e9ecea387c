/*
 * Lets the user choose which tabs are shown and in what order, using an ordered "displayed" list
 * and an "available" list. Tabs come from the TabManager when it supplies them. Otherwise 11
 * TabInfo entries are built from the resource table and filled by ReadTabStates. A double-click
 * moves a tab from one list to the other, and a shared drop handler is set on both list boxes. On
 * OK, available tabs are marked hidden with index -1, displayed tabs take their list position as
 * DisplayIndex, and the whole array is written back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GongSolutions.Wpf.DragDrop;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for TabOrderDialog.xaml
    /// </summary>
    public partial class TabOrderDialog : Window
    {
        /// <summary>
        /// The full set of tabs. Both observable lists hold references to these same objects, so
        /// the OK handler's changes land in this array.
        /// </summary>
        private TabInfo[] _tabs;
        private ObservableCollection<TabInfo> _displayedTabs = new ObservableCollection<TabInfo>();
        private ObservableCollection<TabInfo> _availableTabs = new ObservableCollection<TabInfo>();

        public TabOrderDialog()
        {
            InitializeComponent();
        }

        public TabOrderDialog(TabManager tabManager)
        {
            InitializeComponent();
            
            // Read in tab values.
            _tabs = tabManager == null ? null : tabManager.Tabs;
            if (_tabs == null)
            {
                _tabs = new TabInfo[11];
                for (int i = 0; i < _tabs.Length; i++)
                {
                    // Indexes TAB_RESOURCES from 0 to 10, so the table must have at least 11
                    // entries.
                    _tabs[i] = new TabInfo(-1, false, TabManager.TAB_RESOURCES[i]);
                }
                TabManager.ReadTabStates(_tabs);
            }
            
            // First create available list
            foreach (TabInfo item in _tabs)
            {
                // Hidden tabs and tabs with a negative index are available. The displayed test
                // below is the exact opposite, so when that list is built here each tab lands in
                // exactly one list.
                if (!item.Visible || item.DisplayIndex < 0)
                {
                    _availableTabs.Add(item);
                }
            }

            // Fill the displayed column list.
            List<TabInfo> list = tabManager == null ? null : tabManager.DisplayList;
            if (list == null)
            {
                list = new List<TabInfo>();
                foreach (TabInfo info in _tabs)
                {
                    if (info.Visible && info.DisplayIndex >= 0)
                    {
                        list.Add(info);
                    }
                }
                // Orders the visible tabs by TabInfo's own default comparison.
                list.Sort(); 
            }
            foreach (TabInfo info in list)
            {
                _displayedTabs.Add(info);
            }

            // Set up drag-drop
            var vm = new TabViewModel(lbDisplayed, lbAvailable);
            GongSolutions.Wpf.DragDrop.DragDrop.SetDropHandler(lbDisplayed, vm);
            GongSolutions.Wpf.DragDrop.DragDrop.SetDropHandler(lbAvailable, vm);
            // A SortDescription with an empty property name sorts the items themselves, so the
            // available list stays ordered no matter where items are added.
            lbAvailable.Items.SortDescriptions.Add(
                new SortDescription("", ListSortDirection.Ascending));

            // Display.
            lbDisplayed.ItemsSource = _displayedTabs;
            lbAvailable.ItemsSource = _availableTabs;

        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Update tabs.

            // All available tabs are inactive.
            foreach (TabInfo info in _availableTabs)
            {
                info.Visible = false;
                info.DisplayIndex = -1;
            }

            // Also update the indexes of tabs in display list
            int count =_displayedTabs.Count;
            for (int i = 0; i < count; i++)
            {
                TabInfo info = _displayedTabs[i];
                // Tabs are matched by reference, so a displayed entry that is not in _tabs is not
                // updated.
                for (int j = 0; j < _tabs.Length; j++)
                {
                    if (_tabs[j] == info)
                    {
                        info.DisplayIndex = i;
                        info.Visible = true;
                        break;
                    }
                }
            }

            // Save updated tabs.
            TabManager.WriteTabStates(_tabs);

            // Dialog result.
            DialogResult = true;
        }

        private void lbDisplayed_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Hit-tests under the mouse, then walks up the visual tree to the ListBoxItem
                // container. A click on empty space ends with a null and returns, and any
                // exception is swallowed so the lists stay as they were.
                DependencyObject dep = VisualTreeHelper.HitTest(lbDisplayed, e.GetPosition(lbDisplayed)).VisualHit;

                while ((dep != null) && !(dep is ListBoxItem))
                {
                    dep = VisualTreeHelper.GetParent(dep);
                }

                if (dep == null)
                    return;

                ListBoxItem item = (ListBoxItem)dep;
                TabInfo info = (TabInfo)item.Content;
                if(info != null)
                {
                    // The tab is appended to the available list, whose view is sorted anyway.
                    _displayedTabs.Remove(info);
                    _availableTabs.Add(info);
                }
            }
            catch (Exception)
            {
                // Do nothing.
            }
        }

        private void lbAvailable_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DependencyObject dep = VisualTreeHelper.HitTest(lbAvailable, e.GetPosition(lbAvailable)).VisualHit;

                while ((dep != null) && !(dep is ListBoxItem))
                {
                    dep = VisualTreeHelper.GetParent(dep);
                }

                if (dep == null)
                    return;

                ListBoxItem item = (ListBoxItem)dep;
                TabInfo info = (TabInfo)item.Content;
                if (info != null)
                {
                    _availableTabs.Remove(info);
                    // The tab is appended at the end of the displayed order.
                    _displayedTabs.Add(info);
                }
            }
            catch (Exception)
            {
                // Do nothing.
            }
        }
    }

    // ***********************************************************************************************

    /// <summary>
    /// Define drag and drop behavior inside ColumnOrder dialog.
    /// 
    /// Basically, items dragged from the lbAvailable box cannot be dropped back onto it. Other than
    /// that, all other combinations are fine.
    /// </summary>
    public class ColumnViewModel : DefaultDropHandler
    {
        /// <summary>
        /// The two list boxes are kept so DragOver can compare the drop target against them.
        /// </summary>
        private ListBox _displayedList;
        private ListBox _availableList;

        public ColumnViewModel(ListBox displayedList, ListBox availableList)
        {
            _displayedList = displayedList;
            _availableList = availableList;
        }

        public override void DragOver(IDropInfo dropInfo)
        {
            // Prevents drag from available box back onto available box (to reorder them).
            if (dropInfo.DragInfo.VisualSource == dropInfo.VisualTarget
                && dropInfo.VisualTarget == _availableList)
            {
                // Setting Effects to None blocks the drop, so items dragged within the available
                // list cannot be reordered there. Every other drag uses the default handler's
                // behaviour.
                dropInfo.Effects = DragDropEffects.None;
            }
            else
            {
                // Fallback for default behavior.
                base.DragOver(dropInfo);
            }
        }
    }
}
