/*
 * Checks GOST R 34.10-2012 256-bit signatures. SetKey accepts only a Gost3410_2012_256.
 * VerifySignature passes the hash and signature to that key's GostKey, which expects 64 bytes (s
 * then r) and returns false for any other length or a null input.
 */
using System.Security.Cryptography;

namespace CalveLix.Security.Cryptography
{
    /// <summary>
    /// Verifies a signature made by Gost2012_256SignatureFormatter with the Gost3410_2012_256 public key.
    /// </summary>
    public class Gost2012_256SignatureDeformatter : AsymmetricSignatureDeformatter
    {
        private Gost3410_2012_256 key;

        public Gost2012_256SignatureDeformatter()
        {
        }

        public Gost2012_256SignatureDeformatter(AsymmetricAlgorithm key)
        {
            SetKey(key);
        }

        public override void SetKey(AsymmetricAlgorithm key)
        {
            this.key = GostKey.Expect<Gost3410_2012_256>(key);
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
