/*
 * Display engine for the song editor. It extends the view-only engine, disables zoom in the data
 * cache after base setup, and by default installs a single-page SongEditorAdapter paired with a
 * SongEditorPageAdapter that builds each page view.
 */
using SelbeVel;
using System.Windows;

namespace MobileSheetsCompanion;

public class SongEditorDisplayEngine : ViewOnlyDisplayEngine
{
    public SongEditorDisplayEngine(MobileSheetsCommonApp app)
        : base(app)
    {
    }

    public override void Initialize(bool loadDefaultAdapter, DependencyObject root)
    {
        base.Initialize(loadDefaultAdapter, root);

        this.SetPagesToRender(3, 4);
        this.DataCache.SetAllowZoom(false);
    }

    protected override void LoadDefaultAdapter()
    {
        // The adapter type is recorded before the adapters are installed.
        _adapterType = AdapterType.SinglePage;

        SongEditorAdapter adapter = new SongEditorAdapter();

        this.SetAdapter(adapter, new SongEditorPageAdapter(this), false);
    }

}
