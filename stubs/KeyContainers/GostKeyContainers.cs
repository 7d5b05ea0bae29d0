// Stand-in for the cryptographic provider that keeps GOST private keys in key containers. No such
// provider exists here, so a caller binds a certificate to its GOST private key, and
// X509Certificate2.PrivateKey answers a fresh key object for that certificate. Used by the tests
// and the example only; the two libraries do not reference it.
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CalveLix.Security.Cryptography;
using HarmonyLib;

namespace CalveLix.KeyContainers
{
    public static class GostKeyContainers
    {
        private static readonly ConcurrentDictionary<string, (Type Type, Gost3410Parameters Parameters)> Containers = new();
        private static readonly Lazy<Harmony> Patches = new(() =>
        {
            Harmony harmony = new Harmony("CalveLix.KeyContainers");
            harmony.PatchAll(typeof(GostKeyContainers).Assembly);
            return harmony;
        });

        /// <summary>Binds the certificate (by thumbprint) to its GOST private key.</summary>
        public static void Bind(X509Certificate2 certificate, AsymmetricAlgorithm privateKey)
        {
            Gost3410Parameters parameters = privateKey switch
            {
                Gost3410 key => key.ExportParameters(true),
                Gost3410_2012_256 key => key.ExportParameters(true),
                Gost3410_2012_512 key => key.ExportParameters(true),
                _ => throw new ArgumentException("Only GOST private keys are kept here.", nameof(privateKey)),
            };
            Containers[certificate.Thumbprint] = (privateKey.GetType(), parameters);
            _ = Patches.Value;
        }

        [HarmonyPatch(typeof(X509Certificate2), nameof(X509Certificate2.PrivateKey), MethodType.Getter)]
        private static class PatchPrivateKey
        {
            private static bool Prefix(X509Certificate2 __instance, ref AsymmetricAlgorithm __result)
            {
                if (!Containers.TryGetValue(__instance.Thumbprint, out var container)) return true;
                dynamic key = Activator.CreateInstance(container.Type);
                key.ImportParameters(container.Parameters);
                __result = key;
                return false;
            }
        }
    }
}
