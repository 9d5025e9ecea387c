using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using GongSolutions.Wpf.DragDrop;
using GongSolutions.Wpf.DragDrop.Utilities;
using SelbeVel;
using System.Windows;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Drop handler for a group's song list; the nested drag handler records source indices so
    /// same-list moves can remove items by position instead of by search.
    /// </summary>
    public class GroupControlViewModel : DefaultDropHandler
    {
        /// <summary>
        /// Only a group whose SortBy equals this value keeps a user-defined order, so only then are
        /// drops inserted at a position.
        /// </summary>
        private const int SORT_BY_MANUAL = 0;

        private GroupControl _parent;
        private GroupDataManager _gdm;
        private MyDragHandler _myDragHandler;

        public GroupControlViewModel(GroupControl parent, GroupDataManager gdm, UIElement element)
        {
            _parent = parent;
            _gdm = gdm;
            _myDragHandler = new MyDragHandler();

            // The view model owns the drag handler, so Drop can read the indices captured when the
            // drag began.
            GongSolutions.Wpf.DragDrop.DragDrop.SetDragHandler(element, _myDragHandler);
            GongSolutions.Wpf.DragDrop.DragDrop.SetDropHandler(element, this);

            // Items can only be dragged out of this list when the group type allows reordering.
            if (gdm.AllowReorder)
            {
                GongSolutions.Wpf.DragDrop.DragDrop.SetIsDragSource(element, true);
            }
        }

        public override void DragOver(IDropInfo dropInfo)
        {
            if (dropInfo == null || dropInfo.DragInfo == null || _parent.CurrentGroup == null)
                return;

            // Reject a drop onto the same control when reordering is off, and reject dropping a
            // list onto itself when the group is not manually sorted, since position would mean
            // nothing there.
            if ((dropInfo.DragInfo.VisualSource == dropInfo.VisualTarget && !_gdm.AllowReorder) ||
                (_parent.CurrentGroup == null ||
                _parent.CurrentGroup.SortBy != SORT_BY_MANUAL &&
                object.Equals(TypeUtilities.TryGetList(dropInfo.DragInfo.SourceCollection),
                TypeUtilities.TryGetList(dropInfo.TargetCollection))))
            {
                dropInfo.Effects = DragDropEffects.None;
                return;
            }
            base.DragOver(dropInfo);
        }
        
        public override void Drop(IDropInfo dropInfo)
        {
            if (dropInfo == null || dropInfo.DragInfo == null)
                return;

            // If the insert index in the target collection is not the same as the unfiltered insert index,
            // then we need to use the unfiltered insert index because this is only going to be different
            // if a group is sorted.
            int insertIndex = dropInfo.InsertIndex != dropInfo.UnfilteredInsertIndex ? dropInfo.UnfilteredInsertIndex : dropInfo.InsertIndex;
            int listInsertIndex = insertIndex;

            var destinationList = TypeUtilities.TryGetList(dropInfo.TargetCollection);
            var draggedItems = DefaultDropHandler.ExtractData(dropInfo.Data);


            // Songs is stored ascending; for a descending view the display insert point is
            // mirrored, e.g. 5 songs, inserting before display index 1 inserts at 5 - 1 = 4.
            if (!_parent.CurrentGroup.Ascending)
            {
                insertIndex = _parent.CurrentGroup.Songs.Count - insertIndex; // get the descending index
            }

            // A copy needs a different control plus the copy key, and never applies to tab, tree,
            // menu or list box items.
            bool isCopyDrag = (dropInfo.DragInfo.VisualSource != dropInfo.VisualTarget && dropInfo.KeyStates.HasFlag(dropInfo.DragInfo.DragDropCopyKeyState)) &&
                             !(dropInfo.DragInfo.VisualSourceItem is System.Windows.Controls.TabItem) &&
                             !(dropInfo.DragInfo.VisualSourceItem is System.Windows.Controls.TreeViewItem) &&
                             !(dropInfo.DragInfo.VisualSourceItem is System.Windows.Controls.MenuItem) &&
                             !(dropInfo.DragInfo.VisualSourceItem is System.Windows.Controls.ListBoxItem);

            var sourceList = TypeUtilities.TryGetList(dropInfo.DragInfo.SourceCollection);
            bool sameList = object.Equals(sourceList, destinationList);

            if (!isCopyDrag)
            {
                // remove dragged items from their source        
                if (sameList)
                {
                    // SelectedIndices is consumed in the same order as draggedItems, so both must
                    // come from the same drag.
                    int  index = 0;

                    foreach (var o in draggedItems)
                    {
                        var originalIndex = _myDragHandler.SelectedIndices[index];
                        index++;

                        // Update indexes
                        for (int i = index; i < _myDragHandler.SelectedIndices.Count; i++)
                        {
                            if (_myDragHandler.SelectedIndices[i] > originalIndex)
                                _myDragHandler.SelectedIndices[i]--;
                        }

                        // IndexOf gives -1 when an item was not found in the source list, and such
                        // entries are skipped.
                        if (originalIndex != -1)
                        {
                            sourceList.RemoveAt(originalIndex);
                            var index2 = originalIndex;

                            if (!_parent.CurrentGroup.Ascending)
                            {
                                // Mirror the display index into the ascending Songs list; Count is
                                // read after the display removal but before this one.
                                index2 = _parent.CurrentGroup.Songs.Count - originalIndex - 1;
                                _parent.CurrentGroup.Songs.RemoveAt(index2);
                            }else
                            {
                                _parent.CurrentGroup.Songs.RemoveAt(originalIndex);
                            }

                            // adjust destination list index if source and destination list are the same
                            if (sameList)
                            {
                                // Removing above the drop point shifts the target up one. When
                                // descending, a song shown below the drop point sits before it
                                // in Songs, so only its removal shifts the Songs index.
                                if (originalIndex < listInsertIndex)
                                {
                                    listInsertIndex--;

                                    if (_parent.CurrentGroup.Ascending)
                                        insertIndex--;
                                }
                                else if (!_parent.CurrentGroup.Ascending)
                                    insertIndex--;
                            }
                        }
                    }
                }
            }
            
            bool sortNeeded = false;
            // Dropping before the end means existing positions change, so the whole group is
            // rewritten later instead of appending each song. So is a move within the list, whose
            // removals appending does not store, and a descending view, which inserts each song
            // before the previous one.
            bool updateNeeded = insertIndex < destinationList.Count || sameList || !_parent.CurrentGroup.Ascending;

            // insert dragged items to target
            foreach (var o in draggedItems)
            {
                // Without reordering a song already in the target is not added twice.
                if (_gdm.AllowReorder || sameList || !destinationList.Contains(o))
                {
                    sortNeeded = true;
                    Song song = (o as SongWrapper).Song;
                    _gdm.SetIsColored(song, true);

                    if (_gdm.AllowReorder && _parent.CurrentGroup.SortBy == SORT_BY_MANUAL)
                    {
                        // Songs and the displayed list are kept in step so multiple items keep
                        // their order: the displayed index advances per item, and so does the
                        // Songs index when ascending. When descending, each song goes at the same
                        // Songs index, before the previous one, as the view is mirrored.
                        _parent.CurrentGroup.AddSong(song, insertIndex);

                        destinationList.Insert(listInsertIndex++, o);
                        if (_parent.CurrentGroup.Ascending)
                            insertIndex++;

                        // When updateNeeded, saving is deferred to UpdateGroupSongs below;
                        // otherwise each song is appended to the library now.
                        if (updateNeeded || MobileSheetsCommonApp.Instance.Ldm.AddSongToGroup(_parent.CurrentGroup, song, false, true))
                        {
                            // A song from another list lists the group too, as AddSongToGroup does.
                            if (updateNeeded && !sameList)
                                MobileSheetsCommonApp.Instance.Ldm.AddGroupToSong(_parent.CurrentGroup, song, false);
                        }
                        else
                        {
                            MessageBox.Show("Error adding song \"" + song.Title + "\" to " + _gdm.GroupType, "Error Adding Song", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            // Undo the in-memory insert; when ascending, insertIndex has already
                            // been stepped past the song.
                            if(_parent.CurrentGroup.Ascending)
                                _parent.CurrentGroup.Songs.RemoveAt(insertIndex - 1);
                            else
                                _parent.CurrentGroup.Songs.RemoveAt(insertIndex);
                            destinationList.RemoveAt(listInsertIndex - 1);
                            // Remaining dragged items are abandoned after the first failure.
                            return;
                        }
                    }
                    else if(_parent.CurrentGroup != null)
                    {
                        // Non-manual groups just append; the displayed order comes from their
                        // sort.
                        _parent.CurrentGroup.Songs.Add(song);

                        if ( !MobileSheetsCommonApp.Instance.Ldm.AddSongToGroup(_parent.CurrentGroup, song, false, true))
                        {
                            MessageBox.Show("Error adding song \"" + song.Title + "\" to " + _gdm.GroupType, "Error Adding Song", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            _parent.CurrentGroup.Songs.Remove(song);
                            return;
                        }
                    }
                }
            }

            if(sortNeeded)
            {
                if (updateNeeded && !MobileSheetsCommonApp.Instance.Ldm.UpdateGroupSongs(_parent.CurrentGroup))
                {
                    MessageBox.Show("Error encountered while adding songs to " + _gdm.GroupType);
                }
                // Runs only if at least one song was accepted, so the parent refreshes only after
                // a real change.
                _parent.OnSongDropped(isCopyDrag);
            }
        }

        ObservableCollection<SongGroup> _groups = new ObservableCollection<SongGroup>();
        public ObservableCollection<SongGroup> Groups
        {
            get
            {
                return _groups;
            }
            set
            {
                _groups = value;
            }
        }

        ObservableCollection<SongWrapper> _displayList = new ObservableCollection<SongWrapper>();
        public ObservableCollection<SongWrapper> LibrarySongs
        {
            get
            {
                return _displayList;
            }
            set
            {
                _displayList = value;
            }
        }

        ObservableCollection<SongWrapper> _groupSongs = new ObservableCollection<SongWrapper>();
        public ObservableCollection<SongWrapper> GroupSongs
        {
            get
            {
                return _groupSongs;
            }
            set
            {
                _groupSongs = value;
            }
        }

        private class MyDragHandler : DefaultDragHandler
        {
            public List<int> SelectedIndices { get; private set; } = new List<int>();

            /// <summary>
            /// Indices are taken after the base call so they match the items this drag carries.
            /// </summary>
            public override void StartDrag(IDragInfo dragInfo)
            {
                SelectedIndices.Clear();
                base.StartDrag(dragInfo);
                var source = TypeUtilities.TryGetList(dragInfo.SourceCollection);
                foreach (var o in dragInfo.SourceItems)
                {
                    var x = source.IndexOf(o);
                    SelectedIndices.Add(x);
                }
            }
        }
    }
}
