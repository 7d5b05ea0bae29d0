/*
 * Harmony prefix on the platform's private Utils.GetAnyPublicKey. It returns GOST public keys for
 * certificates whose key algorithm OID matches one of three values, and otherwise lets the
 * platform method run.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using HarmonyLib;
using CalveLix.Detours;
using CalveLix.Security.Cryptography.X509Certificates;

namespace CalveLix.Security.Cryptography.Xml.Detours
{
    internal class UtilsDetour
    {
        [HarmonyPatch]
        private static class PatchGetAnyPublicKey
        {
            /// <summary>
            /// The attribute names no target, so Harmony calls this to find one; both the type and
            /// the method are looked up by name.
            /// </summary>
            internal static MethodBase TargetMethod()
            {
                var type = AccessTools.TypeByName("System.Security.Cryptography.Xml.Utils");
                return AccessTools.Method(type, "GetAnyPublicKey");
            }

            /// <summary>
            /// Each OID maps to its matching extension method and returns false, so the platform
            /// method is skipped. A null certificate or public key matches none of the three and
            /// falls through to the original.
            /// </summary>
            internal static bool Prefix(X509Certificate2 certificate, ref AsymmetricAlgorithm __result)
            {
                if (certificate?.PublicKey?.Oid.Value == "1.2.643.2.2.19")
                {
                    __result = Gost3410CertificateExtensions.GetGost3410PublicKey(certificate);
                    return false;
                }

                if (certificate?.PublicKey?.Oid.Value ==
                    "1.2.643.7.1.1.1.1")
                {
                    __result = Gost3410CertificateExtensions.GetGost3410_2012_256PublicKey(certificate);
                    return false;
                }

                if (certificate?.PublicKey?.Oid.Value ==
                    "1.2.643.7.1.1.1.2")
                {
                    __result = Gost3410CertificateExtensions.GetGost3410_2012_512PublicKey(certificate);
                    return false;
                }

                return true;
            }
        }
    }
}
