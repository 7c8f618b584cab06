// Stand-in for Wiry.Base32's Base32Encoding: only the z-base-32 encoding that ActivationKey and
// LicenseController use (GetString/ToBytes, lower-case, no padding). Otp.NET's RFC 4648 Base32
// does the encoding; z-base-32 groups the bits the same way and differs only in its alphabet and
// in having no padding, so each character is swapped between the two alphabets.
using System;
using System.Linq;

namespace Wiry.Base32
{
    public class Base32Encoding
    {
        private const string Rfc4648Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        private readonly string _alphabet;

        private Base32Encoding(string alphabet)
        {
            _alphabet = alphabet;
        }

        /// <summary>
        /// z-base-32: lower-case, unpadded.
        /// </summary>
        public static Base32Encoding ZBase32 { get; } = new Base32Encoding("ybndrfg8ejkmcpqxot1uwisza345h769");

        public string GetString(byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));
            if (data.Length == 0)
                return string.Empty;
            return new string(OtpNet.Base32Encoding.ToString(data).TrimEnd('=').Select(c => _alphabet[Rfc4648Alphabet.IndexOf(c)]).ToArray());
        }

        public byte[] ToBytes(string encoded)
        {
            if (encoded == null)
                throw new ArgumentNullException(nameof(encoded));
            if (encoded.Length == 0)
                return new byte[0];
            return OtpNet.Base32Encoding.ToBytes(new string(encoded.Select(ToRfc4648).ToArray()));
        }

        private char ToRfc4648(char c)
        {
            int index = _alphabet.IndexOf(c);
            if (index < 0)
                throw new FormatException($"'{c}' is not a z-base-32 character");
            return Rfc4648Alphabet[index];
        }
    }
}
