/*
 * Hash that can provide a .NET HMAC object built on itself.
 */
using System.Security.Cryptography;

namespace HashLib
{
    public interface IHasHMACBuildIn : ICrypto, IHash, IBlockHash
    {
        HMAC GetBuildHMAC();
    }
}
