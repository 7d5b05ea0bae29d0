/*
 * Harmony prefix patches take over four EncryptedXml members so that XML encryption works with
 * GOST keys and the GOST 28147 cipher: GetDecryptionIV, GetDecryptionKey, AddKeyNameMapping, and
 * Encrypt(XmlElement, X509Certificate2). A prefix returns false when it has set __result itself,
 * which skips the EncryptedXml body, and returns true to let EncryptedXml handle inputs it does
 * not cover. On decryption, GetDecryptionKey finds an EncryptedKey and passes it to the static
 * DecryptEncryptedKey. That method walks the key's KeyInfo, recursing through retrieval methods
 * and nested keys, and ends in one of the DecryptKey overloads; encryption goes through
 * EncryptKey. Private EncryptedXml state (the key-name map, the document, the recipient, the
 * search depth counter) is reached through Harmony field injection or a dynamic reflection
 * wrapper.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml;

using HarmonyLib;

using CalveLix.Common.Reflection;

namespace CalveLix.Security.Cryptography.Xml.Detours {
    using EncryptedXml = System.Security.Cryptography.Xml.EncryptedXml;

    public partial class CpEncryptedXml {

        /// <summary>
        /// For the GOST 28147 URI, the IV is read from the front of the cipher value. For any other
        /// URI, or when no algorithm URI can be found, the prefix returns true and the EncryptedXml
        /// method computes the IV.
        /// </summary>
        [HarmonyPatch(typeof(EncryptedXml), "GetDecryptionIV")]
        private static class PatchGetDecryptionIV {

            public static Boolean Prefix(EncryptedData encryptedData, string symmetricAlgorithmUri, EncryptedXml __instance, ref Byte[] __result) {
                if (encryptedData == null) throw new ArgumentNullException(nameof(encryptedData));

                Int32 ivLength = 0;

                // A null URI is taken from EncryptedData.EncryptionMethod. If that is missing too,
                // nothing here can choose an IV length, so the decision is left to the
                // EncryptedXml method.
                if (symmetricAlgorithmUri == null) {
                    if (encryptedData.EncryptionMethod == null) {
                        return true;
                    } else {
                        symmetricAlgorithmUri = encryptedData.EncryptionMethod.KeyAlgorithm;
                    }
                }

                // Only the GOST 28147 URI gets a length. Example: XmlEncGost28147Url gives
                // ivLength 8 and the custom path; an AES URI hits default, returns true, and the
                // patched method runs unchanged.
                switch (symmetricAlgorithmUri) {
                case CpEncryptedXml.XmlEncGost28147Url:
                    ivLength = 8;
                    break;

                default:
                    return true;
                }

                Byte[] decryptionIV = new Byte[ivLength];
                // The cipher bytes come from EncryptedXml's private GetCipherValue (through
                // reflection), the same method EncryptedXml itself uses to read CipherData.
                Byte[] cipherValue = CpEncryptedXml.GetCipherValueTrue(__instance, encryptedData.CipherData);
                // The IV is the leading block of the cipher value. For a 40-byte cipher value,
                // bytes 0 to 7 become the IV. Buffer.BlockCopy throws ArgumentException when the
                // value holds fewer than 8 bytes.
                Buffer.BlockCopy(cipherValue, 0, decryptionIV, 0, decryptionIV.Length);

                __result = decryptionIV;
                return false;
            }
        }

        /// <summary>
        /// Locates the session key from the first recognised KeyInfo clause only (KeyInfoName,
        /// KeyInfoRetrievalMethod or KeyInfoEncryptedKey) and decrypts it, routing GOST algorithm
        /// URIs to DecryptEncryptedKey. Every path returns false or throws, so the EncryptedXml
        /// body of GetDecryptionKey never runs.
        /// </summary>
        [HarmonyPatch(typeof(EncryptedXml), "GetDecryptionKey")]
        private static class PatchGetDecryptionKey {

            /// <summary>
            /// Parameters with four leading underscores are Harmony-injected private fields of the
            /// EncryptedXml instance (_keyNameMapping, _document, _recipient). The dynamic wrapper
            /// from ToReflector is used further down to call the private GetIdElement.
            /// </summary>
            public static Boolean Prefix(EncryptedData encryptedData, String symmetricAlgorithmUri, Hashtable ____keyNameMapping, XmlDocument ____document, String ____recipient, EncryptedXml __instance, ref SymmetricAlgorithm __result) {
                dynamic _ = __instance.ToReflector();

                if (encryptedData == null) {
                    throw new ArgumentNullException(nameof(encryptedData));
                }
                if (encryptedData.KeyInfo == null) {
                    __result = null;
                    return false;   // 返回 null
                }

                // 标准 EncryptedXml.GetDecryptionKey 方法由于支持遍历所有解密密钥提示项，因此错误地使用了 do{} while 循环。
                //  但是由于解密密钥提示项之间是互斥的，不应该使用循环，强行解密其他解密密钥提示项的话应该引发异常。
                //  例如 KeyInfoX509Data 中可能有多个证书，只应验证第一个证书，而不是遍历所有证书。
                //  同理，KeyInfoName 只应验证第一个 KeyName，而不是所有 KeyName。
                //  同理，KeyInfoRetrievalMethod 也应该互斥。
                //  唯一可列举者似乎只有 KeyInfoEncryptedKey，但实际上此时只应列举一个 EncryptedKey，否则引发异常。
                //
                // 更改为使用 IEnumerator 遍历解密密钥提示项。
                IEnumerator keyInfoEnumerator = encryptedData.KeyInfo.GetEnumerator();
                // xmlEncryptedKey stays null unless one of the clauses below locates an
                // EncryptedKey. A name found in the key-name map returns at once instead.
                KeyInfoRetrievalMethod kiRetrievalMethod;
                KeyInfoName kiName;
                KeyInfoEncryptedKey kiEncKey;
                EncryptedKey xmlEncryptedKey = null;
                while (keyInfoEnumerator.MoveNext()) {
                    kiName = keyInfoEnumerator.Current as KeyInfoName;
                    // A name clause first consults the key-name map. Otherwise the document is
                    // scanned for an EncryptedKey that carries this name. Either way the loop
                    // stops after the first name clause, even when nothing matched.
                    if (kiName != null) {
                        // See if this key name is mapped to a specific symmetric algorithm
                        String keyName = kiName.Value;
                        if (____keyNameMapping[keyName] != null) {
                            // Only SymmetricAlgorithm entries can be returned here. A name mapped
                            // to an RSA or GOST 3410 key makes this cast throw
                            // InvalidCastException.
                            __result = (SymmetricAlgorithm)____keyNameMapping[keyName];
                            return false;
                        } else {
                            // else see if it's in the document somewhere
                            XmlNamespaceManager nsm = new XmlNamespaceManager(____document.NameTable);
                            nsm.AddNamespace("enc", EncryptedXml.XmlEncNamespaceUrl);
                            // The XPath searches the whole document for EncryptedKey elements in
                            // the XML Encryption namespace, bound to the "enc" prefix just above.
                            // The first match in document order that passes the test below wins.
                            XmlNodeList nl = ____document.SelectNodes("//enc:EncryptedKey", nsm);
                            if (nl != null) {
                                foreach (XmlNode node in nl) {
                                    XmlElement encryptedKeyElement = node as XmlElement;
                                    EncryptedKey ek = new EncryptedKey();
                                    ek.LoadXml(encryptedKeyElement);
                                    // A null recipient is compared as an empty string, so an
                                    // instance with no recipient set matches EncryptedKey elements
                                    // whose Recipient reads as empty.
                                    if (____recipient == null) {
                                        ____recipient = String.Empty;
                                    }
                                    // Both values must match. Example: KeyName "k1" with no
                                    // recipient set matches an EncryptedKey whose CarriedKeyName
                                    // is "k1" and whose Recipient is empty, but not one addressed
                                    // to another recipient.
                                    if (ek.CarriedKeyName == keyName && ek.Recipient == ____recipient) {
                                        xmlEncryptedKey = ek;
                                        break;
                                    }
                                }
                            }
                        }
                        // 标准 EncryptedXml.GetDecryptionKey 方法会顺便处理 X509Data，但不符合规范。
                        // 但是此处不必处理 X509Data，因为 KeyInfoX509Data 会实现为 KeyInfoProcessor。
                        break;   // 直接跳出循环
                    }

                    // The retrieval URI is reduced to an id by CpUtils.ExtractIdFromLocalUri. The
                    // element with that id is fetched through EncryptedXml's private GetIdElement
                    // and loaded as an EncryptedKey.
                    kiRetrievalMethod = keyInfoEnumerator.Current as KeyInfoRetrievalMethod;
                    if (kiRetrievalMethod != null) {
                        String idref = CpUtils.ExtractIdFromLocalUri(kiRetrievalMethod.Uri);

                        xmlEncryptedKey = new EncryptedKey();
                        xmlEncryptedKey.LoadXml(_.GetIdElement(____document, idref).OriginalObject);
                        break;
                    }

                    // collect encrypted keys
                    kiEncKey = keyInfoEnumerator.Current as KeyInfoEncryptedKey;
                    // An EncryptedKey embedded directly in KeyInfo is used as is.
                    if (kiEncKey != null) {
                        xmlEncryptedKey = kiEncKey.EncryptedKey;
                        break;
                    }
                }
                // The data's algorithm URI decides how the found EncryptedKey is turned into a
                // usable key. When the caller passed no URI, it must come from
                // EncryptedData.EncryptionMethod.
                if (xmlEncryptedKey != null) {
                    // Figure out the encryption algorithm if necessary
                    if (symmetricAlgorithmUri == null) {
                        if (encryptedData.EncryptionMethod == null) throw new CryptographicException(CPSR.GetString("Cryptography_Xml_MissingAlgorithm"));
                        symmetricAlgorithmUri = encryptedData.EncryptionMethod.KeyAlgorithm;
                    }

                    SymmetricAlgorithm symmetricAlgorithm;

                    // The three GOST key-transport URIs and the GOST 28147 cipher URI go to
                    // DecryptEncryptedKey, which returns a ready SymmetricAlgorithm. Example: data
                    // made by the Encrypt patch carries XmlEncGost28147Url and takes this branch;
                    // an AES-256 URI takes the else branch.
                    if (symmetricAlgorithmUri == CpEncryptedXml.XmlEncGostKeyTransportUrl
                        || symmetricAlgorithmUri == CpEncryptedXml.XmlEncGost2012_256KeyTransportUrl
                        || symmetricAlgorithmUri == CpEncryptedXml.XmlEncGost2012_512KeyTransportUrl
                        || symmetricAlgorithmUri == CpEncryptedXml.XmlEncGost28147Url) {
                        symmetricAlgorithm = CpEncryptedXml.DecryptEncryptedKey(__instance, xmlEncryptedKey, symmetricAlgorithmUri);
                    } else {
                        // Figure out what key it is
                        Byte[] key = __instance.DecryptEncryptedKey(xmlEncryptedKey);
                        if (key == null) throw new CryptographicException(CPSR.GetString("Cryptography_Xml_MissingDecryptionKey"));

                        // CreateFromName yields null for a URI it cannot map, and that case is
                        // reported as a missing algorithm.
                        symmetricAlgorithm = CpCryptoHelpers.CreateFromName<SymmetricAlgorithm>(symmetricAlgorithmUri);
                        if (symmetricAlgorithm != null) {
                            symmetricAlgorithm.Key = key;
                        } else {
                            throw new CryptographicException(CPSR.GetString("Cryptography_Xml_MissingAlgorithm"));
                        }
                    }
                    __result = symmetricAlgorithm;
                    return false;   // 返回对称密钥算法实例
                }

                __result = null;   // 返回 null，因为既没有已知名称的密钥，也没有未知名称的密钥
                return false;
            }
        }

        /// <summary>
        /// Widens the accepted key types so that GOST 3410, 3410-2012-256 and 3410-2012-512 keys
        /// can be mapped alongside SymmetricAlgorithm and RSA. Returning false keeps EncryptedXml's
        /// own type check from rejecting them. Hashtable.Add throws ArgumentException when the key
        /// name is already mapped.
        /// </summary>
        [HarmonyPatch(typeof(EncryptedXml), "AddKeyNameMapping")]
        private static class PatchAddKeyNameMapping {

            public static Boolean Prefix(String keyName, Object keyObject, Hashtable ____keyNameMapping) {
                if (keyName == null) throw new ArgumentNullException(nameof(keyName));
                if (keyObject == null) throw new ArgumentNullException(nameof(keyObject));
                if (!(keyObject is SymmetricAlgorithm)
                    && !(keyObject is RSA)
                    && !(keyObject is Gost3410)
                    && !(keyObject is Gost3410_2012_256)
                    && !(keyObject is Gost3410_2012_512)
                    ) throw new CryptographicException(CPSR.GetString("Cryptography_Xml_NotSupportedCryptographicTransform"));

                ____keyNameMapping.Add(keyName, keyObject);
                return false;
            }
        }

        /// <summary>
        /// Handles only certificates whose public-key OID is one of the three listed values; any
        /// other certificate falls through to EncryptedXml. It builds an EncryptedData for the
        /// whole element under GOST 28147, with a fresh session key transported in an EncryptedKey
        /// that names the certificate.
        /// </summary>
        [HarmonyPatch(typeof(EncryptedXml), "Encrypt")]
        [HarmonyPatch(new Type[] { typeof(XmlElement), typeof(X509Certificate2) })]
        private static class PatchEncrypt {

            public static Boolean Prefix(XmlElement inputElement, X509Certificate2 certificate, EncryptedXml __instance, ref EncryptedData __result) {
                if (inputElement == null) throw new ArgumentNullException(nameof(inputElement));
                if (certificate == null) throw new ArgumentNullException(nameof(certificate));

                // The OID strings are compared ordinally, ignoring case. A certificate that fails
                // all three comparisons returns true, so the EncryptedXml Encrypt runs.
                if (!"1.2.643.2.2.19".Equals(certificate.PublicKey.Oid.Value, StringComparison.OrdinalIgnoreCase)
                    && !"1.2.643.7.1.1.1.1".Equals(certificate.PublicKey.Oid.Value, StringComparison.OrdinalIgnoreCase)
                    && !"1.2.643.7.1.1.1.2".Equals(certificate.PublicKey.Oid.Value, StringComparison.OrdinalIgnoreCase)
                    ) {
                    return true;   // 不支持的公钥证书，交由下级方法处理。
                }

                EncryptedData ed = new EncryptedData();
                ed.Type = EncryptedXml.XmlEncElementUrl;
                ed.EncryptionMethod = new System.Security.Cryptography.Xml.EncryptionMethod(CpEncryptedXml.XmlEncGost28147Url);
                EncryptedKey ek = new EncryptedKey();
                KeyInfoX509Data x509 = new KeyInfoX509Data(certificate);
                ek.KeyInfo.AddClause(x509);

                // Create a new random symmetric key to encrypt the data with
                Gost28147 sessionKey = Gost28147.Create();

                // The public key's runtime type selects both the EncryptKey overload and the
                // key-transport URI recorded on the EncryptedKey, so the transport method is
                // written next to the wrapped key.
                AsymmetricAlgorithm publicKey = CpUtils.GetAnyPublicKey(certificate);

                if (publicKey is Gost3410) {
                    ek.CipherData.CipherValue = CpEncryptedXml.EncryptKey(sessionKey, publicKey as Gost3410);
                    ek.EncryptionMethod = new System.Security.Cryptography.Xml.EncryptionMethod(CpEncryptedXml.XmlEncGostKeyTransportUrl);
                } else if (publicKey is Gost3410_2012_256) {
                    ek.CipherData.CipherValue = CpEncryptedXml.EncryptKey(sessionKey, publicKey as Gost3410_2012_256);
                    ek.EncryptionMethod = new System.Security.Cryptography.Xml.EncryptionMethod(CpEncryptedXml.XmlEncGost2012_256KeyTransportUrl);
                } else if (publicKey is Gost3410_2012_512) {
                    ek.CipherData.CipherValue = CpEncryptedXml.EncryptKey(sessionKey, publicKey as Gost3410_2012_512);
                    ek.EncryptionMethod = new System.Security.Cryptography.Xml.EncryptionMethod(CpEncryptedXml.XmlEncGost2012_512KeyTransportUrl);
                } else {
                    // This is reached when the OID passed the check above but
                    // CpUtils.GetAnyPublicKey did not return one of the three GOST 3410 key types.
                    throw new NotSupportedException(CPSR.GetString("NotSupported_KeyAlgorithm"));
                }

                // The EncryptedKey is nested into the data's KeyInfo as a KeyInfoEncryptedKey.
                // That is the clause the GetDecryptionKey patch picks up on decryption.
                KeyInfoEncryptedKey kek = new KeyInfoEncryptedKey(ek);
                ed.KeyInfo.AddClause(kek);

                // Passing false encrypts the whole element rather than only its content, in line
                // with Type being set to XmlEncElementUrl above.
                ed.CipherData.CipherValue = __instance.EncryptData(inputElement, sessionKey, false);
                __result = ed;
                return false;
            }
        }
    }

    /// <summary>
    /// 声明 InternalSyncObject、GetCipherValueMethod 和 GetCipherValueTrue() 属性方法。
    /// 用于调用私有的 EncryptedXml.GetCipherValue() 方法。
    /// </summary>
    public partial class CpEncryptedXml {

        /// <summary>对象锁。用于访问静态变量。</summary>
        static Object InternalSyncObject {
            // CompareExchange installs the new object only if the field is still null. If two
            // threads race, both return the same winning object and the other candidate is
            // dropped.
            get {
                if (internalSyncObject_ == null) {
                    Object o = new Object();
                    Interlocked.CompareExchange(ref internalSyncObject_, o, null);   // Thread safe.
                }
                return internalSyncObject_;
            }
        }
        /// <summary>对象锁。用于访问静态变量。</summary>
        static Object internalSyncObject_;

        /// <summary>获取 <see cref="EncryptedXml.GetCipherValue(CipherData)"/> 方法的 <see cref="MethodInfo"/> 信息</summary>
        static MethodInfo GetCipherValueMethod {
            // Double-checked locking caches the MethodInfo once. If reflection finds no such
            // method, nothing is cached and every later access retries the lookup and throws
            // again.
            get {
                if (getCipherValue_ == null) {
                    lock (InternalSyncObject) {
                        if (getCipherValue_ == null) {
                            // GetMethod by name alone throws AmbiguousMatchException if
                            // EncryptedXml ever has more than one non-public instance method with
                            // this name.
                            getCipherValue_ = typeof(EncryptedXml).GetMethod("GetCipherValue", BindingFlags.Instance | BindingFlags.NonPublic);
                            Thread.MemoryBarrier();
                        }
                        if (getCipherValue_ == null) {
                            throw new Exception("SourceFunctionNotFoundException: [" + typeof(EncryptedXml).FullName + ".GetCipherValue(CipherData)]");
                        }
                    }
                }
                return getCipherValue_;
            }
        }
        /// <summary>缓存的 GetCipherValue 方法信息。</summary>
        static MethodInfo getCipherValue_;

        /// <summary>
        /// 获取密文数据的实际密文值。
        /// 通过反射调用 <see cref="EncryptedXml.GetCipherValue(CipherData)"/> 方法。
        /// </summary>
        /// <param name="obj">调用对象。</param>
        /// <param name="cipherData">密文。</param>
        /// <returns>
        /// 密文值字节。
        /// </returns>
        static Byte[] GetCipherValueTrue(Object obj, CipherData cipherData) {
            // Exceptions thrown inside GetCipherValue reach the caller wrapped in
            // TargetInvocationException, as with any MethodInfo.Invoke.
            return (Byte[])GetCipherValueMethod.Invoke(obj, new Object[] { cipherData });
        }
    }

    public partial class CpEncryptedXml {

        /// <summary>
        /// These URIs are written into EncryptionMethod elements. They are matched by exact ordinal
        /// string comparison in GetDecryptionIV, GetDecryptionKey and DecryptKey, so any change in
        /// case or spelling breaks recognition.
        /// </summary>
        public const String XmlEncGost28147Url = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147";
        public const String XmlEncGostKeyTransportUrl = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001";
        public const String XmlEncGost2012_256KeyTransportUrl = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256";
        public const String XmlEncGost2012_512KeyTransportUrl = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-512";
        /// <summary>
        /// The three key-wrap URIs select the GostKeyWrapMethod used by the DecryptKey overload
        /// that takes a SymmetricAlgorithm.
        /// </summary>
        public const String XmlEncGostCryptoProKeyWrapUrl = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:kw-cp";
        public const String XmlEncGostCryptoPro12KeyWrapUrl = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:kw-cp12";
        public const String XmlEncGost28147KeyWrapUrl = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:kw-gost";

        /// <summary>
        /// 实现类似 <see cref="EncryptedXml.DecryptEncryptedKey(EncryptedKey)"/> 方法的功能。
        /// 原方法无法兼容 SymmetricAlgorithm 参数，已经被大量重写覆盖，为了方便使用，单独封装到本方法。
        /// </summary>
        /// <remarks>源方法处理 EncryptedKey.KeyInfo 属性时，虽然正确地实现了解密密钥提示项的优先级，
        /// 但是还是引发了错误的重复遍历行为，导致循环多次重复调用遍历解密密钥提示项 enum.MoveNext() 方法，
        /// 未达到异常报错的逻辑行为，只能手动判断错误行为后才报错。
        /// 源方法实现的解密密钥提示项优先级规则是：
        /// 1. KeyInfo.EncryptedKey property (弃：递归处理类型的密钥无需产生额外开销，只会增加代码行数)
        /// 2. KeyInfo.RetrievalMethod property (弃：仍然处理 X509Data，但是不符合规范)
        /// 3. (KeyInfoName.Value and) KeyInfo.KeyInfoX509Data property (弃：只能找到密钥，找不到算法，毫无用途)
        /// 4. KeyInfo.KeyInfoEncryptedKey property (点：直接等于 1. 的实现)
        /// </remarks>
        /// <param name="encryptedKey">指示加密密钥提示项的 <see cref="EncryptedKey"/> 对象。</param>
        /// <param name="symmetricAlgorithmUri">要创建的对称密钥算法类型的 URI 指示符。该值可以为 null。</param>
        /// <returns>实现解密密钥的 <see cref="SymmetricAlgorithm"/> 类型的字段。</returns>
        internal static SymmetricAlgorithm DecryptEncryptedKey(EncryptedXml __instance, EncryptedKey encryptedKey, String symmetricAlgorithmUri) {
            // Walks encryptedKey.KeyInfo in order. A name clause or an X509Data clause ends the
            // walk whether or not it yields a key, and a retrieval method always returns its
            // recursive result. A nested encrypted key lets the walk continue only when it yields
            // null. When no clause produces a key, null is returned.
            if (encryptedKey == null) throw new ArgumentNullException(nameof(encryptedKey));
            // Without KeyInfo there is nothing to decrypt with. Null goes back to the
            // GetDecryptionKey patch, which returns it as the decryption key.
            if (encryptedKey.KeyInfo == null) return null;

            // The dynamic wrapper is used to reach EncryptedXml's private _keyNameMapping,
            // _document, _xmlDsigSearchDepthCounter, GetIdElement and IsOverXmlDsigRecursionLimit.
            // OriginalObject is read to take the plain value out of each wrapped result.
            dynamic _ = __instance.ToReflector();

            foreach (KeyInfoClause clause in encryptedKey.KeyInfo) {
                // KeyInfoName 类型的解密密钥提示项用于描述**解密后的结果文档存放的密钥**，而不是用于**解密文档的密钥**。
                // 解密文档的密钥的名称放在解密后的元素消息文档中，也属于解密后的 EncryptData 对象的成员， 
                //   而不在解密前的 EncryptedData 对象的成员中。
                // 因此以下逻辑存在错误。
                KeyInfoName kiName = clause as KeyInfoName;
                if (kiName != null) {
                    String keyName = kiName.Value;
                    // The Hashtable indexer gives null for a name that was never mapped. Such a
                    // name, or one mapped to an unsupported type, falls through to the break below
                    // with no result.
                    Object keyObject = _._keyNameMapping.OriginalObject[keyName];
                    if (keyObject != null) {
                        if (encryptedKey.CipherData == null || encryptedKey.CipherData.CipherValue == null) {
                            throw new CryptographicException(CPSR.GetString("Cryptography_Xml_MissingAlgorithm"));
                        }
                        // A symmetric key-encryption key unwraps this CipherValue. The wrap method
                        // is chosen from encryptedKey.EncryptionMethod.KeyAlgorithm.
                        if (keyObject is SymmetricAlgorithm) {
                            return DecryptKey(encryptedKey.CipherData.CipherValue, (SymmetricAlgorithm)keyObject, symmetricAlgorithmUri, encryptedKey.EncryptionMethod.KeyAlgorithm);
                        }
                        RSA rsaKey = keyObject as RSA;
                        if (rsaKey != null) {
                            // OAEP is used only when the key's EncryptionMethod is exactly
                            // XmlEncRSAOAEPUrl. Any other or missing method makes
                            // EncryptedXml.DecryptKey use PKCS#1 v1.5 padding.
                            Boolean fOAEP = (encryptedKey.EncryptionMethod != null && encryptedKey.EncryptionMethod.KeyAlgorithm == EncryptedXml.XmlEncRSAOAEPUrl);
                            return DecryptKey(encryptedKey.CipherData.CipherValue, rsaKey, fOAEP, symmetricAlgorithmUri);
                        }
                        Gost3410 gostKey = keyObject as Gost3410;
                        if (gostKey != null) {
                            return DecryptKey(encryptedKey.CipherData.CipherValue, gostKey, symmetricAlgorithmUri);
                        }
                        Gost3410_2012_256 gost2012Key_256 = keyObject as Gost3410_2012_256;
                        if (gost2012Key_256 != null) {
                            return DecryptKey(encryptedKey.CipherData.CipherValue, gost2012Key_256, symmetricAlgorithmUri);
                        }
                        Gost3410_2012_512 gost2012Key_512 = keyObject as Gost3410_2012_512;
                        if (gost2012Key_512 != null) {
                            return DecryptKey(encryptedKey.CipherData.CipherValue, gost2012Key_512, symmetricAlgorithmUri);
                        }
                    }
                    // The first name clause settles the search. Later clauses are not tried even
                    // if this one found nothing.
                    break;
                }

                KeyInfoX509Data kiData = clause as KeyInfoX509Data;
                if (kiData != null) {
                    // collect the certificates that are in the bag
                    X509Certificate2Collection certificateCollection = CpUtils.BuildBagOfCerts(kiData, (int)CpCertUsageType.Decryption);
                    foreach (X509Certificate2 certificate in certificateCollection) {
                        // The using block disposes each PrivateKey object when leaving, including
                        // right after one of the returns below.
                        using (AsymmetricAlgorithm key = certificate.PrivateKey) {
                            if (key != null) {
                                if (encryptedKey.CipherData == null || encryptedKey.CipherData.CipherValue == null) {
                                    throw new CryptographicException(CPSR.GetString("Cryptography_Xml_MissingAlgorithm"));
                                }
                                RSA rsaKey = key as RSA;
                                if (rsaKey != null) {
                                    Boolean fOAEP = (encryptedKey.EncryptionMethod != null && encryptedKey.EncryptionMethod.KeyAlgorithm == EncryptedXml.XmlEncRSAOAEPUrl);
                                    return DecryptKey(encryptedKey.CipherData.CipherValue, rsaKey, fOAEP, symmetricAlgorithmUri);
                                } else {
                                    Gost3410 gostKey = key as Gost3410;
                                    if (gostKey != null) {
                                        return DecryptKey(encryptedKey.CipherData.CipherValue, gostKey, symmetricAlgorithmUri);
                                    }
                                    Gost3410_2012_256 gost2012Key_256 = key as Gost3410_2012_256;
                                    if (gost2012Key_256 != null) {
                                        return DecryptKey(encryptedKey.CipherData.CipherValue, gost2012Key_256, symmetricAlgorithmUri);
                                    }
                                    Gost3410_2012_512 gost2012Key_512 = key as Gost3410_2012_512;
                                    if (gost2012Key_512 != null) {
                                        return DecryptKey(encryptedKey.CipherData.CipherValue, gost2012Key_512, symmetricAlgorithmUri);
                                    }
                                }
                            }
                        }
                    }

                    // After an X509Data clause, later clauses are not examined even when no
                    // certificate had a usable private key.
                    break;
                }

                KeyInfoRetrievalMethod kiRetrievalMethod = clause as KeyInfoRetrievalMethod;
                if (kiRetrievalMethod != null) {
                    String idref = CpUtils.ExtractIdFromLocalUri(kiRetrievalMethod.Uri);
                    EncryptedKey ek = new EncryptedKey();
                    ek.LoadXml(_.GetIdElement(_._document.OriginalObject, idref).OriginalObject);
                    try {
                        // The shared depth counter is raised before the limit check and lowered in
                        // finally, so it stays balanced whether the recursion returns, yields null
                        // or throws. A retrieval chain that points back to itself raises it until
                        // the limit check throws CryptoSignedXmlRecursionException.
                        _._xmlDsigSearchDepthCounter = _._xmlDsigSearchDepthCounter.OriginalObject + 1;
                        if (_.IsOverXmlDsigRecursionLimit().OriginalObject) {
                            throw new CryptoSignedXmlRecursionException();
                        }
                        // The recursive result is returned as is, even when null, so clauses after
                        // a retrieval method are never reached.
                        return DecryptEncryptedKey(__instance, ek, symmetricAlgorithmUri);
                    } finally {
                        _._xmlDsigSearchDepthCounter = _._xmlDsigSearchDepthCounter.OriginalObject - 1;
                    }
                }

                KeyInfoEncryptedKey kiEncKey = clause as KeyInfoEncryptedKey;
                // The nested key is decrypted recursively to obtain a key-encryption key, which
                // then unwraps this key's own CipherValue. Example: data key wrapped under a GOST
                // 28147 key that is itself transported under a GOST 3410 key. A null inner result
                // moves on to the next clause.
                if (kiEncKey != null) {
                    EncryptedKey ek = kiEncKey.EncryptedKey;
                    SymmetricAlgorithm symmetricAlgorithm = DecryptEncryptedKey(__instance, ek, symmetricAlgorithmUri);
                    if (symmetricAlgorithm != null) {
                        if (encryptedKey.CipherData == null || encryptedKey.CipherData.CipherValue == null) {
                            throw new CryptographicException(CPSR.GetString("Cryptography_Xml_MissingAlgorithm"));
                        }
                        return DecryptKey(encryptedKey.CipherData.CipherValue, symmetricAlgorithm, symmetricAlgorithmUri, encryptedKey.EncryptionMethod.KeyAlgorithm);
                    }
                }
            }

            return null;
        }
    }

    public partial class CpEncryptedXml {
        /// <summary>
        /// 加密对称密钥算法 (<see cref="SymmetricAlgorithm"/>) 对象。
        /// 用于[CMS 信封加密数据]或[XML 加密元素文档]使用的密钥进行加密。
        /// </summary>
        /// <param name="simm">待加密密钥（算法）。</param>
        /// <param name="gost">使用产生[密钥交换密钥]的方式创建的公钥证书。</param>
        /// <returns>加密后的密钥交换数据。</returns>
        public static Byte[] EncryptKey(Gost28147 simm, Gost3410 gost) {
            // The formatter built on the recipient's public key produces the key-exchange blob for
            // simm. Two-argument overloads always use the same fixed GostKeyWrapMethod value,
            // while the three-argument overloads let the caller choose.
            if (simm == null) {
                throw new ArgumentNullException("keyData");
            }
            if (gost == null) {
                throw new ArgumentNullException("gost");
            }
            GostKeyExchangeFormatter formatter = new GostKeyExchangeFormatter(gost);
            return formatter.CreateKeyExchangeData(simm, GostKeyWrapMethod.CryptoProKeyWrap);
        }

        /// <summary>
        /// 加密对称密钥算法 (<see cref="SymmetricAlgorithm"/>) 对象。
        /// 用于[CMS 信封加密数据]或[XML 加密元素文档]使用的密钥进行加密。
        /// </summary>
        /// <param name="simm">待加密密钥（算法）。</param>
        /// <param name="gost">使用产生[密钥交换密钥]的方式创建的公钥证书。</param>
        /// <returns>加密后的密钥交换数据。</returns>
        public static Byte[] EncryptKey(Gost28147 simm, Gost3410_2012_256 gost) {
            if (simm == null) {
                throw new ArgumentNullException("keyData");
            }
            if (gost == null) {
                throw new ArgumentNullException("gost");
            }
            GostKeyExchangeFormatter formatter = new GostKeyExchangeFormatter(gost);
            return formatter.CreateKeyExchangeData(simm, GostKeyWrapMethod.CryptoProKeyWrap);
        }

        /// <summary>
        /// 加密对称密钥算法 (<see cref="SymmetricAlgorithm"/>) 对象。
        /// 用于[CMS 信封加密数据]或[XML 加密元素文档]使用的密钥进行加密。
        /// </summary>
        /// <param name="simm">待加密密钥（算法）。</param>
        /// <param name="gost">使用产生[密钥交换密钥]的方式创建的公钥证书。</param>
        /// <param name="wrapMethod">加密密钥交换算法。</param>
        /// <returns>加密后的密钥交换数据。</returns>
        public static Byte[] EncryptKey(Gost28147 simm, Gost3410_2012_256 gost, GostKeyWrapMethod wrapMethod) {
            // Same as the two-argument 2012-256 overload, except that the caller supplies the wrap
            // method. The matching wrap URI must then be recorded by the caller for decryption.
            if (simm == null) {
                throw new ArgumentNullException("keyData");
            }
            if (gost == null) {
                throw new ArgumentNullException("gost");
            }
            GostKeyExchangeFormatter formatter = new GostKeyExchangeFormatter(gost);
            return formatter.CreateKeyExchangeData(simm, wrapMethod);
        }

        /// <summary>
        /// 加密对称密钥算法 (<see cref="SymmetricAlgorithm"/>) 对象。
        /// 用于[CMS 信封加密数据]或[XML 加密元素文档]使用的密钥进行加密。
        /// </summary>
        /// <param name="simm">待加密密钥（算法）。</param>
        /// <param name="gost">使用产生[密钥交换密钥]的方式创建的公钥证书。</param>
        /// <returns>加密后的密钥交换数据。</returns>
        public static Byte[] EncryptKey(Gost28147 simm, Gost3410_2012_512 gost) {
            if (simm == null) {
                throw new ArgumentNullException("keyData");
            }
            if (gost == null) {
                throw new ArgumentNullException("gost");
            }
            GostKeyExchangeFormatter formatter = new GostKeyExchangeFormatter(gost);
            return formatter.CreateKeyExchangeData(simm, GostKeyWrapMethod.CryptoProKeyWrap);
        }

        /// <summary>
        /// 加密对称密钥算法 (<see cref="SymmetricAlgorithm"/>) 对象。
        /// 用于[CMS 信封加密数据]或[XML 加密元素文档]使用的密钥进行加密。
        /// </summary>
        /// <param name="simm">待加密密钥（算法）。</param>
        /// <param name="gost">使用产生[密钥交换密钥]的方式创建的公钥证书。</param>
        /// <param name="wrapMethod">加密密钥交换算法。</param>
        /// <returns>加密后的密钥交换数据。</returns>
        public static Byte[] EncryptKey(Gost28147 simm, Gost3410_2012_512 gost, GostKeyWrapMethod wrapMethod) {
            if (simm == null) {
                throw new ArgumentNullException("keyData");
            }
            if (gost == null) {
                throw new ArgumentNullException("gost");
            }
            GostKeyExchangeFormatter formatter = new GostKeyExchangeFormatter(gost);
            return formatter.CreateKeyExchangeData(simm, wrapMethod);
        }

        /// <summary>
        /// 加密对称密钥算法 (<see cref="SymmetricAlgorithm"/>) 对象。
        /// 用于[CMS 信封加密数据]或[XML 加密元素文档]使用的密钥进行加密。
        /// </summary>
        /// <param name="keyToEncrypt">待加密密钥。</param>
        /// <param name="exportingKey">[密钥-密钥-加密密钥]。作为加密密钥交换密钥使用的密钥。</param>
        /// <param name="method">使用的密钥包装方式。</param>
        /// <returns>加密后的密钥交换数据。</returns>
        public static Byte[] EncryptKey(SymmetricAlgorithm keyToEncrypt, Gost28147 exportingKey, GostKeyWrapMethod method) {
            // keyToEncrypt is cast to Gost28147, so any other SymmetricAlgorithm type throws
            // InvalidCastException here.
            if (keyToEncrypt == null) {
                throw new ArgumentNullException("keyToEncrypt");
            }
            if (exportingKey == null) {
                throw new ArgumentNullException("exportingKey");
            }
            return exportingKey.Wrap((Gost28147)keyToEncrypt, method);
        }

    }

    public partial class CpEncryptedXml {
        /// <summary>
        /// 解密对称密钥算法 (<see cref="SymmetricAlgorithm"/>) 对象。
        /// 所解密的对称密钥算法对象用于解密[CMS 信封加密数据]或[XML 加密元素文档]。
        /// </summary>
        /// <param name="keyData">密钥交换数据字节。</param>
        /// <param name="gost">使用产生[密钥交换密钥]的方式创建的公钥证书。</param>
        /// <param name="symmetricAlgorithmUri">密钥交换数据字节实际上存储的市对称密钥算法。</param>
        /// <exception cref="System.Security.Cryptography.CryptographicException">
        /// 提供的 symmetricAlgorithmUri 无效。
        /// </exception>
        public static SymmetricAlgorithm DecryptKey(Byte[] keyData, Gost3410 gost, String symmetricAlgorithmUri) {
            // The deformatter is built on the recipient's private GOST 3410 key.
            // DecryptKeyExchangeData rebuilds the transported symmetric key object directly from
            // the exchange blob.
            if (keyData == null) throw new ArgumentNullException(nameof(keyData));
            if (gost == null) throw new ArgumentNullException(nameof(gost));

            GostKeyExchangeDeformatter dfm = new GostKeyExchangeDeformatter(gost);
            return dfm.DecryptKeyExchangeData(keyData);
        }

        /// <summary>
        /// 解密对称密钥算法 (<see cref="SymmetricAlgorithm"/>) 对象。
        /// 所解密的对称密钥算法对象用于解密[CMS 信封加密数据]或[XML 加密元素文档]。
        /// </summary>
        /// <param name="keyData">密钥交换数据字节。</param>
        /// <param name="gost">使用产生[密钥交换密钥]的方式创建的公钥证书。</param>
        /// <param name="symmetricAlgorithmUri">密钥交换数据字节实际上存储的市对称密钥算法。</param>
        /// <exception cref="System.Security.Cryptography.CryptographicException">
        /// 提供的 symmetricAlgorithmUri 无效。
        /// </exception>
        public static SymmetricAlgorithm DecryptKey(Byte[] keyData, Gost3410_2012_256 gost, String symmetricAlgorithmUri) {
            if (keyData == null) throw new ArgumentNullException(nameof(keyData));
            if (gost == null) throw new ArgumentNullException(nameof(gost));

            GostKeyExchangeDeformatter dfm = new GostKeyExchangeDeformatter(gost);
            return dfm.DecryptKeyExchangeData(keyData);
        }

        /// <summary>
        /// 解密对称密钥算法 (<see cref="SymmetricAlgorithm"/>) 对象。
        /// 所解密的对称密钥算法对象用于解密[CMS 信封加密数据]或[XML 加密元素文档]。
        /// </summary>
        /// <param name="keyData">密钥交换数据字节。</param>
        /// <param name="gost">使用产生[密钥交换密钥]的方式创建的公钥证书。</param>
        /// <param name="symmetricAlgorithmUri">密钥交换数据字节实际上存储的市对称密钥算法。</param>
        /// <exception cref="System.Security.Cryptography.CryptographicException">
        /// 提供的 symmetricAlgorithmUri 无效。
        /// </exception>
        public static SymmetricAlgorithm DecryptKey(Byte[] keyData, Gost3410_2012_512 gost, String symmetricAlgorithmUri) {
            if (keyData == null) throw new ArgumentNullException(nameof(keyData));
            if (gost == null) throw new ArgumentNullException(nameof(gost));

            GostKeyExchangeDeformatter dfm = new GostKeyExchangeDeformatter(gost);
            return dfm.DecryptKeyExchangeData(keyData);
        }

        /// <summary>
        /// 解密对称密钥算法 (<see cref="SymmetricAlgorithm"/>) 对象。
        /// 所解密的对称密钥算法对象用于解密[CMS 信封加密数据]或[XML 加密元素文档]。
        /// </summary>
        /// <param name="keyData">密钥交换数据字节。</param>
        /// <param name="rsa">产生[密钥交换密钥]使用的公钥证书算法。</param>
        /// <param name="useOAEP"><paramref name="keyData"/> 数据字节是否使用 OEAP 方式打包。</param>
        /// <param name="symmetricAlgorithmUri">密钥交换数据字节实际上存储的市对称密钥算法。</param>
        /// <exception cref="System.Security.Cryptography.CryptographicException">
        /// 提供的 symmetricAlgorithmUri 无效。
        /// </exception>
        public static SymmetricAlgorithm DecryptKey(Byte[] keyData, RSA rsa, Boolean useOAEP, String symmetricAlgorithmUri) {
            // EncryptedXml.DecryptKey returns the raw key bytes. CryptoConfig then maps
            // symmetricAlgorithmUri to a new algorithm instance that receives those bytes.
            // Example: an AES-256 URI with a 32-byte unwrapped key gives an Aes object keyed with
            // those 32 bytes.
            Byte[] rgbKey = EncryptedXml.DecryptKey(keyData, rsa, useOAEP);
            if (rgbKey == null) {
                throw new CryptographicException(CPSR.GetString("Cryptography_Xml_MissingDecryptionKey"));
            }
            SymmetricAlgorithm symAlg = (SymmetricAlgorithm)CryptoConfig.CreateFromName(symmetricAlgorithmUri);
            symAlg.Key = rgbKey;
            return symAlg;
        }

        /// <summary>
        /// 解密对称密钥算法 (<see cref="SymmetricAlgorithm"/>) 对象。
        /// 所解密的对称密钥算法对象用于解密[CMS 信封加密数据]或[XML 加密元素文档]。
        /// </summary>
        /// <param name="keyData">密钥交换数据字节。</param>
        /// <param name="symmetricAlgorithm">用于解密密钥交换密钥数据的对称密钥算法。</param>
        /// <param name="symmetricAlgorithmUri">密钥交换数据字节实际上存储的市对称密钥算法。</param>
        /// <param name="encryptionKeyAlgorithm">加密密钥使用的密钥包装算法 URI。</param>
        /// <exception cref="System.Security.Cryptography.CryptographicException">
        /// 提供的 symmetricAlgorithmUri 无效。
        /// </exception>
        public static SymmetricAlgorithm DecryptKey(Byte[] keyData, SymmetricAlgorithm symmetricAlgorithm, String symmetricAlgorithmUri, String encryptionKeyAlgorithm) {
            // A GOST 28147 key-encryption key unwraps by the wrap URI, and any other wrap URI is
            // rejected as a missing algorithm. A non-GOST key-encryption key goes through
            // EncryptedXml.DecryptKey, whose bytes are then keyed into an algorithm created from
            // symmetricAlgorithmUri.
            Gost28147 gost28147Algorithm = symmetricAlgorithm as Gost28147;
            if (gost28147Algorithm != null) {
                if (encryptionKeyAlgorithm.Equals(CpEncryptedXml.XmlEncGostCryptoProKeyWrapUrl)) {
                    return gost28147Algorithm.Unwrap(keyData, GostKeyWrapMethod.CryptoProKeyWrap);
                } else if (encryptionKeyAlgorithm.Equals(CpEncryptedXml.XmlEncGostCryptoPro12KeyWrapUrl)) {
                    return gost28147Algorithm.Unwrap(keyData, GostKeyWrapMethod.CryptoPro12KeyWrap);
                } else if (encryptionKeyAlgorithm.Equals(CpEncryptedXml.XmlEncGost28147KeyWrapUrl)) {
                    return gost28147Algorithm.Unwrap(keyData, GostKeyWrapMethod.GostKeyWrap);
                } else {
                    throw new CryptographicException(CPSR.GetString("Cryptography_Xml_MissingAlgorithm"));
                }
            }
            // EncryptedXml.DecryptKey applies the XML Encryption key unwrap for TripleDES or AES
            // key-encryption keys to keyData.
            Byte[] rgbKey = EncryptedXml.DecryptKey(keyData, symmetricAlgorithm);
            if (rgbKey == null) throw new CryptographicException(CPSR.GetString("Cryptography_Xml_MissingDecryptionKey"));
            SymmetricAlgorithm symAlg = (SymmetricAlgorithm)CryptoConfig.CreateFromName(symmetricAlgorithmUri);
            symAlg.Key = rgbKey;
            return symAlg;
        }

    }

}
