/*
 * Encrypts and decrypts strings with AES under a key and IV held in the class, producing and
 * accepting Base64 text. Both methods turn null or empty input into an empty string.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BACKUP
{
    internal static class SimpleEncryptor
    {
        private const string AesKey = "YOUR_AES_KEY_PLACEHOLDER";
        private static byte[] AesIV = Encoding.UTF8.GetBytes("0123456789ABCDEF"); // 16 bytes

        public static string Encrypt(string plainText)
        {
            if (string.IsNullOrEmpty(plainText)) return "";
            // The key text is padded with spaces or cut to exactly 16 characters before UTF-8
            // encoding; Decrypt derives it the same way.
            byte[] keyBytes = Encoding.UTF8.GetBytes(AesKey.PadRight(16).Substring(0, 16));
            using Aes aes = Aes.Create();
            aes.Key = keyBytes;
            aes.IV = AesIV;
            ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
            using MemoryStream ms = new MemoryStream();
            using CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write);
            // Disposing the writer also disposes the CryptoStream, which writes the final padded
            // block; reading ms before that would miss it.
            using (StreamWriter sw = new StreamWriter(cs)) sw.Write(plainText);
            return Convert.ToBase64String(ms.ToArray());
        }

        public static string Decrypt(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText)) return "";
            byte[] keyBytes = Encoding.UTF8.GetBytes(AesKey.PadRight(16).Substring(0, 16));
            try
            {
                byte[] buffer = Convert.FromBase64String(cipherText);
                using Aes aes = Aes.Create();
                aes.Key = keyBytes;
                aes.IV = AesIV;
                ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
                using MemoryStream ms = new MemoryStream(buffer);
                using CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
                using StreamReader sr = new StreamReader(cs);
                return sr.ReadToEnd();
            }
            catch { return string.Empty; }
        }
    }
}
