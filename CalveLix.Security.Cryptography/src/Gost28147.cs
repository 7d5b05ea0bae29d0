/*
 * Implements GOST 28147-89 as a .NET SymmetricAlgorithm on BouncyCastle's engine and adds key
 * wrapping. Encryption and decryption go through Gost28147CryptoTransform, using the instance's
 * Mode, Padding and FeedbackSize. Wrap and Unwrap take this instance's Key as the base secret and
 * derive a key-encryption key from it and an 8-byte UKM. They then encrypt or decrypt the 32-byte
 * content key in ECB and protect it with a 4-byte GOST MAC. Parameters attaches the fixed S-box
 * used by the ECB, CFB and transform ciphers.
 */
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Utilities;

namespace CalveLix.Security.Cryptography
{
    /// <summary>
    /// GOST 28147-89: 256-bit key, 64-bit block, S-box parameter set 1.2.643.2.2.31.1. The
    /// instance also serves as the key-encryption key of Wrap and Unwrap.
    /// </summary>
    public class Gost28147 : SymmetricAlgorithm
    {
        /// <summary>
        /// Fixed label placed between the 01 and 00 bytes of the CryptoPro12KeyWrap KDF input.
        /// </summary>
        private static readonly byte[] KdfLabel = { 0x26, 0xBD, 0xB8, 0x78 };

        public Gost28147()
        {
            KeySizeValue = 256;
            BlockSizeValue = 64;
            FeedbackSizeValue = 64;
            // Only 256-bit keys and 64-bit blocks are legal, so the base class rejects a Key that
            // is not 32 bytes or an IV that is not 8 bytes.
            LegalKeySizesValue = new[] { new KeySizes(256, 256, 0) };
            LegalBlockSizesValue = new[] { new KeySizes(64, 64, 0) };
        }

        public static new Gost28147 Create()
        {
            return new Gost28147();
        }

        public override void GenerateKey()
        {
            KeyValue = RandomNumberGenerator.GetBytes(32);
        }

        public override void GenerateIV()
        {
            IVValue = RandomNumberGenerator.GetBytes(8);
        }

        public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
        {
            return new Gost28147CryptoTransform(true, rgbKey, rgbIV, Mode, Padding, FeedbackSize);
        }

        public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
        {
            return new Gost28147CryptoTransform(false, rgbKey, rgbIV, Mode, Padding, FeedbackSize);
        }

        /// <summary>
        /// Wraps keyToWrap under this key: UKM (8 bytes), the key encrypted in ECB under the
        /// key-encryption key of the method, and its 4-byte MAC (RFC 4357 §6).
        /// </summary>
        public byte[] Wrap(Gost28147 keyToWrap, GostKeyWrapMethod method)
        {
            return Wrap(keyToWrap, method, RandomNumberGenerator.GetBytes(8));
        }

        /// <summary>
        /// The result is 44 bytes: the 8-byte UKM, the 32-byte key encrypted as four ECB blocks,
        /// and the 4-byte MAC computed over the plain key. Unwrap splits these back at offsets 8
        /// and 40.
        /// </summary>
        internal byte[] Wrap(Gost28147 keyToWrap, GostKeyWrapMethod method, byte[] ukm)
        {
            byte[] kek = KeyEncryptionKey(method, ukm);
            byte[] cek = keyToWrap.Key;
            return Arrays.ConcatenateAll(ukm, Ecb(true, kek, cek), Mac(kek, ukm, cek));
        }

        public SymmetricAlgorithm Unwrap(byte[] wrapped, GostKeyWrapMethod method)
        {
            // The key is decrypted first and the MAC is recomputed over the result.
            // FixedTimeEquals compares tags in time independent of their content. A wrong
            // key-encryption key, a wrong method or altered bytes all end in the same MAC
            // exception.
            if (wrapped == null || wrapped.Length != 44) throw new CryptographicException("The wrapped key has a wrong length.");
            byte[] ukm = Arrays.CopyOfRange(wrapped, 0, 8);
            byte[] kek = KeyEncryptionKey(method, ukm);
            byte[] cek = Ecb(false, kek, Arrays.CopyOfRange(wrapped, 8, 40));
            if (!CryptographicOperations.FixedTimeEquals(Mac(kek, ukm, cek), Arrays.CopyOfRange(wrapped, 40, 44)))
                throw new CryptographicException("The MAC of the wrapped key does not match.");
            Gost28147 unwrapped = new Gost28147();
            unwrapped.Key = cek;
            return unwrapped;
        }

        private byte[] KeyEncryptionKey(GostKeyWrapMethod method, byte[] ukm)
        {
            // GostKeyWrap uses this key unchanged, CryptoProKeyWrap diversifies it with the UKM,
            // and CryptoPro12KeyWrap derives 32 bytes by HMAC. Ecb and Mac need a 32-byte result
            // from every branch. Any other enum value throws.
            switch (method)
            {
                case GostKeyWrapMethod.GostKeyWrap:
                    return Key;
                case GostKeyWrapMethod.CryptoProKeyWrap:
                    return Diversify(Key, ukm);
                case GostKeyWrapMethod.CryptoPro12KeyWrap:
                    // KDF_GOSTR3411_2012_256 (RFC 7836 §4.5): HMAC(K, 01 | label | 00 | seed | 01 00).
                    using (HMACGost3411_2012_256 hmac = new HMACGost3411_2012_256(Key))
                        return hmac.ComputeHash(Arrays.ConcatenateAll(new byte[] { 1 }, KdfLabel, new byte[] { 0 }, ukm, new byte[] { 1, 0 }));
                default:
                    throw new CryptographicException("Unknown key wrap method " + method + ".");
            }
        }

        /// <summary>CryptoPro key diversification with the UKM (RFC 4357 §6.5).</summary>
        private static byte[] Diversify(byte[] key, byte[] ukm)
        {
            // There are eight rounds, one per UKM byte, so ukm needs at least 8 bytes. Each round
            // reads the 32-byte key as eight 32-bit words. Bit j of the UKM byte puts word j into
            // s1 when set and into s2 when clear, and the sums wrap modulo 2^32. s1 then s2 form
            // the 8-byte CFB IV under which the current key encrypts itself in place. For example,
            // UKM byte 0x05 sends words 0 and 2 to s1 and the other six to s2.
            byte[] k = Arrays.Clone(key);
            for (int i = 0; i < 8; i++)
            {
                uint s1 = 0, s2 = 0;
                for (int j = 0; j < 8; j++)
                {
                    uint word = BitConverter.ToUInt32(k, 4 * j);
                    if ((ukm[i] & (1 << j)) != 0) s1 += word; else s2 += word;
                }
                byte[] iv = Arrays.Concatenate(BitConverter.GetBytes(s1), BitConverter.GetBytes(s2));
                CfbBlockCipher cfb = new CfbBlockCipher(new Gost28147Engine(), 64);
                cfb.Init(true, new ParametersWithIV(Parameters(k), iv));
                for (int b = 0; b < 32; b += 8) cfb.ProcessBlock(k, b, k, b);
            }
            return k;
        }

        private static byte[] Ecb(bool encrypt, byte[] kek, byte[] data)
        {
            // Blocks are processed independently with no padding, so data must be a whole number
            // of 8-byte blocks; the 32-byte content key is four blocks.
            Gost28147Engine engine = new Gost28147Engine();
            engine.Init(encrypt, Parameters(kek));
            byte[] result = new byte[data.Length];
            for (int b = 0; b < data.Length; b += 8) engine.ProcessBlock(data, b, result, b);
            return result;
        }

        /// <summary>gost28147IMIT(UKM, KEK, CEK): the 4-byte MAC started from the UKM.</summary>
        private static byte[] Mac(byte[] kek, byte[] ukm, byte[] cek)
        {
            // The UKM is the MAC's IV, so the same key and content key give a different 4-byte tag
            // under a different UKM.
            Gost28147Mac mac = new Gost28147Mac();
            mac.Init(new ParametersWithIV(new KeyParameter(kek), ukm));
            mac.BlockUpdate(cek, 0, cek.Length);
            byte[] result = new byte[4];
            mac.DoFinal(result, 0);
            return result;
        }

        internal static ICipherParameters Parameters(byte[] key)
        {
            // The ECB, CFB and transform ciphers all take their key through here and share this
            // S-box. Changing it changes every ciphertext and wrapped key they produce.
            return new ParametersWithSBox(new KeyParameter(key), Gost28147Engine.GetSBox("E-A"));
        }
    }
}
