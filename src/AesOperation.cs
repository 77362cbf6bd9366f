/*
 * Turns strings into Base64 AES ciphertext and back, using a key assigned inside each call and a
 * fixed 16-byte IV. EncryptString and DecryptString are the public entry points, and the protected
 * Encrypt and Decrypt do the work. Both build the key and IV the same way, so text encrypted here
 * can be decrypted here. The static key field is shared, but each call assigns it again before
 * reading it.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace EvreNia
{
    public class AesOperation
    {
        /// <summary>
        /// Shared by Encrypt and Decrypt, and reassigned at the start of each, so whatever value it
        /// holds between calls is never used.
        /// </summary>
        protected static string key;
        public static string EncryptString(string plainText)
        {
            return Encrypt(plainText);
        }

        protected static string Encrypt(string plainText)
        {
            // The key bytes are the UTF-8 encoding of key, and AES accepts only 16, 24 or 32 bytes,
            // so any other length throws.
            key = "REPLACE_WITH_KEY";
            // Decrypt builds an identical IV, and it must, because decryption only reverses
            // encryption when the key and IV both match.
            byte[] IV = new byte[16];
            byte[] array;

            using (Aes aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(key);
                aes.IV = IV;

                ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter streamWriter = new StreamWriter(cryptoStream))
                        {
                            streamWriter.Write(plainText);
                        }

                        // This is read after the StreamWriter's using block has ended. Disposing
                        // the writer flushes the CryptoStream, which writes the final padded
                        // block, so reading any earlier would miss the last block. ToArray still
                        // works after the chain has closed the MemoryStream.
                        array = memoryStream.ToArray();
                    }
                }
            }

            return Convert.ToBase64String(array);
        }

        public static string DecryptString(string cipherText)
        {

            try
            {
                // Any failure, such as bad Base64, a wrong key or bad padding, returns an empty
                // string. Callers therefore cannot tell a failed decryption from an empty
                // plaintext.
                return Decrypt(cipherText);
            }
            catch (Exception exp)
            {
                return "";

            }

        }


        protected static string Decrypt(string cipherText)
        {
            key = "REPLACE_WITH_KEY";
            byte[] IV = new byte[16];
            byte[] buffer = Convert.FromBase64String(cipherText);

            using (Aes aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(key);
                aes.IV = IV;
                ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

                using (MemoryStream memoryStream = new MemoryStream(buffer))
                {
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader streamReader = new StreamReader(cryptoStream))
                        {
                            // StreamReader detects UTF-8 by default, which matches the
                            // StreamWriter default used in Encrypt.
                            return streamReader.ReadToEnd();
                        }
                    }
                }
            }
        }
    }
}
