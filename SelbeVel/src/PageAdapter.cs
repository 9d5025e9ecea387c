using System.Windows.Controls;

namespace SelbeVel
{
    /// <summary>
    /// Makes the view of one page for the engine's SinglePageAdapter, in the manner of an Android
    /// adapter: GetView fills convertView when one is given (or a new PageView) with the page at
    /// position, sized width by height in parent.
    /// </summary>
    public abstract class PageAdapter
    {
        protected DisplayEngine mDisplayEngine;

        protected PageAdapter(DisplayEngine displayEngine)
        {
            mDisplayEngine = displayEngine;
        }

        public abstract PageView GetView(int position, PageView convertView, Panel parent, double width, double height);
    }
}
