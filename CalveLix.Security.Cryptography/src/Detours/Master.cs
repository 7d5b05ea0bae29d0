using CalveLix.Security.Cryptography.Detours;

namespace CalveLix.Detours
{
    /// <summary>
    /// The start of the cryptography part: registers the GOST names with CryptoConfig.
    /// </summary>
    public static class Master
    {
        public static void Initialize()
        {
            CryptoConfigInitializer.InitOids();
            CryptoConfigInitializer.InitAlgorithms();
        }
    }
}
