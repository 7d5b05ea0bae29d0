/*
 * Maps the .NET HMAC calls onto a BouncyCastle HMac over the 256-bit GOST R 34.11-2012 digest.
 * Setting Key re-initializes the inner MAC, HashCore feeds it bytes, and HashFinal writes the
 * result. Initialize resets it for the next message, and ComputeHash calls it after HashFinal.
 */
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;

namespace CalveLix.Security.Cryptography
{
    /// <summary>
    /// HMAC (RFC 2104) on GOST R 34.11-2012 (256 bits).
    /// </summary>
    public class HMACGost3411_2012_256 : HMAC
    {
        private readonly HMac hmac = new HMac(new Gost3411_2012_256Digest());

        /// <summary>
        /// A random 32-byte key stands in when CryptoConfig creates the object; callers set Key
        /// afterwards.
        /// </summary>
        public HMACGost3411_2012_256() : this(RandomNumberGenerator.GetBytes(32))
        {
        }

        public HMACGost3411_2012_256(byte[] key)
        {
            // Must be set before hashing so HashSize reports 256 bits, the 32 bytes HashFinal
            // returns.
            HashSizeValue = 256;
            Key = key;
        }

        public override byte[] Key
        {
            get { return base.Key; }
            set
            {
                base.Key = value;
                // Resets the inner MAC to the new key, so changing Key between messages works.
                hmac.Init(new KeyParameter(value));
            }
        }

        public override void Initialize()
        {
            hmac.Reset();
        }

        protected override void HashCore(byte[] rgb, int ib, int cb)
        {
            hmac.BlockUpdate(rgb, ib, cb);
        }

        protected override byte[] HashFinal()
        {
            byte[] mac = new byte[hmac.GetMacSize()];
            hmac.DoFinal(mac, 0);
            return mac;
        }
    }
}
