using System.Security.Cryptography;

namespace TalraLin
{
    /// <summary>
    /// Key material for the licence data encryption (DataEncryption).
    /// </summary>
    public static class Encryption
    {
        /// <summary>
        /// A new random AES key of the default size, 256 bits: 32 bytes, 52 characters in z-base-32.
        /// </summary>
        public static byte[] CreateEncryptionKey()
        {
            using (Aes aes = Aes.Create())
            {
                aes.GenerateKey();
                return aes.Key;
            }
        }
    }
}
