using System.Xml;

namespace CalveLix.Security.Cryptography.Xml
{
    /// <summary>
    /// Thrown when RetrievalMethod chains pass the recursion limit of EncryptedXml.
    /// </summary>
    public class CryptoSignedXmlRecursionException : XmlException
    {
        public CryptoSignedXmlRecursionException() : base("The XML signature or encryption references nest too deeply.")
        {
        }
    }
}
