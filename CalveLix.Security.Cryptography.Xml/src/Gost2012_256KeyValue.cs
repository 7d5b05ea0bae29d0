/*
 * Reads and writes a KeyValue element for a GOST R 34.10-2012 256-bit public key. GetXml exports
 * only the public parameters of Key and passes them to GostKeyValueXml. LoadXml parses the element
 * and imports the result into Key, so Key then holds only that public key.
 */
using System.Security.Cryptography.Xml;
using System.Xml;

namespace CalveLix.Security.Cryptography.Xml
{
    /// <summary>
    /// The KeyValue clause of a GOST R 34.10-2012 (256 bits) public key.
    /// </summary>
    public class Gost2012_256KeyValue : KeyInfoClause
    {
        public Gost2012_256KeyValue() : this(new Gost3410_2012_256())
        {
        }

        public Gost2012_256KeyValue(Gost3410_2012_256 key)
        {
            Key = key;
        }

        public Gost3410_2012_256 Key { get; set; }

        public override XmlElement GetXml()
        {
            return GostKeyValueXml.GetXml(nameof(Gost2012_256KeyValue), Key.ExportParameters(false));
        }

        public override void LoadXml(XmlElement value)
        {
            Key.ImportParameters(GostKeyValueXml.LoadXml(value, nameof(Gost2012_256KeyValue)));
        }
    }
}
