/*
 * Adapts a BouncyCastle buffered GOST 28147 cipher to ICryptoTransform. The constructor maps the
 * .NET mode and padding enums and initializes the cipher for one direction. TransformBlock streams
 * bytes through the cipher, and TransformFinalBlock flushes it. Zero padding has no BouncyCastle
 * object here, so it is applied by hand, on encryption only.
 */
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;

namespace CalveLix.Security.Cryptography
{
    /// <summary>
    /// Encrypts or decrypts with GOST 28147 in the mode and padding that SymmetricAlgorithm names.
    /// </summary>
    internal sealed class Gost28147CryptoTransform : ICryptoTransform
    {
        private readonly BufferedBlockCipher cipher;
        private readonly bool zeroPad;

        internal Gost28147CryptoTransform(bool encrypt, byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize)
        {
            Gost28147Engine engine = new Gost28147Engine();
            IBlockCipherMode blockMode;
            // Only CBC, ECB and CFB are mapped. CFB takes the feedback size in bits, which
            // Gost28147 sets to 64. Other modes throw.
            switch (mode)
            {
                case CipherMode.CBC: blockMode = new CbcBlockCipher(engine); break;
                case CipherMode.ECB: blockMode = new EcbBlockCipher(engine); break;
                case CipherMode.CFB: blockMode = new CfbBlockCipher(engine, feedbackSize); break;
                default: throw new CryptographicException("GOST 28147 does not support cipher mode " + mode + ".");
            }
            IBlockCipherPadding blockPadding = null;
            // PaddingMode.None and Zeros both leave blockPadding null, so the final call must end
            // on a whole block. For Zeros, the flag makes encryption pad by hand, and decryption
            // leaves the trailing zero bytes in the output.
            switch (padding)
            {
                case PaddingMode.PKCS7: blockPadding = new Pkcs7Padding(); break;
                case PaddingMode.ISO10126: blockPadding = new ISO10126d2Padding(); break;
                case PaddingMode.ANSIX923: blockPadding = new X923Padding(); break;
                case PaddingMode.Zeros: zeroPad = encrypt; break;
            }
            cipher = blockPadding == null ? new BufferedBlockCipher(blockMode) : new PaddedBufferedBlockCipher(blockMode, blockPadding);
            ICipherParameters parameters = Gost28147.Parameters(key);
            // ECB takes no IV; every other mode wraps the key parameters with the IV.
            cipher.Init(encrypt, mode == CipherMode.ECB ? parameters : new ParametersWithIV(parameters, iv));
        }

        public int InputBlockSize => cipher.GetBlockSize();

        public int OutputBlockSize => cipher.GetBlockSize();

        public bool CanTransformMultipleBlocks => true;

        public bool CanReuseTransform => true;

        public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            // The count returned can be less than inputCount, even zero, because the cipher keeps
            // back bytes it has not yet emitted until more input or the final call.
            return cipher.ProcessBytes(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
        }

        public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
        {
            // Example: 13 bytes with 8-byte blocks become a zero-filled 16-byte buffer (13 + 8 -
            // 5), which then goes once through the normal path.
            if (zeroPad && inputCount % InputBlockSize != 0)
            {
                byte[] padded = new byte[inputCount + InputBlockSize - inputCount % InputBlockSize];
                Buffer.BlockCopy(inputBuffer, inputOffset, padded, 0, inputCount);
                return TransformFinalBlock(padded, 0, padded.Length);
            }
            try
            {
                // GetOutputSize gives an upper bound. The array is trimmed to the bytes actually
                // written, which is shorter after removing PKCS7 padding on decryption.
                byte[] output = new byte[cipher.GetOutputSize(inputCount)];
                int length = cipher.ProcessBytes(inputBuffer, inputOffset, inputCount, output, 0);
                length += cipher.DoFinal(output, length);
                Array.Resize(ref output, length);
                return output;
            }
            catch (CryptoException e)
            {
                // BouncyCastle failures such as bad padding or an incomplete final block surface
                // as CryptographicException, the type .NET callers expect.
                throw new CryptographicException(e.Message, e);
            }
        }

        public void Dispose()
        {
        }
    }
}
