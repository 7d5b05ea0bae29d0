/*
 * Holds GOST R 34.10 key parameters: parameter-set identifiers and raw key bytes.
 */
using System;

namespace CalveLix.Security.Cryptography
{
    [Serializable]
    public struct Gost3410Parameters
    {
        public String PublicKeyParamSet;
        public String DigestParamSet;
        public String EncryptionParamSet;
        public byte[] PublicKey;
        /// <summary>
        /// Dropped when serialized; deserializes null.
        /// </summary>
        [NonSerialized]
        public byte[] PrivateKey;
    }
}
