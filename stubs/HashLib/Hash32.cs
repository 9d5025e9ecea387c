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
            /// Hashes the stream from its current position up to the end, as the program asks with
            /// a negative length; a given length is not read.
            /// </summary>
            public HashResult ComputeStream(Stream stream, long length)
            {
                if (length >= 0)
                {
                    throw new NotSupportedException("Only a negative length (to the end of the stream) is read.");
                }
                return new HashResult(unchecked((int)HashDepot.MurmurHash3.Hash32(stream, Seed)));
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
