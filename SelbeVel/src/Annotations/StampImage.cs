namespace SelbeVel.Annotations
{
    /// <summary>
    /// The picture a Stamp shows: a bitmap or SVG file (FilePath; a "raw:" path names a built-in
    /// stamp) or a symbol of a music font (SymbolChar, drawn with Paint in the font FontIndex,
    /// which MusicFontManager resolves). Size is the stamp's size and Color the colour it is
    /// drawn in.
    /// </summary>
    public class StampImage
    {
        /// <summary>
        /// Stored in StampAnnotations.Type.
        /// </summary>
        public const int IMAGE_TYPE_BITMAP = 0;
        public const int IMAGE_TYPE_SVG = 1;
        public const int IMAGE_TYPE_FONT = 2;

        private int _color = Colors.BLACK;

        /// <summary>
        /// For a font stamp pathOrSymbolText is the symbol text; for a bitmap or SVG stamp it is
        /// the file path, and SymbolChar is then the file name (as the database upgrade stores
        /// it). Only a font stamp gets a Paint.
        /// </summary>
        public StampImage(string pathOrSymbolText, double size, int type)
        {
            Type = type;
            Size = size;

            if (type == IMAGE_TYPE_FONT)
            {
                FilePath = "";
                SymbolChar = pathOrSymbolText;
                Paint = new Paint();
                Paint.Color = _color;
            }
            else
            {
                FilePath = pathOrSymbolText;
                SymbolChar = CommonUtils.GetFileName(pathOrSymbolText);
            }
        }

        public int Type { get; private set; }

        public double Size { get; private set; }

        public string FilePath { get; private set; }

        public string SymbolChar { get; private set; }

        public int FontIndex { get; set; }

        public int Color
        {
            get { return _color; }
        }

        /// <summary>
        /// Sets the colour, and the paint's colour for a font stamp.
        /// </summary>
        public void SetColor(int color)
        {
            _color = color;
            if (Paint != null)
            {
                Paint.Color = color;
            }
        }

        /// <summary>
        /// Null for bitmap and SVG stamps.
        /// </summary>
        public Paint Paint { get; private set; }
    }
}
