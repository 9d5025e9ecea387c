namespace SelbeVel
{
    /// <summary>
    /// Colours as packed ARGB ints (0xAARRGGBB), in the manner of android.graphics.Color, plus
    /// conversions to and from WPF colours. Inside namespace SelbeVel this hides
    /// System.Windows.Media.Colors, which must then be written out in full.
    /// </summary>
    public static class Colors
    {
        // Static readonly rather than const: ImageProcessor casts them to uint, and a negative
        // int constant cast to uint is a compile error (CS0221) outside an unchecked context.
        public static readonly int BLACK = unchecked((int)0xFF000000);
        public static readonly int DKGRAY = unchecked((int)0xFF444444);
        public static readonly int GRAY = unchecked((int)0xFF888888);
        public static readonly int LTGRAY = unchecked((int)0xFFCCCCCC);
        public static readonly int WHITE = unchecked((int)0xFFFFFFFF);
        public static readonly int RED = unchecked((int)0xFFFF0000);
        public static readonly int GREEN = unchecked((int)0xFF00FF00);
        public static readonly int BLUE = unchecked((int)0xFF0000FF);
        public static readonly int YELLOW = unchecked((int)0xFFFFFF00);
        public static readonly int CYAN = unchecked((int)0xFF00FFFF);
        public static readonly int MAGENTA = unchecked((int)0xFFFF00FF);
        public static readonly int TRANSPARENT = 0;

        public static int Argb(int alpha, int red, int green, int blue)
        {
            return (alpha << 24) | (red << 16) | (green << 8) | blue;
        }

        public static int Rgb(int red, int green, int blue)
        {
            return Argb(0xFF, red, green, blue);
        }

        public static int Alpha(int color)
        {
            return (color >> 24) & 0xFF;
        }

        public static int Red(int color)
        {
            return (color >> 16) & 0xFF;
        }

        public static int Green(int color)
        {
            return (color >> 8) & 0xFF;
        }

        public static int Blue(int color)
        {
            return color & 0xFF;
        }

        /// <summary>
        /// Packs a WPF colour into an ARGB int; opaque yellow gives 0xFFFFFF00.
        /// </summary>
        public static int IntFromColor(System.Windows.Media.Color color)
        {
            return Argb(color.A, color.R, color.G, color.B);
        }

        /// <summary>
        /// Unpacks an ARGB int into a WPF colour.
        /// </summary>
        public static System.Windows.Media.Color ColorFromInt(int color)
        {
            return System.Windows.Media.Color.FromArgb((byte)Alpha(color), (byte)Red(color), (byte)Green(color), (byte)Blue(color));
        }
    }
}
