/*
 * Contract for producing a WPF bitmap for one page's view data.
 */
using System.Windows.Media.Imaging;

namespace SelbeVel;

public interface BitmapRenderer {
    BitmapSource Render(DisplayEngine manager, PageViewData data, SongFile file);
}
