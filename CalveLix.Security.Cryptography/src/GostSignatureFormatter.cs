/*
 * Adapts a Gost3410 key to AsymmetricSignatureFormatter by passing the hash to the key's Sign. The
 * parameterless constructor serves CryptoConfig.CreateFromName, and SetKey must come before
 * CreateSignature. A key of another type fails in SetKey.
 */
using System.Security.Cryptography;

namespace CalveLix.Security.Cryptography
{
    /// <summary>
    /// Signs a GOST R 34.11 hash with a Gost3410 key.
    /// </summary>
    public class GostSignatureFormatter : AsymmetricSignatureFormatter
    {
        private Gost3410 key;

        public GostSignatureFormatter()
        {
        }

        public GostSignatureFormatter(AsymmetricAlgorithm key)
        {
            SetKey(key);
        }

        public override void SetKey(AsymmetricAlgorithm key)
        {
            this.key = GostKey.Expect<Gost3410>(key);
        }

        /// <summary>
        /// Any name is accepted and ignored; CreateSignature signs the bytes it receives.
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
