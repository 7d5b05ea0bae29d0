using System.Security.Cryptography;

namespace CalveLix.Security.Cryptography
{
    /// <summary>
    /// A GOST R 34.10-2012 (256 bits) key. The parameterless constructor makes a new key pair on parameter set 1.2.643.2.2.35.1.
    /// </summary>
    public class Gost3410_2012_256 : AsymmetricAlgorithm
    {
        internal readonly GostKey Core = new GostKey("1.2.643.7.1.1.1.1", "1.2.643.2.2.35.1", "1.2.643.7.1.1.2.2", 32);

        public Gost3410_2012_256()
        {
            KeySizeValue = 256;
        }

        public Gost3410Parameters ExportParameters(bool includePrivateParameters)
        {
            return Core.Export(includePrivateParameters);
        }

        public void ImportParameters(Gost3410Parameters parameters)
        {
            Core.Import(parameters);
        }
    }
}
