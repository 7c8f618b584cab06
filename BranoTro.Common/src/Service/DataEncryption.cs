/*
 * Encrypts and decrypts strings with AES, using a new random IV on every Encrypt call. Encrypt
 * emits Base64(IV) + "|" + Base64(ciphertext), and Decrypt splits on "|" to read that same format
 * back. Both turn the key string into the AES key with UTF-8. Setting Key throws unless the key
 * encodes to 16, 24 or 32 bytes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BranoTro.Common.Service
{
    public static class DataEncryption
    {
        public static string Encrypt(string data, string key)
        {
            using (Aes aesAlg = Aes.Create())
            {
                // The IV is fresh for each call, so encrypting the same data twice gives different
                // output. That is why the IV travels in front of the ciphertext.
                aesAlg.GenerateIV(); // generate a Random IV
                byte[] iv = aesAlg.IV;

                aesAlg.Key = Encoding.UTF8.GetBytes(key);
                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);
                using (var msEncrypt = new MemoryStream())
                {
                    // The writer and crypto stream must be disposed before msEncrypt.ToArray()
                    // runs, because disposal flushes the final padded block. ToArray still works
                    // on the now-closed MemoryStream.
                    using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    using (var swEncrypt = new StreamWriter(csEncrypt))
                    {
                        swEncrypt.Write(data);
                    }
                    return Convert.ToBase64String(iv) + "|" + Convert.ToBase64String(msEncrypt.ToArray()); // return Base64 encoded string
                }
            }
        }

        public static string Decrypt(string cipherText, string key)
        {
            var cipherTextParts = cipherText.Split('|');
            // Input with no "|" yields an empty string rather than an exception. Malformed Base64
            // in either part still throws from FromBase64String.
            if (cipherTextParts.Length < 2)
                return string.Empty;

            var iv = Convert.FromBase64String(cipherTextParts[0]);
            // Get the initialization vector from the encrypted text
            var cipher = Convert.FromBase64String(cipherTextParts[1]); // Get the cipher text

            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Encoding.UTF8.GetBytes(key);
                aesAlg.IV = iv;

                // Create a decrytor to perform the stream transform.
                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                using (var msDecrypt = new MemoryStream(cipher))
                using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                using (var srDecrypt = new StreamReader(csDecrypt))
                {
                    // ReadToEnd decodes the plaintext as UTF-8, matching the StreamWriter default
                    // used in Encrypt.
                    return srDecrypt.ReadToEnd();
                }
            }
        }
    }
}
