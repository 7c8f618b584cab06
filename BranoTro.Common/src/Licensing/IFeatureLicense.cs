using System;

namespace BranoTro.Common.Licensing
{
    /// <summary>
    /// Enumerates the software features that can be licensed
    /// As of 13-July-2021, we currently do not have any software features planned.
    /// Therefore, this is being set to None.
    /// In future if we need to differentiate the software based on some features.
    /// we then can modify this enumeration to add the features and based on the 
    /// when the software is installer, we should read the product license and 
    /// enable the features within the software accordingly.
    /// </summary>
    [Flags]
    public enum LicensedFeature
    {
        /// <summary>
        /// These are bit flags, so each feature takes one distinct bit and features combine with
        /// bitwise OR. For example, Feature1 | Feature3 is 0x05. Because None is 0, HasFlag(None)
        /// is true for any value, so None cannot be tested that way.
        /// </summary>
        None = 0x00,
        Feature1 = 0x01,
        Feature2 = 0x02,
        Feature3 = 0x04,
        Feature4 = 0x08,
        Feature5 = 0x10,
        Feature6 = 0x20,
        /// <summary>
        /// A new feature needs the next unused bit, 0x80. Reusing a bit would make two features
        /// indistinguishable in a stored license.
        /// </summary>
        Feature7 = 0x40,
    }

    /// <summary>
    /// LicensedFeatures may hold several flags at once, and a single feature is checked through
    /// IsFeaturedLicensed. An empty LicensedSystemID means the key applies to any system.
    /// </summary>
    public interface IFeatureLicense
    {
        // Key used for activating the license
        string ActivationKey { get; }

        // List of features present in the key
        LicensedFeature LicensedFeatures { get; }

        // The system that this key can be applied to. An empty value means 'any system'
        string LicensedSystemID { get; }

        // Date on which this activation will expire
        DateTimeOffset LicenseExpiration { get; }

        // Check if the activation key is valid
        bool IsValidActivationKey { get; }

        // Check if the license is valid
        bool IsValidLicense { get; }

        // Check if the license is expired
        bool IsLicenseExpired { get; }

        // Check if the license is perpetual
        bool IsLicensePerpetual { get; }

        // Check if the license is temporary
        bool IsLicenseTemporary { get;  }

        // Check if the specified feature is enabled by the currently loaded license
        bool IsFeaturedLicensed(LicensedFeature feature);
    }
}
