using System;
using System.IO;
using System.Threading;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace BranoTro.Common
{
    /// <summary>
    /// log4net set-up for the applications, and the extra per-experiment log file that is added
    /// to the root logger while an experiment runs.
    /// </summary>
    public static class Logger
    {
        private const string ExperimentAppenderName = "ExperimentLog";
        private const string ExperimentLogSubFolder = "Logs";
        private const string LogPattern = "%date [%thread] %-5level %logger - %message%newline";

        private static readonly object _lock = new object();
        private static FileAppender _experimentAppender;
        private static long _dataSessionCounter;

        /// <summary>
        /// Configures log4net from configFile, which may use %property{LogFolder} for logFolder.
        /// Without the file, everything is logged to a rolling file in logFolder.
        /// </summary>
        public static void InitLogger(FileInfo configFile, string logFolder)
        {
            if (!string.IsNullOrEmpty(logFolder))
                Directory.CreateDirectory(logFolder);
            GlobalContext.Properties["LogFolder"] = logFolder;

            if (configFile != null && configFile.Exists)
            {
                XmlConfigurator.Configure(configFile);
                return;
            }

            var hierarchy = (Hierarchy)LogManager.GetRepository();
            var appender = new RollingFileAppender
            {
                Name = "RollingFile",
                File = Path.Combine(logFolder ?? string.Empty, "BranoTro.log"),
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Date,
                StaticLogFileName = true,
                // Minimal lock: the instrument sends its running log to the central (SendLogFiles).
                LockingModel = new FileAppender.MinimalLock(),
                Layout = CreateLayout(),
            };
            appender.ActivateOptions();
            BasicConfigurator.Configure(hierarchy, appender);
        }

        /// <summary>
        /// The folder the experiment's log files go to, below the experiment folder.
        /// </summary>
        public static string GetExperimentLoggingPath(string experimentFolder)
        {
            string path = Path.Combine(experimentFolder, ExperimentLogSubFolder);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Sends all log output, as well, to logName.log in the experiment's logging folder, until
        /// ClearExperimentLogging. A previous experiment log is closed first.
        /// </summary>
        public static void ConfigureExperimentLogging(string experimentFolder, string logName)
        {
            lock (_lock)
            {
                ClearExperimentLogging();
                var appender = new FileAppender
                {
                    Name = ExperimentAppenderName,
                    File = Path.Combine(GetExperimentLoggingPath(experimentFolder), logName + ".log"),
                    AppendToFile = true,
                    Layout = CreateLayout(),
                };
                appender.ActivateOptions();
                var hierarchy = (Hierarchy)LogManager.GetRepository();
                hierarchy.Root.AddAppender(appender);
                hierarchy.Configured = true;
                _experimentAppender = appender;
            }
        }

        /// <summary>
        /// Stops and closes the experiment log; nothing happens when there is none.
        /// </summary>
        public static void ClearExperimentLogging()
        {
            lock (_lock)
            {
                if (_experimentAppender == null)
                    return;
                var hierarchy = (Hierarchy)LogManager.GetRepository();
                hierarchy.Root.RemoveAppender(_experimentAppender);
                _experimentAppender.Close();
                _experimentAppender = null;
            }
        }

        /// <summary>
        /// A new identifier, unique within the program run, that tags the log lines of one data
        /// session (e.g. one focus stack) so they can be picked out later.
        /// </summary>
        public static string GetDataSessionID()
        {
            long n = Interlocked.Increment(ref _dataSessionCounter);
            return $"{DateTime.Now:yyyyMMdd_HHmmss}_{n}";
        }

        private static PatternLayout CreateLayout()
        {
            var layout = new PatternLayout(LogPattern);
            layout.ActivateOptions();
            return layout;
        }
    }
}
