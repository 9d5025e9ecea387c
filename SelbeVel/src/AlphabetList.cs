/*
 * Turns a list of items into a clickable index of leading letters shown in a ListBox.
 * UpdateLetters reads the first character of each item's text and builds the entry strings, then
 * makes them the ListBox's ItemsSource. A click maps the clicked row back to the same string list
 * and passes that string to the listener. A selection is cleared shortly after it happens, so rows
 * act as buttons rather than keeping a highlight. UpdateList or UpdateLetters must run before
 * clicks can resolve to an entry.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Controls;

namespace SelbeVel
{
	public class AlphabetList<T>
	{
		private IEnumerable<T> _list;
		private ListBox _listBox;
		private List<string> _characters;
		private OnLetterClickListener _listener;
		private bool _addWildcard;

		/// <summary>
		/// Only wires up events; no entries exist until UpdateLetters or UpdateList is called.
		/// </summary>
		public AlphabetList(ListBox view, IEnumerable<T> list, OnLetterClickListener listener, bool addWildcard) {
			_listBox = view;
			_list = list;
			_listener = listener;
			_addWildcard = addWildcard;

			_listBox.PreviewMouseLeftButtonDown += (sender, e) => {
				// Walks up from the clicked element to its ListBoxItem; clicks on empty space or
				// scrollbars give null and are ignored.
				var item = System.Windows.Controls.ItemsControl.ContainerFromElement(_listBox, e.OriginalSource as System.Windows.DependencyObject) as ListBoxItem;

				if (item != null)
					this.OnItemClick(_listBox.Items.IndexOf(item.Content));
			};

			_listBox.SelectionChanged += (sender, e) => {
				// Waits 125 ms on a pool thread, then unselects on the UI thread through the
				// Dispatcher, so the selection flashes briefly and the same entry can be clicked
				// again.
				ThreadPool.QueueUserWorkItem((o) => {
					try {
						Thread.Sleep(125);
						_listBox.Dispatcher.Invoke(() => {
							_listBox.UnselectAll();
						});
					}
					catch (System.Threading.ThreadInterruptedException ) { }
				});
			};
		}

		public ListBox List { get { return _listBox; } }

		public void UpdateList (IEnumerable<T> list) {
			_list = list;
			UpdateLetters ();
		}

		public void UpdateLetters () {
			_characters = new List<string> ();

			Dictionary<string, bool> already_added = new Dictionary<string, bool> ();

			string last = "";

			// Counts every item, including ones with empty text, and is used only to decide
			// whether "?" is added.
			int valid = 0;
			foreach (T t in _list) {
				valid++;

				string cur = t.ToString ();
				if (cur.Length <= 0)
					continue;

				if (char.IsLetter (cur [0])) {
					String new_char = char.ToUpper (cur [0]).ToString ();
					// Runs only when the letter differs from the previous item's letter. Example:
					// "Apple", "Banana", "Avocado" gives "A", "B", then "AV", because "A" was
					// already added but the previous letter was "B".
					if (!last.Equals (new_char)) {
						bool in_add_list = false;
						already_added.TryGetValue (new_char, out in_add_list);
						if (!in_add_list) {
							_characters.Add (new_char);
							already_added [new_char] = true;
						} else if (cur.Length >= 2) {
							String new_char2 = cur.ToUpper ().Substring (0, 2); // 2 characters
							_characters.Add (new_char2);
						}
						last = new_char;
					}
				} else if (_characters.Count == 0) {
					_characters.Add ("#");
				} else {
					// Keeps a single "#" for all non-letter starts by inserting it at the front
					// when it is not already there.
					if (!_characters [0].Equals ("#"))
						_characters.Insert (0, "#");
				}
			}
			_characters.Sort ();

			// "?" is appended after sorting, so it stays last.
			if (_addWildcard && valid > 0)
				_characters.Add ("?");

			_listBox.ItemsSource = _characters;
		}

		protected void OnItemClick (int pos) {
			try {
				if (pos < 0)
					return;

				// Positions match _characters because that list is the ItemsSource; exceptions,
				// such as an index out of range, are swallowed.
				string ch = _characters [pos];

				if (_listener != null)
					_listener.OnLetterClicked (this, ch);
			}
			catch (System.Exception ) { }
		}

		public interface OnLetterClickListener {
			void OnLetterClicked (AlphabetList<T> view, string letter);
		}
	}
}
