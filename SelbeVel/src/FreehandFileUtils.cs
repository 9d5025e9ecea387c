using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace SelbeVel {
    /// <summary>
    /// Buffered form of FileUtils.ConvertFreehandFile. It scans the file in chunks of 10,000 bytes
    /// instead of one byte at a time.
    /// </summary>
    public class FreehandFileUtils {

        /// <summary>
        /// Scan state. Position indexes into Buffer, BytesAvailable is the number of valid bytes in
        /// Buffer, and BytesRead counts bytes consumed from the start of the file.
        /// </summary>
        public class FileDataHolder {
            public const int BUFFER_SIZE = 10000;

            public FileInputStream Stream {
                get;
                set;
            }

            public long TotalSize {
                get;
                set;
            }

            public int Position {
                get;
                set;
            }

            public long BytesRead {
                get;
                set;
            }
            public byte[] Buffer {
                get;
                set;
            }

            public long BytesAvailable {
                get;
                set;
            }

            public FileDataHolder() {
                this.TotalSize = 0;
                Position = 0;
                BytesRead = 0;
                BytesAvailable = 0;
            }
        }

        public static List<string> ConvertFreehandFile(string path)
        {
            List<string> paths = new List<string>();
            try
            {
                var fs = new FileInputStream(path);
                FileDataHolder fileData = new FileDataHolder();
                fileData.TotalSize = fs.Length;
                try
                {
                    // perform initial skips and setup
                    fs.Skip(59);
                    fileData.Stream = fs;
                    fileData.Buffer = new byte[FileDataHolder.BUFFER_SIZE];
                    fileData.Position = 0;
                    fileData.BytesRead = 59;

                        // this is the char buffer setup
                        // we could use get a better measure of TITLE_OFFSET by reading the string buffer until the proper length
                        // until we discover the length of the string.  The length is a 32 bit int in the file
                    StringBuilder sb = new StringBuilder(32);
                    int val = 0;
                    do
                    {
                        // Read() casts to a byte, so end of file becomes 255 instead of -1. A
                        // title without a terminator keeps reading until an exception stops it.
                        val = fs.Read();
                        if (val != 0)
                            sb.Append((char)val);
                        fileData.BytesRead++;
                    } while (val != 0);
                    string title = sb.ToString();

                    #region File read chunking
                    // now that we've setup the initial array, perform the first read chunk.
                    fileData.BytesAvailable = fs.Read(fileData.Buffer, fileData.Position, (int)Math.Min(fileData.Buffer.Length, fileData.TotalSize - fileData.BytesRead));

                    // make sure we've read something
                    if (fileData.BytesAvailable <= 0)
                    {
                        return paths;
                    }
                    #endregion

                    // check the next png offset
                    if (!FindNextPNG(fileData))
                    {
                        // return empty array list
                        return paths;
                    }

                    // prepare the title as the save path
                    string save = System.IO.Path.GetTempPath();
                    if (!save.EndsWith("\\"))
                    {
                        save += "\\";
                    }
                    save += FileUtils.PrepareFilename(title);
                    string filePath = save + "0.png";
                    FileOutputStream fos = new FileOutputStream(filePath);
                    int index = 0;

                    // IEND chunk is the end data assigned to PNG files.
                    // This flags the end of the PNG file for the parser to stop
                    byte[] IEND = { 0x49, 0x45, 0x4E, 0x44, 0xAE, 0x42, 0x60, 0x82 };
                    AdjustBuffer(fileData, true);
                    if (fileData.BytesAvailable <= 0) {
                        fos.Close();
                        return paths;
                    }

                    while (true)
                    {
                        // starting looking for IEND chunk header
                        bool found = true;
                        // Reading Position + i relies on the check below, which keeps at least 8
                        // valid bytes after Position.
                        for (int i = 0; i < IEND.Length; i++)
                        {
                            if (fileData.Buffer[fileData.Position + i] != IEND[i])
                            {
                                found = false;
                                break;
                            }
                        }
                        if (found)
                        {
                            fileData.Position += IEND.Length;
                            fileData.BytesRead += IEND.Length;
                        }
                        else
                        {
                            fileData.Position++;
                            fileData.BytesRead++;
                        }

                        if (found)
                        {
                            // write and create the next one
                            fos.Write(fileData.Buffer, 0, fileData.Position);
                            AdjustBuffer(fileData,false);
                            filePath = save + index.ToString() + ".png";
                            paths.Add(filePath);
                            fos.Close();
                            index++;
                            if (!FindNextPNG(fileData))
                            {
                                break;

                            }
                            AdjustBuffer(fileData, false);
                            fos = new FileOutputStream(save + index.ToString() + ".png");
                        }

                        // Near the end of the buffer, flushes what has been scanned, then keeps
                        // the remaining bytes and refills the buffer.
                        if (fileData.Position + IEND.Length >= fileData.BytesAvailable) {
                            // need to read more lines
                            fos.Write(fileData.Buffer, 0, fileData.Position);
                            AdjustBuffer(fileData, true);
                            if (fileData.BytesAvailable <= 0) {
                                break;
                            }
                        }
                    }
                    fos.Close();
                    return paths;
                }
                finally {
                    fs.Close();
                }
            }
            catch (Exception e)
            {
            }
            return paths;
        }

        /// <summary>
        /// Adjusts the byte buffer with whatever is left, starts the read back from 0
        /// </summary>
        /// <param name="fph"></param>
        private static void AdjustBuffer(FileDataHolder fph, bool readMore)
        {
            // something leftover in current buffer, copy it over to the front
            long bytesLeft = fph.BytesAvailable - fph.Position;
            for (int i = fph.Position; i < fph.BytesAvailable; i++)
            {
                fph.Buffer[i - fph.Position] = fph.Buffer[i];
            }

            // set bytes read offset to end of whats left, original length - position
            fph.BytesAvailable = bytesLeft;

            // set position start back to 0
            fph.Position = 0;
            
            if(readMore)
            {
                // read more from the file
                int truePostion = (int)(fph.BytesAvailable - fph.Position);
                fph.BytesAvailable += fph.Stream.Read(fph.Buffer, truePostion, (int)Math.Min(fph.Buffer.Length-truePostion, fph.TotalSize - fph.BytesRead));
            }
        }

        /// <summary>
        /// Finds the PNG data in the FreehandFile
        /// </summary>
        /// <param name="fs"></param>
        /// <returns></returns>
        private static bool FindNextPNG(FileDataHolder fph)
        {
            try
            {
                while (true)
                {
                    if (fph.Position + 3 >= fph.BytesAvailable)
                    {
                        AdjustBuffer(fph, true);
                        if (fph.Position + 3 >= fph.BytesAvailable)
                        {
                            return false;
                        }
                    }
                    // PNG header started with 137 and ended with GNP
                    if (fph.Buffer[fph.Position] == 137 && fph.Buffer[fph.Position + 1] == 80 && fph.Buffer[fph.Position + 2] == 78 && fph.Buffer[fph.Position + 3] == 71)
                    {
                        return true;
                    }

                    fph.Position++;
                    fph.BytesRead++;
                    if (fph.Position >= fph.BytesAvailable)
                    {
                        AdjustBuffer(fph,true);
                        if (fph.BytesAvailable <= 0)
                        {
                            break;
                        }
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                return false;  // return false in case we ran out of stuff to read
            }
        }
    }
}
