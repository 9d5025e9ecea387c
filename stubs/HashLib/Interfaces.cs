// Stand-in for the HashLib library: the marker interfaces that the program's own HashLib files extend.

namespace HashLib
{
    /// <summary>
    /// Any hash algorithm.
    /// </summary>
    public interface IHash
    {
    }

    /// <summary>
    /// A cryptographic hash algorithm.
    /// </summary>
    public interface ICrypto : IHash
    {
    }

    /// <summary>
    /// A hash algorithm that works on fixed-size blocks.
    /// </summary>
    public interface IBlockHash : IHash
    {
    }
}
