/*
 * Wraps a filesystem path and reports its name, existence, hidden flag, size and age, and can
 * delete it. The constructor decides once whether the path is a tablet path. Length and
 * LastModified then return 0 for such paths without touching the disk, and otherwise share one
 * lazily created FileInfo.
 */
using System;

namespace SelbeVel
{
    public class File
    {
        private string _path;
        private System.IO.FileInfo _info;
        private bool _isTabletPath;

        public File(string path)
        {
            _path = path;

            // Because && binds tighter than ||, this is true either when running on an Android
            // tablet and the path starts with the tablet delimiter, or when not on a tablet and
            // the path starts with the storage directory.
            _isTabletPath = (TabletConfig.IsAndroidTablet && path.StartsWith(TabletConfig.PathDelimiter) ||
                             !TabletConfig.IsAndroidTablet && path.StartsWith(StorageConfig.StorageDir));
        }

        public string Path // Full file path.
        { get { return _path; } }

        public string Name // File name only.
        { get { return CommonUtils.GetFileName(_path); } }

        public bool Exists
        { get { return System.IO.File.Exists(_path); } }

        public bool IsHidden
        {
            get
            {
                System.IO.FileInfo info = new System.IO.FileInfo(_path);
                return (info.Attributes & System.IO.FileAttributes.Hidden) == System.IO.FileAttributes.Hidden;
            }
        }

        /// <summary>
        /// Any exception from the delete is swallowed and reported as false.
        /// </summary>
        public bool Delete()
        {
            try
            {
                System.IO.File.Delete(_path);
                return true;
            }
            catch (System.Exception) { }

            return false;
        }

        public long LastModified
        {
            get
            {
                if (_isTabletPath)
                    return 0;

                try
                {
                    if (_info == null)
                        _info = new System.IO.FileInfo(_path);

                    // The result is the file's age, not a timestamp: milliseconds from the last
                    // write until now, with both times in UTC. For example, a file written two
                    // seconds ago yields about 2000.
                    TimeSpan modDate = System.DateTime.Now.ToUniversalTime() - _info.LastWriteTime.ToUniversalTime();
                    return (long)modDate.TotalMilliseconds;
                }
                catch (System.Exception)
                {
                }

                return 0;
            }
        }

        public long Length
        {
            get
            {
                if (_isTabletPath)
                    return 0;

                try
                {
                    if (_info == null)
                        _info = new System.IO.FileInfo(_path);

                    if (_info != null)
                        return _info.Length;
                }
                catch (System.Exception)
                {
                }

                return 0;
            }
        }

        public bool IsTabletPath
        {
            get { return _isTabletPath; }
        }
    }
}
