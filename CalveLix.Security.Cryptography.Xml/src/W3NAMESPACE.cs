/*
 * Holds the namespace URI reserved for xmlns declaration attributes.
 */
namespace CalveLix.Security.Cryptography.Xml
{
    internal static class W3NAMESPACE
    {
        public const string NAME = "http://www.w3.org/2000/xmlns/";
    }
}
