using System;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using System.Threading.Tasks;
using BranoTro.Analysis;
using BranoTro.Common.Licensing;
using IxraNo.Controllers;
using TalraLin;
using TalraLinLicenseServer;
using Xunit;

namespace BranoTro.Tests
{
    /// <summary>
    /// IxraNo's licence path below the WPF layer: the key checks LicenseController.ProcessLicense runs
    /// (TalraLin's ActivationKey and DataEncryption), the licence it keeps when a key is refused
    /// (BranoTro.Common FeatureLicense), and TalraLin's web API against the always-refusing stand-in server.
    /// No valid key is built: every key here is one the checks must refuse.
    /// </summary>
    public class IxraNoTests
    {
        private static int FreeLoopbackPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Five dash-separated parts, the last being the MD5 checksum of the others joined, as
        /// ActivationKey.GetActivationKeyString lays a key out; the parts themselves are no licence.
        /// </summary>
        private static string KeyShapedString(string data, string hash, string iv, string privateKey)
        {
            return ActivationKey.GetActivationKeyString($"{data}-{hash}-{iv}", privateKey);
        }

        [Fact]
        public void MalformedKeysFailTheFormatCheck()
        {
            Assert.False(ActivationKey.MayBeAValidActivationKeyString(null));
            Assert.False(ActivationKey.MayBeAValidActivationKeyString(""));
            Assert.False(ActivationKey.MayBeAValidActivationKeyString("ABCD-EFGH-IJKL"));
            // SendActivationCode's stored form, "{LicenseKey}-{privKey}" without the checksum part.
            Assert.False(ActivationKey.MayBeAValidActivationKeyString("DATA-HASH-IV-PRIVKEY"));
            Assert.False(ActivationKey.MayBeAValidActivationKeyString("A-B-C-D-E-F"));
        }

        [Fact]
        public void KeyWithWrongChecksumPartFailsTheChecksumCheck()
        {
            var privateKey = Wiry.Base32.Base32Encoding.ZBase32.GetString(Encryption.CreateEncryptionKey()).ToUpper();
            var key = KeyShapedString("YBNDRFG8", "EJKMCPQX", "OT1UWISZ", privateKey);
            Assert.True(ActivationKey.MayBeAValidActivationKeyString(key));
            Assert.True(ActivationKey.MatchKeyCheckSum(key));

            var parts = key.Split('-');
            var lastChar = parts[4][parts[4].Length - 1];
            parts[4] = parts[4].Substring(0, parts[4].Length - 1) + (lastChar == '0' ? '1' : '0');
            var tampered = string.Join("-", parts);
            Assert.False(ActivationKey.MatchKeyCheckSum(tampered));

            // Any other part changed breaks the checksum as well.
            var otherData = KeyShapedString("YBNDRFG8", "EJKMCPQX", "OT1UWISZ", privateKey).Replace("YBNDRFG8", "YBNDRFG9");
            Assert.False(ActivationKey.MatchKeyCheckSum(otherData));
        }

        [Fact]
        public void KeyShapedStringThatIsNoLicenceFailsDecryption()
        {
            // Passes format and checksum, but its data was never encrypted with its private key.
            var privateKey = Wiry.Base32.Base32Encoding.ZBase32.GetString(Encryption.CreateEncryptionKey()).ToUpper();
            var key = KeyShapedString("YBNDRFG8YBNDRFG8YBNDRFG8YBNDRFG8", "EJKMCPQX", "OT1UWISZOT1UWISZOT1UWISZOT", privateKey);
            Assert.True(ActivationKey.MayBeAValidActivationKeyString(key));
            Assert.True(ActivationKey.MatchKeyCheckSum(key));

            var parts = key.Split('-');
            IEncryptionProvider dataLoader = new DataEncryption(Wiry.Base32.Base32Encoding.ZBase32.ToBytes(parts[3].ToLower()));
            Assert.ThrowsAny<Exception>(() => new ActivationKey().Decode(dataLoader, key));
        }

        [Fact]
        public void LicenceKeptAfterARefusedKeyKeepsTheAnalysesClosed()
        {
            // LicenseController starts from, and keeps after a refused key, the empty FeatureLicense.
            IFeatureLicense license = new FeatureLicense();
            Assert.False(license.IsValidLicense);
            Assert.True(license.IsLicenseExpired);
            Assert.False(license.IsLicensePerpetual);
            Assert.False(license.IsLicenseTemporary);
            Assert.Equal(LicensedFeature.None, license.LicensedFeatures);
        }

        [Fact]
        public void WithoutALicenceTheThreeAnalysesStayClosed()
        {
            // LicenseController's gate (IsAnalysisEnabled) on the licence it starts from and keeps
            // after a refused key. Only the licensed feature holds the three; None holds none of them.
            var analyses = new[] { AnalysisType.Fractionation, AnalysisType.Levitation, AnalysisType.Profile };
            foreach (var analysis in analyses)
            {
                Assert.False(LicensedAnalyses.IsAnalysisEnabled(new FeatureLicense(), analysis), analysis + " opened without a licence");
            }
            Assert.Equal(analyses, LicensedAnalyses.FeatureToAnalysisMatrix[LicensedFeature.Feature1]);
            Assert.Empty(LicensedAnalyses.FeatureToAnalysisMatrix[LicensedFeature.None].Intersect(analyses));
        }

        [Fact]
        public async Task ActivationAgainstTheRefusingServerFailsWithItsReason()
        {
            var previous = WebAPI.APIURI;
            using (var server = new RefusingLicenseServer($"http://127.0.0.1:{FreeLoopbackPort()}/"))
            {
                try
                {
                    WebAPI.APIURI = server.Address;
                    var privateKey = Wiry.Base32.Base32Encoding.ZBase32.GetString(Encryption.CreateEncryptionKey()).ToUpper();

                    var e = await Assert.ThrowsAsync<WebAPIException>(() => WebAPI.SendLicenseActivationRequest(new WebApiLicenseActivationRequest
                    {
                        SystemID = "00:11:22:33:44:55",
                        ActivationCode = "ABCD-EFGH-IJKL",
                        PrivateKey = privateKey,
                    }));

                    Assert.Equal(RefusingLicenseServer.RefusalDetail, e.Message);
                    Assert.Equal("/license/activate", server.LastPath);

                    var d = await Assert.ThrowsAsync<WebAPIException>(() => WebAPI.SendLicenseDeactivationRequest(new WebApiLicenseActivationRequest
                    {
                        SystemID = "00:11:22:33:44:55",
                        ActivationCode = "ABCD-EFGH-IJKL",
                    }));
                    Assert.Equal(RefusingLicenseServer.RefusalDetail, d.Message);
                    Assert.Equal("/license/deactivate", server.LastPath);
                    Assert.Equal(2, server.RequestCount);
                }
                finally
                {
                    WebAPI.APIURI = previous;
                }
            }
        }
    }
}
