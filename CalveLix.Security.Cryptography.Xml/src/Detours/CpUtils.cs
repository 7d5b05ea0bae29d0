/*
 * Reaches the private static helpers of the platform's Utils class through reflection, so the
 * detours can reuse its certificate-bag building and public-key extraction. The Utils type and
 * both MethodInfo objects are resolved on first use and cached in static fields. Each is guarded
 * by a double-checked lock on one shared sync object, and a failed lookup throws instead of
 * caching null. ExtractIdFromLocalUri stands apart from the reflection and turns a same-document
 * reference URI into an element id.
 */
#region

using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Threading;
using System.Xml.Schema;
using HarmonyLib;
using CalveLix.Detours;
using CalveLix.Security.Cryptography.Xml.Detours;
using CPSR = CalveLix.CPSR;

#endregion

namespace CalveLix.Security.Cryptography.Xml.Detours
{
    internal class CpUtils
    {
        private static object _internalSyncObject;

        private static Type _originalType;

        private static MethodInfo _getBuildBagOfCertsMethod;

        private static MethodInfo _getAnyPublicKeyMethod;

        private static object InternalSyncObject
        {
            get
            {
                // Racing threads may each allocate an object, but CompareExchange publishes only
                // the first one, so every caller locks the same instance.
                if (_internalSyncObject != null) return _internalSyncObject;
                var obj = new object();
                Interlocked.CompareExchange(ref _internalSyncObject, obj, null);
                return _internalSyncObject;
            }
        }

        internal static Type OriginalType
        {
            get
            {
                if (_originalType != null) return _originalType;
                lock (InternalSyncObject)
                {
                    Assembly assembly = MasterXml.DetouredAssembly;
                    // Passing true makes GetType throw when the type is missing, so a null type is
                    // never cached.
                    _originalType = assembly.GetType("System.Security.Cryptography.Xml.Utils", true);
                    Thread.MemoryBarrier();
                }

                return _originalType;
            }
        }

        private static MethodInfo GetBuildBagOfCertsMethod
        {
            get
            {
                if (_getBuildBagOfCertsMethod != null) return _getBuildBagOfCertsMethod;
                lock (InternalSyncObject)
                {
                    _getBuildBagOfCertsMethod = OriginalType.GetMethod("BuildBagOfCerts",
                        BindingFlags.NonPublic | BindingFlags.Static);
                    // The field is left null before the throw, so a later call tries the lookup
                    // again.
                    if (_getBuildBagOfCertsMethod == null)
                        throw new Exception(
                            "Can not find BuildBagOfCerts method");
                    Thread.MemoryBarrier();
                }

                return _getBuildBagOfCertsMethod;
            }
        }

        private static MethodInfo GetAnyPublicKeyMethod
        {
            get
            {
                if (_getAnyPublicKeyMethod != null) return _getAnyPublicKeyMethod;
                lock (InternalSyncObject)
                {
                    _getAnyPublicKeyMethod = OriginalType.GetMethod("GetAnyPublicKey",
                        BindingFlags.NonPublic | BindingFlags.Static);
                    if (_getAnyPublicKeyMethod == null)
                        throw new Exception(
                            "Can not find GetAnyPublicKey method");
                    Thread.MemoryBarrier();
                }

                return _getAnyPublicKeyMethod;
            }
        }

        /// <summary>
        /// Drops the first character of the URI, and an empty string makes Substring throw
        /// ArgumentOutOfRangeException. Example: "#xpointer(id('foo'))" becomes
        /// "xpointer(id('foo'))" with start 9 and end 17 at the first ')'. Substring(12, 5) is
        /// "'foo'", and removing the quotes leaves "foo". A plain "#foo" returns "foo".
        /// </summary>
        internal static string ExtractIdFromLocalUri(string uri)
        {
            string id = uri.Substring(1);

            // fill in the id if it's not "" and it's the URI
            if (id.StartsWith("xpointer(id(", StringComparison.Ordinal))
            {
                int start = id.IndexOf("id(", StringComparison.Ordinal);
                int end = id.IndexOf(')');

                // The fixed prefix puts start at 9 and any ')' at index 12 or later, so this
                // throws only when no ')' exists, as in "#xpointer(id(foo".
                if (end < 0 || end < start + 3)
                    throw new CryptographicException(
                        CPSR.GetString("Cryptography_Xml_InvalidReference"));

                id = id.Substring(start + 3, end - start - 3);
                // Only quote characters are removed; whitespace inside the parentheses stays part
                // of the id.
                id = id.Replace("'", "");
                id = id.Replace("\"", "");
            }

            return id;
        }

        internal static X509Certificate2Collection BuildBagOfCerts(KeyInfoX509Data keyInfoX509Data,
            object certUsageType)
        {
            // certUsageType is passed boxed, as the caller gave it; the caller in this document
            // passes an int. Reflection wraps exceptions from the target in
            // TargetInvocationException.
            return (X509Certificate2Collection)GetBuildBagOfCertsMethod?.Invoke(null,
                new object[] { keyInfoX509Data, certUsageType });
        }

        /// <summary>
        /// The platform's public key of the certificate, which UtilsDetour answers for GOST keys.
        /// </summary>
        internal static AsymmetricAlgorithm GetAnyPublicKey(X509Certificate2 certificate)
        {
            // Exceptions thrown by the platform method arrive wrapped in
            // TargetInvocationException.
            return (AsymmetricAlgorithm)GetAnyPublicKeyMethod.Invoke(null, new object[] { certificate });
        }
    }
}
