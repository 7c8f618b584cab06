/*
 * Provides the AES encryption and MD5 checksum hashing that ActivationKey uses to build and read
 * license keys. ActivationKey.Encode calls EncryptBytes(data, out iv) so each key carries its own
 * random IV, and then hashes the license data with GetChecksumHash. EncodeShort calls
 * EncryptBytes(data), which uses the shared DefaultIV instead. Decode picks Decrypt(data, iv) or
 * Decrypt(data) depending on whether an IV was parsed from the key. Every operation uses the one
 * key held in _keyBytes, so a key must be set before the first encrypt or decrypt call.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TalraLin
{
    /// <summary>
    /// Decode treats any HashCompare result other than true, including null, as a failed checksum.
    /// </summary>
    public interface IEncryptionProvider
    {
        byte[] DefaultIV { get; set; }

        string Salt { get; set; }

        string Decrypt(string data, byte[] iv);
        string Decrypt( string data );

        string Decrypt(byte[] data);
        string Decrypt(byte[] data, byte[] iv);

        string Encrypt( string data, out byte[] iv);
        byte[] EncryptBytes(string data, out byte[] iv);
        byte[] EncryptBytes(string data);
        byte[] GetChecksumHash(string data);
        byte[] GetChecksumHash(string data, string salt);
        bool? HashCompare(byte[] hash1, byte[] hash2);
    }

    /// <summary>
    /// A Solmeto webapi specific License Data Encryption/Decrytion class
    /// </summary>
    public class DataEncryption : IEncryptionProvider
    {
        /// <summary>
        /// AES accepts only 16, 24 or 32 key bytes, so the key's length decides AES-128, AES-192 or
        /// AES-256.
        /// </summary>
        byte[] _keyBytes;

        public DataEncryption(byte[] keyBytes)
        {
            _keyBytes = keyBytes;
        }

        /// <summary>
        /// A null or whitespace key leaves _keyBytes null until SetKey is called. A 32-character
        /// ASCII key gives 32 UTF-8 bytes, which means AES-256.
        /// </summary>
        public DataEncryption(string key)
        {
            if (!string.IsNullOrWhiteSpace(key) )
                _keyBytes = Encoding.UTF8.GetBytes(key);
        }

        /// <summary>
        /// Salt - a fixed string that's used as a prefix to CheckSum validation
        /// </summary>
        public string Salt { get; set; }

        public byte[] DefaultIV { get; set; }

        public void SetKey(byte[] key)
        {
            _keyBytes = key;
        }

        /// <summary>
        /// A 44-character base64 string decodes to 32 bytes.
        /// </summary>
        public void SetKey(string base64key)
        {
            _keyBytes = Convert.FromBase64String(base64key);
        }

        public string Encrypt(string data, out byte[] iv)
        {
            using (Aes AES = Aes.Create())
            {
                // Each call gets a fresh IV. The IV is handed back through out because the
                // ciphertext cannot be decrypted without it.
                AES.GenerateIV();
                iv = AES.IV;
                AES.Key = _keyBytes;
                ICryptoTransform encryptor = AES.CreateEncryptor(AES.Key, AES.IV);

                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    // The inner usings dispose the CryptoStream before ToArray runs, which writes
                    // the final padded block. If ToArray were called earlier, the last block would
                    // be missing.
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                    {
                        swEncrypt.Write(data);
                    }
                    // Base64 of a 16-byte IV is always 24 characters (ending in "=="), which marks
                    // where the IV ends and the ciphertext begins.
                    return Convert.ToBase64String(iv) + Convert.ToBase64String(msEncrypt.ToArray());
                }
            }
        }

        public byte[] EncryptBytes(string data, out byte[] iv)
        {
            using (Aes AES = Aes.Create())
            {
                AES.GenerateIV();
                iv = AES.IV;
                AES.Key = _keyBytes;
                ICryptoTransform encryptor = AES.CreateEncryptor(AES.Key, AES.IV);

                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                    {
                        swEncrypt.Write(data);
                    }
                    return msEncrypt.ToArray();
                }
            }
        }

        /// <summary>
        /// Because the IV is the fixed DefaultIV, the same plaintext always gives the same
        /// ciphertext. The output only decrypts through Decrypt(byte[]) or Decrypt(string), which
        /// also use DefaultIV.
        /// </summary>
        public byte[] EncryptBytes(string data)
        {
            using (Aes AES = Aes.Create())
            {
                AES.GenerateIV();
                AES.IV = DefaultIV;
                AES.Key = _keyBytes;
                ICryptoTransform encryptor = AES.CreateEncryptor(AES.Key, AES.IV);

                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                    {
                        swEncrypt.Write(data);
                    }
                    return msEncrypt.ToArray();
                }
            }
        }

        /// <summary>
        /// The data argument must be the base64 of the ciphertext alone, with the IV passed
        /// separately.
        /// </summary>
        public string Decrypt(string data, byte[] iv)
        {
            byte[] data_bytes = Convert.FromBase64String(data);
            return Decrypt(data_bytes, iv);
        }

        public string Decrypt(string data)
        {
            byte[] data_bytes = Convert.FromBase64String(data);
            return Decrypt(data_bytes, DefaultIV);
        }

        public string Decrypt(byte[] data)
        {
            return Decrypt(data, DefaultIV);            
        }

        /// <summary>
        /// Key and IV must match the ones used to encrypt. With the default PKCS7 padding, 20
        /// plaintext bytes encrypt to 32 bytes, and the padding is removed here.
        /// </summary>
        public string Decrypt(byte[] data, byte[] iv)
        {
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = _keyBytes;
                aesAlg.IV = iv;


                // Create a decrytor to perform the stream transform.
                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                // Create the streams used for decryption.
                using (MemoryStream msDecrypt = new MemoryStream(data))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                    {
                        return srDecrypt.ReadToEnd();
                    }
                }
            }
        }

        /// <summary>
        /// Uses the provider's Salt property as the salt.
        /// </summary>
        public byte[] GetChecksumHash(string data)
        {
            return GetChecksumHash(data, this.Salt);
        }

        public byte[] GetChecksumHash(string data, string salt)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                // Returns a 16-byte MD5 digest of the UTF-8 bytes.
                return md5.ComputeHash(Encoding.UTF8.GetBytes(this.Salt + data));
            }
        }

        /// <summary>
        /// Hash compare function - null means no match
        /// </summary>
        /// <param name="hash1"></param>
        /// <param name="hash2"></param>
        /// <returns></returns>
        public bool? HashCompare(byte[] hash1, byte[] hash2)
        {
            // Null is kept apart from false so that a missing hash can be told apart from a
            // mismatch.
            if (hash1 == null || hash2 == null)
                return null;

            if (hash1.Length != hash2.Length)
                return false;

            // Returns false at the first differing byte.
            for (int i = 0; i < hash1.Length; i++)
                if (hash1[i] != hash2[i])
                    return false;

            return true;
        }
    }//end class




}
