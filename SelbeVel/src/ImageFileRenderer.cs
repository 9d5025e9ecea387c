/*
 * Loads a song page's image file into a bitmap and converts it to 24-bit RGB. It then applies the
 * page's rotation and optional crop, either inverts the image in night mode or sharpens it, and
 * finally scales it by the page's source scale factors. Decoding is first tried with the whole
 * file cached at load time, and if that throws it is retried with the default cache option. A
 * second decode failure reports a render error to the engine for the absolute page, while any
 * later failure returns null without reporting.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace SelbeVel
{
    public class ImageFileRenderer : BitmapRenderer
    {
        #region Constructor
        public ImageFileRenderer()
        {
        }
        #endregion

        #region Methods

        /// <summary>
        /// Returns a frozen bitmap for the page, or null when data or its song is missing, the file
        /// does not exist, or any step throws.
        /// </summary>
        public BitmapSource Render(DisplayEngine engine, PageViewData data, SongFile file)
        {
            if (data == null || data.Song == null) return null;

            string filename = file.Path;

            if (!file.Exists)
            {
                return null;
            }

            WriteableBitmap resultant;

            try
            {
                BitmapImage newImage = new BitmapImage();
                newImage.BeginInit();
                newImage.UriSource = new Uri(filename);
                newImage.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                this.GetImageSize(newImage.UriSource);
                // OnLoad reads the whole image during EndInit, so decoding errors are raised
                // inside this try.
                newImage.CacheOption = BitmapCacheOption.OnLoad;
                newImage.EndInit();
                newImage.Freeze();

                // The WriteableBitmap gives an unfrozen, editable Rgb24 copy; SharpenGrayscale
                // does nothing on a frozen bitmap, so the frozen source cannot be edited directly.
                resultant = new WriteableBitmap(
                     new FormatConvertedBitmap(newImage, PixelFormats.Rgb24, null, 0));
            }
            catch (System.Exception)
            {
                try
                {
                    BitmapImage newImage = new BitmapImage();
                    newImage.BeginInit();
                    newImage.UriSource = new Uri(filename);
                    newImage.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                    this.GetImageSize(newImage.UriSource);
                    // The retry differs from the first attempt only in using the default cache
                    // option instead of OnLoad.
                    newImage.CacheOption = BitmapCacheOption.Default;
                    newImage.EndInit();
                    newImage.Freeze();

                    resultant = new WriteableBitmap(
                         new FormatConvertedBitmap(newImage, PixelFormats.Rgb24, null, 0));
                }
                catch (System.Exception)
                {
                    engine.PostRenderError(data.AbsolutePage);
                    return null;
                }
            }

            try
            {
                PageInfo pi = data.Song.GetPageInfo(data.RelativePage);
                int width = resultant.PixelWidth;
                int height = resultant.PixelHeight;

                resultant = resultant.Rotate(pi.Rotation);

                // Cropping needs crop bounds on the page and permission from the data cache. One
                // pixel is added to width and height, so a Bounds width of 100 crops 101 pixels.
                if (pi.IsCropped && engine.DataCache.AllowCrop)
                {
                    int dstL = pi.Bounds.Left;
                    int dstT = pi.Bounds.Top;
                    int dstW = pi.Bounds.Width+1;
                    int dstH = pi.Bounds.Height+1;

                    if (data.Rotation != 0)
                    {
                        Rect r = new Rect();
                        int w = (int)data.RawDocSize.X;
                        int h = (int)data.RawDocSize.Y;

                        // For quarter turns the raw document size is swapped before the bounds are
                        // rotated: a raw size of 600 by 800 at 90 degrees is passed as w 800, h
                        // 600.
                        if (pi.Rotation == 90 || pi.Rotation == 270)
                        {
                            w = (int)data.RawDocSize.Y;
                            h = (int)data.RawDocSize.X;
                        }

                        CommonUtils.RotateRect(pi.Bounds, r, w, h, data.Rotation, true);

                        // The rotated bounds are read back from r.
                        dstL = r.Left;
                        dstT = r.Top;
                        dstW = r.Width+1;
                        dstH = r.Height+1;
                    }

                    resultant = resultant.Crop(
                        dstL,
                        dstT,
                        dstW,
                        dstH);
                }

                // Inversion and sharpening are exclusive, and sharpening runs only when night mode
                // is off.
                if (DisplayConfig.NightMode)
                {
                    resultant.Invert();
                }
                else if (data.Song.Sharpen)
                {
                    // SharpenGrayscale edits this buffer and writes it back into resultant.
                    byte[] pixels = resultant.Pixels();
                    ImageProcessor.SharpenGrayscale(resultant, pixels, data.Song.SharpenLevel);
                }

                ScaleTransform st = new ScaleTransform(
                                            data.SourceScaleX,
                                            data.SourceScaleY);

                // Scaling comes last, so the rotation and crop work in the decoded image's pixel
                // coordinates.
                TransformedBitmap resized = new TransformedBitmap(resultant, st);
                resized.Freeze();

                return resized;
            }
            catch (System.Exception)
            {
            }
            return null;
        }

        #endregion

        #region Private Members 
        private int GetImageSize(Uri image)
        {
            try
            {
                BitmapFrame frame = BitmapFrame.Create(image,
                    BitmapCreateOptions.IgnoreColorProfile,
                    BitmapCacheOption.OnLoad);
                return frame.PixelHeight;
            }
            catch (System.Exception)
            {
                try
                {
                    BitmapFrame frame = BitmapFrame.Create(image,
                        BitmapCreateOptions.IgnoreColorProfile,
                        BitmapCacheOption.Default);
                    return frame.PixelHeight;
                }
                catch (System.Exception)
                {
                }
            }
            return 0;
        }
        #endregion

        #region Fields
        private Dictionary<SongFile, bool> _errorMap = new Dictionary<SongFile, bool>();
        #endregion
    }

}
