namespace SelbeVel
{
    /// <summary>
    /// The one place the music fonts of font stamps (StampImage.IMAGE_TYPE_FONT with its
    /// FontIndex) are resolved. The library database reader is handed the single instance when it
    /// reads stamp annotations (DatabaseManager.ReadAnnotations).
    /// </summary>
    public class MusicFontManager
    {
        private static readonly MusicFontManager _instance = new MusicFontManager();

        private MusicFontManager()
        {
        }

        public static MusicFontManager Instance
        {
            get { return _instance; }
        }
    }
}
