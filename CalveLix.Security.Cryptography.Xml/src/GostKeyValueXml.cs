/*
 * Builds and parses the XML form of a GOST public key shared by the three KeyValue clauses. The
 * outer element is KeyValue in the XML-DSig namespace. Its single child, named by the caller, sits
 * in the cpxmlsec namespace and holds the public key parameter set, the digest parameter set and
 * the base64 public key.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace CalveLix.Security.Cryptography.Xml
{
    /// <summary>
    /// Writes and reads the GOST public key of a KeyValue clause:
    /// &lt;KeyValue&gt;&lt;{localName}&gt; with its parameter sets and the base64 key.
    /// </summary>
    internal static class GostKeyValueXml
    {
        internal const string Namespace = "urn:ietf:params:xml:ns:cpxmlsec";

        internal static XmlElement GetXml(string localName, Gost3410Parameters parameters)
        {
            XmlDocument document = new XmlDocument();
            XmlElement keyValue = document.CreateElement("KeyValue", SignedXml.XmlDsigNamespaceUrl);
            XmlElement gostKeyValue = (XmlElement)keyValue.AppendChild(document.CreateElement(localName, Namespace));
            gostKeyValue.AppendChild(document.CreateElement("PublicKeyParamSet", Namespace)).InnerText = parameters.PublicKeyParamSet;
            gostKeyValue.AppendChild(document.CreateElement("DigestParamSet", Namespace)).InnerText = parameters.DigestParamSet;
            gostKeyValue.AppendChild(document.CreateElement("PublicKey", Namespace)).InnerText = Convert.ToBase64String(parameters.PublicKey);
            return keyValue;
        }

        /// <summary>
        /// value must be the KeyValue element itself, not the GOST child; the indexer picks its
        /// first child element with this local name and namespace. PublicKeyParamSet and PublicKey
        /// are required, while DigestParamSet may be absent and then stays null. No encryption
        /// parameter set is read, so GostKey.Import keeps its current values for both. Malformed
        /// base64 makes Convert throw FormatException.
        /// </summary>
        internal static Gost3410Parameters LoadXml(XmlElement value, string localName)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            XmlElement gostKeyValue = value[localName, Namespace];
            if (gostKeyValue?["PublicKeyParamSet", Namespace] == null || gostKeyValue["PublicKey", Namespace] == null)
                throw new CryptographicException("The KeyValue holds no " + localName + ".");
            return new Gost3410Parameters
            {
                PublicKeyParamSet = gostKeyValue["PublicKeyParamSet", Namespace].InnerText,
                DigestParamSet = gostKeyValue["DigestParamSet", Namespace]?.InnerText,
                PublicKey = Convert.FromBase64String(gostKeyValue["PublicKey", Namespace].InnerText),
            };
        }
    }
}
