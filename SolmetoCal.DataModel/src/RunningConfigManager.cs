/*
 * Loads the running XML configuration once into a shared cache and serves its values by name,
 * chiefly the folder where test history is stored. The file is looked up in per-user app data,
 * then common app data, then the program folder, while saving always writes the per-user copy. The
 * file's last line is a comment carrying an MD5 checksum of the PageParameters section, which the
 * verifier checks and the saver carries over. The nested Config classes resolve their fields from
 * the cached document the first time they are touched, which triggers the load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Xml.Serialization;
using SolmetoCal.DataModel.Helpers;
using SolmetoCal.DataModel.Repositories;
using BranoTro.Common;
using BranoTro.Common.OS;

namespace SolmetoCal.DataModel
{
    public static class RunningConfigManager
    {
        /// <summary>
        /// Cached parsed document; never reset, so later edits to the file are not seen, and the
        /// Config fields keep pointing into this same object graph.
        /// </summary>
        private static gartatro _running;
        /// <summary>
        /// Resolved history root, reused once it is non-empty.
        /// </summary>
        private static string _applicationHistoryLocation;

        public static gartatro GetRunning()
        {
            if (_running != null)
            {
                return _running;
            }

            // FileMode.Open throws if no file exists at the resolved path; the cache then stays
            // null, so a later call tries again.
            var serializer = new XmlSerializer(typeof(gartatro));
            using (Stream fileStream = new FileStream(GetRunningPath(), FileMode.Open, FileAccess.Read))
            {
                _running = (gartatro) serializer.Deserialize(fileStream);
            }

            return _running;
        }

        private static gartatroConfiguration GetConfiguration(string name)
        {
            // Returns the first section with exactly this name, or null when none matches; the
            // item and parameter lookups below behave the same way.
            return GetRunning().configuration.FirstOrDefault(x => x.name == name);
        }

        private static gartatroConfigurationItem GetConfigurationItem(gartatroConfiguration config, string name)
        {
            return config.item.FirstOrDefault(x => x.name == name);
        }

        private static gartatroConfigurationItemParameter GetParameter(gartatroConfigurationItem item, string name)
        {
            return item.parameter.FirstOrDefault(x => x.name == name);
        }

        public static string GetApplicationHistoryLocation()
        {
            if (!string.IsNullOrEmpty(_applicationHistoryLocation))
            {
                // Already initialized
                return _applicationHistoryLocation;
            }

            var current = Config.SystemParameters.Software.ApplicationHistoryLocation.Value;
            // The configured location is tried first; if its drive is not ready or the folder
            // cannot be read or created, the default parameter is used without any check.
            if (CanAccessPath(current))
            {
                _applicationHistoryLocation = current;
            }
            else
            {
                _applicationHistoryLocation =
                    GetParameter(Config.SystemParameters.Software.software, "defaultApplicationHistoryLocation").Value;
            }
            return _applicationHistoryLocation;
        }

        /// <summary>
        /// Gets the history location for instrument with given serial number
        /// </summary>
        /// <param name="instrumentSerialNumber"></param>
        /// <returns></returns>
        public static string GetApplicationHistoryLocation(string instrumentSerialNumber)
        {
            // A root R and serial 42 give R combined with the instrument folder prefix followed by
            // 42.
            return Path.Combine(GetApplicationHistoryLocation(), Constants.InstrumentFolderPrefix + instrumentSerialNumber);
        }

        /// <summary>
        /// Gets the test location for instrument with given serial number
        /// </summary>
        /// <param name="instrumentSerialNumber"></param>
        /// <param name="folderPrefix"></param>
        /// <returns></returns>
        public static string GetTestPath(string folderPrefix, string instrumentSerialNumber)
        {
            // Each call stamps the current local time, so two calls can produce different folders;
            // keep the returned path when one folder is needed.
            var currentDate = DateTime.Now.ToString(Constants.ImageFolderDateTimeFormat);
            return Path.Combine(GetApplicationHistoryLocation(instrumentSerialNumber),
                folderPrefix + "_" + currentDate);
        }

        public static string GetHistoryRelativeTestPath(string folderPrefix, string instrumentSerialNumber)
        {
            var testPath = GetTestPath(folderPrefix, instrumentSerialNumber);
            var historyPath = GetApplicationHistoryLocation();
            // The test path is rebuilt here with a fresh timestamp, so it matches an earlier
            // GetTestPath result only if both fall in the same formatted time.
            return PathHelper.GetRelativePath(historyPath, testPath);
        }

        /// <summary>
        /// Returns true only if the drive root is ready (network share paths skip this check) and
        /// the folder can be read or created. Creating the folder is a side effect of the check.
        /// </summary>
        private static bool CanAccessPath(string path)
        {
            try
            {
                // Check if the drive exists
                if (!Path.GetPathRoot(path).StartsWith(@"\\") && !DriveInfo.GetDrives().Any(d => 
                        string.Equals(d.Name, Path.GetPathRoot(path), StringComparison.OrdinalIgnoreCase) && d.IsReady))
                {
                    return false;
                }

                // If folder exists then try to get folder's Access Control List
                if (Directory.Exists(path))
                {
                    var di = new DirectoryInfo(path);
                    // Called only for its exception: denied access throws and is turned into false
                    // below.
                    di.GetAccessControl();

                    return true;
                }

                // If folder doesn't exist try to create it
                Directory.CreateDirectory(path);
                return true;
            }
            catch (Exception _)
            {
                // Any exception, including one from a null or malformed path, reports the path as
                // inaccessible.
                return false;
            }
        }

        public static string GetRunningPath(bool appDataOnly = false)
        {
            var path = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.ApplicationData, gartatro.Filename);
            if (appDataOnly)
            {
                // Returns the per-user path even if that file does not exist yet, which is what
                // the saver needs as its write target.
                return path;
            }

            if (!File.Exists(path))
            {
                path = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.CommonApplicationData, gartatro.Filename);
            }
            if (!File.Exists(path))
            {
                // Neither data-folder copy exists yet: the copy shipped with the program, where
                // CalManager reads it too.
                path = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.AppDir, gartatro.Filename);
            }
            return path;
        }

        public static bool VerifyPageParametersChecksumMatches()
        {
            // Lines are rejoined with the platform newline before parsing, so the hashed inner XML
            // uses that line ending whatever the file's own endings are.
            var lines = File.ReadAllLines(GetRunningPath());
            var xml = string.Join(Environment.NewLine, lines);
            var doc = new System.Xml.XmlDocument();
            doc.LoadXml(xml);
            var node = doc.SelectSingleNode("/gartatro/configuration[@name='PageParameters']");
            var serializedData = node?.InnerXml;
            if (serializedData == null)
            {
                // A file without a PageParameters section hashes the empty string.
                serializedData = string.Empty;
            }

            var checksum = GetPageParametersChecksum();
            return Checksum.VerifyMd5(serializedData, checksum);
        }

        private static string GetPageParametersChecksum()
        {
            // Takes the final line and strips comment markers and all spaces, e.g. a last line of
            // <!-- ab12 --> yields ab12; an empty file makes Last throw.
            return File.ReadLines(GetRunningPath()).Last()
                .Replace("<!--", string.Empty)
                .Replace("-->", string.Empty)
                .Replace(" ", string.Empty);
        }

        public static void SaveSystemParameters(string applicationHistoryLocation, string defaultApplicationHistoryLocation, string ldapUri)
        {
            var running = GetRunning();
            var software = Config.SystemParameters.Software.software;

            // First throws if any of the three parameters is missing from the Software item.
            software.parameter.First(x => x.name == "applicationHistoryLocation").Value = applicationHistoryLocation;
            software.parameter.First(x => x.name == "defaultApplicationHistoryLocation").Value = defaultApplicationHistoryLocation;
            software.parameter.First(x => x.name == "ldapUri").Value = ldapUri;

            // Attaches the edited parameter collection to the Software item of the cached document
            // so that it is what gets serialized.
            running.configuration.Where(c => c.name == "SystemParameters")
                .SelectMany(c => c.item)
                .First(i => i.name == "Software")
                .parameter = software.parameter;

            // Read before the writer opens, because the StreamWriter truncates the per-user file,
            // which may be the same file holding the checksum.
            var checksum = GetPageParametersChecksum();
            var serializer = new XmlSerializer(typeof(gartatro));
            using (var writer = new StreamWriter(GetRunningPath(true)))
            {
                serializer.Serialize(writer, running);
                // Appended after the XML so it is the file's last line, where
                // GetPageParametersChecksum looks for it.
                writer.WriteLine("\r\n<!--" + checksum + "-->");
            }
        }

        public static class Config
        {
            public static class SystemParameters
            {
                /// <summary>
                /// These initializers run on first use of the nested classes and call GetRunning,
                /// so touching Config loads the file; a missing section or item surfaces as a type
                /// initialization error.
                /// </summary>
                private static readonly gartatroConfiguration systemParameters = GetConfiguration("SystemParameters");

                public static class Software
                {
                    public static readonly gartatroConfigurationItem software = GetConfigurationItem(systemParameters, "Software");
                    public static readonly gartatroConfigurationItemParameter ApplicationHistoryLocation = GetParameter(software, "applicationHistoryLocation");
                    public static readonly gartatroConfigurationItemParameter DefaultApplicationHistoryLocation = GetParameter(software, "defaultApplicationHistoryLocation");
                    public static readonly gartatroConfigurationItemParameter Version = GetParameter(software, "Version");
                    public static readonly gartatroConfigurationItemParameter LdapUri = GetParameter(software, "ldapUri");
                }
            }
        }
    }
}
