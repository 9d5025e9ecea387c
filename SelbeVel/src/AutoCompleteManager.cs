using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace SelbeVel
{
    /// <summary>
    /// Shows the names its data provider suggests for the text typed in a TextBox, in a popup list
    /// under the box. Up and Down walk the list and put the highlighted name in the box; Return,
    /// Tab or a click picks it and raises OnListItemSelected. Down in an empty box shows every
    /// name; Escape closes the list.
    /// </summary>
    public class AutoCompleteManager
    {
        private readonly TextBox _textBox;
        private readonly Popup _popup;
        private readonly ListBox _listBox;
        private IAutoCompleteDataProvider _dataProvider;
        private Window _window;
        // Set while the manager itself writes the box, so that write does not query again.
        private bool _settingText;
        // What the user typed before walking the list, put back when Up leaves its top.
        private string _typedText = "";

        public event EventHandler OnListItemSelected;

        public AutoCompleteManager(TextBox textBox)
        {
            _textBox = textBox;

            _listBox = new ListBox();
            // The list never takes the keyboard focus, so typing goes on in the box.
            _listBox.Focusable = false;
            _listBox.MaxHeight = 200;
            _listBox.BorderThickness = new Thickness(0);
            _listBox.PreviewMouseLeftButtonDown += ListBox_PreviewMouseLeftButtonDown;

            Border border = new Border();
            border.BorderBrush = SystemColors.ActiveBorderBrush;
            border.BorderThickness = new Thickness(1);
            border.Background = SystemColors.WindowBrush;
            border.Child = _listBox;

            _popup = new Popup();
            _popup.PlacementTarget = textBox;
            _popup.Placement = PlacementMode.Bottom;
            // The list closes itself (focus leaving the box, the window moving or losing the
            // activation), so the click that leaves it is not swallowed by the popup.
            _popup.StaysOpen = true;
            _popup.Focusable = false;
            _popup.Child = border;

            textBox.TextChanged += TextBox_TextChanged;
            textBox.PreviewKeyDown += TextBox_PreviewKeyDown;
            textBox.LostKeyboardFocus += TextBox_LostKeyboardFocus;
        }

        /// <summary>
        /// Where the suggestions come from; null offers nothing. Setting it closes an open list.
        /// </summary>
        public IAutoCompleteDataProvider DataProvider
        {
            get { return _dataProvider; }
            set
            {
                _dataProvider = value;
                ClosePopup();
            }
        }

        /// <summary>
        /// When the provider is also an IAutoAppendDataProvider, the rest of the first match is
        /// written after the typed text, selected so that typing on replaces it. Off by default.
        /// </summary>
        public bool AutoAppend { get; set; }

        /// <summary>
        /// The most names shown at once.
        /// </summary>
        public int MaxItems { get; set; } = 50;

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_settingText)
                return;

            _typedText = _textBox.Text;
            if (_typedText.Trim().Length == 0)
            {
                ClosePopup();
                return;
            }

            List<string> items = QueryItems(_typedText);
            // A list holding only what is already typed has nothing to offer.
            if (items.Count == 0 || (items.Count == 1 && string.Equals(items[0], _typedText.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                ClosePopup();
                return;
            }

            ShowItems(items);

            if (AutoAppend && IsInsertion(e))
                AppendFirstMatch(items[0]);
        }

        private static bool IsInsertion(TextChangedEventArgs e)
        {
            foreach (TextChange change in e.Changes)
            {
                if (change.AddedLength > 0 && change.RemovedLength == 0)
                    return true;
            }
            return false;
        }

        private void AppendFirstMatch(string firstMatch)
        {
            IAutoAppendDataProvider appendProvider = _dataProvider as IAutoAppendDataProvider;
            // Only typing at the end of the box is completed.
            if (appendProvider == null || _textBox.CaretIndex != _textBox.Text.Length)
                return;

            string append = appendProvider.GetAppendText(_textBox.Text, firstMatch);
            if (string.IsNullOrEmpty(append))
                return;

            int start = _textBox.Text.Length;
            SetText(_textBox.Text + append);
            _textBox.Select(start, append.Length);
        }

        private List<string> QueryItems(string text)
        {
            List<string> items = new List<string>();
            if (_dataProvider == null)
                return items;

            IEnumerable<string> found = _dataProvider.GetItems(text.Trim());
            if (found == null)
                return items;

            foreach (string item in found)
            {
                if (items.Count >= MaxItems)
                    break;
                items.Add(item);
            }
            return items;
        }

        private void ShowItems(List<string> items)
        {
            _listBox.ItemsSource = items;
            _listBox.SelectedIndex = -1;
            _popup.MinWidth = _textBox.ActualWidth;
            WatchWindow();
            _popup.IsOpen = true;
        }

        private void WatchWindow()
        {
            Window window = Window.GetWindow(_textBox);
            if (window == _window)
                return;
            if (_window != null)
            {
                _window.LocationChanged -= Window_Changed;
                _window.SizeChanged -= Window_Changed;
                _window.Deactivated -= Window_Changed;
            }
            _window = window;
            if (_window != null)
            {
                _window.LocationChanged += Window_Changed;
                _window.SizeChanged += Window_Changed;
                _window.Deactivated += Window_Changed;
            }
        }

        private void Window_Changed(object sender, EventArgs e)
        {
            ClosePopup();
        }

        private void ClosePopup()
        {
            if (_popup.IsOpen)
                _popup.IsOpen = false;
            _listBox.SelectedIndex = -1;
        }

        private void TextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            ClosePopup();
        }

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case System.Windows.Input.Key.Down:
                    if (!_popup.IsOpen)
                    {
                        // Down opens the list: every name for an empty box, else the matches.
                        _typedText = _textBox.Text;
                        List<string> items = QueryItems(_typedText);
                        if (items.Count > 0)
                            ShowItems(items);
                    }
                    else
                    {
                        MoveSelection(1);
                    }
                    e.Handled = true;
                    break;
                case System.Windows.Input.Key.Up:
                    if (_popup.IsOpen)
                    {
                        MoveSelection(-1);
                        e.Handled = true;
                    }
                    break;
                case System.Windows.Input.Key.PageDown:
                    if (_popup.IsOpen)
                    {
                        MoveSelection(10);
                        e.Handled = true;
                    }
                    break;
                case System.Windows.Input.Key.PageUp:
                    if (_popup.IsOpen)
                    {
                        MoveSelection(-10);
                        e.Handled = true;
                    }
                    break;
                case System.Windows.Input.Key.Escape:
                    if (_popup.IsOpen)
                    {
                        if (_listBox.SelectedIndex >= 0)
                            SetText(_typedText);
                        ClosePopup();
                        e.Handled = true;
                    }
                    break;
                case System.Windows.Input.Key.Return:
                case System.Windows.Input.Key.Tab:
                    if (_popup.IsOpen && _listBox.SelectedIndex >= 0)
                    {
                        PickItem(_listBox.SelectedItem as string);
                        e.Handled = true;
                    }
                    else
                    {
                        ClosePopup();
                    }
                    break;
            }
        }

        /// <summary>
        /// Moves the highlight and shows the highlighted name in the box. Moving above the first
        /// name puts the typed text back.
        /// </summary>
        private void MoveSelection(int delta)
        {
            int count = _listBox.Items.Count;
            if (count == 0)
                return;

            int index = _listBox.SelectedIndex + delta;
            if (index >= count)
                index = count - 1;

            if (index < 0)
            {
                _listBox.SelectedIndex = -1;
                SetText(_typedText);
                return;
            }

            _listBox.SelectedIndex = index;
            _listBox.ScrollIntoView(_listBox.SelectedItem);
            SetText(_listBox.SelectedItem as string);
        }

        private void ListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The item is picked on the press and the press is handled, so the list item never
            // takes the focus away from the box.
            ListBoxItem container = ItemsControl.ContainerFromElement(_listBox, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (container == null)
                return;

            PickItem(container.DataContext as string);
            e.Handled = true;
        }

        private void PickItem(string item)
        {
            ClosePopup();
            if (item == null)
                return;

            SetText(item);
            _textBox.Focus();
            if (OnListItemSelected != null)
                OnListItemSelected(this, EventArgs.Empty);
        }

        private void SetText(string text)
        {
            _settingText = true;
            try
            {
                _textBox.Text = text ?? "";
                _textBox.CaretIndex = _textBox.Text.Length;
            }
            finally
            {
                _settingText = false;
            }
        }
    }
}
