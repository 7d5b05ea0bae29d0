/*
 * Two certificate usages; CpSignedXml passes Verification as integer 0.
 */
#region

using System;

#endregion

namespace CalveLix.Security.Cryptography.Xml.Detours
{
    [Serializable]
    internal enum CpCertUsageType
    {
        Verification = 0,
        Decryption = 1
    }
}
