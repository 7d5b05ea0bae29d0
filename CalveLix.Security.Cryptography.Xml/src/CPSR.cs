/*
 * Maps resource names to the English text of exception messages. GetString looks the name up in a
 * fixed dictionary. A name that is not in the dictionary comes back unchanged, so a missing entry
 * shows its key as the message instead of throwing.
 */
using System.Collections.Generic;

namespace CalveLix
{
    /// <summary>
    /// The messages of the exceptions this library throws, by name.
    /// </summary>
    internal static class CPSR
    {
        private static readonly Dictionary<string, string> Messages = new Dictionary<string, string>
        {
            ["Cryptography_Xml_InvalidReference"] = "Malformed reference element.",
            ["Cryptography_Xml_MissingAlgorithm"] = "Symmetric algorithm is not specified.",
            ["Cryptography_Xml_MissingDecryptionKey"] = "Unable to retrieve the decryption key.",
            ["Cryptography_Xml_NotSupportedCryptographicTransform"] = "The specified cryptographic transform is not supported.",
            ["NotSupported_KeyAlgorithm"] = "The certificate key algorithm is not supported.",
        };

        internal static string GetString(string name)
        {
            return Messages.TryGetValue(name, out string message) ? message : name;
        }
    }
}
