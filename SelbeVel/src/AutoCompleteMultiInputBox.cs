/*
 * A WPF input box that turns typed or pasted text into a row of removable item controls, with a
 * text box for new input after them. Delimiter keys, autocomplete selection, multi-part pastes and
 * SetText all go through AddValue, which adds the item to innerGrid and records its text.
 * CalculateLayout runs once items are loaded and their widths are known; it wraps items into rows
 * by margins and then places the text box. The items call back through the RemovableItemListener
 * methods to move selection between themselves or to delete themselves. AddValue appends to the
 * source list, so SourceList must be set before any value is added.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace SelbeVel {
    public partial class AutoCompleteMultiInputBox : UserControl, AutoCompleteRemovableItem.RemovableItemListener {
        /// <summary>
        /// Autocomplete source list; the SourceList setter and AddValue append entered values
        /// missing from it, so it grows as entries are added.
        /// </summary>
        private List<string> _sourceList;
        /// <summary>
        /// Strings that split pasted text into several entries; while empty, pastes go into the
        /// text box unchanged.
        /// </summary>
        private List<string> _delimitChars = new List<string>();
        private List<System.Windows.Input.Key> _delimitKeys = new List<System.Windows.Input.Key>();
        private AutoCompleteManager _manager;
        /// <summary>
        /// Records whether the text box was already empty when Backspace went down; it is read on
        /// key up, so a Backspace that only deletes the last character (e.g. "a" to "") doesn't
        /// also select the last item.
        /// </summary>
        private bool _wasEmpty = false;
        /// <summary>
        /// _items and _entries are parallel: index i of one is the item for index i of the other,
        /// and OnDeleteItem removes both at the same index.
        /// </summary>
        private List<AutoCompleteRemovableItem> _items = new List<AutoCompleteRemovableItem>();
        private List<string> _entries = new List<string>();
        /// <summary>
        /// Set of the strings in _sourceList, used to avoid appending the same string twice; every
        /// stored value is true.
        /// </summary>
        private Dictionary<string, bool> _entryMap = new Dictionary<string, bool>();
        public Action OnItemDeleted { get; set; }
        /// <summary>
        /// OnPermanentlyDeleteItem only raises this; removing the item from the box is left to the
        /// handler.
        /// </summary>
        public Action<AutoCompleteRemovableItem> OnItemPermanentlyDeleted { get; set; }

        public AutoCompleteMultiInputBox() {
            InitializeComponent();
            _delimitKeys.Add(System.Windows.Input.Key.Return);
            Initialize();
        }

        public event EventHandler DropdownClicked;

        /// <summary>
        /// Replaces both lists; if the key list is left empty, the next key press puts Return back
        /// into it.
        /// </summary>
        public void setDelimiters(List<string> chars, List<System.Windows.Input.Key> keys) {
            _delimitChars.Clear();
            _delimitChars.AddRange(chars);
            _delimitKeys.Clear();
            _delimitKeys.AddRange(keys);
        }

        public TextBox TextBoxInput {
            get { return tbInput; }
        }

        public List<string> SourceList {
            get {
                return _sourceList;
            }
            // Rebuilds the map from the new list, then appends current entries it lacks, changing
            // the caller's list in place; e.g. value ["a","b"] with entries ["c","a"] becomes
            // ["a","b","c"]. The manager is created on the first set only; later sets swap in a
            // new provider.
            set {
                _sourceList = value;

                _entryMap.Clear();
                foreach (string str in _sourceList)
                    _entryMap[str] = true;
                foreach (string str in _entries)
                {
                    bool exists = false;
                    if (!_entryMap.TryGetValue(str, out exists) || !exists)
                    {
                        _entryMap[str] = true;
                        _sourceList.Add(str);
                    }
                }

                SimpleStaticDataProvider provider = new SimpleStaticDataProvider(_sourceList);
                if (_manager == null) {
                    _manager = new AutoCompleteManager(tbInput);
                    _manager.OnListItemSelected += new EventHandler(OnListItemSelected);
                }
                _manager.DataProvider = provider;
            }
        }

        /// <summary>
        /// Runs when a suggestion is chosen and takes the text box content as the chosen value; a
        /// duplicate shows the message and leaves the text in place.
        /// </summary>
        private void OnListItemSelected(object sender, EventArgs e) {
            string text = tbInput.Text.Trim();
            if (!CheckForDuplicate(text)) {
                this.AddValue(text, true);
                if (tbInput.Text.Length > 0)
                    tbInput.Text = "";
            }
        }

        protected void Initialize() {
            tbInput.PreviewKeyDown += tbInput_PreviewKeyDown;
            tbInput.PreviewKeyUp += tbInput_PreviewKeyUp;
            DataObject.AddPastingHandler(tbInput, this.Pasting);
            btnDropdown.Click += btnDropdown_Click;
        }

        private void tbInput_PreviewKeyUp(object sender, KeyEventArgs e) {
            if (e.Key == System.Windows.Input.Key.Back && _wasEmpty) {
                if (_items.Count > 0)
                    _items[_items.Count - 1].Select(this);
                e.Handled = true;
            }
        }

        private void btnDropdown_Click(object sender, RoutedEventArgs e) {
            if (DropdownClicked != null)
                DropdownClicked(this, e);
        }

        /// <summary>
        /// An empty key list gets Return back and marks this press handled, and the same press is
        /// then tested against that list.
        /// </summary>
        private void tbInput_PreviewKeyDown(object sender, KeyEventArgs e) {
            if (_delimitKeys.Count == 0) {
                _delimitKeys.Add(System.Windows.Input.Key.Return);
                e.Handled = true;
            }
            if (_delimitKeys.Contains(e.Key)) {
                string text = tbInput.Text.Trim();
                // Return on blank text passes through unhandled; another delimiter key on blank
                // text is swallowed, AddValue ignores the empty string, and any whitespace is
                // cleared.
                if (e.Key == System.Windows.Input.Key.Return && text.Length <= 0)
                    return;
                // A duplicate keeps its text in the box and the key is swallowed.
                if (this.CheckForDuplicate(text)) {
                    e.Handled = true;
                    return;
                }
                this.AddValue(text, true);
                if (tbInput.Text.Length > 0)
                    tbInput.Text = "";
                e.Handled = true;
            } else if (e.Key == System.Windows.Input.Key.Left && tbInput.Text.Length == 0) {
                if (_items.Count > 0)
                    _items[_items.Count - 1].Select(this);
                e.Handled = true;
            } else if (e.Key == System.Windows.Input.Key.Back) {
                _wasEmpty = tbInput.Text.Length == 0;
            }
        }

        /// <summary>
        /// Exact, case-sensitive match against the entries; each true result also shows a message
        /// box.
        /// </summary>
        protected bool CheckForDuplicate(string text) {
            if (!_entries.Contains(text)) {
                return false;
            }
            MessageBox.Show("An entry called '" + text + "' already exists.", "Name Already Used");
            return true;
        }

        /// <summary>
        /// One part after splitting gives a normal paste. Text made only of delimiters is added
        /// whole. Otherwise every part but the last becomes an entry and the last goes into the
        /// text box; e.g. delimiters [","] and "a,b,c" add a and b and append "c". Non-string data
        /// falls through to CancelCommand and is dropped.
        /// </summary>
        private void Pasting(object sender, DataObjectPastingEventArgs e) {
            if (e.DataObject.GetDataPresent(typeof(string))) {
                string text = e.DataObject.GetData(typeof(string)) as string;
                if (text != null) {
                    if (_delimitChars.Count > 0) {
                        string[] parts = text.Split(_delimitChars.ToArray(), StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length == 1) {
                            return;
                        }
                        if (parts.Length == 0) {
                            if(CheckForDuplicate(text))
                                return;
                            AddValue(text, true);
                        }
                        else {
                            bool reposition = false;

                            for (int i = 0; i < parts.Length; i++) {
                                if (i != parts.Length - 1) {
                                    if (!CheckForDuplicate(parts[i])) {
                                        // Only the second-to-last part schedules layout, so layout
                                        // runs once after that item loads.
                                        AddValue(parts[i], i == parts.Length - 2);
                                        reposition = true;
                                    }
                                } else {
                                    tbInput.AppendText(parts[i]);
                                }
                            }
                            // If every part before the last was a duplicate, no Loaded-driven
                            // layout was scheduled, so lay out now.
                            if (!reposition)
                                CalculateLayout();
                        }
                    } else {
                        return;
                    }
                }
            }

            e.CancelCommand();
        }  

        /// <summary>
        /// Replaces all entries without checking for duplicates; layout waits for the last item's
        /// Loaded event, or runs at once when no values are given.
        /// </summary>
        public void SetText(List<string> values) {
            if (_entries.Count > 0) {
                _entries.Clear();
                foreach (AutoCompleteRemovableItem item in _items) {
                    innerGrid.Children.Remove(item);
                }
                _items.Clear();
            }

            for (int i = 0; i < values.Count; i++) {
                this.AddValue(values[i], i == values.Count - 1);
            }
            if (_items.Count == 0)
                CalculateLayout();
        }

        public List<string> GetValues() {
            List<string> list = new List<string>();
            list.AddRange(_entries);
            string text = tbInput.Text.Trim();
            // Includes pending typed text unless it is already an entry. An existing name typed
            // without Return still counts: _entryMap also holds the source list, so checking it
            // would drop exactly the names that match existing groups.
            if (text.Length > 0 && !_entries.Contains(text)) {
                list.Add(text);
            }
            return list;
        }

        /// <summary>
        /// Null or empty text is ignored, and duplicates are not checked here, so callers run
        /// CheckForDuplicate first. Layout is tied to the item's Loaded event because its
        /// ActualWidth is zero until then.
        /// </summary>
        public void AddValue(string text, bool doLayout) {
            if (string.IsNullOrEmpty(text)) {
                return;
            }

            AutoCompleteRemovableItem item = new AutoCompleteRemovableItem(this, text);
            innerGrid.Children.Add(item);
            _entries.Add(text);
            _items.Add(item);

            if (!_entryMap.ContainsKey(text))
            {
                _entryMap[text] = true;
                _sourceList.Add(text);
            }

            if (doLayout)
            {
                item.Loaded += new RoutedEventHandler(OnItemLoaded);
            }
        }

        private void OnItemLoaded(object sender, RoutedEventArgs e) {
            CalculateLayout();
        }

        /// <summary>
        /// Flow layout by left and top margins: items go left to right, wrapping when the next
        /// would pass the scroller width minus 23, with 28 per row. E.g. a width of 200 and three
        /// items 80 wide: (0,0), (80,0), then 160+80=240 &gt; 177, so (0,28).
        /// </summary>
        protected void CalculateLayout() {
            double h = 0;
            double v = 0;
            foreach (AutoCompleteRemovableItem item in _items) {
                double itemWidth = item.ActualWidth;
                if (itemWidth + h > scroller.ActualWidth - 23) {
                    h = 0;
                    v += 28;
                }
                if (item.Margin.Left != h || item.Margin.Top != v) {
                    item.Margin = new Thickness(h, v, 0, 0);
                }
                h += itemWidth;
            }
            // The text box wraps too when under 50 units of the control's width remain after the
            // last item.
            if (this.ActualWidth > 0 && (this.ActualWidth - h) < 50) {
                h = 0;
                v += 28;
            }
            if (tbInput.Margin.Left != h || tbInput.Margin.Top != v) {
                // When the text box moves and 50 or fewer units remain after subtracting 23, it
                // goes below by the last item's actual height, not the fixed 28.
                if (this.ActualWidth - h - 23 <= 50 && _items.Count > 0) {
                    v += _items[_items.Count - 1].ActualHeight;
                    h = 0;
                }
                tbInput.Margin = new Thickness(h, v, tbInput.Margin.Right, 0);
            }
            // The text box's ActualHeight is 0 until it has been measured; the grid height stays
            // unchanged until then.
            if (tbInput.ActualHeight > 0 && mainGrid.Height != v + tbInput.ActualHeight + 2) {
                mainGrid.Height = v + tbInput.ActualHeight + 2;
            }
            this.Height = mainGrid.Height;
        }

        public List<string> DelimitChars {
            get { return _delimitChars; }
        }

        public List<System.Windows.Input.Key> DelimitKeys {
            get { return _delimitKeys; }
        }

        public List<string> Entries {
            get { return _entries; }
        }

        /// <summary>
        /// At the first item or an unknown one nothing changes and the selection stays.
        /// </summary>
        public void OnSelectPrevious(AutoCompleteRemovableItem item) {
            int index = _items.IndexOf(item);
            if (index <= 0) {
                return;
            }
            AutoCompleteRemovableItem previousItem = _items[index - 1];
            item.Deselect();
            previousItem.Select(this);
        }

        /// <summary>
        /// From the last item focus moves to the text box; that item's Deselect is not called here.
        /// </summary>
        public void OnSelectNext(AutoCompleteRemovableItem item) {
            int index = _items.IndexOf(item);
            if (index < 0) {
                return;
            }
            if (index == _items.Count - 1) {
                Keyboard.Focus(tbInput);
                return;
            }
            AutoCompleteRemovableItem nextItem = _items[index + 1];
            item.Deselect();
            nextItem.Select(this);
        }

        /// <summary>
        /// After removal, index points at the item that followed, or past the end when the last was
        /// deleted; e.g. deleting B from [A,B,C] selects C, and deleting C selects B.
        /// </summary>
        public void OnDeleteItem(AutoCompleteRemovableItem item, bool selectPrevious) {
            int index = _items.IndexOf(item);
            if (index < 0) {
                return;
            }
            _items.RemoveAt(index);
            _entries.RemoveAt(index);
            innerGrid.Children.Remove(item);
            CalculateLayout();
            if (selectPrevious && _items.Count > 0) {
                _items[index != _items.Count ? index : index - 1].Select(this);
            } else {
                Keyboard.Focus(tbInput);
            }
            if (OnItemDeleted != null)
                OnItemDeleted();
        }

        /// <summary>
        /// Only raises OnItemPermanentlyDeleted; the item stays in both lists.
        /// </summary>
        public void OnPermanentlyDeleteItem(AutoCompleteRemovableItem item, bool selectPrevious) {
            if (OnItemPermanentlyDeleted != null)
                OnItemPermanentlyDeleted(item);
        }


    }
}
