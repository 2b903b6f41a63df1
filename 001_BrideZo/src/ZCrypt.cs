/*
 * Encrypts a string to bytes and back with AES, deriving a 256-bit key from the given key string
 * and using the same fixed initialization vector on every call. Both methods derive the key and IV
 * the same way, so Decrypt reverses Encrypt only when given the same key string. The text passes
 * through a StreamWriter or StreamReader layered over a CryptoStream and a MemoryStream.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Windows;

namespace BrideZo
{
    class ZCrypt
    {
        #region Private Variables

        private const string IV = "aksSd2f2Wa35j6sb";
        /// <summary>
        /// Divided by 8 to request 32 key bytes, which selects AES-256.
        /// </summary>
        private const int KEYSIZE = 256;

        #endregion Private Variables

        #region Public Static Functions

        public static byte[] Encrypt(string text, string key)
        {
            byte[] InitVec = Encoding.UTF8.GetBytes(IV);
            // With a null salt, the same key string always yields the same key bytes, which
            // Decrypt relies on to recreate the key.
            PasswordDeriveBytes KeyBytes = new PasswordDeriveBytes(key, null);
            byte[] KeyValue = KeyBytes.GetBytes(KEYSIZE / 8);
            byte[] encrypted;

            using (AesManaged algorithm = new AesManaged())
            {
                algorithm.Key = KeyValue;
                algorithm.IV = InitVec;

                ICryptoTransform encryptor = algorithm.CreateEncryptor();

                using (MemoryStream streamOut = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream(streamOut, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter streamWriter = new StreamWriter(cryptoStream))
                        {
                            streamWriter.Write(text);
                        }

                        // Read only after the writer's using block ends, because disposing the
                        // writer closes the CryptoStream and writes the final padded block;
                        // ToArray still works on the closed MemoryStream.
                        encrypted = streamOut.ToArray();
                    }
                }
            }

            return encrypted;
        }

        public static string Decrypt(byte[] text, string key)
        {
            byte[] InitVec = Encoding.UTF8.GetBytes(IV);
            PasswordDeriveBytes KeyBytes = new PasswordDeriveBytes(key, null);
            byte[] KeyValue = KeyBytes.GetBytes(KEYSIZE / 8);
            String decrypted = "";

            using (AesManaged algorithm = new AesManaged())
            {
                algorithm.Key = KeyValue;
                algorithm.IV = InitVec;

                ICryptoTransform decryptor = algorithm.CreateDecryptor();

                using (MemoryStream streamIn = new MemoryStream(text))
                {
                    using (CryptoStream cryptoStream = new CryptoStream(streamIn, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader streamReader = new StreamReader(cryptoStream))
                        {
                            // Nothing is caught here, so a failure such as a wrong key or
                            // corrupted bytes reaches the caller as an exception.
                            decrypted = streamReader.ReadToEnd();
                        }
                    }
                }
            }

            return decrypted;
        }

        #endregion Public Static Functions
        
    }
}
