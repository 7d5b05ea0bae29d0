/*
 * Sets up XML signing and encryption support once per process. Under a lock it first runs the
 * cryptography part's start-up. It then registers the GOST signature descriptions, hash classes,
 * the GOST 28147 cipher and the three KeyValue clause classes with CryptoConfig under their XML
 * names. Last, it applies every Harmony patch found in this assembly. The patches use
 * DetouredAssembly to reach the framework's System.Security.Cryptography.Xml types.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using CalveLix.Security.Cryptography;
using CalveLix.Security.Cryptography.Xml;
using CalveLix.Security.Cryptography.Xml.Detours;
using HarmonyLib;

namespace CalveLix.Detours
{
    /// <summary>
    /// The start of the XML part: starts the cryptography part, registers the XML names with
    /// CryptoConfig and applies the Harmony patches of this assembly once.
    /// </summary>
    public static class MasterXml
    {
        /// <summary>
        /// KeyValue clauses are looked up under this prefix plus the local name of the child
        /// element of KeyValue. Each clause is therefore registered under its class name, which
        /// GostKeyValueXml also writes as that child's local name.
        /// </summary>
        private const string KeyValuePrefix = "http://www.w3.org/2000/09/xmldsig# KeyValue/";
        private static readonly object SyncObject = new object();
        private static bool initialized;

        /// <summary>The System.Security.Cryptography.Xml assembly that the patches reflect on.</summary>
        internal static Assembly DetouredAssembly => typeof(SignedXml).Assembly;

        public static void Initialize()
        {
            lock (SyncObject)
            {
                // The flag is set only after every step has finished. A call that throws part way
                // leaves it false, and the next call runs all the steps again.
                if (initialized) return;
                Master.Initialize();
                CryptoConfig.AddAlgorithm(typeof(GostSignatureDescription), CpSignedXml.XmlDsigGost3410Url, CpSignedXml.XmlDsigGost3410UrlObsolete);
                CryptoConfig.AddAlgorithm(typeof(Gost2012_256SignatureDescription), CpSignedXml.XmlDsigGost3410_2012_256Url);
                CryptoConfig.AddAlgorithm(typeof(Gost2012_512SignatureDescription), CpSignedXml.XmlDsigGost3410_2012_512Url);
                CryptoConfig.AddAlgorithm(typeof(Gost3411), CpSignedXml.XmlDsigGost3411Url, CpSignedXml.XmlDsigGost3411UrlObsolete);
                CryptoConfig.AddAlgorithm(typeof(Gost3411_2012_256), CpSignedXml.XmlDsigGost3411_2012_256Url);
                CryptoConfig.AddAlgorithm(typeof(Gost3411_2012_512), CpSignedXml.XmlDsigGost3411_2012_512Url);
                CryptoConfig.AddAlgorithm(typeof(Gost28147), CpEncryptedXml.XmlEncGost28147Url);
                CryptoConfig.AddAlgorithm(typeof(GostKeyValue), KeyValuePrefix + nameof(GostKeyValue));
                CryptoConfig.AddAlgorithm(typeof(Gost2012_256KeyValue), KeyValuePrefix + nameof(Gost2012_256KeyValue));
                CryptoConfig.AddAlgorithm(typeof(Gost2012_512KeyValue), KeyValuePrefix + nameof(Gost2012_512KeyValue));
                new Harmony("CalveLix.Security.Cryptography.Xml").PatchAll(typeof(MasterXml).Assembly);
                initialized = true;
            }
        }
    }
}
