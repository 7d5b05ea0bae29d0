/*
 * Exposes BouncyCastle's GOST R 34.11-2012 256-bit digest as a .NET HashAlgorithm. HashCore feeds
 * bytes into one digest object, and HashFinal writes its 32-byte result. Initialize resets the
 * digest for reuse. MasterXml registers the class under its XML digest URL.
 */
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;

namespace CalveLix.Security.Cryptography
{
    /// <summary>
    /// GOST R 34.11-2012, 256 bits hash.
    /// </summary>
    public class Gost3411_2012_256 : HashAlgorithm
    {
        private readonly IDigest digest = new Gost3411_2012_256Digest();

        public Gost3411_2012_256()
        {
            HashSizeValue = 256;
        }

        public override void Initialize()
        {
            digest.Reset();
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            digest.BlockUpdate(array, ibStart, cbSize);
        }

        protected override byte[] HashFinal()
        {
            byte[] hash = new byte[digest.GetDigestSize()];
            digest.DoFinal(hash, 0);
            return hash;
        }
    }
}
