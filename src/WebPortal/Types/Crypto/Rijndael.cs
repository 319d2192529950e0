/*
 * Encrypts and decrypts strings with AES in its default CBC mode. The 256-bit key is derived from
 * the pass phrase by Rfc2898DeriveBytes with a fixed salt and 10000 iterations. Encrypt puts a
 * fresh random 16-byte IV in front of the cipher text and base64-encodes the result. Decrypt takes
 * the first 16 bytes back out as the IV.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace WebPortal.Types.Crypto
{
    /// <summary>AES (Rijndael, 128-bit blocks) in CBC mode with a key derived from a pass phrase; base64 of IV and cipher text.</summary>
    public static class Rijndael
    {
        static readonly byte[] Salt = Encoding.UTF8.GetBytes("WebPortal.Types.Crypto");

        static Aes Create(string key)
        {
            var aes = Aes.Create();
            using var derive = new Rfc2898DeriveBytes(key, Salt, 10000);
            aes.Key = derive.GetBytes(32);
            return aes;
        }

        public static string Encrypt(string plainText, string key)
        {
            using var aes = Create(key);
            aes.GenerateIV();
            using var encryptor = aes.CreateEncryptor();
            byte[] plain = Encoding.UTF8.GetBytes(plainText);
            // Example: 5 UTF-8 bytes pad to one 16-byte block, and with the 16-byte IV that makes
            // 32 bytes, or 44 base64 characters.
            return Convert.ToBase64String(aes.IV.Concat(encryptor.TransformFinalBlock(plain, 0, plain.Length)).ToArray());
        }

        public static string Decrypt(string cipherText, string key)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            using var aes = Create(key);
            aes.IV = data.Take(16).ToArray();
            using var decryptor = aes.CreateDecryptor();
            return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 16, data.Length - 16));
        }
    }
}
