// Stand-in for the HashLib library: only Hash32.Murmur3 as the program calls it, handing on to HashDepot.

using System;
using System.IO;

namespace HashLib
{
    /// <summary>
    /// 32-bit hash algorithms.
    /// </summary>
    public static class Hash32
    {
        /// <summary>
        /// MurmurHash3, x86 32-bit flavour, seed 0.
        /// </summary>
        public class Murmur3 : IHash
        {
            private const uint Seed = 0;

            public int ComputeBytesFast(byte[] data)
            {
                return unchecked((int)HashDepot.MurmurHash3.Hash32(new ReadOnlySpan<byte>(data), Seed));
            }

            /// <summary>
            /// Hashes the stream from its current position: length bytes, or up to the end when
            /// length is negative.
            /// </summary>
            public HashResult ComputeStream(Stream stream, long length)
            {
                if (length < 0)
                {
                    return new HashResult(unchecked((int)HashDepot.MurmurHash3.Hash32(stream, Seed)));
                }

                byte[] buffer = new byte[length];
                int total = 0;
                int read;
                while (total < buffer.Length && (read = stream.Read(buffer, total, buffer.Length - total)) > 0)
                {
                    total += read;
                }
                if (total < buffer.Length)
                {
                    throw new EndOfStreamException("The stream ended before " + length + " bytes were read.");
                }
                return new HashResult(ComputeBytesFast(buffer));
            }
        }
    }

    /// <summary>
    /// The value a hash computation produced.
    /// </summary>
    public class HashResult
    {
        private readonly int _value;

        public HashResult(int value)
        {
            _value = value;
        }

        public int GetInt()
        {
            return _value;
        }
    }
}
