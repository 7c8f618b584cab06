/*
 * Backs the About screen with version and build text, the software license terms and a product
 * name chosen from the current feature license. The constructor does all the work once: it formats
 * version and build, reads License.txt from the documentation folder and picks the product name.
 * It then raises change notifications for the license-derived properties, because they are
 * computed from FeatureLicenses on every read and never notify by themselves. Close and Register
 * both act on the "SettingsRegion" region.
 */
using BranoTro.Common;
using BranoTro.Common.OS;
using BranoTro.Common.Strings.Properties;
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;
using System.IO;

namespace IxraNo.ViewModels
{
    internal class AboutViewModel : BaseViewModel
    {
        private bool _isLicenseHidden = true;

        private string _applicationName = BranoTroStrings.StandardAnalysisProductName;

        public DelegateCommand CloseCommand
        {
            get;
            set;
        }

        public DelegateCommand RegisterCommand
        {
            get; private set;
        }

        public string FormattedVersion
        {
            get;
        }

        public string FormattedBuild
        {
            get;
        }

        public string SoftwareLicenseTerms
        {
            get;
            set;
        }

        public bool IsLicenseHidden
        {
            get
            {
                return _isLicenseHidden;
            }
            set
            {
                _isLicenseHidden = value;
                this.OnPropertyChanged("IsLicenseHidden");
            }
        }

        /// <summary>
        /// True only when the license is valid and not expired; because this is recomputed on every
        /// read, bindings see a new value only when a change notification for it is raised.
        /// </summary>
        public bool IsEliteAnalysisEnabled => FeatureLicenses.IsValidLicense && !FeatureLicenses.IsLicenseExpired;
        public bool IsEliteAnalysisPerpetual => FeatureLicenses.IsLicensePerpetual;

        // These are things used for displaying info in the About screen.
        public bool ShowTrialLicenseTitle => FeatureLicenses.IsValidLicense && FeatureLicenses.IsLicenseTemporary;
        /// <summary>
        /// Wraps the resource text in parentheses, e.g. "Trial" becomes "(Trial)".
        /// </summary>
        public string TrialLicenseTitle => "(" + BranoTroStrings.TrialLicenseTitle + ")";

        public AboutViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager, dialogService)
        {
            CloseCommand = new DelegateCommand(OnClose); RegisterCommand = new DelegateCommand(NavigateRegister);
            Utility.GetVersionAndBuild(out var version, out var build);
            // For example, a version of "2.1" is shown as "Version 2.1".
            FormattedVersion = "Version " + version;
            FormattedBuild = "Build " + build;

            var softwareLicenseFile = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.Documentation, "License.txt");
            // ReadAllText throws if the file is missing or unreadable, and the exception leaves
            // the constructor.
            SoftwareLicenseTerms = File.ReadAllText(softwareLicenseFile);

            IsLicenseHidden = true;
            ApplicationName = IsEliteAnalysisEnabled
                ? BranoTroStrings.LicensedAnalysisProductName
                : BranoTroStrings.StandardAnalysisProductName;
            // These three properties are computed, so they are announced here for bindings to read
            // them after construction.
            OnPropertyChanged("IsEliteAnalysisEnabled");
            OnPropertyChanged("ShowTrialLicenseTitle");
            OnPropertyChanged("TrialLicenseTitle");
        }

        private void NavigateRegister()
        {
            // Replaces the About view with the registration view inside the same settings region.
            RegionManager.RequestNavigate("SettingsRegion", "RegisterView");
        }

        public string ApplicationName
        {
            get
            {
                return _applicationName;
            }
            set
            {
                _applicationName = value;
                this.OnPropertyChanged("ApplicationName");
            }
        }

        protected void OnClose()
        {
            // Closes the screen by removing every view from the settings region.
            RegionManager.Regions["SettingsRegion"].RemoveAll();
        }
    }
}
