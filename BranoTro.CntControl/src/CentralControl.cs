/*
 * Dispatches messages between the desktop application and networked instruments. Outgoing
 * CommandMessages are logged and handed to the ICntConnector. Incoming raw messages enter through
 * InsertCommand, are parsed and queued, and a dedicated thread runs the handler that
 * CreateDelegates registered for each command ID. Image messages use a separate queue worked on
 * the thread pool, where only the newest pending frame is processed. Handlers find the sender's
 * SessionInsData by IP address, update it and publish Prism events, often from a pool thread. The
 * calibration flag decides which handlers exist, and SetupConnector must run before anything is
 * sent.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using BranoTro.Common;
using BranoTro.Common.DataModel;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.Common.Event;
using BranoTro.Common.Interfaces;
using BranoTro.Common.OS;
using BranoTro.Common.Strings.Properties;
using BranoTro.Common.UI;
using BranoTro.DataModel;
using BranoTro.DataModel.Event;
using BranoTro.Experiment;
using BranoTro.MessagingInterfaces;
using BrineTo.DataModel;
using Newtonsoft.Json;
using Prism.Events;
using Unity;
using StatusCode = BranoTro.MessagingInterfaces.StatusCode;

namespace BranoTro.CntControl
{
    public class CentralControl : ICentralControl
    {
        #region Action code definitions
        /// <summary>
        /// Signature every incoming-message handler must match: it receives the parsed message and
        /// reports success. RunCallbackActions only writes the result to its debug log, so
        /// returning false neither retries nor rejects the message.
        /// </summary>
        private delegate bool COMMAND_HANDLER(CommandMessage theCmd);

        /// <summary>
        /// Maps the integer value of a CommandType to its handler. CreateDelegates rebuilds it
        /// whenever the calibration flag changes, so it holds either the base set or the base set
        /// plus the calibration handlers. Dictionary.Add throws on a repeated key, so each
        /// CommandType may be registered only once per build.
        /// </summary>
        private Dictionary<Int32, COMMAND_HANDLER> command_dictionary;
        #endregion Action code definitions

        /// <summary>
        /// Holds every parsed incoming message that is not raw image data. InsertCommand fills it
        /// and MainThreadProc drains it in arrival order; both enqueue and dequeue happen under
        /// _mainQueuelocker.
        /// </summary>
        private SafeQueue<CommandMessage> _qMainJobs; // Main Queue
        /// <summary>
        /// Holds incoming raw-image messages. DoImageQueueProc empties it but processes only the
        /// newest message, so a burst of frames produces one processed image. The queue object also
        /// serves as the Monitor that allows only one image worker at a time.
        /// </summary>
        private SafeQueue<CommandMessage> _qImageJobs; // Image Queue
        /// <summary>
        /// Slot 0 of the WaitAny in MainThreadProc; signalling it ends the dispatch loop after the
        /// current pass.
        /// </summary>
        private AutoResetEvent _stopper; // Flag used to stop threads.
        /// <summary>
        /// Read when an EMC step reply succeeds. While it is false, UpdateEMCStatus requests the
        /// next ALCT_OPERATIONAL_EMC step at once, so setting it to true is what ends the repeating
        /// cycle.
        /// </summary>
        public bool StopEMC = false;
        #region pumping threads
        /// <summary>
        /// Transport used by every send method. It stays null until SetupConnector is called, so
        /// any send before then throws.
        /// </summary>
        private ICntConnector _connectorWrapper;
        private readonly ILog LCLog = log4net.LogManager.GetLogger("Service");
        #endregion
        /// <summary>
        /// Backing field for CalibrationSoftwareMode. The ping handlers also read it directly to
        /// turn off automatic reconnects in calibration mode.
        /// </summary>
        private bool _calibrationModeSoftware;
        /// <summary>
        /// Exposes the stop handle. MainThreadProc reads the field again before each wait, so a
        /// replacement handle takes effect at the next wait and the old one is no longer watched.
        /// </summary>
        public AutoResetEvent Stopper
        {
            get { return _stopper; }
            set { _stopper = value; }
        }
        /// <summary>
        /// Setting the flag rebuilds the handler dictionary. Turning calibration mode on registers
        /// the device and calibration reply handlers, and turning it off drops them again. Messages
        /// with a dropped ID then only produce the missing-handler warning in RunCallbackActions.
        /// The flag also decides whether UpdateStatusText writes anything.
        /// </summary>
        public bool CalibrationSoftwareMode { get => _calibrationModeSoftware; set { _calibrationModeSoftware = value; CreateDelegates(); } }

        /// <summary>
        /// Version of the entry assembly, read once in the constructor and passed along with every
        /// SetInstrumentState call.
        /// </summary>
        private string _serverSoftwareVersion;
        /// <summary>
        /// Resolved from the Unity container on every access rather than cached. All instrument
        /// session reads and writes in this class go through it.
        /// </summary>
        public CentralSystemData SystemData { get => BranoTro.Common.UnityIoC.AppContainer.Resolve<CentralSystemData>(); }
        /// <summary>
        /// Also resolved on each access. It queues experiment log transfers when runs complete and
        /// transfers missing experiments when an instrument connects.
        /// </summary>
        private ExperimentLogController ExperimentLogControl { get => BranoTro.Common.UnityIoC.AppContainer.Resolve<ExperimentLogController>(); }
        /// <summary>
        /// Prism aggregator, resolved on each access. Every notification this class sends to the
        /// rest of the application is a Publish on one of its events.
        /// </summary>
        public IEventAggregator EventAggregator { get => BranoTro.Common.UnityIoC.AppContainer.Resolve<IEventAggregator>(); }
        public string ServerSoftwareVersion
        {
            get
            {
                return _serverSoftwareVersion;
            }
        }

        /// <summary>
        /// Dispatch thread, created and started in the constructor. Threads are foreground by
        /// default, so this one keeps the process alive until _stopper is signalled.
        /// </summary>
        private Thread _threadMain;
        /// <summary>
        /// One lock guards both queues: InsertCommand enqueues under it, and both MainThreadProc
        /// and DoImageQueueProc dequeue under it.
        /// </summary>
        private object _mainQueuelocker = new object();
        /// <summary>
        /// Auto-reset signal raised after each enqueue, so MainThreadProc wakes before its
        /// one-second timeout. A single Set can cover several queued messages because each pass
        /// drains everything present.
        /// </summary>
        private AutoResetEvent _queueMainEvt = new AutoResetEvent(false);
        /// <summary>
        /// Incremented once for each message that carries pixel data, whether or not its sender is
        /// a known instrument.
        /// </summary>
        private int _counter;
        /// <summary>
        /// Fallback auto-disconnect timeouts in seconds, used when CentralPCConfig supplies no
        /// value. The first applies normally; the second applies while any instrument has a file
        /// download flagged.
        /// </summary>
        private readonly int _defaultAutoDisconnectTimeoutSec = 120;
        private readonly int _fileTransferAutoDisconnectTimeoutSec = 360;

        /// <summary>
        /// Guid.Empty means no instrument is selected. Only UpdateActiveInstrument(Guid) assigns
        /// it, and that method publishes SelectedInstrumentChangedEvent.
        /// </summary>
        private Guid _activeInstrumentID = Guid.Empty;
        public CentralControl()
        {
            // GetEntryAssembly returns null when there is no managed entry point, so the executing
            // assembly's version is the fallback.
            _serverSoftwareVersion = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version.ToString();

            _stopper = new AutoResetEvent(false);
            _qMainJobs = new SafeQueue<CommandMessage>();
            _qImageJobs = new SafeQueue<CommandMessage>();

            _threadMain = new Thread(MainThreadProc);
            _threadMain.Name = "CentralPC task";
            _threadMain.Start();

            // Builds the base handler set. Calibration handlers are added only when the flag is
            // already true, which is never the case inside the constructor, so they appear once
            // CalibrationSoftwareMode is set.
            CreateDelegates();

        }

        /// <summary>
        /// Replaces any earlier connector rather than adding to it; must be called before any send
        /// method.
        /// </summary>
        public void SetupConnector(ICntConnector theCntr)
        {
            _connectorWrapper = theCntr;
        }


        /// <summary>
        /// Synchronous send. It writes a TX line to the instrument's status text (only in
        /// calibration mode, through UpdateStatusText) and returns the connector's result. For an
        /// outgoing command the session is found through TargetIPAddress, because
        /// GetInstrumentByCommandIP falls back to it when no source is set.
        /// </summary>
        public bool SendToInstrument(CommandMessage theCmd)
        {
            UpdateStatusText("TX ==>: " + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss:fff") + " " + theCmd.ToString() + "\n", GetInstrumentByCommandIP(theCmd));
            return _connectorWrapper.SendToInstrumentCommand(theCmd);
        }

        /// <summary>
        /// Runs the same logging and send as SendToInstrument on a pool thread. The await discards
        /// the lambda's return value, so the result comes back through the captured ret.
        /// </summary>
        public async Task<bool> SendToInstrumentAsync(CommandMessage theCmd)
        {
            bool ret = false;
            await Task.Run(() => {
                UpdateStatusText("TX ==>: " + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss:fff") + " " + theCmd.ToString() + "\n", GetInstrumentByCommandIP(theCmd));
                ret = _connectorWrapper.SendToInstrumentCommand(theCmd);
                return ret;
            });
            return ret;
        }
        /// <summary>
        /// Fire-and-forget send, used for PING_ACK replies so the dispatch thread does not wait on
        /// the network. The send result and any exception stay inside the task, which nothing
        /// awaits.
        /// </summary>
        public void SendToInstrumentAsyncNoWait(CommandMessage theCmd)
        {
            Task.Run(() => {
                UpdateStatusText("TX ==>: " + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss:fff") + " " + theCmd.ToString() + "\n", GetInstrumentByCommandIP(theCmd));
                _ = _connectorWrapper.SendToInstrumentCommand(theCmd);
            });
        }

        /// <summary>
        /// Ignores unknown instrument IDs. The local session is cleared first and synchronously, so
        /// readers see the cleared state before SYS_EXPERIMENT_CLEAR goes out and
        /// ProtocolChangedReturnEvent fires on a pool thread. UpdateExperimentStart also calls this
        /// when an instrument rejects a start.
        /// </summary>
        public void ClearExperiment(Guid instrumentGuid)
        {
            SessionInsData insSession = GetInstrumentSessionData(instrumentGuid);
            if (insSession == null)
            {
                return;
            }

            insSession.ClearExperiment();
            // update protocol
            Task.Run(() =>
            {
                CommandMessage cmd = new CommandMessage(CommandType.SYS_EXPERIMENT_CLEAR);
                cmd.TargetIPAddress = insSession.IPAddress;
                SendToInstrument(cmd);
                EventAggregator.GetEvent<ProtocolChangedReturnEvent>().Publish(insSession.InstrumentID);
            });

        }
        /// <summary>
        /// Sends SYS_SYNC_TIME before SYS_EXPERIMENT_CREATE, both to ed.InstrumentIPAddress, so the
        /// instrument clock is set before it receives the experiment. If no session has that IP,
        /// nothing is sent, yet StartNewExperimentSetup still runs. Any failure is logged and
        /// rethrown to the caller.
        /// </summary>
        public void StartExperiment(ExperimentData ed)
        {
            try
            {
                // Stamped before serialization, so the instrument receives the creation time
                // inside the experiment JSON.
                ed.CreatedTime = DateTimeOffset.Now;
                SessionInsData insSession = GetInstrumentByIPAddress(ed.InstrumentIPAddress);
                if (insSession != null)
                {
                    insSession.ClearExperiment();
                    LCLog.Debug($"Sync SBC Time to ensure time is correct");
                    // Sync SBC time
                    CommandMessage syncCmd = new CommandMessage(CommandType.SYS_SYNC_TIME);
                    // Date is sent as month-day-year and time as a 24-hour clock with hundredths
                    // of a second, for example 14:05:09.37.
                    syncCmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_DATE]] = DateTime.Now.ToString("MM-dd-yyyy");
                    syncCmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_TIME]] = DateTime.Now.ToString("HH:mm:ss.ff");
                    syncCmd.TargetIPAddress = ed.InstrumentIPAddress;
                    SendToInstrument(syncCmd);

                    LCLog.Debug($"OnTransmitExperimentToInstrument");
                    CommandMessage cmd = new CommandMessage(CommandType.SYS_EXPERIMENT_CREATE);
                    // The whole ExperimentData goes as one JSON string under PARAM_EXPERIMENT.
                    // Later instrument replies that carry an experiment under the same key replace
                    // ActiveExperiment.
                    cmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PARAM_EXPERIMENT], Serialization.ToJson(ed));
                    cmd.TargetIPAddress = ed.InstrumentIPAddress;
                    SendToInstrument(cmd);

                    // The session holds the experiment as sent until SYS_EXPERIMENT_START_COMPLETE
                    // or a later status reply replaces it with the instrument's copy.
                    insSession.ActiveExperiment = ed;
                    // update protocol
                    Task.Run(() =>
                    {
                        // Published on a pool thread, so a subscriber's exception cannot reach the
                        // catch below and rethrow to the caller.
                        EventAggregator.GetEvent<ProtocolChangedReturnEvent>().Publish(insSession.InstrumentID);
                    });
                }
                SystemData.StartNewExperimentSetup();
            }
            catch (Exception ex)
            {
                LCLog.Error("OnTransmitExperimentToInstrument error: " + ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Sends the edited experiment as SYS_EXPERIMENT_STAGE_UPDATE. Its completion reply is
        /// handled by the private UpdateExperiment(CommandMessage) overload; CreateDelegates binds
        /// that overload because only it matches COMMAND_HANDLER. Failures are logged and rethrown.
        /// </summary>
        public void UpdateExperiment(ExperimentData ed)
        {
            try
            {
                CommandMessage cmd = new CommandMessage(CommandType.SYS_EXPERIMENT_STAGE_UPDATE);
                cmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PARAM_EXPERIMENT], Serialization.ToJson(ed));
                cmd.TargetIPAddress = ed.InstrumentIPAddress;
                SendToInstrument(cmd);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnTransmitExperimentUpdateToInstrument error: " + ex.Message, ex);
                throw;
            }
        }


        /// <summary>
        /// Requests the stage list with DEV_ALCT_STAGE_LIST. Send failures are logged and
        /// swallowed, unlike in the experiment methods above.
        /// </summary>
        public void GetDeviceList(string IPAddress)
        {
            try
            {
                CommandMessage cmd = new CommandMessage(CommandType.DEV_ALCT_STAGE_LIST);
                cmd.TargetIPAddress = IPAddress;
                SendToInstrument(cmd);
            }
            catch (Exception ex)
            {
                LCLog.Error("GetDeviceList error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Requests stage positions with DEV_ALCT_STAGE_READ_STATUS. UpdateMimeliaStatus also calls
        /// this after the homing replies, so positions refresh without user action.
        /// </summary>
        public void GetDevicePositions(string IPAddress)
        {
            try
            {
                CommandMessage cmd = new CommandMessage(CommandType.DEV_ALCT_STAGE_READ_STATUS);
                cmd.TargetIPAddress = IPAddress;
                SendToInstrument(cmd);
            }
            catch (Exception ex)
            {
                LCLog.Error("GetDevicePositions error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Runs the handler registered for theCmd.CommandID on the calling thread, which is the
        /// dispatch thread for queued messages. Returns false when no handler is registered, the
        /// entry is null or the handler throws. Exceptions are logged and swallowed so one bad
        /// message cannot stop the dispatch loop.
        /// </summary>
        public bool RunCallbackActions(CommandMessage theCmd)
        {
            bool retVal = false;
            string err;
            COMMAND_HANDLER theCmdHdlr = null;
            // CommandID is the raw integer. Casting it to CommandType in the log lines prints the
            // enum name, or just the number when the value is not a defined member.
            int thisCmdIndex = theCmd.CommandID;
            err = string.Empty;
            try
            {
                if (command_dictionary.ContainsKey(thisCmdIndex))
                {
                    theCmdHdlr = command_dictionary[thisCmdIndex];
                    if (theCmdHdlr != null)
                    {
                        // DEBUG_LOG_FILE_RETURN messages are left out of the start and end debug
                        // lines, so a log download adds no two entries per received file.
                        if (thisCmdIndex != (int)CommandType.DEBUG_LOG_FILE_RETURN)
                        {
                            LCLog.Debug(theCmd.CommandName + " start (CentralControl)->" + theCmdHdlr.Method.Name);
                        }
                        retVal = theCmdHdlr(theCmd);
                        if (thisCmdIndex != (int)CommandType.DEBUG_LOG_FILE_RETURN)
                        {
                            LCLog.Debug(string.Format("{0} end {1} (CentralControl)->{2}", theCmd.CommandName, retVal, theCmdHdlr.Method.Name));
                        }
                    }
                }
                else
                {
                    // Also written to the console. Messages whose handlers exist only in
                    // calibration mode end up here while that mode is off.
                    Console.WriteLine($"RunCallbackActions, cannot find handler for (comid= {(CommandType)thisCmdIndex})");
                    LCLog.Warn($"RunCallbackActions, cannot find handler for (comid= {(CommandType)thisCmdIndex})");
                }
            }
            catch (Exception ex)
            {
                LCLog.Error($"RunCallbackActions, ID={(CommandType)thisCmdIndex} error: {ex.Message}", ex);
            }
            return retVal;
        }

        /// <summary>
        /// Entry point for raw messages from the connector. It parses the bytes into a
        /// CommandMessage, writes an RX status line, queues the message and wakes the dispatch
        /// thread. The queue is chosen from the cmdID argument, not from the parsed message's ID.
        /// The method returns true even when parsing or queuing throws; such failures only reach
        /// the log.
        /// </summary>
        public bool InsertCommand(CommandType cmdID, Byte[] byteArrayP)
        {
            try
            {
                CommandMessage cmdMsg;
                cmdMsg = new CommandMessage(byteArrayP);
                UpdateStatusText(string.Format("RX ==>: {0} {1}\n", DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss:fff"), cmdMsg), GetInstrumentByCommandIP(cmdMsg));

                // The three raw-image IDs go to the image queue, where only the newest pending
                // frame is handled. Everything else is queued in order for the dispatcher. The
                // enqueue holds the same lock the consumers dequeue under.
                lock (_mainQueuelocker)
                {
                    switch (cmdID)
                    {
                        // DEV_CAMERA_SEND_IMAGE reaches UpdateImageRawDataStream through this
                        // queue whatever the mode, because the image worker calls that method
                        // directly instead of looking it up in the dictionary.
                        case CommandType.DEV_CAMERA_SEND_IMAGE:
                        case CommandType.ALCT_REPLY_FOCUS_STACK_RAW_IMAGE_DATA:
                        case CommandType.ALCT_REPLY_IMAGE_FIDUCIAL_JIG_RAW_IMAGE_DATA:
                            {
                                _qImageJobs.Enqueue(cmdMsg);
                                break;
                            }
                        default:
                            {
                                _qMainJobs.Enqueue(cmdMsg);
                                break;
                            }
                    }
                }
                // Set outside the lock. The auto-reset event stays signalled until the dispatch
                // thread's next wait consumes it, so a message added while a pass is running is
                // not missed.
                _queueMainEvt.Set();
            }
            catch (Exception ex)
            {
                LCLog.Error($"InsertCommand {cmdID} error: {ex.Message}", ex);
            }
            return true;
        }

        /// <summary>
        /// Overwrites, rather than appends to, the instrument's StatusText with the latest TX or RX
        /// line. Does nothing outside calibration mode or when no session matched the message's
        /// addresses.
        /// </summary>
        public void UpdateStatusText(string msg, SessionInsData ins)
        {
            if (CalibrationSoftwareMode && ins != null)
            {
                ins.StatusText = msg;
            }
        }
        #region Actuation Engine Controller
        /// <summary>
        /// Method for Creating a callback action for each incoming message defined under CommandType enumeration in Command Definition.
        /// </summary>
        private void CreateDelegates()
        {
            // Base handlers registered in every mode: connection, settings, toasts, the experiment
            // lifecycle and protocol notifications. Each key must be unique; a second Add for the
            // same CommandType throws ArgumentException and stops the rebuild partway.
            command_dictionary = new Dictionary<Int32, COMMAND_HANDLER>();
            // SBC_TIME_SYNCED and CNT_STATUS_UPDATE both only refresh the instrument state from
            // PARAM_STATE_MESSAGE.
            command_dictionary.Add((Int32)CommandType.SBC_TIME_SYNCED, UpdateStateSystem);
            command_dictionary.Add((Int32)CommandType.CNT_STATUS_UPDATE, UpdateStateSystem);
            // PING carries product info and state and drives session creation and reconnects.
            // PingInstrument is handled separately by OnInstrumentPingReturn, which sends INS_INIT
            // to a paired but unconnected instrument.
            command_dictionary.Add((Int32)CommandType.PING, OnInstrumentPing);
            command_dictionary.Add((Int32)CommandType.SYS_REBOOT, OnInstrumentShutdown);
            command_dictionary.Add((Int32)CommandType.SERVER_FIND, OnServerFind);
            command_dictionary.Add((Int32)CommandType.PingInstrument, OnInstrumentPingReturn);
            // A log download has two stages. DEBUG_LOG_DATA_RETURN checks the destination and
            // sends DEBUG_LOG_FILE; each DEBUG_LOG_FILE_RETURN then writes one file.
            command_dictionary.Add((Int32)CommandType.DEBUG_LOG_DATA_RETURN, OnDownloadLogsReturn);
            command_dictionary.Add((Int32)CommandType.DEBUG_LOG_FILE_RETURN, OnDownloadFileReturn);
            command_dictionary.Add((Int32)CommandType.INS_INIT_RETURN, UpdateInstrumentConnect);
            // The update-settings and get-settings replies both deliver the full SystemConfig, so
            // one handler serves both.
            command_dictionary.Add((Int32)CommandType.INS_UPDATE_SETTINGS_RET, UpdateSystemConfig);
            command_dictionary.Add((Int32)CommandType.INS_GET_SETTINGS_RET, UpdateSystemConfig);
            command_dictionary.Add((Int32)CommandType.INS_UPDATE_SOFTWARE_RETURN, OnUpdateSoftwareReturn);
            command_dictionary.Add((Int32)CommandType.MSG_SHOW_TOAST_INFO, ShowToastInfo);
            command_dictionary.Add((Int32)CommandType.MSG_SHOW_TOAST_ERROR, ShowToastError);
            command_dictionary.Add((Int32)CommandType.MSG_SHOW_TOAST_WARNING, ShowToastWarn);

            // Start completion has its own handler. Read-status and stage-update replies share the
            // CommandMessage overload of UpdateExperiment, and the four end-of-run IDs share
            // UpdateExperimentComplete.
            command_dictionary.Add((Int32)CommandType.SYS_EXPERIMENT_START_COMPLETE, UpdateExperimentStart);
            command_dictionary.Add((Int32)CommandType.SYS_EXPERIMENT_READ_STATUS_COMPLETE, UpdateExperiment);
            command_dictionary.Add((Int32)CommandType.SYS_EXPERIMENT_STAGE_UPDATE_COMPLETE, UpdateExperiment);
            command_dictionary.Add((Int32)CommandType.SYS_EXPERIMENT_CRITICAL_FAILED, UpdateExperimentComplete);
            command_dictionary.Add((Int32)CommandType.SYS_EXPERIMENT_COMPLETED, UpdateExperimentComplete);
            command_dictionary.Add((Int32)CommandType.SYS_EXPERIMENT_ABORTING_COMPLETE, UpdateExperimentComplete);
            command_dictionary.Add((Int32)CommandType.SYS_EXPERIMENT_ABORTED, UpdateExperimentComplete);
            command_dictionary.Add((Int32)CommandType.SYS_EXPERIMENT_IMAGE_SCAN_COMPLETE, ExperimentImageScan);
            command_dictionary.Add((Int32)CommandType.SYS_EXPERIMENT_NEXT_SCAN_UPDATE, UpdateNextScanTime);
            command_dictionary.Add((Int32)CommandType.SYS_NEED_USER_ATTENTION, UpdateUserAttention);
            command_dictionary.Add((Int32)CommandType.SYS_EXPERIMENT_LEVITATION_DURATION_UPDATED, ExperimentSampleLevitationDurationUpdated);
            
            // NOOP Sys commands
            command_dictionary.Add((Int32)CommandType.SYS_INIT, UpdateExperimentNoOp);
            // SYS_INIT, SYS_PAUSE, SYS_RESUME and SYS_ABORT replies are acknowledged without
            // action. Registering them keeps them out of the missing-handler warning.
            command_dictionary.Add((Int32)CommandType.SYS_PAUSE, UpdateExperimentNoOp);
            command_dictionary.Add((Int32)CommandType.SYS_RESUME, UpdateExperimentNoOp);
            command_dictionary.Add((Int32)CommandType.SYS_ABORT, UpdateExperimentNoOp);
            command_dictionary.Add((Int32)CommandType.SYS_UPDATE_STEP_DURATION_COMPLETE, ProtocolActiveStepDurationUpdated);
            command_dictionary.Add((Int32)CommandType.INS_SET_TEMP_PROTOCOL_ENDED, ProtocolThermalRegulationEnded);
            command_dictionary.Add((Int32)CommandType.SYS_INSTRUMENT_DISPLAY_INFORMATION, UpdateInstrumentDisplayInformation);

            command_dictionary.Add((Int32)CommandType.INS_UPDATE_AMBIENT_TEMPERATURE_COMPLETE, UpdateInstrumentAmbientTemperature);

            // Device and calibration replies are registered only when calibration mode was set
            // before this build. SYS_INIT_RETURN and INS_CAL_HOME_RESPONDED share
            // UpdateHomeSystemReturn; DEV_CAMERA_OPEN and DEV_CAMERA_INIT share
            // UpdateCameraInitResult.
            if (_calibrationModeSoftware)
            {
                command_dictionary.Add((Int32)CommandType.SYS_INIT_RETURN, UpdateHomeSystemReturn);
                command_dictionary.Add((Int32)CommandType.DEV_LASER_INIT, UpdateNIInitDIOResult);
                command_dictionary.Add((Int32)CommandType.DEV_LASER_DIO_READ, UpdateNIReadDIOResult);
                command_dictionary.Add((Int32)CommandType.DEV_CAMERA_OPEN, UpdateCameraInitResult);
                command_dictionary.Add((Int32)CommandType.DEV_CAMERA_INIT, UpdateCameraInitResult);
                // InsertCommand routes this ID to the image queue, whose worker calls
                // UpdateImageRawDataStream directly rather than through this entry.
                command_dictionary.Add((Int32)CommandType.DEV_CAMERA_SEND_IMAGE, UpdateImageRawDataStream);
                command_dictionary.Add((Int32)CommandType.DEV_CAMERA_SNAPSHOT_RETURN, GrabbingOneImageReturn);
                command_dictionary.Add((Int32)CommandType.DEV_CAMERA_SET_SETTINGS_RETURN, SetCameraSettingsReturn);
                command_dictionary.Add((Int32)CommandType.DEV_CAMERA_READ_POWER_ON_ATTRIBUTES, CameraAttributesReadReturn);
                command_dictionary.Add((Int32)CommandType.DEV_CAMERA_READ_SETTINGS_RETURN, GetCameraSettingsReturn);
                /* Calibration add */
                command_dictionary.Add((Int32)CommandType.SYS_MIMELIA_INIT, UpdateMimeliaStatus);
                // All stage, clamp-home and stage-list replies go through UpdateMimeliaStatus,
                // which branches on CommandID.
                command_dictionary.Add((Int32)CommandType.DEV_MIMELIA_STAGE_SETUP, UpdateMimeliaStatus);
                command_dictionary.Add((Int32)CommandType.DEV_MIMELIA_STAGE_READ_SETTINGS, UpdateMimeliaStatus);
                command_dictionary.Add((Int32)CommandType.DEV_MIMELIA_STAGE_LIST, UpdateMimeliaStatus);
                command_dictionary.Add((Int32)CommandType.DEV_MIMELIA_STAGE_READ_STATUS, UpdateMimeliaStatus);
                command_dictionary.Add((Int32)CommandType.DEV_MIMELIA_STAGE_GOTO, UpdateMimeliaStatus);
                command_dictionary.Add((Int32)CommandType.DEV_CLAMP_HOME, UpdateMimeliaStatus);
                command_dictionary.Add((Int32)CommandType.DEV_MIMELIA_STAGE_CLAMP, UpdateMimeliaStatus);
                command_dictionary.Add((Int32)CommandType.DEV_MIMELIA_STAGE_CLAMP_GOTO_ZERO, UpdateMimeliaStatus);
                command_dictionary.Add((Int32)CommandType.DEV_MIMELIA_STAGE_UNCLAMP_GOTO_CLAMP, UpdateMimeliaStatus);
                command_dictionary.Add((Int32)CommandType.DEV_MIMELIA_STAGE_CLAMP_GOTO_CLAMP, UpdateMimeliaStatus);
                command_dictionary.Add((Int32)CommandType.DEV_MIMELIA_STAGE_UNCLAMP_GOTO_ZERO, UpdateMimeliaStatus);
                command_dictionary.Add((Int32)CommandType.DEV_MIMELIA_STAGE_CLAMP_HOME, UpdateMimeliaStatus);

                // Pump replies for UpdateTecanStatus. INIT, START and ASPIRATE_RETURN publish
                // events, READ_SETTINGS_RETURN fills the pump data table, and INIT_RETURN only
                // adds a status line.
                command_dictionary.Add((Int32)CommandType.DEV_TECAN_PUMP_INIT, UpdateTecanStatus);
                command_dictionary.Add((Int32)CommandType.DEV_TECAN_PUMP_START, UpdateTecanStatus);
                command_dictionary.Add((Int32)CommandType.DEV_TECAN_PUMP_READ_SETTINGS_RETURN, UpdateTecanStatus);
                command_dictionary.Add((Int32)CommandType.DEV_TECAN_PUMP_INIT_RETURN, UpdateTecanStatus);
                command_dictionary.Add((Int32)CommandType.DEV_TECAN_PUMP_ASPIRATE_RETURN, UpdateTecanStatus);

                // Clamp motor replies. IDs without a dedicated branch, such as SET_CURRENT,
                // READ_SETTINGS and TrinmaicExecuteCommandStatus, publish the generic
                // ClampCommandReturnEvent.
                command_dictionary.Add((Int32)CommandType.DEV_TRINAMIC_CLAMP_INIT, UpdateTrinamicStatus);
                command_dictionary.Add((Int32)CommandType.DEV_TRINAMIC_CLAMP_GOTO, UpdateTrinamicStatus);
                command_dictionary.Add((Int32)CommandType.TrinmaicExecuteCommandStatus, UpdateTrinamicStatus);
                command_dictionary.Add((Int32)CommandType.DEV_TRINAMIC_CLAMP_OPEN, UpdateTrinamicStatus);
                command_dictionary.Add((Int32)CommandType.DEV_TRINAMIC_CLAMP_SET_CURRENT, UpdateTrinamicStatus);
                command_dictionary.Add((Int32)CommandType.DEV_TRINAMIC_CLAMP_READ_SETTINGS, UpdateTrinamicStatus);
                command_dictionary.Add((Int32)CommandType.DEV_TRINAMIC_CLAMP_IS_CLAMPED, UpdateTrinamicStatus);

                // Focus motor replies. Only INIT and GO_TO_POSITION have their own events; the
                // rest share FocusCommandReturnEvent.
                command_dictionary.Add((Int32)CommandType.DEV_DOVER_FOCUS_INIT, UpdateDoverStatus);
                command_dictionary.Add((Int32)CommandType.DEV_DOVER_FOCUS_STOP, UpdateDoverStatus);
                command_dictionary.Add((Int32)CommandType.DEV_DOVER_FOCUS_READ_STATUS, UpdateDoverStatus);
                command_dictionary.Add((Int32)CommandType.DEV_DOVER_FOCUS_SEEK, UpdateDoverStatus);
                command_dictionary.Add((Int32)CommandType.DEV_DOVER_FOCUS_SETUP, UpdateDoverStatus);
                command_dictionary.Add((Int32)CommandType.DEV_DOVER_FOCUS_GO_TO_POSITION, UpdateDoverStatus);

                // Temperature replies share one handler that branches on CommandID. INIT, STOP,
                // SET_SETTINGS, RUN_TEMP_PROFILE, SET_TEC_TEMP_STOP, READ_THERMAL_STEP and
                // StartMagneticCoreTempControlReturn publish events; the remaining IDs only add a
                // TemperatureText line.
                command_dictionary.Add((Int32)CommandType.DEV_TEC_TEMP_INIT, UpdateTemperatureStatus);
                command_dictionary.Add((Int32)CommandType.DEV_TEC_TEMP_STOP, UpdateTemperatureStatus);
                command_dictionary.Add((Int32)CommandType.DEV_TEC_TEMP_READ_SETTINGS, UpdateTemperatureStatus);
                command_dictionary.Add((Int32)CommandType.DEV_TEC_TEMP_SET_SETTINGS, UpdateTemperatureStatus);
                command_dictionary.Add((Int32)CommandType.DEV_TEC_TEMP_READ_STATUS, UpdateTemperatureStatus);
                command_dictionary.Add((Int32)CommandType.DEV_TEC_TEMP_READ_STATUS_RETURN, UpdateTemperatureStatus);
                command_dictionary.Add((Int32)CommandType.DEV_TEC_TEMP_SET_PARAMS, UpdateTemperatureStatus);
                // Core temperature updates have their own handler, which publishes TCM data and
                // has no try block.
                command_dictionary.Add((Int32)CommandType.SYS_UPDATE_CORE_TEMP_COMPLETE, UpdateCoreTemperatureStatus);
                /*Thermal profile */
                command_dictionary.Add((Int32)CommandType.DEV_TEC_TEMP_SET_TEC_TEMP_STOP, UpdateTemperatureStatus);
                command_dictionary.Add((Int32)CommandType.DEV_TEC_TEMP_PROGRAMMED_SETTINGS, UpdateTemperatureStatus);
                command_dictionary.Add((Int32)CommandType.DEV_TEC_TEMP_RUN_TEMP_PROFILE, UpdateTemperatureStatus);
                command_dictionary.Add((Int32)CommandType.StartMagneticCoreTempControlReturn, UpdateTemperatureStatus);
                command_dictionary.Add((Int32)CommandType.DEV_TEC_TEMP_READ_THERMAL_STEP, UpdateTemperatureStatus);

                // These camera replies only add ImageStatusText lines, except INIT, which also
                // publishes CameraInitReturnEvent.
                command_dictionary.Add((Int32)CommandType.DEV_PHANTOM_CAMERA_INIT, UpdateImageStatus);
                command_dictionary.Add((Int32)CommandType.DEV_PHANTOM_CAMERA_STOP, UpdateImageStatus);
                command_dictionary.Add((Int32)CommandType.DEV_PHANTOM_CAMERA_READ_SETTINGS, UpdateImageStatus);

                // ALCT_INIT_RETURN and the focus-stack completion share UpdateCalSystemStatus,
                // which gives each its own event.
                command_dictionary.Add((Int32)CommandType.ALCT_INIT_RETURN, UpdateCalSystemStatus);
                command_dictionary.Add((Int32)CommandType.INS_TAKE_FOCUS_STACK_PICTURES_COMPLETE, UpdateCalSystemStatus);
                command_dictionary.Add((Int32)CommandType.ALCT_REPLY_FOCUS_SLICE_VALUE, UpdateCalibrationFocusValue);
                // The calibrator's intermediate images land as the session's current image, in order with the replies.
                command_dictionary.Add((Int32)CommandType.INS_CAL_SEND_BACK_IMAGE, UpdateImageRawDataStream);
                command_dictionary.Add((Int32)CommandType.INS_CAL_HOME_RESPONDED, UpdateHomeSystemReturn);
                command_dictionary.Add((Int32)CommandType.ALCT_REPLY_AUTOFOCUS_IMAGE, UpdateAutofocusScores);
                command_dictionary.Add((Int32)CommandType.ALCT_REPLY_IMAGE_FIDUCIAL_JIG_SAMPLE_LIST, UpdateDetectedFiducialList);
                command_dictionary.Add((Int32)CommandType.ALCT_REPLY_IMAGE_FIDUCIAL_JIG_FIDUCIAL, UpdateDetectedFiducial);
                // The uniformity, flat-field, auto-parameter, magnet and cartridge-position
                // handlers each deserialize one payload and publish it. Each returns whether the
                // reply's status was OK.
                command_dictionary.Add((Int32)CommandType.ALCT_CALCULATE_UNIFORMITY_METRICS_RETURN, UpdateUniformity);
                command_dictionary.Add((Int32)CommandType.ALCT_CALCULATE_FLAT_FIELD_CORRECTION_COMPLETE, UpdateFlatField);
                command_dictionary.Add((Int32)CommandType.ALCT_GET_AUTO_ALIGNMENT_PARAMETERS_RETURN, UpdateCalParameters);
                command_dictionary.Add((Int32)CommandType.ALCT_REPLY_PEG_JIG_AUTO_MAG_FIND, UpdateMagnetDetection);
                command_dictionary.Add((Int32)CommandType.ALCT_REPLY_MAG_CHECK, UpdateMagnetPosition);
                // EMC start replies and EMC step replies share UpdateEMCStatus. A successful step
                // reply leads straight to the next ALCT_OPERATIONAL_EMC request.
                command_dictionary.Add((Int32)CommandType.ALCT_START_TEMP_CONTROL_EMC_RETURN, UpdateEMCStatus);
                // Temperature-control start and reach-target replies share UpdateTECStatus, which
                // passes the optional Error text along with each result.
                command_dictionary.Add((Int32)CommandType.ALCT_START_TEMP_CONTROL_RETURN, UpdateTECStatus);
                command_dictionary.Add((Int32)CommandType.ALCT_REACH_TARGET_TEMP_RETURN, UpdateTECStatus);
                // Start, cycle-query and completion replies of the functional test share
                // UpdateCalTest.
                command_dictionary.Add((Int32)CommandType.ALCT_START_FUNCTIONAL_TEST_RETURN, UpdateCalTest);
                command_dictionary.Add((Int32)CommandType.ALCT_REPLY_FUNCTIONAL_TEST_CYCLE_QUERY, UpdateCalTest);
                command_dictionary.Add((Int32)CommandType.ALCT_REPLY_FUNCTIONAL_TEST_COMPLETE, UpdateCalTest);

                command_dictionary.Add((Int32)CommandType.ALCT_REPLY_READ_ALL_CARTRIDGE_RFID_POSITION, UpdateDetectedMagnetCartridgePositions);
                // ALCT_REPLY_CRITICAL_MAGNET_CHECK carries background uniformity data and goes to
                // UpdateBackgroundUniformity.
                command_dictionary.Add((Int32)CommandType.ALCT_REPLY_CRITICAL_MAGNET_CHECK, UpdateBackgroundUniformity);

                // Door-monitoring start, elapsed-time query and stop replies share
                // UpdateDoorMonitor.
                command_dictionary.Add((Int32)CommandType.ALCT_START_DOOR_MONITORING_RETURN, UpdateDoorMonitor);
                command_dictionary.Add((Int32)CommandType.ALCT_REPLY_DOOR_MONITORING_TIME_QUERY, UpdateDoorMonitor);
                command_dictionary.Add((Int32)CommandType.ALCT_STOP_DOOR_MONITORING_RETURN, UpdateDoorMonitor);

                /* end calibation*/
                command_dictionary.Add((Int32)CommandType.DEV_LIGHTSOURCE_INIT, UpdateLightSourceStatus);
                // Light source replies. Only INIT publishes an event; the others add a line naming
                // the command.
                command_dictionary.Add((Int32)CommandType.DEV_LIGHTSOURCE_OFF, UpdateLightSourceStatus);
                command_dictionary.Add((Int32)CommandType.DEV_LIGHTSOURCE_LIGHT_ON, UpdateLightSourceStatus);
                command_dictionary.Add((Int32)CommandType.DEV_LIGHTSOURCE_READ_POWER_METER, UpdateLightSourceStatus);

                // LCD replies. INIT, TEST_RESPONSIVENESS and the brightness-carrying TURN_ON,
                // TURN_OFF and GET_BRIGHTNESS_PERCENT publish events.
                command_dictionary.Add((Int32)CommandType.DEV_LCD_INIT, UpdateLCDStatus);
                command_dictionary.Add((Int32)CommandType.DEV_LCD_READ_SETTINGS, UpdateLCDStatus);
                command_dictionary.Add((Int32)CommandType.DEV_LCD_SET_SETTINGS, UpdateLCDStatus);
                command_dictionary.Add((Int32)CommandType.DEV_LCD_TURN_ON, UpdateLCDStatus);
                command_dictionary.Add((Int32)CommandType.DEV_LCD_TURN_OFF, UpdateLCDStatus);
                command_dictionary.Add((Int32)CommandType.DEV_LCD_GET_BRIGHTNESS_PERCENT, UpdateLCDStatus);
                command_dictionary.Add((Int32)CommandType.DEV_LCD_TEST_RESPONSIVENESS, UpdateLCDStatus);

                // Status LED replies; only INIT publishes a result event.
                command_dictionary.Add((Int32)CommandType.DEV_STATUS_LED_INIT, UpdateLEDStatus);
                command_dictionary.Add((Int32)CommandType.DEV_STATUS_LED_READ_SETTINGS, UpdateLEDStatus);
                command_dictionary.Add((Int32)CommandType.DEV_STATUS_LED_SET_SETTINGS, UpdateLEDStatus);
                command_dictionary.Add((Int32)CommandType.DEV_STATUS_LED_SET_SETTINGS_RETURN, UpdateLEDStatus);

                /*Operation Protocol (EMC) */
                command_dictionary.Add((Int32)CommandType.ALCT_REPLY_TEMP_CONTROL_EMC_STEP, UpdateEMCStatus);
                /* Guard door */
                command_dictionary.Add((Int32)CommandType.DEV_GUARD_DOOR_INIT, UpdateDoorStatus);
                // Guard door and cartridge sensor replies publish init results and parsed states
                // and add lines to SensorsText.
                command_dictionary.Add((Int32)CommandType.DEV_GUARD_DOOR_GET_STATE, UpdateDoorStatus);
                /* cartridge */
                command_dictionary.Add((Int32)CommandType.DEV_INSTRUMENT_CARTRIDGE_INIT, UpdateCartridgeStatus);
                command_dictionary.Add((Int32)CommandType.DEV_INSTRUMENT_CARTRIDGE_GET_STATE, UpdateCartridgeStatus);
            }
        }
        #endregion
        /// <summary>
        /// 根据IP地址返回相应的仪器连接实例
        /// </summary>
        /// <param name="IPAddress"></param>
        /// <returns></returns>
        private SessionInsData GetInstrumentByIPAddress(string IPAddress)
        {
            // Locks the ListInsData collection instance itself, so it only excludes code that
            // locks that same instance. The IP comparison is exact and case-sensitive.
            lock (SystemData.ListInsData)
            {
                return SystemData.ListInsData.FirstOrDefault(x => x.IPAddress == IPAddress);
            }
        }
        /// <summary>
        /// Prefers SourceIPAddress, which received messages carry, over TargetIPAddress, which this
        /// class sets on outgoing ones. One lookup therefore serves both the reply handlers and TX
        /// logging. Blank or whitespace addresses count as absent; with neither present the result
        /// is null, and handlers treat the message as coming from an inactive instrument.
        /// </summary>
        private SessionInsData GetInstrumentByCommandIP(CommandMessage cmd)
        {
            lock (SystemData.ListInsData)
            {
                if (!string.IsNullOrWhiteSpace(cmd.SourceIPAddress))
                {
                    return SystemData.ListInsData.FirstOrDefault(x => x.IPAddress == cmd.SourceIPAddress);
                }
                else if (!string.IsNullOrWhiteSpace(cmd.TargetIPAddress))
                {
                    return SystemData.ListInsData.FirstOrDefault(x => x.IPAddress == cmd.TargetIPAddress);
                }
                else
                {
                    return null;
                }
            }
        }
        /// <summary>
        /// Main queue processing thread procedure
        /// </summary>
        private void MainThreadProc()
        {
            // Each pass starts a pool worker for the image queue if it has items, then drains the
            // main queue on this thread with a pause after each message, then waits up to one
            // second for the stop or queue signal. The timeout makes a new pass start at least
            // once a second even with no signal.
            CommandMessage theJob = null;
            bool doTask = true;

            WriteLogMessage("MainThreadProc " + _threadMain.Name + ": Start...");
            do
            {
                #region do image processing queue
                // Several passes can start workers while one is still busy; DoImageQueueProc's
                // TryEnter makes the extra workers return at once.
                if (_qImageJobs.Count > 0)
                {
                    ThreadPool.QueueUserWorkItem((func) =>
                    {
                        DoImageQueueProc();
                    });
                }
                #endregion
                #region main queue process
                // Only the Dequeue takes the lock. A message added after the final Count check is
                // still picked up, because its Set makes the next wait return at once.
                if (_qMainJobs.Count > 0)
                {
                    do
                    {
                        lock (_mainQueuelocker)
                        {
                            theJob = _qMainJobs.Dequeue();
                        }
                        RunCallbackActions(theJob);
                        // The 50 ms pause after each message limits this thread to about 20
                        // messages a second, so a backlog of 100 messages takes at least five
                        // seconds to drain.
                        Thread.Sleep(50);
                    } while (_qMainJobs.Count > 0);
                }
                #endregion
                // WaitAny returns the index of the signalled handle. 0 is _stopper and ends the
                // loop; 1 means new messages; WaitTimeout after 1000 ms just starts another pass.
                // If both handles are set, the lower index, the stopper, is returned.
                switch (WaitHandle.WaitAny(new WaitHandle[] { _stopper, _queueMainEvt }, 1000))
                {
                    case 0:
                        doTask = false;
                        WriteLogMessage("MainThreadProc " + _threadMain.Name + ": _stopper signaled.");
                        break;
                    case 1:
                        break;

                    case WaitHandle.WaitTimeout:
                        {
                            break;
                        }
                }
            } while (doTask);
            WriteLogMessage("MainThreadProc " + _threadMain.Name + ": End.");
        }
        /// <summary>
        /// Image processing thread
        /// </summary>
        private void DoImageQueueProc()
        {
            // synchronize the image processing to avoid image overload in memory
            if (Monitor.TryEnter(_qImageJobs))
            {
                // Only the worker that wins TryEnter on the queue object processes images; the
                // others return without waiting. The finally releases the monitor even when
                // processing throws.
                CommandMessage theJob = null;
                WriteLogMessage(string.Format("DoImageQueueProc Start: {0}.",  _qImageJobs.Count));
                try
                {
                    if (_qImageJobs.Count > 0)
                    {
                        do
                        {
                            lock (_mainQueuelocker)
                            {
                                // Dequeues until the queue is empty and keeps only the last
                                // message, so older frames are discarded: five pending frames
                                // become one call with the fifth. Holding _mainQueuelocker keeps
                                // InsertCommand from adding while the queue is drained.
                                do
                                {
                                    theJob = _qImageJobs.Dequeue();
                                } while (_qImageJobs.Count > 0);
                            }
                            // take the latest image(earliest image might look weird)
                            UpdateImageRawDataStream(theJob);
                            // After each processed frame the outer loop checks again, so frames
                            // that arrived meanwhile get the same newest-only treatment.
                            Thread.Sleep(50);
                        } while (_qImageJobs.Count > 0);
                    }
                    WriteLogMessage("DoImageQueueProc End.");
                }
                finally
                {
                    Monitor.Exit(_qImageJobs);
                }
            }
        }
        private void WriteLogMessage(string msg)
        {
            LCLog.Debug(msg);
        }
        /// <summary>
        /// A null message returns false. A message without PARAM_TOAST_MESSAGE returns true but
        /// shows nothing. Info and warning toasts pass true as the second argument, error toasts
        /// pass false.
        /// </summary>
        private bool ShowToastInfo(CommandMessage cmd)
        {
            if (cmd == null)
            {
                return false;
            }
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_TOAST_MESSAGE]))
            {
                string payload = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_TOAST_MESSAGE]];
                LCLog.Info("Show info message from instrument: " + payload);
                ToastNotifications.ShowInfoToast(payload, true);
            }
            return true;
        }
        /// <summary>
        /// Same flow as ShowToastInfo, with a warning toast.
        /// </summary>
        private bool ShowToastWarn(CommandMessage cmd)
        {
            if (cmd == null)
            {
                return false;
            }
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_TOAST_MESSAGE]))
            {
                string payload = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_TOAST_MESSAGE]];
                LCLog.Info("Show warn message from instrument: " + payload);
                ToastNotifications.ShowWarningToast(payload, true);
            }
            return true;
        }
        /// <summary>
        /// Same flow as ShowToastInfo, with an error toast.
        /// </summary>
        private bool ShowToastError(CommandMessage cmd)
        {
            if (cmd == null)
            {
                return false;
            }
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_TOAST_MESSAGE]))
            {
                string payload = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_TOAST_MESSAGE]];
                LCLog.Info("Show error message from instrument: " + payload);
                // Do not auto close error toasts
                ToastNotifications.ShowErrorToast(payload, false);
                
            }
            return true;
        }
        /// <summary>
        /// Accepts the SystemConfig only from a known instrument, with a ConfigFile payload and OK
        /// status; anything else is ignored and still returns true. Product info is optional. A
        /// JSON error in the configuration returns false and keeps the previous configuration.
        /// </summary>
        private bool UpdateSystemConfig(CommandMessage cmd)
        {
            bool funcsts = true;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData != null && cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.ConfigFile]) && cmd.CommandStatusCode == StatusCode.OK)
                {
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.ConfigFile]))
                    {
                        insData.InstrumentConfiguration = Serialization.FromJson<SystemConfig>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.ConfigFile]]);
                    }
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_PRODUCT_MESSAGE]))
                    {
                        insData.InstrumentProductInfo = Serialization.FromJson<ProductInfo>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_PRODUCT_MESSAGE]]);
                    }

                    // Published on a pool thread, off the dispatch thread. The replies to the
                    // INS_GET_SETTINGS requests sent by ReadInstrumentConfigurationFile end up
                    // here.
                    Task.Run(() =>
                    {
                        EventAggregator.GetEvent<InstrumentConfigurationReturnEvent>().Publish(insData.InstrumentConfiguration);
                    });
                }

            }
            catch (Exception ex)
            {
                funcsts = false;
                LCLog.Error("UpdateSystemConfig error: " + ex.Message, ex);
            }
            return funcsts;
        }
        /// <summary>
        /// The state arrives as a decimal number, parsed with the invariant culture and cast to
        /// InstrumentState: "2" becomes (InstrumentState)2. The cast does not check that the value
        /// is a defined member. Non-numeric text makes short.Parse throw and the handler return
        /// false. Messages from unknown senders or without a state are ignored.
        /// </summary>
        private bool UpdateStateSystem(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData != null && cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_STATE_MESSAGE]))
                {
                    short stateValue = short.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_STATE_MESSAGE]], CultureInfo.InvariantCulture);
                    insData.SetInstrumentState((InstrumentState)stateValue, _serverSoftwareVersion);
                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("UpdateStateSystem error: " + ex.Message, ex);
            }
            return isSucceed;
        }

        /// <summary>
        /// Forwards only the status code of the digital I/O init reply. There is no session lookup,
        /// so replies from any address are published.
        /// </summary>
        private bool UpdateNIInitDIOResult(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                EventAggregator.GetEvent<NIPortsSettingsChangedEvent>().Publish(cmd.CommandStatusCode);
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("UpdateStateSystem error: " + ex.Message, ex);
            }
            return isSucceed;
        }

        /// <summary>
        /// Publishes the whole message, so subscribers read the port values from its parameters
        /// themselves.
        /// </summary>
        private bool UpdateNIReadDIOResult(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                EventAggregator.GetEvent<NIPortsReadChangedEvent>().Publish(cmd);
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("UpdateNIReadDIOResult error: " + ex.Message, ex);
            }
            return isSucceed;
        }

        /// <summary>
        /// Both open and init replies count as success when the status is OK; any other ID would
        /// publish false.
        /// </summary>
        private bool UpdateCameraInitResult(CommandMessage cmd)
        {
            bool isSucceed = true;
            bool resultParam = false;
            try
            {
                if (cmd.CommandID == (int)CommandType.DEV_CAMERA_INIT)
                {
                    resultParam = cmd.CommandStatusCode == StatusCode.OK;
                }
                else if (cmd.CommandID == (int)CommandType.DEV_CAMERA_OPEN)
                {
                    resultParam = cmd.CommandStatusCode == StatusCode.OK;
                }
                EventAggregator.GetEvent<CameraInitReturnEvent>().Publish(resultParam);
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("UpdateCameraInitResult error: " + ex.Message, ex);
            }
            return isSucceed;
        }
        /// <summary>
        /// The instrument reports minutes until its next scan, and this turns it into an absolute
        /// time from the local clock: "12.5" gives now plus 12 min 30 s. Unparsable text clears the
        /// time to null. This TryParse overload uses the current culture, so the decimal separator
        /// follows local settings. Ignored when no experiment is active.
        /// </summary>
        private bool UpdateNextScanTime(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData != null && insData.ActiveExperiment != null && cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_MINUTES_TO_SCAN]))
                {
                    double minutes;
                    if (double.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_MINUTES_TO_SCAN]], out minutes))
                    {
                        insData.NextImageScanTime = DateTimeOffset.Now.AddMinutes(minutes);
                    }
                    else
                    {
                        insData.NextImageScanTime = null;
                    }
                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("ExperimentImageScan error: " + ex.Message, ex);
            }
            return isSucceed;
        }
        /// <summary>
        /// Sets or clears the attention flag from PARAM_STATUS_MESSAGE. bool.TryParse accepts
        /// "true" or "false" in any casing, and anything else clears the flag. Ignored when no
        /// experiment is active.
        /// </summary>
        private bool UpdateUserAttention(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData != null && insData.ActiveExperiment != null && cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_STATUS_MESSAGE]))
                {
                    bool attention = false;
                    if (bool.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_STATUS_MESSAGE]], out attention))
                    {
                        insData.NeedUserAttention = attention;
                    }
                    else
                    {
                        insData.NeedUserAttention = false;
                    }
                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("ExperimentImageScan error: " + ex.Message, ex);
            }
            return isSucceed;
        }
        /// <summary>
        /// Adds one scan image to the matching image set of the active experiment and, unless told
        /// not to, announces that set. Focus-stack scans go to ExperimentLiveImageScanSets, keyed
        /// by step and a combined channel and scan index. Other scans go to
        /// ExperimentImageScanSets, keyed by step and scan index only. A missing set is created on
        /// first use.
        /// </summary>
        private bool ExperimentImageScan(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData != null && insData.ActiveExperiment != null && cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_IMAGE_META_DATA]))
                {
                    LxImage imgParam = Serialization.FromJson<LxImage>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_IMAGE_META_DATA]]);
                    // Pixels can arrive as 16-bit or 8-bit arrays. When both are present the byte
                    // array wins because it is assigned second.
                    if (cmd.CommandParamsUshort.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_IMAGE]))
                    {
                        imgParam.ImageData = cmd.CommandParamsUshort[ApiConstants.apiKeys[ParamsId.PARAM_IMAGE]];
                    }
                    if (cmd.CommandParamsByte.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_IMAGE]))
                    {
                        imgParam.ImageData = cmd.CommandParamsByte[ApiConstants.apiKeys[ParamsId.PARAM_IMAGE]];
                    }
                    // Publishing is on by default. A PARAM_STATUS_MESSAGE other than "true" in any
                    // casing suppresses the event, but the image is still stored.
                    bool publishEvent = true;
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_STATUS_MESSAGE]))
                    {
                        publishEvent = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_STATUS_MESSAGE]].ToUpper() == "TRUE";
                    }
                    if (imgParam.ChannelInfo.ChannelScanType == ScanType.FOCUS_STACK || imgParam.ChannelInfo.ChannelScanType == ScanType.FIDUCIAL_JIG_FOCUS_STACK)
                    {
                        // Packs channel and scan index into one key: channel 2 with scan index 15
                        // gives 2015. Keys stay distinct between channels only while scan indexes
                        // are below 1000.
                        var setIndex = imgParam.ChannelInfo.Channel * 1000 + imgParam.ChannelInfo.CartridgeScanIndex;
                        var scanSet = insData.ExperimentLiveImageScanSets.FirstOrDefault(x => x.StepID == imgParam.ChannelInfo.StepID && x.ImageSetIndex == setIndex);
                        if (scanSet == null)
                        {
                            scanSet = new ExperimentImageSet();
                            scanSet.StepID = imgParam.ChannelInfo.StepID;
                            scanSet.ImageSetIndex = setIndex;
                            insData.ExperimentLiveImageScanSets.Add(scanSet);
                        }
                        scanSet.AddImage(imgParam);
                        // Start and end times are recomputed over all images in the set on each
                        // addition, so images may arrive in any order. Progress and completion, by
                        // contrast, come from whichever image arrived last.
                        scanSet.CaptureStartTime = scanSet.Images.Min(x => x.CaptureTime);
                        scanSet.CaptureEndTime = scanSet.Images.Max(x => x.CaptureTime);
                        scanSet.ImageSetProgress = imgParam.ChannelInfo.CartridgeScanProgress;
                        scanSet.ImageSetComplete = imgParam.ChannelInfo.LastCartridgeScan;
                        if (publishEvent)
                        {
                            Task.Run(() =>
                            {
                                EventAggregator.GetEvent<StepImageScanReturnEvent>().Publish((insData.InstrumentID, scanSet.GUID));
                            });
                        }
                    }
                    else
                    {
                        // Non-stack scans are matched by step and scan index without the channel,
                        // so images of different channels with the same index share one set.
                        var scanSet = insData.ExperimentImageScanSets.FirstOrDefault(x => x.StepID == imgParam.ChannelInfo.StepID && x.ImageSetIndex == imgParam.ChannelInfo.CartridgeScanIndex);
                        if (scanSet == null)
                        {
                            scanSet = new ExperimentImageSet();
                            scanSet.StepID = imgParam.ChannelInfo.StepID;
                            scanSet.ImageSetIndex = imgParam.ChannelInfo.CartridgeScanIndex;
                            insData.ExperimentImageScanSets.Add(scanSet);
                        }
                        scanSet.AddImage(imgParam);
                        scanSet.CaptureStartTime = scanSet.Images.Min(x => x.CaptureTime);
                        scanSet.CaptureEndTime = scanSet.Images.Max(x => x.CaptureTime);
                        scanSet.ImageSetProgress = imgParam.ChannelInfo.CartridgeScanProgress;
                        scanSet.ImageSetComplete = imgParam.ChannelInfo.LastCartridgeScan;
                        if (publishEvent)
                        {
                            Task.Run(() =>
                            {
                                EventAggregator.GetEvent<StepImageScanReturnEvent>().Publish((insData.InstrumentID, scanSet.GUID));
                            });
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("ExperimentImageScan error: " + ex.Message, ex);
            }
            return isSucceed;
        }

        /// <summary>
        /// Copies levitation start and end from each reported sample to the active experiment's
        /// sample with the same Channel. Reported samples with no matching channel are skipped. The
        /// payload is deserialized before the loop, so a JSON error returns false with no sample
        /// changed.
        /// </summary>
        private bool ExperimentSampleLevitationDurationUpdated(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData != null && insData.ActiveExperiment != null && cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_EXPERIMENT_SAMPLE_STATUS]))
                {
                    List<ExperimentSampleData> samples = Serialization.FromJson<List<ExperimentSampleData>>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_EXPERIMENT_SAMPLE_STATUS]]);
                    foreach (var sample in samples)
                    {
                        var existingSample = insData.ActiveExperiment.Samples.FirstOrDefault(x => x.Channel == sample.Channel);
                        if (existingSample != null)
                        {
                            existingSample.LevitationStart = sample.LevitationStart;
                            existingSample.LevitationEnd = sample.LevitationEnd;
                        }   
                    }
                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("ExperimentSampleLevitationDurationUpdated error: " + ex.Message, ex);
            }
            return isSucceed;
        }

        /// <summary>
        /// Parses the new active step duration with the invariant culture, for example "90.5", and
        /// publishes it with the instrument ID. A bad number returns false and nothing is
        /// published.
        /// </summary>
        private bool ProtocolActiveStepDurationUpdated(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData != null && insData.ActiveExperiment != null && cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_PROTOCOL_STEP_DURATION_VALUE]))
                {
                    var step_duration = double.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_PROTOCOL_STEP_DURATION_VALUE]], CultureInfo.InvariantCulture);
                    Task.Run(() =>
                    {
                        EventAggregator.GetEvent<ProtocolActiveStepDurationChangedEvent>().Publish((insData.InstrumentID, step_duration));
                    });
                }

            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("Update Step Duration error: " + ex.Message, ex);
            }
            return isSucceed;
        }

        /// <summary>
        /// All work, including parsing PARAM_CURRENT_TEMPERATURE, runs on a pool thread after the
        /// handler has returned true, so the catch below only covers the session lookup. The flag
        /// is set on the active experiment before the toast, which shows the temperature rounded to
        /// whole degrees ("F0" turns 37.6 into "38"), and before the event.
        /// </summary>
        private bool ProtocolThermalRegulationEnded(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData != null && insData.ActiveExperiment != null)
                {
                    Task.Run(()=>
                    {
                        insData.ActiveExperiment.TemperatureProtocolEndedDuringRun = true;
                        var current_temperature = double.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_CURRENT_TEMPERATURE]], CultureInfo.InvariantCulture);
                        ToastNotifications.ShowErrorToast(string.Format(BranoTroStrings.ThermalRegulationEndedForRun,insData.ActiveExperiment.ExperimentName, current_temperature.ToString("F0")), false);
                        EventAggregator.GetEvent<ProtocolThermalRegulationEndedEvent>().Publish(insData.InstrumentID);
                    });
                }

            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("Update Step Duration error: " + ex.Message, ex);
            }
            return isSucceed;
        }

        /// <summary>
        /// Temperature defaults to Ambient and the title to an empty string when absent. Both are
        /// parsed even for unknown senders, so a bad Temperature name returns false either way.
        /// Enum.Parse is case-sensitive here and also accepts numeric text.
        /// </summary>
        private bool UpdateInstrumentDisplayInformation(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                var temperatureSetting = Temperature.Ambient;
                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_T_SETTING])) {
                    temperatureSetting = (Temperature)Enum.Parse(typeof(Temperature), cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_T_SETTING]]);
                }
                var title = "";
                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_TITLE]))
                {
                    title = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_TITLE]];
                }

                if (insData != null)
                {
                    Task.Run(() =>
                    {
                        EventAggregator.GetEvent<PostRunInformationEvent>().Publish((insData.InstrumentID, temperatureSetting, title));
                    });
                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("Update Step Duration error: " + ex.Message, ex);
            }
            return isSucceed;
        }

        /// <summary>
        /// Acknowledges replies that need no action on this side.
        /// </summary>
        private bool UpdateExperimentNoOp(CommandMessage cmd)
        {
            // NOOP
            return true;
        }
        /// <summary>
        /// A rejected start clears the experiment locally and on the instrument through
        /// ClearExperiment, and shows a toast only when the reply has a non-blank Error text. On
        /// success the instrument's copy replaces the local experiment when present and parseable,
        /// temporary scan data is reset only when the experiment key was sent, and
        /// StartExperimentEvent is published. Unknown senders return false.
        /// </summary>
        private bool UpdateExperimentStart(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData == null)
                {
                    return false;
                }
                LCLog.Info("Starting experiment on instrument: "+ insData.InstrumentProductInfo.InstrumentName + " (" + insData.IPAddress + ")");
                if (cmd.CommandStatusCode != StatusCode.OK)
                {
                    ClearExperiment(insData.InstrumentID);
                    if (cmd.CommandParams.ContainsKey("Error") && !string.IsNullOrWhiteSpace(cmd.CommandParams["Error"]))
                    {
                        ToastNotifications.ShowErrorToast(string.Format(BranoTroStrings.ERROR_FailedToStartExperimentOn, insData.InstrumentProductInfo.InstrumentName, cmd.CommandParams["Error"]),false);
                    }
                }
                else
                {
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_EXPERIMENT]))
                    {
                        ExperimentData exp = null;
                        string payload = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_EXPERIMENT]];
                        if (!string.IsNullOrWhiteSpace(payload))
                        {
                            exp = Serialization.FromJson<ExperimentData>(payload);
                        }
                        if (exp != null)
                        {
                            insData.ActiveExperiment = exp;
                        }
                        insData.ClearTemporaryScanData();
                    }

                    Task.Run(() =>
                    {
                        EventAggregator.GetEvent<StartExperimentEvent>().Publish(insData.InstrumentID);
                    });
                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("UpdateExperimentStart error: " + ex.Message, ex);
            }
            return isSucceed;
        }
        /// <summary>
        /// Handles completion, abort, abort-complete and critical failure the same way. The state
        /// is applied first when present. The payload, or null when it is missing or blank,
        /// replaces ActiveExperiment, so a final message without an experiment leaves the session
        /// with none.
        /// </summary>
        private bool UpdateExperimentComplete(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData == null)
                {
                    return false;
                }
                ExperimentData exp = null;
                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_EXPERIMENT]))
                {
                    string payload = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_EXPERIMENT]];
                    if (!string.IsNullOrWhiteSpace(payload))
                    {
                        exp = Serialization.FromJson<ExperimentData>(payload);
                    }
                }
                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_STATE_MESSAGE]))
                {
                    short stateValue = short.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_STATE_MESSAGE]], CultureInfo.InvariantCulture);
                    insData.SetInstrumentState((InstrumentState)stateValue, _serverSoftwareVersion);
                }
                insData.ActiveExperiment = exp;
                LCLog.Info("Completing experiment on instrument: " + insData.ActiveExperiment?.ExperimentName + " " + insData.InstrumentProductInfo.InstrumentName + " (" + insData.IPAddress + ")");
                // Only OPERATION and CUSTOM runs whose protocol ended COMPLETED queue a log
                // transfer, read from the experiment's folder under working storage. Aborted or
                // failed runs and other experiment types skip it.
                if (exp != null)
                {
                    if (exp.ExperimentType == ExperimentType.OPERATION || exp.ExperimentType == ExperimentType.CUSTOM)
                    {
                        if (exp.Protocol.State == ProtocolState.COMPLETED)
                        {
                            string srcExperimentLogDir = Path.Combine(BranoTroEnvironment.GetApplicationPath(BranoTroPath.PATH_WORKING_STORAGE), exp.ExperimentFolderName);
                            IExperimentRunLogQueueItem queueExperimentLogItem = ExperimentLogControl.AddExperimentLogData(srcExperimentLogDir, exp);
                            ExperimentLogControl.QueueExperimentTranfer(queueExperimentLogItem);
                        }
                    }
                }
                Task.Run(() =>
                {
                    EventAggregator.GetEvent<ProtocolChangedReturnEvent>().Publish(insData.InstrumentID);
                });
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("UpdateProtocol error: " + ex.Message, ex);
            }
            return isSucceed;
        }
        /// <summary>
        /// Status and stage-update replies: the instrument's experiment replaces the local one, and
        /// a missing or blank payload clears it. When the session had no experiment and the reply
        /// brings one, StartExperimentEvent is published as well, so a run already going on the
        /// instrument is picked up. ProtocolChangedReturnEvent follows whenever the sender is known
        /// and nothing threw.
        /// </summary>
        private bool UpdateExperiment(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData == null)
                {
                    return false;
                }
                ExperimentData exp = null;
                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_EXPERIMENT]))
                {
                    string payload = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_EXPERIMENT]];
                    if (!string.IsNullOrWhiteSpace(payload))
                    {
                        exp = Serialization.FromJson<ExperimentData>(payload);
                    }
                }
                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_STATE_MESSAGE]))
                {
                    short stateValue = short.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_STATE_MESSAGE]], CultureInfo.InvariantCulture);
                    insData.SetInstrumentState((InstrumentState)stateValue, _serverSoftwareVersion);
                }
                if (insData.ActiveExperiment == null && exp != null)
                {
                    insData.ActiveExperiment = exp;
                    Task.Run(() =>
                    {
                        EventAggregator.GetEvent<StartExperimentEvent>().Publish(insData.InstrumentID);
                    });
                }
                else
                {
                    insData.ActiveExperiment = exp;
                }
                Task.Run(() =>
                {
                    EventAggregator.GetEvent<ProtocolChangedReturnEvent>().Publish(insData.InstrumentID);
                });
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("UpdateProtocol error: " + ex.Message, ex);
            }
            return isSucceed;
        }
        /// <summary>
        /// Deserializes the camera attributes JSON from PARAM_CAM_ATTRIBUTE and publishes it. A
        /// reply without that key is ignored and returns true.
        /// </summary>
        private bool CameraAttributesReadReturn(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_CAM_ATTRIBUTE]))
                {
                    SolmetoCameraAttributes camAttrData = Serialization.FromJson<SolmetoCameraAttributes>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_CAM_ATTRIBUTE]]);
                    EventAggregator.GetEvent<CameraGetDataReturnEvent>().Publish(camAttrData);
                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("CameraAttributesReadReturn error: " + ex.Message, ex);
            }
            return isSucceed;
        }
        /// <summary>
        /// Here, unlike for the attributes reply, a missing payload is an error. JSON failures are
        /// rewrapped as ArgumentException with the original as inner exception, so the log names
        /// the failing step; both cases return false. The settings go out on
        /// CameraGetDataReturnEvent, the same event the attributes reply uses.
        /// </summary>
        private bool GetCameraSettingsReturn(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                
                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_CAM_ATTRIBUTE]))
                {
                    string payload = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_CAM_ATTRIBUTE]];
                    try
                    {
                        SolmetoCameraCaptureSettings data = Serialization.FromJson<SolmetoCameraCaptureSettings>(payload);
                        EventAggregator.GetEvent<CameraGetDataReturnEvent>().Publish(data);
                    } catch (JsonException ex)
                    {
                        throw new ArgumentException("Failed to deserialize camera settings", ex);
                    }
                }
                else
                {
                    throw new ArgumentException("Camera settings object not returned");
                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("CameraSettingsReadReturn error: " + ex.Message, ex);
            }
            return isSucceed;
        }
        /// <summary>
        /// Same checks as GetCameraSettingsReturn. The settings echoed back after a write are
        /// published on the same event as a read.
        /// </summary>
        private bool SetCameraSettingsReturn(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {

                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_CAM_ATTRIBUTE]))
                {
                    string payload = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_CAM_ATTRIBUTE]];
                    try
                    {
                        SolmetoCameraCaptureSettings data = Serialization.FromJson<SolmetoCameraCaptureSettings>(payload);
                        EventAggregator.GetEvent<CameraGetDataReturnEvent>().Publish(data);
                    }
                    catch (JsonException ex)
                    {
                        throw new ArgumentException("Failed to deserialize camera capture settings", ex);
                    }
                }
                else
                {
                    throw new ArgumentException("Camera capture settings object not returned");
                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("CameraSettingsWriteReturn error: " + ex.Message, ex);
            }
            return isSucceed;
        }
        /// <summary>
        /// Publishes only the status code of the single-frame capture reply.
        /// </summary>
        private bool GrabbingOneImageReturn(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                EventAggregator.GetEvent<CameraImageCaptureReturnEvent>().Publish(cmd.CommandStatusCode);
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("GrabbingOneImageReturn error: " + ex.Message, ex);
            }
            return isSucceed;
        }
        /// <summary>
        /// Builds an LxImage from a message with pixel data and stores it on the sender's session.
        /// It runs on the image worker for the three queued image IDs and on the dispatcher for
        /// INS_CAL_SEND_BACK_IMAGE, so two threads can be in it at once. Messages with PARAM_IMAGE
        /// in neither pixel table are ignored and return true.
        /// </summary>
        private bool UpdateImageRawDataStream(CommandMessage cmd)
        {
            bool isSucceed = true;
            // Collects start and end timestamps so the whole call is logged as one debug entry,
            // also when it fails.
            StringBuilder bld = new StringBuilder();
            try
            {
                bld.AppendLine("UpdateImageRawDataStream (" + DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss:ffff") +") start.");
                if (cmd.CommandParamsByte.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_IMAGE]) ||
                    cmd.CommandParamsUshort.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_IMAGE]))
                {
                    var insData = GetInstrumentByCommandIP(cmd);
                    if (insData != null)
                    {
                        LxImage imgData = null;
                        // A PARAM_CAMERA_IMAGE payload marks a camera snapshot, converted through
                        // the LxImage constructor. Otherwise PARAM_IMAGE_META_DATA must be
                        // present, or the indexer throws and the call returns false.
                        if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_CAMERA_IMAGE]))
                        {
                            // snaphot image
                            imgData = new LxImage(Serialization.FromJson<CameraImage>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_CAMERA_IMAGE]]), false);
                        }
                        else
                        {
                            imgData = Serialization.FromJson<LxImage>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_IMAGE_META_DATA]]);
                        }
                        // PixelByteDepth picks the table: 1 reads the byte array, 2 the 16-bit
                        // array, and any other depth leaves ImageData as deserialized. If the
                        // chosen table lacks PARAM_IMAGE, the indexer throws and the call returns
                        // false.
                        if (imgData.PixelByteDepth == 1)
                        {
                            imgData.ImageData = cmd.CommandParamsByte[ApiConstants.apiKeys[ParamsId.PARAM_IMAGE]];
                        }
                        else if (imgData.PixelByteDepth == 2)
                        {
                            imgData.ImageData = cmd.CommandParamsUshort[ApiConstants.apiKeys[ParamsId.PARAM_IMAGE]];
                        }
                        // Focus-stack frames build up in order: ChannelScanIndex 0 starts a new
                        // list and later indexes append, so frames 0, 1 and 2 end up as a
                        // three-image stack. The frame flagged LastCartridgeScan publishes
                        // completion with the message's status.
                        if (cmd.CommandID == (int)CommandType.ALCT_REPLY_FOCUS_STACK_RAW_IMAGE_DATA)
                        {
                            if (imgData.ChannelInfo.ChannelScanIndex == 0)
                            {
                                insData.CurrentFocusStack = new List<LxImage>() { imgData };
                            }
                            else
                            {
                                insData.CurrentFocusStack.Add(imgData);
                            }
                            // for capturing focus stacks
                            if (imgData.ChannelInfo.LastCartridgeScan)
                            {
                                EventAggregator.GetEvent<FocusStackCompleteEvent>().Publish(cmd.CommandStatusCode == StatusCode.OK);
                            }
                        }
                        // Fiducial-jig frames follow the same start-at-zero and append rule on
                        // their own list. Every message with another ID takes the else branch and
                        // becomes the session's CurrentLxImage.
                        if (cmd.CommandID == (int)CommandType.ALCT_REPLY_IMAGE_FIDUCIAL_JIG_RAW_IMAGE_DATA)
                        {
                            if (imgData.ChannelInfo.ChannelScanIndex == 0)
                            {
                                insData.CurrentFiducialJigStack = new List<LxImage>() { imgData };
                            }
                            else
                            {
                                insData.CurrentFiducialJigStack.Add(imgData);
                            }
                            // for capturing fiducial jig stacks
                            if (imgData.ChannelInfo.LastCartridgeScan)
                            {
                                EventAggregator.GetEvent<FiducialJigStackCompleteEvent>().Publish(cmd.CommandStatusCode == StatusCode.OK);
                            }
                        }
                        else
                        {
                            insData.CurrentLxImage = imgData;
                        }
                    }
                    else
                    {
                        LCLog.Debug("UpdateImageRawDataStream: from inactive instrument.");
                    }
                    _counter++;
                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("UpdateImageRawDataStream error: " + ex.Message, ex);
            }
            bld.AppendLine("UpdateImageRawDataStream (" + DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss:ffff") +") end..");
            LCLog.Debug(bld);
            return isSucceed;
        }
        /// <summary>
        /// Appends each reply's status to MimeliaMotorText when the sender is known, then branches
        /// on CommandID. The list reply replaces Devices with a new collection, motion replies
        /// update one device's AxisPosition and publish the movement result, and the read-status
        /// reply updates each reported device.
        /// </summary>
        private bool UpdateMimeliaStatus(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData != null)
                {
                    insData.MimeliaMotorText += string.Format("Mimelia return: {0}\n", cmd.CommandStatusCode);
                }
                else
                {
                    LCLog.Debug("UpdateMimeliaStatus: from inactive instrument.");
                }

                if (cmd.CommandID == (int)CommandType.DEV_MIMELIA_STAGE_LIST)
                {
                    List<MimeliaDeviceModel> mimelia_device_list = Serialization.FromJson<List<MimeliaDeviceModel>>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_CHANNELS]]);
                    insData.Devices = new ObservableCollection<MimeliaDeviceModel>(mimelia_device_list);
                }
                else if (cmd.CommandID == (int)CommandType.DEV_MIMELIA_STAGE_SETUP) // Open xyzA port
                {
                    bool resultParam = cmd.CommandStatusCode == StatusCode.OK;
                    EventAggregator.GetEvent<XYZStageOpenDeviceReturnEvent>().Publish(resultParam);
                }
                else if (cmd.CommandID == (int)CommandType.DEV_MIMELIA_STAGE_GOTO || 
                        cmd.CommandID == (int)CommandType.DEV_MIMELIA_STAGE_UNCLAMP_GOTO_ZERO || 
                        cmd.CommandID == (int)CommandType.DEV_MIMELIA_STAGE_CLAMP ||
                        cmd.CommandID == (int)CommandType.DEV_MIMELIA_STAGE_CLAMP_GOTO_CLAMP ||
                        cmd.CommandID == (int)CommandType.DEV_MIMELIA_STAGE_UNCLAMP_GOTO_CLAMP || 
                        cmd.CommandID == (int)CommandType.DEV_MIMELIA_STAGE_CLAMP_GOTO_ZERO)
                {
                    if(cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_CHANNEL]) && cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_POSITION]))
                    {
                        int devNum = int.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_CHANNEL]], CultureInfo.InvariantCulture);
                        // Single requires exactly one device with that number. None or several
                        // throw, and the outer catch turns that into false before the movement
                        // event is published.
                        MimeliaDeviceModel jobDevice = insData.Devices.Single(i => { return i.DeviceNumber == devNum; });
                        if (jobDevice != null)
                        {
                            // Position text is parsed with the invariant culture, for example
                            // "12.75".
                            jobDevice.AxisPosition = double.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_POSITION]], CultureInfo.InvariantCulture);
                        }
                    }
                    // The movement result is published even when the channel or position parameter
                    // was missing.
                    bool resultParam = cmd.CommandStatusCode == StatusCode.OK;
                    EventAggregator.GetEvent<XYZStageMovementReturnEvent>().Publish(resultParam);
                }
                else if (cmd.CommandID == (int)CommandType.DEV_MIMELIA_STAGE_CLAMP_HOME)
                {
                    // CLAMP_HOME publishes the homing result. This and DEV_CLAMP_HOME then both
                    // request fresh positions with DEV_ALCT_STAGE_READ_STATUS.
                    bool resultParam = cmd.CommandStatusCode == StatusCode.OK;
                    EventAggregator.GetEvent<XYZStageHomeAllReturnEvent>().Publish(resultParam);
                    //get updated stage positions
                    GetDevicePositions(insData.IPAddress);
                }
                else if (cmd.CommandID == (int)CommandType.DEV_CLAMP_HOME)
                {
                    //get updated stage positions
                    GetDevicePositions(insData.IPAddress);
                }
                else if (cmd.CommandID == (int)CommandType.DEV_MIMELIA_STAGE_READ_STATUS)
                {
                    // Each reported position goes to the one device with the same DeviceNumber. A
                    // number missing from Devices throws, and devices earlier in the list keep the
                    // positions already written.
                    var dataModels = Serialization.FromJson<List<DevicePositionModel>> (cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_STAGE_POSITION]]);
                    foreach (var oneDvc in dataModels)
                    {
                        var jobDevice = insData.Devices.Single(i => { return i.DeviceNumber == oneDvc.DeviceNumber; });
                        jobDevice.AxisPosition = oneDvc.AxisPosition;
                    }
                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("UpdateMimeliaStatus error: " + ex.Message, ex);
            }
            return isSucceed;
        }
        /// <summary>
        /// Appends each pump reply's status to TecanPumpText when the sender is known, then handles
        /// four IDs specially. Other registered IDs, such as INIT_RETURN, stop after the status
        /// line.
        /// </summary>
        private bool UpdateTecanStatus(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData != null)
                {
                    insData.TecanPumpText += string.Format("Tecan pump return: {0}\n", cmd.CommandStatusCode);
                }
                else
                {
                    LCLog.Debug("UpdateTecanStatus: from inactive instrument.");
                }

                if (cmd.CommandID == (int)CommandType.DEV_TECAN_PUMP_INIT)
                {
                    bool resultParam = cmd.CommandStatusCode == StatusCode.OK;
                    EventAggregator.GetEvent<TecanOpenDeviceReturnEvent>().Publish(resultParam);
                }
                else if (cmd.CommandID == (int)CommandType.DEV_TECAN_PUMP_READ_SETTINGS_RETURN)
                {
                    // Stores the pump data and writes a two-column table. Every array is indexed
                    // at 0 and 1, so a payload with fewer than two entries in any of them throws
                    // and returns false, possibly after some rows were already added.
                    var payload = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_TECAN_PUMP_SETTINGS]];
                    var data = Serialization.FromJson<SyringePumpData>(payload);
                    insData.TheSyringePumpData = data;
                    insData.TecanPumpText += "\t\t\t Pump 1\t\t Pump 2\n";
                    insData.TecanPumpText += string.Format("Position:\t\t\t {0}\t\t {1}\n", data.position[0], data.position[1]);
                    insData.TecanPumpText += string.Format("Position UL:\t\t {0}\t\t {1}\n", data.positionUL[0], data.positionUL[1]);
                    insData.TecanPumpText += string.Format("CutoffSpeed:\t\t {0}\t\t {1}\n", data.cutoffSpeed[0], data.cutoffSpeed[1]);
                    insData.TecanPumpText += string.Format("Backlash:\t\t\t {0}\t\t {1}\n", data.backlash[0], data.backlash[1]);
                    insData.TecanPumpText += string.Format("Start Speed:\t\t {0}\t\t {1}\n", data.startSpeed[0], data.startSpeed[1]);
                    insData.TecanPumpText += string.Format("Top Speed UL/min:\t {0:0.0}\t\t {1:0.0}\n", data.topSpeedUlPerMin[0], data.topSpeedUlPerMin[1]);
                    insData.TecanPumpText += string.Format("Top Speed: \t\t {0:0.0}\t\t {1:0.0}\n", data.topSpeed[0], data.topSpeed[1]);
                    insData.TecanPumpText += "Valve Position:\t\t " + data.valvePosition[0] + "\t\t " + data.valvePosition[1] + "\n";

                }
                else if (cmd.CommandID == (int)CommandType.DEV_TECAN_PUMP_ASPIRATE_RETURN)
                {
                    // Pump ID and outlet are parsed with NumberStyles.Any and the invariant
                    // culture. A missing key throws through the indexer; an unparsable value
                    // publishes nothing.
                    if (int.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PUMP_ID]], NumberStyles.Any, CultureInfo.InvariantCulture, out int pumpId)
                        && int.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PUMP_OUTLET]], NumberStyles.Any, CultureInfo.InvariantCulture, out int pumpOutlet))
                    {
                        EventAggregator.GetEvent<TecanAspirateOutletReturnEvent>().Publish((cmd.CommandStatusCode == StatusCode.OK, pumpId, pumpOutlet));
                    }
                }
                else if (cmd.CommandID == (int)CommandType.DEV_TECAN_PUMP_START)
                {
                    bool resultParam = cmd.CommandStatusCode == StatusCode.OK;
                    EventAggregator.GetEvent<TecanInitPumpReturnEvent>().Publish(resultParam);
                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("UpdateTecanStatus error: " + ex.Message, ex);
            }
            return isSucceed;
        }
        /// <summary>
        /// Appends the clamp reply's status, then maps INIT, OPEN and GOTO to their own result
        /// events, IS_CLAMPED to a status and state pair, and every other ID to
        /// ClampCommandReturnEvent.
        /// </summary>
        private bool UpdateTrinamicStatus(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData != null)
                {
                    insData.ClampMotorText += string.Format("Trinamic clamp motor return: {0}\n", cmd.CommandStatusCode);
                }
                else
                {
                    LCLog.Debug("UpdateTrinamicStatus: from inactive instrument.");
                }


                if (cmd.CommandID == (int)CommandType.DEV_TRINAMIC_CLAMP_INIT)
                {
                    bool resultParam = cmd.CommandStatusCode == StatusCode.OK;
                    EventAggregator.GetEvent<ClampOpenDeviceReturnEvent>().Publish(resultParam);
                }
                else if (cmd.CommandID == (int)CommandType.DEV_TRINAMIC_CLAMP_OPEN)
                {
                    bool resultParam = cmd.CommandStatusCode == StatusCode.OK;
                    EventAggregator.GetEvent<ClampOpenClampReturnEvent>().Publish(resultParam);
                }
                else if (cmd.CommandID == (int)CommandType.DEV_TRINAMIC_CLAMP_GOTO)
                {
                    bool resultParam = cmd.CommandStatusCode == StatusCode.OK;
                    EventAggregator.GetEvent<ClampCloseClampReturnEvent>().Publish(resultParam);
                }
                else if (cmd.CommandID == (int)CommandType.DEV_TRINAMIC_CLAMP_IS_CLAMPED)
                {
                    bool isClamped = false;
                    // isClamped stays false when QueryBool is absent; otherwise "true" in any
                    // casing sets it.
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.QueryBool]))
                    {
                        isClamped = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.QueryBool]].ToUpper() == "TRUE";
                    }
                    EventAggregator.GetEvent<IsClampedReturnEvent>().Publish((cmd.CommandStatusCode == StatusCode.OK, isClamped));
                }
                else
                {
                    bool resultParam = cmd.CommandStatusCode == StatusCode.OK;
                    EventAggregator.GetEvent<ClampCommandReturnEvent>().Publish(resultParam);
                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("UpdateTrinamicStatus error: " + ex.Message, ex);
            }
            return isSucceed;
        }
        /// <summary>
        /// Unlike most device handlers, this one publishes nothing for replies from unknown senders
        /// and only logs them.
        /// </summary>
        private bool UpdateLCDStatus(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData != null)
                {
                    if (cmd.CommandID == (int)CommandType.DEV_LCD_INIT)
                    {
                        bool resultParam = cmd.CommandStatusCode == StatusCode.OK;
                        EventAggregator.GetEvent<LCDOpenDeviceReturnEvent>().Publish(resultParam);
                        insData.LCDText += string.Format("LCD Open return: {0}\n", cmd.CommandStatusCode);
                    }
                    else if (cmd.CommandID == (int)CommandType.DEV_LCD_TEST_RESPONSIVENESS)
                    {
                        // TEST_BUTTON_PRESSED is read through the indexer, so a reply without it
                        // throws before the status line is written. An unparsable value skips the
                        // event but keeps the line.
                        if (bool.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.TEST_BUTTON_PRESSED]], out bool responsive))
                        {
                            EventAggregator.GetEvent<LCDTestResponsivenessReturnEvent>().Publish((cmd.CommandStatusCode == StatusCode.OK, responsive));
                        }
                        insData.LCDText += string.Format("LCD responsiveness return: {0}\n", cmd.CommandStatusCode);
                    }
                    else
                    {
                        insData.LCDText += string.Format("LCD return: {0}\n", cmd.CommandStatusCode);
                    }
                    // For the three brightness-carrying IDs the percentage key must exist, or the
                    // indexer throws after the status line was written. The && keeps other IDs
                    // from reading that key. This int.TryParse overload uses the current culture.
                    if ((cmd.CommandID == (int)CommandType.DEV_LCD_GET_BRIGHTNESS_PERCENT || cmd.CommandID == (int)CommandType.DEV_LCD_TURN_OFF || cmd.CommandID == (int)CommandType.DEV_LCD_TURN_ON) &&
                        int.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_LCD_SCREEN_BRIGHT_PERCENT_VAL]], out int brightnessPercent))
                    {
                        EventAggregator.GetEvent<LCDBrightnessPercentReturnEvent>().Publish((cmd.CommandStatusCode == StatusCode.OK, brightnessPercent));
                        insData.LCDText += string.Format("LCD Current Brightness: {0}%\n", brightnessPercent);
                    }
                }
                else
                {
                    LCLog.Debug("UpdateLCDStatus: from inactive instrument.");
                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("UpdateLCDStatus error: " + ex.Message, ex);
            }
            return isSucceed;
        }
        /// <summary>
        /// Appends the LED reply's status; only INIT publishes a result event.
        /// </summary>
        private bool UpdateLEDStatus(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData != null)
                {
                    insData.LEDText += string.Format("Status LED return: {0}\n", cmd.CommandStatusCode);
                }
                else
                {
                    LCLog.Debug("UpdateLEDStatus: from inactive instrument.");
                }


                if (cmd.CommandID == (int)CommandType.DEV_STATUS_LED_INIT)
                {
                    bool resultParam = cmd.CommandStatusCode == StatusCode.OK;
                    EventAggregator.GetEvent<StatusLEDOpenDeviceReturnEvent>().Publish(resultParam);
                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("UpdateLEDStatus error: " + ex.Message, ex);
            }
            return isSucceed;
        }
        /// <summary>
        /// Appends the focus motor status and publishes one of three result events depending on the
        /// command ID.
        /// </summary>
        private bool UpdateDoverStatus(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData != null)
                {
                    insData.FocusMotorText += string.Format("Dover focus motor return: {0}\n", cmd.CommandStatusCode);
                }
                else
                {
                    LCLog.Debug("UpdateDoverStatus: from inactive instrument.");
                }


                if (cmd.CommandID == (int)CommandType.DEV_DOVER_FOCUS_INIT)
                {
                    bool resultParam = cmd.CommandStatusCode == StatusCode.OK;
                    EventAggregator.GetEvent<FocusOpenDeviceReturnEvent>().Publish(resultParam);
                }
                else if (cmd.CommandID == (int)CommandType.DEV_DOVER_FOCUS_GO_TO_POSITION)
                {
                    bool resultParam = cmd.CommandStatusCode == StatusCode.OK;
                    EventAggregator.GetEvent<FocusMoveDeviceReturnEvent>().Publish(resultParam);
                }
                else
                {
                    bool resultParam = cmd.CommandStatusCode == StatusCode.OK;
                    EventAggregator.GetEvent<FocusCommandReturnEvent>().Publish(resultParam);
                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("UpdateDoverStatus error: " + ex.Message, ex);
            }
            return isSucceed;
        }
        /// <summary>
        /// Branches on CommandID in two chains. The first handles run, stop, init and settings
        /// replies; the second handles protocol-completion and thermal-step replies. Most paths end
        /// by adding a TemperatureText line. The session is only used for that line, so events are
        /// published even for unknown senders.
        /// </summary>
        private bool UpdateTemperatureStatus(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (cmd.CommandID == (int)CommandType.DEV_TEC_TEMP_RUN_TEMP_PROFILE || cmd.CommandID == (int)CommandType.StartMagneticCoreTempControlReturn)
                {
                    // completed stays null when the key is absent, and the tuple passes that on as
                    // different from false. bool.Parse accepts only "true" or "false" text and
                    // throws otherwise.
                    bool? completed = null;
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.Completed]))
                    {
                        completed = bool.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.Completed]]);
                    }
                    EventAggregator.GetEvent<TecRunProtocolReturnEvent>().Publish((cmd.CommandStatusCode == StatusCode.OK, completed));
                }
                else if (cmd.CommandID == (int)CommandType.DEV_TEC_TEMP_STOP)
                {
                    EventAggregator.GetEvent<TecStopProtocolReturnEvent>().Publish(cmd.CommandStatusCode == StatusCode.OK);
                }
                else if (cmd.CommandID == (int)CommandType.DEV_TEC_TEMP_INIT)
                {
                    bool resultParam = cmd.CommandStatusCode == StatusCode.OK;
                    EventAggregator.GetEvent<TecOpenDeviceReturnEvent>().Publish(resultParam);
                }
                else if (cmd.CommandID == (int)CommandType.DEV_TEC_TEMP_SET_SETTINGS)
                {
                    // Settings replies carry typed objects in CommandParamObjects, not strings,
                    // and the casts throw if the stored types differ. Either or both of the single
                    // and list events may fire, and the early return skips the TemperatureText
                    // line. Without the device key, the message falls through to the second chain,
                    // matches none of it, and only gets the text line.
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.TemperatureDevice]))
                    {
                        var payload = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.TemperatureDevice]];
                        var data = Serialization.FromJson<TemperatureControlDevice>(payload);
                        DateTimeOffset? targetTime = null;
                        if (cmd.CommandParamObjects.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_START_TIME]))
                        {
                            targetTime = (DateTimeOffset)cmd.CommandParamObjects[ApiConstants.apiKeys[ParamsId.PARAM_START_TIME]];
                        }
                        if (cmd.CommandParamObjects.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_TEC_PARAM]))
                        {
                            var payload2 = (Tuple<ITecParam, float[]>)cmd.CommandParamObjects[ApiConstants.apiKeys[ParamsId.PARAM_TEC_PARAM]];
                            EventAggregator.GetEvent<TecReadParamReturnEvent>().Publish((cmd.CommandStatusCode == StatusCode.OK, data, payload2, targetTime));
                        }
                        if (cmd.CommandParamObjects.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_TEC_PARAM_LIST]))
                        {
                            var payload2 = (List<Tuple<ITecParam, float[]>>)cmd.CommandParamObjects[ApiConstants.apiKeys[ParamsId.PARAM_TEC_PARAM_LIST]];
                            EventAggregator.GetEvent<TecReadParamsReturnEvent>().Publish((cmd.CommandStatusCode == StatusCode.OK, data, payload2, targetTime));
                        }
                        return isSucceed;
                    }
                }
                // A separate if rather than else-if, so every ID that did not return above is
                // checked again here.
                if (cmd.CommandID == (int)CommandType.DEV_TEC_TEMP_SET_TEC_TEMP_STOP || cmd.CommandID == (int)CommandType.MCThermalProtocolReturned)
                {
                    bool stopTemperatureProfile = false;
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.Completed]))
                    {
                        stopTemperatureProfile = bool.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.Completed]]);
                    }
                    ExecutedTemperatureControlProtocol executedTemperatureProtocol = null;
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_COMPLETED_TEC_PROTOCOL]))
                    {
                        executedTemperatureProtocol = Serialization.FromJson<ExecutedTemperatureControlProtocol>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_COMPLETED_TEC_PROTOCOL]]);
                    }
                    EventAggregator.GetEvent<TecRunProtocolCompletionReturnEvent>().Publish((stopTemperatureProfile, executedTemperatureProtocol));
                }
                else if (cmd.CommandID == (int)CommandType.DEV_TEC_TEMP_READ_THERMAL_STEP)
                {
                    // For thermal steps the stop flag comes from PARAM_TEC_STATUS rather than
                    // Completed. Each part is optional and is published as false or null when
                    // absent.
                    bool stopTemperatureProfile = false;
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_TEC_STATUS]))
                    {
                        stopTemperatureProfile = bool.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_TEC_STATUS]]);
                    }
                    ExecutedThermalStep completedStep = null;
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_CUR_THERMAL_STEP]))
                    {
                        completedStep = Serialization.FromJson<ExecutedThermalStep>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_CUR_THERMAL_STEP]]);
                    }
                    List<ExecutedThermalStep> allCompletedSteps = null;
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_COMPLETED_THERMAL_STEPS]))
                    {
                        allCompletedSteps = Serialization.FromJson<List<ExecutedThermalStep>>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_COMPLETED_THERMAL_STEPS]]);
                    }
                    EventAggregator.GetEvent<TecRunProtocolStepCompletionReturnEvent>().Publish((stopTemperatureProfile, completedStep, allCompletedSteps));
                }
                if (insData != null)
                {
                    insData.TemperatureText += string.Format("Tec temperature return: {0}\n", cmd.CommandStatusCode);
                }
                else
                {
                    LCLog.Debug("UpdateTemperatureStatus: from inactive instrument.");
                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("UpdateTemperatureStatus error: " + ex.Message, ex);
            }
            return isSucceed;
        }
        /// <summary>
        /// There is no try block, so a JSON error propagates to RunCallbackActions, which logs it
        /// and returns false. Without the MagneticCoreTemp key nothing is published and false is
        /// returned.
        /// </summary>
        private bool UpdateCoreTemperatureStatus(CommandMessage cmd)
        {
            bool isSucceed = false;
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.MagneticCoreTemp]))
            {
                var payload = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.MagneticCoreTemp]];
                var data = Serialization.FromJson<TCMData>(payload);
                EventAggregator.GetEvent<TecDeviceDataReturnEvent>().Publish((cmd.CommandStatusCode == StatusCode.OK, data));
                isSucceed = true;
            }
            return isSucceed;
        }
        /// <summary>
        /// A reply without PARAM_ACTUAL_TEMP stores NaN, so the previous ambient value is
        /// overwritten rather than kept.
        /// </summary>
        private bool UpdateInstrumentAmbientTemperature(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData != null)
                {
                    double actualTemp = double.NaN;
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_ACTUAL_TEMP]))
                    {
                        actualTemp = double.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_ACTUAL_TEMP]], CultureInfo.InvariantCulture);
                    }
                    insData.InstrumentAmbientTemperature = actualTemp;
                }

            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("UpdateInstrumentAmbientTemperature error: " + ex.Message, ex);
            }
            return isSucceed;
        }
        /// <summary>
        /// Publishes nothing for unknown senders. INIT also publishes CameraInitReturnEvent, the
        /// event UpdateCameraInitResult uses for DEV_CAMERA_OPEN and DEV_CAMERA_INIT.
        /// </summary>
        private bool UpdateImageStatus(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData != null)
                {
                    if (cmd.CommandID == (int)CommandType.DEV_PHANTOM_CAMERA_INIT)
                    {
                        bool resultParam = cmd.CommandStatusCode == StatusCode.OK;
                        EventAggregator.GetEvent<CameraInitReturnEvent>().Publish(resultParam);
                        insData.ImageStatusText += string.Format("Image module initialize return: {0}\n", cmd.CommandStatusCode);
                    }
                    else if (cmd.CommandID == (int)CommandType.DEV_PHANTOM_CAMERA_STOP)
                    {
                        insData.ImageStatusText += string.Format("Image module abort run return: {0}\n", cmd.CommandStatusCode);
                    }
                    else
                    {
                        insData.ImageStatusText += string.Format("Image module CMD {0} return: {1}\n", (CommandType)cmd.CommandID, cmd.CommandStatusCode);
                    }
                }
                else
                {
                    LCLog.Debug("UpdateImageStatus: from inactive instrument.");
                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("UpdateImageStatus error: " + ex.Message, ex);
            }
            return isSucceed;
        }
        /// <summary>
        /// For ALCT_INIT_RETURN the calibration type is read through the indexer, so a reply
        /// without it throws and returns false. An unrecognized value leaves AUTO, because calType
        /// is only replaced on a successful parse. The jig position is a new ScanPoint4D when
        /// PARAM_CAM_ATTRIBUTE is absent.
        /// </summary>
        private bool UpdateCalSystemStatus(CommandMessage cmd)
        {
            bool isSucceed = true;
            var calType = CalibrateType.AUTO;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData != null)
                {
                    if (cmd.CommandID == (int)CommandType.ALCT_INIT_RETURN)
                    {
                        if (Enum.TryParse<CalibrateType>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_CALIBRATION_TYPE]], out var calTypeRsp))
                        {
                            calType = calTypeRsp;
                        }
                        ScanPoint4D jigPositionPayload = new ScanPoint4D();
                        if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_CAM_ATTRIBUTE]))
                        {
                            jigPositionPayload = Serialization.FromJson<ScanPoint4D>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_CAM_ATTRIBUTE]]);
                        }
                        EventAggregator.GetEvent<CalSystemInitReturnEvent>().Publish((cmd.CommandStatusCode == StatusCode.OK, calType, jigPositionPayload));
                        insData.ImageStatusText += string.Format("Cal System initialize return: {0}\n", cmd.CommandStatusCode);
                    }
                    else if (cmd.CommandID == (int)CommandType.INS_TAKE_FOCUS_STACK_PICTURES_COMPLETE)
                    {
                        // The focus test's result text is passed on only when the reply is OK;
                        // failures publish an empty string.
                        string res = "";
                        if (cmd.CommandStatusCode == StatusCode.OK && cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_CAM_ATTRIBUTE]))
                        {
                            res = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_CAM_ATTRIBUTE]];
                        }
                        EventAggregator.GetEvent<FocusTestReturnEvent>().Publish((cmd.CommandStatusCode == StatusCode.OK, res));
                    }
                    else
                    {
                        insData.ImageStatusText += string.Format("Cal System CMD {0} return: {1}\n", (CommandType)cmd.CommandID, cmd.CommandStatusCode);
                    }
                }
                else
                {
                    LCLog.Debug("UpdateCalSystemStatus: from inactive instrument.");
                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("UpdateCalSystemStatus error: " + ex.Message, ex);
            }
            return isSucceed;
        }
        /// <summary>
        /// Passes the optional Error text along with each temperature-control result and writes to
        /// CalibrationText. The stop-return branch only writes text.
        /// </summary>
        private bool UpdateTECStatus(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData != null)
                {
                    string err = "";
                    if (cmd.CommandParams.ContainsKey("Error"))
                    {
                        err = cmd.CommandParams["Error"];
                    }
                    if (cmd.CommandID == (int)CommandType.ALCT_START_TEMP_CONTROL_RETURN)
                    {
                        insData.CalibrationText += string.Format("TEC Start initialize return: {0}\n", cmd.CommandStatusCode);
                        EventAggregator.GetEvent<EMCTecStartReturnEvent>().Publish((cmd.CommandStatusCode == StatusCode.OK, err));
                    }
                    else if (cmd.CommandID == (int)CommandType.ALCT_REACH_TARGET_TEMP_RETURN)
                    {
                        insData.CalibrationText += string.Format("TEC Reach Temp return: {0}\n", cmd.CommandStatusCode);
                        EventAggregator.GetEvent<EMCTecReachTempReturnEvent>().Publish((cmd.CommandStatusCode == StatusCode.OK, err));
                    }
                    else if (cmd.CommandID == (int)CommandType.ALCT_STOP_TEMP_CONTROL_RETURN)
                    {
                        insData.CalibrationText += string.Format("TEC Stop return: {0}. {1}\n", cmd.CommandStatusCode, err);
                    }
                }
                else
                {
                    LCLog.Debug("UpdateTECStatus: from inactive instrument.");
                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("UpdateTECStatus error: " + ex.Message, ex);
            }
            return isSucceed;
        }
        /// <summary>
        /// For the start and completion replies the return value follows the instrument's status
        /// code, so the dispatcher's debug line shows false for an instrument-side failure as well
        /// as for an exception.
        /// </summary>
        private bool UpdateCalTest(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData != null)
                {
                    if (cmd.CommandID == (int)CommandType.ALCT_START_FUNCTIONAL_TEST_RETURN)
                    {
                        isSucceed = cmd.CommandStatusCode == StatusCode.OK;
                        EventAggregator.GetEvent<TestStartReturnEvent>().Publish(isSucceed);
                        insData.ImageStatusText += string.Format("Cal Test return: {0}\n", cmd.CommandStatusCode);
                    }
                    else if (cmd.CommandID == (int)CommandType.ALCT_REPLY_FUNCTIONAL_TEST_COMPLETE)
                    {
                        // The test type is read through the indexer and parsed case-sensitively.
                        // An unknown value is logged at Info level and no completion event is
                        // published.
                        if (Enum.TryParse<FunctionalTestType>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_FUNC_TEST_TYPE]], out FunctionalTestType testType))
                        {
                            isSucceed = cmd.CommandStatusCode == StatusCode.OK;
                            EventAggregator.GetEvent<TestCompletedReturnEvent>().Publish((isSucceed, testType));
                            insData.ImageStatusText += string.Format("Test Completed return: {0}\n", cmd.CommandStatusCode);
                        }
                        else
                        {
                            LCLog.Info("Couldn't parse INS_CAL_TEST_COMPLETED_RTN testType parameter: " + cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_FUNC_TEST_TYPE]]);
                        }
                    }
                    else if (cmd.CommandID == (int)CommandType.ALCT_REPLY_FUNCTIONAL_TEST_CYCLE_QUERY)
                    {
                        // -1 marks a cycle count that was not reported. int.Parse uses the current
                        // culture and throws on non-numeric text.
                        int resultParam = -1;
                        if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_CYCLE_OR_LENGTH]))
                        {
                            resultParam = int.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_CYCLE_OR_LENGTH]]);
                        }
                        EventAggregator.GetEvent<TestCycleInquiryReturnEvent>().Publish(resultParam);
                        insData.ImageStatusText += string.Format("Test cycle return: {0}\n", resultParam);
                    }
                    else
                    {
                        insData.ImageStatusText += string.Format("Cal System CMD {0} return: {1}\n", (CommandType)cmd.CommandID, cmd.CommandStatusCode);
                    }
                }
                else
                {
                    LCLog.Debug("UpdateCalTest: from inactive instrument.");
                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("UpdateCalTest error: " + ex.Message, ex);
            }
            return isSucceed;
        }
        /// <summary>
        /// Start and stop replies set the return value from the status code. The stop reply's
        /// monitoring hours and the query's elapsed time are read only when the status is OK and
        /// default to 0, so a failed query publishes 0; the query event carries no status.
        /// </summary>
        private bool UpdateDoorMonitor(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData != null)
                {
                    if (cmd.CommandID == (int)CommandType.ALCT_START_DOOR_MONITORING_RETURN)
                    {
                        isSucceed = cmd.CommandStatusCode == StatusCode.OK;
                        EventAggregator.GetEvent<CalMonitoringStartReturnEvent>().Publish(isSucceed);
                        insData.ImageStatusText += string.Format("Cal Monitor Start return: {0}\n", cmd.CommandStatusCode);
                    }
                    else if (cmd.CommandID == (int)CommandType.ALCT_STOP_DOOR_MONITORING_RETURN)
                    {
                        isSucceed = cmd.CommandStatusCode == StatusCode.OK;
                        int monitoringHours = 0;
                        if (isSucceed && cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_CYCLE_OR_LENGTH]))
                        {
                            monitoringHours = int.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_CYCLE_OR_LENGTH]]);
                        }
                        EventAggregator.GetEvent<CalMonitoringStopReturnEvent>().Publish((isSucceed, monitoringHours));
                        insData.ImageStatusText += string.Format("Cal Monitor Stop return: {0}\n", cmd.CommandStatusCode);
                    }
                    else if (cmd.CommandID == (int)CommandType.ALCT_REPLY_DOOR_MONITORING_TIME_QUERY)
                    {
                        isSucceed = cmd.CommandStatusCode == StatusCode.OK;
                        int timeFromStart = 0;
                        if (isSucceed && cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_CYCLE_OR_LENGTH]))
                        {
                            timeFromStart = int.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_CYCLE_OR_LENGTH]]);
                        }
                        EventAggregator.GetEvent<CalMonitoringChangeInquiryReturnEvent>().Publish(timeFromStart);
                        insData.ImageStatusText += string.Format("Cal Monitor Change Inquiry return: {0}\n", cmd.CommandStatusCode);
                    }
                    else
                    {
                        insData.ImageStatusText += string.Format("Cal System CMD {0} return: {1}\n", (CommandType)cmd.CommandID, cmd.CommandStatusCode);
                    }
                }
                else
                {
                    LCLog.Debug("UpdateDoorMonitor: from inactive instrument.");
                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("UpdateDoorMonitor error: " + ex.Message, ex);
            }
            return isSucceed;
        }
        /// <summary>
        /// EMC start replies publish their status. Step replies read six check flags through the
        /// indexer, so a reply missing any of them throws and publishes nothing. Each flag is true
        /// only for "true" in any casing.
        /// </summary>
        private bool UpdateEMCStatus(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData != null)
                {
                    if (cmd.CommandID == (int)CommandType.ALCT_START_TEMP_CONTROL_EMC_RETURN)
                    {
                        EventAggregator.GetEvent<EMCStartReturnEvent>().Publish(cmd.CommandStatusCode == StatusCode.OK);
                        insData.CalibrationText += string.Format("EMC Start initialize return: {0}\n", cmd.CommandStatusCode);
                    }
                    else if (cmd.CommandID == (int)CommandType.ALCT_REPLY_TEMP_CONTROL_EMC_STEP)
                    {
                        bool imageOK = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.EMC_CHECK_IMAGE_PATTERN]].ToUpper() == "TRUE";
                        bool clampOK = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.EMC_CHECK_CLAMP_CYCLED]].ToUpper() == "TRUE";
                        bool statusLEDsOK = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.EMC_CHECK_SLED_MOVED]].ToUpper() == "TRUE";
                        bool sensorsOK = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.EMC_CHECK_SENSOR_IMAGE_CHECK]].ToUpper() == "TRUE";
                        bool pumpsOK = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.EMC_CHECK_PUMP_RESET]].ToUpper() == "TRUE";
                        bool tecOK = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.EMC_CHECK_TEC_RESET]].ToUpper() == "TRUE";
                        EventAggregator.GetEvent<EMCCompletedEvent>().Publish((cmd.CommandStatusCode == StatusCode.OK, imageOK, clampOK, statusLEDsOK, sensorsOK, pumpsOK, tecOK));
                        insData.CalibrationText += string.Format("EMC Completed return: {0}\n", cmd.CommandStatusCode);

                        // A successful step at once requests the next ALCT_OPERATIONAL_EMC run on
                        // the same instrument, which forms a loop until StopEMC is set or a step
                        // fails. Clearing CalibrationText first discards the earlier text,
                        // including the line just added.
                        if (!StopEMC && cmd.CommandStatusCode == StatusCode.OK)
                        {
                            insData.CalibrationText = "";
                            CommandMessage cmdOperational = new CommandMessage(CommandType.ALCT_OPERATIONAL_EMC);
                            cmdOperational.TargetIPAddress = insData.IPAddress;
                            SendToInstrument(cmdOperational);
                        }
                        else if (cmd.CommandStatusCode != StatusCode.OK)
                        {
                            insData.CalibrationText += "EMC workflow stopped, check error logs.";
                        }
                    }
                }
                else
                {
                    LCLog.Debug("UpdateEMCStatus: from inactive instrument.");
                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("UpdateEMCStatus error: " + ex.Message, ex);
            }
            return isSucceed;
        }
        /// <summary>
        /// Publishes the homing result for known senders and only logs for unknown ones. Serves
        /// both SYS_INIT_RETURN and INS_CAL_HOME_RESPONDED.
        /// </summary>
        private bool UpdateHomeSystemReturn(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                LCLog.Info("UpdateHomeSystemReturn start");
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData != null)
                {
                    EventAggregator.GetEvent<HomeSystemReturnEvent>().Publish(cmd.CommandStatusCode == StatusCode.OK);
                }
                else
                {
                    LCLog.Info("UpdateHomeSystemReturn: from inactive instrument.");
                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("UpdateHomeSystemReturn error: " + ex.Message);
            }
            LCLog.Info("UpdateHomeSystemReturn end.");
            return isSucceed;
        }
        /// <summary>
        /// The door state is read through the indexer, so a GET_STATE reply without
        /// PARAM_DOOR_STATE throws and publishes nothing. An unparsable name is published as
        /// UNDEFINED along with the status.
        /// </summary>
        private bool UpdateDoorStatus(CommandMessage cmd)
        {
            bool isSucceed = true;
            DoorState state = DoorState.UNDEFINED;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData != null)
                {
                    if (cmd.CommandID == (int)CommandType.DEV_GUARD_DOOR_INIT)
                    {
                        EventAggregator.GetEvent<DoorInitReturnEvent>().Publish(cmd.CommandStatusCode == StatusCode.OK);
                        insData.SensorsText += string.Format("Door initialize return: {0}\n", cmd.CommandStatusCode);
                    }
                    if (cmd.CommandID == (int)CommandType.DEV_GUARD_DOOR_GET_STATE)
                    {
                        DoorState resultState = DoorState.UNDEFINED;
                        if (Enum.TryParse<DoorState>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_DOOR_STATE]], out state))
                        {
                            resultState = state;
                        }
                        EventAggregator.GetEvent<DoorStateReturnEvent>().Publish((cmd.CommandStatusCode == StatusCode.OK, resultState));
                        insData.SensorsText += string.Format("Door State return: {0} {1}\n", cmd.CommandStatusCode, resultState);
                    }
                }
                else
                {
                    LCLog.Debug("UpdateDoorStatus: from inactive instrument.");
                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("UpdateDoorStatus error: " + ex.Message, ex);
            }
            return isSucceed;
        }
        /// <summary>
        /// Same structure as UpdateDoorStatus, for the cartridge sensor.
        /// </summary>
        private bool UpdateCartridgeStatus(CommandMessage cmd)
        {
            bool isSucceed = true;
            CartridgeState state = CartridgeState.UNDEFINED;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData != null)
                {
                    if (cmd.CommandID == (int)CommandType.DEV_INSTRUMENT_CARTRIDGE_INIT)
                    {
                        EventAggregator.GetEvent<CartridgeInitReturnEvent>().Publish(cmd.CommandStatusCode == StatusCode.OK);
                        insData.SensorsText += string.Format("Cartridge Init Return: {0}\n", cmd.CommandStatusCode);
                    }
                    if (cmd.CommandID == (int)CommandType.DEV_INSTRUMENT_CARTRIDGE_GET_STATE)
                    {
                        CartridgeState resultState = CartridgeState.UNDEFINED;
                        // The instrument leaves the state out when the sensor read fails; the error status is still published.
                        if (cmd.CommandParams.TryGetValue(ApiConstants.apiKeys[ParamsId.PARAM_CARTRIDGE_STATE], out var stateText) && Enum.TryParse<CartridgeState>(stateText, out state))
                        {
                            resultState = state;
                        }
                        EventAggregator.GetEvent<CartridgeStateReturnEvent>().Publish((cmd.CommandStatusCode == StatusCode.OK, resultState));
                        insData.SensorsText += string.Format("Cartridge State return: {0} {1}\n", cmd.CommandStatusCode, resultState);
                    }
                }
                else
                {
                    LCLog.Debug("UpdateCartridgeStatus: from inactive instrument.");
                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("UpdateCartridgeStatus error: " + ex.Message, ex);
            }
            return isSucceed;
        }
        /// <summary>
        /// Only INIT publishes an event; other replies add the command name and status to
        /// LightSourceStatusText.
        /// </summary>
        private bool UpdateLightSourceStatus(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData != null)
                {
                    if (cmd.CommandID == (int)CommandType.DEV_LIGHTSOURCE_INIT)
                    {
                        EventAggregator.GetEvent<LightsourceInitReturnEvent>().Publish((cmd.CommandStatusCode == StatusCode.OK));
                        insData.LightSourceStatusText += string.Format("Light source initialize return: {0}\n", cmd.CommandStatusCode);
                    }
                    else
                    {
                        insData.LightSourceStatusText += string.Format("Light source CMD {0} return: {1}\n", (CommandType)cmd.CommandID, cmd.CommandStatusCode);
                    }
                }
                else
                {
                    LCLog.Debug("UpdateLightSourceStatus: from inactive instrument.");
                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("UpdateLightSourceStatus error: " + ex.Message, ex);
            }
            return isSucceed;
        }
        /// <summary>
        /// Publishes the autofocus result for known senders. focusPosition starts at
        /// float.MinValue, which subscribers receive when the key is absent; when it is present but
        /// unparsable, TryParse sets it to 0 instead. A failed Enum.TryParse sets calType to the
        /// enum's default value, not to the starting AUTO. Pixels are attached only when metadata
        /// is present, and the byte array wins over the 16-bit one.
        /// </summary>
        private bool UpdateCalibrationFocusValue(CommandMessage cmd)
        {
            bool isSucceed = true;
            var calType = CalibrateType.AUTO;
            float focusPosition = float.MinValue;
            LxImage fullImage = null;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData != null)
                {
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_FOCUS_POSITION]))
                    {
                        float.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_FOCUS_POSITION]], NumberStyles.Any, CultureInfo.InvariantCulture, out focusPosition);
                    }
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_CALIBRATION_TYPE]))
                    {
                        Enum.TryParse<CalibrateType>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_CALIBRATION_TYPE]], out calType);
                    }
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_IMAGE_META_DATA]))
                    {
                        fullImage = Serialization.FromJson<LxImage>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_IMAGE_META_DATA]]);
                        if (cmd.CommandParamsUshort.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_IMAGE]))
                        {
                            fullImage.ImageData = cmd.CommandParamsUshort[ApiConstants.apiKeys[ParamsId.PARAM_IMAGE]];
                        }
                        if (cmd.CommandParamsByte.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_IMAGE]))
                        {
                            fullImage.ImageData = cmd.CommandParamsByte[ApiConstants.apiKeys[ParamsId.PARAM_IMAGE]];
                        }
                    }
                    EventAggregator.GetEvent<AutoFocusReturnEvent>().Publish((cmd.CommandStatusCode == StatusCode.OK, calType, focusPosition, fullImage));
                    insData.ImageStatusText += string.Format("OnAutoFocus return: {0}\n", cmd.CommandStatusCode);
                }
                else
                {
                    LCLog.Debug("UpdateCalibrationFocusValue: from inactive instrument.");
                    isSucceed = false;
                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("UpdateCalibrationFocusValue error: " + ex.Message, ex);
            }
            return isSucceed;
        }

        /// <summary>
        /// Scores are read only for OK replies. Failures and missing keys publish the empty
        /// dictionaries created above.
        /// </summary>
        private bool UpdateAutofocusScores(CommandMessage cmd)
        {
            bool isSucceed = true;
            Dictionary<double,double> scores = new Dictionary<double, double>();
            Dictionary<double,double> normalizedScores = new Dictionary<double, double>();
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData != null)
                {
                    if (cmd.CommandStatusCode == StatusCode.OK)
                    {
                        if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.CAL_UNORMALIZED_FOCUS_SCORES]))
                        {
                            scores = Serialization.FromJson<Dictionary<double, double>>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.CAL_UNORMALIZED_FOCUS_SCORES]]);
                        }
                        if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.CAL_NORMALIZED_FOCUS_SCORES]))
                        {
                            normalizedScores = Serialization.FromJson<Dictionary<double, double>>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.CAL_NORMALIZED_FOCUS_SCORES]]);
                        }
                    }
                    EventAggregator.GetEvent<AutoFocusScoresReturnEvent>().Publish((cmd.CommandStatusCode == StatusCode.OK, scores, normalizedScores));
                    insData.ImageStatusText += string.Format("UpdateAutofocusScores return: {0}\n", cmd.CommandStatusCode);
                }
                else
                {
                    LCLog.Debug("UpdateAutofocusScores: from inactive instrument.");
                    isSucceed = false;
                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("UpdateAutofocusScores error: " + ex.Message, ex);
            }
            return isSucceed;
        }

        /// <summary>
        /// The fiducial list is null when absent. calType stays at the enum default when the type
        /// is missing or unparsable. Unknown senders return false without publishing.
        /// </summary>
        private bool UpdateDetectedFiducialList(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData != null)
                {
                    List<DetectedFiducial> foundDetectedFiducial = null;
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_DETECTED_FIDUCIAL]))
                    {
                        foundDetectedFiducial = Serialization.FromJson<List<DetectedFiducial>>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_DETECTED_FIDUCIAL]]);

                    }
                    CalibrateType calType = default(CalibrateType);
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_CALIBRATION_TYPE]))
                    {
                        Enum.TryParse<CalibrateType>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_CALIBRATION_TYPE]], out calType);
                    }
                    EventAggregator.GetEvent<DetectedFiducialListReturnEvent>().Publish((cmd.CommandStatusCode == StatusCode.OK, foundDetectedFiducial, calType));
                    insData.ImageStatusText += string.Format("On Detected FiducialList: {0}\n", cmd.CommandStatusCode);
                }
                else
                {
                    LCLog.Debug("UpdateDetectedFiducialList: from inactive instrument.");
                    isSucceed = false;
                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("UpdateDetectedFiducialList error: " + ex.Message, ex);
            }
            return isSucceed;
        }

        /// <summary>
        /// Publishes one detected fiducial, or null, with the calibration type. Unlike the list
        /// event, this one does not include the status.
        /// </summary>
        private bool UpdateDetectedFiducial(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData != null)
                {
                    DetectedFiducial foundDetectedFiducial = null;
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_DETECTED_SP]))
                    {
                        foundDetectedFiducial = Serialization.FromJson<DetectedFiducial>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_DETECTED_SP]]);

                    }
                    CalibrateType calType = default(CalibrateType);
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_CALIBRATION_TYPE]))
                    {
                        Enum.TryParse<CalibrateType>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_CALIBRATION_TYPE]], out calType);
                    }
                    EventAggregator.GetEvent<DetectedFiducialReturnEvent>().Publish((foundDetectedFiducial, calType));
                    insData.ImageStatusText += string.Format("On Detected Fiducial: {0}\n", cmd.CommandStatusCode);
                }
                else
                {
                    LCLog.Debug("UpdateDetectedFiducial: from inactive instrument.");
                    isSucceed = false;
                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("UpdateDetectedFiducial error: " + ex.Message, ex);
            }
            return isSucceed;
        }

        /// <summary>
        /// Publishes the uniformity data, or null when PARAM_CAM_ATTRIBUTE is absent, whatever the
        /// status. The return value reflects the status code.
        /// </summary>
        private bool UpdateUniformity(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData != null)
                {
                    OpticalUniformityData foundUniformity = null;
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_CAM_ATTRIBUTE]))
                    {
                        foundUniformity = Serialization.FromJson<OpticalUniformityData>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_CAM_ATTRIBUTE]]);

                    }

                    EventAggregator.GetEvent<UniformityMetricsReturnEvent>().Publish(foundUniformity);
                    insData.ImageStatusText += string.Format("On Optical Uniformity : {0}\n", cmd.CommandStatusCode);
                    isSucceed = cmd.CommandStatusCode == StatusCode.OK;

                }
                else
                {
                    LCLog.Debug("Optical Uniformity : from inactive instrument.");
                    isSucceed = false;
                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("Optical Uniformity error: " + ex.Message, ex);
            }
            return isSucceed;
        }

        /// <summary>
        /// Same pattern as UpdateUniformity, for the flat-field correction component.
        /// </summary>
        private bool UpdateFlatField(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData != null)
                {
                    ImageCorrectionComponent foundFlatField = null;
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_CAM_ATTRIBUTE]))
                    {
                        foundFlatField = Serialization.FromJson<ImageCorrectionComponent>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_CAM_ATTRIBUTE]]);
                    }

                    EventAggregator.GetEvent<SaveFlatFieldReturnEvent>().Publish(foundFlatField);
                    insData.ImageStatusText += string.Format("On Optical Flat Field : {0}\n", cmd.CommandStatusCode);
                    isSucceed = cmd.CommandStatusCode == StatusCode.OK;
                }
                else
                {
                    LCLog.Debug("Optical FlatField : from inactive instrument.");
                    isSucceed = false;
                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("Optical FlatField error: " + ex.Message, ex);
            }
            return isSucceed;
        }

        /// <summary>
        /// Same pattern as UpdateUniformity, for background uniformity data.
        /// </summary>
        private bool UpdateBackgroundUniformity(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData != null)
                {
                    BackgroundUniformityData foundUniformity = null;
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_CAM_ATTRIBUTE]))
                    {
                        foundUniformity = Serialization.FromJson<BackgroundUniformityData>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_CAM_ATTRIBUTE]]);

                    }

                    EventAggregator.GetEvent<BackgroundUniformityMetricsReturnEvent>().Publish(foundUniformity);
                    insData.ImageStatusText += string.Format("On Background Optical Uniformity : {0}\n", cmd.CommandStatusCode);
                    isSucceed = cmd.CommandStatusCode == StatusCode.OK;

                }
                else
                {
                    LCLog.Debug("Optical Background Uniformity : from inactive instrument.");
                    isSucceed = false;
                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("Optical Background Uniformity error: " + ex.Message, ex);
            }
            return isSucceed;
        }

        /// <summary>
        /// Gathers the auto-calibration parameter reply into one CalAutoParameters. The type falls
        /// back to AUTO. The parameter enum is parsed strictly, so an unknown name throws and
        /// returns false. Value and focus position are parsed with the invariant culture and
        /// default to 0.0. The result message is the raw PARAM_CAM_ATTRIBUTE text, or null.
        /// </summary>
        private bool UpdateCalParameters(CommandMessage cmd)
        {
            bool isSucceed = true;
            CalibrateType calType = CalibrateType.AUTO;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData != null)
                {
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_CALIBRATION_TYPE]))
                    {
                        if (Enum.TryParse<CalibrateType>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_CALIBRATION_TYPE]], out var calTypeRsp))
                        {
                            calType = calTypeRsp;
                        }
                    }
                    CalAutoParams calParam = default(CalAutoParams);
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_CAL_AUTO_PARAM_ENUM]))
                    {
                        calParam = (CalAutoParams)Enum.Parse(typeof(CalAutoParams), cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_CAL_AUTO_PARAM_ENUM]]);
                    }
                    double parameterValue = 0.0;
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_CAL_AUTO_PARAM_VALUE]))
                    {
                        parameterValue = double.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_CAL_AUTO_PARAM_VALUE]], CultureInfo.InvariantCulture);
                    }
                    double focusPos = 0.0;
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_POSITION]))
                    {
                        focusPos = double.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_POSITION]], CultureInfo.InvariantCulture);
                    }
                    string resultMsg = null;
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_CAM_ATTRIBUTE]))
                    {
                        resultMsg = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_CAM_ATTRIBUTE]];
                    }
                    CalAutoParameters foundParameter = new CalAutoParameters(calType, calParam, parameterValue, focusPos, resultMsg);
                    EventAggregator.GetEvent<CalibrationParametersReturnEvent>().Publish(foundParameter);
                    insData.ImageStatusText += string.Format("On Auto Calibration Parameter : {0}\n", cmd.CommandStatusCode);
                    isSucceed = cmd.CommandStatusCode == StatusCode.OK;
                }
                else
                {
                    LCLog.Debug("Auto Calibration Parameter : from inactive instrument.");
                    isSucceed = false;
                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("Auto Calibration Parameter error: " + ex.Message, ex);
            }
            return isSucceed;
        }

        /// <summary>
        /// The single pair and the list are both optional; an absent one is published as null.
        /// </summary>
        private bool UpdateMagnetDetection(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData != null)
                {
                    DetectedMagnetNotchPair foundMagnetNotch = null;
                    List<DetectedMagnetNotchPair> mgNotchPairs = null;
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_DETECTED_MAGNET]))
                    {
                        foundMagnetNotch = Serialization.FromJson<DetectedMagnetNotchPair>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_DETECTED_MAGNET]]);
                    }
                    // The instrument sends the detected notch pairs under CAL_CARTRIDGE_LOCATION_FROM_MAGNETS (CalibratorModule).
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.CAL_CARTRIDGE_LOCATION_FROM_MAGNETS]))
                    {
                        mgNotchPairs = Serialization.FromJson<List<DetectedMagnetNotchPair>>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.CAL_CARTRIDGE_LOCATION_FROM_MAGNETS]]);
                    }
                    EventAggregator.GetEvent<CalibrationMagnetReturnEvent>().Publish((foundMagnetNotch, mgNotchPairs));
                    insData.ImageStatusText += string.Format("On Auto Magnet Detection : {0}\n", cmd.CommandStatusCode);
                    isSucceed = cmd.CommandStatusCode == StatusCode.OK;
                }
                else
                {
                    LCLog.Debug("Auto Magnet Detection: from inactive instrument.");
                    isSucceed = false;
                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("Auto Magnet Detection error: " + ex.Message, ex);
            }
            return isSucceed;
        }

        /// <summary>
        /// Looks up a stored notch pair by a one-based ID taken from PARAM_CYCLE_OR_LENGTH: ID 3
        /// selects index 2. The ID is read only for OK replies, and a missing, failed or
        /// non-positive ID publishes null. PARAM_IS_VIEW_POSITION chooses between the view event,
        /// which also carries the warning-toast flag, and the calibration event with a null list.
        /// </summary>
        private bool UpdateMagnetPosition(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData != null)
                {
                    int notchPairID = -1;
                    isSucceed = cmd.CommandStatusCode == StatusCode.OK;
                    if (isSucceed && cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_CYCLE_OR_LENGTH]))
                    {
                        notchPairID = int.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_CYCLE_OR_LENGTH]]);
                    }
                    bool isViewMagnetPosition = false;
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_IS_VIEW_POSITION]))
                    {
                        isViewMagnetPosition = bool.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_IS_VIEW_POSITION]]);
                    }
                    bool isWarningToast = false;
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_WARNING_TOAST]))
                    {
                        isWarningToast = bool.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_WARNING_TOAST]]);
                    }
                    DetectedMagnetNotchPair targetMagnetNotch = null;

                    // The pairs come from the configuration stored on the session, so the ID
                    // refers to that stored list.
                    if (notchPairID > 0 && insData.InstrumentConfiguration.MgCore.DetectedMagnetNotchPairs != null)
                    {
                        targetMagnetNotch = insData.InstrumentConfiguration.MgCore.DetectedMagnetNotchPairs[notchPairID - 1];

                    }
                    if (isViewMagnetPosition)
                    {
                        EventAggregator.GetEvent<ViewMagnetReturnEvent>().Publish((targetMagnetNotch, isWarningToast));
                    }
                    else
                    {
                        EventAggregator.GetEvent<CalibrationMagnetReturnEvent>().Publish((targetMagnetNotch, null));
                    }
                    insData.ImageStatusText += string.Format("On Mag Check Return : {0}\n", cmd.CommandStatusCode);
                }
                else
                {
                    LCLog.Debug("Mag check return from inactive instrument.");
                    isSucceed = false;
                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("Mag check return error: " + ex.Message, ex);
            }
            return isSucceed;
        }

        /// <summary>
        /// The single and multiple cartridge position results and an optional message are published
        /// together, each null when absent.
        /// </summary>
        private bool UpdateDetectedMagnetCartridgePositions(CommandMessage cmd)
        {
            bool isSucceed = true;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData != null)
                {
                    CoreMagnetCartridgePositions foundMagnetCartridgePositions = null;
                    List<CoreMagnetCartridgePositions> foundMagnetCartridgePositionsMultiple = null;
                    string resultMsg = null;
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_CARTRIDGE_DETECTION]))
                    {
                        foundMagnetCartridgePositions = Serialization.FromJson<CoreMagnetCartridgePositions>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_CARTRIDGE_DETECTION]]);
                    }
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_CARTRIDGE_DETECTION_LIST]))
                    {
                        foundMagnetCartridgePositionsMultiple = Serialization.FromJson<List<CoreMagnetCartridgePositions>>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_CARTRIDGE_DETECTION_LIST]]);
                    }
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_RESULT_MESSAGE]))
                    {
                        resultMsg = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_RESULT_MESSAGE]];
                    }
                    EventAggregator.GetEvent<CalibrationMagnetCartridgeReturnEvent>().Publish((foundMagnetCartridgePositions, foundMagnetCartridgePositionsMultiple, resultMsg));
                    insData.ImageStatusText += string.Format("On Auto Magnet Cartridge Detection : {0}\n", cmd.CommandStatusCode);
                    isSucceed = cmd.CommandStatusCode == StatusCode.OK;
                }
                else
                {
                    LCLog.Debug("Auto Magnet Cartridge Detection: from inactive instrument.");
                    isSucceed = false;
                }
            }
            catch (Exception ex)
            {
                isSucceed = false;
                LCLog.Error("Auto Magnet Cartridge Detection error: " + ex.Message, ex);
            }
            return isSucceed;
        }


        /* Instrument Selection */


        public Guid ActiveInstrumentID
        {
            get
            {
                return _activeInstrumentID;
            }
        }

        /// <summary>
        /// Looks the session up by ID in SystemData; returns whatever GetInstrumentByID gives for
        /// an unknown ID.
        /// </summary>
        public SessionInsData GetInstrumentSessionData(Guid instrumentGuid)
        {
            return SystemData.GetInstrumentByID(instrumentGuid);
        }
        /// <summary>
        /// When nothing is selected, this looks up Guid.Empty.
        /// </summary>
        public SessionInsData GetActiveInstrument()
        {
            return SystemData.GetInstrumentByID(ActiveInstrumentID);
        }
        /// <summary>
        /// Publishes SelectedInstrumentChangedEvent only on a real change, so repeated calls with
        /// the same ID publish nothing.
        /// </summary>
        public void UpdateActiveInstrument(Guid instrumentID)
        {
            if (_activeInstrumentID != instrumentID)
            {
                _activeInstrumentID = instrumentID;
                EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Publish(_activeInstrumentID);
            }
        }

        /// <summary>
        /// Picks a new active instrument: none when nothing is connected, otherwise the first
        /// Running one, otherwise the first connected one in list order.
        /// </summary>
        public void UpdateActiveInstrument()
        {
            if (SystemData.ConnectedInstrumentList.Count == 0)
            {
                UpdateActiveInstrument(Guid.Empty);
                return;
            }
            var runningInstrument = SystemData.ConnectedInstrumentList.Where(x => x.InstrumentState == InstrumentState.Running).FirstOrDefault();
            if (runningInstrument != null)
            {
                UpdateActiveInstrument(runningInstrument.InstrumentID);
            }
            else
            {
                UpdateActiveInstrument(SystemData.ConnectedInstrumentList.First().InstrumentID);
            }
        }

        /// <summary>
        /// Only raises UpdateSoftwareEvent; no transfer starts in this method.
        /// </summary>
        public void UpdateSoftware()
        {
            EventAggregator.GetEvent<UpdateSoftwareEvent>().Publish();
        }

        /// <summary>
        /// True while any connected instrument has a download flagged. GetAutoDisconnectTimeoutSec
        /// uses it to switch to the longer timeout for all instruments.
        /// </summary>
        public bool AnyInstrumentFileTransferRunning
        {
            get
            {
                return SystemData.ConnectedInstrumentList.Any(x => x.RequestFileDownload);
            }
        }

        /// <summary>
        /// Sends INS_INIT from a pool thread with the PC's date and time, its culture's short date
        /// and time patterns (for example "M/d/yyyy h:mm tt" under en-US), the standard time zone
        /// name, the instrument name, the application version and the application type.
        /// INS_INIT_RETURN messages are handled by UpdateInstrumentConnect. Unknown IDs are
        /// ignored.
        /// </summary>
        public void ConnectInstrument(Guid instrumentID)
        {
            SessionInsData insSession = SystemData.GetInstrumentByID(instrumentID);
            if (insSession != null)
            {
                Task.Run(() =>
                {
                    CommandMessage cmd = new CommandMessage(CommandType.INS_INIT);
                    cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_BDM_LAST_DETECTED_LOCATION]] = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + " " + CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;
                    cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_TIMEZONE]] = TimeZone.CurrentTimeZone.StandardName;
                    cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_TIME]] = DateTime.Now.ToString("HH:mm:ss.ff");
                    cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_DATE]] = DateTime.Now.ToString("MM-dd-yyyy");
                    cmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PARAM_KEY_INST_NAME], insSession.InstrumentProductInfo.InstrumentName);
                    cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_CAL_CONTENT_MESSAGE]] = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version.ToString();
                    cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_DEVICE_ID]] = BranoTroEnvironment.ApplicationType.ToString();
                    cmd.TargetIPAddress = insSession.IPAddress;
                    SendToInstrument(cmd);
                });
            }
        }

        /// <summary>
        /// Compares against the first entry of KnownInstrumentList; an empty list gives false.
        /// </summary>
        public bool IsInstrumentFirstOnTheList(Guid instrumentID)
        {
            var firstIns = SystemData.KnownInstrumentList.FirstOrDefault();
            if (firstIns != null && firstIns.InstrumentID == instrumentID)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Compares against the last entry of KnownInstrumentList; an empty list gives false.
        /// </summary>
        public bool IsInstrumentLastOnTheList(Guid instrumentID)
        {
            var lastIns = SystemData.KnownInstrumentList.LastOrDefault();
            if (lastIns != null && lastIns.InstrumentID == instrumentID)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The new order is announced and saved only when SystemData reports that the instrument
        /// moved.
        /// </summary>
        public void MoveInstrumentOnTheList(Guid instrumentID, int direction)
        {
            if (SystemData.MoveInstrumentOnTheList(instrumentID, direction))
            {
                EventAggregator.GetEvent<InstrumentOrderChangedEvent>().Publish(instrumentID);
                WriteInstrumentConfigurationFile();
            }
        }

        /// <summary>
        /// Handles a null list and null entries; returns true as soon as one connected instrument
        /// reports Running.
        /// </summary>
        public bool AnyInstrumentRunningExperiment()
        {
            if (SystemData.ConnectedInstrumentList == null || SystemData.ConnectedInstrumentList.Count == 0)
            {
                return false;
            }
            foreach(var ins in SystemData.ConnectedInstrumentList)
            {
                if (ins!=null && ins.InstrumentState == InstrumentState.Running)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Saves the configuration file first, then on a pool thread pushes the current instrument
        /// name with INS_UPDATE_SETTINGS and announces the update. The settings reply comes back
        /// through UpdateSystemConfig.
        /// </summary>
        public void UpdateInstrumentUserSettings(Guid instrumentID)
        {
            SessionInsData insSession = SystemData.GetInstrumentByID(instrumentID);
            if (insSession != null)
            {
                WriteInstrumentConfigurationFile();
                Task.Run(() =>
                {
                    var cmd = new CommandMessage(CommandType.INS_UPDATE_SETTINGS);
                    cmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PARAM_KEY_INST_NAME], insSession.InstrumentProductInfo.InstrumentName);
                    cmd.TargetIPAddress = insSession.IPAddress;
                    SendToInstrument(cmd);
                    EventAggregator.GetEvent<InstrumentUserSettingsUpdatedEvent>().Publish(insSession.InstrumentID);
                });
            }
        }

        /// <summary>
        /// Removes the session by IP, saves the configuration, announces the removal and, if the
        /// session was active, picks a new active instrument. The removed session object is still
        /// held here, so its ID stays usable for the event.
        /// </summary>
        public void UnpairInstrument(Guid instrumentID) {
            SessionInsData thisIns = SystemData.GetInstrumentByID(instrumentID);
            if (thisIns != null)
            {
                SystemData.RemoveInstrumentSession(thisIns.IPAddress);
                WriteInstrumentConfigurationFile();
                Task.Run(() =>
                {
                    EventAggregator.GetEvent<RemoveInstrumentEvent>().Publish(thisIns.InstrumentID);
                });
                if (thisIns.InstrumentID == _activeInstrumentID)
                {
                    UpdateActiveInstrument();
                }
            }
        }

        /// <summary>
        /// Loads instruments.cnf into SystemData and creates a session for each configured IP that
        /// has none yet, with the name taken from the file. Each new session is announced and asked
        /// for its settings with INS_GET_SETTINGS, whose reply fills the configuration in
        /// UpdateSystemConfig. Existing sessions are left as they are.
        /// </summary>
        public void ReadInstrumentConfigurationFile()
        {
            string fn = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.PATH_CONFIGURATION, "instruments.cnf");
            SystemData.LoadInstrumentConfigurations(fn);
            if (SystemData.InstrumentConfigurations == null)
            {
                return;
            }
            foreach (var config in SystemData.InstrumentConfigurations)
            {
                var thisIns = SystemData.ListInsData.FirstOrDefault(x => x.IPAddress == config.IPAddress);
                if (thisIns == null)
                {
                    thisIns = SystemData.NewInstrumentSession(config.IPAddress);
                    thisIns.InstrumentProductInfo.InstrumentName = config.InstrumentName;
                    Task.Run(() =>
                    {
                        EventAggregator.GetEvent<AddNewInstrumentEvent>().Publish(thisIns.InstrumentID);
                    });
                    // The session was just created, so this check only matters for an entry with a
                    // blank IP; such a session is created and announced but not queried.
                    if (thisIns != null && !string.IsNullOrWhiteSpace(thisIns.IPAddress))
                    {
                        Task.Run(() =>
                        {
                            CommandMessage getSettingsCmd = new CommandMessage(CommandType.INS_GET_SETTINGS);
                            getSettingsCmd.TargetIPAddress = thisIns.IPAddress;
                            SendToInstrument(getSettingsCmd);

                        });
                    }
                }
            }
        }

        /// <summary>
        /// Writes SystemData's instrument list to the file ReadInstrumentConfigurationFile loads.
        /// It is called after pairing, reordering, renaming and unpairing.
        /// </summary>
        public void WriteInstrumentConfigurationFile()
        {
            string fn = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.PATH_CONFIGURATION, "instruments.cnf");
            SystemData.WriteInstrumentConfigurations(fn);
        }
        /// <summary>
        /// Command feedback, search signal returns
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        private bool OnServerFind(CommandMessage cmd)
        {
            // A SERVER_FIND from an instrument with a flagged download is treated as that download
            // being lost: the user is warned and the flag cleared. Otherwise the message is just
            // acknowledged.
            var insData = GetInstrumentByCommandIP(cmd);
            if (insData != null && insData.RequestFileDownload)
            {
                var toastMessage = string.Format(BranoTroStrings.NOTIFICATION_InstrumentDisconnectedWhileDownloadLogInProgress, insData.InstrumentProductInfo?.InstrumentName);
                ToastNotifications.ShowWarningToast(toastMessage, false);
                LCLog.Warn(toastMessage);
                insData.RequestFileDownload = false;
            }
            return true;
        }
        /// <summary>
        /// The error toast appears whenever PARAM_MESSAGE is present, whatever the status code; the
        /// status itself is only logged.
        /// </summary>
        private bool OnUpdateSoftwareReturn(CommandMessage cmd)
        {
            bool isSucceeded = true;
            try
            {
                LCLog.Info(string.Format("OnUpdateSoftwareReturn {0}: {1}", cmd.SourceIPAddress, cmd.CommandStatusCode));
                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_MESSAGE]))
                {
                    ToastNotifications.ShowErrorToast(string.Format(BranoTroStrings.UpdateSoftware_EOSModuleUpdateErrorMessage, cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_MESSAGE]]), false);
                }
            }
            catch (Exception ex)
            {
                isSucceeded = false;
                LCLog.Error("OnUpdateSoftwareReturn error: " + ex.Message, ex);
            }
            return isSucceeded;
        }

        /// <summary>
        /// Command feedback, shutdown signal returns
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        private bool OnInstrumentShutdown(CommandMessage cmd)
        {
            // Handles SYS_REBOOT by tearing the session down: disconnect, cancel any flagged
            // download with a warning, choose a new active instrument if needed, announce the
            // disconnect, and drop the session entirely if it was never paired. The
            // auto-disconnect callback in UpdateInstrumentConnect runs the same steps.
            bool isSucceeded = true;
            try
            {
                SessionInsData insData = GetInstrumentByCommandIP(cmd);
                if (insData != null)
                {
                    insData.DisconnectInstrument();
                    if(insData.RequestFileDownload)
                    {
                        ToastNotifications.ShowWarningToast(string.Format(BranoTroStrings.NOTIFICATION_InstrumentDisconnectedWhileDownloadLogInProgress, insData.InstrumentProductInfo?.InstrumentName), false);
                        insData.RequestFileDownload = false;
                    }
                    if (insData.InstrumentID == _activeInstrumentID)
                    {
                        UpdateActiveInstrument();
                    }
                    EventAggregator.GetEvent<InstrumentDisconnectedEvent>().Publish(insData.InstrumentID);
                    if (!insData.InstrumentPaired)
                    {
                        SystemData.RemoveInstrumentSession(insData.IPAddress);
                        EventAggregator.GetEvent<RemoveInstrumentEvent>().Publish(insData.InstrumentID);
                    }
                }
            }
            catch (Exception ex)
            {
                isSucceeded = false;
                LCLog.Error("OnInstrumentShutdown error: " + ex.Message, ex);
            }
            return isSucceeded;
        }
        /// <summary>
        /// Answers each ping with PING_ACK without waiting. An unknown sender gets a new session
        /// with its product info and state; a known one has its product info, state and last ping
        /// time refreshed. Outside calibration mode, a paired instrument that is not connected gets
        /// a PING back, which starts the reconnect path.
        /// </summary>
        private bool OnInstrumentPing(CommandMessage cmd)
        {
            bool isSucceeded = true;
            try
            {
                if (!string.IsNullOrWhiteSpace(cmd.SourceIPAddress))
                {
                    CommandMessage cmdReturn = new CommandMessage(CommandType.PING_ACK, StatusCode.OK);
                    cmdReturn.TargetIPAddress = cmd.SourceIPAddress;
                    SendToInstrumentAsyncNoWait(cmdReturn);
                }
                var insData = GetInstrumentByCommandIP(cmd);
                if (insData == null && !string.IsNullOrWhiteSpace(cmd.SourceIPAddress))
                {
                    // A first ping from an unknown address creates the session; no ping time is
                    // recorded on this path.
                    insData = SystemData.NewInstrumentSession(cmd.SourceIPAddress);
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_PRODUCT_MESSAGE]))
                    {
                        insData.InstrumentProductInfo = Serialization.FromJson<ProductInfo>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_PRODUCT_MESSAGE]]);
                    }
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_STATE_MESSAGE]))
                    {
                        short stateValue = short.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_STATE_MESSAGE]], CultureInfo.InvariantCulture);
                        insData.SetInstrumentState((InstrumentState)stateValue, _serverSoftwareVersion);
                    }

                    Task.Run(() =>
                    {
                        EventAggregator.GetEvent<AddNewInstrumentEvent>().Publish(insData.InstrumentID);
                    });
                    
                }
                else if (insData != null)
                {
                    // Product info is replaced only when none is stored yet or the software
                    // version differs, so repeated pings keep the stored object.
                    if (insData.InstrumentProductInfo == null && cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_PRODUCT_MESSAGE]))
                    {
                        insData.InstrumentProductInfo = Serialization.FromJson<ProductInfo>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_PRODUCT_MESSAGE]]);
                    }
                    else if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_PRODUCT_MESSAGE]))
                    {
                        var info = Serialization.FromJson<ProductInfo>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_PRODUCT_MESSAGE]]);
                        if (info.SoftwareVersion != insData.InstrumentProductInfo?.SoftwareVersion)
                        {
                            insData.InstrumentProductInfo = info;
                        }
                    }
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_STATE_MESSAGE]))
                    {
                        short stateValue = short.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_STATE_MESSAGE]], CultureInfo.InvariantCulture);
                        insData.SetInstrumentState((InstrumentState)stateValue, _serverSoftwareVersion);
                    }
                    // Records this ping with the timeout in force now, which is the longer
                    // file-transfer value while any download is flagged.
                    insData.UpdateLastPingTime(DateTimeOffset.Now, GetAutoDisconnectTimeoutSec());

                }
                // In calibration mode no reconnect is tried, so sessions stay as the ping left
                // them.
                if (!_calibrationModeSoftware && !insData.IsConnected && insData.InstrumentPaired) // auto reconnect after restart/power up
                {
                    var cmdInitReq = new CommandMessage(CommandType.PING);
                    cmdInitReq.TargetIPAddress = cmd.SourceIPAddress;
                    SendToInstrument(cmdInitReq);
                }
            }
            catch (Exception ex)
            {
                isSucceeded = false;
                LCLog.Error("OnInstrumentPing error: " + ex.Message, ex);
            }
            return isSucceeded;
        }

        /// <summary>
        /// Writes one downloaded file. The last ping time is recorded first, as in
        /// OnInstrumentPing. The message's folder plus the optional RelativePath must lie within
        /// the session's DownloadFolder, and the file name must resolve within that folder. Any
        /// failure clears the download flag and shows an error toast. A message whose LastFile is
        /// "TRUE", in exactly that case, ends the download with an info toast.
        /// </summary>
        private bool OnDownloadFileReturn(CommandMessage cmd)
        {
            bool isSucceeded = true;
            var insData = GetInstrumentByCommandIP(cmd);
            try
            {
                insData.UpdateLastPingTime(DateTimeOffset.Now, GetAutoDisconnectTimeoutSec());
                if (cmd.CommandStatusCode != StatusCode.OK)
                {
                    throw new Exception(string.Format(BranoTroStrings.ERROR_FailedToDownloadFile, cmd.CommandParams["Error"]));
                }
                if (!cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_FILE_NAME]))
                {
                    throw new ArgumentNullException(BranoTroStrings.NOTIFICATION_File_Name_Not_Found);
                }
                if (!cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_DESTINATION_FOLDER]))
                {
                    throw new ArgumentNullException(BranoTroStrings.NOTIFICATION_Target_Path_Not_Found);
                }
                if (!cmd.CommandParamsByte.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_FILE_RAWDATA]))
                {
                    throw new ArgumentNullException(BranoTroStrings.NOTIFICATION_File_Contents_Empty);
                }
                string relativePath = string.Empty;
                if (cmd.CommandParams.ContainsKey("RelativePath"))
                {
                    relativePath = cmd.CommandParams["RelativePath"];
                }

                string fileName = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_FILE_NAME]];
                string destinationPath = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_DESTINATION_FOLDER]];
                string fullPath = destinationPath;
                if (!string.IsNullOrEmpty(relativePath))
                {
                    // Path.Combine returns the second argument alone when it is rooted, so an
                    // absolute RelativePath replaces the destination; the check below applies to
                    // the combined result either way.
                    fullPath = Path.Combine(destinationPath, relativePath);
                }
                if (insData?.DownloadFolder == null || !IsWithinFolder(insData.DownloadFolder, fullPath))
                {
                    throw new ArgumentException(BranoTroStrings.NOTIFICATION_Target_Path_Not_Found);
                }
                string targetFile = Path.Combine(fullPath, fileName);
                // A file name such as ..\x.log resolves outside fullPath and is rejected here.
                if (!IsWithinFolder(fullPath, targetFile))
                {
                    throw new ArgumentException(BranoTroStrings.NOTIFICATION_File_Name_Not_Found);
                }
                if (!Directory.Exists(fullPath))
                {
                    Directory.CreateDirectory(fullPath);
                }
                if (!Directory.Exists(fullPath))
                {
                    throw new DirectoryNotFoundException(BranoTroStrings.ERROR_Failed_to_create_directory);
                }

                // WriteAllBytes creates the file or overwrites an existing one.
                File.WriteAllBytes(targetFile, cmd.CommandParamsByte[ApiConstants.apiKeys[ParamsId.PARAM_FILE_RAWDATA]]);
                if (cmd.CommandParams.ContainsKey("LastFile") && cmd.CommandParams["LastFile"] == "TRUE")
                {
                    var insName = "EOS Module";
                    if (insData != null)
                    {
                        insData.RequestFileDownload = false;
                        insName = insData.InstrumentProductInfo?.InstrumentName;
                    }
                    ToastNotifications.ShowInfoToast(string.Format(BranoTroStrings.DownloadLogsCompleted, insName, destinationPath), false);
                }
            }
            catch (Exception ex)
            {
                isSucceeded = false;
                string insName = "EOS Module";
                if (insData != null)
                {
                    insData.RequestFileDownload = false;
                    insName = insData.InstrumentProductInfo?.InstrumentName;
                }
                ToastNotifications.ShowErrorToast(string.Format(BranoTroStrings.DownloadLogsFailed, insName, ex.Message), false);
                LCLog.Error("OnDownloadFileReturn error: " + ex.Message, ex);
            }
            return isSucceeded;
        }
        /// <summary>
        /// Both paths are made absolute, which resolves . and .., their trailing separators are
        /// removed, one separator is added back, and they are compared as a case-insensitive
        /// prefix. So C:\Logs contains C:\Logs\a and C:\Logs itself, but not C:\Logs2\a, because
        /// C:\Logs2\a\ does not start with C:\Logs\.
        /// </summary>
        private static bool IsWithinFolder(string baseFolder, string path)
        {
            char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            string root = Path.GetFullPath(baseFolder).TrimEnd(separators) + Path.DirectorySeparatorChar;
            string target = Path.GetFullPath(path).TrimEnd(separators) + Path.DirectorySeparatorChar;
            return target.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// First stage of a log download. It checks that the destination lies within the session's
        /// DownloadFolder and that its drive has at least the estimated size free, creates the
        /// folder, sends DEBUG_LOG_FILE with the same folder to the instrument and shows a started
        /// toast. Messages from unknown senders are ignored and return true.
        /// </summary>
        private bool OnDownloadLogsReturn(CommandMessage cmd)
        {
            bool isSucceeded = true;
            var insData = GetInstrumentByCommandIP(cmd);
            try
            {
                if (insData != null)
                {
                    // Threshold used when no estimate is sent. If an estimate is present but not a
                    // number, long.TryParse sets the threshold to 0 and the space check passes.
                    long minFreeSpace = 2400000L;
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_DOWNLOAD_LOG_ESTIMATED_SIZE]))
                    {
                        long.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_DOWNLOAD_LOG_ESTIMATED_SIZE]], out minFreeSpace);
                    }
                    if (!cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_DESTINATION_FOLDER]))
                    {
                        throw new ArgumentNullException(BranoTroStrings.NOTIFICATION_Target_Path_Not_Found);
                    }
                    string destinationPath = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_DESTINATION_FOLDER]];
                    if (insData.DownloadFolder == null || !IsWithinFolder(insData.DownloadFolder, destinationPath))
                    {
                        throw new ArgumentException(BranoTroStrings.NOTIFICATION_Target_Path_Not_Found);
                    }
                    // DriveInfo is built from the destination's root, so free space is checked on
                    // that drive.
                    DriveInfo logFolderDrive = new DriveInfo(Path.GetPathRoot(destinationPath));
                    if (logFolderDrive == null || logFolderDrive.AvailableFreeSpace < minFreeSpace)
                    {
                        throw new Exception(BranoTroStrings.NOTIFICATION_TargetFolder_Not_Enough_Space);
                    }
                    if (!Directory.Exists(destinationPath))
                    {
                        Directory.CreateDirectory(destinationPath);
                    }
                    if (!Directory.Exists(destinationPath))
                    {
                        throw new DirectoryNotFoundException(BranoTroStrings.ERROR_Failed_to_create_directory);
                    }
                    CommandMessage logCmd = new CommandMessage(CommandType.DEBUG_LOG_FILE);
                    // The folder text is passed on exactly as received.
                    logCmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PARAM_DESTINATION_FOLDER], cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_DESTINATION_FOLDER]]);
                    logCmd.TargetIPAddress = cmd.SourceIPAddress;
                    SendToInstrument(logCmd);
                    var insName = insData.InstrumentProductInfo?.InstrumentName;
                    if (string.IsNullOrEmpty(insName))
                    {
                        insName = "EOS Module";
                    }
                    ToastNotifications.ShowInfoToast(string.Format(BranoTroStrings.DownloadLogsStarted, insName), true);
                }
            }
            catch (Exception ex)
            {
                isSucceeded = false;
                string insName = "EOS Module";
                if (insData != null)
                {
                    insData.RequestFileDownload = false;
                    insName = insData.InstrumentProductInfo?.InstrumentName;
                }
                LCLog.Error("OnDownloadLogsReturn error: " + ex.Message, ex);
                ToastNotifications.ShowErrorToast(string.Format(BranoTroStrings.DownloadLogsFailed, insName, ex.Message), false);
            }
            return isSucceeded;
        }
        /// <summary>
        /// For a paired, unconnected instrument outside calibration mode, stores any configuration
        /// and product info from the message and sends INS_INIT with the PC's time, culture
        /// patterns, version, application type and the current experiment. Other senders are
        /// acknowledged without action.
        /// </summary>
        private bool OnInstrumentPingReturn(CommandMessage cmd)
        {
            bool isSucceeded = true;
            try
            {
                var insData = GetInstrumentByCommandIP(cmd);
                if (!_calibrationModeSoftware && insData != null && !insData.IsConnected && insData.InstrumentPaired) // connect to a known instrument
                {
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.ConfigFile]))
                    {
                        insData.InstrumentConfiguration = Serialization.FromJson<SystemConfig>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.ConfigFile]]);
                    }
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_PRODUCT_MESSAGE]))
                    {
                        insData.InstrumentProductInfo = Serialization.FromJson<ProductInfo>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_PRODUCT_MESSAGE]]);
                    }

                    CommandMessage cmdSetDate = new CommandMessage(CommandType.INS_INIT);
                    cmdSetDate.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_BDM_LAST_DETECTED_LOCATION]] = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + " " + CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;
                    cmdSetDate.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_TIMEZONE]] = TimeZone.CurrentTimeZone.StandardName;
                    cmdSetDate.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_TIME]] = DateTime.Now.ToString("HH:mm:ss.ff");
                    cmdSetDate.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_DATE]] = DateTime.Now.ToString("MM-dd-yyyy");
                    cmdSetDate.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_CAL_CONTENT_MESSAGE]] = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version.ToString();
                    cmdSetDate.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_DEVICE_ID]] = BranoTroEnvironment.ApplicationType.ToString();
                    // Here the experiment key is always present, as JSON or as an empty string
                    // when the session has no run; ConnectInstrument does not send it.
                    if (insData.ActiveExperiment != null)
                    {
                         cmdSetDate.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PARAM_EXPERIMENT], Serialization.ToJson(insData.ActiveExperiment));
                    }
                    else
                    {
                         cmdSetDate.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PARAM_EXPERIMENT], string.Empty);
                    }
                    cmdSetDate.TargetIPAddress = cmd.SourceIPAddress;
                    SendToInstrument(cmdSetDate);
                }
            }
            catch (Exception ex)
            {
                isSucceeded = false;
                LCLog.Error("OnInstrumentPing error: " + ex.Message, ex);
            }
            return isSucceeded;
        }

        /// <summary>
        /// Copies the update package to the instrument's software-update share, using the share
        /// credentials from its configuration, then sends INS_UPDATE_SOFTWARE with the package's
        /// MD5. A missing package throws FileNotFoundException. Every exception reaches the caller
        /// through the task returned by UpdateInstrumentAsync.
        /// </summary>
        private void UpdateInstrument(SessionInsData insData)
        {
            try
            {
                string updateFile = Path.Combine(BranoTroEnvironment.GetApplicationPath(BranoTroPath.PATH_APPLICATION), "BrineToUpdate.zip");
                if (!File.Exists(updateFile))
                {
                    throw new FileNotFoundException("Could not locate instrument update files");
                }

                /* copy file via network */
                string md5 = null;
                using (var md5Hasher = MD5.Create())
                {
                    using (var streamUpgrade = File.OpenRead(updateFile))
                    {
                        // The MD5 hash as 32 lowercase hex characters without dashes, the form
                        // sent as PARAM_MD5.
                        md5 = BitConverter.ToString(md5Hasher.ComputeHash(streamUpgrade)).Replace("-", "").ToLowerInvariant();
                    }
                }
                bool isSucceeded = false;
                int retryCount = 0;
                while (!isSucceeded)
                {
                    // UNC path built from the instrument's IP and the configured share name, in
                    // the form \\<ip>\<share>.
                    var sharedPath = @"\\" + insData.IPAddress + @"\" + insData.InstrumentConfiguration.Network.SoftwareUpdateShare;
                    var destFileName = Path.Combine(sharedPath + @"\", @"BrineToUpdate.zip");
                    try
                    {
                        // The using block disposes the credential object right after the delete
                        // and copy.
                        using (new UncShareWithCredentials(sharedPath, insData.InstrumentConfiguration.Network.SoftwareUpdateShareUser, insData.InstrumentConfiguration.Network.SoftwareUpdateSharePassword))
                        {
                            //delete previous file
                            if (File.Exists(destFileName))
                            {
                                File.Delete(destFileName);
                            }
                            //copy update file to the share
                            File.Copy(updateFile, destFileName, true);
                        }
                        isSucceeded = true;
                    }
                    catch
                    {
                        // The first three failures each wait one second and retry, and the fourth
                        // consecutive failure rethrows: at most four attempts with three seconds
                        // of sleep.
                        if (retryCount < 3)
                        {
                            retryCount++;
                            Thread.Sleep(1000);
                            LCLog.Warn(string.Format("Retry {0} on software update network connection {1}", retryCount, sharedPath));
                        }
                        else
                        {
                            throw;
                        }
                    }
                }

                /* send cmd */
                CommandMessage cmd = new CommandMessage(CommandType.INS_UPDATE_SOFTWARE);
                cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_MD5]] = md5;
                cmd.TargetIPAddress = insData.IPAddress;
                SendToInstrument(cmd);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Runs UpdateInstrument on a pool thread; awaiting the task raises its exceptions.
        /// </summary>
        public Task UpdateInstrumentAsync(SessionInsData insData)
        {
            return Task.Run(() => UpdateInstrument(insData));
        }
        /// <summary>
        /// Prefers the values from CentralPCConfig and falls back to 120 or 360 seconds when the
        /// config or the value is null. The file-transfer value applies to every caller while any
        /// instrument has a download flagged.
        /// </summary>
        private int GetAutoDisconnectTimeoutSec()
        {
            if (!AnyInstrumentFileTransferRunning)
            {
                return SystemData.CentralPCConfig?.AutoDisconnectTimeoutSec ?? _defaultAutoDisconnectTimeoutSec; 
            }
            else
            {
                return SystemData.CentralPCConfig?.FileTransferAutoDisconnectTimeoutSec ?? _fileTransferAutoDisconnectTimeoutSec;
            }
        }
        /// <summary>
        /// Completes a connection after an INS_INIT request. A non-OK reply shows a warning with
        /// the optional reason and returns false. A reply for a session already Connected is
        /// ignored. Otherwise the session takes configuration, product info, the simulation flag,
        /// ambient temperature and state from the reply, gets its auto-disconnect callback, is
        /// marked paired and saved, and missing experiment logs are transferred.
        /// </summary>
        private bool UpdateInstrumentConnect(CommandMessage cmd)
        {
            bool isSucceeded = true;
            try
            {
                if (!cmd.IsStatusCodeOK) // received completion code
                {
                    string failedReason = "";
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_RESULT_MESSAGE]))
                    {
                        failedReason = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_RESULT_MESSAGE]];
                    }
                    ToastNotifications.ShowWarningToast("Connection request failed. " + failedReason, true);
                    return false;
                }

                SessionInsData insData = GetInstrumentByCommandIP(cmd);
                if (insData != null && insData.InstrumentConnectionState != ConnectionState.Connected)
                {
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.ConfigFile]))
                    {
                        insData.InstrumentConfiguration = Serialization.FromJson<SystemConfig>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.ConfigFile]]);
                    }
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_PRODUCT_MESSAGE]))
                    {
                        insData.InstrumentProductInfo = Serialization.FromJson<ProductInfo>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_PRODUCT_MESSAGE]]);
                    }
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_IS_SIMULATE]))
                    {
                        insData.IsSimulated = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_IS_SIMULATE]].ToUpper() == "TRUE";
                    }
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_AMBIENT_TEMPERATURE]))
                    {
                        insData.InstrumentAmbientTemperature = double.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_AMBIENT_TEMPERATURE]], CultureInfo.InvariantCulture);
                    }
                    // The state is required: a missing key throws before ConnectInstrument,
                    // leaving the session unconnected. Enum.Parse accepts either a member name or
                    // a number.
                    var iState = (InstrumentState)Enum.Parse(typeof(InstrumentState), cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_STATE_MESSAGE]]);
                    insData.SetInstrumentState(iState, _serverSoftwareVersion);

                    // Post-run fields are reset first, so values from an earlier connection do not
                    // remain when the reply leaves them out.
                    insData.PostRunCurrTemperature = default(Temperature);
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_LAST_T_SETTING])) {
                        insData.PostRunCurrTemperature = (Temperature)Enum.Parse(typeof(Temperature), cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_LAST_T_SETTING]]);
                    } 
                    insData.PostRunCurrentMessage = "";
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_LAST_CURRENT_MESSAGE])) {
                        insData.PostRunCurrentMessage = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_LAST_CURRENT_MESSAGE]];
                    }
                    // The callback passed with the timeout runs the same teardown as
                    // OnInstrumentShutdown when the session invokes it. The timeout is computed
                    // once, here.
                    insData.ConnectInstrument(new TimerCallback((object state) =>
                    {
                        insData.DisconnectInstrument();
                        if (insData.InstrumentID == _activeInstrumentID)
                        {
                            UpdateActiveInstrument();
                        }
                        if (insData.RequestFileDownload)
                        {
                            var toastMessage = string.Format(BranoTroStrings.NOTIFICATION_InstrumentDisconnectedWhileDownloadLogInProgress, insData.InstrumentProductInfo?.InstrumentName);
                            ToastNotifications.ShowWarningToast(toastMessage, false);
                            LCLog.Warn(toastMessage);
                            insData.RequestFileDownload = false;
                        }
                        EventAggregator.GetEvent<InstrumentDisconnectedEvent>().Publish(insData.InstrumentID);
                        if (!insData.InstrumentPaired)
                        {
                            SystemData.RemoveInstrumentSession(insData.IPAddress);
                            EventAggregator.GetEvent<RemoveInstrumentEvent>().Publish(insData.InstrumentID);
                        }
                    }), GetAutoDisconnectTimeoutSec());

                    // Pairing is set after the callback is registered, and saving makes the
                    // instrument part of instruments.cnf for the next
                    // ReadInstrumentConfigurationFile.
                    insData.InstrumentPaired = true;
                    WriteInstrumentConfigurationFile();
                    ExperimentLogControl.TransferInstrumentMissingExperiments(insData.IPAddress);
                    // The event and the auto-selection run on a pool thread; the instrument
                    // becomes active only if none was selected before.
                    Task.Run(() =>
                    {
                        EventAggregator.GetEvent<ConnectInstrumentEvent>().Publish(insData.InstrumentID);
                        if (_activeInstrumentID == Guid.Empty)
                        {
                            UpdateActiveInstrument(insData.InstrumentID);
                        }
                    }); 
                }
            }
            catch (Exception ex)
            {
                isSucceeded = false;
                LCLog.Error("UpdateInstrumentInit error: " + ex.Message, ex);
            }
            return isSucceeded;
        }
    }
}
