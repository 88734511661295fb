/*
 * Encrypts a string with RSA by encoding it as UTF-16 bytes and encrypting those with the public
 * key blob. Decryption reverses the steps with the private key blob. The public Encrypt and
 * Decrypt only forward to the private workers, and each call builds its own provider.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace RsaCipher
{
    class RsaStringCipher
    {
        // Placeholder: CSP public key blob.
        private static Byte[] publicKeyBlob = { 0x00 };
        // Placeholder: CSP private key blob.
        private static Byte[] privateKeyBlob = { 0x00 };

        public static string Decrypt(Byte[] t)
        {
            return DecryptBytes(t);
        }
        public static Byte[] Encrypt(string t)
        {
            return EncryptString(t);
        }

        private static Byte[] EncryptString(string t)
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(512);
            rsa.ImportCspBlob(publicKeyBlob);
            Byte[] data = UnicodeEncoding.Unicode.GetBytes(t);
            // false selects PKCS#1 v1.5 padding instead of OAEP; DecryptBytes passes the same
            // flag, so the two stay compatible.
            return rsa.Encrypt(data, false);
        }

        private static string DecryptBytes(Byte[] t)
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(512);
            rsa.ImportCspBlob(privateKeyBlob);
            Byte[] data = rsa.Decrypt(t, false);
            // Decoding must use the same UTF-16 encoding as EncryptString, or the text comes back
            // garbled.
            return UnicodeEncoding.Unicode.GetString(data, 0, data.Length);
        }
    }
}
