/*
 * Holds one GOST R 34.10 key pair as BouncyCastle EC parameters, owned by a key class that
 * supplies its algorithm OID, default parameter sets and coordinate size. If no pair was imported,
 * the first read of PublicKey generates one on the public key parameter set; PrivateKey, Export,
 * Sign and Verify all reach that read. Export and Import convert to and from Gost3410Parameters,
 * where points and the private value are little-endian. Sign and Verify use big-endian halves, and
 * Agree derives a VKO shared key.
 */
using System;
using System.Security.Cryptography;
using ECPoint = Org.BouncyCastle.Math.EC.ECPoint;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.CryptoPro;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace CalveLix.Security.Cryptography
{
    /// <summary>
    /// The GOST R 34.10 key pair behind Gost3410, Gost3410_2012_256 and Gost3410_2012_512: its
    /// parameter sets, the BouncyCastle key objects, signing and the VKO key agreement. A new key
    /// pair is made on first use unless one was imported.
    /// </summary>
    internal sealed class GostKey
    {
        internal const string OID_GOST28147_PARAMSET = "1.2.643.2.2.31.1";

        internal readonly string AlgorithmOid;
        /// <summary>Bytes of one coordinate, of the private value and of each signature half.</summary>
        internal readonly int Size;
        /// <summary>
        /// The parameter sets start from the constructor or defaults and are replaced by Import.
        /// The encryption parameter set is only exported and imported, never used here.
        /// </summary>
        private string publicKeyParamSet;
        private string digestParamSet;
        private string encryptionParamSet = OID_GOST28147_PARAMSET;
        private ECPublicKeyParameters publicKey;
        private ECPrivateKeyParameters privateKey;

        internal GostKey(string algorithmOid, string publicKeyParamSet, string digestParamSet, int size)
        {
            AlgorithmOid = algorithmOid;
            this.publicKeyParamSet = publicKeyParamSet;
            this.digestParamSet = digestParamSet;
            Size = size;
        }

        internal ECPublicKeyParameters PublicKey
        {
            get
            {
                // Generation fills privateKey at the same time, so a generated key always has both
                // halves.
                if (publicKey == null)
                {
                    AsymmetricCipherKeyPair pair = Generate(Domain(publicKeyParamSet));
                    publicKey = (ECPublicKeyParameters)pair.Public;
                    privateKey = (ECPrivateKeyParameters)pair.Private;
                }
                return publicKey;
            }
        }

        internal ECPrivateKeyParameters PrivateKey
        {
            get
            {
                // Reading PublicKey first ensures a pair exists. Only an imported public-only key,
                // whose privateKey stays null, throws here.
                if (PublicKey != null && privateKey == null)
                    throw new CryptographicException("The key holds only public parameters.");
                return privateKey;
            }
        }

        internal static T Expect<T>(AsymmetricAlgorithm key) where T : AsymmetricAlgorithm
        {
            // Both null and a key of another class throw, so a formatter fails at SetKey rather
            // than later while signing.
            return key as T ?? throw new CryptographicException("A " + typeof(T).Name + " key is needed.");
        }

        internal static ECDomainParameters Domain(string paramSet)
        {
            DerObjectIdentifier oid = new DerObjectIdentifier(paramSet);
            // GetByOid returns null for an OID with no named curve; that case becomes a
            // CryptographicException naming the set.
            return new ECNamedDomainParameters(oid, ECGost3410NamedCurves.GetByOid(oid)
                ?? throw new CryptographicException("Unknown GOST R 34.10 parameter set " + paramSet + "."));
        }

        internal static AsymmetricCipherKeyPair Generate(ECDomainParameters domain)
        {
            ECKeyPairGenerator generator = new ECKeyPairGenerator("ECGOST3410");
            generator.Init(new ECKeyGenerationParameters(domain, new SecureRandom()));
            return generator.GenerateKeyPair();
        }

        internal Gost3410Parameters Export(bool includePrivateParameters)
        {
            // Example: with Size 32, the public key exports as 64 bytes (X then Y, each
            // little-endian), and the private value, when requested, as 32 little-endian bytes.
            return new Gost3410Parameters
            {
                PublicKeyParamSet = publicKeyParamSet,
                DigestParamSet = digestParamSet,
                EncryptionParamSet = encryptionParamSet,
                PublicKey = EncodePoint(PublicKey.Q, Size),
                PrivateKey = includePrivateParameters ? LittleEndian(PrivateKey.D, Size) : null,
            };
        }

        internal void Import(Gost3410Parameters parameters)
        {
            // Every value is computed before any field changes, so a failing import leaves the key
            // as it was. A private value alone is enough, because Q is then recomputed as G times
            // d. Null digest or encryption sets keep their current values.
            ECDomainParameters domain = Domain(parameters.PublicKeyParamSet);
            ECPrivateKeyParameters newPrivate = parameters.PrivateKey == null ? null
                : new ECPrivateKeyParameters("ECGOST3410", new BigInteger(1, Arrays.Reverse(parameters.PrivateKey)), domain);
            ECPoint q = parameters.PublicKey == null ? domain.G.Multiply(newPrivate.D).Normalize()
                : DecodePoint(domain, parameters.PublicKey, Size);
            publicKey = new ECPublicKeyParameters("ECGOST3410", q, domain);
            privateKey = newPrivate;
            publicKeyParamSet = parameters.PublicKeyParamSet;
            digestParamSet = parameters.DigestParamSet ?? digestParamSet;
            encryptionParamSet = parameters.EncryptionParamSet ?? encryptionParamSet;
        }

        /// <summary>The signature is s then r, each Size bytes big-endian (RFC 4491 §2.2.2).</summary>
        internal byte[] Sign(byte[] hash)
        {
            // BouncyCastle returns r at index 0 and s at index 1. The output puts s first, then r,
            // each padded to Size bytes big-endian; for Size 32, s fills bytes 0 to 31.
            ECGost3410Signer signer = new ECGost3410Signer();
            signer.Init(true, new ParametersWithRandom(PrivateKey, new SecureRandom()));
            BigInteger[] rs = signer.GenerateSignature(hash);
            return Arrays.Concatenate(BigIntegers.AsUnsignedByteArray(Size, rs[1]), BigIntegers.AsUnsignedByteArray(Size, rs[0]));
        }

        internal bool Verify(byte[] hash, byte[] signature)
        {
            // This mirrors Sign: s is read from offset 0 and r from offset Size. A null input or
            // wrong length returns false instead of throwing.
            if (hash == null || signature == null || signature.Length != 2 * Size) return false;
            ECGost3410Signer signer = new ECGost3410Signer();
            signer.Init(false, PublicKey);
            return signer.VerifySignature(hash, new BigInteger(1, signature, Size, Size), new BigInteger(1, signature, 0, Size));
        }

        /// <summary>
        /// VKO key agreement: the point (cofactor * UKM * d) * Q, X then Y little-endian, hashed
        /// with GOST R 34.11-94 for 2001 keys (RFC 4357 §5.2) and with GOST R 34.11-2012 256 for
        /// 2012 keys (RFC 7836 §4.3.1).
        /// </summary>
        internal byte[] Agree(ECPrivateKeyParameters ownKey, ECPublicKeyParameters otherKey, byte[] ukm)
        {
            ECDomainParameters domain = ownKey.Parameters;
            // The UKM is read little-endian. k = cofactor * UKM * d mod n then multiplies the
            // other side's point. The 2*Size-byte encoding is hashed by the 94 digest only for the
            // 2001 OID used by Gost3410, and by the 2012 256-bit digest otherwise; both give 32
            // bytes.
            BigInteger k = domain.H.Multiply(new BigInteger(1, Arrays.Reverse(ukm))).Multiply(ownKey.D).Mod(domain.N);
            byte[] point = EncodePoint(otherKey.Q.Multiply(k), Size);
            IDigest digest = AlgorithmOid == "1.2.643.2.2.19" ? new Gost3411Digest() : new Gost3411_2012_256Digest();
            digest.BlockUpdate(point, 0, point.Length);
            byte[] kek = new byte[digest.GetDigestSize()];
            digest.DoFinal(kek, 0);
            return kek;
        }

        internal static byte[] EncodePoint(ECPoint point, int size)
        {
            // Normalizing gives the affine coordinates that the encoding writes out.
            point = point.Normalize();
            return Arrays.Concatenate(LittleEndian(point.AffineXCoord.ToBigInteger(), size),
                LittleEndian(point.AffineYCoord.ToBigInteger(), size));
        }

        internal static ECPoint DecodePoint(ECDomainParameters domain, byte[] encoded, int size)
        {
            // encoded is X then Y, each little-endian. Reversing the whole array gives Y then X
            // big-endian, so X is read from offset size and Y from offset 0. For size 32, X comes
            // from reversed bytes 32 to 63. ValidatePoint then checks the coordinates against the
            // curve.
            if (encoded.Length != 2 * size) throw new CryptographicException("The GOST public key has a wrong length.");
            byte[] reversed = Arrays.Reverse(encoded);
            return domain.Curve.ValidatePoint(new BigInteger(1, reversed, size, size), new BigInteger(1, reversed, 0, size));
        }

        private static byte[] LittleEndian(BigInteger value, int size)
        {
            // The value is padded to size bytes big-endian and then reversed, so a short value
            // gains zero bytes at the end.
            return Arrays.Reverse(BigIntegers.AsUnsignedByteArray(size, value));
        }
    }
}
