using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace SelbeVel
{
    /// <summary>
    /// One group input of the import dialogs and the song editor: the names typed or picked for
    /// one kind of group, over an AutoCompleteMultiInputBox that suggests the existing names. Its
    /// dropdown button lists the existing names not chosen yet.
    /// </summary>
    /// <remarks>
    /// Made without a control, it keeps the names itself (AddValue, SetValues), which is how a
    /// group list is filled where no window is shown.
    /// </remarks>
    public class MultiInputBox
    {
        private readonly AutoCompleteMultiInputBox _box;
        private readonly bool _hasBox;
        private readonly List<string> _values = new List<string>();
        private List<string> _items = new List<string>();

        public MultiInputBox(AutoCompleteMultiInputBox box)
        {
            _box = box;
            _hasBox = box != null;
            if (_hasBox)
                AttachBox();
        }

        /// <summary>
        /// An input with no control behind it.
        /// </summary>
        public MultiInputBox()
        {
        }

        /// <summary>
        /// The chosen names, with a name still being typed in the box.
        /// </summary>
        public List<string> GetValues()
        {
            if (_hasBox)
                return GetBoxValues();
            return new List<string>(_values);
        }

        /// <summary>
        /// Replaces the suggested names.
        /// </summary>
        public void UpdateItems(List<string> items)
        {
            // The box keeps the list it is given and adds its own entries to it, so it gets a
            // copy.
            _items = items != null ? new List<string>(items) : new List<string>();
            if (_hasBox)
                SetBoxItems(new List<string>(_items));
        }

        /// <summary>
        /// Adds a chosen name; a name already chosen is not added again.
        /// </summary>
        public void AddValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return;
            if (_hasBox)
                AddBoxValue(value);
            else if (!_values.Contains(value))
                _values.Add(value);
        }

        /// <summary>
        /// Replaces the chosen names.
        /// </summary>
        public void SetValues(List<string> values)
        {
            List<string> list = new List<string>();
            if (values != null)
            {
                foreach (string value in values)
                {
                    if (!string.IsNullOrEmpty(value) && !list.Contains(value))
                        list.Add(value);
                }
            }
            if (_hasBox)
            {
                SetBoxValues(list);
            }
            else
            {
                _values.Clear();
                _values.AddRange(list);
            }
        }

        // The members below touch the control; they are apart so the rest runs without WPF.

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AttachBox()
        {
            // The box adds to its source list without checking it was set, so it gets one at once.
            if (_box.SourceList == null)
                _box.SourceList = new List<string>();
            _box.DropdownClicked += Box_DropdownClicked;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private List<string> GetBoxValues()
        {
            return _box.GetValues();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetBoxItems(List<string> items)
        {
            _box.SourceList = items;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddBoxValue(string value)
        {
            if (!_box.Entries.Contains(value))
                _box.AddValue(value, true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetBoxValues(List<string> values)
        {
            _box.SetText(values);
        }

        private void Box_DropdownClicked(object sender, System.EventArgs e)
        {
            ContextMenu menu = new ContextMenu();
            foreach (string item in _items)
            {
                if (_box.Entries.Contains(item))
                    continue;
                MenuItem menuItem = new MenuItem();
                // The header is set as a TextBlock so an underscore in a name is not taken as an
                // access key.
                menuItem.Header = new TextBlock { Text = item };
                string name = item;
                menuItem.Click += (s, args) => AddBoxValue(name);
                menu.Items.Add(menuItem);
            }
            if (menu.Items.Count == 0)
                return;

            menu.MaxHeight = 400;
            menu.PlacementTarget = _box;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }
}
