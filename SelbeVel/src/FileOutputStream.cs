using System.IO;

namespace SelbeVel
{
    /// <summary>
    /// Opens for writing without truncating. When the new data is shorter than an existing file,
    /// the old bytes after it remain.
    /// </summary>
    public class FileOutputStream : FileStream
    {
        public FileOutputStream(string path) : base(path, FileMode.OpenOrCreate, FileAccess.Write)
        { 
        }
    }
}
