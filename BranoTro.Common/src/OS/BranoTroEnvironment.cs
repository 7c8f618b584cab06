using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BranoTro.Common.OS
{
    /// <summary>
    /// Where each BranoTro application keeps its files, and the names and registry key it runs
    /// under. Each application calls Initialize with its type at start-up; before that the paths
    /// are those of BranoTroApplicationType.None.
    /// Install files (config, templates, protocols shipped with the program) are found under the
    /// application's own folder. Data files live under the company folder in the machine-wide
    /// application data folder (the per-user local one where that is not writable, as on Linux),
    /// one sub-folder per application. Experiment runs and user logs live under the company folder
    /// in the user's documents.
    /// </summary>
    public static class BranoTroEnvironment
    {
        private const string CompanyName = "GartaTro";
        private const string ProductName = "BranoTro EOS";

        /// <summary>
        /// The run folder root, relative to the data share of an instrument and to UserData.
        /// </summary>
        public const string ExperimentRunFolder = "ExperimentRuns";

        /// <summary>
        /// The file name of an application's experiment run log.
        /// </summary>
        public const string RunLogFilename = "ExperimentRunLog.json";

        public static BranoTroApplicationType ApplicationType { get; private set; } = BranoTroApplicationType.None;

        public static void Initialize(BranoTroApplicationType applicationType)
        {
            ApplicationType = applicationType;
        }

        public static string ApplicationName => ApplicationTypeToSoftwareName(ApplicationType);

        /// <summary>
        /// Version of the running program, "major.minor.build.revision".
        /// </summary>
        public static string ApplicationVersionAndBuild =>
            (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version?.ToString() ?? string.Empty;

        /// <summary>
        /// Registry key of the product, relative to HKEY_CURRENT_USER or HKEY_LOCAL_MACHINE.
        /// </summary>
        public static string RegistryKey => $@"SOFTWARE\{CompanyName}\{ProductName}";

        public static string GetCurrentUserRegistryKey => $@"HKEY_CURRENT_USER\{RegistryKey}";

        public static string LocalMachineRegistryKey => $@"HKEY_LOCAL_MACHINE\{RegistryKey}";

        /// <summary>
        /// The root of the drive holding the user data (experiment runs), for free-space checks.
        /// </summary>
        public static string UserDataDrive => Path.GetPathRoot(GetUserDataRoot());

        public static string ApplicationTypeToSoftwareName(BranoTroApplicationType applicationType)
        {
            switch (applicationType)
            {
                case BranoTroApplicationType.Instrument: return "BrineTo";
                case BranoTroApplicationType.Calibration: return "SolmetoCal";
                case BranoTroApplicationType.CentralPC: return "BranoTro";
                case BranoTroApplicationType.Analysis: return "IxraNo";
                case BranoTroApplicationType.BootLoader: return "BootLoader";
                case BranoTroApplicationType.EOSManager: return "EOS Manager";
                case BranoTroApplicationType.DebugCommandConsole: return "Debug Command Console";
                default: return ProductName;
            }
        }

        /// <summary>
        /// Replaces each character that Windows does not allow in a file name (and control
        /// characters) with '_', so the name is valid on every system the files travel to.
        /// </summary>
        public static string MakeStringPathSafe(string name)
        {
            if (name == null)
                return null;
            char[] invalid = Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).ToArray();
            char[] chars = name.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (char.IsControl(chars[i]) || invalid.Contains(chars[i]))
                    chars[i] = '_';
            }
            return new string(chars);
        }

        public static string GetApplicationPath(BranoTroPath path)
        {
            return GetApplicationPath(ApplicationType, path);
        }

        /// <summary>
        /// The folder of path for the given application. Data folders are created when missing;
        /// install folders are not.
        /// </summary>
        public static string GetApplicationPath(BranoTroApplicationType applicationType, BranoTroPath path)
        {
            string software = ApplicationTypeToSoftwareName(applicationType);
            string app = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string company = Path.Combine(GetDataRoot(), CompanyName);
            string appData = Path.Combine(company, software);
            string userData = Path.Combine(GetUserDataRoot(), software);

            switch (path)
            {
                case BranoTroPath.Application: return app;
                case BranoTroPath.ApplicationBin: return app;
                case BranoTroPath.ApplicationConfig: return Path.Combine(app, "Config");
                case BranoTroPath.ApplicationImageTemplates: return Path.Combine(app, "ImageTemplates");
                case BranoTroPath.ApplicationCatridge: return Path.Combine(app, "Cartridges");
                case BranoTroPath.ApplicationCore: return Path.Combine(app, "Cores");
                case BranoTroPath.ApplicationProtocols: return Path.Combine(app, "Protocols");
                case BranoTroPath.ApplicationProtocolsExperiment: return Path.Combine(app, "Protocols", "Experiment");
                case BranoTroPath.ApplicationProtocolsConfiguration: return Path.Combine(app, "Protocols", "Configuration");
                case BranoTroPath.ApplicationAnalysisParameters: return Path.Combine(app, "AnalysisParameters");
                case BranoTroPath.Documentation: return Path.Combine(app, "Documentation");
                case BranoTroPath.CurrentDir: return Directory.GetCurrentDirectory();
                case BranoTroPath.ApplicationData: return Ensure(appData);
                case BranoTroPath.AppDataCompany: return Ensure(company);
                case BranoTroPath.AppDataApplication: return Ensure(appData);
                case BranoTroPath.AppDataConfiguration: return Ensure(Path.Combine(appData, "Configuration"));
                case BranoTroPath.AppDataCatridge: return Ensure(Path.Combine(appData, "Cartridges"));
                case BranoTroPath.DataRemoteCartridgeBaseDirectory: return Ensure(Path.Combine(appData, "Cartridges", "Remote"));
                case BranoTroPath.AppDataCore: return Ensure(Path.Combine(appData, "Cores"));
                case BranoTroPath.AppDataProtocols: return Ensure(Path.Combine(appData, "Protocols"));
                case BranoTroPath.AppDataLog: return Ensure(Path.Combine(appData, "Logs"));
                case BranoTroPath.ApplicationHistory: return Ensure(Path.Combine(appData, "History"));
                case BranoTroPath.AppDataApplicationData: return Ensure(Path.Combine(appData, "Data"));
                case BranoTroPath.ApplicationSoftwareLicense: return Ensure(Path.Combine(appData, "License"));
                case BranoTroPath.AppDataBackup: return Ensure(Path.Combine(appData, "Backup"));
                case BranoTroPath.AppDataTemp: return Ensure(Path.Combine(appData, "Temp"));
                case BranoTroPath.SystemApplications: return Ensure(company);
                case BranoTroPath.SystemApplication: return Ensure(appData);
                case BranoTroPath.UserData: return Ensure(userData);
                case BranoTroPath.UserDataLog: return Ensure(Path.Combine(userData, "Logs"));
                case BranoTroPath.UserDataExperimentRuns: return Ensure(Path.Combine(userData, ExperimentRunFolder));
                case BranoTroPath.CurrentExperimentPath: return Ensure(Path.Combine(userData, ExperimentRunFolder, "Current"));
                case BranoTroPath.TestResults: return Ensure(Path.Combine(userData, "TestResults"));
                default: return Ensure(appData);
            }
        }

        public static string GetApplicationFilePath(BranoTroPath path, string filename)
        {
            return GetApplicationFilePath(ApplicationType, path, filename);
        }

        public static string GetApplicationFilePath(BranoTroApplicationType applicationType, BranoTroPath path, string filename)
        {
            return Path.Combine(GetApplicationPath(applicationType, path), filename);
        }

        private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>
        /// The machine-wide application data folder on Windows (ProgramData); the user's local
        /// application data elsewhere, where the machine-wide one is read-only.
        /// </summary>
        private static string GetDataRoot()
        {
            string root = Environment.GetFolderPath(IsWindows
                ? Environment.SpecialFolder.CommonApplicationData
                : Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(root))
                root = Path.GetTempPath();
            return root;
        }

        private static string GetUserDataRoot()
        {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (string.IsNullOrEmpty(root))
                root = GetDataRoot();
            return Path.Combine(root, CompanyName);
        }

        private static string Ensure(string folder)
        {
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
