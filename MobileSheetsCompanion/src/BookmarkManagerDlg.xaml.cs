/*
 * A dialog for adding, editing and deleting the current song's bookmarks, which it keeps sorted by
 * page number. The song's own Bookmarks list is the stored data, and _bookmarks is a copy bound to
 * the list box. Each change is applied to both lists at the same index, so a list-box position
 * also indexes the song's list. A slider lets the user choose a page, and that page becomes the
 * default for a new bookmark. Selecting a bookmark moves the slider to that bookmark's page.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using SelbeVel;

namespace MobileSheetsCompanion {
    /// <summary>
    /// Interaction logic for BookmarkManagerDlg.xaml
    /// </summary>
    public partial class BookmarkManagerDlg : Window {
        /// <summary>
        /// Bound to bookmarkList and mirrored against _curSong.Bookmarks, so both lists must stay
        /// in the same order.
        /// </summary>
        private ObservableCollection<Bookmark> _bookmarks = new ObservableCollection<Bookmark>();
        private Song _curSong;
        /// <summary>
        /// Zero-based page shown by the slider, and the default page for a new bookmark.
        /// </summary>
        private int _curPage;
        private LibraryDataManager _ldm;

        public BookmarkManagerDlg() {
            InitializeComponent();
        }

        public BookmarkManagerDlg(LibraryDataManager ldm, Song curSong) {
            InitializeComponent();
            _curSong = curSong;
            _ldm = ldm;

            // Populate bookmarks list
            foreach (Bookmark setting in curSong.Bookmarks) {
                _bookmarks.Add(setting);
            }

            bookmarkList.ItemsSource = _bookmarks;

            // The slider runs from 0 to TotalPages - 1, and the label adds 1 for display.
            pageSlider.Maximum = curSong.TotalPages - 1;
            pageText.Text = "1 / " + curSong.Pages;
        }

        private void addButton_Click(object sender, RoutedEventArgs e) {
            if (!CoreConfig.IsPaid) {
                // Without the paid flag, a song may have at most two bookmarks.
                if (_bookmarks.Count >= 2) {
                    MessageBox.Show(this, "The free version only allows " + 2 + " bookmarks per song. Upgrade to the paid version to have an unlimited number of bookmarks per song.", "Maximum Bookmark Limit Reached", MessageBoxButton.OK);
                    return;
                }
            }

            EditBookmarkDlg dlg = new EditBookmarkDlg(_curSong.Bookmarks, null, _curPage, _curSong.TotalPages);
            dlg.Owner = this;

            if (dlg.ShowDialog() == true) {
                int insertIndex = -1;
                Bookmark bookmark = new Bookmark(-1, dlg.BookmarkName, dlg.Page, 1, _curSong);

                // Inserts before the first bookmark with a strictly greater page. For example,
                // with bookmarks on pages 2, 5 and 9, a new one on page 6 goes in at index 2. A
                // new one on page 9 falls through and is appended after the existing page-9
                // bookmark.
                for (int i = 0; i < _curSong.Bookmarks.Count; i++) {
                    if (_curSong.Bookmarks[i].PageNum > bookmark.PageNum) {
                        _curSong.Bookmarks.Insert(i, bookmark);
                        insertIndex = i;
                        break;
                    }
                }
                
                // The same index is valid in _bookmarks because both lists hold the same items in
                // the same order.
                if(insertIndex >= 0) {
                    _bookmarks.Insert(insertIndex, bookmark);
                    return;
                }
                
                _curSong.Bookmarks.Add(bookmark);
                _bookmarks.Add(bookmark);
            }
        }

        private void editButton_Click(object sender, RoutedEventArgs e) {
            // Relies on the edit button being enabled only while a row is selected, as set in
            // bookmarkList_SelectionChanged.
            Bookmark curBookmark = (Bookmark)_bookmarks[bookmarkList.SelectedIndex];
            
            EditBookmarkDlg dlg = new EditBookmarkDlg(_curSong.Bookmarks, curBookmark.Name, curBookmark.PageNum, _curSong.TotalPages);
            dlg.Owner = this;

            if (dlg.ShowDialog() == true) {
                if (curBookmark.Name == dlg.BookmarkName && curBookmark.PageNum == dlg.Page) {
                    return;
                }

                curBookmark.Name = dlg.BookmarkName;
                // The new page is written through PageNum1 as dlg.Page + 1, while the ordering
                // below reads PageNum.
                curBookmark.PageNum1 = dlg.Page + 1;
                
                // With a single bookmark, order cannot change, so the item is only updated in
                // place.
                if (_curSong.Bookmarks.Count > 1) {
                    // Remove from and put back into list if there's another element (so bookmark page order is retained)
                    _curSong.Bookmarks.Remove(curBookmark);
                    _bookmarks.Remove(curBookmark);

                    // Same rule as in addButton_Click: the bookmark is reinserted before the first
                    // strictly greater page, or appended at the end.
                    for (int i = 0; i < _curSong.Bookmarks.Count; i++) {
                        if (_curSong.Bookmarks[i].PageNum > curBookmark.PageNum) {
                            _curSong.Bookmarks.Insert(i, curBookmark);
                            _bookmarks.Insert(i, curBookmark);
                            return;
                        }
                    }

                    // Add to the bottom
                    _curSong.Bookmarks.Add(curBookmark);
                    _bookmarks.Add(curBookmark);
                }
                
            }
        }

        private void deleteButton_Click(object sender, RoutedEventArgs e) {
            Bookmark curBookmark = (Bookmark)_bookmarks[bookmarkList.SelectedIndex];
            _curSong.Bookmarks.Remove(curBookmark);
            _bookmarks.Remove(curBookmark);
        }

        private void btnClose_Click(object sender, RoutedEventArgs e) {
            DialogResult = true;
        }

        private void pageSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            if ((int)pageSlider.Value != _curPage) {
                _curPage = (int)pageSlider.Value;
                pageText.Text = (_curPage + 1).ToString() + " / " + _curSong.Pages;
            }
        }

        private void drawingContainer_SizeChanged(object sender, SizeChangedEventArgs e) {
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
        }

        private void bookmarkList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            if (bookmarkList.SelectedIndex >= 0) {
                editButton.IsEnabled = true;
                deleteButton.IsEnabled = true;

                Bookmark curBookmark = (Bookmark)_bookmarks[bookmarkList.SelectedIndex];
                // Jumps the slider to the bookmark's page, which also updates _curPage and the
                // page label through pageSlider_ValueChanged.
                pageSlider.Value = curBookmark.PageNum;
            } else {
                editButton.IsEnabled = false;
                deleteButton.IsEnabled = false;
            }
        }

        private void bookmarkList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            if(bookmarkList.SelectedIndex >= 0) {
                // A double-click on a selected row reuses the edit logic, and the null arguments
                // are not read there.
                editButton_Click(null, null);
            }
        }
    }
}
