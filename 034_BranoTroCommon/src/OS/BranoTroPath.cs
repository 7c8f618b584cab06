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

        /// <summary>
        /// Path to the application binaries
        /// </summary>
        ApplicationBin,

        /// <summary>
        /// Path to the application configuration
        /// </summary>
        ApplicationConfig,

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

        /// <summary>
        /// Path to the application protocol experiments
        /// </summary>
        ApplicationProtocolsExperiment,

        /// <summary>
        /// Path to the application protocol configurations
        /// </summary>
        ApplicationProtocolsConfiguration,

        /// <summary>
        /// Path to the application data
        /// </summary>
        ApplicationData,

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

        /// <summary>
        /// Path to the application data for catridge
        /// </summary>
        AppDataCatridge,

        /// <summary>
        /// Path to the application data for core
        /// </summary>
        AppDataCore,

        /// <summary>
        /// Path to the application data for protocols
        /// </summary>
        AppDataProtocols,

        /// <summary>
        /// Path to the application data for log
        /// </summary>
        AppDataLog,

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

        /// <summary>
        /// Path to the user data for log
        /// </summary>
        UserDataLog,

        /// <summary>
        /// Path to the user data for experiment runs
        /// </summary>
        UserDataExperimentRuns,

        /// <summary>
        /// Path to the application data for history
        /// </summary>
        ApplicationHistory,

        /// <summary>
        /// Path to the application data data for application
        /// </summary>
        AppDataApplicationData,

        /// <summary>
        /// Path to the application software license
        /// </summary>
        ApplicationSoftwareLicense,

        //application data backup path.
        AppDataBackup,

        //application analysis parameters, e.g. mean shift parameters
        ApplicationAnalysisParameters,

        /// <summary>
        /// Values are implicit by position, so AppDataTemp has the highest number. Inserting a
        /// member earlier renumbers every path after it, which breaks any stored or mapped numeric
        /// value. New paths should be added after this one.
        /// </summary>
        AppDataTemp,
    }
}
