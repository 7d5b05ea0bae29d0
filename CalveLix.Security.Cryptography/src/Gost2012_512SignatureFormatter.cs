/*
 * Signs hashes with a GOST R 34.10-2012 512-bit private key. SetKey accepts only a
 * Gost3410_2012_512. CreateSignature returns 128 bytes: s then r, each 64 bytes big-endian.
 */
using System.Security.Cryptography;

namespace CalveLix.Security.Cryptography
{
    /// <summary>
    /// Signs a GOST R 34.11 hash with a Gost3410_2012_512 key.
    /// </summary>
    public class Gost2012_512SignatureFormatter : AsymmetricSignatureFormatter
    {
        private Gost3410_2012_512 key;

        public Gost2012_512SignatureFormatter()
        {
        }

        public Gost2012_512SignatureFormatter(AsymmetricAlgorithm key)
        {
            SetKey(key);
        }

        public override void SetKey(AsymmetricAlgorithm key)
        {
            this.key = GostKey.Expect<Gost3410_2012_512>(key);
        }

        /// <summary>
        /// The hash name is not used; CreateSignature signs whatever hash bytes it receives.
        /// </summary>
        public override void SetHashAlgorithm(string strName)
        {
        }

        public override byte[] CreateSignature(byte[] rgbHash)
        {
            return key.Core.Sign(rgbHash);
        }
    }
}
