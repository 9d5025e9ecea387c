/*
 * A single-page adapter whose view height is its own rendered height.
 */
using SelbeVel;

namespace MobileSheetsCompanion;

public class SongEditorAdapter : SinglePageAdapter
{
    public override double ViewHeight => this.ActualHeight;
}
