/*
 * Keeps one BitmapHolder per path in a shared singleton and asks it for a WriteableBitmap at a
 * scale given in thousandths. Both GetBitmap overloads go through GetBitmapHolder, which creates
 * and stores a holder on first request. Instance stays null until InitializeSingleton runs, and
 * FreeSingleton clears every holder's bitmaps before dropping the instance.
 */
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using SelbeVel.Annotations;

namespace SelbeVel
{
    public class BitmapManager
    {
        public static BitmapManager sInstance;
        public static BitmapManager Instance { get { return sInstance; } }
        public static void InitializeSingleton()
        {
            if (sInstance == null)
            {
                sInstance = new BitmapManager();
            }
        }
        public static void FreeSingleton()
        {
            sInstance?.Cleanup();
            sInstance = null;
        }
        private Dictionary<string, BitmapHolder> _bitmapMap = new Dictionary<string, BitmapHolder>();
        public BitmapManager()
        {
        }

        public void Cleanup()
        {
            ClearBitmaps();
        }

        public void ClearBitmaps()
        {
            // Holders stay in the map and only their bitmaps are cleared, so a later GetBitmap
            // reuses the same holder for that path.
            foreach (BitmapHolder b in _bitmapMap.Values)
            {
                b.Clear();
            }
        }
        
        public WriteableBitmap GetBitmap(string path, int size)
        {
            BitmapHolder holder = GetBitmapHolder(path);
            // A point size becomes a scale relative to 12. Size 18 gives ratio 1.5 and key 1500,
            // which is the same key that GetBitmap(path, 1.5) passes.
            float ratio = ((float)size / 12f);
            if (holder == null) return null;
            return holder.GetBitmap((int)(ratio * 1000));
        }

        public WriteableBitmap GetBitmap(string path, double scale)
        {
            BitmapHolder holder = GetBitmapHolder(path);
            if (holder == null) return null;
            return holder.GetBitmap((int)(scale * 1000.0));
        }
        
        public BitmapHolder GetBitmapHolder(string path)
        {
            BitmapHolder b = _bitmapMap.Get(path);
            if (b == null)
            {
                b = new BitmapHolder(path);
                _bitmapMap[path] = b;
            }

            return b;
        }
    }
}
