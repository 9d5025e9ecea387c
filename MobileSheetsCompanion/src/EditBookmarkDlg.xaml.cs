/*
 * Collects a bookmark name and a page from the user, and keeps OK disabled while the chosen page
 * already holds another bookmark or the name is empty. The constructor records the pages that are
 * in use and marks a conflict at once. The text and spinner handlers keep _pageInUse and the OK
 * button in step. btnOK_Click hands back the trimmed name and a 0-based page.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for EditBookmarkDlg.xaml
    /// </summary>
    public partial class EditBookmarkDlg : System.Windows.Window
    {
        /// <summary>
        /// Set from the trimmed text box only when OK is clicked.
        /// </summary>
        public string BookmarkName { get; set; }
        /// <summary>
        /// Zero-based: the spinner shows 1-based pages, so a spinner value of 5 gives Page 4.
        /// </summary>
        public int Page { get; set; }

        public EditBookmarkDlg()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Zero-based page numbers of the existing bookmarks, matched against the spinner value
        /// minus one.
        /// </summary>
        private List<int> _pagesUsed = new List<int>();
        private bool _pageInUse;
        /// <summary>
        /// True when a name was passed in, meaning an existing bookmark is being edited. In that
        /// case its own page is not a conflict.
        /// </summary>
        private bool _isEdit;

        /// <summary>
        /// The page being edited (0-based). The spinner handler lets the user pick it again without
        /// a conflict.
        /// </summary>
        private int _curPage;

        public EditBookmarkDlg(List<SelbeVel.Bookmark> bookmarkList, string name, int curPage, int maxPages)
        {
            this.InitializeComponent();

            foreach (SelbeVel.Bookmark b in bookmarkList)
            {
                _pagesUsed.Add(b.PageNum);
            }

            // The spinner is 1-based, so the range runs from page 1 to maxPages.
            this.upDownPage.Minimum = 1;
            this.upDownPage.Maximum = maxPages;

            if (name != null)
            {
                this.tbName.Text = name;
                _isEdit = true;
            }

            if (curPage >= 0)
            {
                _curPage = curPage;
                this.upDownPage.Value = curPage + 1;
            }

            // A new bookmark on a page that is already used starts in the conflict state. An edit
            // never does, since curPage is its own page.
            if (_pagesUsed.Contains(curPage) && !_isEdit)
            {
                _pageInUse = true;
                this.upDownPage.Background = new SolidColorBrush(Color.FromRgb(255, 0, 0));
                btnOK.IsEnabled = false;
                tbPageUsed.Visibility = Visibility.Visible;
            }

            this.tbName.Focus();
            this.tbName.SelectAll();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            this.BookmarkName = this.tbName.Text.Trim();
            // With an empty spinner the dialog stays open, though BookmarkName has already been
            // updated.
            if (this.upDownPage.Value == null)
                return;
            this.Page = (int)this.upDownPage.Value - 1;

            this.DialogResult = true;
        }

        private void tbName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Checks the untrimmed length, so a name of spaces alone still enables OK.
            btnOK.IsEnabled = !_pageInUse && tbName.Text.Length > 0;
        }

        private void upDownPage_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Converts the spinner value to 0-based before the lookup. While editing, the
            // bookmark's own page is exempt: with _curPage 4, choosing 5 on the spinner is not a
            // conflict.
            if (this.upDownPage.Value != null && _pagesUsed.Contains((int)this.upDownPage.Value - 1) && (!_isEdit || _curPage != (int)this.upDownPage.Value - 1))
            {
                _pageInUse = true;
                this.upDownPage.Background = new SolidColorBrush(Color.FromRgb(255, 0, 0));
                btnOK.IsEnabled = false;
                tbPageUsed.Visibility = Visibility.Visible;
            }
            else if (_pageInUse)
            {
                // Clears the conflict only if one was set; OK then depends on the name alone.
                _pageInUse = false;
                this.upDownPage.Background = null;
                btnOK.IsEnabled = tbName.Text.Length > 0;
                tbPageUsed.Visibility = Visibility.Hidden;
            }
        }
    }
}
