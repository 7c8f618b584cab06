/*
 * Brings the instrument controller up and serves its lifecycle commands: starting up, homing,
 * rebooting, resuming a run and handling a disconnect. InitSystem is the entry point. It calls
 * CreateDevices, which applies the simulation overrides, starts the worker thread that drains the
 * main job queue and registers the command processors. It then runs FunctionalCommand's initialize
 * and home actions, restarts the server ping timer and resumes any run recorded in the registry.
 * CreateDelegates maps command types to handlers. Failures are logged and reported to the central
 * PC as a *_RETURN callback with CALLBACK_FAILED.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using BrineTo.DataModel;
using BranoTro.Common;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.Common.OS;
using BranoTro.Common.Strings.Properties;
using BranoTro.Common.UI;
using BranoTro.ExceptionHandler;
using BranoTro.Experiment;
using BranoTro.Focus;
using BranoTro.MessagingInterfaces;
using BranoTro.Reports;
using BranoTro.DerivedDevices;

namespace BranoTro.InsControl
{
    /// <summary>
    /// Lexicon of the commands
    /// Will implement the communication abilities in this class
    /// </summary>
    public partial class InstrumentControl : IInstrumentControl
    {
        public Task RunCallbackCommandAsync(CommandMessage rtnCmdMsg)
        {
            // Runs RunCallbackCommand on a thread-pool thread. The returned task finishes when
            // that call returns, and its bool result is dropped. Any exception thrown by
            // RunCallbackCommand is carried by the task rather than thrown to the caller.
            return Task.Run(() => RunCallbackCommand(rtnCmdMsg));
        }

        /// <summary>
        /// Validates if the device is in a certain state before realizing some functionalities.
        /// Meaning that certain method cannot be executed as certain hw functionalities must be met.
        /// </summary>
        /// <param name="action">Action enum which indicates the operation to be performed on the device.</param>
        /// <returns>returns a bool value indicating if the operations has the conditions to be executed or not.</returns>
        public bool ValidateDeviceState(DeviceOperation action)
        {
            // Starts false, so an action with no case below, or any exception, makes the method
            // report that the operation may not run.
            bool state = false;

            try
            {
                // Refreshes InstrumentData.DeviceState before any flag is read, so each check sees
                // current sensor values rather than the previous poll.
                UpdateDeviceState();

                switch (action)
                {
                    case DeviceOperation.Home:
                        {
                            // Homing has no precondition: it is the operation used to bring the
                            // hardware back to a known state.
                            state = true;
                        }
                        break;

                    case DeviceOperation.SampleProcessorLoad:
                        // Loading the sample processor is allowed only while flag 11 is clear.
                        state = (!InstrumentData.DeviceState[11]);
                        break;

                    case DeviceOperation.TriggerGoPositionBottom:
                    case DeviceOperation.TriggerReturnToHomePosition:
                        state = !InstrumentData.DeviceState[8] && !InstrumentData.DeviceState[11];
                        state = true;
                        break;

                    case DeviceOperation.LoadCartridge:
                        // Cartridge loading is allowed only while flag 0 is clear.
                        state = (!InstrumentData.DeviceState[0]);
                        break;

                    case DeviceOperation.UnloadCartridge:
                        state = (!InstrumentData.DeviceState[1] // Imaging in progress
                            && !InstrumentData.DeviceState[4] // XYZStage
                            && !InstrumentData.DeviceState[6] // Cartridge cover in motion
                            && !InstrumentData.DeviceState[8] // Sample processor in motion
                            && !InstrumentData.DeviceState[11]); // Sample processor
                        state = true;
                        break;

                    case DeviceOperation.OpenChamberCover:
                        state = (!InstrumentData.DeviceState[1] // Imaging in progress
                            && !InstrumentData.DeviceState[4] // XYZStage
                            && !InstrumentData.DeviceState[5] // Chamber cover in motion
                            && !InstrumentData.DeviceState[8] // Sample processor in motion
                            && !InstrumentData.DeviceState[11]); // Sample processor
                        state = true;
                        break;

                    case DeviceOperation.LoadSampleWell:
                        state = true;
                        break;

                    case DeviceOperation.PrimePump:
                        state = true;
                        break;

                    case DeviceOperation.ResetPump:
                        state = true;
                        break;

                    case DeviceOperation.ControlTemperature:
                        state = (!InstrumentData.DeviceState[0] // Cartridge Cover Sensor
                            && !InstrumentData.DeviceState[3] // Cartridge IC sensor
                            && !InstrumentData.DeviceState[5]); // Chamber Cover Sensor
                        state = true;
                        break;

                    case DeviceOperation.PositionMagneticCore:
                        state = (!InstrumentData.DeviceState[8] // Sample Processor is in motion
                               && !InstrumentData.DeviceState[3] // Cartridge IC sensor
                               && !InstrumentData.DeviceState[5]) // Chamber Cover Sensor
                        ;
                        state = true;
                        break;
                }
            }
            catch (Exception e)
            {
                // A failed state refresh or flag read is logged and not rethrown, and the caller
                // receives whatever state held when the exception occurred.
                LCLog.Error("ValidateDeviceState : error: " + e.Message, e);
            }

            return (state);
        }

        public void WakeUpDisplay()
        {
            // Delegates to the LCD backlight device owned by the backlight control, switching the
            // display to its active level.
            _LCDBacklightControl.LCDBacklight.Active();
        }

        public void SetDisplayIdle()
        {
            // Switches the same backlight device to its idle level.
            _LCDBacklightControl.LCDBacklight.Idle();
        }

        /// <summary>
        /// Restores the scheduled tasks.
        /// </summary>
        private void RestoreScheduledTasks()
        {
            // The file lives in the local application data folder.
            string scheduledTasksFilePath = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.AppDataLocal, @"ScheduledTasks.json");

            if (File.Exists(scheduledTasksFilePath))
            {
                // Loading replaces the whole _scheduledTasks collection.
                _scheduledTasks = ScheduledBranoTroTasks.Restore(scheduledTasksFilePath);
                // Deleting the file right after loading means the saved tasks are restored only
                // once. A later initialization without a new save keeps the in-memory tasks.
                File.Delete(scheduledTasksFilePath);
            }
        }

        /// <summary>
        /// Creates all hardware devices
        /// </summary>
        private void CreateDevices()
        {
            // Takes the instrument name from product info before any device exists, so later
            // device info and callbacks can use it.
            InstrumentData.InstrumentName = ProductInfo.GetInstrumentProductInfo().InstrumentName;
            // Fills _simulatedDevices and IsReleaseMode. The bool result is not checked here,
            // because a failed load already falls back to release mode inside the method.
            LoadDeviceSimulationFile();

            if (_systemConfig == null)
            {
                // Save the default config if it doesn't exist
                _systemConfig = ReadConfig();
                // A config is read and written back only when none is loaded yet. A config set
                // earlier is kept, and only the simulation overrides below are applied on top of
                // it.
                SaveDefaultConfig();
            }

            // Now override simulation mode from input file (if specified), otherwise use defualt configuration
            foreach (string simulated_device in _simulatedDevices)
            {
                // Names that match no module return null and are skipped. A device named in the
                // file can therefore only switch simulation on; it never switches it off.
                var module = _systemConfig.GetModuleDataByName(simulated_device);
                if (module != null)
                {
                    module.IsSimulated = true;
                }
            }

            if (_systemConfig.Camera.IsSimulated)
            {
                // The simulated camera needs its image set refreshed before the camera control
                // serves frames.
                UpdateSimulationImages();
            }

            // Queues and the stop event are created before the worker thread starts, because
            // MainThreadProc reads them at once.
            _qResultJobs = new SafeQueue<CommandMessage>();
            _qMainJobs = new SafeQueue<CommandMessage>();
            _stopper = new AutoResetEvent(false);
            _threadMain = new Thread(MainThreadProc);
            _threadMain.Name = "Instr task";
            _threadMain.Start();

            // Picks this machine's IPv4 address using the configured central PC addresses and the
            // instrument address pattern.
            _LocalIPAddress = Utility.GetIP4Address(_systemConfig.Network.CentralPCIpAddresses,
                    _systemConfig.Network.InstrumentIPAddressRegex);
            _PotentialCentralPCIPs = SystemConfig.Network.CentralPCIpAddresses.ToList();
            // Besides the configured addresses, the address returned for that list is also tried
            // as a possible central PC.
            _PotentialCentralPCIPs.Add(Utility.GetIP4Address(_PotentialCentralPCIPs));
            // Null marks the central PC as unknown until a connection sets it.
            // ResumePreviousExperiment waits on this value.
            CentralPCIpAddress = null;

            _serialPortUsage_dictionary = new Dictionary<string, string>();
            // If COM port discovery throws, the error is logged and the list stays empty, so
            // initialization goes on with no serial ports to assign.
            List<string> comPortList = new List<string>(); try { comPortList = SetupCOMPort().ToList(); } catch (Exception exp) { LCLog.Error("SetupCOMPort error: " + exp.Message, exp); } // no WMI (Mono): no COM ports, as simulation expects

            foreach (string port in comPortList)
            {
                // COM1 is never added. A port seen twice keeps its first entry, and the repeat is
                // logged, except for COM1, whose repeats pass silently. Each port starts with an
                // empty usage string.
                if (!_serialPortUsage_dictionary.ContainsKey(port) && (port != "COM1"))
                {
                    _serialPortUsage_dictionary.Add(port, "");
                }
                else if (port != "COM1")
                {
                    LCLog.Error("Duplicated COMPort " + port + " found.");
                }
            }

            // The processors are appended, so this list keeps registration order. Calling
            // CreateDevices again appends them a second time.
            _commandProcessors.Add(FtdiControl);
            _commandProcessors.Add(ClampMotorControl);
            _commandProcessors.Add(DigitalIOControl);
            _commandProcessors.Add(CameraControl);
            _commandProcessors.Add(XYZStageControl);
            _commandProcessors.Add(PumpControl);
            _commandProcessors.Add(FocusControl);
            _commandProcessors.Add(TemperatureControl);
            _commandProcessors.Add(DoorControl);
            _commandProcessors.Add(MagneticCoreControl);
            _commandProcessors.Add(LightSourceControl);
            _commandProcessors.Add(StatusLEDControl);
            _commandProcessors.Add(EnclosureFanControl);
            _commandProcessors.Add(LCDBacklightControl);
            _commandProcessors.Add(CartridgeControl);
            _commandProcessors.Add(ImagingModule);
            _commandProcessors.Add(SampleProcessorModule);
            _commandProcessors.Add(HousingModule);
            _commandProcessors.Add(CalibratorModule);
            _commandProcessors.Add(FunctionalCommand);

            // Only a mismatch is checked. Example: Clamp simulated and XYZ stage real gives !true
            // || false, which is false, so no error. Clamp real and XYZ stage simulated gives
            // !false, which is true, so the exception is thrown. Both real or both simulated skip
            // the check.
            if (_systemConfig.Clamp.IsSimulated != _systemConfig.XYZStage.IsSimulated)
            {
                if (!_systemConfig.Clamp.IsSimulated || _systemConfig.XYZStage.IsSimulated)
                {
                    throw new BranoTroException(SolmetoErrorCodes.IllegalArgumentException,
                        "When the XYZ stage is simulated, the Clamp must be simulated as well.");
                }
            }
        }

        private void MainThreadProc()
        {
            // The wait is bounded so the loop re-checks both queues at least once a second even if
            // no event is signalled.
            const int WAIT_TIMEOUT_MSEC = 1000;
            // When both handles are signalled, WaitAny returns the lowest index, so a stop request
            // wins over pending work.
            WaitHandle[] waits = { _stopper, _queueMainEvt };
            int idx;
            CommandMessage message = null;
            bool bRun = true;

            LCLog.Debug("MainThreadProc " + _threadMain.Name + ": Start...");
            do
            {
                // Each pass takes at most one main job. Further jobs wait for the next pass, which
                // follows at once if _queueMainEvt was signalled.
                if (_qMainJobs.Count > 0)
                {
                    lock (_mainQueuelocker)
                    {
                        // Dequeues under _mainQueuelocker, the lock shared with the code that
                        // enqueues main jobs.
                        message = _qMainJobs.Dequeue();
                    }

                    // Runs the job on this worker thread, so main jobs execute one at a time in
                    // queue order.
                    RunActions(message);
                    // A short pause between jobs, giving the hardware time before the next job
                    // starts.
                    Thread.Sleep(50);
                }

                if (_qResultJobs.Count > 0)
                {
                    // Empties the whole result queue under _lockCallBackObj, one item per lock.
                    do
                    {
                        lock (_lockCallBackObj)
                        {
                            message = _qResultJobs.Dequeue();
                        }
                    }
                    while (_qResultJobs.Count > 0);
                }

                idx = WaitHandle.WaitAny(waits, WAIT_TIMEOUT_MSEC);
                switch (idx)
                {
                    case 0: // _stopper
                        // Ending the loop is the only way this thread exits. The thread finishes
                        // once the current pass completes.
                        bRun = false;
                        LCLog.Debug("MainThreadProc " + _threadMain.Name + ": _stopper signaled.");
                        break;

                    case 1: // _queueMainEvt
                        // Nothing to do here: the next pass of the loop picks up the newly queued
                        // job.
                        break;

                    case (WaitHandle.WaitTimeout):
                        // A timeout just loops back to poll the queues again.
                        break;

                }
            }
            while (bRun);

            LCLog.Debug("MainThreadProc " + _threadMain.Name + ": End.");
        }

        /// <summary>
        /// Load the device simulation file.
        /// The file is given by the "-s" argument or stored in the application data folder.
        /// </summary>
        private bool LoadDeviceSimulationFile()
        {
            LCLog.Debug("Loading Run Config File");
            bool result = false;

            try
            {
                // The path stays null if neither source applies, and the IsNullOrEmpty check below
                // then treats that as "no file".
                string configFilepath = null;

                // 1) Check for command line argument "-s" to specify the run configuration file
                // 2) Otherwise, use default "running.xml" file in the AppData folder.
                string simulatationFileSpecified = Utility.GetArgumentValue(Environment.GetCommandLineArgs(), "-s");
                // A "-s" path is used only if that file exists. A missing file silently falls back
                // to running.xml rather than failing.
                if (simulatationFileSpecified != null && File.Exists(simulatationFileSpecified))
                {
                    configFilepath = simulatationFileSpecified;
                }
                else
                {
                    // The default file is looked up in the roaming application data folder.
                    configFilepath = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.AppDataFolder, "running.xml");
                }

                if (!string.IsNullOrEmpty(configFilepath) && File.Exists(configFilepath))
                {
                    var xmldoc = new XmlDocument();
                    xmldoc.Load(configFilepath);

                    XmlElement root = xmldoc.DocumentElement;
                    XmlNode item = null;
                    item = root.SelectSingleNode("//configuration[@name='systemsetup']/item[@name='release_mode']");
                    // A present, non-empty release_mode item sets release mode to true only for
                    // the exact text "1". Any other text sets false. An absent item leaves
                    // IsReleaseMode as it was.
                    if (item != null && item.InnerText.Length > 0)
                    {
                        IsReleaseMode = item.InnerText == "1";
                    }

                    item = root.SelectSingleNode("//configuration[@name='systemsetup']/item[@name='simulated_devices']");
                    // The list is cleared before reading, so the file replaces any earlier
                    // override list instead of adding to it.
                    _simulatedDevices.Clear();
                    // Each child node's text is one device name. If the simulated_devices item is
                    // missing, this throws. The list stays empty, and the catch below forces
                    // release mode and returns false.
                    foreach (XmlNode device_item in item.ChildNodes)
                    {
                        _simulatedDevices.Add(device_item.InnerText);
                    }
                }
                else
                {
                    // With no run configuration file, the instrument runs in release mode with no
                    // forced simulation.
                    IsReleaseMode = true;
                }

                result = true;
            }
            catch (Exception e)
            {
                LCLog.Error("LoadConfigFile : error occured while reading configure file. " + e.Message, e);
                // Any read or parse error turns release mode on, so a damaged file never leaves
                // debug behaviour enabled.
                result = false;
                IsReleaseMode = true;
            }

            return result;
        }

        /// <summary>
        /// Create delegate connecting the code and callback code
        /// </summary>
        private void CreateDelegates()
        {
            /// Initialise callback for command line from middleware.
            command_dictionary = new Dictionary<int, COMMAND_HANDLER>();
            // The table is rebuilt on each call. Dictionary.Add throws ArgumentException if two
            // entries share a CommandType value, so each command maps to exactly one handler.
            command_dictionary.Add((int)CommandType.INITIALIZE, InitSystem);
            command_dictionary.Add((int)CommandType.HOME, HomeSystem);
            command_dictionary.Add((int)CommandType.SET_INSTRUMENT_CONFIGURATION, SetInstrumentUserConfig);
            command_dictionary.Add((int)CommandType.CONNECT, ConnectSystem);
            command_dictionary.Add((int)CommandType.UPDATE_DEVICE, UpdateSystem);
            command_dictionary.Add((int)CommandType.PING_RETURN, OnPingServerReturn);
            command_dictionary.Add((int)CommandType.PING, OnPingInstrumentFromServer);
            command_dictionary.Add((int)CommandType.GET_SYSTEM_CONFIG, ReadSystemConfig);
            command_dictionary.Add((int)CommandType.GET_ADVANCED_LOG, GetExperimentLog);
            command_dictionary.Add((int)CommandType.UPDATE_DEVICE_CONFIG, WriteSystemConfig);

            // Protocol Composer Realted Command
            command_dictionary.Add((int)CommandType.PROTOCOL_NEXT_COMMAND, ProtocolNextCommand);
            command_dictionary.Add((int)CommandType.PROTOCOL_GOTO_COMMAND, ProtocolGotoCommand);
            command_dictionary.Add((int)CommandType.PROTOCOL_TRANSMIT_PARAM, ProtocolTransmitParameter);
            command_dictionary.Add((int)CommandType.PROTOCOL_BACK_COMMAND, ProtocolBackCommand);
            command_dictionary.Add((int)CommandType.PROTOCOL_RESET_COMMAND, ProtocolResetCommand);
            command_dictionary.Add((int)CommandType.PROTOCOL_CANCEL_COMMAND, ProtocolCancelCommand);

            command_dictionary.Add((int)CommandType.RUN_STATUS_COMMAND, ExperimentStatusCommand);
            command_dictionary.Add((int)CommandType.RUN_UPDATE_COMMAND, ExperimentUpdateCommand);
            command_dictionary.Add((int)CommandType.RUN_START_COMMAND, ExperimentStartCommand);
            command_dictionary.Add((int)CommandType.SYNC_TIME_COMMAND, SyncTimeCommand);
            command_dictionary.Add((int)CommandType.RECORD_CLEAR_COMMAND, ExperimentClearCommand);
            command_dictionary.Add((int)CommandType.RUN_SET_SPLITLINE, ExperimentSetSplitline);
            command_dictionary.Add((int)CommandType.RUN_SET_TRANSFERTIME, ExperimentSetTransferTime);
            command_dictionary.Add((int)CommandType.SET_WCF_CALLBACK_COMMAND, SetWCFCallbackCommand);
            command_dictionary.Add((int)CommandType.GET_WCF_CALLBACK_COMMAND, GetWCFCallbackCommand);
            command_dictionary.Add((int)CommandType.REQUEST_SERVICE_LOG, DownloadLogCommand);
            command_dictionary.Add((int)CommandType.REQUEST_SEND_LOGS, SendLogFiles);
            command_dictionary.Add((int)CommandType.REQUEST_CANCEL_SEND_LOGS, CancelSendLogFiles);
            command_dictionary.Add((int)CommandType.REQUEST_DOWNLOAD_FILE, DownloadFileCommand);
            command_dictionary.Add((int)CommandType.INSTRUMENT_REBOOT, InstrumentReboot);
        }

        private bool SetInstrumentUserConfig(CommandMessage cmd)
        {
            bool result = false;
            
            try
            {
                // Only the instrument name is applied. Without that key the method returns false
                // and sends no callback.
                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.INSTRUMENT_NAME]))
                {
                    string instrumentName = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.INSTRUMENT_NAME]];
                    InstrumentData.InstrumentName = instrumentName;
                    // Sets the in-memory name first, then saves it through ProductInfo, so
                    // CreateDevices picks it up on the next initialization.
                    ProductInfo.UpdateInstrumentName(InstrumentData.InstrumentName);
                    result = true;
                }
            }
            catch (BranoTroException e)
            {
                LCLog.Error(e.SolmetoErrorMessage, e);
                // Any failure is reported back as SET_INSTRUMENT_CONFIGURATION_RETURN with
                // CALLBACK_FAILED. The plain-Exception branch below does the same with the raw
                // exception.
                SendExceptionCommandReturn(CommandType.SET_INSTRUMENT_CONFIGURATION_RETURN, StatusCode.CALLBACK_FAILED, e);
            }
            catch (Exception e)
            {
                LCLog.Error(e.Message, e);
                SendExceptionCommandReturn(CommandType.SET_INSTRUMENT_CONFIGURATION_RETURN, StatusCode.CALLBACK_FAILED, e);
            }

            return result;
        }

        /// <summary>
        /// Perform instrument initialization and Instrument Homing
        /// </summary>
        private void PerformInstrumentInitialization()
        {
            //1. Set instrument state to initializing
            SetInstrumentState(InstrumentState.Initializing);

            //2. perform Instrument initialize.
            CommandMessage cmsg = new CommandMessage(CommandType.FUNCTIONAL_INITIALIZE);
            // FunctionalCommand.RunActions runs synchronously and returns a status message instead
            // of throwing on a hardware failure.
            CommandMessage statusMsg = FunctionalCommand.RunActions(cmsg);

            //3. perform Instrument Homing.
            CommandMessage cmsg_home = new CommandMessage(CommandType.FUNCTIONAL_HOME);
            // Homing runs even when initialization reported a failure. Both results are checked
            // only afterwards.
            CommandMessage homeMsg = FunctionalCommand.RunActions(cmsg_home);

            // Initialization failure is reported in preference to a homing failure, and either one
            // leaves the state at Initializing for the caller's error handling.
            if (statusMsg.CommandStatusCode != StatusCode.OK)
            {
                throw new BranoTroException(SolmetoErrorCodes.InstrumentInitializeError,
                    "Instrument Initialization Error.");
            }
            else if (homeMsg.CommandStatusCode != StatusCode.OK)
            {
                throw new BranoTroException(SolmetoErrorCodes.InstrumentInitializeError,
                    "Instrument Homing Error.");
            }
            else
            {
                // Only after both steps return OK is the instrument marked Idle and its device
                // inventory collected.
                SetInstrumentState(InstrumentState.Idle);

                GetDeviceInformations();

                // Scheduled tasks saved before a reboot are restored last, once the hardware is
                // ready to run them.
                RestoreScheduledTasks();
            }
        }

        private void ResumePreviousExperiment()
        {
            // The registry value "CurrentRunPath" records the run in progress. Empty or whitespace
            // means there is nothing to resume.
            string path = SysUtils.GetCurrentUserRegistryString("CurrentRunPath", string.Empty);
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                ExperimentData experimentData = ExperimentProvider.LoadExperiment(path);
                if (experimentData == null)
                {
                    LCLog.Info("Experiment data for resume failed to load: " + path);
                    // The marker is cleared on every failure path, so a run that cannot load is
                    // not retried at the next start.
                    SysUtils.SetCurrentUserRegistryString("CurrentRunPath", string.Empty);
                    return;
                }

                LCLog.Info("Experiment data loaded for resume: " + path);

                // Wait for CentralPCIpAddress to avoid URI exceptions
                SpinWait.SpinUntil(() => !string.IsNullOrEmpty(CentralPCIpAddress), 10000);

                // The last executed operation is captured before ResumeProtocol runs. Null covers
                // both an empty and a missing execution list.
                var lastOperation = experimentData.OperationExecutionList?.LastOrDefault();

                // When ResumeProtocol returns false, the registry marker is cleared and two
                // callbacks go out: a run status change, then a NOTIFY naming the experiment.
                if (!ProtocolEngine.ResumeProtocol(experimentData.Protocol, experimentData.OperationExecutionList))
                {
                    string message = string.Format(BranoTro.Common.Strings.Properties.BranoTroStrings.NOTIFICATION_RunCannotResume, path);
                    LCLog.Warn(message);
                    SysUtils.SetCurrentUserRegistryString("CurrentRunPath", string.Empty);

                    CommandMessage callbackMsg1 = new CommandMessage(CommandType.RUN_STATUS_CHANGED_COMMAND);
                    RunCallbackCommand(callbackMsg1);
                    CommandMessage callbackNotifyMsg = new CommandMessage(CommandType.NOTIFY);
                    callbackNotifyMsg.CommandParams[ApiConstants.apiKeys[ParamsId.EVENT_TEXT]] = string.Format(BranoTro.Common.Strings.Properties.BranoTroStrings.NOTIFICATION_RunCannotResume, experimentData.ExperimentName);
                    RunCallbackCommand(callbackNotifyMsg);
                }
                else
                {
                    if (lastOperation != null)
                    {
                        experimentData.ResumedRunTime = DateTimeOffset.Now;
                        // Finds the protocol step whose GUID matches the last operation's step. If
                        // none matches, ResumeStepID becomes null while ResumedRunTime is still
                        // set.
                        var lastStep = experimentData.Protocol.Steps.FirstOrDefault(x => x.GUID == lastOperation.StepGUID);
                        experimentData.ResumeStepID = lastStep?.StepID;
                    }

                    // Starts the run first, then tells the central PC with a
                    // RUN_START_COMMAND_RETURN that carries the experiment as JSON.
                    StartExperiment(experimentData);
                    CommandMessage expResumeCallbackMsg = new CommandMessage(CommandType.RUN_START_COMMAND_RETURN, StatusCode.OK);
                    expResumeCallbackMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.EXPERIMENT_DATA], experimentData.ToJson());
                    RunCallbackCommand(expResumeCallbackMsg);
                    LCLog.Info("Run is resuming: " + experimentData.ExperimentName);
                }
            }
            catch (Exception e)
            {
                // Non-BranoTro errors are wrapped with ResumeExperimentError so the callback
                // always carries a Solmeto error code.
                var branoTroException = e as BranoTroException ?? new BranoTroException(SolmetoErrorCodes.ResumeExperimentError, e.Message, e);
                // On any failure the active experiment, experiment logging and registry marker are
                // all reset, so the instrument ends up with no run in progress.
                InstrumentData.ActiveExperiment = null;
                Logger.ClearExperimentLogging();
                SysUtils.SetCurrentUserRegistryString("CurrentRunPath", string.Empty);
                // The failure is reported with RUN_START_COMMAND_RETURN, the same command type a
                // successful resume sends.
                this.SendExceptionCommandReturn(CommandType.RUN_START_COMMAND_RETURN, StatusCode.CALLBACK_FAILED, branoTroException);
                LCLog.Error(branoTroException.SolmetoErrorMessage, branoTroException);
            }
        }

        private void GetDeviceInformations()
        {
            // Collects device info entries from each hardware wrapper that exists. A null wrapper,
            // for example a device not created, is skipped instead of failing the whole list.
            List<DeviceInfo> lstDeviceInformation = new List<DeviceInfo>();
            IDeviceInfo devInfo = null;

            devInfo = _DigitalControl.NI6001Driver;
            if (devInfo != null) { lstDeviceInformation.AddRange(devInfo.GetDeviceInfo()); }

            devInfo = _CameraControl.SolmetoCamera;
            if (devInfo != null) { lstDeviceInformation.AddRange(devInfo.GetDeviceInfo()); }

            devInfo = _MimeliaMotorControl.XYZStage;
            if (devInfo != null) { lstDeviceInformation.AddRange(devInfo.GetDeviceInfo()); }

            devInfo = _PumpControl.Pump;
            if (devInfo != null) { lstDeviceInformation.AddRange(devInfo.GetDeviceInfo()); }

            devInfo = _clampMotorControl.Clamp;
            if (devInfo != null) { lstDeviceInformation.AddRange(devInfo.GetDeviceInfo()); }

            devInfo = _Focus.FocusMotor;
            if (devInfo != null) { lstDeviceInformation.AddRange(devInfo.GetDeviceInfo()); }

            devInfo = _ftdiControl.FtdiDevice;
            if (devInfo != null) { lstDeviceInformation.AddRange(devInfo.GetDeviceInfo()); }

            devInfo = _TecTemperatureControl.TecTemperature;
            if (devInfo != null) { lstDeviceInformation.AddRange(devInfo.GetDeviceInfo()); }

            devInfo = _MagneticCoreControl.MagneticCoreLx;
            if (devInfo != null) { lstDeviceInformation.AddRange(devInfo.GetDeviceInfo()); }

            // This is not devie information but rather software information
            var pi = ProductInfo.GetInstrumentProductInfo();
            // Adds one entry for the controller software itself, filled from product info.
            DeviceInfo instrumentControl = new DeviceInfo("InstrumentControl", "EOS Module");
            instrumentControl.SN = pi.InstrumentModel;
            instrumentControl.SN = pi.InstrumentSN;
            instrumentControl.SoftwareVersion = pi.SoftwareVersion;
            lstDeviceInformation.Add(instrumentControl);

            foreach (DeviceInfo di in lstDeviceInformation)
            {
                // Writes each entry to the debug log in its formatted form.
                LCLog.Debug(di.ToFormatedString());
            }

            // Replaces any earlier list in the config, so the inventory reflects only the latest
            // initialization.
            _systemConfig.HardwareDeviceInfo = lstDeviceInformation;
        }

        private bool InitSystem(CommandMessage cmd)
        {
            bool result = false;
            // The ping timer is stopped first so no server pings are sent while devices are being
            // created and homed.
            if (_pingTimer != null)
            {
                _pingTimer.Dispose();
                _pingTimer = null;
            }

            try
            {
                // Devices must exist before the protocol engine is configured and before the
                // hardware is initialized below.
                CreateDevices();
                ConfigureProtocolEngine();

                string lockFilePath = Path.Combine(BranoTroEnvironment.GetApplicationPath(BranoTroPath
                    .AppDataFolder), "locked.txt");

                if (File.Exists(lockFilePath))
                {
                    // Publishing CheckLocking lets other code see that a lock file was found
                    // before this thread starts waiting on it.
                    SetInstrumentState(InstrumentState.CheckLocking);
                    // The lock file parks initialization here until something else moves the state
                    // off CheckLocking; only then is the file deleted and the core calibration
                    // invalidated, so a lock survives a restart that happens while still locked.
                    while (InstrumentData.InstrumentState == InstrumentState.CheckLocking)
                    {
                        // Polls every 100 ms with no timeout, so this thread blocks for as long as
                        // the state stays CheckLocking.
                        Thread.Sleep(100);
                    }
                    File.Delete(lockFilePath);
                    _calibratorModule.CalibratorLx.InvalidateCoreCalibration();
                }
                SetInstrumentState(InstrumentState.Initializing);
                // Runs the hardware initialize and home steps. An exception here skips the ping
                // timer and the resume, and both catches below report INITIALIZE_RETURN with
                // CALLBACK_FAILED.
                PerformInstrumentInitialization();

                // Pings start one second after a successful initialization and repeat every 10 s.
                _pingTimer = new Timer((o) =>
                {
                    SendServerPing();
                }, null, 1000, 10000);

                // Resume runs last, after the instrument is Idle and pings have started. Its own
                // failures are handled inside it and do not fail initialization.
                ResumePreviousExperiment();

                result = true;
            }
            catch (BranoTroException le)
            {
                SetInstrumentErrorState(le);
                SendExceptionCommandReturn(CommandType.INITIALIZE_RETURN, StatusCode.CALLBACK_FAILED, le);
                LCLog.Error(le.SolmetoErrorMessage, le);
            }
            catch (Exception e)
            {
                // Non-BranoTro errors are wrapped with InstrumentInitializeError, so the error
                // state always carries a Solmeto code.
                SetInstrumentErrorState(new BranoTroException(SolmetoErrorCodes.InstrumentInitializeError, "Unexpected instrument initialization error: " + e.Message, e));
                SendExceptionCommandReturn(CommandType.INITIALIZE_RETURN, StatusCode.CALLBACK_FAILED, e);
                LCLog.Error(e.Message, e);
            }
            finally
            {
                // On failure the timer is still null here, so pings are restarted anyway and the
                // central PC can still reach an instrument that failed to initialize. On success
                // the timer already exists and is left alone.
                if (_pingTimer == null)
                {
                    _pingTimer = new Timer((o) =>
                    {
                        SendServerPing();
                    }, null, 1000, 10000);
                }
            }

            return result;
        }

        private bool InstrumentReboot(CommandMessage cmd)
        {
            bool result = false;

            try
            {
                /**
                 * Instrument restart logic:
                 * 1) If there is an experiment running, pause the experiment
                 * 2) Store Scheduled Tasks in the app data local folder
                 * 3) Restart system with ~10s delay
                 * 4) Delete scheduled tasks file in EOS module after restart
                 */
                CommandMessage suspendMsg = new CommandMessage(CommandType.FUNCTIONAL_SUSPEND);
                // A run is suspended before anything else. If the suspend reports a non-OK status,
                // the reboot is skipped, false is returned and no callback is sent.
                BranoTro.MessagingInterfaces.CommandMessage statusMsg = FunctionalCommand.RunActions(suspendMsg);

                if (statusMsg.IsStatusCodeOK)
                {
                    // Scheduled tasks are saved before the restart is triggered, so InitSystem can
                    // restore them after the machine comes back.
                    SaveAndClearScheduledTasks();

                    if (SystemConfig.IsSimulated)
                    {
                        // In simulation no restart happens: a toast that stays open stands in for
                        // the shutdown.
                        ToastNotifications.ShowInfoToast("System shutdown is requested.", keepOpen: true);
                    }
                    else
                    {
                        // Runs the Windows shutdown tool: "-r" restarts and "-t 5" waits five
                        // seconds first.
                        System.Diagnostics.Process.Start("shutdown.exe", "-r -t 5");
                    }

                    result = true;
                }
            }
            catch (BranoTroException le)
            {
                SendExceptionCommandReturn(CommandType.INSTRUMENT_REBOOT_RETURN, StatusCode.CALLBACK_FAILED, le);
                LCLog.Error(le.SolmetoErrorMessage, le);
            }
            catch (Exception e)
            {
                SendExceptionCommandReturn(CommandType.INSTRUMENT_REBOOT_RETURN, StatusCode.CALLBACK_FAILED, e);
                LCLog.Error(e.Message, e);
            }

            return result;
        }

        private bool HomeSystem(CommandMessage cmd)
        {
            try
            {
                //2. perform homing again in here.
                CommandMessage cmsg = new CommandMessage(CommandType.FUNCTIONAL_HOME);
                // Runs the home action synchronously through FunctionalCommand and turns its
                // status into the HOME_RETURN status.
                CommandMessage statusMsg = FunctionalCommand.RunActions(cmsg);
                bool result = statusMsg.CommandStatusCode == StatusCode.OK;

                CommandMessage callbackMsg = new CommandMessage(CommandType.HOME_RETURN,
                    (result) ? StatusCode.OK : StatusCode.CALLBACK_FAILED);
                // The reply is addressed to the central PC currently known. Before a connection
                // that value may be null.
                callbackMsg.TargetIPAddress = CentralPCIpAddress;
                // The method's result is whether the callback was sent, not whether homing
                // succeeded.
                return RunCallbackCommand(callbackMsg);
            }
            catch (BranoTroException le)
            {
                SetInstrumentErrorState(le);
                SendExceptionCommandReturn(CommandType.HOME_RETURN, StatusCode.CALLBACK_FAILED, le);
                LCLog.Error(le.SolmetoErrorMessage, le);
            }
            catch (Exception e)
            {
                // As in InitSystem, a non-BranoTro error is wrapped with an
                // InstrumentInitializeError code before the instrument enters its error state.
                SetInstrumentErrorState(new BranoTroException(SolmetoErrorCodes.InstrumentInitializeError, "Unexpected instrument homing error: " + e.Message, e));
                SendExceptionCommandReturn(CommandType.HOME_RETURN, StatusCode.CALLBACK_FAILED, e);
                LCLog.Error(e.Message, e);
            }

            return false;
        }

        /// <summary>
        /// Disconnect Central PC commincation and begin constant ping.
        /// </summary>
        public void DisconnectCentralPC()
        {
            LCLog.Info("Disconnect " + BranoTroEnvironment.ApplicationTypeToSoftwareName(InstrumentData.ConnectedApplication) + ": " + CentralPCIpAddress);
            // An empty address marks the central PC as disconnected, and the ping count starts
            // over.
            CentralPCIpAddress = string.Empty;
            serverPingCount = 0;
            // The timer must already exist, so this assumes InitSystem has run. Pings then start
            // after one second and repeat every 5 s instead of 10 s while no central PC is
            // connected.
            _pingTimer.Change(1000, 5000);
        }
    }
}
