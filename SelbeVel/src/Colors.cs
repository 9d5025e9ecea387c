namespace SelbeVel
{
    /// <summary>
    /// Colours as packed ARGB ints (0xAARRGGBB), in the manner of android.graphics.Color, plus
    /// the conversion from a WPF colour. Inside namespace SelbeVel this hides
    /// System.Windows.Media.Colors, which must then be written out in full.
    /// </summary>
    public static class Colors
    {
        // Static readonly rather than const: ImageProcessor casts them to uint, and a negative
        // int constant cast to uint is a compile error (CS0221) outside an unchecked context.
        public static readonly int BLACK = unchecked((int)0xFF000000);
        public static readonly int WHITE = unchecked((int)0xFFFFFFFF);
        public static readonly int TRANSPARENT = 0;

        public static int Argb(int alpha, int red, int green, int blue)
        {
            return (alpha << 24) | (red << 16) | (green << 8) | blue;
        }

        public static int Rgb(int red, int green, int blue)
        {
            return Argb(0xFF, red, green, blue);
        }

        /// <summary>
        /// Packs a WPF colour into an ARGB int; opaque yellow gives 0xFFFFFF00.
        /// </summary>
        public static int IntFromColor(System.Windows.Media.Color color)
        {
            return Argb(color.A, color.R, color.G, color.B);
        }
    }
}
