/*
 * Names the three key wrap algorithms a caller can choose between.
 */
namespace CalveLix.Security.Cryptography
{
    public enum GostKeyWrapMethod
    {
        GostKeyWrap,
        CryptoProKeyWrap,
        CryptoPro12KeyWrap
    }
}
