/*
 * xUnit tests for the GOST library. They cover registration under CryptoConfig names, HMAC and
 * hash outputs against fixed hex values, and signature round trips with tamper checks, including a
 * signature made outside this code. They also cover parameter export and import, Gost28147
 * encryption, key wrapping, and key exchange between matching and non-matching keys. A final test
 * reads a GOST public key back from a certificate. The helpers pick a key, hash or formatter name
 * from a kind string ("2001", "2012_256" or "2012_512").
 */
using System;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CalveLix.Detours;
using CalveLix.Security.Cryptography;
using CalveLix.Security.Cryptography.X509Certificates;
using Xunit;

namespace CalveLix.Security.Tests
{
    public class CryptographyTests
    {
        /// <summary>
        /// Namespace prefix that FormatterName adds to build the CryptoConfig names of the
        /// signature formatters.
        /// </summary>
        private const string Prefix = "CalveLix.Security.Cryptography.";

        // Reference values computed once with Debian's libengine-gost-openssl (openssl dgst/enc -engine gost;
        // GOST 28147 with CRYPT_PARAMS=id-Gost28147-89-CryptoPro-A-ParamSet, -gost89-cbc -nopad).
        private static readonly byte[] Abc = Encoding.ASCII.GetBytes("abc");
        /// <summary>
        /// 32 bytes, the key length used by both the HMAC tests and the Gost28147 CBC test.
        /// </summary>
        private static readonly byte[] Key32 = Convert.FromHexString("000102030405060708090a0b0c0d0e0f101112131415161718191a1b1c1d1e1f");
        private static readonly byte[] Rfc7836Data = Convert.FromHexString("0126bdb87800af214341456563780100");

        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test; the
        /// CryptoConfig lookups below depend on what it registers.
        /// </summary>
        public CryptographyTests()
        {
            Master.Initialize();
        }

        /// <summary>
        /// Any kind other than "2001" or "2012_256" gives a 512-bit 2012 key.
        /// </summary>
        internal static AsymmetricAlgorithm NewKey(string kind)
        {
            return kind switch { "2001" => new Gost3410(), "2012_256" => new Gost3410_2012_256(), _ => new Gost3410_2012_512() };
        }

        private static string FormatterName(string kind, string role)
        {
            // For example, "2001" with "Formatter" gives
            // CalveLix.Security.Cryptography.GostSignatureFormatter, and "2012_256" with
            // "Deformatter" gives
            // CalveLix.Security.Cryptography.Gost_2012_256SignatureDeformatter.
            return Prefix + (kind == "2001" ? "Gost" : "Gost_" + kind) + "Signature" + role;
        }

        private static byte[] HashFor(string kind, byte[] data)
        {
            // Uses the same fallback as NewKey, so each kind's hash matches its key type.
            HashAlgorithm hash = kind switch { "2001" => new Gost3411(), "2012_256" => new Gost3411_2012_256(), _ => new Gost3411_2012_512() };
            return hash.ComputeHash(data);
        }

        /// <summary>A certificate for the GOST public key, issued by a throwaway RSA key.</summary>
        internal static X509Certificate2 Certificate(AsymmetricAlgorithm key, string algorithmOid)
        {
            // Only public parameters are exported, because the certificate needs just the public
            // key.
            Gost3410Parameters p = key switch
            {
                Gost3410 k => k.ExportParameters(false),
                Gost3410_2012_256 k => k.ExportParameters(false),
                _ => ((Gost3410_2012_512)key).ExportParameters(false),
            };
            // Builds the same DER layout as Gost3410CertificateExtensions.ToPublicKey, so
            // GetGost3410..PublicKey can parse it back.
            AsnWriter parameters = new AsnWriter(AsnEncodingRules.DER);
            using (parameters.PushSequence())
            {
                parameters.WriteObjectIdentifier(p.PublicKeyParamSet);
                parameters.WriteObjectIdentifier(p.DigestParamSet);
            }
            AsnWriter keyValue = new AsnWriter(AsnEncodingRules.DER);
            keyValue.WriteOctetString(p.PublicKey);
            PublicKey publicKey = new PublicKey(new Oid(algorithmOid), new AsnEncodedData(parameters.Encode()), new AsnEncodedData(keyValue.Encode()));
            X500DistinguishedName name = new X500DistinguishedName("CN=GOST test " + Guid.NewGuid());
            using RSA issuer = RSA.Create(2048);
            // The RSA key only signs the certificate, so no GOST signing is needed; validity runs
            // from a day before to a day after now, with a fixed four-byte serial.
            return new CertificateRequest(name, publicKey, HashAlgorithmName.SHA256).Create(new X500DistinguishedName("CN=Test issuer"),
                X509SignatureGenerator.CreateForRSA(issuer, RSASignaturePadding.Pkcs1), DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1), new byte[] { 1, 2, 3, 4 });
        }

        [Fact]
        public void InitializeRegistersOidsAndAlgorithms()
        {
            // Name-to-OID mappings exist only if the constructor's initialization registered them.
            Assert.Equal("1.2.643.7.1.1.2.2", CryptoConfig.MapNameToOID("Gost3411_2012_256"));
            Assert.Equal("1.2.643.2.2.9", CryptoConfig.MapNameToOID("http://www.w3.org/2001/04/xmldsig-more#gostr3411"));
            Assert.Equal("1.2.643.2.2.21", CryptoConfig.MapNameToOID("Gost28147"));
            // CreateFromName must return the concrete classes, not just some HMAC or formatter.
            Assert.IsType<HMACGost3411_2012_512>(CryptoConfig.CreateFromName("HMACGOST3411_2012_512"));
            Assert.IsType<Gost2012_256SignatureFormatter>(CryptoConfig.CreateFromName(Prefix + "Gost_2012_256SignatureFormatter"));
            Assert.IsType<GostSignatureDeformatter>(CryptoConfig.CreateFromName(Prefix + "GostSignatureDeformatter"));
        }

        [Theory]
        [InlineData("HMACGOST3411", "bad5dbe8967ff25ea52dd4dab8f6d35232b143a227d264d5013da659e0c80cbc")]
        [InlineData("HMACGOST3411_2012_256", "a1aa5f7de402d7b3d323f2991c8d4534013137010a83754fd0af6d7cd4922ed9")]
        [InlineData("HMACGOST3411_2012_512", "a59bab22ecae19c65fbde6e5f4e9f5d8549d31f037f9df9b905500e171923a773d5f1530f2ed7e964cb2eedc29e9ad2f3afe93b2814f79f5000ffc0366c251e6")]
        public void HmacCreatedByNameGivesPublishedValue(string name, string expected)
        {
            using HMAC hmac = (HMAC)CryptoConfig.CreateFromName(name);
            // Setting Key after creation replaces the random default key through the overridden
            // setter before the fixed input is hashed.
            hmac.Key = Key32;
            Assert.Equal(expected, Convert.ToHexStringLower(hmac.ComputeHash(Rfc7836Data)));
        }

        [Theory]
        [InlineData("2001", "b285056dbf18d7392d7677369524dd14747459ed8143997e163b2986f92fd42c")]
        [InlineData("2012_256", "4e2919cf137ed41ec4fb6270c61826cc4fffb660341e0af3688cd0626d23b481")]
        [InlineData("2012_512", "28156e28317da7c98f4fe2bed6b542d0dab85bb224445fcedaf75d46e26d7eb8d5997f3e0915dd6b7f0aab08d9c8beb0d8c64bae2ab8b3c8c6bc53b3bf0db728")]
        public void HashGivesIndependentValue(string kind, string expected)
        {
            Assert.Equal(expected, Convert.ToHexStringLower(HashFor(kind, Abc)));
        }

        [Theory]
        [InlineData("2001")]
        [InlineData("2012_256")]
        [InlineData("2012_512")]
        public void SignatureRoundTripsThroughRegisteredNames(string kind)
        {
            AsymmetricAlgorithm key = NewKey(kind);
            byte[] hash = HashFor(kind, Abc);
            AsymmetricSignatureFormatter formatter = (AsymmetricSignatureFormatter)CryptoConfig.CreateFromName(FormatterName(kind, "Formatter"));
            formatter.SetKey(key);
            byte[] signature = formatter.CreateSignature(hash);
            // A signature holds two values of key size each, so its length in bytes is KeySize /
            // 4; a 256-bit key gives 64 bytes.
            Assert.Equal(key.KeySize / 4, signature.Length);

            AsymmetricSignatureDeformatter deformatter = (AsymmetricSignatureDeformatter)CryptoConfig.CreateFromName(FormatterName(kind, "Deformatter"));
            deformatter.SetKey(key);
            Assert.True(deformatter.VerifySignature(hash, signature));
            // Flipping one bit of the hash must break verification; the bit is flipped back so the
            // next check changes only the signature.
            hash[0] ^= 1;
            Assert.False(deformatter.VerifySignature(hash, signature));
            hash[0] ^= 1;
            signature[^1] ^= 1;
            Assert.False(deformatter.VerifySignature(hash, signature));

            // SetKey checks the key type, so a key of another kind, or an RSA key, throws
            // CryptographicException.
            Assert.Throws<CryptographicException>(() => deformatter.SetKey(NewKey(kind == "2001" ? "2012_256" : "2001")));
            Assert.Throws<CryptographicException>(() => formatter.SetKey(RSA.Create()));
        }

        [Fact]
        public void VerifiesSignatureMadeByOpenSsl()
        {
            // openssl genpkey -algorithm gost2012_256 -pkeyopt paramset:A; openssl dgst -md_gost12_256 -sign on "abc".
            Gost3410_2012_256 key = new Gost3410_2012_256();
            // Only public parameters are imported, so this key can verify but not sign.
            key.ImportParameters(new Gost3410Parameters
            {
                PublicKeyParamSet = "1.2.643.2.2.35.1",
                DigestParamSet = "1.2.643.7.1.1.2.2",
                PublicKey = Convert.FromHexString("1309174594045cea55a409cd8c7d0a2850d1f28dffbaf4a75776b103d478536e29ac0dc41948a079d90f94a31b0e247e0516af2ff449cbfa16a58af67e825b86"),
            });
            byte[] signature = Convert.FromHexString("c6e8e9038a14e7f8f50050c437eae7cfa11058338d2382be5f9142b797ea61a0622dc4679d923a4f8e59271badc5a1e14718d1c274da67a5a86db5f711e7a88c");
            Assert.True(new Gost2012_256SignatureDeformatter(key).VerifySignature(HashFor("2012_256", Abc), signature));
        }

        [Fact]
        public void ExportedKeyVerifiesAndPublicOnlyKeyCannotSign()
        {
            Gost3410_2012_512 key = new Gost3410_2012_512();
            byte[] hash = HashFor("2012_512", Abc);
            byte[] signature = new Gost2012_512SignatureFormatter(key).CreateSignature(hash);

            Gost3410Parameters exported = key.ExportParameters(true);
            // For the 512-bit key the public point is 128 bytes and the private key 64 bytes.
            Assert.Equal(128, exported.PublicKey.Length);
            Assert.Equal(64, exported.PrivateKey.Length);
            Assert.Equal("1.2.643.7.1.1.2.3", exported.DigestParamSet);
            Gost3410_2012_512 copy = new Gost3410_2012_512();
            copy.ImportParameters(exported);
            Assert.True(new Gost2012_512SignatureDeformatter(copy).VerifySignature(hash, signature));
            // Checks the other direction: a signature from the imported copy verifies under the
            // original key.
            Assert.True(new Gost2012_512SignatureDeformatter(key).VerifySignature(hash, new Gost2012_512SignatureFormatter(copy).CreateSignature(hash)));

            Gost3410_2012_512 publicOnly = new Gost3410_2012_512();
            publicOnly.ImportParameters(key.ExportParameters(false));
            // Exporting without the private part leaves PrivateKey null.
            Assert.Null(key.ExportParameters(false).PrivateKey);
            Assert.True(new Gost2012_512SignatureDeformatter(publicOnly).VerifySignature(hash, signature));
            // A key with only public parameters must refuse to sign with CryptographicException.
            Assert.Throws<CryptographicException>(() => new Gost2012_512SignatureFormatter(publicOnly).CreateSignature(hash));
        }

        [Fact]
        public void Gost28147EncryptsAsEncryptedXmlAndMatchesOpenSsl()
        {
            using Gost28147 gost = Gost28147.Create();
            // Create supplies a random key and IV; with ISO10126 padding the 3-byte input fills
            // one 8-byte block.
            gost.Mode = CipherMode.CBC;
            gost.Padding = PaddingMode.ISO10126;
            byte[] cipher = gost.CreateEncryptor().TransformFinalBlock(Abc, 0, Abc.Length);
            Assert.Equal(8, cipher.Length);
            Assert.Equal(Abc, gost.CreateDecryptor().TransformFinalBlock(cipher, 0, cipher.Length));

            gost.Key = Key32;
            gost.IV = Convert.FromHexString("0001020304050607");
            // With no padding the 32-byte input is exactly four 8-byte blocks, giving 32 bytes (64
            // hex digits) of ciphertext.
            gost.Padding = PaddingMode.None;
            byte[] plain = Encoding.ASCII.GetBytes("0123456789abcdefFEDCBA9876543210");
            Assert.Equal("9812a6b87a9ebb66df582475d685c9be4ac982f9224a488cce86a8110a45d3dc",
                Convert.ToHexStringLower(gost.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length)));
        }

        [Theory]
        [InlineData(GostKeyWrapMethod.GostKeyWrap)]
        [InlineData(GostKeyWrapMethod.CryptoProKeyWrap)]
        [InlineData(GostKeyWrapMethod.CryptoPro12KeyWrap)]
        public void KeyWrapRoundTripsAndRefusesChangedByte(GostKeyWrapMethod method)
        {
            using Gost28147 kek = Gost28147.Create();
            using Gost28147 session = Gost28147.Create();
            // The session key survives a wrap and unwrap round trip; then byte 20 is flipped and
            // Unwrap must throw.
            byte[] wrapped = kek.Wrap(session, method);
            Assert.Equal(session.Key, kek.Unwrap(wrapped, method).Key);
            wrapped[20] ^= 1;
            Assert.Throws<CryptographicException>(() => kek.Unwrap(wrapped, method));
        }

        [Theory]
        [InlineData("2001", GostKeyWrapMethod.CryptoProKeyWrap)]
        [InlineData("2012_256", GostKeyWrapMethod.GostKeyWrap)]
        [InlineData("2012_256", GostKeyWrapMethod.CryptoPro12KeyWrap)]
        [InlineData("2012_512", GostKeyWrapMethod.CryptoPro12KeyWrap)]
        public void KeyExchangeRoundTripsAndRefusesAnotherKey(string kind, GostKeyWrapMethod method)
        {
            // dynamic lets the right key-type constructor of each formatter be picked at run time,
            // since NewKey returns AsymmetricAlgorithm.
            dynamic recipient = NewKey(kind), other = NewKey(kind);
            using Gost28147 session = Gost28147.Create();
            byte[] data = new GostKeyExchangeFormatter(recipient).CreateKeyExchangeData(session, method);
            Assert.Equal(session.Key, new GostKeyExchangeDeformatter(recipient).DecryptKeyExchangeData(data).Key);
            // A second key of the same kind must not recover the session key; the cast to object
            // gives the lambda a static return type for Assert.Throws.
            Assert.Throws<CryptographicException>(() => (object)new GostKeyExchangeDeformatter(other).DecryptKeyExchangeData(data));
        }

        [Fact]
        public void CertificatePublicKeyVerifiesItsPrivateTwin()
        {
            Gost3410_2012_256 key = new Gost3410_2012_256();
            using X509Certificate2 certificate = Certificate(key, "1.2.643.7.1.1.1.1");
            byte[] hash = HashFor("2012_256", Abc);
            byte[] signature = new Gost2012_256SignatureFormatter(key).CreateSignature(hash);
            Gost3410_2012_256 publicKey = certificate.GetGost3410_2012_256PublicKey();
            Assert.True(new Gost2012_256SignatureDeformatter(publicKey).VerifySignature(hash, signature));
            // The 2001 reader expects another algorithm OID, so reading this certificate throws.
            Assert.Throws<CryptographicException>(() => certificate.GetGost3410PublicKey());
        }
    }
}
