/*
 * Hashes and encrypts object streams with an optional secret key. With no key, Hash is plain
 * SHA-256, and Encrypt and Decrypt wrap the stream in Rot26, which passes bytes through unchanged.
 * With a key, Hash is HMAC-SHA256, and the streams use AES-256 in CBC mode. The AES key is the
 * SHA-256 of the secret, and the IV is taken from the object's hex hash, so the same hash string
 * must be given to Encrypt and Decrypt.
 */
namespace Backup
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;

    public static class Crypto
    {
        /// <summary>
        /// Copies input to output byte for byte, with a block size of one.
        /// </summary>
        public class Rot26 : ICryptoTransform
        {
            public bool CanReuseTransform
            {
                get { return true; }
            }

            public bool CanTransformMultipleBlocks
            {
                get { return true; }
            }

            public int InputBlockSize
            {
                get { return 1; }
            }

            public int OutputBlockSize
            {
                get { return 1; }
            }

            public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
            {
                Array.Copy(inputBuffer, inputOffset, outputBuffer, outputOffset, inputCount);
                return inputCount;
            }

            public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
            {
                // Returns a copy of the last inputCount bytes starting at inputOffset.
                return inputBuffer.Skip(inputOffset).Take(inputCount).ToArray();
            }

            public void Dispose()
            {
            }
        }

        public static byte[] Hash(Stream stream, string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return SHA256.Create().ComputeHash(stream);
            }

            // The HMAC key is the 32-byte SHA-256 digest of the key's UTF-8 bytes.
            using (var hmac = new HMACSHA256(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(key))))
            {
                return hmac.ComputeHash(stream);
            }
        }

        public static CryptoStream Encrypt(Stream stream, string key, string hash)
        {
            if (string.IsNullOrEmpty(key))
            {
                return new CryptoStream(stream, new Rot26(), CryptoStreamMode.Write);
            }

            using (var algorithm = GetAlgorithm(key, hash))
            {
                return new CryptoStream(stream, algorithm.CreateEncryptor(), CryptoStreamMode.Write);
            }
        }

        public static CryptoStream Decrypt(Stream stream, string key, string hash)
        {
            if (string.IsNullOrEmpty(key))
            {
                return new CryptoStream(stream, new Rot26(), CryptoStreamMode.Read);
            }

            using (var algorithm = GetAlgorithm(key, hash))
            {
                return new CryptoStream(stream, algorithm.CreateDecryptor(), CryptoStreamMode.Read);
            }
        }

        private static SymmetricAlgorithm GetAlgorithm(string key, string hash)
        {
            var algorithm = Aes.Create();

            algorithm.KeySize = 256;
            // The hash is read as hex pairs, one byte per pair, and cut to one AES block (128 / 8
            // = 16 bytes). A 64-character hash gives 32 bytes, of which the first 16 are used.
            algorithm.IV = Enumerable
                .Range(0, hash.Length / 2)
                .Select(chunk => byte.Parse(hash.Substring(chunk * 2, 2), NumberStyles.HexNumber))
                .Take(algorithm.BlockSize / 8)
                .ToArray();

            // KeySize was set to 256 first, so KeySize / 8 keeps all 32 digest bytes.
            algorithm.Key = SHA256
                .Create()
                .ComputeHash(Encoding.UTF8.GetBytes(key))
                .Take(algorithm.KeySize / 8)
                .ToArray();

            algorithm.Mode = CipherMode.CBC;
            // Decrypt must use the same mode and padding as Encrypt, and here both come from this
            // one method.
            algorithm.Padding = PaddingMode.ISO10126;

            return algorithm;
        }
    }
}
