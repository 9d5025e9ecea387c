/*
 * Builds the view for one page position, reusing convertView when one is given. A ready page with
 * a bitmap is shown directly. Otherwise, if a setlist and a current song exist, it shows a
 * missing-file error when the cache has reported an error for that position, or else a loading
 * page. With no pages, no setlist or no current song, it shows the add-a-file message.
 */
using SelbeVel;
using System.Windows.Controls;

namespace MobileSheetsCompanion;

public class SongEditorPageAdapter : PageAdapter
{
    public SongEditorPageAdapter(DisplayEngine displayEngine)
        : base(displayEngine)
    {
    }

    public override PageView GetView(int position, PageView convertView, Panel parent, double width, double height)
    {
        PageView item;
        if (convertView == null) item = new PageView(mDisplayEngine);
        else item = convertView;

        PageViewData pageData = mDisplayEngine.GetPageData(position);
        if (pageData != null && pageData.Bitmap != null && pageData.State == PageViewData.DataState.Ready)
        {
            bool initialized = item.IsInitialized;
            item.SetPageData(pageData);
            // IsInitialized is read before SetPageData, so OnPageLoaded fires only the first time
            // a view receives ready data.
            if (initialized == false)
                mDisplayEngine.Adapter.OnPageLoaded(item);
            }
            else if (mDisplayEngine.ActiveSetlist != null && mDisplayEngine.CurrentSong != null)
            {
                // Position counts pages across the whole setlist, and GetRelativePage turns it
                // into a page index within its song.
                int relativePage = mDisplayEngine.ActiveSetlist.GetRelativePage(position);
                if (mDisplayEngine.CurrentSong.Pages.Count > 0)
                {
                    if (mDisplayEngine.DataCache.ErrorReported(position))
                    {
                        int pageIndex = mDisplayEngine.ActiveSetlist.GetRelativePage(position);
                        Song song = mDisplayEngine.GetSong(mDisplayEngine.GetSongIndex(position));
                        // When no song resolves, an empty path is used so the message still
                        // formats.
                        string filePath = song == null ? "" : song.GetFilePath(pageIndex);
                        item.ShowErrorPage(string.Format(SelbeVel.Properties.Resources.FileDoesNotExist, filePath), song, width, height);
                    }
                    else
                    {
                        item.ShowLoadingPage(
                            relativePage,
                            position,
                            mDisplayEngine.GetZoom(mDisplayEngine.GetSong(mDisplayEngine.GetSongIndex(position)), relativePage));
                        // Data that is not ready may already carry a scaled size, and it is copied
                        // into the loading view's data as a new Point.
                        if (pageData != null && pageData.ScaledSize is System.Drawing.Point scaledSize)
                        {
                            item.PageData.ScaledSize = new System.Drawing.Point(scaledSize.X, scaledSize.Y);
                        }
                    }
                }
                else
                {
                    // The current song has no pages yet.
                    item.ShowErrorPage(SelbeVel.Properties.Resources.AddAFileMessage, null, width, height);
                }
            }
            else
            {
                // Reached when there is no active setlist or no current song.
                item.ShowErrorPage(SelbeVel.Properties.Resources.AddAFileMessage, null, width, height);
            }

        return item;
    }
}
