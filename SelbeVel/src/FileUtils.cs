/*
 * Static file helpers. They pull embedded PNG images out of a file into numbered temp files,
 * convert a song text file to a .cho file, save an image as PNG under application data, hash file
 * contents with 32-bit Murmur3, clean a title for use as a file name and format a byte count
 * through a Windows API. The conversion helpers catch every exception and report failure as an
 * empty list or null, and Hash reports it as -1, so callers must check results rather than expect
 * exceptions. ConvertFreehandFile relies on FindNextPNG to leave the stream at a PNG signature and
 * on PrepareFilename for its output names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Media;
using HashLib;
using Utility;
using OpenSong_Converter;
using System.Runtime.InteropServices;

namespace SelbeVel
{
    public static class FileUtils
    {
        /// <summary>
        /// Byte offset where ConvertFreehandFile starts reading the zero-terminated title.
        /// </summary>
        private static int TITLE_OFFSET = 59;

        /// <summary>
        /// Windows Shlwapi function that writes a short, human-readable size such as KB or MB into
        /// buffer, using at most bufferSize characters.
        /// </summary>
        [DllImport("Shlwapi.dll", CharSet = CharSet.Auto)]
        public static extern int StrFormatByteSize(long fileSize, [MarshalAs(UnmanagedType.LPTStr)] System.Text.StringBuilder buffer, int bufferSize);

        /// <summary>
        /// Copies each embedded PNG to its own file in the temp folder, named from the title plus
        /// an index (0.png, 1.png and so on), and returns the paths of the files that were
        /// completed.
        /// </summary>
        public static List<string> ConvertFreehandFile(string path)
        {
            List<string> paths = new List<string>();
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open))
                {
                fs.Seek(TITLE_OFFSET, SeekOrigin.Begin);
                // this is the char buffer setup
                // we could use get a better measure of TITLE_OFFSET by reading the string buffer until the proper length
                // until we discover the length of the string.  The length is a 32 bit int in the file
                StringBuilder sb = new StringBuilder(32);
                // Reads title bytes until a zero byte or end of file (-1); each byte becomes one
                // char, so only single-byte text survives unchanged.
                int val = 0;
                do
                {
                    val = fs.ReadByte();
                    if (val > 0)
                        sb.Append((char)val);
                } while (val > 0);
                string title = sb.ToString();

                // check the next png offset
                if (!FindNextPNG(fs))
                {
                    // return empty array list
                    return paths;
                }

                // prepare the title as the save path
                string save = System.IO.Path.GetTempPath() + PrepareFilename(title);
                // The cleaned title is appended directly to the temp path, so the first output is
                // the temp path, then the title, then 0.png.
                string filePath = save + "0.png";
                FileStream fos = new FileStream(filePath, FileMode.Create);
                int index = 0;

                // IEND chunk is the end data assigned to PNG files.
                // This flags the end of the PNG file for the parser to stop
                byte[] IEND = { 0x49, 0x45, 0x4E, 0x44, 0xAE, 0x42, 0x60, 0x82 };
                while (true)
                {
                    // starting looking for IEND chunk header
                    bool found = true;
                    // Bytes are copied to the output as they are compared, so the image, including
                    // its end marker, lands in the file. On a mismatch, the comparison starts over
                    // with the next byte.
                    for (int i = 0; i < IEND.Length; i++)
                    {
                        val = fs.ReadByte();
                        // End of file before the end marker: the open file is closed but its path
                        // is not returned.
                        if (val == -1)
                        {
                            fos.Close();
                            return paths;
                        }
                        fos.WriteByte((byte)val);
                        if (val != IEND[i])
                        {
                            found = false;
                            break;
                        }
                    }
                    // end of png is reached, check for next png
                    if (found)
                    {
                        // index still names the file just finished, so this path matches the one
                        // that was opened, such as 0.png on the first pass.
                        filePath = save + index.ToString() + ".png";
                        paths.Add(filePath);
                        fos.Close();
                        index++;
                        // If no further signature is found, the last image is done; otherwise a
                        // new file opens with the next index.
                        if (!FindNextPNG(fs))
                        {
                            break;
                        }
                        fos = new FileStream(save + index.ToString() + ".png", FileMode.Create);
                    }
                }
                return paths;
                }
            }
            catch (Exception e)
            {
            }
            // Any exception is swallowed, and the paths gathered so far, possibly none, are
            // returned.
            return paths;
        }

        /// <summary>
        /// Finds the PNG data in the FreehandFile
        /// </summary>
        /// <param name="fs"></param>
        /// <returns></returns>
        private static bool FindNextPNG(FileStream fs)
        {
            // Returns true with the stream positioned at the first byte of the next PNG signature,
            // or false at end of file.
            while (true)
            {
                long position = fs.Position;
                bool move2 = false;
                int val = fs.ReadByte();
                // PNG header started with 137 and ended with GNP
                if (val == 137)
                {
                    move2 = true;
                    if (fs.ReadByte() == 80 && fs.ReadByte() == 78 && fs.ReadByte() == 71)
                    {
                        // Seeking back to the start means the signature is copied into the output
                        // too.
                        fs.Seek(position, SeekOrigin.Begin);
                        return true;
                    }
                }
                else if (val == -1)
                {
                    return false;
                }
                if (move2)
                {
                    // After a byte of 137 that did not start a signature, scanning resumes one
                    // byte after it, so the bytes read during the check are examined again.
                    fs.Seek(position + 1, SeekOrigin.Begin);
                }
            }
        }

        /// <summary>
        /// Converts the whole file text with OpenSong_to_ChordPro.ConvertSong and writes it as a
        /// .cho file with the same base name in a folder under application data, overwriting any
        /// file of that name. It returns the new path, or null on any exception.
        /// </summary>
        public static string ConvertOpenSong(string path)
        {
            try
            {
                string converted = OpenSong_to_ChordPro.ConvertSong(System.IO.File.ReadAllText(path));
                string newPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\MobileSheetsProCompanion", CommonUtils.GetFileNameWithoutExtension(path) + ".cho");
                System.IO.File.WriteAllText(newPath, converted);
                return newPath;
            }
            catch (Exception e)
            {
            }
            return null;
        }

        /// <summary>
        /// Processes the string for files intended to be parsed
        /// </summary>
        /// <param name="title"></param>
        /// <returns></returns>
        public static string PrepareFilename(string title)
        {
            // Each listed character is replaced by a space rather than removed, and only the ends
            // are trimmed afterwards.
            int titleLength = title.Length;

            // Some characters are not allowed on the filesystem 
            StringBuilder sb = new StringBuilder(titleLength);
            for (int i = 0; i < titleLength; i++)
            {
                char currentChar = title[i];
                bool valid = true;
                switch (currentChar)
                {
                    case (char)124:
                    case (char)92:
                    case (char)63:
                    case (char)42:
                    case (char)60:
                    case (char)34:
                    case (char)58:
                    case (char)62:
                    case (char)43:
                    case (char)91:
                    case (char)93:
                    case (char)47:
                    case (char)39:
                        valid = false;
                        break;
                }

                if (valid)
                {
                    sb.Append(currentChar);
                }
                else
                {
                    sb.Append(" ");
                }
            }

            return sb.ToString().Trim();
        }

        /// <summary>
        /// Returns a 32-bit Murmur3 hash of the file's contents, or -1 on any exception, such as a
        /// missing file.
        /// </summary>
        public static int Hash(string path)
        {
            try
            {
                Hash32.Murmur3 hasher = new Hash32.Murmur3();

                FileInfo f = new FileInfo(path);

                int hash = 0;

                // Files below this size are read whole into memory; larger ones are streamed
                // through a 16 KB buffer, so memory use stays bounded.
                if (f.Length < 262144000L)
                {
                    var buffer = System.IO.File.ReadAllBytes(path);
                    hash = hasher.ComputeBytesFast(buffer);
                }
                else
                {
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                    using (BufferedStream bs = new BufferedStream(fs, 16384))
                    {
                        hash = hasher.ComputeStream(bs, -1L).GetInt();
                    }
                }
                return hash;
            }
            catch (Exception e)
            {
                return -1;
            }
        }

        /// <summary>
        /// Saves the image as a PNG file in the application data folder
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string ConvertToTiff(string path)
        {
            try
            {
                // Output goes to a fixed folder under application data; if saving there fails, the
                // exception is swallowed and null is returned.
                string savePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\Cynonix\\MobileSheetsProCompanion";

                int counter = 1;
                string filename = CommonUtils.GetFileNameWithoutExtension(CommonUtils.GetFileName(path)) + ".png";

                // Picks a free name: "score.jpg" becomes score.png, then score(1).png if that
                // exists. Each later try strips only the last extension, so the third try is
                // score(1)(2).png.
                while (System.IO.File.Exists(savePath + "\\" + filename))
                {
                    filename = CommonUtils.GetFileNameWithoutExtension(filename) + "(" + counter + ").png";
                    counter++;
                }

                string file = savePath + "\\" + filename;

                using (System.Drawing.Image image = System.Drawing.Image.FromFile(path))
                    image.Save(file, System.Drawing.Imaging.ImageFormat.Png);

                return file;
            }
            catch (Exception e)
            {
            }
            return null;
        }

        /// <summary>
        /// Formats a byte count with StrFormatByteSize into a 20-character buffer; the API's return
        /// value is ignored.
        /// </summary>
        public static string GetFileSizeStr(long fileSize) {
            StringBuilder buffer = new StringBuilder(20);
            StrFormatByteSize(fileSize, buffer, 20);
            return buffer.ToString();
        }
    }
}
