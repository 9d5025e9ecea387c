/*
 * A BitmapRenderer for Word files whose Render ignores its arguments and returns null on every
 * call.
 */
using System.Windows.Media.Imaging;
using System.Windows;

namespace SelbeVel
{
    public class MSWordRenderer : BitmapRenderer
    {
        #region Constructor
        public MSWordRenderer()
        {
        }

        #endregion

        #region Methods
        public BitmapSource Render(DisplayEngine manager, PageViewData data, SongFile file)
        {
            return null;
        }
        #endregion

    }
}
