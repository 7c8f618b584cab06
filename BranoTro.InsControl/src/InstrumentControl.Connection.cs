/*
 * Handles the instrument's network side toward the central PC: it finds the central PC, pings it,
 * and answers its command messages for connecting, updating, log and file transfer, the run log
 * and configuration. CentralPCIpAddress is the shared state. Discovery in SendServerPing or an
 * incoming ConnectSystem sets it, and pings and most replies are sent to it. Ping results move
 * InstrumentData.ServerConnectionState: a failed send sets Disconnected, and a reply from the
 * known address sets Connected. Most handlers share one shape: build a reply CommandMessage and
 * send it with RunCallbackCommand; on an exception, send a Failure return through
 * SendExceptionCommandReturn and log it, using SolmetoErrorMessage for BranoTroException.
 */
using BranoTro.Common.Attributes;
using BranoTro.Common.OS;
using BranoTro.Common.Strings.Properties;
using BranoTro.ExceptionHandler;
using BranoTro.MessagingInterfaces;
using BranoTro.DerivedDevices;
using BrineTo.DataModel;
using log4net;
using BranoTro.TecanPump;
using BranoTro.XYZStage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;
using System.IO;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Globalization;
using BranoTro.Reports;
using BranoTro.Experiment;
using BranoTro.Common;
using System.Net;
using System.Management;
using BranoTro.ImageProcessing;
using Prism.Regions;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.Common.UI;

namespace BranoTro.InsControl
{
    public partial class InstrumentControl : IInstrumentControl
    {
        /// <summary>
        /// Discovers the central PC only while its address is unknown, then sends one ping. Returns
        /// true only when the ping was sent; the Connected state is set later by OnPingServerReturn
        /// when the reply arrives.
        /// </summary>
        private bool SendServerPing()
        {
            //Send PING message
            //Start scanning for Central pc IP addresses if we do not know it
            if (string.IsNullOrWhiteSpace(CentralPCIpAddress) && _systemConfig != null)
            {
                //Find the local IP4address that is not of virtual adapters
                LocalIPAddress = Common.Utility.GetIP4Address(_systemConfig.Network.CentralPCIpAddresses,
                    _systemConfig.Network.InstrumentIPAddressRegex);

                // The local address is refreshed before each scan, so both the instrument data and
                // the connector match the adapter chosen by the configured address list and regex.
                InstrumentData.IPAddress = LocalIPAddress;

                if (_connectorWrapper != null)
                {
                    _connectorWrapper.UpdateIPAddress(LocalIPAddress);
                }

                // Post-increment makes the first scan log, then every twentieth: counts 0, 20 and
                // 40 log, while 1 to 19 stay quiet. This keeps repeated failed scans from flooding
                // the log.
                var doLog = serverPingCount++ % 20 == 0;
                var centralPCIp = FindCentralPC(doLog);

                if (!string.IsNullOrWhiteSpace(centralPCIp))
                {
                    LCLog.Info($"Found Control Software on IP : {centralPCIp}");
                    // Once set, this address is kept and is not cleared by a failed ping below, so
                    // later calls skip the scan and ping it directly.
                    CentralPCIpAddress = centralPCIp;
                }
            }

            if (!string.IsNullOrWhiteSpace(CentralPCIpAddress))
            {
                // The ping carries the product info as JSON and the instrument state as its
                // integer value, not its name.
                CommandMessage ping = new CommandMessage(CommandType.PingServer);
                ping.TargetIPAddress = CentralPCIpAddress;

                ping.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ProductInfo], Serialization.ToJson(ProductInfo.GetInstrumentProductInfo()));
                ping.CommandParams.Add(ApiConstants.apiKeys[ParamsId.InstrumentState], ((int)InstrumentData.InstrumentState).ToString());

                bool isPinged = RunCallbackCommand(ping);
                if (!isPinged)
                {
                    // Only a failed send marks the link Disconnected; a successful send does not
                    // mark it Connected here.
                    InstrumentData.ServerConnectionState = ConnectionState.Disconnected;
                }
                return isPinged;
            }
            return false;
        }

        /// <summary>
        /// Sends a connection request to every candidate address at once and returns the address
        /// that accepted with the lowest latency, or null if none did. It returns null right away
        /// when there is no connector.
        /// </summary>
        private string FindCentralPC(bool logMessages = true)
        {
            if (_connectorWrapper == null)
            {
                return null;
            }

            List<Task<(string ip, long latency, bool available)>> tasks = new List<Task<(string ip, long latency, bool available)>>();
            foreach (var centralPCIP in _PotentialCentralPCIPs)
            {
                tasks.Add(Task.Run(() =>
                {
                    CommandMessage message = new CommandMessage(CommandType.ConnectionRequest);
                    message.TargetIPAddress = centralPCIP;

                    var initialTime = DateTimeOffset.Now;
                    // Latency is the time this call takes, in ticks of 100 ns, measured whether or
                    // not the request was accepted.
                    var isAvailable = _connectorWrapper.SendConnectionRequestCommand(message, logMessages);

                    if (isAvailable)
                        return (centralPCIP, (DateTimeOffset.Now - initialTime).Ticks, true);
                    else
                    {
                        return (centralPCIP, (DateTimeOffset.Now - initialTime).Ticks, false);
                    }
                }));
            }

            var tasksArray = tasks.ToArray();

            // Waits at most 2 seconds for all requests. Requests still running after that are not
            // cancelled and keep running in the background. They are ignored because they are not
            // yet completed.
            Task.WaitAll(tasksArray, 2000);

            // For example, with A accepted after 300 ms, B accepted after 120 ms and C still
            // pending at 2 s, this picks B.
            var task = tasks.Where(x => x.IsCompleted && x.Result.available)
                .OrderBy(x => x.Result.latency)
                .FirstOrDefault();

            if (task != null)
            {
                return task.Result.ip;
            }
            return null;
        }
        
        /// <summary>
        /// Only a reply whose source matches the current central PC counts. A reply from any other
        /// address leaves the connection state and the timer untouched.
        /// </summary>
        private bool OnPingServerReturn(CommandMessage cmd)
        {
            bool retValue = false;
            try
            {
                if (!string.IsNullOrWhiteSpace(cmd.SourceIPAddress) && CentralPCIpAddress == cmd.SourceIPAddress)
                {
                    InstrumentData.ServerConnectionState = ConnectionState.Connected;
                    if (_pingTimer != null)
                    {
                        // Restarts the ping timer so its next tick comes a full 30 seconds after
                        // this confirmed reply, with the same period after that.
                        _pingTimer.Change(30 * 1000, 30 * 1000);
                    }
                }
                
            }
            catch (BranoTroException ex)
            {
                LCLog.Error(ex.SolmetoErrorMessage, ex);
            }
            catch (Exception ex)
            {
                LCLog.Error(ex.Message, ex);
            }
                
            return retValue;
        }

        /// <summary>
        /// Answers a ping started by the server. The instrument refuses while it is Off or
        /// Initializing, and then no reply is sent.
        /// </summary>
        private bool OnPingInstrumentFromServer(CommandMessage cmd)
        {
            if (InstrumentData.InstrumentState == InstrumentState.Off
                || InstrumentData.InstrumentState == InstrumentState.Initializing)
            {
                return false;
            }

            // The handler reports success as soon as the reply is queued, before the reply is
            // actually sent.
            bool isSuccessful = true;
            try
            {
                //Run in new thread to avoid deadlock
                _ = Task.Run(() =>
                {
                    if (!string.IsNullOrWhiteSpace(cmd.SourceIPAddress))
                    {
                        CommandMessage ping = new CommandMessage(CommandType.PingInstrument);
                        ping.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ProductInfo], Serialization.ToJson(ProductInfo.GetInstrumentProductInfo()));
                        // The reply goes to the sender's address, which need not be the stored
                        // central PC address.
                        ping.TargetIPAddress = cmd.SourceIPAddress;
                        RunCallbackCommand(ping);
                    }
                });
            }
            catch (BranoTroException ex)
            {
                LCLog.Error(ex.SolmetoErrorMessage, ex);
            }
            catch (Exception ex)
            {
                LCLog.Error(ex.Message, ex);
            }

            return isSuccessful;
        }

        /// <summary>
        /// Applies a software update from a zip already placed in the application folder, then
        /// restarts the machine. Failures are reported to the caller through an exception return,
        /// and the method itself returns true in every path.
        /// </summary>
        private bool UpdateSystem(CommandMessage cmd)
        {
            StatusCode statusCode = StatusCode.Success;
            try
            {
                if (InstrumentData.InstrumentState == InstrumentState.Running)
                {
                    throw new BranoTroException(SolmetoErrorCodes.UpdateFailed, "Cannot update instrument in running state");
                }

                // The state is set to Updating before any checks. Every failure below then lands
                // in a catch block, which returns the state to Idle only if it is still Updating.
                SetInstrumentState(InstrumentState.Updating);

                var applicationPath = BranoTroEnvironment.GetApplicationPath(BranoTroPath.InstrumentApplicationDir);
                var updateFile = Path.Combine(applicationPath, "BrineToUpdate.zip");

                if (!File.Exists(updateFile))
                {
                    throw new BranoTroException(SolmetoErrorCodes.UpdateFailed, "Could not locate system update file");
                }

                // The checksum check is optional: if the key is missing or the value is blank, the
                // file is used unchecked.
                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.CheckSum]))
                {
                    var expectedChecksum = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.CheckSum]];

                    if (!string.IsNullOrWhiteSpace(expectedChecksum))
                    {
                        string actualChecksum = null;
                        using (var md5 = MD5.Create())
                        {
                            using (var stream = File.OpenRead(updateFile))
                            {
                                // The MD5 hash becomes lowercase hex without dashes. The
                                // comparison below is ordinal, so the expected value must use that
                                // same form to match.
                                actualChecksum = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                            }
                        }

                        if (expectedChecksum != actualChecksum)
                        {
                            throw new BranoTroException(SolmetoErrorCodes.UpdateFailed, "Incoming system update file checksum incorrect");
                        }
                    }
                }

                // The staging folder is removed first because ZipFile.ExtractToDirectory throws
                // when a file it would write already exists.
                var stagingPath = Path.Combine(applicationPath, "BrineToUpdate");
                if (Directory.Exists(stagingPath))
                {
                    Directory.Delete(stagingPath, true);
                }
                ZipFile.ExtractToDirectory(updateFile, stagingPath);

                // The zip is deleted once extracted, so a repeated update command needs a new file
                // to be uploaded.
                File.Delete(updateFile);

                if (!Directory.Exists(stagingPath))
                {
                    throw new BranoTroException(SolmetoErrorCodes.UpdateFailed, "Could not locate update folder after unzip");
                }

                CommandMessage stopExps = new CommandMessage(CommandType.StopExperiment);
                // Running experiments are stopped before the tasks are saved and the restart
                // begins.
                FunctionalCommand.RunActions(stopExps);

                bool doShutdown = false;
                if (statusCode == StatusCode.Success)
                {
                    SaveAndClearScheduledTasks();

                    // shutdown.exe with -r -t 5 restarts the machine after a 5-second delay. The
                    // return message below is sent within that delay.
                    Process.Start("shutdown.exe", "-r -t 5");
                    doShutdown = true;
                }

                if (!doShutdown)
                {
                    SetInstrumentState(InstrumentState.Idle);
                }

                CommandMessage updateReturn = new CommandMessage(CommandType.UpdateSystem, statusCode);
                RunCallbackCommand(updateReturn);
            }
            catch (BranoTroException ex)
            {
                if (InstrumentData.InstrumentState == InstrumentState.Updating)
                {
                    SetInstrumentState(InstrumentState.Idle);
                }
                SendExceptionCommandReturn(CommandType.UpdateSystem, StatusCode.Failure, ex);
                LCLog.Error(ex.SolmetoErrorMessage, ex);
            }
            catch (Exception ex)
            {
                if (InstrumentData.InstrumentState == InstrumentState.Updating)
                {
                    SetInstrumentState(InstrumentState.Idle);
                }
                SendExceptionCommandReturn(CommandType.UpdateSystem, StatusCode.Failure, ex);
                LCLog.Error(ex.Message, ex);
            }

            return true;
        }

        /// <summary>
        /// Handles a connect request. The sender is adopted as the central PC, its optional
        /// settings are applied in a fixed order, and the reply describes the instrument state. It
        /// returns true only if that reply was built and sent.
        /// </summary>
        private bool ConnectSystem(CommandMessage cmd)
        {
            bool retValue = false;
            try
            {
                if (!string.IsNullOrWhiteSpace(cmd.SourceIPAddress))
                {
                    // The sender's address is stored even when the instrument is still
                    // initializing and the request is refused just below.
                    CentralPCIpAddress = cmd.SourceIPAddress;

                    if (InstrumentData.InstrumentState == InstrumentState.Initializing)
                    {
                        // The refusal uses ProductError with a readable message instead of
                        // throwing, so the caller gets a normal reply that it can show.
                        CommandMessage conRet = new CommandMessage(CommandType.ConnectSystem, StatusCode.ProductError);
                        conRet.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ErrorMessage], "Instrument initialization is not completed yet.");
                        conRet.TargetIPAddress = cmd.SourceIPAddress;
                        RunCallbackCommand(conRet);
                        return false;
                    }

                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.InstrumentName]))
                    {
                        var name = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.InstrumentName]];
                        InstrumentData.InstrumentName = name;
                        ProductInfo.UpdateInstrumentName(InstrumentData.InstrumentName);
                    }

                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.DateFormat]))
                    {
                        var dateFormat = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.DateFormat]];

                        if (!string.IsNullOrWhiteSpace(dateFormat))
                        {
                            PDFReportGenerator.ShortDateTimeFormat = dateFormat;
                        }
                    }

                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.TimeZone]))
                    {
                        var tzid = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.TimeZone]];
						// In simulated mode the time zone, date and time from the central PC are
						// accepted but not applied to the system.
						if (!string.IsNullOrWhiteSpace(tzid) && !_systemConfig.IsSimulated)
						{
                            //Clear scheduled tasks upon time zone change
                            if (TimeZone.CurrentTimeZone.StandardName != tzid && _scheduledTasks.HaveTasks())
                            {
                                _scheduledTasks.ClearTasks();
                                ToastNotifications.ShowWarningToast(BranoTroStrings.ScheduledTasksClearedDueToTimeZoneChange, true);
                            }
                            SysUtils.SetSystemTimeZone(tzid);
                        }
                    }

                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.SystemDate]))
                    {
                        var systemDate = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.SystemDate]];

                        if (!string.IsNullOrWhiteSpace(systemDate) && !_systemConfig.IsSimulated)
                        {
                            SysUtils.SetSystemDate(systemDate);
                        }
                    }

                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.SystemTime]))
                    {
                        var systemTime = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.SystemTime]];
                        if (!string.IsNullOrWhiteSpace(systemTime) && !_systemConfig.IsSimulated)
                        {
                            SysUtils.SetSystemTime(systemTime);
                        }
                    }

                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.SoftwareVersion]))
                    {
                        CentralPCSoftwareVersion = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.SoftwareVersion]];
                    }

                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.ConnectedAppType]))
                    {
                        // Enum.Parse throws on an unknown name. That case reaches the general
                        // catch and produces a Failure return.
                        var connectedApp = (BranoTroApplicationType)Enum.Parse(typeof(BranoTroApplicationType), cmd.CommandParams[ApiConstants.apiKeys[ParamsId.ConnectedAppType]]);

                        if (InstrumentData.ConnectedApplication == BranoTroApplicationType.Calibration &&
                            connectedApp == BranoTroApplicationType.EOSManager)
                        {
                            // This error code is rethrown by the catch block instead of being
                            // answered, so the refused application gets the exception itself.
                            throw new BranoTroException(SolmetoErrorCodes.ConnectionFailed, "EOS Manager cannot connect to BrineTo after SolmetoCal");
                        }
                        InstrumentData.ConnectedApplication = connectedApp;
                    }
                }

                // A blank source address skips every setting above, but the log line and the reply
                // below still go out, with that blank address as the target.
                LCLog.Debug($"{BranoTroEnvironment.ApplicationTypeToSoftwareName(InstrumentData.ConnectedApplication)} connected: {cmd.SourceIPAddress} version {CentralPCSoftwareVersion}");

                CommandMessage conReturn = new CommandMessage(CommandType.ConnectSystem, StatusCode.Success);
                conReturn.TargetIPAddress = cmd.SourceIPAddress;
                conReturn.CommandParams.Add(ApiConstants.apiKeys[ParamsId.InstrumentState], ((int)InstrumentData.InstrumentState).ToString());
                if (!string.IsNullOrEmpty(InstrumentData.DisplayTitle))
                {
                    conReturn.CommandParams.Add(ApiConstants.apiKeys[ParamsId.StatusBarMessage], InstrumentData.DisplayTitle);
                }
                conReturn.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CurrentTemp], InstrumentData.DisplayTemperature.ToString());
                conReturn.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ConfigFile], Serialization.ToJson(_systemConfig));
                // The enclosure temperature is written with the invariant culture, so the decimal
                // separator does not depend on the instrument's locale.
                conReturn.CommandParams.Add(ApiConstants.apiKeys[ParamsId.EnclosureTemp], _MagneticCoreControl.MagneticCoreLx.GetAmbientTemperature().ToString(CultureInfo.InvariantCulture));
                conReturn.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ErrorText], InstrumentData.ErrorText);
                conReturn.CommandParams.Add(ApiConstants.apiKeys[ParamsId.IsSimulated], _systemConfig.IsSimulated.ToString());
                conReturn.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ProductInfo], Serialization.ToJson(ProductInfo.GetInstrumentProductInfo()));
                RunCallbackCommand(conReturn);

                // The experiment state is refreshed after the reply. If an experiment is running,
                // an update is sent so the new connection catches up on it.
                UpdateInstrumentExperimentState();

                if (InstrumentData.ActiveExperiment != null && InstrumentData.ActiveExperiment.Protocol.State == ProtocolState.RUNNING)
                {
                    SendExperimentUpdate(CommandType.ExperimentUpdate);
                }

                retValue = true;
            }
            catch (BranoTroException ex)
            {
                if (ex.SolmetoErrorCode == SolmetoErrorCodes.ConnectionFailed)
                {
                    // EOS Manager cannot connect to BrineTo after SolmetoCal, rethrow ex to inform receiving program
                    throw;
                }

                SendExceptionCommandReturn(CommandType.ConnectSystem, StatusCode.Failure, ex);
                LCLog.Error(ex.SolmetoErrorMessage, ex);
            }
            catch (InvalidTimeZoneException tzEx)
            {
                // A bad time zone becomes a BranoTroException thrown to the caller. No Failure
                // return is sent for it, because the other catch blocks do not handle exceptions
                // thrown from a sibling catch.
                throw new BranoTroException(SolmetoErrorCodes.TimeZoneOffsetOutOfRange, tzEx.Message);
            }
            catch (Exception ex)
            {
                SendExceptionCommandReturn(CommandType.ConnectSystem, StatusCode.Failure, ex);
                LCLog.Error(ex.Message, ex);
            }
            return retValue;
        }

        /// <summary>
        /// Sends the bytes of one file that the central PC names by path, with a reply to the
        /// central PC address.
        /// </summary>
        private bool DownloadFileCommand(CommandMessage cmd)
        {
            bool isSuccessful = false;
            try
            {
                if (!cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.FilePath]))
                {
                    throw new ArgumentNullException("File path not specified.");
                }
                // Full paths are compared, so ".." segments are resolved before the folder check.
                string file = Path.GetFullPath(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.FilePath]]);
                // Only files of the log folder, which the log listing names, are sent.
                string logFolder = Path.GetFullPath(BranoTroEnvironment.GetApplicationPath(BranoTroPath.InstrumentLogFileDir)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // The trailing separator added above keeps a sibling folder from passing. For
                // example, with a log folder C:\Logs\, the path C:\Logs2\a.txt is refused and
                // C:\Logs\sub\a.txt is accepted.
                if (!file.StartsWith(logFolder, StringComparison.OrdinalIgnoreCase))
                {
                    throw new UnauthorizedAccessException("File is outside the log folder.");
                }

                if (!File.Exists(file))
                {
                    throw new FileNotFoundException("File not found.");
                }

                // The reply is built from a JSON copy of the request, so it keeps the request's
                // parameters. Then the ID, status and file fields are set.
                CommandMessage downloadRet = new CommandMessage(Serialization.ToJson(cmd));
                downloadRet.TargetIPAddress = this.CentralPCIpAddress;
                downloadRet.CommandID = (int)CommandType.DownloadFile;
                downloadRet.CommandStatusCode = StatusCode.Success;
                downloadRet.CommandParams.Add(ApiConstants.apiKeys[ParamsId.FileName], Path.GetFileName(file));
                downloadRet.CommandParamsByte.Add(ApiConstants.apiKeys[ParamsId.FileBytes], File.ReadAllBytes(file));
                RunCallbackCommand(downloadRet);
                isSuccessful = true;
            }
            catch (BranoTroException ex)
            {
                SendExceptionCommandReturn(CommandType.DownloadFile, StatusCode.Failure, ex);
                LCLog.Error(ex.SolmetoErrorMessage, ex);
            }
            catch (Exception ex)
            {
                SendExceptionCommandReturn(CommandType.DownloadFile, StatusCode.Failure, ex);
                LCLog.Error(ex.Message, ex);
            }

            return isSuccessful;
        }

        /// <summary>
        /// Sends only the list of every log file, including subfolders, and their total size. File
        /// contents go out through DownloadFileCommand or SendLogFiles.
        /// </summary>
        private bool DownloadLogCommand(CommandMessage cmd)
        {
            bool isSuccessful = false;
            try
            {
                CommandMessage downloadRet = new CommandMessage(Serialization.ToJson(cmd));
                downloadRet.TargetIPAddress = this.CentralPCIpAddress;
                downloadRet.CommandID = (int)CommandType.DownloadLog;
                downloadRet.CommandStatusCode = StatusCode.Success;

                List<string> logFiles = Directory.GetFiles(BranoTroEnvironment.GetApplicationPath(BranoTroPath.InstrumentLogFileDir), "*.*", SearchOption.AllDirectories)
                    .ToList();
                
                downloadRet.CommandParams.Add(ApiConstants.apiKeys[ParamsId.LogListing], Serialization.ToJson(logFiles));
                
                //Calculate total size to be sent
                long totalFileSize = 0;

                // For example, files of 1000, 2500 and 500 bytes give a total of 4000, sent as the
                // string "4000".
                foreach (var log in logFiles)
                {
                    FileInfo file = new FileInfo(log);
                    totalFileSize += file.Length;  
                }

                //Put total file size
                downloadRet.CommandParams.Add(ApiConstants.apiKeys[ParamsId.FileSize], totalFileSize.ToString());
                RunCallbackCommand(downloadRet);
                isSuccessful = true;
            }
            catch (BranoTroException ex)
            {
                SendExceptionCommandReturn(CommandType.DownloadLog, StatusCode.Failure, ex);
                LCLog.Error(ex.SolmetoErrorMessage, ex);
            }
            catch (Exception ex)
            {
                SendExceptionCommandReturn(CommandType.DownloadLog, StatusCode.Failure, ex);
                LCLog.Error(ex.Message, ex);
            }
            return isSuccessful;
        }

        /// <summary>
        /// Cancels the most recent transfer started by SendLogFiles, if any. The running loop
        /// checks the token only between files, so a file already being sent still completes.
        /// </summary>
        private bool CancelSendLogFiles(CommandMessage cmd)
        {
            try
            {
                if (_transferLogThreadTokenSource != null)
                {
                    _transferLogThreadTokenSource.Cancel();
                    
                }                
                
                // The confirmation uses the AskInstrumentLogFiles command type and is sent even
                // when no transfer was running.
                CommandMessage cmdResponse = new CommandMessage(CommandType.AskInstrumentLogFiles, StatusCode.Success);
                RunCallbackCommand(cmdResponse);
            }
            catch (BranoTroException ex)
            {
                SendExceptionCommandReturn(CommandType.AskInstrumentLogFiles, StatusCode.Failure, ex);
                LCLog.Error(ex.SolmetoErrorMessage, ex);
            }
            catch (Exception ex)
            {
                SendExceptionCommandReturn(CommandType.AskInstrumentLogFiles, StatusCode.Failure, ex);
                LCLog.Error(ex.Message, ex);
            }
            return true;
        }

        /// <summary>
        /// Streams every log file to the central PC as a separate message on a background task and
        /// returns true at once. The file list is taken before the task starts, so files created
        /// later are not sent.
        /// </summary>
        private bool SendLogFiles(CommandMessage cmd)
        {
            string logFilePath = BranoTroEnvironment.GetApplicationPath(BranoTroPath.InstrumentLogFileDir);

            List<string> logFiles = Directory.GetFiles(logFilePath, "*.*", SearchOption.AllDirectories).ToList();
            // Each call replaces the token source. The loop reads this field for every file, so it
            // checks whichever source is stored at that moment.
            _transferLogThreadTokenSource = new CancellationTokenSource();

            Task.Run(() =>
            {
                LCLog.Debug($"Start sending {logFiles.Count} Module config, log and data files...");

                foreach (string item in logFiles)
                {
                    if (_transferLogThreadTokenSource.Token.IsCancellationRequested)
                    {
                        break;
                    }

                    CommandMessage downloadAllLogRet = new CommandMessage(Serialization.ToJson(cmd));

                    downloadAllLogRet.TargetIPAddress = this.CentralPCIpAddress;
                    downloadAllLogRet.CommandID = (int)CommandType.DownloadAllLogs;
                    downloadAllLogRet.CommandStatusCode = StatusCode.Success;

                    // Strips the log folder and the file name, leaving the subfolder part. For
                    // example, with C:\Logs and C:\Logs\Module\a.txt this gives Module\, and a
                    // file directly in C:\Logs gives an empty string.
                    string adjustedPath = (item.Substring(logFilePath.Length + 1));
                    adjustedPath = adjustedPath.Substring(0, adjustedPath.Length - Path.GetFileName(item).Length);

                    downloadAllLogRet.CommandParams.Add("RelativePath", adjustedPath);
                    downloadAllLogRet.CommandParams.Add(ApiConstants.apiKeys[ParamsId.FileName], Path.GetFileName(item));
                    downloadAllLogRet.CommandParamsByte.Add(ApiConstants.apiKeys[ParamsId.FileBytes], File.ReadAllBytes(item));
                    // The receiver can detect the end from this flag. An empty folder sends no
                    // messages at all, so no flag arrives.
                    downloadAllLogRet.CommandParams["LastFile"] = (item == logFiles.Last()) ? "TRUE" : "FALSE";

                    RunCallbackCommand(downloadAllLogRet);

                    // The short pause between files spaces out the messages on the connection.
                    Thread.Sleep(15);
                }

                LCLog.Debug($"Module files are sent.");
            });

            return true;

        }

        private bool GetExperimentLog(CommandMessage cmd)
        {
            bool isSuccessful = false;
            try
            {
                CommandMessage cmdResponse = new CommandMessage(CommandType.AskInstrumentExperimentLog, StatusCode.Success);
                // ActiveExperimentLogQueueItems returns a copy taken under the log lock that
                // leaves out runs marked deleted, so the sync thread can change the log while this
                // serializes it.
                var experimentLogString = Serialization.ToJson(ExperimentLogControl.ActiveExperimentLogQueueItems);
                cmdResponse.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ExperimentLog], experimentLogString);
                RunCallbackCommand(cmdResponse);
                isSuccessful = true;
            }
            catch (BranoTroException ex)
            {
                SendExceptionCommandReturn(CommandType.AskInstrumentExperimentLog, StatusCode.Failure, ex);
                LCLog.Error(ex.SolmetoErrorMessage, ex);
            }
            catch (Exception ex)
            {
                SendExceptionCommandReturn(CommandType.AskInstrumentExperimentLog, StatusCode.Failure, ex);
                LCLog.Error(ex.Message, ex);
            }
            return isSuccessful;
        }

        /// <summary>
        /// Returns the same configuration and product info JSON that the ConnectSystem reply
        /// carries, without changing any state.
        /// </summary>
        private bool ReadSystemConfig(CommandMessage cmd)
        {
            bool isSuccessful = false;
            try
            {
                CommandMessage cmdResponse = new CommandMessage(CommandType.ReadSystemConfig, StatusCode.Success);
                cmdResponse.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ConfigFile], Serialization.ToJson(_systemConfig));
                cmdResponse.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ProductInfo], Serialization.ToJson(ProductInfo.GetInstrumentProductInfo()));
                RunCallbackCommand(cmdResponse);
                isSuccessful = true;
            }
            catch (BranoTroException ex)
            {
                SendExceptionCommandReturn(CommandType.ReadSystemConfig, StatusCode.Failure, ex);
                LCLog.Error(ex.SolmetoErrorMessage, ex);
            }
            catch (Exception ex)
            {
                SendExceptionCommandReturn(CommandType.ReadSystemConfig, StatusCode.Failure, ex);
                LCLog.Error(ex.Message, ex);
            }
            return isSuccessful;
        }

    }
}
