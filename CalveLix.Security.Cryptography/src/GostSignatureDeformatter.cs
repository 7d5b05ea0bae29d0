/*
 * Adapts a Gost3410 key to AsymmetricSignatureDeformatter by passing the hash unchanged to the
 * key's Verify. The parameterless constructor lets CryptoConfig.CreateFromName build the object,
 * and SetKey must follow. SetKey rejects any other key type with CryptographicException.
 */
using System.Security.Cryptography;

namespace CalveLix.Security.Cryptography
{
    /// <summary>
    /// Verifies a signature made by GostSignatureFormatter with the Gost3410 public key.
    /// </summary>
    public class GostSignatureDeformatter : AsymmetricSignatureDeformatter
    {
        private Gost3410 key;

        public GostSignatureDeformatter()
        {
        }

        public GostSignatureDeformatter(AsymmetricAlgorithm key)
        {
            SetKey(key);
        }

        public override void SetKey(AsymmetricAlgorithm key)
        {
            this.key = GostKey.Expect<Gost3410>(key);
        }

        /// <summary>
        /// Accepts any name and stores nothing; the hash passed in is taken as already computed.
        /// </summary>
        public override void SetHashAlgorithm(string strName)
        {
        }

        public override bool VerifySignature(byte[] rgbHash, byte[] rgbSignature)
        {
            return key.Core.Verify(rgbHash, rgbSignature);
        }
    }
}
