/*
 * Reads and writes a KeyValue element for a GOST R 34.10-2001 public key. GetXml exports only the
 * public parameters of Key through GostKeyValueXml. LoadXml imports the parsed parameters into
 * Key, so Key then holds only that public key.
 */
using System.Security.Cryptography.Xml;
using System.Xml;

namespace CalveLix.Security.Cryptography.Xml
{
    /// <summary>
    /// The KeyValue clause of a GOST R 34.10-2001 public key.
    /// </summary>
    public class GostKeyValue : KeyInfoClause
    {
        public GostKeyValue() : this(new Gost3410())
        {
        }

        public GostKeyValue(Gost3410 key)
        {
            Key = key;
        }

        public Gost3410 Key { get; set; }

        public override XmlElement GetXml()
        {
            return GostKeyValueXml.GetXml(nameof(GostKeyValue), Key.ExportParameters(false));
        }

        public override void LoadXml(XmlElement value)
        {
            Key.ImportParameters(GostKeyValueXml.LoadXml(value, nameof(GostKeyValue)));
        }
    }
}
