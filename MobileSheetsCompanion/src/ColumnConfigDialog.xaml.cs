/*
 * Lets the user choose which columns are shown, and in what order, by moving ColumnData entries
 * between a displayed list and an available list, then writes the choice back into
 * ViewUtils.Columns. The constructor splits ViewUtils.Columns by Visible into two observable
 * collections bound to the list boxes. Double-clicks move entries between them, and drops on
 * either list box go to a ColumnViewModel. The handlers here only move entries between the
 * collections; Index and Visible are rewritten only in btnOK_Click, which then re-sorts, saves the
 * preferences and refreshes the lists.
 */
using static MobileSheetsCompanion.ViewUtils;
using GongSolutions.Wpf.DragDrop;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Collections.ObjectModel;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for ColumnConfigDialog.xaml
    /// </summary>
    public partial class ColumnConfigDialog : Window
    {
        /// <summary>
        /// Backing collection of lbDisplayed; its order becomes the Index of the visible columns on
        /// OK.
        /// </summary>
        private ObservableCollection<ColumnData> _displayedColumns = new ObservableCollection<ColumnData>();
        private ObservableCollection<ColumnData> _availableColumns = new ObservableCollection<ColumnData>();

        public ColumnConfigDialog()
        {
            InitializeComponent();

            // Two passes keep each collection in the order the columns have in ViewUtils.Columns.
            foreach (ColumnData column in ViewUtils.Columns)
            {
                if (!column.Visible)
                {
                    _availableColumns.Add(column);
                }
            }

            foreach (ColumnData column in ViewUtils.Columns)
            {
                if (column.Visible)
                {
                    _displayedColumns.Add(column);
                }
            }

            // The same handler instance serves both list boxes.
            var model = new ColumnViewModel(lbDisplayed, lbAvailable);

            GongSolutions.Wpf.DragDrop.DragDrop.SetDropHandler(lbDisplayed, model);
            GongSolutions.Wpf.DragDrop.DragDrop.SetDropHandler(lbAvailable, model);

            // An empty property path sorts the available list's view by the items themselves, so
            // hidden columns appear sorted whatever order they were added in; _availableColumns
            // itself keeps insertion order.
            lbAvailable.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("", System.ComponentModel.ListSortDirection.Ascending));

            lbDisplayed.ItemsSource = _displayedColumns;
            lbAvailable.ItemsSource = _availableColumns;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Indices are numbered separately in each group: with 2 hidden and 3 shown columns,
            // the hidden ones get 0 and 1 and the shown ones 0, 1, 2. Hidden indices follow
            // _availableColumns' own order, not the sorted view.
            int count = _availableColumns.Count;
            for (int i = 0; i < count; i++)
            {
                ColumnData column = _availableColumns[i];
                column.Visible = false;
                column.Index = i;
            }

            count = _displayedColumns.Count;
            for (int i = 0; i < count; i++)
            {
                ColumnData column = _displayedColumns[i];
                column.Index = i;
                column.Visible = true;
            }

            // Sort, save and refresh run only after every Index and Visible has been rewritten, so
            // all three see the final layout.
            ViewUtils.Columns.Sort();
            ViewUtils.UpdatePreferenceFile();
            ViewUtils.RefreshLists();

            DialogResult = true;
        }

        private void lbDisplayed_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // HitTest gives the innermost visual under the pointer. A null result or
                // non-ColumnData content throws, and the empty catch discards it, so such
                // double-clicks do nothing.
                DependencyObject d = VisualTreeHelper.HitTest(lbDisplayed, e.GetPosition(lbDisplayed)).VisualHit;

                //iteratively traverse the visual tree upwards checking if the clicked element is a listbox item
                while (d != null && !(d is ListBoxItem))
                {
                    d = VisualTreeHelper.GetParent(d);
                }

                if (d is ListBoxItem)
                {
                    ColumnData column = (ColumnData)((ListBoxItem)d).Content;
                    if (column != null)
                    {
                        // Appending to _availableColumns is enough because that list's view is
                        // sorted.
                        _displayedColumns.Remove(column);
                        _availableColumns.Add(column);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Mirror of lbDisplayed_MouseDoubleClick; the column is appended, so it becomes the last
        /// displayed column.
        /// </summary>
        private void lbAvailable_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DependencyObject d = VisualTreeHelper.HitTest(lbAvailable, e.GetPosition(lbAvailable)).VisualHit;

                //iteratively traverse the visual tree upwards checking if the clicked element is a listbox item
                while (d != null && !(d is ListBoxItem))
                {
                    d = VisualTreeHelper.GetParent(d);
                }

                if (d is ListBoxItem)
                {
                    ColumnData column = (ColumnData)((ListBoxItem)d).Content;
                    if (column != null)
                    {
                        _availableColumns.Remove(column);
                        _displayedColumns.Add(column);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Drop handler that refuses drags starting and ending in the available list and leaves every
    /// other drag to DefaultDropHandler.
    /// </summary>
    public class TabViewModel : DefaultDropHandler
    {
        private ListBox _displayedList;
        private ListBox _availableList;

        public TabViewModel(ListBox displayedList, ListBox availableList): base()
        {
            _displayedList = displayedList;
            _availableList = availableList;
        }

        public override void DragOver(IDropInfo dropInfo)
        {
            // Setting Effects to None marks this target as not accepting the drag, and the base
            // handling is skipped.
            if (dropInfo.DragInfo.VisualSource == dropInfo.VisualTarget &&
                dropInfo.VisualTarget == _availableList)
            {
                dropInfo.Effects = DragDropEffects.None;
                return;
            }

            base.DragOver(dropInfo);
        }
    }
}
