// Signs an XML file with a GOST R 34.10-2012 key, verifies the signed copy, then encrypts one
// element for the key's certificate and decrypts it again.
// Usage: dotnet run --project example -- <file.xml> <element id>
using System;
using System.Formats.Asn1;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using CalveLix.Detours;
using CalveLix.KeyContainers;
using CalveLix.Security.Cryptography;
using CalveLix.Security.Cryptography.Xml;
using CalveLix.Security.Cryptography.Xml.Detours;

// Works on three XmlDocument instances: a copy of the input is signed, the input itself is
// encrypted in place, and the encrypted file is read back from disk for decryption, so each check
// runs on what was written. Output files sit beside the input. One key serves signing, the
// certificate and decryption. Exit code 1 means bad arguments or an unknown id; 0 means the run
// finished, even when a check prints False.
if (args.Length != 2 || !File.Exists(args[0]))
{
    Console.Error.WriteLine(args.Length != 2 ? "usage: <file.xml> <element id>" : "no such file: " + args[0]);
    return 1;
}
XmlDocument document = Load(File.ReadAllText(args[0]));
// SignedXml is used here only for its id lookup; the same lookup finds the decrypted element at
// the end.
XmlElement element = new SignedXml(document).GetIdElement(document, args[1]);
if (element == null)
{
    Console.Error.WriteLine("no element with id " + args[1] + " in " + args[0]);
    return 1;
}
// Captured before encryption replaces the element, for the final comparison.
string original = element.OuterXml;
// For input data/a.xml this gives data/a, so the outputs are data/a.signed.xml and
// data/a.encrypted.xml.
string basePath = Path.ChangeExtension(args[0], null);

MasterXml.Initialize();
Gost3410_2012_256 key = new Gost3410_2012_256();
using X509Certificate2 certificate = Certificate(key);

// Sign the whole document with the key; KeyInfo carries the key's KeyValue.
XmlDocument signedDocument = Load(document.OuterXml);
SignedXml signedXml = new SignedXml(signedDocument) { SigningKey = key };
// An empty URI refers to the whole document, and the enveloped transform keeps the appended
// Signature element out of the digest.
Reference reference = new Reference("") { DigestMethod = CpSignedXml.XmlDsigGost3411_2012_256Url };
reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
signedXml.AddReference(reference);
signedXml.KeyInfo.AddClause(new Gost2012_256KeyValue(key));
signedXml.ComputeSignature();
// ImportNode brings the Signature element into signedDocument before it becomes the root's last
// child.
signedDocument.DocumentElement.AppendChild(signedDocument.ImportNode(signedXml.GetXml(), true));
File.WriteAllText(basePath + ".signed.xml", signedDocument.OuterXml);
Console.WriteLine("Signed copy: " + basePath + ".signed.xml");

XmlDocument signedCopy = Load(File.ReadAllText(basePath + ".signed.xml"));
SignedXml verifier = new SignedXml(signedCopy);
// No key is passed, so CheckSignature uses the KeyValue that KeyInfo carries.
verifier.LoadXml((XmlElement)signedCopy.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
Console.WriteLine("Signature valid: " + verifier.CheckSignature());

// Encrypt the element for the certificate.
EncryptedXml.ReplaceElement(element, new EncryptedXml().Encrypt(element, certificate), false);
// The encryption changed document, not signedDocument, so this copy has no signature.
File.WriteAllText(basePath + ".encrypted.xml", document.OuterXml);
Console.WriteLine("Encrypted copy: " + basePath + ".encrypted.xml");

// Decrypt: the certificate is found in CurrentUser My, its key through the key-container stand-in.
XmlDocument encryptedCopy = Load(File.ReadAllText(basePath + ".encrypted.xml"));
using X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
// ReadWrite is needed to add the certificate and later remove it.
store.Open(OpenFlags.ReadWrite);
store.Add(certificate);
try
{
    // Bind stores the private parameters under the certificate's thumbprint, so its PrivateKey
    // getter returns a GOST key during decryption.
    GostKeyContainers.Bind(certificate, key);
    new EncryptedXml(encryptedCopy).DecryptDocument();
}
finally
{
    // The certificate leaves the store even when decryption throws.
    store.Remove(certificate);
}
XmlElement restored = new SignedXml(encryptedCopy).GetIdElement(encryptedCopy, args[1]);
// Prints False when no element with the id exists after decryption, because restored is then null.
Console.WriteLine("Element restored: " + (restored?.OuterXml == original));
return 0;

static XmlDocument Load(string xml)
{
    XmlDocument document = new XmlDocument { PreserveWhitespace = true };
    document.LoadXml(xml);
    return document;
}

// A certificate for the GOST public key (RFC 4491 §2.3), issued by a throwaway RSA key.
static X509Certificate2 Certificate(Gost3410_2012_256 key)
{
    // Only public values are exported; the two parameter-set OIDs and the public key fill the
    // SubjectPublicKeyInfo.
    Gost3410Parameters p = key.ExportParameters(false);
    AsnWriter parameters = new AsnWriter(AsnEncodingRules.DER);
    using (parameters.PushSequence())
    {
        parameters.WriteObjectIdentifier(p.PublicKeyParamSet);
        parameters.WriteObjectIdentifier(p.DigestParamSet);
    }
    AsnWriter keyValue = new AsnWriter(AsnEncodingRules.DER);
    keyValue.WriteOctetString(p.PublicKey);
    PublicKey publicKey = new PublicKey(new Oid("1.2.643.7.1.1.1.1"), new AsnEncodedData(parameters.Encode()), new AsnEncodedData(keyValue.Encode()));
    using RSA issuer = RSA.Create(2048);
    // A new GUID in the subject makes each run's certificate distinct; it is valid for one day on
    // either side of now.
    return new CertificateRequest(new X500DistinguishedName("CN=Example GOST recipient " + Guid.NewGuid()), publicKey, HashAlgorithmName.SHA256).Create(
        new X500DistinguishedName("CN=Example issuer"), X509SignatureGenerator.CreateForRSA(issuer, RSASignaturePadding.Pkcs1),
        DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1), new byte[] { 1, 2, 3, 4 });
}
