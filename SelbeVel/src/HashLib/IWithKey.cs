/*
 * Hash whose key bytes can be set, with a nullable key length.
 */
using System;

namespace HashLib
{
    public interface IWithKey : IHash
    {
        byte[] Key { get; set; }

        Nullable<int> KeyLength { get; }
    }
}
