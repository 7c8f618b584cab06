/*
 * Owns the current feature license. Initialize reads a stored activation key from the current
 * user's registry and validates it through ProcessLicense; the class then exposes the licensed
 * features and their labels. Activation and deactivation go through WebAPI, while
 * SaveManualActivationFile writes the same activation data to a file. Every change replaces
 * _featureLicense with a new object, re-registers it as IFeatureLicense in the Unity container and
 * publishes LicenseUpdatedEvent, so consumers must re-resolve or listen rather than keep an old
 * reference. Key-processing errors become toasts, while web request failures throw.
 */
using BranoTro.Common;
using BranoTro.Common.Licensing;
using BranoTro.Common.OS;
using BranoTro.Common.Strings.Properties;
using BranoTro.Common.UI;
using BranoTro.ExceptionHandler;
using IxraNo.Events;
using IxraNo.Interfaces;
using TalraLin;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Unity;

namespace IxraNo.Controllers
{
    class LicenseController : ILicenseController
    {
        /// <summary>
        /// Starts as a default FeatureLicense so the container and IsValidLicense have an object
        /// before any key is processed.
        /// </summary>
        private IFeatureLicense _featureLicense = new FeatureLicense();
        public IFeatureLicense FeatureLicense => _featureLicense;
        /// <summary>
        /// Labels are matched by position: index 0 is the no-feature label, and index i labels the
        /// LicensedFeature value at position i of Enum.GetValues.
        /// </summary>
        private List<(string Text, StreamGeometry Icon)> _licensedFeatureLables = new List<(string Text, StreamGeometry Icon)>();
        public IEventAggregator EventAggregator => UnityIoC.AppContainer.Resolve(typeof(IEventAggregator)) as IEventAggregator;
        public LicenseController()
        {

            // Registered in the constructor so IFeatureLicense resolves even before Initialize
            // runs.
            UnityIoC.AppContainer.RegisterInstance(typeof(IFeatureLicense), _featureLicense);
            _licensedFeatureLables = new List<(string Text, StreamGeometry Icon)>()
            {
                (BranoTroStrings.AnalysisLicensedFeatureNone, Application.Current.Resources["AnalysisLicensedFeatureNone"] as StreamGeometry),
                (BranoTroStrings.AnalysisLicensedFeature1, Application.Current.Resources["AnalysisLicensedFeature1"] as StreamGeometry),
            };
        }

        /// <summary>
        /// Encodes the bytes from Encryption.CreateEncryptionKey as z-base-32 in upper case.
        /// ProcessLicense lower-cases that segment before decoding, so the case change round-trips.
        /// </summary>
        private string GetPrivateKey()
        {
            var data = Encryption.CreateEncryptionKey();
            return Wiry.Base32.Base32Encoding.ZBase32.GetString(data).ToUpper();
        }
        public IEnumerable<Tuple<string, StreamGeometry>> GetLicenseLabels()
        {
            var result = new List<Tuple<string, StreamGeometry>>();

            // Without a valid license the list is empty; the no-feature label is not returned.
            if (_featureLicense?.IsValidLicense != true)
            {
                return result;
            }
            var features = Enum.GetValues(typeof(LicensedFeature));
            // Starts at 1 to skip the first enum value, which pairs with the no-feature label.
            for (int i = 1; i < features.Length; ++i)
            {
                if (IsFeaturedLicensed((LicensedFeature)(features.GetValue(i))))
                {
                    result.Add(new Tuple<string, StreamGeometry>(_licensedFeatureLables[i].Text, _licensedFeatureLables[i].Icon));
                }
            }
            // A valid license with no licensed features still shows one label, the no-feature one.
            if (result.Count == 0)
            {
                result.Add(new Tuple<string, StreamGeometry>(_licensedFeatureLables[0].Text, _licensedFeatureLables[0].Icon));
            }
            return result;
        }
        public bool IsValidLicense()
        {
            return _featureLicense.IsValidLicense;
        }
        public bool IsFeaturedLicensed(LicensedFeature feature)
        {
            return LicensedAnalyses.IsFeatureLicensed(_featureLicense, feature);
        }

        public bool IsAnalysisEnabled(BranoTro.Analysis.AnalysisType analysisType)
        {
            return LicensedAnalyses.IsAnalysisEnabled(_featureLicense, analysisType);
        }
        public void ClearLicense()
        {
            // Empties the stored key, so the next Initialize finds nothing to load.
            SysUtils.SetCurrentUserRegistryString("License", string.Empty);
            _featureLicense = new FeatureLicense();
            ToastNotifications.ShowInfoToast(BranoTroStrings.License_LicenseRemoved, true);
            UnityIoC.AppContainer.RegisterInstance(typeof(IFeatureLicense), _featureLicense);
            EventAggregator.GetEvent<LicenseUpdatedEvent>().Publish(_featureLicense);
        }
        public async Task SendDeactivationCode()
        {
            // Nothing is sent when no activation key is loaded.
            if (_featureLicense == null || _featureLicense.ActivationKey == null)
            {
                return;
            }
            // Deactivation sends a single MAC address, whereas activation sends the list from
            // GetAllSystemMacAddresses.
            var systemId = BranoTro.Common.Utility.GetSystemMacAddress();
            var response = await WebAPI.SendLicenseDeactivationRequest(new WebApiLicenseActivationRequest
            {
                SystemID = systemId,
                ActivationCode = _featureLicense.ActivationKey,
            });
            // The local license is cleared whatever the server returns; a failed response then
            // throws after the clear.
            ClearLicense();
            if (response?.IsSuccess == true)
            {
                ToastNotifications.ShowInfoToast(BranoTroStrings.ReleaseCodeRequestSuccessful, true);
            }
            else
            {
                throw new Exception($"Error submitting {response?.ReturnCode}");
            }
        }

        /// <summary>
        /// Writes five tab-separated lines, overwriting filePath. The checksum covers the private
        /// key, computer IDs, license code and machine name in that order. Throws before writing
        /// anything if no MAC address is found.
        /// </summary>
        public void SaveManualActivationFile(string activationCode, string filePath)
        {
            var privateKey = GetPrivateKey();
            var macs = BranoTro.Common.Utility.GetAllSystemMacAddresses();
            if (string.IsNullOrEmpty(macs))
            {
                throw new Exception("Cannot locate a computer ID for licenseing");
            }
            var sb = new StringBuilder();
            sb.AppendLine("Private Key" + "\t" + privateKey);
            sb.AppendLine("Computer ID" + "\t" + macs);
            sb.AppendLine("License Code" + "\t" + activationCode);
            sb.AppendLine("Machine Name" + "\t" + System.Environment.MachineName);
            var checksum = ActivationKey.GetLicenseDataCheckSum(privateKey, macs, activationCode, System.Environment.MachineName);
            sb.AppendLine("CheckSum" + "\t" + checksum);

            System.IO.File.WriteAllText(filePath, sb.ToString());
        }
        public async Task SendActivationCode(string activationCode)
        {
            var privateKey = GetPrivateKey();
            var macs = BranoTro.Common.Utility.GetAllSystemMacAddresses();
            if (string.IsNullOrEmpty(macs))
            {
                throw new Exception("Cannot locate a system ID for licenseing");
            }
            var response = await WebAPI.SendLicenseActivationRequest(new WebApiLicenseActivationRequest
            {
                SystemID = macs,
                ActivationCode = activationCode,
                PrivateKey = privateKey,
            });
            // ProcessLicense later splits this string on '-' and decodes parts[3] as the
            // decryption key.
            var activationKeyString = $"{response.ResponseContent.LicenseKey}-{privateKey}";
            // The key is stored before it is validated. The success toast depends only on the
            // server response, not on ProcessActivationKey's result.
            SysUtils.SetCurrentUserRegistryString("License", activationKeyString);

            ProcessActivationKey(activationKeyString);
            if (response?.IsSuccess == true)
            {
                ToastNotifications.ShowInfoToast(BranoTroStrings.ActivationCodeRequestSuccessful, true);
            }
            else
            {
                throw new Exception($"Error submitting {response?.ReturnCode}");
            }
        }
        /// <summary>
        /// Returns true when the key's license is applied. With applyLicenseEvenIfExpired left
        /// true, an expired license is applied with no toast. With false, it shows a warning,
        /// returns false and keeps the old license.
        /// </summary>
        public bool ProcessActivationKey(string activationKeyString, bool applyLicenseEvenIfExpired = true)
        {
            var result = true;
            try
            {
                var license = ProcessLicense(activationKeyString);
                if (!license.IsLicenseExpired)
                {
                    ToastNotifications.ShowInfoToast(license.IsLicensePerpetual ? BranoTroStrings.License_PerpetualLicenseLoaded : BranoTroStrings.License_TrialLicenseLoaded, true);
                }
                else if (!applyLicenseEvenIfExpired)
                {
                    ToastNotifications.ShowWarningToast(BranoTroStrings.EnteredActivationIsExpired, true);
                    return false;
                }
                _featureLicense = license;
            }
            catch (BranoTroException le)
            {
                // On any failure the previous license stays in place, and both registration and
                // the event are skipped.
                ToastNotifications.ShowErrorToast(le.SolmetoErrorDisplayMessage, false);
                result = false;
            }
            catch (Exception e)
            {
                ToastNotifications.ShowErrorToast(string.Format(BranoTroStrings.WrongActivationKey, e.Message), false);
                result = false;
            }
            if (result)
            {
                UnityIoC.AppContainer.RegisterInstance(typeof(IFeatureLicense), _featureLicense);
                EventAggregator.GetEvent<LicenseUpdatedEvent>().Publish(_featureLicense);
            }
            return result;
        }


        /// <summary>
        /// Checks format and checksum, decrypts with the embedded private key, then requires the
        /// system ID to match this machine. Any failure throws BranoTroException.
        /// </summary>
        public IFeatureLicense ProcessLicense(string activationKeyString)
        {
            // Split happens before the format check, but parts[3] is read only after
            // MayBeAValidActivationKeyString accepts the string.
            var parts = activationKeyString.Split('-');

            if (!ActivationKey.MayBeAValidActivationKeyString(activationKeyString))
            {
                throw new BranoTroException(SolmetoErrorCodes.KeyGenFailed, "Invalid key format.", null);
            }
            if (!ActivationKey.MatchKeyCheckSum(activationKeyString))
            {
                throw new BranoTroException(SolmetoErrorCodes.KeyGenFailed, "Invalid key CheckSum.", null);
            }
            // Lower-cased because GetPrivateKey stored the z-base-32 text in upper case.
            IEncryptionProvider dataLoader = new DataEncryption(Wiry.Base32.Base32Encoding.ZBase32.ToBytes(parts[3].ToLower()));
            if (string.IsNullOrWhiteSpace(activationKeyString))
            {
                throw new BranoTroException(SolmetoErrorCodes.KeyGenFailed, null, null);
            }
            var akey = new ActivationKey();
            akey.Decode(dataLoader, activationKeyString);
            if (string.IsNullOrWhiteSpace(akey.SystemID))
            {
                throw new BranoTroException(SolmetoErrorCodes.KeyGenFailed, "System ID not specified.", null);

            }
            if (!BranoTro.Common.Utility.VerifySystemID(akey.SystemID))
            {
                throw new BranoTroException(SolmetoErrorCodes.KeyGenInvalidSysID, "Invalid System ID.", null);
            }
            // Features and expiration come from the decoded key. The full key string is kept as
            // ActivationKey, which SendDeactivationCode later sends.
            return new FeatureLicense()
            {
                LicensedFeatures = (LicensedFeature)akey.LicensedFeatures,
                LicenseExpiration = akey.Expiration,
                LicensedSystemID = akey.SystemID,
                ActivationKey = activationKeyString,
                IsValidActivationKey = true,
            };
        }
        /// <summary>
        /// Loads the key saved by SendActivationCode; an empty or whitespace value leaves the
        /// default license. Expired keys are still applied because the default argument is used.
        /// </summary>
        public void Initialize()
        {
            var activationKey = SysUtils.GetCurrentUserRegistryString("License", "");

            if (!string.IsNullOrWhiteSpace(activationKey))
            {
                ProcessActivationKey(activationKey);
            }
        }
    }
}
