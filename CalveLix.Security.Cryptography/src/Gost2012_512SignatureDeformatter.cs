/*
 * Checks GOST R 34.10-2012 512-bit signatures. SetKey accepts only a Gost3410_2012_512.
 * VerifySignature passes the hash and signature to that key's GostKey, which expects 128 bytes (s
 * then r) and returns false for any other length or a null input.
 */
using System.Security.Cryptography;

namespace CalveLix.Security.Cryptography
{
    /// <summary>
    /// Verifies a signature made by Gost2012_512SignatureFormatter with the Gost3410_2012_512 public key.
    /// </summary>
    public class Gost2012_512SignatureDeformatter : AsymmetricSignatureDeformatter
    {
        private Gost3410_2012_512 key;

        public Gost2012_512SignatureDeformatter()
        {
        }

        public Gost2012_512SignatureDeformatter(AsymmetricAlgorithm key)
        {
            SetKey(key);
        }

        public override void SetKey(AsymmetricAlgorithm key)
        {
            this.key = GostKey.Expect<Gost3410_2012_512>(key);
        }

        /// <summary>
        /// The hash name is ignored; VerifySignature uses the hash bytes exactly as given.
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
