using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SelbeVel
{
    /// <summary>
    /// One chosen name in an AutoCompleteMultiInputBox: a small rounded box with the name and a
    /// remove button. Clicking the name selects it; while selected, Left and Right move to the
    /// neighbouring items, Backspace and Delete remove it and Shift+Delete asks the listener to
    /// delete it for good. The owner places it through Margin, so it keeps to the top left.
    /// </summary>
    public class AutoCompleteRemovableItem : UserControl
    {
        /// <summary>
        /// Told when the user moves away from or removes an item.
        /// </summary>
        public interface RemovableItemListener
        {
            void OnSelectPrevious(AutoCompleteRemovableItem item);
            void OnSelectNext(AutoCompleteRemovableItem item);
            void OnDeleteItem(AutoCompleteRemovableItem item, bool selectPrevious);
            void OnPermanentlyDeleteItem(AutoCompleteRemovableItem item, bool selectPrevious);
        }

        private static readonly Brush NormalBackground = new SolidColorBrush(Color.FromRgb(0xDD, 0xE8, 0xF5));
        private static readonly Brush NormalBorder = new SolidColorBrush(Color.FromRgb(0x9B, 0xB7, 0xD9));

        private RemovableItemListener _listener;
        private readonly string _text;
        private readonly Border _border;
        private readonly TextBlock _label;
        private readonly Button _removeButton;
        private bool _selected;

        public AutoCompleteRemovableItem(RemovableItemListener listener, string text)
        {
            _listener = listener;
            _text = text ?? "";

            HorizontalAlignment = HorizontalAlignment.Left;
            VerticalAlignment = VerticalAlignment.Top;
            Focusable = true;
            IsTabStop = false;
            FocusVisualStyle = null;

            _label = new TextBlock();
            _label.Text = _text;
            _label.VerticalAlignment = VerticalAlignment.Center;
            _label.Margin = new Thickness(4, 0, 2, 0);

            _removeButton = new Button();
            _removeButton.Content = "\u2715";
            _removeButton.FontSize = 9;
            _removeButton.Width = 16;
            _removeButton.Height = 16;
            _removeButton.Padding = new Thickness(0);
            _removeButton.Margin = new Thickness(0, 0, 2, 0);
            _removeButton.VerticalAlignment = VerticalAlignment.Center;
            _removeButton.Background = Brushes.Transparent;
            _removeButton.BorderThickness = new Thickness(0);
            _removeButton.Focusable = false;
            _removeButton.Cursor = Cursors.Hand;
            _removeButton.ToolTip = "Remove";
            _removeButton.Click += RemoveButton_Click;

            StackPanel panel = new StackPanel();
            panel.Orientation = Orientation.Horizontal;
            panel.Children.Add(_label);
            panel.Children.Add(_removeButton);

            _border = new Border();
            _border.CornerRadius = new CornerRadius(3);
            _border.BorderThickness = new Thickness(1);
            // The owner lays items out in rows 28 pixels apart, so the item stays 26 high with
            // its gap.
            _border.Height = 24;
            _border.Margin = new Thickness(0, 1, 3, 1);
            _border.Child = panel;
            Content = _border;

            ShowSelected(false);

            PreviewMouseLeftButtonDown += Item_PreviewMouseLeftButtonDown;
            PreviewKeyDown += Item_PreviewKeyDown;
            LostKeyboardFocus += (sender, e) => ShowSelected(false);
        }

        /// <summary>
        /// Highlights the item and gives it the keyboard focus; later keys go to this listener.
        /// </summary>
        public void Select(RemovableItemListener owner)
        {
            if (owner != null)
                _listener = owner;
            ShowSelected(true);
            Focus();
            Keyboard.Focus(this);
        }

        public void Deselect()
        {
            ShowSelected(false);
        }

        private void ShowSelected(bool selected)
        {
            _selected = selected;
            if (selected)
            {
                _border.Background = SystemColors.HighlightBrush;
                _border.BorderBrush = SystemColors.HighlightBrush;
                _label.Foreground = SystemColors.HighlightTextBrush;
                _removeButton.Foreground = SystemColors.HighlightTextBrush;
            }
            else
            {
                _border.Background = NormalBackground;
                _border.BorderBrush = NormalBorder;
                _label.Foreground = SystemColors.ControlTextBrush;
                _removeButton.Foreground = SystemColors.ControlTextBrush;
            }
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            // The button removes the item and sends the focus back to the text box.
            if (_listener != null)
                _listener.OnDeleteItem(this, false);
            e.Handled = true;
        }

        private void Item_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A press on the remove button is left to the button.
            if (_removeButton.IsMouseOver)
                return;
            Select(_listener);
            e.Handled = true;
        }

        private void Item_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_listener == null)
                return;

            switch (e.Key)
            {
                case System.Windows.Input.Key.Left:
                    _listener.OnSelectPrevious(this);
                    e.Handled = true;
                    break;
                case System.Windows.Input.Key.Right:
                case System.Windows.Input.Key.Tab:
                    _listener.OnSelectNext(this);
                    e.Handled = true;
                    break;
                case System.Windows.Input.Key.Back:
                    _listener.OnDeleteItem(this, true);
                    e.Handled = true;
                    break;
                case System.Windows.Input.Key.Delete:
                    if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                        _listener.OnPermanentlyDeleteItem(this, true);
                    else
                        _listener.OnDeleteItem(this, true);
                    e.Handled = true;
                    break;
            }
        }
    }
}
