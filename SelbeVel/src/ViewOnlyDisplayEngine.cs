using System.Windows;
using System.Windows.Controls;

namespace SelbeVel
{
    /// <summary>
    /// A display engine that only shows pages (no annotating or page turning by touch): it puts
    /// its SinglePageAdapter into the element given to Initialize and shows one page of the active
    /// setlist in it. LoadSong shows a song on its own, ShowPage moves to another page and Reload
    /// renders everything again after the song changed. A subclass picks its adapters in
    /// LoadDefaultAdapter.
    /// </summary>
    public abstract class ViewOnlyDisplayEngine : DisplayEngine
    {
        protected ViewOnlyDisplayEngine(MobileSheetsCommonApp app)
            : base(app)
        {
        }

        /// <summary>
        /// Replaces the adapters. The adapter takes the place of the previous one in the root
        /// element (a Panel's children, a ContentControl's content or a Decorator's child). With
        /// showCurrentPage the current page is shown in it straight away.
        /// </summary>
        public void SetAdapter(SinglePageAdapter adapter, PageAdapter pageAdapter, bool showCurrentPage)
        {
            if (Adapter != null)
            {
                Adapter.PageAdapter = null;
                RemoveFromRoot(Adapter);
            }

            Adapter = adapter;
            PageAdapter = pageAdapter;

            if (adapter != null)
            {
                adapter.PageAdapter = pageAdapter;
                AddToRoot(adapter);

                if (showCurrentPage)
                {
                    ShowPage(CurrentPosition);
                }
            }
        }

        /// <summary>
        /// Shows the song on its own, from its first page. Null shows the add-a-file page.
        /// </summary>
        public void LoadSong(Song song)
        {
            ClearPages();

            Setlist setlist = null;
            if (song != null)
            {
                setlist = new Setlist(song.Title);
                setlist.AddSong(song);
            }

            SetlistController.InitializeSetlist(setlist);
            ShowPage(0);
        }

        /// <summary>
        /// Shows the page at this absolute position and renders the pages around it.
        /// </summary>
        public void ShowPage(int position)
        {
            if (ActiveSetlist != null && SetlistController.SetPage(position))
            {
                RenderPages(position);
            }

            if (Adapter != null)
            {
                Adapter.ShowPage(CurrentPosition);
            }
        }

        /// <summary>
        /// Renders every page again (after the song's files, pages, crops or rotations changed),
        /// staying on the current page where it still exists.
        /// </summary>
        public void Reload()
        {
            ClearPages();
            SetlistController.OnPageCountChanged();

            int position = CurrentPosition;
            if (position >= SetlistController.TotalPages)
            {
                position = 0;
            }
            ShowPage(position);
        }

        protected override void OnPageRendered(int position)
        {
            if (position == CurrentPosition && Adapter != null)
            {
                Adapter.ShowPage(position);
            }
        }

        private void AddToRoot(UIElement element)
        {
            if (_root is Panel panel)
            {
                panel.Children.Add(element);
            }
            else if (_root is ContentControl contentControl)
            {
                contentControl.Content = element;
            }
            else if (_root is Decorator decorator)
            {
                decorator.Child = element;
            }
        }

        private void RemoveFromRoot(UIElement element)
        {
            if (_root is Panel panel)
            {
                panel.Children.Remove(element);
            }
            else if (_root is ContentControl contentControl && contentControl.Content == element)
            {
                contentControl.Content = null;
            }
            else if (_root is Decorator decorator && decorator.Child == element)
            {
                decorator.Child = null;
            }
        }
    }
}
