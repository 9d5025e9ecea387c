/*
 * Extension helpers that crop, rotate, invert, render and save WPF WriteableBitmaps by working on
 * copied byte buffers. Crop, Pixels, Invert, Rotate and RotateBGRA read rows with a stride from
 * Rgb24.Stride and step three bytes per pixel, so they expect a 24-bit RGB source. New bitmaps are
 * made as Rgb24 at 96 dpi, either through New or with the same constructor arguments.
 * SaveAsWriteableBitmap renders a Canvas into that same format, so its output can feed the other
 * helpers, and Save encodes any bitmap to PNG.
 */
using System;
using System.Linq;

using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.IO;

namespace SelbeVel
{
    public static class WriteableBitmapExt
    {
        /// <summary>
        /// Crops a WriteableBitmap.
        /// </summary>
        /// <param name="bmp">Source WriteableBitmap object</param>
        /// <param name="x">Upper-left point of source rectangle</param>
        /// <param name="y">Upper-left point of source rectangle</param>
        /// <param name="width">Number of columns to copy to rectangle</param>
        /// <param name="height">Number of rows to copy to rectangle</param>
        public static WriteableBitmap Crop(this WriteableBitmap bmp, int x, int y, int width, int height)
        {
            int bmpw = bmp.PixelWidth;
            int bmph = bmp.PixelHeight;
            // A start past the right or bottom edge yields null; otherwise a negative start moves
            // to 0 and the size is cut to end at the edge, e.g. a 10-wide source with x = 8 and
            // width = 5 keeps width 2.
            if (x > bmpw || y > bmph)
                return null;
            if (x < 0) x = 0;
            if (x + width > bmpw) width = bmpw - x;
            if (y < 0) y = 0;
            if (y + height > bmph) height = bmph - y;

            WriteableBitmap res = new WriteableBitmap(width, height, 96, 96, PixelFormats.Rgb24, null);

            // The whole source is copied out once, then each cropped row is block-copied from that
            // buffer.
            int stride1 = Rgb24.Stride(bmpw);
            byte[] bytes1 = new byte[stride1 * bmph];
            bmp.CopyPixels(bytes1, stride1, 0);

            int stride2 = Rgb24.Stride(width);
            byte[] bytes2 = new byte[stride2 * height];

            for (int j = 0; j < height; j++)
            {
                // Result row j starts x * 3 bytes into source row y + j; the Math.Min keeps each
                // copy inside both arrays, because a full destination stride starting at bg can
                // pass the end of the source buffer on the last rows.
                int bg = x * 3 + (y + j) * stride1;
                int ed = j * stride2;
                int length = Math.Min(stride2, Math.Min(bytes1.Length - bg, bytes2.Length - ed));
                Buffer.BlockCopy(bytes1, bg, bytes2, ed, length);
            }
            res.WritePixels(new Int32Rect(0, 0, width, height), bytes2, stride2, 0);

            return res;
        }

        /// <summary>
        /// Rotates a WriteableBitmap (90, 180 or 270 degrees).
        /// </summary>
        /// <param name="bmp">Source WriteableBitmap object</param>
        /// <param name="angle">90, 180 or 270 degrees</param>
        public static WriteableBitmap Rotate(this WriteableBitmap bmp, int angle)
        {
            // Multiples of 360 return the same instance uncopied, negative angles shift into
            // 0–359, and any value not then 90, 180 or 270 falls through every branch and returns
            // null.
            angle %= 360;
            if (angle == 0) return bmp;
            if (angle < 0) angle += 360;    // e.g. -90 = 270 degrees

            int bmpw = bmp.PixelWidth;
            int bmph = bmp.PixelHeight;

            byte[] bytes = bmp.Pixels();
            int stride1 = Rgb24.Stride(bmpw);
            int idx = 0;
            WriteableBitmap res = null;

            // Clockwise: the result is bmph wide and bmpw tall, and its row j is source column j
            // read from the bottom row up, so a 2-wide, 3-tall source gives a 3-wide, 2-tall
            // result whose row 0 begins with the source's bottom-left pixel.
            if (angle == 90)
            {
                int w = bmph;
                int h = bmpw;
                int stride2 = Rgb24.Stride(w);
                res = WriteableBitmapExt.New(w, h);
                byte[] bytes2 = new byte[stride2 * h];

                for (int j = 0; j < bmpw; j++)
                {
                    idx = j * stride2;
                    for (int i = bmph - 1; i >= 0; i--)
                    {
                        int m = j * 3 + i * stride1;
                        bytes2[idx++] = bytes[m++];
                        bytes2[idx++] = bytes[m++];
                        bytes2[idx++] = bytes[m];
                    }
                }
                res.WritePixels(new Int32Rect(0, 0, w, h), bytes2, stride2, 0);
            }
            else if (angle == 180)
            {
                // Output row bmph - 1 - j receives source row j, so the picture is turned upside
                // down as well as mirrored.
                int w = bmpw;
                int h = bmph;
                int stride2 = Rgb24.Stride(w);
                res = WriteableBitmapExt.New(w, h);
                byte[] bytes2 = new byte[stride2 * h];

                for (int j = bmph - 1; j >= 0; j--)
                {
                    // Pixels are taken right to left, each keeping its byte order; reversing the
                    // row's bytes would swap the red and blue bytes and move the stride padding
                    // to the front of the row.
                    idx = (bmph - 1 - j) * stride2;
                    for (int i = bmpw - 1; i >= 0; i--)
                    {
                        int m = i * 3 + j * stride1;
                        bytes2[idx++] = bytes[m++];
                        bytes2[idx++] = bytes[m++];
                        bytes2[idx++] = bytes[m];
                    }
                }
                res.WritePixels(new Int32Rect(0, 0, w, h), bytes2, stride2, 0);
            }
            else if (angle == 270)
            {
                // Counterclockwise: j2 counts result rows from 0 while j walks source columns from
                // the right, so the rightmost source column, read top to bottom, becomes the top
                // row.
                int w = bmph;
                int h = bmpw;
                int stride2 = Rgb24.Stride(w);
                res = WriteableBitmapExt.New(w, h);
                byte[] bytes2 = new byte[stride2 * h];

                int j2 = 0;
                for (int j = bmpw - 1; j >= 0; j--)
                {
                    idx = j2 * stride2;
                    for (int i = 0; i < bmph; i++)
                    {
                        int m = j * 3 + i * stride1;
                        bytes2[idx++] = bytes[m++];
                        bytes2[idx++] = bytes[m++];
                        bytes2[idx++] = bytes[m];
                    }
                    j2++;
                }
                res.WritePixels(new Int32Rect(0, 0, w, h), bytes2, stride2, 0);
            }
            return res;
        }

        /// <summary>
        /// Gets a byte array with the pixel data of the WriteableBitmap parameter.
        /// </summary>
        /// <param name="bmp">WriteableBitmap object</param>
        public static byte[] Pixels(this WriteableBitmap bmp)
        {
            int w = bmp.PixelWidth;
            int h = bmp.PixelHeight;

            // Rows keep their stride padding, giving the layout that the three-byte indexing c * 3
            // + r * stride in Rotate and RotateBGRA relies on.
            int stride = Rgb24.Stride(w);
            byte[] res = new byte[h * stride];
            bmp.CopyPixels(res, stride, 0);

            return res;
        }

        /// <summary>
        /// Inverts a WriteableBitmap instance.
        /// </summary>
        /// <param name="bmp">WriteableBitmap object</param>
        public static void Invert(this WriteableBitmap bmp)
        {
            int w = bmp.PixelWidth;
            int h = bmp.PixelHeight;
            int stride = Rgb24.Stride(w);
            byte[] bytes = new byte[stride * h];

            bmp.CopyPixels(bytes, stride, 0);

            // Rewrites the bitmap itself: each pixel's three bytes become 255 minus their value,
            // e.g. (10, 200, 255) becomes (245, 55, 0), and padding bytes stay untouched.
            for (int j = 0; j < w; j++)
            {
                for (int i = 0; i < h; i++)
                {
                    int m = j * 3 + i * stride;
                    bytes[m] = (byte)(255 - bytes[m]);
                    // C# evaluates the element index ++m before the right-hand side, so the
                    // bytes[m] read on the right is the same byte being written.
                    bytes[++m] = (byte)(255 - bytes[m]);
                    bytes[++m] = (byte)(255 - bytes[m]);
                }
            }
            bmp.WritePixels(new Int32Rect(0, 0, w, h), bytes, stride, 0);
        }

        /// <summary>
        /// Creates a new WriteableBitmap instance.
        /// </summary>
        /// <param name="width">Bitmap width</param>
        /// <param name="height">Bitmap height</param>
        public static WriteableBitmap New(int width, int height)
        {
            return new WriteableBitmap(width, height, 96, 96, PixelFormats.Rgb24, null);
        }

        /// <summary>
        /// Renders a Canvas into a new bitmap of the given size; a null surface returns null.
        /// </summary>
        public static WriteableBitmap SaveAsWriteableBitmap(Canvas surface, int width, int height)
        {
            if (surface == null) return null;
            // The layout transform is cleared while measuring, arranging and rendering, so the
            // capture is laid out at the requested size without the surface's scaling or rotation,
            // then restored.
            Transform transform = surface.LayoutTransform;
            surface.LayoutTransform = null;
            Size size = new Size(width, height);
            surface.Measure(size);
            surface.Arrange(new System.Windows.Rect(size));
            RenderTargetBitmap renderBitmap = new RenderTargetBitmap(
                (int)size.Width,
                (int)size.Height,
                96d,
                96d,
                PixelFormats.Pbgra32);
            renderBitmap.Render(surface);
            surface.LayoutTransform = transform;
            // The premultiplied BGRA render is converted to Rgb24, dropping alpha, to match the
            // layout the other helpers index.
            return new WriteableBitmap(new FormatConvertedBitmap(
                renderBitmap,
                PixelFormats.Rgb24,
                null,
                0));
        }

        #region WINRT LIKE VERSIONS

        /// <summary>
        /// Inverts in place like Invert, but each pixel advances BitsPerPixel / 8 bytes and only
        /// its first three bytes are inverted, so a fourth byte, such as alpha in a 32-bit format,
        /// keeps its value.
        /// </summary>
        public static void InvertBGRA(this WriteableBitmap bmp)
        {
            int w = bmp.PixelWidth;
            int h = bmp.PixelHeight;
            int stride = w * bmp.Format.BitsPerPixel;
            byte[] bytes = new byte[stride * h];

            bmp.CopyPixels(bytes, stride, 0);

            for (int j = 0; j < w; j++)
            {
                for (int i = 0; i < h; i++)
                {
                    int m = j * (bmp.Format.BitsPerPixel / 8) + i * stride;
                    bytes[m] = (byte)(255 - bytes[m]);
                    bytes[++m] = (byte)(255 - bytes[m]);
                    bytes[++m] = (byte)(255 - bytes[m]);
                }
            }
            bmp.WritePixels(new Int32Rect(0, 0, w, h), bytes, stride, 0);
        }

        /// <summary>
        /// Follows Rotate's branches step for step, including the same-instance return for
        /// multiples of 360 and null for other angles, with Rgb24-stride rows read three bytes per
        /// pixel; in the 270 branch the result row comes from bmpw - 1 - j instead of a separate
        /// counter.
        /// </summary>
        public static WriteableBitmap RotateBGRA(this WriteableBitmap bmp, int angle)
        {
            angle %= 360;
            if (angle == 0) return bmp;
            if (angle < 0) angle += 360;    // -90 = 270 degrees

            int bmpw = bmp.PixelWidth;
            int bmph = bmp.PixelHeight;

            byte[] bytes = Pixels(bmp);
            int stride1 = Rgb24.Stride(bmpw);
            int idx = 0;
            WriteableBitmap res = null;

            if (angle == 90)
            {
                int w = bmph;
                int h = bmpw;
                int stride2 = Rgb24.Stride(w);
                res = WriteableBitmapExt.New(w, h);
                byte[] bytes2 = new byte[stride2 * h];

                for (int j = 0; j < bmpw; j++)
                {
                    idx = j * stride2;
                    for (int i = bmph - 1; i >= 0; i--)
                    {
                        int m = j * 3 + i * stride1;
                        bytes2[idx++] = bytes[m++];
                        bytes2[idx++] = bytes[m++];
                        bytes2[idx++] = bytes[m];
                    }
                }
                res.WritePixels(new Int32Rect(0, 0, w, h), bytes2, stride2, 0);
            }
            else if (angle == 180)
            {
                int w = bmpw;
                int h = bmph;
                int stride2 = Rgb24.Stride(w);
                res = WriteableBitmapExt.New(w, h);
                byte[] bytes2 = new byte[stride2 * h];

                for (int j = bmph - 1; j >= 0; j--)
                {
                    idx = (bmph - 1 - j) * stride2;
                    for (int i = bmpw - 1; i >= 0; i--)
                    {
                        int m = i * 3 + j * stride1;
                        bytes2[idx++] = bytes[m++];
                        bytes2[idx++] = bytes[m++];
                        bytes2[idx++] = bytes[m];
                    }
                }
                res.WritePixels(new Int32Rect(0, 0, w, h), bytes2, stride2, 0);
            }
            else if (angle == 270)
            {
                int w = bmph;
                int h = bmpw;
                int stride2 = Rgb24.Stride(w);
                res = WriteableBitmapExt.New(w, h);
                byte[] bytes2 = new byte[stride2 * h];

                for (int j = bmpw - 1; j >= 0; j--)
                {
                    idx = (bmpw - 1 - j) * stride2;
                    for (int i = 0; i < bmph; i++)
                    {
                        int m = j * 3 + i * stride1;
                        bytes2[idx++] = bytes[m++];
                        bytes2[idx++] = bytes[m++];
                        bytes2[idx++] = bytes[m];
                    }
                }
                res.WritePixels(new Int32Rect(0, 0, w, h), bytes2, stride2, 0);
            }
            return res;
        }

        /// <summary>
        /// Saves a WriteableBitmap object to a PNG file.
        /// </summary>
        /// <param name="bp">WriteableBitmap object</param>
        /// <param name="filename">File name</param>
        /// <returns>true if the specified WriteableBitmap has been saved successfully</returns>
        public static bool Save(this WriteableBitmap bp, string filename)
        {
            // Encodes bp as a one-frame PNG, creating or overwriting filename; a null or empty
            // name returns false without touching the disk, and any exception thrown is swallowed
            // and also gives false.
            try
            {
                if (!string.IsNullOrEmpty(filename))
                {
                    using (FileStream stream = new FileStream(filename, FileMode.Create))
                    {
                        PngBitmapEncoder encoder = new PngBitmapEncoder();

                        encoder.Frames.Add(BitmapFrame.Create(bp));
                        encoder.Save(stream);

                        stream.Close();
                    }
                    return true;
                }
            }
            catch (Exception)
            {
                // do nothing ;)
            }
            return false;
        }
        #endregion
    }
}
