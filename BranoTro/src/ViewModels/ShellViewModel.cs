/*
 * Backs the main window. When the window loads, it reads cartridge definitions, protocols, the
 * main configuration and the stain settings into the shared CentralSystemData, starts the host
 * connector, and then initializes CentralControl and the experiment logger. When the window
 * closes, it refuses to close while an experiment, archive compression or file transfer is
 * running. Otherwise it closes the connector and the logger and ends the process. All
 * collaborators are singletons taken from UnityIoC.AppContainer, so this class relies on
 * App.RegisterTypes having run first.
 */
using BranoTro.CntControl;
using BranoTro.Common.OS;
using BranoTro.Common.Strings.Properties;
using BranoTro.Common;
using BranoTro.Common.UI;
using BranoTro.CtConnector;
using BranoTro.DataModel;
using BranoTro.ExceptionHandler;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Unity;


namespace BranoTro.ViewModels
{
    public class ShellViewModel : BindableBase
    {
        private IDialogService _dialogService;
        private CentralSystemData _centralSystemData;

        private string _title = BranoTroStrings.CentralPCApplicationName;
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        protected IDialogService DialogService { get { return _dialogService; } }

        public DelegateCommand LoadApplicationCommand { get; set; }
        public DelegateCommand<CancelEventArgs> AppClosingCommand { get; set; }

        public ShellViewModel(IDialogService dialogService)
        {
            // Resolved from the static container, not injected, so it is the same instance that
            // received the command-line arguments at startup.
            _centralSystemData = (CentralSystemData)UnityIoC.AppContainer.Resolve(typeof(CentralSystemData));
            _dialogService = dialogService;
            LoadApplicationCommand = new DelegateCommand(OnLoadApplicationCommand);
            AppClosingCommand = new DelegateCommand<CancelEventArgs>(OnAppClosingCommand);
        }

        #region Load Application Command

        private void OnLoadApplicationCommand()
        {
            
            // Any exception in this block stops the remaining loading steps and shows a warning,
            // but the CentralControl and logger setup after the catch still runs.
            try
            {



                // load all the cartridge definitions from
                _centralSystemData.LoadCartridgeDefinitions(BranoTroEnvironment.GetApplicationPath
                    (BranoTroPath.DataCartridgeBaseDirectory));
                // Cartridge definitions are read from both the local and the remote cartridge
                // directories into the same data model.
                _centralSystemData.LoadCartridgeDefinitions(BranoTroEnvironment.GetApplicationPath
                    (BranoTroPath.DataRemoteCartridgeBaseDirectory));

                // load all the official protocols
                _centralSystemData.LoadProtocols(BranoTroEnvironment.GetApplicationPath(BranoTroPath.DataProtocolBaseDirectory), null, true);
                // The three protocol loads differ only in the directory and in the two extra
                // arguments; the customized directory is the only one given the base protocol
                // directory as its second argument.
                _centralSystemData.LoadProtocols(BranoTroEnvironment.GetApplicationPath(BranoTroPath.DataOfficialProtocolsDirectory), null, false);
                _centralSystemData.LoadProtocols(
                    BranoTroEnvironment.GetApplicationPath(BranoTroPath.DataCustomizedProtocolsDirectory),
                    BranoTroEnvironment.GetApplicationPath(BranoTroPath.DataProtocolBaseDirectory), true);


                //
                // Loading Default Configuration file
                // check for user configuration, if not, use built-in
                string userConfigPath =
                    BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.ConfigFilesDirectory,
                    "Config.json");

                // The user's Config.json wins; the built-in DefaultConfig.json is used only when
                // no user file exists.
                if (File.Exists(userConfigPath) == false)
                {
                    userConfigPath = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.DataBaseDirectory,
                        "DefaultConfig.json");
                }
                // This load must come before the connector setup, which reads HostIP and HostPort
                // from CentralPCConfig.
                _centralSystemData.LoadDefaultConfiguration(userConfigPath);

                CntConnectorWrapper connector = (CntConnectorWrapper)UnityIoC.AppContainer.Resolve(typeof(CntConnectorWrapper));

                // Connector is initialized once the configuration holding its host IP and port is loaded
                connector.Initializer(_centralSystemData.CentralPCConfig.HostIP, _centralSystemData.CentralPCConfig.HostPort);

                // Loading stains configuration file
                string userStainPath =
                    BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.ConfigFilesDirectory,
                    "stains.json");
                // The path is stored even when the file does not exist yet, so later saves know
                // where to write it.
                _centralSystemData.UserStainConfigurationFilePath = userStainPath; // storing the path for save
                                                                                   // Check for file
                try
                {
                    // A missing file, or any error while loading it, is ignored on purpose so that
                    // the stain settings never abort startup.
                    if (File.Exists(userStainPath) == true)
                    {
                        _centralSystemData.CentralPCConfig.LoadStainConfiguration(userStainPath);
                    }
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                // Load errors go to the console and are also shown to the user as a warning
                // dialog.
                Console.WriteLine(ex.Message);
                BranoTroMessageBoxes.ShowMessageBoxAccept(_dialogService,
                    ex.Message,
                    BranoTroStrings.CentralPCApplicationName,
                    BranoTroStrings.OKButtonLabel,
                    NotificationDialogViewModel.NotificationSeverities.Warning);
            }
          
            // Getting data from other module instead

            CentralControl centralControl;

            // This runs after the catch, so the instrument configuration file is read even if the
            // loading above failed.
            centralControl = (CentralControl)UnityIoC.AppContainer.Resolve(typeof(CentralControl));
        
            centralControl.ReadInstrumentConfigurationFile();
            ExperimentLogController experimentLogController = (ExperimentLogController)UnityIoC.AppContainer.Resolve(typeof(ExperimentLogController));
            experimentLogController.Initialize();

            // The version is appended each time the command runs; one run gives "Name - version".
            Title = Title + " - " + centralControl.ServerSoftwareVersion;

        }
        #endregion

        #region Application Closing Handling

        /// <summary>
        /// Any check that fails sets e.Cancel and returns, which keeps the window open. If all
        /// checks pass, the process ends here.
        /// </summary>
        private void OnAppClosingCommand(CancelEventArgs e)
        {
            try
            {

                // The checks are made in a fixed order: running experiment, then archive
                // compression, then log or file transfer activity.
                CentralControl centralControl = (CentralControl)UnityIoC.AppContainer.Resolve(typeof(CentralControl));

                ExperimentLogController expLogController = (ExperimentLogController)UnityIoC.AppContainer.Resolve(typeof(ExperimentLogController));

                // check for running experiment
                if (centralControl.AnyInstrumentRunningExperiment())
                {

                    BranoTroMessageBoxes.ShowMessageBoxAccept(_dialogService,
                        BranoTroStrings.EOSCannotBeClosed,
                        BranoTroStrings.ExitTitle,
                         BranoTroStrings.OKButtonLabel,
                    NotificationDialogViewModel.NotificationSeverities.Warning);
                    // Setting Cancel on the window's closing event keeps the application open.
                    e.Cancel = true; // disable exit
                    return;
                }

                // check for Archive file running
                if (expLogController.ArchiveFilesInProgress)
                {
                    BranoTroMessageBoxes.ShowMessageBoxAccept(_dialogService,
                        BranoTroStrings.EOSCannotBeClosedWhileCompressRuns,
                        BranoTroStrings.ExitTitle,
                         BranoTroStrings.OKButtonLabel,
                         NotificationDialogViewModel.NotificationSeverities.Warning);
                    e.Cancel = true; // disable exit
                    return;
                }

                // Check for transfers in progress
                if (expLogController.ExperimentLogBusy || centralControl.AnyInstrumentFileTransferRunning == true)
                {
                    // Either a busy experiment log or an instrument file transfer is enough to
                    // block the exit.
                    BranoTroMessageBoxes.ShowMessageBoxAccept(_dialogService,
                         BranoTroStrings.EOSCannotBeClosedTransfers,
                         BranoTroStrings.ExitTitle,
                          BranoTroStrings.OKButtonLabel,
                          NotificationDialogViewModel.NotificationSeverities.Warning);
                    e.Cancel = true; // disable exit
                    return;
                }

                // Closing HOST connections
                CntConnectorWrapper connector = (CntConnectorWrapper)UnityIoC.AppContainer.Resolve(typeof(CntConnectorWrapper));

                // Connections are closed before the logger, and both happen before the process is
                // ended.
                connector.CloseAll(true);

                // Close Logging System
                expLogController.CloseAll();


                // Environment.Exit ends the process directly, so the normal WPF shutdown after
                // this event does not run. Any exception before this point is swallowed, and the
                // window then closes without the cleanup.
                Environment.Exit(Environment.ExitCode);
            }
            catch { }
            
        }
        #endregion
    }
}
