/*
 * Tell SignedXml how each GOST signature method is made and checked: the key class to use, the XML
 * digest URL, and the formatter and deformatter class names. SignatureDescription hands these
 * strings to CryptoConfig.CreateFromName. The digest URLs therefore resolve only after
 * MasterXml.Initialize has registered the hash classes under them.
 */
using System.Security.Cryptography;
using CalveLix.Security.Cryptography.Xml.Detours;

namespace CalveLix.Security.Cryptography.Xml
{
    /// <summary>GOST R 34.10-2001 signatures on GOST R 34.11-94 digests.</summary>
    public class GostSignatureDescription : SignatureDescription
    {
        public GostSignatureDescription()
        {
            KeyAlgorithm = typeof(Gost3410).AssemblyQualifiedName;
            DigestAlgorithm = CpSignedXml.XmlDsigGost3411Url;
            // The formatter and deformatter are named by full type name and resolved through
            // CryptoConfig when a signature is made or checked. Renaming a class without changing
            // these strings breaks that lookup.
            FormatterAlgorithm = "CalveLix.Security.Cryptography.GostSignatureFormatter";
            DeformatterAlgorithm = "CalveLix.Security.Cryptography.GostSignatureDeformatter";
        }
    }

    /// <summary>GOST R 34.10-2012 signatures on GOST R 34.11-2012 256-bit digests.</summary>
    public class Gost2012_256SignatureDescription : SignatureDescription
    {
        public Gost2012_256SignatureDescription()
        {
            KeyAlgorithm = typeof(Gost3410_2012_256).AssemblyQualifiedName;
            DigestAlgorithm = CpSignedXml.XmlDsigGost3411_2012_256Url;
            FormatterAlgorithm = "CalveLix.Security.Cryptography.Gost_2012_256SignatureFormatter";
            DeformatterAlgorithm = "CalveLix.Security.Cryptography.Gost_2012_256SignatureDeformatter";
        }
    }

    /// <summary>GOST R 34.10-2012 signatures on GOST R 34.11-2012 512-bit digests.</summary>
    public class Gost2012_512SignatureDescription : SignatureDescription
    {
        public Gost2012_512SignatureDescription()
        {
            KeyAlgorithm = typeof(Gost3410_2012_512).AssemblyQualifiedName;
            DigestAlgorithm = CpSignedXml.XmlDsigGost3411_2012_512Url;
            FormatterAlgorithm = "CalveLix.Security.Cryptography.Gost_2012_512SignatureFormatter";
            DeformatterAlgorithm = "CalveLix.Security.Cryptography.Gost_2012_512SignatureDeformatter";
        }
    }
}
