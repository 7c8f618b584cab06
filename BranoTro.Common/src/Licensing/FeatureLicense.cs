using System;

namespace BranoTro.Common.Licensing
{
    /// <summary>
    /// A class to hold feature licensing information
    /// </summary>
    public class FeatureLicense : IFeatureLicense
    {
        /// <summary>
        /// The feature activation key
        /// </summary>
        public string ActivationKey { get; set; }

        /// <summary>
        /// A flag indicating if the activation key is valid
        /// </summary>
        public bool IsValidActivationKey { get; set; } = false;

        /// <summary>
        /// The licensed features
        /// </summary>
        public LicensedFeature LicensedFeatures { get; set; }

        /// <summary>
        /// The licensed system identifier
        /// </summary>
        public string LicensedSystemID { get; set; }

        /// <summary>
        /// The license expiration date
        /// </summary>
        public DateTimeOffset LicenseExpiration { get; set; }

        /// <summary>
        /// A flag indicating if the activation key is valid and has not expired
        /// </summary>
        public bool IsValidLicense => IsValidActivationKey && !IsLicenseExpired;

        /// <summary>
        /// A flag indicating if the activation key is expired
        /// </summary>
        public bool IsLicenseExpired => !IsValidActivationKey || ((LicenseExpiration - DateTimeOffset.Now).TotalSeconds < 0d);

        /// <summary>
        /// A flag indicating if the activation key is valid and has at least a 10 year expiration
        /// </summary>
        public bool IsLicensePerpetual => IsValidLicense && (LicenseExpiration - DateTimeOffset.Now).TotalDays > 3650; // 10 year license

        /// <summary>
        /// A flag indicating if the activation key is valid and not perpetual
        /// </summary>
        public bool IsLicenseTemporary => IsValidActivationKey && !IsLicensePerpetual;

        /// <summary>
        /// Every flag in the feature argument must be licensed. Passing the zero value of
        /// LicensedFeature is always true for a valid licence.
        /// </summary>
        public bool IsFeaturedLicensed(LicensedFeature feature) => IsValidLicense && LicensedFeatures.HasFlag(feature);
    }
}
