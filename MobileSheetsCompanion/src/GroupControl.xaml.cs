/*
 * Lets the user manage the song groups of one kind, chosen by the data manager's GroupId: a list
 * of groups, the songs of the selected group, and a filtered, sortable library list that songs are
 * added from by drag and drop, double-click or context menu. Initialize must run before any other
 * member, because it builds the view model, the filter manager and the library list that every
 * handler relies on. Each change is written through Ldm and then pushed with SendCachedCommands on
 * the connection handler. _curGroup, its Songs, SortedList and ShuffledList, and the view model's
 * GroupSongs rows are shared state that the handlers keep aligned row for row. SetIsColored marks
 * the library songs that belong to the group currently shown.
 */
using SelbeVel;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.Collections.Generic;
using System.Windows.Controls;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using Key = System.Windows.Input.Key;

namespace MobileSheetsCompanion
{
	public partial class GroupControl : UserControl, FilterManager.FilterListener
	{
        /// <summary>
        /// Values stored in SongGroup.SortBy. Playlist order is the only mode that shows the
        /// group's own Songs order directly, reversed when the group is descending; the other modes
        /// show SortedList or ShuffledList.
        /// </summary>
        private const int SortPlaylistOrder = 0;
        private const int SortAlphabetical = 1;
        private const int SortShuffled = 2;
        private const int SortDateCreated = 3;
        private const int SortLastModified = 4;
        private const int SortNumerical = 5;
        /// <summary>
        /// Tab indexes handed to SongEditorDialog to pick the tab that opens first.
        /// </summary>
        private const int DataTabIndex = 1;
        private const int AudioTabIndex = 2;
        private const int MidiTabIndex = 3;
        /// <summary>
        /// Passed as -1 to RefreshEditors and RemoveSongFromGroup where a default group or index is
        /// wanted.
        /// </summary>
        private const int SelectDefaultGroup = -1;
        private const int SelectDefaultIndex = -1;

        /// <summary>
        /// Header that currently shows a sort arrow; clicking it again flips the direction, while
        /// clicking any other header starts at ascending.
        /// </summary>
        private GridViewColumnHeader _lastHeaderClicked;
        /// <summary>
        /// Starts as Ascending, the enum's default value, so the first Sort in Initialize sorts
        /// ascending by title.
        /// </summary>
        private ListSortDirection _lastDirection;
        private bool _ignoreSelection;
        /// <summary>
        /// Reused by Initialize and OnNewSong to apply the last header sort to the library list
        /// again.
        /// </summary>
        private string _lastSortColumn = "Title";
        /// <summary>
        /// Group whose songs fill groupSongsList; null when no group is selected, and most handlers
        /// return early in that case.
        /// </summary>
        private SongGroup _curGroup;
        private FilterManager _filterManager;
        private GroupControlViewModel _viewModel;
        private GroupDataManager _dataManager;
        private MainWindow _owner;
        public SongGroup CurrentGroup
        {
            get
            {
                return _curGroup;
            }
        }
		private ConnectionHandler _connHandler;

        public GroupControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Indexed by _dataManager.GroupId in Initialize, so the order must match the group ids: id
        /// 0 is the setlist, which clearSongsMenuItem_Click also treats as a Setlist. An id outside
        /// 0 to 10 throws on lookup.
        /// </summary>
        private static string[] Styles =
        {
            "SetlistItemColoredStyle",
            "CollectionItemColoredStyle",
            "ArtistItemColoredStyle",
            "AlbumItemColoredStyle",
            "GenreItemColoredStyle",
            "KeyItemColoredStyle",
            "SourceTypeItemColoredStyle",
            "CustomGroupItemColoredStyle",
            "ComposerItemColoredStyle",
            "SignatureItemColoredStyle",
            "YearItemColoredStyle"
        };

        /// <summary>
        /// Wires the control to its owner, connection and data manager. The view model is created
        /// first because RefreshGroups fills it, and FilterList runs before Sort because Sort reads
        /// the default view of the library list's ItemsSource.
        /// </summary>
        public void Initialize(MainWindow owner, ConnectionHandler handler, GroupDataManager manager)
        {
            _dataManager = manager;

            _viewModel = new GroupControlViewModel(this, _dataManager, groupSongsList);

            // Row style is looked up by key in this control's resources, using the name chosen for
            // this group kind.
            librarySongList.ItemContainerStyle = (Style)Resources[Styles[_dataManager.GroupId]];
            librarySongList.ItemsSource = _viewModel.LibrarySongs;
            RefreshGroups();

            _owner = owner;
            _connHandler = handler;

            _filterManager = new FilterManager();
            _filterManager.Listener = this;
            // This control is the filter manager's listener, so it receives callbacks when the
            // filters change.
            _filterManager.Initialize(MobileSheetsCommonApp.Instance.Ldm, groupsGrid, MobileSheetsCommonApp.Instance.TitleFormatter, MobileSheetsCommonApp.Instance.CaptionFormatter);

            // List setup waits for Loaded, when the list views have been built and shown.
            groupSongsList.Loaded += (o, s) =>
            {
                ViewUtils.SetupListView(groupSongsList, false);
            };

            librarySongList.Loaded += (o, s) =>
            {
                ViewUtils.SetupListView(librarySongList, false);
            };
            FilterList();
            Sort(_lastSortColumn, _lastDirection);
            // Groups are displayed sorted by their Value property, ascending.
            groupList.Items.SortDescriptions.Add(new SortDescription("Value", ListSortDirection.Ascending));
        }

		/// <summary>
		/// Rebuilds the group list from the data manager and keeps the previous selection if that
		/// group is still present. When it is gone, the selection is dropped, so
		/// groupList_SelectionChanged clears the song list.
		/// </summary>
		public void RefreshGroups()
		{
            SongGroup old = groupList.SelectedItem as SongGroup;
            _viewModel.Groups.Clear();
			// ItemsSource is detached while the collection is rebuilt and attached again once it
			// is full.
			groupList.ItemsSource = null;
            foreach (SongGroup group in _dataManager.Groups)
            {
                _viewModel.Groups.Add(group);
            }
            groupList.ItemsSource = _viewModel.Groups;

            // Contains compares with the groups just copied from the data manager, so the old
            // selection survives only if the same group object, or an equal one, is still there.
            if (old != null &&  _viewModel.Groups.Contains(old))
            {
                groupList.SelectedItem = old;
            }
		}

		/// <summary>
		/// Sorts the library list by the clicked column header. Clicking "Title" three times in a
		/// row gives ascending, then descending, then ascending. Padding headers, the filler to the
		/// right of the last column, are ignored.
		/// </summary>
		private void librarySongList_Click(object sender, RoutedEventArgs e)
		{
			GridViewColumnHeader headerClicked = e.OriginalSource as GridViewColumnHeader;
			if (headerClicked != null && headerClicked.Role != GridViewColumnHeaderRole.Padding)
			{
				ListSortDirection direction = headerClicked != _lastHeaderClicked ? ListSortDirection.Ascending : (_lastDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending);
				// The header's text is the sort key, so a header whose content is not a string
				// yields a null key.
				var columnName = headerClicked.Column.Header as string;
				Sort(columnName, direction);
                _lastSortColumn = columnName;

                if (direction == ListSortDirection.Ascending)
                {
                    headerClicked.Column.HeaderTemplate = Resources["HeaderTemplateArrowUp"] as DataTemplate;
                }
                else
                {
                    headerClicked.Column.HeaderTemplate = Resources["HeaderTemplateArrowDown"] as DataTemplate;
                }

                // Only one header carries an arrow at a time, so the arrow on the previously
                // clicked column is removed.
                if (_lastHeaderClicked != null && _lastHeaderClicked != headerClicked)
				{
					_lastHeaderClicked.Column.HeaderTemplate = null;
				}
                _lastHeaderClicked = headerClicked;
                _lastDirection = direction;
			}
		}

		/// <summary>
		/// Replaces the library view's ordering with a custom comparer for the given column and
		/// direction. The cast requires the default view to be a ListCollectionView.
		/// </summary>
		private void Sort(string sortBy, ListSortDirection direction)
		{
            ListCollectionView view = (ListCollectionView) CollectionViewSource.GetDefaultView(librarySongList.ItemsSource);
            view.CustomSort = new MainWindow.ListSorter(sortBy, direction);
            view.Refresh();
		}

        /// <summary>
        /// Opens the dialog for a new group. Its callback adds the group, removes the coloring of
        /// the songs that were shown, and makes the new group current.
        /// </summary>
        private void newGroupMenuItem_Click(object sender, RoutedEventArgs e)
        {
            CreateGroupDialogManager dialog = new CreateGroupDialogManager(_dataManager.GroupId, _dataManager.GroupLabel, (group =>
            {
                _viewModel.Groups.Add(group);
                foreach (SongWrapper wrapper in _viewModel.GroupSongs)
                {
                    _dataManager.SetIsColored(wrapper.Song, false);
                }
                 SelectGroup(group);
                // Setting SelectedItem also runs groupList_SelectionChanged, which clears the
                // shown songs and calls SelectGroup again for the same group.
                groupList.SelectedItem = group;
                _connHandler.SendCachedCommands(new TaskProgress(("Transferring " + _dataManager.GroupType) + " changes", 1, _owner, true));
            }), WindowManager.ApplicationWindow);
            dialog.Show();
        }

        public LibraryDataManager Ldm
        {
            get { return MobileSheetsCommonApp.Instance.Ldm; }
        }

        /// <summary>
        /// Renames the selected group after checking that no other group in the same list and of
        /// the same kind already has the new name. The dialog callback returns false to reject the
        /// name and true to accept it.
        /// </summary>
        private void renameMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (_curGroup == null)
                return;

            var dialog = new GroupNameDialog(_curGroup + "", _dataManager.GroupType, false, true, delegate(GroupNameDialog gnDialog, string name, bool isCopy, bool isEdit)
            {
                // When the name is taken, the custom message tells the user so and nothing is
                // changed.
                if (Ldm.FindSongGroup(_curGroup.DbList, name, _curGroup.GroupId) != null)
                {
                    gnDialog.ShowCustomMessage(string.Format(SelbeVel.Properties.Resources.GroupAlreadyExists, _dataManager.GroupType));
                    return false;
                }

                // The new name is set on the object in memory and then saved to the database.
                _curGroup.SetGroupValue(name);
                Ldm.UpdateGroupValue(_curGroup, name);
                // Detaching ItemsSource drops the selection, which runs groupList_SelectionChanged
                // and sets _curGroup to null. Restoring the saved index selects a group again and
                // reloads its songs, and reattaching makes the list redraw the new name.
                int index = groupList.SelectedIndex;
                groupList.ItemsSource = null;
                groupList.ItemsSource = _viewModel.Groups;
                groupList.SelectedIndex = index;

                _connHandler.SendCachedCommands(new TaskProgress(("Transferring " + _dataManager.GroupType) + " changes", 1, _owner, true));
                return true;
            });
            dialog.Owner = WindowManager.ApplicationWindow;
            dialog.ShowDialog();
        }

        /// <summary>
        /// Asks for confirmation, then removes the coloring of the group's songs, deletes the group
        /// through the data manager and takes it out of the list before pushing the change.
        /// </summary>
        private void deleteMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Are you sure you want to delete " + _dataManager.GroupType + ": " + _curGroup + "?", "Confirm Deletion",
                                   MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
            {
                // Coloring is removed before the group is deleted, while its song list is still
                // there to walk.
                foreach (Song song in _curGroup.Songs)
                {
                    _dataManager.SetIsColored(song, false);
                }
                _dataManager.DeleteGroup(_curGroup);

                _viewModel.Groups.Remove(_curGroup);

                _connHandler.SendCachedCommands(new TaskProgress(("Transferring " + _dataManager.GroupType) + " changes", 1, _owner, true));
                _curGroup = null;
            }
        }

        /// <summary>
        /// Opens one non-modal song editor per selected row of the group list, each on the given
        /// tab. Closing any of them refreshes all editors through the owner.
        /// </summary>
        private void editSong(int tab)
        {
            for (var i = 0; i < groupSongsList.SelectedItems.Count; i++)
            {
                var item = groupSongsList.SelectedItems[i] as SongWrapper;
                var dialog = new SongEditorDialog(tab, item.Song, false, _connHandler, _owner, null);
                dialog.Owner = _owner;
                dialog.Closed += delegate
                {
                    _owner.RefreshEditors(_owner, SelectDefaultGroup);
                };
                dialog.Show();
            }
        }

        private void editSongMenuItem_Click(object sender, RoutedEventArgs e)
        {
            editSong(DataTabIndex);
        }

        /// <summary>
        /// Opens the batch editor for every selected group song, and refreshes only when the modal
        /// dialog returns true.
        /// </summary>
        private void editSongsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var list = new List<Song>();
            for (var i = 0; i < groupSongsList.SelectedItems.Count; i++)
            {
                var item = groupSongsList.SelectedItems[i] as SongWrapper;
                list.Add(item.Song);
            }
            if (list.Count > 0)
            {
                var dialog = new BatchEditDialog(_connHandler, list);
                dialog.Owner = _owner;
                var result = dialog.ShowDialog();
                if (result == true) // Make sure edits were applied before refreshing
                {
                    // The group selection is saved and restored around RefreshEditors and the
                    // owner's Sort, since these can rebuild the lists this control shows.
                    int index = groupList.SelectedIndex;
                    _owner.RefreshEditors(null, SelectDefaultGroup);
                    _owner.Sort();
                    groupList.SelectedIndex = index;
                }
            }
        }

        private void editAudioMenuItem_Click(object sender, RoutedEventArgs e)
        {
            editSong(AudioTabIndex);
        }

        private void editMidiMenuItem_Click(object sender, RoutedEventArgs e)
        {
            editSong(MidiTabIndex);
        }


        /// <summary>
        /// Removes the selected rows from the group, its database record, and its sorted or
        /// shuffled list. With 3 rows selected the prompt ends in "3 songs?", and with one row it
        /// ends in "song?".
        /// </summary>
        private void removeSongMenuItem_Click(object sender, RoutedEventArgs e)
        {
            string symbol = groupSongsList.SelectedItems.Count > 1 ? groupSongsList.SelectedItems.Count + " songs?" : "song?";
            if (MessageBox.Show("Are you sure you want to remove the selected " + symbol, "Confirm Deletion",
                                   MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
            {
                // Walks the selection from the end because removing a row from GroupSongs also
                // takes it out of SelectedItems, which leaves the lower indexes still valid.
                for (var i = groupSongsList.SelectedItems.Count - 1; i >= 0; i--)
                {
                    var item = groupSongsList.SelectedItems[i] as SongWrapper;

                    var song = item.Song;
                    // selectedIndex is the displayed row, which is also the position in SortedList
                    // or ShuffledList. GetSongIndex turns it into the position in Songs.
                    var selectedIndex = groupSongsList.Items.IndexOf(item);
                    var gindex = GetSongIndex(selectedIndex);

                    // Remove from list and DB
                    _curGroup.Songs.RemoveAt(gindex);
                    // The database removal runs after the in-memory removal at the translated
                    // index.
                    Ldm.RemoveSongFromGroup(_curGroup, song, SelectDefaultIndex, false);

                    // Remove from the sort collections if necessary
                    if(_curGroup.SortBy == SortShuffled)
                        _curGroup.ShuffledList.RemoveAt(selectedIndex);
                    else if (_curGroup.SortBy == SortAlphabetical || _curGroup.SortBy == SortDateCreated || _curGroup.SortBy == SortLastModified ||
                        _curGroup.SortBy == SortNumerical)
                        _curGroup.SortedList.RemoveAt(selectedIndex);

                    // With duplicates allowed, another copy may still be in the group, and then
                    // the song keeps its coloring.
                    if(!_curGroup.Songs.Contains(song))
                        _dataManager.SetIsColored(song, false);
                    // The view-model row goes last, because selectedIndex was computed while the
                    // row was still in the list.
                    _viewModel.GroupSongs.RemoveAt(selectedIndex);
                }
                tbSongCount.Text = "# of Songs: " + _viewModel.GroupSongs.Count;
                _connHandler.SendCachedCommands(new TaskProgress(("Transferring " + _dataManager.GroupType) + " changes", 1, _owner, true));
            }
        }
        /// <summary>
        /// Original songs list stores songs alphabetically. Need to get the real index from the groupSongsList.
        /// </summary>
        /// <param name="pos">The row index of the group songs</param>
        /// <returns></returns>
        protected int GetSongIndex(int pos)
        {
            // For sorted and shuffled groups, pos is a row in the sorted or shuffled list, and it
            // has to be translated into the song's position in Songs. When there are duplicates,
            // IndexOf gives the first matching copy. Playlist order uses the row directly, counted
            // from the end when the list is shown descending.
            if (_curGroup.SortBy == SortAlphabetical || _curGroup.SortBy == SortDateCreated || 
                _curGroup.SortBy == SortLastModified || _curGroup.SortBy == SortNumerical)
                return _curGroup.Songs.IndexOf(_curGroup.SortedList[pos]);
            else if (_curGroup.SortBy == SortShuffled)
                return _curGroup.Songs.IndexOf(_curGroup.ShuffledList[pos]);
            else
                return _curGroup.Ascending ? pos : _curGroup.Songs.Count - 1 - pos;
        }

        /// <summary>
        /// Empties the group after confirmation. Each song loses its coloring and its link to the
        /// group, all row wrappers are disposed, and for a setlist (GroupId 0) its song notes are
        /// cleared as well.
        /// </summary>
        private void clearSongsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Are you sure you want to clear all songs from the " + _dataManager.GroupType + "?", "Confirm Clear",
                                   MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
            {
                foreach (Song song in _curGroup.Songs)
                {
                    _dataManager.SetIsColored(song, false);
                    Ldm.RemoveGroupFromSong(_curGroup, song, false);
                }

                foreach (var songWrapper in _viewModel.GroupSongs)
                {
                    songWrapper.Dispose();
                }

                if(_curGroup.GroupId == 0)
                    Ldm.ClearSetlistSongNotes((Setlist)_curGroup, true);
                
                // Songs is cleared only after the loop above has walked it, and the now empty list
                // is then saved with UpdateGroupSongs.
                _curGroup.Songs.Clear();
                _viewModel.GroupSongs.Clear();
                tbSongCount.Text = "# of Songs: " + _viewModel.GroupSongs.Count;
                Ldm.UpdateGroupSongs(_curGroup);
                _connHandler.SendCachedCommands(new TaskProgress(("Transferring " + _dataManager.GroupType) + " changes", 1, _owner, true));
            }
        }

		/// <summary>
		/// Drops everything shown when the connection ends. Row wrappers are disposed first, and
		/// the count label loses its number.
		/// </summary>
		public void OnDisconnect()
		{
            foreach (SongWrapper wrapper in _viewModel.GroupSongs)
            {
                wrapper.Dispose();
            }

            _viewModel.Groups.Clear();
            _viewModel.LibrarySongs.Clear();
            _viewModel.GroupSongs.Clear();
            tbSongCount.Text = "# of Songs: ";
		}

		/// <summary>
		/// Stores a song in the current group and returns true only if it was saved. The caller
		/// then adds the row with AddSongToViewModel.
		/// </summary>
		protected bool AddSongToGroup(Song song)
		{
            if (_curGroup == null)
                return false;

            // The song is colored before the duplicate check. A rejected duplicate is already in
            // the group, so it stays colored either way.
            _dataManager.SetIsColored(song, true);
            if (!_curGroup.AllowsDuplicateSongs && _curGroup.Songs.Contains(song))
			{
				return false;
			}
			
			// Ldm must actually be a SelbeVel.DatabaseManager here, or the cast throws. A failed
			// save shows a message and returns false.
			if (!((SelbeVel.DatabaseManager)Ldm).AddSongToGroup(_curGroup, song))
			{
					MessageBox.Show("Error adding song \"" + song.Title + "\" to " + _dataManager.GroupType, "Error Adding Song", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return false;
				
			}
			
			// A new song goes to the end of the shuffled order. A sorted list is sorted again so
			// the song lands at its sorted position.
			if (_curGroup.ShuffledList != null)
				_curGroup.ShuffledList.Add(song);
			if (_curGroup.SortedList != null)
			{
                if (_curGroup.SortBy == SortAlphabetical)
                {
                    _curGroup.SortAlpha(MobileSheetsCommonApp.Instance.TitleFormatter);
                }
                else if(_curGroup.SortBy == SortDateCreated)
                {
                    _curGroup.SortDateCreated(MobileSheetsCommonApp.Instance.TitleFormatter);
                }
                else if(_curGroup.SortBy == SortLastModified)
                {
                    _curGroup.SortLastModified(MobileSheetsCommonApp.Instance.TitleFormatter);
                }
                else if (_curGroup.SortBy == SortNumerical)
                {
                    _curGroup.SortNumerically(MobileSheetsCommonApp.Instance.TitleFormatter);
                }
			}
            _connHandler.SendCachedCommands(new TaskProgress(("Transferring " + _dataManager.GroupType) + " changes", 1, _owner, true));
            return true;
		}

		/// <summary>
		/// Shows the copy cursor only when a group is selected and the dragged data holds an array
		/// of songs.
		/// </summary>
		private void groupList_DragEnter(object sender, DragEventArgs e)
		{
			if (_curGroup != null && e.Data.GetDataPresent(typeof(Song[])))
				e.Effects = DragDropEffects.Copy;
			else
				e.Effects = DragDropEffects.None;
		}

		/// <summary>
		/// Adds each dropped song on its own. Songs that are rejected, such as duplicates, are
		/// skipped and the rest are still added.
		/// </summary>
		private void groupList_Drop(object sender, DragEventArgs e)
		{
			if (_curGroup == null || groupList.SelectedItem == null)
				return;
			if (e.Data.GetDataPresent(typeof(Song[])))
			{
				foreach (Song song in (Song[])e.Data.GetData(typeof(Song[])))
				{
					if (AddSongToGroup(song))
					{
                        AddSongToViewModel(song);
                        tbSongCount.Text = "# of Songs: " + _viewModel.GroupSongs.Count;
					}
				}
			}
		}

        /// <summary>
        /// Inserts a row for a newly added song where the current sort mode would show it. In
        /// sorted modes the group is sorted again and the row goes to the song's index in
        /// SortedList, appended when that index is past the end. For example, with SortedList A, B,
        /// C and a new B, the row is inserted at 1. With duplicates, IndexOf finds the first copy.
        /// </summary>
        protected void AddSongToViewModel(Song song)
        {
            var wrapper = new SongWrapper(song);
            if (_curGroup.SortBy != SortPlaylistOrder && _curGroup.SortBy != SortShuffled)
            {
                if (_curGroup.SortBy == SortAlphabetical)
                    _curGroup.SortAlpha(MobileSheetsCommonApp.Instance.TitleFormatter);
                else if (_curGroup.SortBy == SortDateCreated)
                    _curGroup.SortDateCreated(MobileSheetsCommonApp.Instance.TitleFormatter);
                else if (_curGroup.SortBy == SortLastModified)
                    _curGroup.SortLastModified(MobileSheetsCommonApp.Instance.TitleFormatter);
                else if (_curGroup.SortBy == SortNumerical)
                    _curGroup.SortNumerically(MobileSheetsCommonApp.Instance.TitleFormatter);

                var newIndex = _curGroup.SortedList.IndexOf(song);
                if (newIndex >= _viewModel.GroupSongs.Count)
                {
                    _viewModel.GroupSongs.Add(wrapper);
                }
                else
                {
                    _viewModel.GroupSongs.Insert(newIndex, wrapper);
                }
            }
            else if (_curGroup.Ascending)
            {
                _viewModel.GroupSongs.Add(wrapper);
            }
            else
            {
                _viewModel.GroupSongs.Insert(0, wrapper);
            }
            // Scrolls the list so the new row is visible.
            groupSongsList.ScrollIntoView(wrapper);
        }

        private void groupList_DragOver(object sender, DragEventArgs e)
        {
        }

		/// <summary>
		/// Removes the coloring of the songs that were shown, then loads the newly selected group
		/// or, with none selected, resets the count and the sort combo.
		/// </summary>
		private void groupList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (SongWrapper wrapper in _viewModel.GroupSongs)
            {
                _dataManager.SetIsColored(wrapper.Song, false);
            }
            _viewModel.GroupSongs.Clear();
            if (groupList.SelectedItem == null)
            {
                _curGroup = null;
                tbSongCount.Text = "# of Songs: ";
                // Index -1 makes cbSort_SelectionChanged return at once, so clearing the combo
                // saves nothing.
                cbSort.SelectedIndex = -1;
            }
            else
            {
                SelectGroup((SongGroup) groupList.SelectedItem);
            }
		}

        private void SelectGroup(SongGroup group)
        {
            _curGroup = group;
            // The sort combo has no "Shuffled" entry, so stored SortBy values from SortShuffled
            // (2) upward sit one slot lower in the combo. Example: SortDateCreated (3) shows as
            // index 2, "Date Created"; SortNumerical (5) shows as index 4. A shuffled group (2)
            // maps to index 1, "Alphabetical", on display only.
            // Setting SelectedIndex and IsChecked raises SelectionChanged and Checked or Unchecked.
            // The flag stops cbSort_SelectionChanged and cbAscending_Checked from saving the sort
            // and sending it to the device just because another group was selected.
            _ignoreSelection = true;
            cbSort.SelectedIndex = _curGroup.SortBy >= SortShuffled ? _curGroup.SortBy - 1 : _curGroup.SortBy;
            cbAscending.IsChecked = _curGroup.Ascending;
            _ignoreSelection = false;
            // The song list is reloaded only after the flag is cleared, so the reload sees the new
            // group and its sort settings.
            RefreshSongList();
        }

        /// <summary>
        /// Rebuilds the group's rows from scratch. Old wrappers are disposed, the group is sorted
        /// again for sorted modes, and each shown song is colored in the library.
        /// </summary>
        private void RefreshSongList()
        {
            foreach(SongWrapper wrapper in _viewModel.GroupSongs)
            {
                wrapper.Dispose();
            }
            _viewModel.GroupSongs.Clear();
            if(_curGroup.SortBy == SortAlphabetical)
                _curGroup.SortAlpha(MobileSheetsCommonApp.Instance.TitleFormatter);
            else if(_curGroup.SortBy == SortDateCreated)
                _curGroup.SortDateCreated(MobileSheetsCommonApp.Instance.TitleFormatter);
            else if(_curGroup.SortBy == SortLastModified)
                _curGroup.SortLastModified(MobileSheetsCommonApp.Instance.TitleFormatter);
            else if (_curGroup.SortBy == SortNumerical)
                _curGroup.SortNumerically(MobileSheetsCommonApp.Instance.TitleFormatter);
			
            // GetSongs is copied into a new list, so the Reverse below changes only the rows shown
            // and not the group's own list.
            List<Song> songs = new List<Song>(_curGroup.GetSongs());
			
            // Only playlist order is reversed here for a descending group.
            if (_curGroup.SortBy == SortPlaylistOrder)
            {
                if (!_curGroup.Ascending)
                {
                    songs.Reverse();
                }
            }
            foreach (Song song in songs)
            {
                _viewModel.GroupSongs.Add(new SongWrapper(song));
                _dataManager.SetIsColored(song, true);
            }
            tbSongCount.Text = "# of Songs: " + _viewModel.GroupSongs.Count;
        }

		/// <summary>
		/// Walks up from the element under the pointer to its ListViewItem. Remove is enabled only
		/// when the right-click hit a row, and batch edit is shown only when more than one row is
		/// selected.
		/// </summary>
		private void groupSongsList_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
		{
			DependencyObject parent = VisualTreeHelper.HitTest(groupSongsList, e.GetPosition(groupSongsList)).VisualHit;
			while (parent != null)
			{
				if (parent is ListViewItem)
					break;
				parent = VisualTreeHelper.GetParent(parent);
			}
            editSongsMenuItem.Visibility = groupSongsList.SelectedItems.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
    		removeSongMenuItem.IsEnabled = parent != null;
			groupSongsContext.IsOpen = true;
		}

		/// <summary>
		/// The same hit test on the group list: rename, copy and delete are enabled only when the
		/// right-click landed on a group item.
		/// </summary>
		private void groupList_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
		{
			DependencyObject parent = VisualTreeHelper.HitTest(groupList, e.GetPosition(groupList)).VisualHit;
			while (parent != null)
			{
				if (parent is ListBoxItem)
					break;
				parent = VisualTreeHelper.GetParent(parent);
			}
			renameMenuItem.IsEnabled = parent != null;
            copyGroupMenuItem.IsEnabled = parent != null;
			deleteMenuItem.IsEnabled = parent != null;
            groupListContext.IsOpen = true;
		}
        
        /// <summary>
        /// Adds the selected library song to the current group. The menu item is enabled only when
        /// a library row and a group are both selected.
        /// </summary>
        private void addToPLMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Song song = (librarySongList.SelectedItem as SongWrapper).Song; 
            if(AddSongToGroup(song))
            {
                AddSongToViewModel(song);
                tbSongCount.Text = "# of Songs: " + _viewModel.GroupSongs.Count;
            }
        }

        /// <summary>
        /// Opens the editor for the selected library song on the data tab, and refreshes all
        /// editors when it closes.
        /// </summary>
        private void editSongMenuItem2_Click(object sender, RoutedEventArgs e)
        {
            var item = librarySongList.SelectedItem as SongWrapper;
            if (item != null)
            {
                Song song = item.Song;
                var dialog = new SongEditorDialog(DataTabIndex, song, false, _connHandler, _owner, null);
                dialog.Owner = _owner;
                dialog.Closed += delegate
                {
                    _owner.RefreshEditors(_owner, SelectDefaultGroup);
                };
                dialog.Show();
            }
        }

        /// <summary>
        /// Add is enabled only when a row was hit and a group is selected. Exceptions raised while
        /// opening the menu are ignored.
        /// </summary>
        private void librarySongList_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DependencyObject parent = VisualTreeHelper.HitTest(librarySongList, e.GetPosition(librarySongList)).VisualHit;
                while (parent != null)
                {
                    if (parent is ListViewItem)
                        break;
                    parent = VisualTreeHelper.GetParent(parent);
                }
                addToPLMenuItem.IsEnabled = parent != null && groupList.SelectedItem != null;
                editSongMenuItem2.IsEnabled = parent != null;
                librarySongListContext.IsOpen = true;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Adds a song that is new to the library and applies the last header sort again.
        /// </summary>
        public void OnNewSong(Song song)
        {
            _viewModel.LibrarySongs.Add(new SongWrapper(song));
            Sort(_lastSortColumn, _lastDirection);
        }

        /// <summary>
        /// Removes every row showing this song from both the library and group lists, walking
        /// backward so that removals don't shift indexes still to be checked. Group data in memory
        /// is not changed here.
        /// </summary>
        public void RemoveSong(Song song)
        {
            for (var i = _viewModel.LibrarySongs.Count - 1; i >= 0; i--)
            {
                if (_viewModel.LibrarySongs[i].Song == song)
                {
                    _viewModel.LibrarySongs.RemoveAt(i);
                }
            }
            for (var i = _viewModel.GroupSongs.Count - 1; i >= 0; i--)
            {
                if (_viewModel.GroupSongs[i].Song == song)
                {
                    _viewModel.GroupSongs.RemoveAt(i);
                }
            }

            _dataManager.SetIsColored(song, false);
        }

		/// <summary>
		/// The Delete key calls the remove handler directly with null arguments, which it doesn't
		/// use.
		/// </summary>
		private void groupSongsList_KeyUp(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Delete && groupSongsList.SelectedIndex >= 0)
				removeSongMenuItem_Click(null, null);
		}

        /// <summary>
        /// Delete on the group list calls the delete handler in the same way, so the confirmation
        /// prompt still appears.
        /// </summary>
        private void groupList_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete && groupList.SelectedIndex >= 0)
                deleteMenuItem_Click(null, null);
        }

		/// <summary>
		/// Adds the library song under the pointer to the current group. The hit test finds the
		/// row, and its content must be a SongWrapper. Exceptions are ignored.
		/// </summary>
		private void librarySongList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (_curGroup == null)
				return;
			try
			{
				DependencyObject parent = VisualTreeHelper.HitTest(librarySongList, e.GetPosition(librarySongList)).VisualHit;
				while (parent != null)
				{
					if (parent is ListViewItem)
						break;
					parent = VisualTreeHelper.GetParent(parent);
				}
				if (parent != null)
				{
                    var wrapper = (((ListViewItem)parent).Content) as SongWrapper;
                    Song song = wrapper == null ? null : wrapper.Song;
                    if (song != null && AddSongToGroup(song))
					{
                        AddSongToViewModel(song);
                        tbSongCount.Text = "# of Songs: " + _viewModel.GroupSongs.Count;
					}
				}
			}
			catch (Exception)
			{
			}
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The group song list is bound here, on Loaded, so _viewModel must already exist from
            // Initialize.
            groupSongsList.ItemsSource = _viewModel.GroupSongs;
        }
		/// <summary>
		/// Runs after songs are dropped onto the group song list. A reorderable group in playlist
		/// order already shows the user's order, so only the count and the sync run. Any other
		/// group is sorted again and its rows are rebuilt.
		/// </summary>
		public void OnSongDropped(bool wasAdd)
		{
            if (!_dataManager.AllowReorder || _curGroup.SortBy != SortPlaylistOrder)
			{
			    if(_curGroup.SortBy == SortAlphabetical)
                    _curGroup.SortAlpha(MobileSheetsCommonApp.Instance.TitleFormatter);
                else if(_curGroup.SortBy == SortDateCreated)
                    _curGroup.SortDateCreated(MobileSheetsCommonApp.Instance.TitleFormatter);
                else if(_curGroup.SortBy == SortLastModified)
                    _curGroup.SortLastModified(MobileSheetsCommonApp.Instance.TitleFormatter);
                else if (_curGroup.SortBy == SortNumerical)
                    _curGroup.SortNumerically(MobileSheetsCommonApp.Instance.TitleFormatter);

                var songsList = _curGroup.GetSongs();

                foreach (var songWrapper in _viewModel.GroupSongs)
                {
                    songWrapper.Dispose();
                }
                
                // Rows are rebuilt while the list is detached and reattached afterward, and the
                // old wrappers are disposed first.
                groupSongsList.ItemsSource = null;
                _viewModel.GroupSongs.Clear();
			    for (int i = 0; i < songsList.Count; i++)
			    {
			        _viewModel.GroupSongs.Add(new SongWrapper(songsList[i]));
			    }
                groupSongsList.ItemsSource = _viewModel.GroupSongs;
			}
            tbSongCount.Text = "# of Songs: " + _viewModel.GroupSongs.Count;
			_connHandler.SendCachedCommands(new TaskProgress(("Transferring " + _dataManager.GroupType) + " changes", 1, _owner, true));
            // Reattaching the group list makes it show the current state of the groups.
            groupList.ItemsSource = _viewModel.Groups;
		}

        /// <summary>
        /// Reloads the rows only when the song went into the group being shown.
        /// </summary>
        public void AddSong(SongGroup obj, Song song)
        {
            if (_curGroup == obj)
            {
                RefreshSongList();
            }
        }

        /// <summary>
        /// Creates a new group of the same kind and fills it with the current group's songs, then
        /// selects it the same way a new group is selected.
        /// </summary>
        private void copyGroupMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (_curGroup == null)
                return;

            CreateGroupDialogManager dialog = new CreateGroupDialogManager(_dataManager.GroupId, _dataManager.GroupType, (group =>
            {
                ((SelbeVel.DatabaseManager)Ldm).AddSongsToGroup(group, _curGroup.Songs);
                _viewModel.Groups.Add(group);
                foreach (SongWrapper wrapper in _viewModel.GroupSongs)
                {
                    _dataManager.SetIsColored(wrapper.Song, false);
                }
                SelectGroup(group);
                groupList.SelectedItem = group;
                _connHandler.SendCachedCommands(new TaskProgress(("Transferring " + _dataManager.GroupType) + " changes", 1, _owner, true));
            }), WindowManager.ApplicationWindow);
            dialog.Show(); 
        }

        /// <summary>
        /// Rebuilds the library rows from the songs that pass the filters, detaching the list
        /// during the rebuild.
        /// </summary>
        public void FilterList()
        {
            List<Song> songs = _filterManager.FilterSongs(Ldm.Songs, false, false);
            librarySongList.ItemsSource = null;
            _viewModel.LibrarySongs.Clear();
            foreach (var song in songs)
            {
                _viewModel.LibrarySongs.Add(new SongWrapper(song));
            }
            librarySongList.ItemsSource = _viewModel.LibrarySongs;
        }

        public FilterManager FilterManager
        {
            get { return _filterManager; }
        }

        private void cbSort_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_ignoreSelection || _curGroup == null || cbSort.SelectedIndex == -1 )
                return;

            // The combo index is compared with the stored SortBy through the same index-to-value
            // mapping as in SelectGroup, which is applied again below.
            if (_curGroup.SortBy != (cbSort.SelectedIndex >= SortShuffled ? cbSort.SelectedIndex + 1 : cbSort.SelectedIndex))
            {
                int selectedValue = cbSort.SelectedIndex;
                if (selectedValue >= SortShuffled)
                    selectedValue++;
                // Example: combo index 3 is stored as SortBy 4, last modified. The new mode is
                // saved, the rows are reloaded in that order, and the change is pushed.
                _curGroup.SortBy = selectedValue;
                Ldm.UpdateGroupSort(_curGroup, _curGroup.DbList);
                RefreshSongList();
                _connHandler.SendCachedCommands(new TaskProgress(("Transferring " + _dataManager.GroupType) + " changes", 1, _owner, true));
            }
        }


        /// <summary>
        /// Opens one notes dialog per selected song. For a setlist, its notes are read from the
        /// database the first time, while SongNotesMap is still null. For other group kinds the
        /// dialog gets a null setlist. Each dialog's callback pushes the notes, and exceptions are
        /// ignored.
        /// </summary>
        private void editNotesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var setlist = _curGroup as Setlist;
                if (setlist != null && setlist.SongNotesMap == null)
                    ((SelbeVel.DatabaseManager)Ldm).ReadSetlistNotes(setlist);

                foreach (var item in groupSongsList.SelectedItems)
                {
                    Song song = ((SongWrapper)item).Song;
                    var dialog = new EditNotesDialog(setlist, song, Ldm, delegate
                    {
                        _connHandler.SendCachedCommands(new TaskProgress("Transferring notes", 1, _owner, true));
                    });
                    dialog.Owner = _owner;
                    dialog.Show();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// IsChecked true means ascending, while false or null means descending. The setting is
        /// saved and pushed, and then the rows are shown in the new direction.
        /// </summary>
        private void cbAscending_Checked(object sender, RoutedEventArgs e)
        {
            if (_ignoreSelection || _curGroup == null)
                return;
            _curGroup.Ascending = cbAscending.IsChecked == true;
            Ldm.UpdateGroupSort(_curGroup, _curGroup.DbList);
            _connHandler.SendCachedCommands(new TaskProgress("Transferring sort change", 1, _owner, true));
            RefreshSongList();
        }
    }
}
