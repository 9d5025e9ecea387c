namespace SelbeVel
{
    /// <summary>
    /// Layout of 24-bit pixel buffers (PixelFormats.Rgb24): 3 bytes per pixel, each row padded to
    /// a multiple of 4 bytes. The PDF renderer hands its pages over in the same layout.
    /// </summary>
    public static class Rgb24
    {
        /// <summary>
        /// Bytes per row: width * 3 rounded up to a multiple of 4 (e.g. 5 pixels give 16).
        /// </summary>
        public static int Stride(int width)
        {
            return (width * 3 + 3) & ~3;
        }

        /// <summary>
        /// A view of a 24-bit buffer in which a pixel, addressed by the index of its first byte,
        /// reads as a packed opaque colour 0xFFRRGGBB (first byte highest), so it compares with
        /// ARGB thresholds such as 0xFF555555; writing takes the three low bytes of an ARGB value.
        /// </summary>
        public class Rgb24PixelArray
        {
            private readonly byte[] _pixels;
            private readonly int _stride;

            /// <summary>
            /// Width and height are those of the image; indexing relies only on the stride.
            /// </summary>
            public Rgb24PixelArray(byte[] pixels, int width, int height, int stride)
            {
                _pixels = pixels;
                _stride = stride;
            }

            public uint this[int index]
            {
                get
                {
                    return 0xFF000000u | ((uint)_pixels[index] << 16) | ((uint)_pixels[index + 1] << 8) | _pixels[index + 2];
                }
                set
                {
                    _pixels[index] = (byte)(value >> 16);
                    _pixels[index + 1] = (byte)(value >> 8);
                    _pixels[index + 2] = (byte)value;
                }
            }

            /// <summary>
            /// Index of the first byte of the pixel at column x, row y.
            /// </summary>
            public int Index(int x, int y)
            {
                return x * 3 + y * _stride;
            }
        }
    }
}
