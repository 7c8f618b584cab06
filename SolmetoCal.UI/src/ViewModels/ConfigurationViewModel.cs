/*
 * Edits three software settings: the application history location, its default, and an LDAP URI.
 * They are read from RunningConfigManager when the view model is built. A later change to any of
 * them sets IsDirty, which enables OkCommand. OnSave writes all three back, clears IsDirty and
 * tells the user to restart.
 */
using System.Collections.Generic;
using SolmetoCal.DataModel;
using SolmetoCal.UI.Extensions;
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace SolmetoCal.UI.ViewModels {
    public class ConfigurationViewModel : BaseViewModel {
        private readonly IDialogService _dialogService;

        private string _applicationHistoryLocation;
        private string _defaultApplicationHistoryLocation;
        private string _ldapUri;

        #region Binders

        /// <summary>
        /// The setter is private. Only the PropertyChanged handler sets it to true, and only OnSave
        /// sets it back to false.
        /// </summary>
        private bool _isDirty;

        public bool IsDirty {
            get => _isDirty;
            private set => SetProperty(ref _isDirty, value);
        }

        public string LdapUri {
            get => _ldapUri;
            set => SetProperty(ref _ldapUri, value);
        }

        public string DefaultApplicationHistoryLocation {
            get => _defaultApplicationHistoryLocation;
            set => SetProperty(ref _defaultApplicationHistoryLocation, value);
        }

        public string ApplicationHistoryLocation {
            get => _applicationHistoryLocation;
            set => SetProperty(ref _applicationHistoryLocation, value);
        }

        #endregion

        #region Commands

        public DelegateCommand OkCommand { get; set; }

        #endregion

        public ConfigurationViewModel(
            IRegionManager regionManager,
            IDialogService dialogService
        ) : base(regionManager) {
            _dialogService = dialogService;

            Title = "Test Result Configuration";

            // These loads run before the PropertyChanged handler is attached, so the initial
            // assignments do not mark the view model dirty.
            ApplicationHistoryLocation = RunningConfigManager.Config.SystemParameters.Software.ApplicationHistoryLocation.Value;
            DefaultApplicationHistoryLocation = RunningConfigManager.Config.SystemParameters.Software.DefaultApplicationHistoryLocation.Value;
            LdapUri = RunningConfigManager.Config.SystemParameters.Software.LdapUri.Value;

            // ObservesCanExecute re-evaluates CanExecute whenever IsDirty raises PropertyChanged.
            // The OK button therefore stays disabled until the first edit.
            OkCommand = new DelegateCommand(OnSave).ObservesCanExecute(() => IsDirty);

            PropertyChanged += (sender, args) => {
                var propertyList = new List<string> {
                    nameof(DefaultApplicationHistoryLocation),
                    nameof(ApplicationHistoryLocation),
                    nameof(LdapUri)
                };

                // IsDirty's own change notification also reaches this handler. It is not in the
                // list, so setting IsDirty cannot trigger itself again.
                if (propertyList.Contains(args.PropertyName)) {
                    IsDirty = true;
                }
            };
        }

        private void OnSave() {
            RunningConfigManager.SaveSystemParameters(
                ApplicationHistoryLocation,
                DefaultApplicationHistoryLocation,
                LdapUri
            );

            // Clearing the flag disables OK until the next edit. The running configuration is not
            // reloaded, which is why the dialog asks for a restart.
            IsDirty = false;

            _dialogService.ShowOkDialog(
                "Configuration Saved.\nPlease restart the application for these changes to take effect.",
                "Configuration"
            );
        }
    }
}
