// Stand-in for the GongSolutions.Wpf.DragDrop library: the attached properties that make an ItemsControl a drag source and drop target.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GongSolutions.Wpf.DragDrop.Utilities;

namespace GongSolutions.Wpf.DragDrop
{
    /// <summary>
    /// IsDragSource lets the items of an ItemsControl be dragged with the mouse; IsDropTarget lets
    /// it take drags started that way. DragHandler and DropHandler replace the default handling.
    /// </summary>
    public static class DragDrop
    {
        private const string DataFormat = "GongSolutions.Wpf.DragDrop";

        public static readonly DependencyProperty IsDragSourceProperty = DependencyProperty.RegisterAttached(
            "IsDragSource", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDragSourceChanged));

        public static readonly DependencyProperty IsDropTargetProperty = DependencyProperty.RegisterAttached(
            "IsDropTarget", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDropTargetChanged));

        public static readonly DependencyProperty DragHandlerProperty = DependencyProperty.RegisterAttached(
            "DragHandler", typeof(IDragSource), typeof(DragDrop));

        public static readonly DependencyProperty DropHandlerProperty = DependencyProperty.RegisterAttached(
            "DropHandler", typeof(IDropTarget), typeof(DragDrop));

        private static readonly IDragSource DefaultDragSource = new DefaultDragHandler();
        private static readonly IDropTarget DefaultDropTarget = new DefaultDropHandler();

        // State of the one mouse gesture and the one drag that can be under way at a time.
        private static Point? _pressPoint;
        private static UIElement _pressedItem;
        private static ListBoxItem _keepSelection;
        private static DragInfo _dragInfo;

        public static void SetIsDragSource(UIElement target, bool value) => target.SetValue(IsDragSourceProperty, value);
        public static void SetIsDropTarget(UIElement target, bool value) => target.SetValue(IsDropTargetProperty, value);
        public static IDragSource GetDragHandler(UIElement target) => (IDragSource)target.GetValue(DragHandlerProperty);
        public static void SetDragHandler(UIElement target, IDragSource value) => target.SetValue(DragHandlerProperty, value);
        public static IDropTarget GetDropHandler(UIElement target) => (IDropTarget)target.GetValue(DropHandlerProperty);
        public static void SetDropHandler(UIElement target, IDropTarget value) => target.SetValue(DropHandlerProperty, value);

        private static void OnIsDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UIElement element = (UIElement)d;
            element.PreviewMouseLeftButtonDown -= OnMouseDown;
            element.PreviewMouseMove -= OnMouseMove;
            element.PreviewMouseLeftButtonUp -= OnMouseUp;
            if ((bool)e.NewValue)
            {
                element.PreviewMouseLeftButtonDown += OnMouseDown;
                element.PreviewMouseMove += OnMouseMove;
                element.PreviewMouseLeftButtonUp += OnMouseUp;
            }
        }

        private static void OnIsDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UIElement element = (UIElement)d;
            element.PreviewDragEnter -= OnDragOver;
            element.PreviewDragOver -= OnDragOver;
            element.PreviewDrop -= OnDrop;
            element.AllowDrop = (bool)e.NewValue;
            if ((bool)e.NewValue)
            {
                element.PreviewDragEnter += OnDragOver;
                element.PreviewDragOver += OnDragOver;
                element.PreviewDrop += OnDrop;
            }
        }

        private static void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            _pressPoint = null;
            _keepSelection = null;
            ItemsControl control = sender as ItemsControl;
            UIElement pressed = control == null ? null : ItemsControl.ContainerFromElement(control, e.OriginalSource as DependencyObject) as UIElement;
            if (pressed == null || e.ClickCount != 1)
            {
                return;
            }
            _pressPoint = e.GetPosition(control);
            _pressedItem = pressed;

            // A plain press on one of several selected items would select only that item and so
            // drop the rest from the drag; the narrowing waits until the button comes up undragged.
            ListBoxItem item = pressed as ListBoxItem;
            ListBox listBox = control as ListBox;
            if (listBox != null && item != null && item.IsSelected && listBox.SelectedItems.Count > 1 && Keyboard.Modifiers == ModifierKeys.None)
            {
                _keepSelection = item;
                e.Handled = true;
            }
        }

        private static void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            ListBox listBox = sender as ListBox;
            if (_keepSelection != null && listBox != null)
            {
                object item = listBox.ItemContainerGenerator.ItemFromContainer(_keepSelection);
                listBox.SelectedItems.Clear();
                listBox.SelectedItem = item;
            }
            _pressPoint = null;
            _pressedItem = null;
            _keepSelection = null;
        }

        private static void OnMouseMove(object sender, MouseEventArgs e)
        {
            ItemsControl control = sender as ItemsControl;
            if (control == null || _pressPoint == null || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }
            Vector moved = e.GetPosition(control) - _pressPoint.Value;
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }
            UIElement sourceItem = _pressedItem;
            _pressedItem = null;
            _pressPoint = null;
            _keepSelection = null;
            if (ItemsControl.ItemsControlFromItemContainer(sourceItem) != control)
            {
                return;
            }

            DragInfo dragInfo = new DragInfo
            {
                VisualSource = control,
                VisualSourceItem = sourceItem,
                SourceCollection = control.ItemsSource ?? control.Items,
                SourceItems = DraggedItems(control, control.ItemContainerGenerator.ItemFromContainer(sourceItem))
            };
            (GetDragHandler(control) ?? DefaultDragSource).StartDrag(dragInfo);
            if (dragInfo.Effects == DragDropEffects.None || dragInfo.Data == null)
            {
                return;
            }
            _dragInfo = dragInfo;
            try
            {
                System.Windows.DragDrop.DoDragDrop(control, new DataObject(DataFormat, dragInfo.Data), dragInfo.Effects);
            }
            finally
            {
                _dragInfo = null;
            }
        }

        /// <summary>
        /// The selected items in display order when the pressed item is among them, otherwise the
        /// pressed item alone.
        /// </summary>
        private static IEnumerable DraggedItems(ItemsControl control, object pressed)
        {
            ListBox listBox = control as ListBox;
            // Only a ListBox's selection is dragged as a group in this stub. The library also
            // gathers the selected items of other selecting controls, such as a DataGrid or a
            // TreeView.
            if (listBox == null || !listBox.SelectedItems.Contains(pressed))
            {
                return new[] { pressed };
            }
            List<object> items = new List<object>();
            foreach (object item in listBox.Items)
            {
                if (listBox.SelectedItems.Contains(item))
                {
                    items.Add(item);
                }
            }
            return items;
        }

        private static void OnDragOver(object sender, DragEventArgs e)
        {
            DropInfo dropInfo = MakeDropInfo(sender, e);
            if (dropInfo == null)
            {
                return;
            }
            (GetDropHandler((UIElement)sender) ?? DefaultDropTarget).DragOver(dropInfo);
            // This stub draws no drag adorner or insertion line. The library can show a drag
            // adorner, and its default drop handler marks the insert position with a line.
            e.Effects = dropInfo.Effects;
            e.Handled = true;
        }

        private static void OnDrop(object sender, DragEventArgs e)
        {
            DropInfo dropInfo = MakeDropInfo(sender, e);
            if (dropInfo == null)
            {
                return;
            }
            IDropTarget handler = GetDropHandler((UIElement)sender) ?? DefaultDropTarget;
            handler.DragOver(dropInfo);
            if (dropInfo.Effects != DragDropEffects.None)
            {
                handler.Drop(dropInfo);
            }
            e.Effects = dropInfo.Effects;
            e.Handled = true;
        }

        /// <summary>
        /// Describes a drag over an ItemsControl. The insert index is that of the item under the
        /// mouse, or the one after it when the mouse is past the item's middle; past the last item
        /// it is the item count. Drags not started by this class are left alone (null).
        /// </summary>
        private static DropInfo MakeDropInfo(object sender, DragEventArgs e)
        {
            ItemsControl control = sender as ItemsControl;
            // Only drags started by this class on an ItemsControl reach a drop handler in this
            // stub. The library also passes drags from elsewhere, such as files from other
            // applications, to the drop handler, with DragInfo left null.
            if (control == null || _dragInfo == null || !e.Data.GetDataPresent(DataFormat))
            {
                return null;
            }
            int insertIndex = control.Items.Count;
            FrameworkElement container = ItemsControl.ContainerFromElement(control, e.OriginalSource as DependencyObject) as FrameworkElement;
            int index = container == null ? -1 : control.ItemContainerGenerator.IndexFromContainer(container);
            if (index >= 0)
            {
                // Only the upper or lower half of the item sets the index here. The library also
                // handles horizontally laid-out items, using the left or right half.
                insertIndex = e.GetPosition(container).Y > container.ActualHeight / 2 ? index + 1 : index;
            }

            // In a sorted or filtered view the display position is mapped to the position of the
            // same item in the underlying list.
            IEnumerable targetCollection = control.ItemsSource ?? control.Items;
            IList list = TypeUtilities.TryGetList(targetCollection);
            int unfilteredIndex = insertIndex;
            if (list != null && insertIndex >= control.Items.Count)
            {
                unfilteredIndex = list.Count;
            }
            else if (list != null && (insertIndex >= list.Count || !ReferenceEquals(list[insertIndex], control.Items[insertIndex])))
            {
                unfilteredIndex = list.IndexOf(control.Items[insertIndex]);
            }

            return new DropInfo
            {
                Data = e.Data.GetData(DataFormat),
                DragInfo = _dragInfo,
                VisualTarget = control,
                TargetCollection = targetCollection,
                InsertIndex = insertIndex,
                UnfilteredInsertIndex = unfilteredIndex,
                KeyStates = e.KeyStates
            };
        }
    }
}
