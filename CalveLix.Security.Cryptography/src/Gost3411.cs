/*
 * Exposes BouncyCastle's GOST R 34.11-94 digest as a .NET HashAlgorithm. HashCore feeds bytes into
 * one digest object, and HashFinal writes its 32-byte result. Initialize resets the digest so the
 * instance can hash again. MasterXml registers the class with CryptoConfig under the XML digest
 * URLs.
 */
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;

namespace CalveLix.Security.Cryptography
{
    /// <summary>
    /// GOST R 34.11-94 (hash parameter set 1.2.643.2.2.30.1) hash.
    /// </summary>
    public class Gost3411 : HashAlgorithm
    {
        private readonly IDigest digest = new Gost3411Digest();

        public Gost3411()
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
