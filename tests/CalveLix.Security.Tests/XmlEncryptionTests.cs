/*
 * Tests XML encryption round trips built on GOST 28147 session keys. Each test takes the sample
 * order document, replaces its item element with EncryptedData and reparses it from text. It then
 * decrypts the result with EncryptedXml and compares it with the untouched text held in Plain.
 * Encrypt, Key, Reload and InStore form that path: Encrypt builds the EncryptedData with a chosen
 * KeyInfo clause and an optional EncryptedKey, Key builds EncryptedKey elements, Reload reparses
 * the text and checks the plaintext is gone, and InStore puts a certificate in the current user's
 * store only while decryption runs.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using CalveLix.Detours;
using CalveLix.KeyContainers;
using CalveLix.Security.Cryptography;
using CalveLix.Security.Cryptography.Xml.Detours;
using Xunit;

namespace CalveLix.Security.Tests
{
    public class XmlEncryptionTests
    {
        /// <summary>
        /// Document builds the same text on every call, so a successful decryption must reproduce
        /// this string exactly, whitespace included, since both Document and Reload preserve it.
        /// </summary>
        private static readonly string Plain = XmlSignatureTests.Document().OuterXml;

        /// <summary>
        /// xUnit creates a new instance for each test case, so MasterXml.Initialize runs before
        /// every test in this class.
        /// </summary>
        public XmlEncryptionTests()
        {
            MasterXml.Initialize();
        }

        /// <summary>Replaces the item element with GOST 28147 EncryptedData under the session key.</summary>
        private static XmlDocument Encrypt(Gost28147 session, KeyInfoClause clause, EncryptedKey referenced = null)
        {
            XmlDocument document = XmlSignatureTests.Document();
            XmlElement element = document.DocumentElement["item"];
            // The false argument to EncryptData encrypts the whole element rather than its
            // content, which is why Type is the element URL and ReplaceElement is also called with
            // false.
            EncryptedData encrypted = new EncryptedData
            {
                Type = EncryptedXml.XmlEncElementUrl,
                EncryptionMethod = new EncryptionMethod(CpEncryptedXml.XmlEncGost28147Url),
                CipherData = new CipherData(new EncryptedXml().EncryptData(element, session, false)),
            };
            encrypted.KeyInfo.AddClause(clause);
            EncryptedXml.ReplaceElement(element, encrypted, false);
            // A standalone EncryptedKey is appended under the root so that a RetrievalMethod URI
            // such as "#key1" can find it by Id; ImportNode is needed because GetXml returns an
            // element that belongs to another XmlDocument.
            if (referenced != null) document.DocumentElement.AppendChild(document.ImportNode(referenced.GetXml(), true));
            // Decryption then works on a document parsed from serialized text rather than on the
            // in-memory objects used to build it.
            return Reload(document);
        }

        /// <summary>
        /// The assertion proves the item's clear text "&gt;tea&lt;" no longer appears anywhere in
        /// the serialized document.
        /// </summary>
        private static XmlDocument Reload(XmlDocument document)
        {
            XmlDocument loaded = new XmlDocument { PreserveWhitespace = true };
            loaded.LoadXml(document.OuterXml);
            Assert.DoesNotContain(">tea<", loaded.OuterXml);
            return loaded;
        }

        /// <summary>
        /// The single KeyInfo clause tells the decryptor how to find the key that opens this
        /// EncryptedKey: a mapped name, a certificate, another EncryptedKey or a retrieval
        /// reference.
        /// </summary>
        private static EncryptedKey Key(byte[] cipherValue, string method, KeyInfoClause clause)
        {
            EncryptedKey key = new EncryptedKey { CipherData = new CipherData(cipherValue), EncryptionMethod = new EncryptionMethod(method) };
            key.KeyInfo.AddClause(clause);
            return key;
        }

        /// <summary>
        /// The certificate is removed in finally, so a failing action does not leave it in the
        /// CurrentUser personal store; ReadWrite is needed for both Add and Remove.
        /// </summary>
        private static void InStore(X509Certificate2 certificate, Action action)
        {
            using X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
            try
            {
                action();
            }
            finally
            {
                store.Remove(certificate);
            }
        }

        [Theory]
        [InlineData("2001", "1.2.643.2.2.19")]
        [InlineData("2012_256", "1.2.643.7.1.1.1.1")]
        [InlineData("2012_512", "1.2.643.7.1.1.1.2")]
        public void EncryptToCertificateAndDecryptThroughStore(string kind, string algorithmOid)
        {
            AsymmetricAlgorithm key = CryptographyTests.NewKey(kind);
            using X509Certificate2 certificate = CryptographyTests.Certificate(key, algorithmOid);
            XmlDocument document = XmlSignatureTests.Document();
            XmlElement element = document.DocumentElement["item"];
            // Encrypt with a certificate creates its own session key and protects it for the
            // certificate's public key, so decryption has to reach the private key through the
            // store.
            EncryptedXml.ReplaceElement(element, new EncryptedXml().Encrypt(element, certificate), false);
            XmlDocument loaded = Reload(document);

            InStore(certificate, () =>
            {
                GostKeyContainers.Bind(certificate, key);
                new EncryptedXml(loaded).DecryptDocument();
            });
            // Only the item element was encrypted, so after DecryptDocument the whole document
            // must again equal Plain.
            Assert.Equal(Plain, loaded.OuterXml);
        }

        [Theory]
        [InlineData(null, null)]
        [InlineData(CpEncryptedXml.XmlEncGostCryptoProKeyWrapUrl, GostKeyWrapMethod.CryptoProKeyWrap)]
        [InlineData(CpEncryptedXml.XmlEncGostCryptoPro12KeyWrapUrl, GostKeyWrapMethod.CryptoPro12KeyWrap)]
        [InlineData(CpEncryptedXml.XmlEncGost28147KeyWrapUrl, GostKeyWrapMethod.GostKeyWrap)]
        public void KeyNameMappedToGostKeyDecrypts(string wrapUrl, GostKeyWrapMethod? method)
        {
            using Gost28147 session = Gost28147.Create();
            Gost3410_2012_256 recipient = new Gost3410_2012_256();
            using Gost28147 kek = Gost28147.Create();
            // The null row transports the session key to the recipient's public key; the other
            // rows wrap it under kek, each with the wrap method that matches its URL.
            EncryptedKey encryptedKey = wrapUrl == null
                ? Key(CpEncryptedXml.EncryptKey(session, recipient), CpEncryptedXml.XmlEncGost2012_256KeyTransportUrl, new KeyInfoName("recipient"))
                : Key(CpEncryptedXml.EncryptKey(session, kek, method.Value), wrapUrl, new KeyInfoName("recipient"));
            XmlDocument loaded = Encrypt(session, new KeyInfoEncryptedKey(encryptedKey));

            EncryptedXml encryptedXml = new EncryptedXml(loaded);
            // The name must map to whichever key opens the EncryptedKey: the recipient key for
            // transport, kek for the wrap rows.
            encryptedXml.AddKeyNameMapping("recipient", wrapUrl == null ? recipient : kek);
            encryptedXml.DecryptDocument();
            Assert.Equal(Plain, loaded.OuterXml);
        }

        [Fact]
        public void RetrievalMethodReachesEncryptedKey()
        {
            using Gost28147 session = Gost28147.Create();
            using Gost28147 kek = Gost28147.Create();
            EncryptedKey encryptedKey = Key(CpEncryptedXml.EncryptKey(session, kek, GostKeyWrapMethod.CryptoProKeyWrap),
                CpEncryptedXml.XmlEncGostCryptoProKeyWrapUrl, new KeyInfoName("kek"));
            encryptedKey.Id = "key1";
            // The EncryptedData refers to its key only by "#key1", so the EncryptedKey with that
            // Id is passed to Encrypt and appended to the document.
            XmlDocument loaded = Encrypt(session, new KeyInfoRetrievalMethod("#key1", EncryptedXml.XmlEncEncryptedKeyUrl), encryptedKey);

            EncryptedXml encryptedXml = new EncryptedXml(loaded);
            encryptedXml.AddKeyNameMapping("kek", kek);
            encryptedXml.DecryptDocument();
            // The item text is checked instead of Plain because the appended EncryptedKey element
            // stays in the document after decryption.
            Assert.Equal("tea", loaded.DocumentElement["item"].InnerText);

            // This EncryptedKey's own KeyInfo points back to itself through "#loop", so resolving
            // it would never end.
            EncryptedKey loop = Key(new byte[44], CpEncryptedXml.XmlEncGostCryptoProKeyWrapUrl, new KeyInfoRetrievalMethod("#loop", EncryptedXml.XmlEncEncryptedKeyUrl));
            loop.Id = "loop";
            XmlDocument looped = Encrypt(session, new KeyInfoRetrievalMethod("#loop", EncryptedXml.XmlEncEncryptedKeyUrl), loop);
            // The resolver must stop the self-reference with CryptoSignedXmlRecursionException
            // instead of recursing without end.
            Assert.Throws<CryptoSignedXmlRecursionException>(() => new EncryptedXml(looped).DecryptDocument());
        }

        [Fact]
        public void NestedEncryptedKeyUnwrapsOuterKey()
        {
            using Gost28147 session = Gost28147.Create();
            using Gost28147 kek = Gost28147.Create();
            Gost3410_2012_512 recipient = new Gost3410_2012_512();
            // Inner carries kek to the recipient, and outer wraps the session key under kek, so
            // decryption goes from recipient to kek to session key to data with only "recipient"
            // mapped.
            EncryptedKey inner = Key(CpEncryptedXml.EncryptKey(kek, recipient, GostKeyWrapMethod.CryptoPro12KeyWrap),
                CpEncryptedXml.XmlEncGost2012_512KeyTransportUrl, new KeyInfoName("recipient"));
            EncryptedKey outer = Key(CpEncryptedXml.EncryptKey(session, kek, GostKeyWrapMethod.CryptoPro12KeyWrap),
                CpEncryptedXml.XmlEncGostCryptoPro12KeyWrapUrl, new KeyInfoEncryptedKey(inner));
            XmlDocument loaded = Encrypt(session, new KeyInfoEncryptedKey(outer));

            EncryptedXml encryptedXml = new EncryptedXml(loaded);
            encryptedXml.AddKeyNameMapping("recipient", recipient);
            encryptedXml.DecryptDocument();
            Assert.Equal(Plain, loaded.OuterXml);
        }

        [Theory]
        [InlineData("2001")]
        [InlineData("2012_256")]
        [InlineData("2012_512")]
        public void EncryptKeyAndDecryptKeyWorkOnTheirOwn(string kind)
        {
            // dynamic makes the EncryptKey and DecryptKey overloads resolve at run time from the
            // concrete GOST key class that NewKey returns for kind.
            dynamic recipient = CryptographyTests.NewKey(kind);
            using Gost28147 session = Gost28147.Create();
            byte[] data = CpEncryptedXml.EncryptKey(session, recipient);
            SymmetricAlgorithm decrypted = CpEncryptedXml.DecryptKey(data, recipient, CpEncryptedXml.XmlEncGost28147Url);
            Assert.Equal(session.Key, decrypted.Key);

            using Gost28147 kek = Gost28147.Create();
            byte[] wrapped = CpEncryptedXml.EncryptKey(session, kek, GostKeyWrapMethod.CryptoProKeyWrap);
            Assert.Equal(session.Key, CpEncryptedXml.DecryptKey(wrapped, kek, CpEncryptedXml.XmlEncGost28147Url, CpEncryptedXml.XmlEncGostCryptoProKeyWrapUrl).Key);
            // Unwrapping with a different wrap method from the one used to wrap must fail with
            // CryptographicException.
            Assert.Throws<CryptographicException>(() => CpEncryptedXml.DecryptKey(wrapped, kek, CpEncryptedXml.XmlEncGost28147Url, CpEncryptedXml.XmlEncGostCryptoPro12KeyWrapUrl));
        }

        [Fact]
        public void RsaCertificateInStoreDecryptsGostData()
        {
            using RSA rsa = RSA.Create(2048);
            using X509Certificate2 certificate = new CertificateRequest("CN=RSA recipient " + Guid.NewGuid(), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            using Gost28147 session = Gost28147.Create();
            // The session key is encrypted with RSA OAEP (true selects OAEP), and KeyInfoX509Data
            // carries the certificate so the decryptor can find the matching private key.
            XmlDocument loaded = Encrypt(session, new KeyInfoEncryptedKey(Key(EncryptedXml.EncryptKey(session.Key, rsa, true),
                EncryptedXml.XmlEncRSAOAEPUrl, new KeyInfoX509Data(certificate))));

            // No key name mapping is added, so the key can only be found through the certificate
            // placed in the store.
            InStore(certificate, () => new EncryptedXml(loaded).DecryptDocument());
            Assert.Equal(Plain, loaded.OuterXml);
        }

        [Fact]
        public void RefusesDsaKeyAndShortCipherValue()
        {
            EncryptedXml encryptedXml = new EncryptedXml(XmlSignatureTests.Document());
            // A DSA key is refused as a name mapping as soon as it is added, before any decryption
            // is tried.
            Assert.Throws<CryptographicException>(() => encryptedXml.AddKeyNameMapping("dsa", DSA.Create()));

            EncryptedData shortData = new EncryptedData
            {
                EncryptionMethod = new EncryptionMethod(CpEncryptedXml.XmlEncGost28147Url),
                CipherData = new CipherData(new byte[4]),
            };
            // ThrowsAny accepts ArgumentException or any derived type for the four-byte cipher
            // value.
            Assert.ThrowsAny<ArgumentException>(() => encryptedXml.DecryptData(shortData, Gost28147.Create()));
        }
    }
}
