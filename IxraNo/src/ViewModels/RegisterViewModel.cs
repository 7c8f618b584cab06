/*
 * Drives the license registration screen: it reads license flags from the license controller,
 * derives a status text and decides which activation controls are visible. The user can activate
 * in two ways. One is to type a license code, check it against a pattern and save a .cid request
 * file. The other is to paste or load an activation key, have the controller process it and store
 * it in the registry. Releasing a license asks for confirmation, sends a deactivation request and,
 * if that fails, offers a local manual clear. Errors are reported as toasts, and the license data
 * is refreshed after a release and after a successful activation.
 */
using BranoTro.Common;
using BranoTro.Common.OS;
using BranoTro.Common.Strings.Properties;
using BranoTro.Common.UI;
using IxraNo.Interfaces;
using TalraLin;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Media;
using Unity;

namespace IxraNo.ViewModels
{
    internal class RegisterViewModel : BaseViewModel
    {
        #region Private members

        private string _licenseStatus;
        private IEnumerable<Tuple<string, StreamGeometry>> _licensedFeatureLabels;
        private bool _isValidLicense;
        private bool _isPerpetualLicense;
        private bool _isTemporaryLicense;
        private bool _isLicenseExpired;
        private string _licenseCode;
        private string _activationKeyString;
        private bool _showActivationProcess;
        private bool _showShowActivationProcessButton;

        #endregion Private members

        #region Singletons

        /// <summary>
        /// Resolved from the container on every read; this class keeps no reference of its own.
        /// </summary>
        private ILicenseController LicenseController => UnityIoC.AppContainer.Resolve<ILicenseController>();

        #endregion Singletons

        #region Commands

        public DelegateCommand CloseCommand
        {
            get;
            set;
        }

        public DelegateCommand LicenseCodeCommand
        {
            get;
            set;
        }

        public DelegateCommand BrowseActivationKeyCommand
        {
            get;
            set;
        }

        public DelegateCommand ActivateLicenseCommand
        {
            get;
            set;
        }

        public DelegateCommand ShowActivationProcessCommand
        {
            get;
            set;
        }

        public DelegateCommand DeactivateCodeCommand
        {
            get;
            set;
        }

        #endregion Commands

        #region Constructor

        /// <summary>
        /// No command gets a can-execute delegate, so each one can always run; CanAcquireKey and
        /// CanActivateLicense are separate properties, and the handlers repeat their own input
        /// checks.
        /// </summary>
        public RegisterViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager, dialogService)
        {
            CloseCommand = new DelegateCommand(OnClose);
            LicenseCodeCommand = new DelegateCommand(OnLicenseCode);
            BrowseActivationKeyCommand = new DelegateCommand(OnBrowseActivationKeyCommand);
            ActivateLicenseCommand = new DelegateCommand(OnActivateLicense);
            ShowActivationProcessCommand = new DelegateCommand(OnShowActivationProcessCommand);
            DeactivateCodeCommand = new DelegateCommand(OnDeactivateCode);
        }

        #endregion Constructor

        #region Operating methods

        /// <summary>
        /// The data is refreshed on each navigation here, so the screen reflects the controller's
        /// state at that moment.
        /// </summary>
        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            UpdateLicenseData();
        }

        protected void OnClose()
        {
            RegionManager.Regions["SettingsRegion"].RemoveAll();
        }

        #endregion Operating methods

        #region Properties

        public string LicenseStatus
        {
            get
            {
                return _licenseStatus;
            }
            set
            {
                _licenseStatus = value;
                OnPropertyChanged("LicenseStatus");
            }
        }

        public IEnumerable<Tuple<string, StreamGeometry>> LicensedFeatureLabels
        {
            get
            {
                return _licensedFeatureLabels;
            }
            set
            {
                _licensedFeatureLabels = value;
                OnPropertyChanged("LicensedFeatureLabels");
            }
        }

        public bool IsValidLicense
        {
            get
            {
                return _isValidLicense;
            }
            set
            {
                _isValidLicense = value;
                OnPropertyChanged("IsValidLicense");
            }
        }

        /// <summary>
        /// Bindings depend on this exact name, which is also the string passed to
        /// OnPropertyChanged.
        /// </summary>
        public bool IsPerpectualLicense
        {
            get
            {
                return _isPerpetualLicense;
            }
            set
            {
                _isPerpetualLicense = value;
                OnPropertyChanged("IsPerpectualLicense");
            }
        }

        public bool IsTemporaryLicense
        {
            get
            {
                return _isTemporaryLicense;
            }
            set
            {
                _isTemporaryLicense = value;
                OnPropertyChanged("IsTemporaryLicense");
            }
        }

        public bool IsLicenseExpired
        {
            get
            {
                return _isLicenseExpired;
            }
            set
            {
                _isLicenseExpired = value;
                OnPropertyChanged("IsLicenseExpired");
            }
        }

        /// <summary>
        /// Fourteen characters fits three groups of four joined by two dashes, e.g.
        /// "ABCD-1234-EF56"; a null code gives a null length, which is not equal to 14.
        /// </summary>
        public bool CanAcquireKey => LicenseCode?.Length == 14;

        public string LicenseCode
        {
            get
            {
                return _licenseCode;
            }
            set
            {
                _licenseCode = value;
                OnPropertyChanged("LicenseCode");
                // CanAcquireKey is derived from the code, so it is announced with every change.
                OnPropertyChanged("CanAcquireKey");
            }
        }

        public bool CanActivateLicense => ActivationKey.MayBeAValidActivationKeyString(ActivationKeyString);

        public string ActivationKeyString
        {
            get
            {
                return _activationKeyString;
            }
            set
            {
                _activationKeyString = value;
                OnPropertyChanged("ActivationKeyString");
                // CanActivateLicense depends on this string and is announced with it.
                OnPropertyChanged("CanActivateLicense");
            }
        }

        public bool ShowActivationProcess
        {
            get
            {
                return _showActivationProcess;
            }
            set
            {
                _showActivationProcess = value;
                OnPropertyChanged("ShowActivationProcess");
            }
        }

        public bool ShowShowActivationProcessButton
        {
            get
            {
                return _showShowActivationProcessButton;
            }
            set
            {
                _showShowActivationProcessButton = value;
                OnPropertyChanged("ShowShowActivationProcessButton");
            }
        }

        #endregion Properties

        #region Private methods

        private void UpdateLicenseData()
        {
            // Each flag falls back to false when either the controller or its FeatureLicense is
            // null.
            IsValidLicense = LicenseController?.FeatureLicense?.IsValidLicense ?? false;
            IsPerpectualLicense = LicenseController?.FeatureLicense?.IsLicensePerpetual ?? false;
            IsTemporaryLicense = LicenseController?.FeatureLicense?.IsLicenseTemporary ?? false;
            IsLicenseExpired = LicenseController?.FeatureLicense?.IsLicenseExpired ?? false;
            LicensedFeatureLabels = LicenseController.GetLicenseLabels();
            // Order sets priority: perpetual wins regardless of the other flags. For example,
            // temporary=true and expired=false shows the expiration as local time in "g" (short
            // date and time) format. Any other combination, including a valid license that is
            // neither perpetual nor temporary, shows "not available".
            if ((IsPerpectualLicense))
            {
                LicenseStatus = BranoTroStrings.EliteLicenseFeaturePerpetual;
            }
            else if ((IsTemporaryLicense && !IsLicenseExpired))
            {
                LicenseStatus = string.Format(BranoTroStrings.EliteLicenseFeatureTemporary, LicenseController.FeatureLicense.LicenseExpiration.ToLocalTime().ToString("g"));
            }
            else if ((IsTemporaryLicense && IsLicenseExpired))
            {
                LicenseStatus = BranoTroStrings.EliteLicenseExpired;
            }
            else
            {
                LicenseStatus = BranoTroStrings.EliteLicenseFeatureNotAvailable;
            }

            // An expired license shows the activation controls directly; a temporary, unexpired
            // license shows only the button that reveals them; otherwise neither is shown.
            ShowActivationProcess = IsLicenseExpired;
            ShowShowActivationProcessButton = !IsLicenseExpired && IsTemporaryLicense;
        }

        /// <summary>
        /// async void, so every exception must be caught here. The finally block runs even when the
        /// user cancels, so the license data is refreshed on every path.
        /// </summary>
        protected async void OnDeactivateCode()
        {
            try
            {
                // The Yes and No labels map to the dialog's OK and Cancel results; only Cancel
                // stops the release.
                if ((BranoTroMessageBoxes.ShowMessageBoxOKCancel(DialogService, BranoTroStrings.License_ReleaseLicenseConfirm, BranoTroStrings.ReleaseAnalysisCodeLabel, BranoTroStrings.YesButtonLabel, BranoTroStrings.NoButtonLabel, NotificationDialogViewModel.NotificationSeverities.Critical)) == ButtonResult.Cancel)
                {
                    return;
                }

                // Awaiting the request makes its failures land in the catch below.
                await LicenseController.SendDeactivationCode();
            }

            catch (Exception ex)
            {
                ToastNotifications.ShowErrorToast(string.Format(BranoTroStrings.ReleaseCodeRequestFailure, ex.Message), true);
                // When the online release fails, the user is offered a local clear instead.
                ManualDeactivateCode();
            }
            finally
            {
                UpdateLicenseData();
            }
        }

        protected void SaveManualLicenseCode()
        {
            try
            {
                // The pattern has no anchors, so IsMatch succeeds if the text contains three
                // dash-joined groups of four anywhere; "abcd-1234-ef56" matches after ToUpper.
                Regex rg = new Regex("([0-9A-Z]{4}[-]){2}([0-9A-Z]{4})");
                // LicenseCode must not be null here; OnLicenseCode rejects null or blank codes
                // before calling.
                if ((!rg.IsMatch(LicenseCode.ToUpper())))
                {
                    ToastNotifications.ShowWarningToast(BranoTroStrings.WrongLicenseCode, true);
                    return;
                }

                var saveFileDialog = new SaveFileDialog()
                {
                    DefaultExt = ".cid",
                    Filter = "CID (*.cid)|*.cid",
                    FileName = BranoTroEnvironment.MakeStringPathSafe("ComputerID_" + Environment.MachineName)
                };
                var result = saveFileDialog.ShowDialog();
                // ShowDialog returns a nullable bool; both null and false count as cancelled.
                if (!(result == true))
                {
                    return;
                }

                // The uppercased code is written, matching the form that was validated.
                LicenseController.SaveManualActivationFile(LicenseCode.ToUpper(), saveFileDialog.FileName);
                ToastNotifications.ShowInfoToast(string.Format(BranoTroStrings.ActivationFileSaveSuccess, saveFileDialog.FileName), true);
            }

            catch (Exception ex)
            {
                ToastNotifications.ShowErrorToast(string.Format(BranoTroStrings.ActivationFileSaveFailure, ex.Message), true);
            }
        }

        protected void ManualDeactivateCode()
        {
            // Any result other than OK, including closing the dialog, leaves the license
            // untouched.
            if ((BranoTroMessageBoxes.ShowMessageBoxOKCancel(DialogService, BranoTroStrings.DeactivationManualRequired, BranoTroStrings.ReleaseAnalysisCodeLabel, "Continue", "Cancel", NotificationDialogViewModel.NotificationSeverities.Critical)) != ButtonResult.OK)
            {
                return;
            }

            try
            {
                // Clears the license locally without any deactivation request.
                LicenseController.ClearLicense();
                ToastNotifications.ShowInfoToast(BranoTroStrings.ManualReleaseSuccessful, true);
            }

            catch (Exception ex)
            {
                ToastNotifications.ShowErrorToast(string.Format(BranoTroStrings.ManualReleaseFailed, ex.Message), true);
            }
        }

        protected void OnLicenseCode()
        {
            // Null or whitespace codes are ignored without a message.
            if ((string.IsNullOrWhiteSpace(LicenseCode)))
            {
                return;
            }
            SaveManualLicenseCode();
        }

        protected void OnShowActivationProcessCommand()
        {
            // Swaps the reveal button for the activation controls.
            ShowActivationProcess = true;
            ShowShowActivationProcessButton = false;
        }

        protected void OnBrowseActivationKeyCommand()
        {
            try
            {
                var openFileDialog = new OpenFileDialog()
                {
                    DefaultExt = ".key",
                    Filter = "KEY (*.key)|*.key"
                };
                var result = openFileDialog.ShowDialog();
                if (!(result == true))
                {
                    return;
                }

                var fileContent = File.ReadAllText(openFileDialog.FileName);
                // The file content is checked before assignment, so invalid content leaves the
                // current key in place.
                if (!(ActivationKey.MayBeAValidActivationKeyString(fileContent)))
                {
                    ToastNotifications.ShowWarningToast(BranoTroStrings.WrongActivationKeyFile, true);
                    return;
                }

                // Assigning through the property also announces CanActivateLicense.
                ActivationKeyString = fileContent;
            }

            catch (Exception ex)
            {
                ToastNotifications.ShowWarningToast(string.Format(BranoTroStrings.ActivationKeyFileOpenError, ex.Message), true);
            }
        }

        protected void OnActivateLicense()
        {
            // The key is checked again here because the command can run even when
            // CanActivateLicense is false.
            if ((ActivationKey.MayBeAValidActivationKeyString(ActivationKeyString)))
            {
                bool success = false;
                try
                {
                    success = LicenseController.ProcessActivationKey(ActivationKeyString, false);
                    if (success)
                    {
                        // The key is written under "License" in the current user's registry only
                        // after the controller accepts it.
                        SysUtils.SetCurrentUserRegistryString("License", ActivationKeyString);
                    }
                }
                catch (Exception ex)
                {
                    ToastNotifications.ShowWarningToast(string.Format(BranoTroStrings.ActivationCodeRequestFailed, ex.Message), true);
                }
                finally
                {
                    // Only success refreshes the data and clears both inputs; after a failure or
                    // exception the inputs stay, so the user can retry.
                    if (success)
                    {
                        UpdateLicenseData();
                        LicenseCode = string.Empty;
                        ActivationKeyString = string.Empty;
                    }
                }
            }
            else
            {
                // The fixed reason text fills the resource's format slot.
                ToastNotifications.ShowWarningToast(string.Format(BranoTroStrings.WrongActivationKey, "Wrong format."), true);
            }
        }

        #endregion Private methods
    }
}
