/*
 * Encrypts text with Triple DES under the class's static key and IV and returns the cipher bytes
 * as Base64.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace Encryption
{
    class TripleDesCipher
    {
        // Placeholder: key material.
        private static Byte[] key = { 0x00 };
        // Placeholder: initialisation vector.
        private static Byte[] iv = { 0x00 };

        public static string Encrypt(string t)
        {
            TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider();
            des.Key = key;
            des.IV = iv;
            Byte[] data = Encoding.UTF8.GetBytes(t);
            // The UTF-8 bytes are encrypted in one TransformFinalBlock call, so the provider's
            // default mode and padding apply.
            return Convert.ToBase64String(des.CreateEncryptor().TransformFinalBlock(data, 0, data.Length));
        }
    }
}
