using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;
using Wiry.Base32;

namespace TalraLin
{
    /// <summary>
    /// Model that allows to create/modify activation keys.
    /// Activation key is encoded string that you can parse with the help of IEncryptionProvider interface.
    /// </summary>
    public class ActivationKey
    {
        /// <summary>
        /// Not read by any member of this class.
        /// </summary>
        Random _rand = new Random();

        public int LicensedFeatures { get; set; }

        public DateTimeOffset Expiration { get; set; } = System.DateTimeOffset.MaxValue;

        public string SystemID { get; set; }

        public string ActivationCode { get; set; }

        public int ApplicationType { get; set; }
        /// <summary>
        /// Defines how many clients may use one activation key
        /// </summary>
        public int MaxLicenses { get; set; } = 5;




        /// <summary>
        /// Empty constructor
        /// </summary>
        public ActivationKey()
        {
            // Replaces the MaxValue default with now plus 365 * 30 = 10950 days, about thirty
            // years. The local DateTime is converted to a DateTimeOffset with the local offset.
            this.Expiration = System.DateTime.Now + TimeSpan.FromDays(365 * 30); ;
        }


        /// <summary>
        /// Method that parses a previously generated activation key
        /// </summary>
        /// <param name="encryption">Which encryption/decryption methods to use</param>
        /// <param name="licenseKey">Activation key as a string</param>
        /// 
        public void Decode(IEncryptionProvider encryption, string licenseKey)
        {
            // The key layout is data-hash-iv. With one or two parts the iv stays null, DefaultIV
            // is used and the checksum step is skipped. The parse below overwrites properties
            // before the checksum runs, so a failed checksum leaves them changed.
            byte[] data, iv, hash;

            ParseByteArrays(licenseKey, out data, out iv, out hash);

            string strData;

            if (iv != null)
                strData = encryption.Decrypt(data, iv);
            else
                strData = encryption.Decrypt(data);

            ParseLicenseDataString(strData);

            // Validate checksum
            if (iv != null && hash != null)
            {
                // The salt is built from the even-indexed iv bytes. A 16-byte iv gives 8 bytes
                // (indices 0, 2, ... 14). The iv length must be even, because an odd length runs j
                // past the end of trueData and throws.
                byte[] trueData = new byte[iv.Length / 2];
                int i = 0;
                int j = 0;
                while (i < iv.Length)
                {
                    trueData[j] = iv[i];
                    i = i + 2;
                    j++;
                }


                if (hash != null)
                {
                    var salt = Base32Encoding.ZBase32.GetString(trueData);
                    // Only true passes, so a null from HashCompare counts as a failed checksum.
                    if (encryption.HashCompare(encryption.GetChecksumHash(strData, salt), hash) != true)
                        throw new Exception("Checksum failed");
                }
            }
        }


        /// <summary>
        /// Encode license data 
        /// </summary>
        /// <param name="encryption"></param>
        /// <returns></returns>
        public string Encode(IEncryptionProvider encryption)
        {
            // Produces data-hash-iv in upper-case z-base-32. EncryptBytes returns a new iv on each
            // call, so encoding the same data twice gives different keys.
            using ( MD5 md5 = MD5.Create() )
            {
                string strData = GetLicenseDataString();

                byte[] iv;
                byte[] encrypted = encryption.EncryptBytes( strData, out iv);

                // This is the same even-index selection as in Decode. Both sides must pick the
                // same bytes or the checksum never verifies.
                byte[] trueData = new byte[iv.Length / 2];
                int i = 0;
                int j = 0;
                while (i < iv.Length)
                {
                    trueData[j] = iv[i];
                    i = i + 2;
                    j++;
                }


                var hash = encryption.GetChecksumHash(strData, Base32Encoding.ZBase32.GetString(trueData));
                //iv 16 bytes hash 16 bytes
                return ToEncryptedString(encrypted, iv, hash);
            }
        }

        /// <summary>
        /// Produces a single-part key with no hash or iv. Decoding it depends on the decoder's
        /// DefaultIV matching the one used here.
        /// </summary>
        public string EncodeShort(IEncryptionProvider encryption)
        {
            using (MD5 md5 = MD5.Create())
            {
                string strData = GetLicenseDataString();

                byte[] encrypted = encryption.EncryptBytes(strData);


                return ToEncryptedString(encrypted, null, null);
            }
        }

        /// <summary>
        /// Method that returns string with "pipe" separated parts of license data
        /// </summary>
        /// <returns>License data string</returns>
        public string GetLicenseDataString()
        {
            // Each field is a one-letter tag followed by its value, and fields are joined by '|'.
            // Values must not contain '|'. A new field needs a letter that ParseLicenseDataString
            // also handles, e.g. c ABC, a 2, f 7 and m 5 give "cABC|a2|f7|e...|m5". Expiration is
            // written with its offset.
            List<string> sl = new List<string>() 
            {
                    "c" + this.ActivationCode,
                    $"a{this.ApplicationType}",
                $"f{this.LicensedFeatures}",
                "e" + this.Expiration.ToString( CultureInfo.InvariantCulture ),
                $"m{this.MaxLicenses}",
            };

            //only put the SystemID in if its not empty
            if (!string.IsNullOrWhiteSpace(SystemID))
                sl.Add("s" + this.SystemID);

            return string.Join("|", sl);
        }

        private void ParseLicenseDataString(string text)
        {
            string[] lParts = text.Split('|');
            if (lParts.Length == 0)
                throw new InvalidDataException("Incorrect format of license data");

            foreach (string part in lParts)
            {
                string value;
                // An empty segment, such as the one in "a1||f2", throws
                // ArgumentOutOfRangeException here before the tag switch.
                value = part.Substring(1);
                // Fields may come in any order. A repeated tag keeps its last value, and a missing
                // tag leaves the property unchanged.
                switch (part[0])
                {
                    case 'f':
                        int features;
                        if (!int.TryParse(value, out features))
                            throw new InvalidDataException("Incorrect format of license data");

                        LicensedFeatures = features;
                        break;

                    case 'a':
                        int appType;
                        if (!int.TryParse(value, out appType))
                            throw new InvalidDataException("Incorrect format of licensed application");

                        ApplicationType = appType;
                        break;

                    case 'm':
                        int maxLicenses;
                        if (!int.TryParse(value, out maxLicenses))
                            throw new InvalidDataException("Incorrect format of license data");

                        MaxLicenses = maxLicenses;
                        break;

                    case 'c':
                        ActivationCode = value;
                        break;

                    case 'e':
                        // The string carries the offset written by GetLicenseDataString.
                        // AssumeUniversal only applies when no offset is present.
                        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTime exp))
                            throw new InvalidDataException("Incorrect format of license data");

                        Expiration = exp;
                        break;

                    case 's':
                        SystemID = value;
                        break;

                    // Any unknown tag rejects the whole key, so a reader without a newer tag fails
                    // on keys that contain it.
                    default:
                        throw new InvalidDataException("Incorrect format of license data");
                }
            }
        }

        /// <summary>
        /// Assembles encoded string from cipher text and initialization vector
        /// </summary>
        /// <param name="Data">Encoded text</param>
        /// <param name="IV">Initialization vector</param>
        /// <returns>Encoded string</returns>
        private string ToEncryptedString(byte[] Data, byte[] IV, byte[] Hash)
        {
            List<string> l = new List<string>();
            // The order data, hash, iv must match the indices 0, 1 and 2 read in ParseByteArrays.
            l.Add(Base32Encoding.ZBase32.GetString(Data));

            if ( Hash != null )
                l.Add(Base32Encoding.ZBase32.GetString(Hash));

            if (IV != null)
                l.Add(Base32Encoding.ZBase32.GetString(IV));

           // ParseByteArrays undoes the upper-casing with ToLower before decoding.
           return string.Join("-", l).ToUpper();
        }

        /// <summary>
        /// Parses out Initialization vector and cipher text from encoded string
        /// </summary>
        /// <param name="text">Encoded string</param>
        /// <param name="Data">Cipher text</param>
        /// <param name="IV">Initiazizarion vector</param>
        private void ParseByteArrays(string text, out byte[] Data, out byte[] IV, out byte[] Hash)
        {
            Data = null;
            Hash = null;
            IV = null;
            //iv 16 bytes hash 16 bytes
            string[] l = text.ToLower().Split('-');
            // Split returns at least one element, so Data is always decoded, even from an empty
            // key.
            if ( l.Length >= 1 ) { 
                Data = Base32Encoding.ZBase32.ToBytes(l[0]);
            }

            if ( l.Length >= 2 )
            {
                Hash = Base32Encoding.ZBase32.ToBytes(l[1]);
            }

            if ( l.Length >= 3 )
            {
                IV = Base32Encoding.ZBase32.ToBytes(l[2]);
            }
            

        }



        /// <summary>
        /// Get a checksum of the license data
        /// </summary>
        /// <param name="privateKey"></param>
        /// <param name="systemID"></param>
        /// <param name="activationCode"></param>
        /// <param name="machineName"></param>
        /// <returns></returns>
        public static string GetLicenseDataCheckSum(string privateKey, string systemID, string activationCode, string machineName )
        {
            // Parts are joined with no separator, so ("ab", "c") and ("a", "bc") give the same
            // checksum.
            return ActivationKey.StringToCheckSumStr($"{privateKey}{systemID}{activationCode}{machineName}");
        }


        /// <summary>
        /// Get display representation of a activation key
        /// </summary>
        /// <param name="licenseKey"></param>
        /// <param name="privateKey"></param>
        /// <returns></returns>
        public static string GetActivationKeyString(string licenseKey, string privateKey)
        {
            // The result is licenseKey-privateKey-checksum. The checksum covers both with every
            // '-' removed.
            string actKey = licenseKey + "-" + privateKey;
            actKey = actKey + "-" + GetKeyCheckSum(actKey);
            return actKey;
        }

        /// <summary>
        /// Get the checksum of a key string
        /// </summary>
        /// <param name="keyStr"></param>
        /// <returns></returns>
        public static string GetKeyCheckSum(string keyStr)
        {
            return ActivationKey.StringToCheckSumStr(keyStr.Replace("-",""));
        }

        /// <summary>
        /// Checks the trailing checksum of a GetActivationKeyString display string
        /// </summary>
        /// <param name="keyStr"></param>
        /// <returns></returns>
        public static bool MatchKeyCheckSum(string keyStr)
        {
            // Joining all parts but the last without dashes matches the dash stripping in
            // GetKeyCheckSum. The comparison is case-sensitive, so the trailing part must be
            // upper-case hex.
            var strParts = keyStr.Split('-');
            string baseKeyStr = string.Empty;

            for (int i = 0; i < strParts.Length - 1; ++i)
                baseKeyStr += strParts[i];

            return ActivationKey.StringToCheckSumStr(baseKeyStr) == strParts[strParts.Length - 1];
        }

        /// <summary>
        /// Checks to see if its a valid activation string
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static bool MayBeAValidActivationKeyString(string str)
        {
            if (string.IsNullOrEmpty(str))
                return false;

            // Five parts are a three-part Encode key, the private key and the checksum, if the
            // private key holds no '-'. Only the count is checked.
            return (str.Split('-').Length == 5);
        }

        /// <summary>
        /// Get an md5 hash on a string
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string StringToCheckSumStr(string str )
        {
            byte[] bytes = Encoding.UTF8.GetBytes(str);
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                // The 16 MD5 bytes become 32 upper-case hex characters once BitConverter's dashes
                // are removed.
                return BitConverter.ToString(md5.ComputeHash(bytes)).Replace("-", "").ToUpperInvariant() ;
            }

        }

    }
}
