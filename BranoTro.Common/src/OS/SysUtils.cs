using BranoTro.Common.Extensions;
using Microsoft.Win32;
using Prism.Events;
using System;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows;
using Unity;

// NOTE: We don't want to reference Log due to a cyclical dependency
using log = log4net;

namespace BranoTro.Common.OS
{
    /// <summary>
    /// Used to notify subscribers that the current user administrator check finished.
    /// </summary>
    public class AdminCheckingCompletionEvent : PubSubEvent { }

    /// <summary>
    /// Some Windows utility functions.
    /// </summary>
    public class SysUtils
    {
        /// <summary>
        /// The log4net logger is used directly because referencing the project's Log wrapper would
        /// create a cyclic dependency.
        /// </summary>
        private static readonly log.ILog LCLog = log.LogManager.GetLogger("Service");
        private static object check_admin_lock = new object();
        private static bool _isCurrentUserAdmin = false;
        /// <summary>
        /// This starts true, so IsCurrentUserAdmin reports false until CheckUserAdminStatus has run
        /// once.
        /// </summary>
        private static bool _isChecking = true;

        /// <summary>
        /// Gets the prism event aggregator allowing any objects to subscribe/publish events.
        /// </summary>
        public static IEventAggregator EventAggregator => UnityIoC.AppContainer?.Resolve<IEventAggregator>();

        /// <summary>
        /// Gets whether the current log on user is usually a windows administrator
        /// account on local PC or in domain.
        /// </summary>
        /// <remarks>
        /// During checking is happening, this method returns false.
        /// Users can subscribe to AdminCheckingCompletionEvent. The event will be
        /// raised after the check completes.
        /// </remarks>
        public static bool IsCurrentUserAdmin
        {
            get
            {
                // While the check is pending, this returns false even for administrators. Callers
                // needing the real answer should wait for AdminCheckingCompletionEvent.
                if (_isChecking) return false;

                return _isCurrentUserAdmin;
            }
        }

        /// <summary>
        /// Gets whether user admin checking has been done.
        /// </summary>
        public static bool IsCheckingUserAdminDone => _isChecking == false;

        /// <summary>
        /// Checks whether the current log on user is a windows administrator
        /// account on local PC or in domain.
        /// </summary>
        public static void CheckUserAdminStatus()
        {
            try
            {
                lock (check_admin_lock)
                {
                    // The flag is reset first, so any failure below leaves the user treated as a
                    // non-administrator.
                    _isCurrentUserAdmin = false;

                    using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                    {
                        PrincipalContext pContext;

                        try
                        {
                            // This throws ActiveDirectoryObjectNotFoundException when the PC is
                            // not in a domain, which sends the lookup to the local machine
                            // context.
                            System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain();

                            try
                            {
                                pContext = new PrincipalContext(ContextType.Domain);
                            }
                            catch (PrincipalServerDownException)
                            {
                                // The machine is domain-joined but no domain controller can be
                                // reached, so fall back to local group membership.
                                pContext = new PrincipalContext(ContextType.Machine);
                            }
                        }
                        catch (System.DirectoryServices.ActiveDirectory.ActiveDirectoryObjectNotFoundException)
                        {
                            //We can get this exception if the system is not on a Domain
                            //Since we do not have a PDC, just use the Machine Context and check
                            //for local group membership

                            pContext = new PrincipalContext(ContextType.Machine);
                        }

                        UserPrincipal user = UserPrincipal.FindByIdentity(pContext, identity.Name);
                        if (user is not null)
                        {
                            var groups = user.GetAuthorizationGroups();
                            // Group membership is resolved transitively, so nested groups
                            // containing any of these administrator SIDs also count.
                            _isCurrentUserAdmin = groups.Any(principal =>
                                (principal.Sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid))
                                || (principal.Sid.IsWellKnown(WellKnownSidType.AccountDomainAdminsSid))
                                || (principal.Sid.IsWellKnown(WellKnownSidType.AccountAdministratorSid))
                                || (principal.Sid.IsWellKnown(WellKnownSidType.AccountEnterpriseAdminsSid))
                                );
                        }
                    }
                }
            }
            catch
            {
            }

            // This is set and published even when the check threw, so subscribers are always
            // notified and the result defaults to false.
            _isChecking = false;

            // Notify subscribers that the check is done.
            EventAggregator?.GetEvent<AdminCheckingCompletionEvent>().Publish();
        }

        /// <summary>
        /// Sets the system time for this PC running the software.
        /// </summary>
        /// <param name="time">The time to set, in an X hour, X min, X sec format.</param>
        public static void SetSystemTime(string time)
        {
            LCLog.Debug($"Time before sync to {time}: {DateTime.Now.ToString("HH:mm:ss.ff")}");

            try
            {
                bool success = false;

                // Rejects cmd metacharacters before the value is placed unquoted on a "cmd /c"
                // command line.
                ValidateCommandArgument(time);

                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = "cmd",
                    Arguments = $"/c time {AddOneSecond(time)}",
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                var proc = Process.Start(psi);
                if (proc is not null)
                {
                    proc.WaitForExit();

                    LCLog.Debug($"Time after sync to {time}: {DateTime.Now.ToString("HH:mm:ss.ff")}");

                    success = proc.ExitCode == 0;
                }

                if (!success)
                    throw new Exception("Change system time error.");
            }
            catch (Exception e)
            {
                // Every failure, including argument validation, is rethrown as
                // InvalidTimeZoneException. Callers must catch that type.
                throw new InvalidTimeZoneException(e.Message);
            }
        }

        /// <summary>
        /// Expects "H:M:S" with an optional ".fraction". Fewer than three colon parts throw
        /// IndexOutOfRangeException, and a non-numeric second throws FormatException.
        /// </summary>
        private static string AddOneSecond(string time_with_fraction)
        {
            char[] r = new char[] { '.' };
            char[] r2 = new char[] { ':' };

            string[] time = time_with_fraction.Split(r);
            string[] hms_values = time[0].Split(r2); // remove the fraction

            int newSec = Convert.ToInt32(hms_values[2]) + 1; // Add one second to handle cases "XX:XX:59.FF". DateTime handles this.

            // Fixed MAM-934. The error message is due to the time added. DateTime handles this.
            if (newSec > 59) newSec = 59;

            return string.Format("{0}:{1}:{2}", hms_values[0], hms_values[1], newSec);
        }

        /// <summary>
        /// Quotes using Windows command-line rules. Backslashes are doubled only when they come
        /// before a quote or the closing quote. For example, a\"b becomes "a\\\"b".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value ?? string.Empty)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            // Trailing backslashes are doubled so they do not escape the closing quote. For
            // example, C:\ becomes "C:\\".
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        private static void ValidateCommandArgument(string value)
        {
            if (value != null && value.IndexOfAny(new[] { '&', '|', '<', '>', '^', '"', '%', '(', ')', '\r', '\n' }) >= 0)
                throw new ArgumentException("Invalid characters in command argument.");
        }

        /// <summary>
        /// Sets the system date for this PC running the software.
        /// </summary>
        /// <param name="date">The date to set.  Format should match the local system date format.</param>
        public static void SetSystemDate(string date)
        {
            LCLog.Debug($"Date before sync to {date}: {DateTime.Now}");

            try
            {
                bool success = false;

                // The date goes to "cmd /c date" unquoted, so it must pass the same metacharacter
                // check and match the system's locale date format.
                ValidateCommandArgument(date);

                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = "cmd",
                    Arguments = $"/c date {date}",
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                var proc = Process.Start(psi);
                if (proc is not null)
                {
                    proc.WaitForExit();

                    LCLog.Debug($"Date after sync to {date}: {DateTime.Now}");

                    success = proc.ExitCode == 0;
                }

                if (!success)
                    throw new Exception("Change system date error.");
            }
            catch (Exception e)
            {
                throw new InvalidTimeZoneException(e.Message);
            }
        }

        /// <summary>
        /// Sets the system time zone.
        /// </summary>
        /// <param name="timeZoneId">The time zone Id, e.g. Pacific Standard Time.</param>
        public static void SetSystemTimeZone(string timeZoneId)
        {
            LCLog.Debug($"Timezone before sync to {timeZoneId}: {TimeZoneInfo.Local}");

            try
            {
                bool success = false;

                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = "tzutil.exe",
                    Arguments = $"/s {QuoteArgument(timeZoneId)}",
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                var proc = Process.Start(psi);
                if (proc is not null)
                {
                    proc.WaitForExit();

                    // TimeZoneInfo caches the local zone. Without clearing it, TimeZoneInfo.Local
                    // keeps reporting the old zone in this process.
                    TimeZoneInfo.ClearCachedData();

                    LCLog.Debug($"Timezone after sync to {timeZoneId}: {TimeZoneInfo.Local}");

                    success = proc.ExitCode == 0;
                }

                if (!success)
                    throw new Exception("Change system timezone error.");
            }
            catch (Exception e)
            {
                throw new InvalidTimeZoneException(e.Message);
            }
        }

        /// <summary>
        /// Gets the first writable removable drive with enough free space.
        /// </summary>
        /// <param name="minSizeBytes">The minimum free space in bytes. Default = 0.</param>
        /// <returns>The drive name, or null if none is found.</returns>
        public static string GetAttachedUSBDriveLetter(long minSizeBytes = 0)
        {
            var availableDrives = DriveInfo.GetDrives()
                .Where(x => x.DriveType == DriveType.Removable)
                .OrderBy(x => x.Name);
                
            foreach (var drive in availableDrives)
            {
                if (!drive.IsReady)
                    continue;

                // Drives whose root is read-only are skipped, both here and in the count below.
                if (drive.RootDirectory.Attributes.HasFlag(FileAttributes.ReadOnly))
                    continue;

                // The default of 0 accepts any writable removable drive regardless of free space.
                if (drive.AvailableFreeSpace < minSizeBytes)
                    continue;

                return drive.Name;   // drive letter
            }
            return null;
        }

        public static int GetNumberOfAttachedUSBDrives()
        {
            var availableDrives = DriveInfo.GetDrives()
                .Where(x => x.DriveType == DriveType.Removable)
                .OrderBy(x => x.Name);
            var count = 0;
            foreach (var drive in availableDrives)
            {
                if (!drive.IsReady)
                    continue;

                if (drive.RootDirectory.Attributes.HasFlag(FileAttributes.ReadOnly))
                    continue;

                count++;
            }
            return count;
        }

        public static long GetDriveSpace(string path)
        {
            DriveInfo driveInfo = new DriveInfo(path);
            return driveInfo.AvailableFreeSpace;
        }

        public static void DisconnectNetworkDrive(string drive)
        {
            // Expects a form like "X:". Nothing happens if the drive is not currently mapped.
            if (!Directory.GetLogicalDrives().Contains(drive + @"\")) return;

            ProcessStartInfo pi = new ProcessStartInfo();
            pi.FileName = @"net.exe";
            pi.UseShellExecute = false;
            pi.CreateNoWindow = true;
            pi.Arguments = @"use " + drive + " /delete";
            Process.Start(pi).WaitForExit();

            // net.exe's exit code is ignored. Success is judged only by whether the drive letter
            // has disappeared.
            if (Directory.GetLogicalDrives().Contains(drive + @"\")) throw new Exception("Could not disconnect data drive");
        }

        public static string MapAvailableNetworkDrive(string ipAddress, string share, string username, string password)
        {
            // Find an available drive letter between "E" and "Z".
            // We will use the first available drive letter.
            string driveLetterStr = null;
            // The loop stops before 'Z', so only E through Y are candidates.
            for (char c = 'E'; c < 'Z'; c++)
            {
                // Find the drives available in the system.
                if (!Directory.GetLogicalDrives().Contains($"{c}:" + @"\"))
                {
                    driveLetterStr = $"{c}:";
                    break;
                }
            }
            if (string.IsNullOrWhiteSpace(driveLetterStr)) throw new Exception("No available drive maps");

            // Map the drive
            ProcessStartInfo pi = new ProcessStartInfo();
            pi.FileName = @"net.exe";
            pi.UseShellExecute = false;
            pi.CreateNoWindow = true;
            var networkPath = @"\\" + ipAddress + @"\" + share;
            pi.Arguments = @"use " + driveLetterStr + " " + QuoteArgument(networkPath) + " /user:" + QuoteArgument(username) + " "
                + (string.IsNullOrEmpty(password) ? string.Empty : QuoteArgument(password));
            Process.Start(pi).WaitForExit();

            // Check if the map is successful.
            if (!Directory.GetLogicalDrives().Contains(driveLetterStr + @"\")) throw new Exception("Could not map central data drive");

            return driveLetterStr;
        }

        /// <summary>
        /// Copies all the files and subdirectories in the given directory to another directory.
        /// </summary>
        public static bool CopyDirectory(string strSource, string strDestination, bool overwrite = true, CancellationToken ct = default, Action<string, long> callbackBytes = null)
        {
            bool success = true;
            try
            {
                if (ct.IsCancellationRequested) return false;

                if (!Directory.Exists(strDestination))
                {
                    Directory.CreateDirectory(strDestination);
                    if (!Directory.Exists(strDestination)) return false;
                }

                DirectoryInfo directoryInfo = new DirectoryInfo(strSource);

                // Copy all files from source folder to destination folder
                FileInfo[] fileInfo = directoryInfo.GetFiles();
                foreach (FileInfo file in fileInfo)
                {
                    if (ct.IsCancellationRequested) return false;
                    // The callback is invoked for every source file, including files skipped
                    // because they already exist and overwrite is false.
                    callbackBytes?.Invoke(file.Name, file.Length);
                    if (overwrite || !File.Exists(Path.Combine(strDestination, file.Name)))
                    {
                        string destinationPath = Path.Combine(strDestination, file.Name);
                        file.CopyTo(destinationPath, overwrite);
                        if (!File.Exists(destinationPath)) return false;
                    }
                }

                // Copy subdirectories (and their contents) to new location
                DirectoryInfo[] directories = directoryInfo.GetDirectories();
                foreach (DirectoryInfo directory in directories)
                {
                    // Recursion goes depth-first, and the first failure in any subdirectory stops
                    // the whole copy.
                    if (CopyDirectory(Path.Combine(strSource, directory.Name),
                        Path.Combine(strDestination, directory.Name),
                        overwrite, ct, callbackBytes) == false)
                        return false;
                }
            }
            catch
            {
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Copies all the files and subdirectories in the given directory to another directory.
        /// </summary>
        public static bool CopyDirectoryWithException(string strSource, string strDestination, bool overwrite, 
            CancellationToken ct, Action<string, long> callbackBytes = null)
        {
            bool success = true;
            try
            {
                if (ct.IsCancellationRequested) return false;

                if (!Directory.Exists(strDestination))
                {
                    Directory.CreateDirectory(strDestination);
                    if (!Directory.Exists(strDestination)) return false;
                }

                DirectoryInfo directoryInfo = new DirectoryInfo(strSource);

                // Copy all files from source folder to destination folder
                FileInfo[] fileInfo = directoryInfo.GetFiles();
                foreach (FileInfo file in fileInfo)
                {
                    if (ct.IsCancellationRequested) return false;
                    callbackBytes?.Invoke(file.Name, file.Length);
                    if (overwrite || !File.Exists(Path.Combine(strDestination, file.Name)))
                    {
                        string destinationPath = Path.Combine(strDestination, file.Name);
                        file.CopyTo(destinationPath, overwrite);
                        if (!File.Exists(destinationPath)) return false;
                    }
                }

                // Copy subdirectories (and their contents) to new location
                DirectoryInfo[] directories = directoryInfo.GetDirectories();
                foreach (DirectoryInfo directory in directories)
                {
                    // Subdirectories are copied with CopyDirectory, so exceptions inside them are
                    // swallowed and reported as false, not thrown.
                    if (CopyDirectory(Path.Combine(strSource, directory.Name),
                        Path.Combine(strDestination, directory.Name),
                        overwrite, ct, callbackBytes) == false)
                        return false;
                }
            }
            catch(Exception)
            {
                success = false;
                throw;
            }

            return success;
        }

        /// <summary>
        /// Gets a string value from the current user's registry key.
        /// </summary>
        public static string GetCurrentUserRegistryString(string valueName, string defaultValue = "")
        {
            // Registry.GetValue returns null when the key is missing, so this can return null
            // despite the default.
            var reg = Registry.GetValue(BranoTroEnvironment.GetCurrentUserRegistryKey, valueName, defaultValue);
            return reg?.ToString();
        }

        public static string GetLocalMachineRegistryString(string valueName, string defaultValue = "")
        {
            return Registry.GetValue(BranoTroEnvironment.LocalMachineRegistryKey, valueName, defaultValue)?.ToString();
        }

        public static bool? GetLocalMachineRegistryBool(string valueName, bool? defaultValue = null)
        {
            var reg = Registry.GetValue(BranoTroEnvironment.LocalMachineRegistryKey, valueName, string.Empty)?.ToString();
            // Only "True" or "False" text (case-insensitive) parses. Anything else, or a missing
            // value, gives defaultValue.
            return bool.TryParse(reg, out bool result) ? result : defaultValue;
        }

        /// <summary>
        /// Sets a string value in the current user's registry key.
        /// </summary>
        public static void SetCurrentUserRegistryString(string valueName, string value = "")
        {
            var regKey = Registry.CurrentUser.CreateSubKey(BranoTroEnvironment.RegistryKey);
            regKey?.SetValue(valueName, value);
        }

        public static void SetLocalMachineRegistryString(string valueName, string value = "")
        {
            var regKey = Registry.LocalMachine.CreateSubKey(BranoTroEnvironment.RegistryKey);
            regKey?.SetValue(valueName, value);
        }

        public static void SetLocalMachineRegistryBool(string valueName, bool? value = null)
        {
            var regKey = Registry.LocalMachine.CreateSubKey(BranoTroEnvironment.RegistryKey);
            // A null value is stored as an empty string, which GetLocalMachineRegistryBool reads
            // back as its default.
            regKey?.SetValue(valueName, value?.ToString() ?? string.Empty);
        }
    }
}
