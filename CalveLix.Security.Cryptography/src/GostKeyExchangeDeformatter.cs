/*
 * Recovers a GOST 28147 session key from the DER key-transport data that GostKeyExchangeFormatter
 * writes. It parses the encrypted key, the MAC, the sender's ephemeral public key and the UKM. It
 * then rebuilds the ephemeral point on the recipient's curve and derives the key-encryption key by
 * agreement with the recipient's private key. The data does not record a wrap method, so each
 * GostKeyWrapMethod is tried until one unwraps without throwing.
 */
using System;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CalveLix.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Utilities;

namespace CalveLix.Security.Cryptography
{
    /// <summary>
    /// Recovers the session key of GostKeyExchangeFormatter's data with the recipient's private
    /// key. The MAC of the wrapped key tells which wrap method made it.
    /// </summary>
    public class GostKeyExchangeDeformatter
    {
        /// <summary>
        /// Shared key core from whichever of the three key types was passed; its PrivateKey,
        /// AlgorithmOid and Size drive every step of DecryptKeyExchangeData.
        /// </summary>
        private readonly GostKey recipient;

        public GostKeyExchangeDeformatter(Gost3410 key)
        {
            recipient = key.Core;
        }

        public GostKeyExchangeDeformatter(Gost3410_2012_256 key)
        {
            recipient = key.Core;
        }

        public GostKeyExchangeDeformatter(Gost3410_2012_512 key)
        {
            recipient = key.Core;
        }

        public Gost28147 DecryptKeyExchangeData(byte[] keyExchangeData)
        {
            byte[] encryptedKey, mac, ukm;
            PublicKey ephemeral;
            try
            {
                // Reads in the order the formatter writes: the outer sequence, then the
                // encrypted-key and MAC octet strings; any ASN.1 mismatch lands in the catch below
                // as a CryptographicException.
                AsnReader transport = new AsnReader(keyExchangeData, AsnEncodingRules.DER).ReadSequence();
                AsnReader sessionKey = transport.ReadSequence();
                encryptedKey = sessionKey.ReadOctetString();
                mac = sessionKey.ReadOctetString();
                AsnReader parameters = transport.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0));
                // The encryption parameter set OID is read only to move past it; the curve used
                // later comes from the recipient's own key, not from this OID.
                parameters.ReadObjectIdentifier();
                AsnReader publicKeyInfo = parameters.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0));
                AsnReader algorithm = publicKeyInfo.ReadSequence();
                // The bit-string contents are the DER octet string that ToPublicKey wrote, which
                // is the form ReadPublicKey parses.
                ephemeral = new PublicKey(new Oid(algorithm.ReadObjectIdentifier()), new AsnEncodedData(algorithm.ReadEncodedValue().ToArray()),
                    new AsnEncodedData(publicKeyInfo.ReadBitString(out _)));
                ukm = parameters.ReadOctetString();
            }
            catch (AsnContentException e)
            {
                throw new CryptographicException("The key exchange data is malformed.", e);
            }

            ECPrivateKeyParameters privateKey = recipient.PrivateKey;
            // Throws CryptographicException when the ephemeral key's algorithm OID differs from
            // the recipient's.
            byte[] point = Gost3410CertificateExtensions.ReadPublicKey(ephemeral, recipient.AlgorithmOid).PublicKey;
            ECPublicKeyParameters ephemeralKey = new ECPublicKeyParameters("ECGOST3410",
                GostKey.DecodePoint(privateKey.Parameters, point, recipient.Size), privateKey.Parameters);
            // Same agreement as the formatter's with the roles swapped (recipient private,
            // ephemeral public, same UKM), so both sides reach one key-encryption key.
            Gost28147 kek = new Gost28147 { Key = recipient.Agree(privateKey, ephemeralKey, ukm) };
            // Rebuilds the layout Unwrap takes (UKM, encrypted key, MAC), the inverse of the
            // formatter's split at bytes 8 and 40.
            byte[] wrapped = Arrays.ConcatenateAll(ukm, encryptedKey, mac);
            // With the wrong recipient key the key-encryption key differs, every attempt throws,
            // and control reaches the final throw.
            foreach (GostKeyWrapMethod method in Enum.GetValues<GostKeyWrapMethod>())
            {
                try
                {
                    return (Gost28147)kek.Unwrap(wrapped, method);
                }
                catch (CryptographicException)
                {
                }
            }
            throw new CryptographicException("The key exchange data was not made for this key.");
        }
    }
}
