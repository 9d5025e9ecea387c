using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SelbeVel
{
    /// <summary>
    /// One image file of BitmapManager with its scaled copies. The file is read on the first
    /// request; each copy is kept under its scale key (the scale times 1000, so 1500 is one and a
    /// half times the file's size) until Clear.
    /// </summary>
    public class BitmapHolder
    {
        private readonly string _path;
        private BitmapSource _source;
        private readonly Dictionary<int, WriteableBitmap> _scaled = new Dictionary<int, WriteableBitmap>();

        public BitmapHolder(string path)
        {
            _path = path;
        }

        /// <summary>
        /// Drops the file's bitmap and every scaled copy; the next request reads the file again.
        /// </summary>
        public void Clear()
        {
            lock (_scaled)
            {
                _scaled.Clear();
                _source = null;
            }
        }

        /// <summary>
        /// The file scaled by scaleKey / 1000, frozen so any thread can use it. Null when the key
        /// is not positive or the file is missing or cannot be decoded.
        /// </summary>
        public WriteableBitmap GetBitmap(int scaleKey)
        {
            if (scaleKey <= 0)
                return null;

            lock (_scaled)
            {
                WriteableBitmap bitmap;
                if (_scaled.TryGetValue(scaleKey, out bitmap))
                    return bitmap;

                if (_source == null)
                {
                    if (string.IsNullOrEmpty(_path) || !System.IO.File.Exists(_path))
                        return null;

                    try
                    {
                        BitmapImage image = new BitmapImage();
                        image.BeginInit();
                        image.UriSource = new Uri(_path);
                        image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                        // OnLoad reads the whole file now, so it is not held open.
                        image.CacheOption = BitmapCacheOption.OnLoad;
                        image.EndInit();
                        image.Freeze();
                        _source = image;
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }

                double scale = scaleKey / 1000.0;
                bitmap = new WriteableBitmap(new TransformedBitmap(_source, new ScaleTransform(scale, scale)));
                bitmap.Freeze();
                _scaled[scaleKey] = bitmap;
                return bitmap;
            }
        }
    }
}
