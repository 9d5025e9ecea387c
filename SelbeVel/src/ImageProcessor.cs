using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SelbeVel
{
    public class ImageProcessor
    {
        public ImageProcessor()
        {
        }

        /// <summary>
        /// Per-level widening of the thresholds. Level indexes these 10-entry tables, so it must
        /// lie between 0 and 9, or the lookup throws and the method returns false.
        /// </summary>
        private static UInt32[] sharpenWhiteOffsets = new UInt32[10] { 0, 0x30303, 0x60606, 0x90909, 0xC0C0C, 0x101010, 0x141414, 0x181818, 0x1C1C1C, 0x2C2C2C };
        private static UInt32[] sharpenBlackOffsets = new UInt32[10] { 0, 0x0C0C0C, 0x141414, 0x222222, 0x303030, 0x373737, 0x3C3C3C, 0x434343, 0x4C4C4C, 0x505050 };

        /// <summary>
        /// Pushes near-black and near-white pixels to pure black or white, based on a 4-neighbour
        /// vote. The bitmap must be Rgb24 and not frozen, and pixelData must hold its rows at Rgb24
        /// stride.
        /// </summary>
        public static bool SharpenGrayscale(
        WriteableBitmap bp,
        byte[] pixelData,
        int level)
        {
            if (bp == null || bp.IsFrozen)
                return false;

            try
            {
                int h = bp.PixelHeight;
                int w = bp.PixelWidth;
                int stride = Rgb24.Stride(w);

                Rgb24.Rgb24PixelArray pixels = new Rgb24.Rgb24PixelArray(
                    pixelData, w, h, stride);

                uint black = 0xFF555555;
                uint white = 0xFFF3F3F3;

                // A higher level raises the dark cutoff and lowers the light cutoff. At level 9,
                // blackOffset is 0xFF616161 + 0x505050 = 0xFFB1B1B1.
                uint blackOffset = 0xFF616161u + sharpenBlackOffsets[level];
                uint whiteOffset = 0xFFF1F1F1u - sharpenWhiteOffsets[level];

                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        // Each pixel is 3 bytes, and rows are stride bytes apart. Any row padding
                        // is never addressed.
                        int index = x * 3 + (y * stride);
                        uint color = pixels[index];

                        //if pixel is at boundary, just clamp to black or white
                        if (x == 0 || y == 0 || x == w - 1 || y == h - 1)
                        {
                            // Edge pixels lack a full neighbour set, so they are only clamped, not
                            // voted on.
                            if (color >= white)
                            {
                                pixels[index] = (uint)Colors.WHITE;
                            }
                            else if (color <= black)
                            {
                                pixels[index] = (uint)Colors.BLACK;
                            }
                        }
                        else
                        {
                            // Neighbours are read from the buffer as it is being changed. Left and
                            // up have already been rewritten in this pass, so the result depends
                            // on scan order.
                            uint left = pixels[index - 3];
                            uint up = pixels[pixels.Index(x, y - 1)];
                            uint down = pixels[pixels.Index(x, y + 1)];
                            uint right = pixels[index + 3];

                            int lowCount = 0;
                            int highCount = 0;

                            if (left <= blackOffset)
                                lowCount++;
                            else if (left >= whiteOffset)
                                highCount++;

                            if (up <= blackOffset)
                                lowCount++;
                            else if (up >= whiteOffset)
                                highCount++;

                            if (right <= blackOffset)
                                lowCount++;
                            else if (right >= whiteOffset)
                                highCount++;

                            if (down <= blackOffset)
                                lowCount++;
                            else if (down >= whiteOffset)
                                highCount++;

                            // Four dark neighbours, or a dark pixel with three dark neighbours,
                            // becomes black. White follows the same rule, and the fixed cutoffs
                            // are a last fallback.
                            if (lowCount == 4 || (color <= blackOffset && lowCount >= 3))
                                pixels[index] = (uint)Colors.BLACK;
                            else if (highCount == 4 || (color >= whiteOffset && highCount >= 3))
                                pixels[index] = (uint)Colors.WHITE;
                            else if (color <= black)
                                pixels[index] = (uint)Colors.BLACK;
                            else if (color >= white)
                                pixels[index] = (uint)Colors.WHITE;
                        }
                    }
                }
                // Changes to the byte array appear in the bitmap only after this write-back.
                bp.WritePixels(
                    new System.Windows.Int32Rect(0, 0, w, h), 
                    pixelData, stride, 0);

                return true;
            }
            catch (System.Exception) 
            { 
            }

            return false;
        }

        /// <summary>
        /// Picks the crop algorithm from the library setting. Margin pads the found content on
        /// every side.
        /// </summary>
        public static Rect CalculateAutoCropBounds(
            BitmapSource bp,
            int margin /* extra area around found borders*/)
        {
            if (LibraryConfig.UseAggressiveCropping)
            {
                return CalculateAggressiveCropBounds(bp, margin);
            }
            else
            {
                return CalculateSafeCropBounds(bp, margin);
            }
        }

        /// <summary>
        /// Grows a box outward from the centre pixel to include every pixel darker than the
        /// threshold. It returns (0,0,0,0) for a null bitmap or on error.
        /// </summary>
        private static Rect CalculateSafeCropBounds(
            BitmapSource bp,
            int margin /* extra area around found borders*/)
        {
            try
            {
                if (bp == null) return new Rect(0, 0, 0, 0);

                int h = bp.PixelHeight;
                int w = bp.PixelWidth;
                // Stride assumes the source is Rgb24. For other formats the indexing would be
                // misaligned.
                int stride = Rgb24.Stride(w);
                byte[] pb = new byte[h * stride];
                bp.CopyPixels(pb, stride, 0);
                Rgb24.Rgb24PixelArray p = new Rgb24.Rgb24PixelArray(pb, w, h, stride);

                // The box starts as a 1-pixel seed at the centre, so a blank page yields a tiny
                // central crop rather than an empty one.
                int xl = w / 2;
                int yt = h / 2;
                int xr = xl+1;
                int yb = yt+1;

                // Anything below this packed value counts as ink. Comparing the whole value mostly
                // reflects the first channel in the packing.
                uint black = 0xFFC0C0C0;

                // top to center
                for (int y = 0; y < yt; y++)
                {
                    // center to right
                    for (int x = xl; x < xr; x++)
                    {
                        int i = x * 3 + (y * stride);

                        if (p[i] < black)
                        {
                            if (y < yt) yt = y;

                            // Once the top reaches row 0 it cannot shrink further, so this row's
                            // centre scan stops early.
                            if (yt == 0) break;
                        }
                    }

                    // left to center
                    for (int x = 0; x < xl; x++)
                    {
                        int i = x * 3 + (y * stride);

                        if (p[i] < black)
                        {
                            if (x < xl) xl = x;
                            if (y < yt) yt = y;
                        }
                    }

                    // right to center
                    for (int x = w - 1; x >= xr; x--)
                    {
                        int i = x * 3 + (y * stride);

                        if (p[i] < black)
                        {
                            if (x > xr) xr = x;
                            if (y < yt) yt = y;
                        }
                    }
                }

                // bottom to center
                for (int y = h-1; y >= yb; y--)
                {
                    // center to right
                    for (int x = xl; x < xr; x++)
                    {
                        int i = x * 3 + (y * stride);

                        if (p[i] < black)
                        {
                            if (y > yb) yb = y;
                            // The same early stop as for the top, applied at the last row.
                            if (yb >= h-1) break;
                        }
                    }

                    // left to center
                    for (int x = 0; x < xl; x++)
                    {
                        int i = x * 3 + (y * stride);

                        if (p[i] < black)
                        {
                            if (x < xl) xl = x;
                            if (y > yb) yb = y;
                        }
                    }

                     // right to center
                    for (int x = w - 1; x >= xr; x--)
                    {
                        int i = x * 3 + (y * stride);

                        if (p[i] < black)
                        {
                            if (x > xr) xr = x;
                            if (y > yb) yb = y;
                        }
                    }
                }

                // left to right
                for (int x = 0; x < xl; x++)
                {
                    // top to center
                    for (int y = 0; y < h; y++)
                    {
                        int i = x * 3 + (y * stride);

                        if (p[i] < black)
                        {
                            if (x < xl) xl = x;
                            if (x == 0) break;
                        }
                    }
                }

                // right to left
                for (int x = w - 1; x >= xr; x--)
                {
                    // top to center
                    for (int y = 0; y < h; y++)
                    {
                        int i = x * 3 + (y * stride);

                        if (p[i] < black)
                        {
                            if (x > xr) xr = x;
                            if (x >= w-1) break;
                        }
                    }
                }

                // Margin is added and then clamped to the image. A margin of 5 around content at x
                // 3 gives 0.
                xl = xl - margin;
                yt = yt - margin;
                xr = xr + margin;
                yb = yb + margin;

                if (xl < 0) xl = 0;
                if (yt < 0) yt = 0;
                if (xr >= w) xr = w - 1;
                if (yb >= h) yb = h - 1;

                // The values are passed as edge coordinates (right and bottom), not as a width and
                // height.
                return new Rect(xl, yt, xr, yb);
            }
            catch (System.Exception)
            {
            }

            return new Rect(0, 0, 0, 0);
        }

        /// <summary>
        /// An additional check to determine if the pixel at (x, y) is really
        /// signficant and not just noise. It does this by checking adjacent
        /// pixels in the x and y direction. These must be within (+/-) of 3 
        /// the black threshold away to successfully pass.
        /// </summary>
        /// <param name="pixels">Pixel buffer</param>
        /// <param name="index">Index of the pixel</param>
        /// <param name="x">X position of the pixel (column)</param>
        /// <param name="y">Y position of the pixel (row)</param>
        /// <param name="blackThreshold">Maximum threshold value of a black pixel (ARGB)</param>
        /// <param name="width">Width of the image</param>
        /// <param name="height">Height of the image</param>
        /// <returns>
        /// If the pixel is below the black threshold and has enough adjacent pixels
        /// that are considered black, the method will return true. Otherwise, the
        /// method will return false.
        /// </returns>
        private static bool IsPixelSignificant(
            Rgb24.Rgb24PixelArray pixels,
            int index,
            int x, int y,
            uint blackThreshold,
            int width,
            int height)
        {
            if (pixels[index] < blackThreshold)
            {
                bool lessThanMinX = true; 
                bool greaterThanMaxX = true;
                bool lessThanMinY = true;
                bool greaterThanMaxY = true;

                //only the pixel to the right of me can be less than 
                if (x > 0)
                {
                    int min = index - 2 * 3; //2 pixels away, each is 3 bytes in size
                    // At x of 1 the window would reach past the row start, so it is limited to the
                    // left border. Min is only negative on the first row.
                    if (min < 0) min = index - x * 3; //if we've gone too far, reset to the left border
                    lessThanMinX = true;
                    for (int i = index - 3; i >= min; i -= 3) //work backwards from pixel to left
                    {
                        if (pixels[i] < blackThreshold)
                        {
                            lessThanMinX = false;
                            break;
                        }
                    }
                }

                //only the pixel to the right of me can be greater than
                if (x+1 < width)
                {
                    int max = index + 2 * 3; //2 pixels away, each is 3 bytes in size
                    // Near the right edge the window stops at the row's last pixel, so it never
                    // reads into the next row.
                    if (x >= width-2) max = index+(width-x) * 3; //if we've gone too far, reset to the right border
                    greaterThanMaxX = true;
                    for (int i = index + 3; i < max; i += 3) //work forwards from pixel to the right
                    {
                        if (pixels[i] < blackThreshold)
                        {
                            greaterThanMaxX = false;
                            break;
                        }
                    }
                }

                //only the pixel above me can be less than
                for (int j=y-1; j >= y-2 && j >= 0; j--)
                {
                    //above always has another pixel because only entrance to method is inside.
                    int ind = pixels.Index(x, j);
                    if (pixels[ind] < blackThreshold)
                    {
                        lessThanMinY = false;
                        break;
                    }
                }

                //only the pixel below me can be greater than
                for (int j = y + 1; j <= y+2 && j < height; j++)
                {
                    //bottom always has another pixel because only entrance to method is inside.
                    int ind = pixels.Index(x, j);
                    if (pixels[ind] < blackThreshold)
                    {
                        greaterThanMaxY = false;
                        break;
                    }
                }

                return !(lessThanMinX && greaterThanMaxX && lessThanMinY && greaterThanMaxY);
            }

            return false;
        }

        /// <summary>
        /// Like the safe crop, but with a darker threshold and noise filtering. It first finds
        /// solid dark borders, so a scanned black frame is not treated as content.
        /// </summary>
        private static Rect CalculateAggressiveCropBounds(
            BitmapSource bp,
            int margin /* extra area around found borders*/)
        {
            try
            {
                if (bp == null) return new Rect(0, 0, 0, 0);

                int h = bp.PixelHeight;
                int w = bp.PixelWidth;
                int stride = Rgb24.Stride(w);
                byte[] pb = new byte[h * stride];
                bp.CopyPixels(pb, stride, 0);
                Rgb24.Rgb24PixelArray p = new Rgb24.Rgb24PixelArray(pb, w, h, stride);

                int xl = w / 2;
                int yt = h / 2;
                int xr = xl + 1;
                int yb = yt + 1;

                // Only quite dark pixels count as ink, so grey scan shading is trimmed away.
                uint black = 0xFF707070u;

                int realXl = 0;
                int realYt = 0;
                int realXr = w;
                int realYb = h;

                // Find approximately where the outside edges really are so that the 
                // over-aggressive crop algorithm doesn't trim entire rows and columns
                // of black pixels in an image background.

                //left to right: loop until all black or more non-black than black, whichever
                //means left point in most enclosed black column is final.
                int count = 0; //count of non-black pixels this column
                int max = 0; //most counted forever
                int newXl = realXl; //left where most counted pixels were
                bool hitNoColor = true; //hit a column of all black?
                // Walks inward from the left edge. When it reaches a column with no ink at all,
                // that column becomes the true edge.
                for (int x = 0; x < xl; x++)
                {
                    count = 0;
                    hitNoColor = true;
                    for (int y = 0; y < h; y++)
                    {
                        int i = x * 3 + (y * stride);

                        if (p[i] < black)
                        {
                            hitNoColor = false;
                        }
                        else
                        {
                            count++;
                        }
                    }

                    if (hitNoColor)
                    {
                        break;
                    }
                    else
                    {
                        if (count > max)
                        {
                            max = count; //keep count
                            newXl = realXl; //keep position
                        }
                        realXl++; //keep scanning for a column of nothing
                    }
                }
                // No all-light column was found before the centre, so the lightest column seen is
                // used as the edge instead.
                if (!hitNoColor)
                {
                    realXl = newXl;
                }

                //top to bottom
                count = 0; max = 0; int newYt = realYt; hitNoColor = true;
                for (int y = 0; y < yt; y++)
                {
                    count = 0;
                    hitNoColor = true;
                    for (int x = 0; x < w; x++)
                    {
                        int i = x * 3 + (y * stride);

                        if (p[i] < black)
                        {
                            hitNoColor = false;
                        }
                        else
                        {
                            count++;
                        }
                    }

                    if (hitNoColor)
                    {
                        break;
                    }
                    else
                    {
                        if (count > max)
                        {
                            max = count;
                            newYt = realYt;
                        }
                        realYt++;
                    }
                }
                if (!hitNoColor)
                {
                    realYt = newYt;
                }


                //right to left
                count = 0; max = 0; int newXr = 0; hitNoColor = true;
                // The right and bottom passes start newXr and newYb at 0. If every column is dark,
                // that edge falls back to 0.
                for (int x = w - 1; x > xr; x--)
                {
                    count = 0;
                    hitNoColor = true;
                    for (int y = 0; y < h; y++)
                    {
                        int i = x * 3 + (y * stride);

                        if (p[i] < black)
                        {
                            hitNoColor = false;
                        }
                        else
                        {
                            count++;
                        }
                    }

                    if (hitNoColor)
                    {
                        break;
                    }
                    else
                    {
                        if (count > max)
                        {
                            max = count;
                            newXr = realXr;
                        }
                        realXr--;
                    }
                }
                if (!hitNoColor)
                {
                    realXr = newXr;
                }

                //bottom to top
                count = 0; max = 0; int newYb = 0; hitNoColor = true;
                for (int y = h - 1; y > yb; y--)
                {
                    count = 0;
                    hitNoColor = true;
                    for (int x = 0; x < w; x++)
                    {
                        int i = x * 3 + (y * stride);

                        if (p[i] < black)
                        {
                            hitNoColor = false;
                        }
                        else
                        {
                            count++;
                        }
                    }

                    if (hitNoColor)
                    {
                        break;
                    }
                    else
                    {
                        if (count > max)
                        {
                            max = count;
                            newYb = realYb;
                        }
                        realYb--;
                    }
                }
                if (!hitNoColor)
                {
                    realYb = newYb;
                }

                // scan the interior of the image to find a significant
                // non-black pixel to prevent trimming to much of the graphic
                // beyond black borders.
                // top to center
                for (int y = realYt; y < yt; y++)
                {
                    // center to right
                    for (int x = xl; x < xr; x++)
                    {
                        // offset index into the image
                        int i = x * 3 + (y * stride);

                        if (IsPixelSignificant(p, i, x, y, black, w, h))
                        {
                            if (y < yt) yt = y;

                            // As in the safe crop, the top is final once it reaches the real top
                            // edge.
                            if (yt == realYt) break;
                        }
                    }

                    // left to center
                    for (int x = realXl; x < xl; x++)
                    {
                        // offset index into the image
                        int i = x * 3 + (y * stride);

                        if (IsPixelSignificant(p, i, x, y, black, w, h))
                        {
                            if (x < xl) xl = x;

                            if (y < yt) yt = y;
                        }
                    }

                    // right to center
                    for (int x = realXr - 1; x >= xr; x--)
                    {
                        // offset index into the image
                        int i = x * 3 + (y * stride);

                        if (IsPixelSignificant(p, i, x, y, black, w, h))
                        {
                            if (x > xr) xr = x;
                            if (y < yt) yt = y;
                        }
                    }
                }

                // bottom to center
                for (int y = realYb - 1; y >= yb; y--)
                {
                    // center to right
                    for (int x = xl; x < xr; x++)
                    {
                        // offset index into the image
                        int i = x * 3 + (y * stride);

                        if (IsPixelSignificant(p, i, x, y, black, w, h))
                        {
                            if (y > yb) yb = y;
                            if (yb >= realYb - 1) break;
                        }
                    }

                    // left to center
                    for (int x = realXl; x < xl; x++)
                    {
                        // offset index into the image
                        int i = x * 3 + (y * stride);

                        if (IsPixelSignificant(p, i, x, y, black, w, h))
                        {
                            if (x < xl) xl = x;
                            if (y > yb) yb = y;
                        }
                    }

                    // right to center
                    for (int x = realXr - 1; x >= xr; x--)
                    {
                        // offset index into the image
                        int i = x * 3 + (y * stride);

                        if (IsPixelSignificant(p, i, x, y, black, w, h))
                        {
                            if (x > xr) xr = x;
                            if (y > yb) yb = y;
                        }
                    }
                }

                // left to right
                for (int x = realXl; x < xl; x++)
                {
                    // top to bottom
                    for (int y = realYt; y < realYb; y++)
                    {
                        // offset index into the image
                        int i = x * 3 + (y * stride);

                        if (IsPixelSignificant(p, i, x, y, black, w, h))
                        {
                            if (x < xl) xl = x;

                            if (x == realXl) break;
                        }
                    }
                }

                // right to left
                for (int x = realXr - 1; x >= xr; x--)
                {
                    // top to bottom
                    for (int y = realYt; y < realYb; y++)
                    {
                        // offset index into the image
                        int i = x * 3 + (y * stride);

                        if (IsPixelSignificant(p, i, x, y, black, w, h))
                        {
                            if (x > xr) xr = x;

                            if (x >= realXr - 1) break;
                        }
                    }
                }

                xl = xl - margin;
                yt = yt - margin;
                xr = xr + margin;
                yb = yb + margin;

                // if our xl,yt went past the min, yr,yb went past the max edge, 
                // correct here
                if (xl < realXl) xl = realXl;
                if (yt < realYt) yt = realYt;
                if (xr >= realXr) xr = realXr-1;
                if (yb >= realYb) yb = realYb-1;

                return new Rect(xl, yt, xr, yb);
            }
            catch (System.Exception)
            {
            }

            return new Rect(0, 0, 0, 0);
        }
    }
}
