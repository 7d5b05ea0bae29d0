/*
 * Builds key-transport data for a session key. A fresh ephemeral key pair on the recipient's curve
 * and a random 8-byte UKM give a key-encryption key by agreement with the recipient's public key,
 * and the session key is wrapped under it. The wrapped parts, the ephemeral public key and the UKM
 * are then written as DER. GostKeyExchangeDeformatter reads this layout and repeats the agreement
 * from the other side. The chosen wrap method is not written into the output.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CalveLix.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;

namespace CalveLix.Security.Cryptography
{
    /// <summary>
    /// Carries a GOST 28147 session key to the holder of a GOST R 34.10 private key: an ephemeral
    /// key pair and a UKM give the key-encryption key by VKO, and the result is the DER of
    /// GostR3410-KeyTransport (RFC 4490 §4.2.1).
    /// </summary>
    public class GostKeyExchangeFormatter
    {
        private readonly GostKey recipient;

        public GostKeyExchangeFormatter(Gost3410 key)
        {
            recipient = key.Core;
        }

        public GostKeyExchangeFormatter(Gost3410_2012_256 key)
        {
            recipient = key.Core;
        }

        public GostKeyExchangeFormatter(Gost3410_2012_512 key)
        {
            recipient = key.Core;
        }

        public byte[] CreateKeyExchangeData(Gost28147 sessionKey, GostKeyWrapMethod wrapMethod)
        {
            ECPublicKeyParameters recipientKey = recipient.PublicKey;
            // The ephemeral pair uses the recipient's curve parameters, so the deformatter can
            // decode its point with the recipient's own parameters.
            AsymmetricCipherKeyPair ephemeral = GostKey.Generate(recipientKey.Parameters);
            byte[] ukm = RandomNumberGenerator.GetBytes(8);
            // Ephemeral private key with recipient public key; the deformatter uses the opposite
            // pair with the same UKM to get the same result.
            Gost28147 kek = new Gost28147 { Key = recipient.Agree((ECPrivateKeyParameters)ephemeral.Private, recipientKey, ukm) };
            byte[] wrapped = kek.Wrap(sessionKey, wrapMethod, ukm);
            // Starts from the recipient's public parameters so the ephemeral key carries the same
            // parameter sets; only the point is replaced next.
            Gost3410Parameters ephemeralKey = recipient.Export(false);
            ephemeralKey.PublicKey = GostKey.EncodePoint(((ECPublicKeyParameters)ephemeral.Public).Q, recipient.Size);
            PublicKey publicKey = Gost3410CertificateExtensions.ToPublicKey(recipient.AlgorithmOid, ephemeralKey);

            AsnWriter writer = new AsnWriter(AsnEncodingRules.DER);
            using (writer.PushSequence())
            {
                using (writer.PushSequence())
                {
                    // Bytes 8 to 39 are taken as the encrypted key and the rest as the MAC; the
                    // UKM is written separately, and the deformatter puts it back in front.
                    writer.WriteOctetString(wrapped[8..40]);
                    writer.WriteOctetString(wrapped[40..]);
                }
                using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0)))
                {
                    writer.WriteObjectIdentifier(ephemeralKey.EncryptionParamSet);
                    using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0)))
                    {
                        using (writer.PushSequence())
                        {
                            writer.WriteObjectIdentifier(publicKey.Oid.Value);
                            writer.WriteEncodedValue(publicKey.EncodedParameters.RawData);
                        }
                        // The DER octet string made by ToPublicKey goes inside the bit string,
                        // which is where the deformatter's ReadPublicKey looks for it.
                        writer.WriteBitString(publicKey.EncodedKeyValue.RawData);
                    }
                    writer.WriteOctetString(ukm);
                }
            }
            return writer.Encode();
        }
    }
}
