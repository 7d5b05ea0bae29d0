/*
 * Turns the public key of a certificate into a public-only GOST key object, and builds that key
 * layout back. Each Get method creates an empty key of the wanted type only to learn its
 * AlgorithmOid. It then has ReadPublicKey check and parse the certificate key and imports the
 * result. ToPublicKey writes the layout that ReadPublicKey reads, and the key-exchange formatter
 * and deformatter use the same pair for ephemeral keys.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CalveLix.Security.Cryptography.X509Certificates
{
    /// <summary>
    /// Reads the GOST public key of a certificate (parameters and key as RFC 4491 §2.3 and
    /// RFC 9215 lay them out) into a key that holds only public parameters.
    /// </summary>
    public static class Gost3410CertificateExtensions
    {
        public static Gost3410 GetGost3410PublicKey(this X509Certificate2 certificate)
        {
            Gost3410 key = new Gost3410();
            // A certificate whose key is of another GOST algorithm fails here with
            // CryptographicException rather than importing wrong parameters.
            key.ImportParameters(ReadPublicKey(certificate.PublicKey, key.Core.AlgorithmOid));
            return key;
        }

        public static Gost3410_2012_256 GetGost3410_2012_256PublicKey(this X509Certificate2 certificate)
        {
            Gost3410_2012_256 key = new Gost3410_2012_256();
            key.ImportParameters(ReadPublicKey(certificate.PublicKey, key.Core.AlgorithmOid));
            return key;
        }

        public static Gost3410_2012_512 GetGost3410_2012_512PublicKey(this X509Certificate2 certificate)
        {
            Gost3410_2012_512 key = new Gost3410_2012_512();
            key.ImportParameters(ReadPublicKey(certificate.PublicKey, key.Core.AlgorithmOid));
            return key;
        }

        internal static Gost3410Parameters ReadPublicKey(PublicKey publicKey, string algorithmOid)
        {
            // The OIDs are compared as exact strings, so a certificate for a 256-bit 2012 key is
            // refused by the 2001 and 512-bit readers.
            if (publicKey.Oid.Value != algorithmOid)
                throw new CryptographicException("The public key is not of algorithm " + algorithmOid + ".");
            try
            {
                AsnReader parameters = new AsnReader(publicKey.EncodedParameters.RawData, AsnEncodingRules.DER).ReadSequence();
                Gost3410Parameters result = new Gost3410Parameters { PublicKeyParamSet = parameters.ReadObjectIdentifier() };
                // The digest parameter set is optional, so a sequence holding one OID still parses
                // and leaves DigestParamSet unset.
                if (parameters.HasData) result.DigestParamSet = parameters.ReadObjectIdentifier();
                // The key value is itself a DER OCTET STRING, and only its contents become
                // PublicKey.
                result.PublicKey = new AsnReader(publicKey.EncodedKeyValue.RawData, AsnEncodingRules.DER).ReadOctetString();
                return result;
            }
            catch (AsnContentException e)
            {
                throw new CryptographicException("The GOST public key is malformed.", e);
            }
        }

        /// <summary>
        /// Writes both OIDs and the key as an OCTET STRING, the mirror of ReadPublicKey.
        /// </summary>
        internal static PublicKey ToPublicKey(string algorithmOid, Gost3410Parameters key)
        {
            AsnWriter parameters = new AsnWriter(AsnEncodingRules.DER);
            using (parameters.PushSequence())
            {
                parameters.WriteObjectIdentifier(key.PublicKeyParamSet);
                parameters.WriteObjectIdentifier(key.DigestParamSet);
            }
            AsnWriter keyValue = new AsnWriter(AsnEncodingRules.DER);
            keyValue.WriteOctetString(key.PublicKey);
            return new PublicKey(new Oid(algorithmOid), new AsnEncodedData(parameters.Encode()), new AsnEncodedData(keyValue.Encode()));
        }
    }
}
