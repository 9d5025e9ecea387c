/*
 * A read-only FileStream with helpers that read big-endian numbers and length-prefixed UTF-8
 * strings. Each multi-byte read fills a shared 8-byte scratch buffer, reverses it and converts it
 * with BitConverter, which gives big-endian order on little-endian hosts.
 */
using System;
using System.IO;
using System.Text;

namespace SelbeVel {
    public class FileInputStream : FileStream {

        byte[] _tempBuf = new byte[8];

        public FileInputStream(string path)
            : base(path, FileMode.Open, FileAccess.Read) {

        }

        public byte Read()
        {
            return (byte)this.ReadByte();
        }

        /// <summary>
        /// Example: the bytes 0x01 0x02 are reversed to 0x02 0x01, which BitConverter on a
        /// little-endian host reads as 258.
        /// </summary>
        public short ReadShort()
        {
            this.Read(_tempBuf, 0, sizeof(short));
            Array.Reverse(_tempBuf, 0, sizeof(short));
            return BitConverter.ToInt16(_tempBuf, 0);
        }

        public int ReadInt()
        {
            this.Read(_tempBuf, 0, sizeof(int));
            Array.Reverse(_tempBuf, 0, sizeof(int));
            return BitConverter.ToInt32(_tempBuf, 0);
        }

        public long ReadInt64()
        {
            this.Read(_tempBuf, 0, 8); // Long is 8 bytes
            Array.Reverse(_tempBuf, 0, 8);
            return BitConverter.ToInt64(_tempBuf, 0);
        }

        public long ReadLong()
        {
            this.Read(_tempBuf, 0, 8); // Long is 8 bytes
            Array.Reverse(_tempBuf, 0, 8);
            return BitConverter.ToInt64(_tempBuf, 0);
        }

        public float ReadFloat()
        {
            this.Read(_tempBuf, 0, sizeof(float));
            Array.Reverse(_tempBuf, 0, sizeof(float));
            return BitConverter.ToSingle(_tempBuf, 0);
        }

        /// <summary>
        /// Format: a two-byte big-endian length, then that many UTF-8 bytes. A length of zero or
        /// less returns an empty string and reads nothing more.
        /// </summary>
        public string ReadUTF()
        {
            this.Read(_tempBuf, 0, sizeof(short));
            Array.Reverse(_tempBuf, 0, sizeof(short));
            Int16 size = BitConverter.ToInt16(_tempBuf, 0);
            string str = "";
            if (size > 0) {
                byte[] bytes = new byte[(int)size];
                this.Read(bytes, 0, size);
                str = Encoding.UTF8.GetString(bytes);
            }
            return str;
        }

        /// <summary>
        /// Seeks relative to the current position; SkipBytes does the same.
        /// </summary>
        public void Skip(long bytes)
        {
            this.Seek(bytes, SeekOrigin.Current);
        }

        public void SkipBytes(long bytes)
        {
            this.Seek(bytes, SeekOrigin.Current);
        }
    }
}
