using System;
using System.Security.Cryptography;
using System.Text;

namespace BranoTro.Common
{
    /// <summary>
    /// Checksums of text, as lower-case hex strings.
    /// </summary>
    public static class Checksum
    {
        private static string GetMd5(string data)
        {
            using (var md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(data ?? string.Empty));
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// True when checksum is the MD5 of data; the hex digits are compared ignoring case. A
        /// null or empty checksum never matches.
        /// </summary>
        public static bool VerifyMd5(string data, string checksum)
        {
            if (string.IsNullOrWhiteSpace(checksum))
                return false;
            return string.Equals(GetMd5(data), checksum.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
