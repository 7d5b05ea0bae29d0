/*
 * Tests XML signatures made with GOST keys. Document builds the small order document that the
 * encryption tests reuse. Sign makes an enveloped signature over the whole document with a chosen
 * digest, KeyInfo clause and optional signature method, appends it and reparses the text; Load
 * reads the first ds:Signature element into a SignedXml for checking. The tests assert that the
 * methods and key clause survive the round trip, that tampering breaks verification and how
 * certificates are checked.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using CalveLix.Detours;
using CalveLix.Security.Cryptography;
using CalveLix.Security.Cryptography.Xml;
using CalveLix.Security.Cryptography.Xml.Detours;
using Xunit;

namespace CalveLix.Security.Tests
{
    public class XmlSignatureTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so MasterXml.Initialize runs before each
        /// one.
        /// </summary>
        public XmlSignatureTests()
        {
            MasterXml.Initialize();
        }

        internal static XmlDocument Document()
        {
            // Whitespace is preserved so that reparsing the serialized text gives the same
            // document.
            XmlDocument document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml("<order><item Id=\"item1\">tea</item><price>5</price></order>");
            return document;
        }

        private static XmlDocument Sign(AsymmetricAlgorithm key, string digestMethod, KeyInfoClause clause, string signatureMethod = null)
        {
            XmlDocument document = Document();
            SignedXml signedXml = new SignedXml(document) { SigningKey = key };
            signedXml.SignedInfo.SignatureMethod = signatureMethod;
            // The empty URI covers the whole document, and the enveloped transform leaves the
            // Signature element out of the digest, so appending it after ComputeSignature keeps
            // the digest valid.
            Reference reference = new Reference("") { DigestMethod = digestMethod };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);
            signedXml.KeyInfo.AddClause(clause);
            signedXml.ComputeSignature();
            document.DocumentElement.AppendChild(document.ImportNode(signedXml.GetXml(), true));
            // Verification runs on a document parsed from text, as a receiver would see it.
            XmlDocument saved = new XmlDocument { PreserveWhitespace = true };
            saved.LoadXml(document.OuterXml);
            return saved;
        }

        private static SignedXml Load(XmlDocument document)
        {
            SignedXml signedXml = new SignedXml(document);
            signedXml.LoadXml((XmlElement)document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            return signedXml;
        }

        [Theory]
        [InlineData("2001", CpSignedXml.XmlDsigGost3411Url, CpSignedXml.XmlDsigGost3410Url)]
        [InlineData("2012_256", CpSignedXml.XmlDsigGost3411_2012_256Url, CpSignedXml.XmlDsigGost3410_2012_256Url)]
        [InlineData("2012_512", CpSignedXml.XmlDsigGost3411_2012_512Url, CpSignedXml.XmlDsigGost3410_2012_512Url)]
        public void SignedDocumentWithKeyValueVerifiesAfterSaveAndLoad(string kind, string digestMethod, string signatureMethod)
        {
            AsymmetricAlgorithm key = CryptographyTests.NewKey(kind);
            // The default arm casts to Gost3410_2012_512, so any other key type would throw
            // InvalidCastException here.
            KeyInfoClause clause = key switch
            {
                Gost3410 k => new GostKeyValue(k),
                Gost3410_2012_256 k => new Gost2012_256KeyValue(k),
                _ => new Gost2012_512KeyValue((Gost3410_2012_512)key),
            };
            XmlDocument signed = Sign(key, digestMethod, clause);
            SignedXml verifier = Load(signed);
            // Sign left SignatureMethod null, yet the loaded signature must carry the method URL
            // that matches the key kind.
            Assert.Equal(signatureMethod, verifier.SignatureMethod);
            Assert.Equal(digestMethod, ((Reference)verifier.SignedInfo.References[0]).DigestMethod);
            Assert.IsType(clause.GetType(), verifier.KeyInfo.OfType<KeyInfoClause>().Single());
            Assert.True(verifier.CheckSignature());

            // The price element is inside the signed whole-document reference, so changing "5" to
            // "1" must make verification fail.
            signed.DocumentElement["price"].InnerText = "1";
            Assert.False(Load(signed).CheckSignature());
        }

        [Fact]
        public void SignatureMethodSetByCallerIsKept()
        {
            Gost3410 key = new Gost3410();
            // Explicitly passed obsolete URLs must be kept as given and still verify.
            XmlDocument signed = Sign(key, CpSignedXml.XmlDsigGost3411UrlObsolete, new GostKeyValue(key), CpSignedXml.XmlDsigGost3410UrlObsolete);
            SignedXml verifier = Load(signed);
            Assert.Equal(CpSignedXml.XmlDsigGost3410UrlObsolete, verifier.SignatureMethod);
            Assert.True(verifier.CheckSignature());
        }

        [Fact]
        public void CertificateInX509DataVerifies()
        {
            Gost3410_2012_256 key = new Gost3410_2012_256();
            using X509Certificate2 certificate = CryptographyTests.Certificate(key, "1.2.643.7.1.1.1.1");
            XmlDocument signed = Sign(key, CpSignedXml.XmlDsigGost3411_2012_256Url, new KeyInfoX509Data(certificate));
            Assert.True(Load(signed).CheckSignature());
            // With true as the second argument, only the signature is checked and the certificate
            // chain is not, so the self-signed certificate passes while a certificate for a
            // different key fails.
            Assert.True(Load(signed).CheckSignature(certificate, true));
            Assert.False(Load(signed).CheckSignature(CryptographyTests.Certificate(new Gost3410_2012_256(), "1.2.643.7.1.1.1.1"), true));

            // The X509Data lists an unrelated certificate before the signer's, and CheckSignature
            // must still succeed.
            KeyInfoX509Data bag = new KeyInfoX509Data(CryptographyTests.Certificate(new Gost3410_2012_256(), "1.2.643.7.1.1.1.1"));
            bag.AddCertificate(certificate);
            Assert.True(Load(Sign(key, CpSignedXml.XmlDsigGost3411_2012_256Url, bag)).CheckSignature());
        }
    }
}
