using System.IO;

namespace SelbeVel
{
    /// <summary>
    /// Opens for writing, creating the file or emptying an existing one.
    /// </summary>
    public class FileOutputStream : FileStream
    {
        public FileOutputStream(string path) : base(path, FileMode.Create, FileAccess.Write)
        { 
        }
    }
}
