namespace BranoTro.Common.OS
{
    /// <summary>
    /// Enumerates the various paths of the BranoTro system/application/data files.
    /// </summary>
    public enum BranoTroPath
    {
        /// <summary>
        /// Path to the application
        /// </summary>
        Application,
        AppDir = Application,
        AppFolder = Application,
        InstrumentApplicationDir = Application,
        PATH_APPLICATION = Application,

        /// <summary>
        /// Path to the application binaries
        /// </summary>
        ApplicationBin,
        BIN = ApplicationBin,

        /// <summary>
        /// Path to the application configuration
        /// </summary>
        ApplicationConfig,
        Config = ApplicationConfig,
        DefaultConfigRoot = ApplicationConfig,
        DataBaseDirectory = ApplicationConfig,
        LogXmlFile = ApplicationConfig,

        /// <summary>
        /// Path to the application image templates
        /// </summary>
        ApplicationImageTemplates,

        /// <summary>
        /// Path to the application cartridge templates
        /// </summary>
        ApplicationCatridge,

        /// <summary>
        /// Path to the application core templates
        /// </summary>
        ApplicationCore,

        /// <summary>
        /// Path to the application protocols
        /// </summary>
        ApplicationProtocols,
        DataProtocolBaseDirectory = ApplicationProtocols,
        Operational = ApplicationProtocols,

        /// <summary>
        /// Path to the application protocol experiments
        /// </summary>
        ApplicationProtocolsExperiment,

        /// <summary>
        /// Path to the application protocol configurations
        /// </summary>
        ApplicationProtocolsConfiguration,
        DataOfficialProtocolsDirectory = ApplicationProtocolsConfiguration,

        /// <summary>
        /// Path to the application data
        /// </summary>
        ApplicationData,
        ProgramData = ApplicationData,
        ROOT_DATA = ApplicationData,
        AppDataFolder = ApplicationData,
        BranoTroCustom = ApplicationData,
        Instruments = ApplicationData,

        /// <summary>
        /// Path to the application data company
        /// </summary>
        AppDataCompany,

        /// <summary>
        /// Path to the application data for application
        /// </summary>
        AppDataApplication,

        /// <summary>
        /// Path to the application data for configuration
        /// </summary>
        AppDataConfiguration,
        ConfigFilesDirectory = AppDataConfiguration,
        ConfigRoot = AppDataConfiguration,
        PATH_CONFIGURATION = AppDataConfiguration,

        /// <summary>
        /// Path to the application data for catridge
        /// </summary>
        AppDataCatridge,
        CartridgeConfigurationFiles = AppDataCatridge,
        DataCartridgeBaseDirectory = AppDataCatridge,

        /// <summary>
        /// Path to the application data for core
        /// </summary>
        AppDataCore,
        ApplicationLocalData = AppDataCore,

        /// <summary>
        /// Path to the application data for protocols
        /// </summary>
        AppDataProtocols,
        ControlProtocol = AppDataProtocols,
        CustomProtocol = AppDataProtocols,
        Protocol = AppDataProtocols,
        DataCustomizedProtocolsDirectory = AppDataProtocols,

        /// <summary>
        /// Path to the application data for log
        /// </summary>
        AppDataLog,
        Logs = AppDataLog,
        LOG_PATH = AppDataLog,
        InstrumentLogFileDir = AppDataLog,
        BrineToApplicationLogFolder = AppDataLog,
        CentralAccumulation = AppDataLog,

        /// <summary>
        /// Path to the system for application
        /// </summary>
        SystemApplication,

        /// <summary>
        /// Path to the system for applications
        /// </summary>
        SystemApplications,

        /// <summary>
        /// Path to the user data
        /// </summary>
        UserData,
        Default = UserData,
        User_Settings = UserData,
        LocalExperimentDataPath = UserData,

        /// <summary>
        /// Path to the user data for log
        /// </summary>
        UserDataLog,

        /// <summary>
        /// Path to the user data for experiment runs
        /// </summary>
        UserDataExperimentRuns,
        AppCommon = UserDataExperimentRuns,
        Experiments = UserDataExperimentRuns,
        ExperimentPath = UserDataExperimentRuns,
        CentralExperiments = UserDataExperimentRuns,
        PATH_WORKING_STORAGE = UserDataExperimentRuns,
        User_Experiments = UserDataExperimentRuns,

        /// <summary>
        /// Path to the application data for history
        /// </summary>
        ApplicationHistory,

        /// <summary>
        /// Path to the application data data for application
        /// </summary>
        AppDataApplicationData,
        AppDataLocal = AppDataApplicationData,
        CommonData = AppDataApplicationData,
        CommonDataPath = AppDataApplicationData,
        CommonApplicationData = AppDataApplicationData,
        Data = AppDataApplicationData,

        /// <summary>
        /// Path to the application software license
        /// </summary>
        ApplicationSoftwareLicense,

        //application data backup path.
        AppDataBackup,
        ConfigBackup = AppDataBackup,

        //application analysis parameters, e.g. mean shift parameters
        ApplicationAnalysisParameters,

        /// <summary>
        /// Values are implicit by position, so AppDataTemp has the highest number. Inserting a
        /// member earlier renumbers every path after it, which breaks any stored or mapped numeric
        /// value. New paths should be added after this one.
        /// </summary>
        AppDataTemp,
        Documentation = AppDataTemp + 1,
        CurrentDir = Documentation + 1,
        DataRemoteCartridgeBaseDirectory = CurrentDir + 1,
        CurrentExperimentPath = DataRemoteCartridgeBaseDirectory + 1,
        TestResults = CurrentExperimentPath + 1,
    }
}
