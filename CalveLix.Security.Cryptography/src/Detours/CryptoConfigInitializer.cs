/*
 * Registers the library's GOST algorithms with the framework's CryptoConfig so that lookups by
 * name or OID resolve to this library. InitOids maps short names, full type names and XML
 * signature URIs to the algorithm OIDs. InitAlgorithms maps names to the HMAC and signature
 * formatter and deformatter types, so CryptoConfig.CreateFromName can construct them. Both methods
 * only write into CryptoConfig's process-wide tables and keep no state of their own, so they can
 * be called independently of each other.
 */
using System;
using CalveLix.Security.Cryptography;
using System.Security.Cryptography;

namespace CalveLix.Security.Cryptography.Detours
{
    internal static class CryptoConfigInitializer
    {
        /// <summary>
        /// These dotted OID strings are passed to CryptoConfig.AddOID; each one becomes the value
        /// that CryptoConfig.MapNameToOID returns for every name registered under it.
        /// </summary>
        private const string OID_GOST3410 = "1.2.643.2.2.19";
        private const string OID_GOST3410_2012_256 = "1.2.643.7.1.1.1.1";
        private const string OID_GOST3410_2012_512 = "1.2.643.7.1.1.1.2";
        private const string OID_GOST3411 = "1.2.643.2.2.9";
        private const string OID_GOST3411_2012_256 = "1.2.643.7.1.1.2.2";
        private const string OID_GOST3411_2012_512 = "1.2.643.7.1.1.2.3";
        private const string OID_GOST28147 = "1.2.643.2.2.21";

        /// <summary>
        /// Each AddOID call maps every string in its array to one OID. A caller holding any of the
        /// aliases (the short name, the type's full name or the provider type's name) therefore
        /// gets the same OID back.
        /// </summary>
        internal static void InitOids()
        {
            CryptoConfig.AddOID(OID_GOST3410, new string[]
            {
                "Gost3410",
                "CalveLix.Security.Cryptography.Gost3410",
                "CalveLix.Security.Cryptography.Gost3410CryptoServiceProvider",
            });
            CryptoConfig.AddOID(OID_GOST3410_2012_256, new string[]
            {
                "Gost3410_2012_256",
                "CalveLix.Security.Cryptography.Gost3410_2012_256",
                "CalveLix.Security.Cryptography.Gost3410_2012_256CryptoServiceProvider",
            });
            CryptoConfig.AddOID(OID_GOST3410_2012_512, new string[]
            {
                "Gost3410_2012_512",
                "CalveLix.Security.Cryptography.Gost3410_2012_512",
                "CalveLix.Security.Cryptography.Gost3410_2012_512CryptoServiceProvider",
            });
            // Names containing '+' use the reflection form for a nested type, here an
            // Implementation type nested inside Gost3411.
            CryptoConfig.AddOID(OID_GOST3411, new string[]
            {
                "Gost3411",
                "CalveLix.Security.Cryptography.Gost3411",
                "CalveLix.Security.Cryptography.Gost3411+Implementation",
                "CalveLix.Security.Cryptography.Gost3411CryptoServiceProvider",
            });
            CryptoConfig.AddOID(OID_GOST3411_2012_256, new string[]
            {
                "Gost3411_2012_256",
                "CalveLix.Security.Cryptography.Gost3411_2012_256",
                "CalveLix.Security.Cryptography.Gost3411_2012_256+Implementation",
                "CalveLix.Security.Cryptography.Gost3411_2012_256CryptoServiceProvider",
            });
            CryptoConfig.AddOID(OID_GOST3411_2012_512, new string[]
            {
                "Gost3411_2012_512",
                "CalveLix.Security.Cryptography.Gost3411_2012_512",
                "CalveLix.Security.Cryptography.Gost3411_2012_512+Implementation",
                "CalveLix.Security.Cryptography.Gost3411_2012_512CryptoServiceProvider",
            });
            CryptoConfig.AddOID(OID_GOST28147, new string[]
            {
                "Gost28147",
                "CalveLix.Security.Cryptography.Gost28147",
                "CalveLix.Security.Cryptography.Gost28147CryptoServiceProvider",
            });
            // This second call for an OID used above registers new names, so the earlier names
            // keep their mapping. It lets XML signature digest URIs resolve to the same hash OIDs.
            CryptoConfig.AddOID(OID_GOST3411, new string[] {
                "http://www.w3.org/2001/04/xmldsig-more#gostr3411",
                "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr3411"
            });
            CryptoConfig.AddOID(OID_GOST3411_2012_256, new string[] { "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-256" });
            CryptoConfig.AddOID(OID_GOST3411_2012_512, new string[] { "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-512" });
        }
        /// <summary>
        /// Registers types by name, so CryptoConfig.CreateFromName with one of these strings
        /// creates an instance of the given type.
        /// </summary>
        internal static void InitAlgorithms()
        {
            CryptoConfig.AddAlgorithm(typeof(HMACGost3411), new string[]
            {
                 "HMACGOST3411"
             });
            CryptoConfig.AddAlgorithm(typeof(HMACGost3411_2012_256), new string[]
            {
                 "HMACGOST3411_2012_256"
             });
            CryptoConfig.AddAlgorithm(typeof(HMACGost3411_2012_512), new string[]
            {
                 "HMACGOST3411_2012_512"
             });
            // Signature formatter and deformatter types are registered under namespace-qualified
            // strings rather than short names, so a lookup must use exactly these strings.
            CryptoConfig.AddAlgorithm(typeof(GostSignatureFormatter), new string[]
            {
                 "CalveLix.Security.Cryptography.GostSignatureFormatter"
             });
            CryptoConfig.AddAlgorithm(typeof(Gost2012_256SignatureFormatter), new string[]
            {
                 "CalveLix.Security.Cryptography.Gost_2012_256SignatureFormatter"
             });
            CryptoConfig.AddAlgorithm(typeof(Gost2012_512SignatureFormatter), new string[]
            {
                 "CalveLix.Security.Cryptography.Gost_2012_512SignatureFormatter"
             });
            CryptoConfig.AddAlgorithm(typeof(GostSignatureDeformatter), new string[]
            {
                 "CalveLix.Security.Cryptography.GostSignatureDeformatter"
             });
            CryptoConfig.AddAlgorithm(typeof(Gost2012_256SignatureDeformatter), new string[]
            {
                 "CalveLix.Security.Cryptography.Gost_2012_256SignatureDeformatter"
             });
            CryptoConfig.AddAlgorithm(typeof(Gost2012_512SignatureDeformatter), new string[]
            {
                 "CalveLix.Security.Cryptography.Gost_2012_512SignatureDeformatter"
             });
        }
    }
}
