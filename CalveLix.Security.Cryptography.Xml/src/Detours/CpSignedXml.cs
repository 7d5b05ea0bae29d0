/*
 * Harmony patches that let SignedXml sign and verify with GOST keys. The ComputeSignature prefix
 * only fills in a missing SignatureMethod from the type of the signing key, then lets the platform
 * method run. The GetPublicKey prefix replaces the platform method outright. It keeps its position
 * in three private fields of the SignedXml instance, so each call returns the next candidate key
 * from KeyInfo, giving the certificates of an X509Data clause one per call. Certificate keys come
 * through CpUtils, whose GetAnyPublicKey call reaches the UtilsDetour prefix for GOST
 * certificates.
 */
#region

using System;
using System.Collections;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Collections.Generic;
using HarmonyLib;
using CalveLix.Security.Cryptography.Xml.Detours;

#endregion

namespace CalveLix.Security.Cryptography.Xml.Detours
{
    public static class CpSignedXml
    {
        /// <summary>
        /// Algorithm identifier URIs; the ComputeSignature prefix below writes the three
        /// signature-method ones for 3410 keys.
        /// </summary>
        public const string XmlDsigGost3411Url = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr3411";

        [Obsolete]
        public const string XmlDsigGost3411UrlObsolete = "http://www.w3.org/2001/04/xmldsig-more#gostr3411";

        public const string XmlDsigGost3410Url = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102001-gostr3411";

        [Obsolete]
        public const string XmlDsigGost3410UrlObsolete =
            "http://www.w3.org/2001/04/xmldsig-more#gostr34102001-gostr3411";

        public const string XmlDsigGost3411HMACUrl = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:hmac-gostr3411";

        public const string XmlDsigGost3411_2012_256Url =
            "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-256";

        public const string XmlDsigGost3410_2012_256Url =
            "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102012-gostr34112012-256";

        public const string XmlDsigGost3411_2012_256HMACUrl =
            "urn:ietf:params:xml:ns:cpxmlsec:algorithms:hmac-gostr3411-2012-256";

        public const string XmlDsigGost3411_2012_512Url =
            "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-512";

        public const string XmlDsigGost3410_2012_512Url =
            "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102012-gostr34112012-512";

        public const string XmlDsigGost3411_2012_512HMACUrl =
            "urn:ietf:params:xml:ns:cpxmlsec:algorithms:hmac-gostr3411-2012-512";

        /// <summary>
        /// The empty argument-type list selects the parameterless ComputeSignature overload.
        /// </summary>
        [HarmonyPatch(typeof(SignedXml), nameof(SignedXml.ComputeSignature))]
        [HarmonyPatch(new Type[] { })]
        private static class PatchComputeSignature
        {
            // Harmony fills ___m_signature and ____signingKey from the private fields m_signature
            // and _signingKey, since the extra underscores are its field-injection prefix.
            // Returning true lets the original ComputeSignature run afterwards with whatever
            // method was set here.
            public static bool Prefix(
                SignedXml __instance,
                Signature ___m_signature,
                AsymmetricAlgorithm ____signingKey)
            {
                if (____signingKey == null) {
                    return true;
                }
                
                var signedInfo = ___m_signature.SignedInfo;
                // An explicitly set SignatureMethod is never overwritten, and a key of any other
                // type leaves it null as it was.
                if (signedInfo.SignatureMethod == null)
                {
                    if (____signingKey is Gost3410)
                    {
                        signedInfo.SignatureMethod = XmlDsigGost3410Url;
                    }
                    else if (____signingKey is Gost3410_2012_256)
                    {
                        signedInfo.SignatureMethod = XmlDsigGost3410_2012_256Url;
                    }
                    else if (____signingKey is Gost3410_2012_512)
                    {
                        signedInfo.SignatureMethod = XmlDsigGost3410_2012_512Url;
                    }
                }

                return true;
            }
        }

        [HarmonyPatch(typeof(SignedXml), "GetPublicKey")]
        [HarmonyPatch(new Type[] { })]
        private static class PatchGetPublicKey
        {
            // Always returns false, so the platform GetPublicKey never runs and __result is the
            // whole answer. The ref fields are written back, so the position survives between
            // calls. Example: a KeyInfo holding an RSAKeyValue and then an X509Data with two
            // certificates gives the RSA key on call one, the first certificate's key on call two,
            // the second's on call three through the check at the top, and null after that.
            public static bool Prefix(SignedXml __instance,
                ref IEnumerator ____keyInfoEnum,
                ref X509Certificate2Collection ____x509Collection,
                ref IEnumerator ____x509Enum,
                ref AsymmetricAlgorithm __result)
            {
                // The certificates of the last X509Data clause come first, before the KeyInfo
                // enumerator moves on.
                if (____x509Enum != null)
                {
                    var nextKey = GetNextCertificatePublicKey(____x509Enum);
                    if (nextKey != null)
                    {
                        __result = nextKey;
                        return false;
                    }
                }

                // Created on the first call and kept, so later calls resume after the clause that
                // produced the previous key.
                if (____keyInfoEnum == null) ____keyInfoEnum = __instance.KeyInfo.GetEnumerator();
                while (____keyInfoEnum.MoveNext())
                {
                    // Each key-value clause yields its key at once; clauses of any other type fail
                    // every test and are skipped.
                    if (____keyInfoEnum.Current is RSAKeyValue rsaKey)
                    {
                        __result = rsaKey.Key;
                        return false;
                    }

                    if (____keyInfoEnum.Current is DSAKeyValue dsaKey)
                    {
                        __result = dsaKey.Key;
                        return false;
                    }

                    if (____keyInfoEnum.Current is GostKeyValue gostKey)
                    {
                        __result = gostKey.Key;
                        return false;
                    }

                    if (____keyInfoEnum.Current is Gost2012_256KeyValue gost2012_256Key)
                    {
                        __result = gost2012_256Key.Key;
                        return false;
                    }

                    if (____keyInfoEnum.Current is Gost2012_512KeyValue gost2012_512Key)
                    {
                        __result = gost2012_512Key.Key;
                        return false;
                    }

                    // An X509Data clause yields the public key of its first certificate. Later
                    // calls give the rest of that bag before the next clause.
                    if (____keyInfoEnum.Current is KeyInfoX509Data x509Data)
                    {
                        // The new bag replaces the previous one. An empty bag, or one whose
                        // certificates give no key, moves the loop on to the next clause.
                        ____x509Collection = CpUtils.BuildBagOfCerts(x509Data, (int)CpCertUsageType.Verification);
                        if (____x509Collection.Count > 0)
                        {
                            ____x509Enum = ____x509Collection.GetEnumerator();
                            var key = GetNextCertificatePublicKey(____x509Enum);
                            if (key != null)
                            {
                                __result = key;
                                return false;
                            }
                        }
                    }
                }

                // KeyInfo is used up; the enumerator is left at its end rather than reset.
                __result = null;
                return false;
            }

            // Moves the shared enumerator past null entries and returns GetAnyPublicKey of the
            // first non-null certificate. The enumerator stays just after that certificate, so the
            // next call continues with the following one. Returns null once the bag is exhausted.
            private static AsymmetricAlgorithm GetNextCertificatePublicKey(IEnumerator m_x509Enum)
            {
                while (m_x509Enum.MoveNext())
                {
                    var current = (X509Certificate2)m_x509Enum.Current;
                    if (current != null) return CpUtils.GetAnyPublicKey(current);
                }

                return null;
            }
        }
    }
}
