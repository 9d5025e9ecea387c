using System.Windows.Controls;

namespace SelbeVel
{
    /// <summary>
    /// The view element of a display engine that shows one page at a time: it holds the page view
    /// its PageAdapter made for the current position. A subclass says how tall the view is, which
    /// is the height pages are rendered at.
    /// </summary>
    public abstract class SinglePageAdapter : Grid
    {
        private PageView _pageView;

        protected SinglePageAdapter()
        {
            ClipToBounds = true;
        }

        public abstract double ViewHeight { get; }

        /// <summary>
        /// Set by the engine's SetAdapter.
        /// </summary>
        internal PageAdapter PageAdapter { get; set; }

        /// <summary>
        /// Called the first time a page view shows a rendered page. Nothing is done here; a
        /// subclass can add to it.
        /// </summary>
        public virtual void OnPageLoaded(PageView view)
        {
        }

        /// <summary>
        /// Asks the PageAdapter for the view of the page at position, handing it the view shown
        /// now to reuse, and shows the view it returns.
        /// </summary>
        internal void ShowPage(int position)
        {
            if (PageAdapter == null)
                return;

            PageView view = PageAdapter.GetView(position, _pageView, this, ActualWidth, ViewHeight);
            if (view == _pageView)
                return;

            if (_pageView != null)
                Children.Remove(_pageView);

            _pageView = view;

            if (view != null)
                Children.Add(view);
        }
    }
}
