/*
 * Handles the instrument's command messages for writing the system configuration, starting,
 * clearing and querying experiments, syncing the clock, and setting split lines and transfer
 * times. Each handler reads its inputs from CommandParams or CommandParamObjects, keyed through
 * ApiConstants.apiKeys. It then acts on the shared _systemConfig and InstrumentData and answers
 * through RunCallbackCommand, while caught exceptions become error replies through
 * SendExceptionCommandReturn. Normal state changes go through SetInstrumentState, which remaps
 * Idle by calibration, refuses to leave Error, sets the LEDs and pushes a state update. An
 * experiment start runs validation, then StartExperiment's hardware commands, file save and
 * logging setup, and runs the protocol last.
 */
using BranoTro.Common;
using BranoTro.Common.DataModel;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.Common.OS;
using BranoTro.Common.Strings.Properties;
using BranoTro.ExceptionHandler;
using BranoTro.Experiment;
using BranoTro.MessagingInterfaces;
using BrineTo.DataModel;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BranoTro.InsControl
{
    public partial class InstrumentControl
    {
        /// <summary>
        /// Write system configuration data to a file, return true if the write was successful, otherwise false.
        /// </summary>
        /// <param name="cmd"></param>
        private bool WriteSystemConfig(CommandMessage cmd)
        {
            // An empty configJson means no write is attempted, so ret stays false and the reply
            // carries the ERROR status.
            string configJson = string.Empty;
            bool ret = false;
            StatusCode returnStatus = StatusCode.ERROR;
            try
            {
                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.ConfigFile]))
                {
                    configJson = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.ConfigFile]];
                }

                bool IsSimulated = false;
                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.isSimulated]))
                {
                    // bool.Parse accepts only "True" or "False" (case-insensitive, surrounding
                    // whitespace allowed). Any other text throws, and the general catch below
                    // turns that into an error reply.
                    IsSimulated = bool.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.isSimulated]]);
                }

                string canSerial = "";
                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.canSerial]))
                {
                    canSerial = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.canSerial]];
                }

                if (configJson != string.Empty)
                {
                    // Only an exactly empty string skips the write, so whitespace-only JSON is
                    // still handed to UpdateAndWriteConfig, whose result alone decides ret.
                    ret = UpdateAndWriteConfig(configJson, IsSimulated, canSerial, true);
                }

                if (ret)
                {
                    // The state adjustments and safe-zone update apply only on real hardware. A
                    // simulated configuration skips them but still replies OK when the write
                    // succeeded.
                    if( !_systemConfig.IsSimulated )
                    {
                        // System calibration is checked before core calibration, so an instrument
                        // lacking both shows CONFIG_REQUIRED. Idle is set only when both are
                        // calibrated and the state was one of the two calibration-waiting states,
                        // so for example Running stays Running.
                        if (!_systemConfig.IsSystemCalibrated)
                        {
                            SetInstrumentState(InstrumentState.CONFIG_REQUIRED);
                        }
                        else if (!_systemConfig.MgCore.IsCalibrated)
                        {
                            SetInstrumentState(InstrumentState.RequiresCoreCalibration);
                        }
                        else if ((InstrumentData.InstrumentState == InstrumentState.RequiresCoreCalibration) ||
                            (InstrumentData.InstrumentState == InstrumentState.CONFIG_REQUIRED))
                        {
                            SetInstrumentState(InstrumentState.Idle);
                        }
                        // This runs after any state change and whether or not the state changed,
                        // using the safe zones of the installed core configuration.
                        UpdateSafeZonesInDeviceCoordinates(_systemConfig.MgCore.InstalledCoreConfig.SafeZones);
                    }
                    returnStatus = StatusCode.OK;
                }

                // The reply carries the current configuration and product info even when the write
                // failed or no configuration was given, with the ERROR status in that case.
                var returnMessage = new CommandMessage(CommandType.WRITE_INSTRUMENT_CONFIG_FILE_RETURN, returnStatus);
                returnMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ConfigFile], Serialization.ToJson(_systemConfig));
                returnMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.InstrumentProductInfo], Serialization.ToJson<ProductInfo>(ProductInfo.GetInstrumentProductInfo()));
                RunCallbackCommand(returnMessage);
                // After the reply is sent ret is true even if the write failed, so the return
                // value reports that a reply went out. The write outcome travels in returnStatus.
                ret = true;
            }
            catch (BranoTroException ex)
            {
                // The BranoTroException overload is picked here, so the reply carries the
                // exception's display message rather than ex.Message.
                SendExceptionCommandReturn(CommandType.WRITE_INSTRUMENT_CONFIG_FILE_RETURN, StatusCode.ERROR, ex);
                LCLog.Error(ex.SolmetoErrorMessage, ex);
            }
            catch (Exception ex)
            {
                SendExceptionCommandReturn(CommandType.WRITE_INSTRUMENT_CONFIG_FILE_RETURN, StatusCode.ERROR, ex);
                LCLog.Error(ex.Message, ex);
            }

            return ret;
        }

        /// <summary>
        /// Experiment start command to start the flow of sample application.
        /// can return false only if the input command is wrongly formatted.
        /// All internal exceptions are caught, logged, and run callback command
        /// </summary>
        /// <param name="cmd">contain experiment data and protocol step command sequence for the experiment</param>
        private bool ExperimentStartCommand(CommandMessage cmd)
        {
            // The first line fixes the return to false unless the OK reply is sent. The second,
            // startCalled, tells the catch block whether StartExperiment was entered and so
            // whether its side effects must be undone.
            bool ret = false;
            bool startCalled = false;
            try
            {
                // The state checks run in a fixed order (Unknown, NOT_INITIALIZED, Error, then
                // running), and each gives its own error code and message. Only one failure is
                // reported even if several hold.
                if (InstrumentData.InstrumentState == InstrumentState.Unknown)
                {
                    throw new BranoTroException(SolmetoErrorCodes.ExperimentStartInvalidState,
                        BranoTroStrings.ERROR_ExperimentStart_Fail_Instrument_Unknown);
                }

                if (InstrumentData.InstrumentState == InstrumentState.NOT_INITIALIZED)
                {
                    throw new BranoTroException(SolmetoErrorCodes.ExperimentStartInvalidState,
                        BranoTroStrings.ERROR_ExperimentStart_Fail_Instrument_NotInit);
                }

                if (InstrumentData.InstrumentState == InstrumentState.Error)
                {
                    throw new BranoTroException(SolmetoErrorCodes.ExperimentStartInstrumentErrored,
                        BranoTroStrings.ERROR_ExperimentStart_Fail_Instrument_Errored);
                }

                // Either the protocol engine reporting a running protocol or the Running state is
                // enough to refuse a second start.
                if (ProtocolEngine.ProtocolRunning || InstrumentData.InstrumentState == InstrumentState.Running)
                {
                    throw new BranoTroException(SolmetoErrorCodes.ExperimentStartInstrumentRunning,
                        BranoTroStrings.ERROR_ExperimentStart_Fail_Instrument_Running);
                }

                // The key's presence is checked before disk space, but its blank value only after,
                // so a blank experiment can still cause old experiments to be deleted first.
                if (!cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.experiment]))
                {
                    throw new BranoTroException(SolmetoErrorCodes.InvalidData, "Experiment data not provided");
                }

                // Short-circuit evaluation means deletion is attempted only when space is short.
                // The start fails only when deleting the oldest experiments still cannot reach the
                // minimum.
                if (!ExperimentLogControl.HaveEnoughDiskSpace && !ExperimentLogControl.DeleteOldestExperimentsUntilReachMinDiskspaceRequirement())
                {
                    throw new BranoTroException(SolmetoErrorCodes.ExperimentStartInstrumentOutOfDiskSpace,
                        BranoTroStrings.ERROR_ExperimentStart_Fail_Disk_Space);
                }

                string json = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.experiment]];
                if (string.IsNullOrWhiteSpace(json))
                {
                    throw new BranoTroException(SolmetoErrorCodes.InvalidData, "Experiment data not provided");
                }

                // A JSON error here is wrapped as InvalidData by the catch. startCalled is still
                // false, so no cleanup runs.
                var experiment = json.FromJson<ExperimentData>();

                // Start the experiment
                startCalled = true;
                // The flag is set before the call so that a throw from any step inside
                // StartExperiment, including RunProtocol, triggers the cleanup below.
                StartExperiment(experiment);

                // Send a callback
                CommandMessage message = new CommandMessage(CommandType.EXPERIMENT_START_RETURN, StatusCode.OK);
                // The OK reply is sent only after StartExperiment has returned, that is after
                // RunProtocol was called.
                RunCallbackCommand(message);
                ret = true;
            }
            catch (Exception ex)
            {
                //Send Error callback
                BranoTroException lcex = ex as BranoTroException ?? new BranoTroException(SolmetoErrorCodes.InvalidData, ex.Message, ex);

                // A failure inside StartExperiment resets everything it may have set: the active
                // experiment, the experiment logging and the stored run path. This way a partial
                // start leaves no experiment behind.
                ret = false;
                if (startCalled)
                {
                    InstrumentData.ActiveExperiment = null;
                    Logger.ClearExperimentLogging();
                    SysUtils.SetCurrentUserRegistryString("CurrentRunPath", string.Empty);
                }

                // The error reply goes out after the cleanup, so a client reading the state
                // afterwards sees no active experiment.
                SendExceptionCommandReturn(CommandType.EXPERIMENT_START_RETURN, StatusCode.ERROR, lcex);
                LCLog.Error(lcex.SolmetoErrorMessage, lcex);
            }

            return ret;
        }

        /// <summary>
        /// Sync date and time on instrument with passed command data
        /// </summary>
        /// <param name="cmd">Command containing date/time information as well as callback information</param>
        /// <returns></returns>
        private bool SyncTimeCommand(CommandMessage cmd)
        {
            bool ret = false;

            try
            {
                // Date and time are handled independently. Either key may be missing, and the
                // other is still applied.
                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.syncDate]))
                {
                    string date = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.syncDate]];
                    // A blank value or a simulated configuration skips the clock change, so a
                    // simulated instrument never alters the host's date. The reply is still OK.
                    if (!((string.IsNullOrWhiteSpace(date)) || (_systemConfig.IsSimulated)))
                    {
                        SysUtils.SetSystemDate(date);
                    }
                }

                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.syncTime]))
                {
                    string time = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.syncTime]];
                    if (!((string.IsNullOrWhiteSpace(time)) || (_systemConfig.IsSimulated)))
                    {
                        SysUtils.SetSystemTime(time);
                    }
                }

                // OK is sent even when neither value was applied.
                var returnMessage = new CommandMessage(CommandType.SYNC_TIME_RETURN, StatusCode.OK);
                RunCallbackCommand(returnMessage);
                ret = true;
            }
            catch (Exception ex)
            {
                // On failure the exception is only logged and false is returned. No
                // SYNC_TIME_RETURN reply is sent.
                LCLog.Error("Error sync date and time " + ex.Message, ex);
            }
            return ret;
        }

        /// <summary>
        /// Start the processing of sample through the sample application flow of instrument
        /// </summary>
        /// <param name="experiment">experiment data for the experiment to run</param>
        private void StartExperiment(ExperimentData experiment)
        {
            // Product info is stamped onto the experiment before it is saved, so the saved file
            // includes it.
            experiment.InstrumentInfo = BranoTro.Common.OS.ProductInfo.GetInstrumentProductInfo();

            // Set this as active experiment
            InstrumentData.ActiveExperiment = experiment;

            // Pass cartridge definition to insert to hardware
            try
            {
                // ActiveExperiment is already set when these hardware commands run. If they throw,
                // the caller's startCalled cleanup clears it again.
                var controlCmd = new CommandMessage(CommandType.UpdateInstrument); // FunctionalCommand.UpdateInstrument: sample processor and imaging
                controlCmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CatridgeDefinition], experiment.CartridgeDefinition.ToJson());
                controlCmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ExperimentUId], experiment.ExperimentGuid.ToString());
                // The cartridge definition is sent as JSON, while the experiment id and type are
                // sent as strings. All three are needed by the UpdateInstrument action that runs
                // first.
                controlCmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PARAM_EXP_TYPE], experiment.ExperimentType.ToString());

                // Control core to set cartridge definitions
                FunctionalCommand.RunActions(controlCmd);

                // Control core prepare for experiment
                CommandMessage expCmd = new CommandMessage(CommandType.InitializeRun); // FunctionalCommand.OnInitializeRun
                // The experiment itself goes in CommandParamObjects as an object, not as JSON.
                // InitializeRun is sent only after the cartridge definition was accepted.
                expCmd.CommandParamObjects[ApiConstants.apiKeys[ParamsId.experiment]] = experiment;
                FunctionalCommand.RunActions(expCmd);
            }
            catch (Exception e)
            {
                // Any failure from either command becomes InvalidData, and only the original
                // message text is kept in the new exception's text.
                throw new BranoTroException(SolmetoErrorCodes.InvalidData, "Error setting catridge definition: " + e.Message);
            }

            // Save the experiment data file
            try
            {
                // SaveExperimentFile returns the file path. Its directory becomes the experiment
                // log folder, and the log name is the folder name plus "_Run", so a folder "ExpA"
                // gives "ExpA_Run".
                string path = experiment.SaveExperimentFile(ExperimentProvider);

                Logger.ConfigureExperimentLogging(System.IO.Path.GetDirectoryName(path), $"{experiment.ExperimentFolderName}_Run");
                // CurrentRunPath holds the full saved file path. The start failure cleanup and
                // ExperimentClearCommand reset it to empty.
                SysUtils.SetCurrentUserRegistryString("CurrentRunPath", path);

                // Log the hardware in this experiment
                foreach (DeviceInfo di in SystemConfig.HardwareDeviceInfo)
                {
                    // Each hardware device's info is logged after experiment logging has been
                    // configured.
                    LCLog.Info(di.ToFormatedString());
                }
            }
            catch (Exception e)
            {
                throw new BranoTroException(SolmetoErrorCodes.InvalidData, "Failed to save experiment file: " + e.Message);
            }

            // The protocol runs only after every earlier step succeeded. An exception from it is
            // not wrapped here and reaches ExperimentStartCommand's catch directly.
            ProtocolEngine.RunProtocol(experiment.Protocol);
        }

        /// <summary>
        /// Upon the selected set of channel values from the app, calculate sample line and storage line.
        /// </summary>
        /// <param name="cmd"></param>
        private bool ExperimentSetSplitline(CommandMessage cmd)
        {
            bool ret = false;
            try
            {
                // Every change in this method requires the SplitValue key, including the list and
                // the two flags. Without it nothing is changed and no reply is sent.
                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.SplitValue]))
                {
                    double splitValue = 0;
                    // The invariant culture makes "0.5" parse the same on any locale. A failed
                    // parse only skips the uniform value, and the list and flags are still
                    // processed.
                    if (double.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.SplitValue]], NumberStyles.Any, CultureInfo.InvariantCulture, out splitValue))
                    {
                        // Set the split value for every sample if not null
                        if (InstrumentData.ActiveExperiment != null)
                        {
                            // The one parsed value is copied to every sample in the active
                            // experiment.
                            foreach (ExperimentSampleData sample in InstrumentData.ActiveExperiment.Samples)
                            {
                                sample.SplitValue = splitValue;
                                LCLog.Debug($"Split line value: {splitValue} for channel {sample.Channel} is set");
                            }
                        }
                    }

                    if (cmd.CommandParamObjects.ContainsKey(ApiConstants.apiKeys[ParamsId.SplitValueList]))
                    {
                        // Going through JToken lets the stored object be a JSON array or an
                        // already built list. The list is applied after the uniform value, so it
                        // overwrites it: uniform 0.5 with list [0.3, 0.7] for two samples leaves
                        // 0.3 and 0.7.
                        List<double> splitValues = Newtonsoft.Json.Linq.JToken.FromObject(cmd.CommandParamObjects[ApiConstants.apiKeys[ParamsId.SplitValueList]]).ToObject<List<double>>();

                        // A null list or one whose count differs from the sample count is ignored
                        // entirely. Otherwise values map to samples by index.
                        if (splitValues?.Count == InstrumentData.ActiveExperiment.Samples.Count)
                        {
                            for (int nSampleIdx = 0; nSampleIdx < InstrumentData.ActiveExperiment.Samples.Count; nSampleIdx++)
                            {
                                InstrumentData.ActiveExperiment.Samples[nSampleIdx].SplitValue = splitValues[nSampleIdx];
                                LCLog.Debug($"Split line value: {splitValues[nSampleIdx]} for channel {InstrumentData.ActiveExperiment.Samples[nSampleIdx].Channel} received");
                            }
                        }
                    }
                    if (cmd.CommandParamObjects.ContainsKey(ApiConstants.apiKeys[ParamsId.IndividualSplitLines]))
                    {
                        // The direct cast needs a boxed bool. Any other stored type throws
                        // InvalidCastException, which the catch turns into an error reply.
                        InstrumentData.ActiveExperiment.IndividualSplitLines = (bool)cmd.CommandParamObjects[ApiConstants.apiKeys[ParamsId.IndividualSplitLines]];
                        LCLog.Debug($"Individual split lines flag: {InstrumentData.ActiveExperiment.IndividualSplitLines} received");
                    }
                    if (cmd.CommandParamObjects.ContainsKey(ApiConstants.apiKeys[ParamsId.IndividualSampleCollection]))
                    {
                        InstrumentData.ActiveExperiment.IndividualSampleCollection = (bool)cmd.CommandParamObjects[ApiConstants.apiKeys[ParamsId.IndividualSampleCollection]];
                        LCLog.Debug($"Individual collection flag: {InstrumentData.ActiveExperiment.IndividualSampleCollection} received");
                    }
                }
            }
            catch (Exception e)
            {
                BranoTroException lEx = e as BranoTroException ?? new BranoTroException(SolmetoErrorCodes.InvalidData, e.Message, e);
                // Only failures produce a reply here; the success path sends none.
                SendExceptionCommandReturn(CommandType.EXPERIMENT_SET_SPLITLINE_RETURN, StatusCode.ERROR, lEx);

                LCLog.Error(lEx.SolmetoErrorMessage, lEx);
            }
            return ret;
        }

        private bool ExperimentSetTransferTime(CommandMessage cmd)
        {
            bool ret = false;

            try
            {
                // Both the experiment id and the offload date key must be present. If either is
                // missing nothing is updated, but the OK reply is still sent.
                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.experimentId]) && cmd.CommandParamObjects.ContainsKey(ApiConstants.apiKeys[ParamsId.offloadDate]))
                {
                    // The Guid constructor throws FormatException on a malformed id, which becomes
                    // an InvalidData error reply.
                    Guid experimentId = new Guid(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.experimentId]]);

                    // A null offload date is passed on as null. Any other value is unboxed and
                    // must be a DateTimeOffset, or the cast throws into the catch.
                    if (cmd.CommandParamObjects[ApiConstants.apiKeys[ParamsId.offloadDate]] == null )
                        ExperimentLogControl.UpdateExperimentTransferTime(experimentId, null);
                    else
                        ExperimentLogControl.UpdateExperimentTransferTime(experimentId, (DateTimeOffset)cmd.CommandParamObjects[ApiConstants.apiKeys[ParamsId.offloadDate]]);

                }
                CommandMessage message = new CommandMessage(CommandType.EXPERIMENT_SET_TRANSFER_TIME_RETURN, StatusCode.OK);
                RunCallbackCommand(message);
            }
            catch (Exception ex)
            {
                BranoTroException lEx = ex as BranoTroException ?? new BranoTroException(SolmetoErrorCodes.InvalidData, ex.Message, ex);
                SendExceptionCommandReturn(CommandType.EXPERIMENT_SET_TRANSFER_TIME_RETURN, StatusCode.ERROR, lEx);

                LCLog.Error(lEx.SolmetoErrorMessage, lEx);
            }

            return ret;
        }

        /// <summary>
        /// Clear the active experiment
        /// </summary>
        /// <param name="cmd"></param>
        private bool ExperimentClearCommand(CommandMessage cmd)
        {
            bool ret = false;
            try
            {
                // With no active experiment nothing happens and no reply is sent.
                if (InstrumentData.ActiveExperiment != null)
                {
                    // An experiment cannot be cleared while its protocol runs. The refusal becomes
                    // an EXPERIMENT_CLEAR_EXCEPTON error reply.
                    if (ProtocolEngine.ProtocolRunning)
                    {
                        throw new BranoTroException(SolmetoErrorCodes.InvalidData, "Cannot clear the active experiment since the Protocol is still running");
                    }

                    InstrumentData.ActiveExperiment = null;

                    Logger.ClearExperimentLogging();
                    ProtocolEngine.RunProtocol(null);

                    // ActiveExperiment is null by now, so this takes the Idle branch unless a
                    // control-required state holds. SetInstrumentState may then remap Idle to a
                    // calibration state, and it leaves Error alone.
                    UpdateInstrumentExperimentState();

                    if (InstrumentData.InstrumentState != InstrumentState.Error) // Don't delete active experiment if we are errored
                    {
                        SysUtils.SetCurrentUserRegistryString("CurrentRunPath", string.Empty);
                    }

                    // After the experiment reference is dropped, a full collection is forced and
                    // the call waits for finalizers before replying.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();

                    //Return ok message
                    SendExperimentUpdate(CommandType.EXPERIMENT_STATUS_RETURN);

                }

            }
            catch (Exception ex)
            {
                BranoTroException lcex =
                    ex as BranoTroException ?? new BranoTroException(SolmetoErrorCodes.InvalidData, ex.Message, ex);
                SendExceptionCommandReturn(CommandType.EXPERIMENT_CLEAR_EXCEPTON, StatusCode.ERROR, lcex);
                LCLog.Error(lcex.SolmetoErrorMessage, lcex);
            }

            return ret;
        }

        /// <summary>
        /// Retrieve the status of an experiment
        /// </summary>
        /// <param name="cmd"></param>
        private bool ExperimentStatusCommand(CommandMessage cmd)
        {
            bool ret = false;
            try
            {
                // The reply holds the active experiment's JSON, or an empty string when none is
                // active.
                SendExperimentUpdate(CommandType.EXPERIMENT_STATUS_RETURN);
                ret = true;
            }
            catch (Exception ex)
            {
                BranoTroException lcex =
                    ex as BranoTroException ?? new BranoTroException(SolmetoErrorCodes.InvalidData, ex.Message, ex);
                SendExceptionCommandReturn(CommandType.EXPERIMENT_STATUS_EXCEPTION, StatusCode.ERROR, lcex);
                LCLog.Error(lcex.SolmetoErrorMessage, lcex);
            }
            return ret;
        }

        /// <summary>
        /// Update the instrument state according to the experiment
        /// </summary>
        private void UpdateInstrumentExperimentState()
        {
            // The two control-required states are never overwritten from the experiment's
            // progress.
            if ((InstrumentData.InstrumentState != InstrumentState.CORE_CONTROL_REQUIRED) &&
                (InstrumentData.InstrumentState != InstrumentState.CARTRIDGE_CONTROL_REQUIRED))
            {
                // Checks run in order: error text, then cancellation, then
                // started-but-not-completed, then Idle. For example, with StartedTime set,
                // CompletedTime null and no error or cancellation, the state becomes Running. A
                // completed or never started protocol gives Idle.
                if (InstrumentData.ActiveExperiment?.Protocol != null)
                {
                    if (!string.IsNullOrWhiteSpace(InstrumentData.ActiveExperiment.Protocol.Error))
                    {
                        // The protocol error is passed as the error text. If the instrument is
                        // already Idle, SetInstrumentState returns early and ErrorText is not
                        // updated.
                        SetInstrumentState(InstrumentState.Idle, InstrumentData.ActiveExperiment.Protocol.Error);
                    }
                    else if (InstrumentData.ActiveExperiment.Protocol.CancelledTime != null)
                    {
                        SetInstrumentState(InstrumentState.Idle);
                    }
                    else if (InstrumentData.ActiveExperiment.Protocol.StartedTime != null &&
                             InstrumentData.ActiveExperiment.Protocol.CompletedTime == null)
                    {
                        SetInstrumentState(InstrumentState.Running);
                    }
                    else
                    {
                        SetInstrumentState(InstrumentState.Idle);
                    }
                }
                else
                {
                    SetInstrumentState(InstrumentState.Idle);
                }
            }
        }


        /// <summary>
        /// Sets a new state for InstrumentController
        /// </summary>
        /// <param name="state">New state to set</param>
        /// <param name="errorText">Error text of exception</param>
        private void SetInstrumentState(InstrumentState state, string errorText = null)
        {
            // The requested state is compared before remapping, so a request for Idle while
            // already CONFIG_REQUIRED on an uncalibrated system still goes on. It sets
            // CONFIG_REQUIRED again and resends the update.
            if (InstrumentData.InstrumentState == state )
                return;

            // if we are errored, we won't allow any state changes, this would need to be reset by the app
            if (InstrumentData.InstrumentState == InstrumentState.Error )
                return;

            // On real hardware, Idle becomes CONFIG_REQUIRED when the system is uncalibrated, or
            // RequiresCoreCalibration when MgCore exists and is uncalibrated. Other requested
            // states pass through unchanged.
            if (!_systemConfig.IsSimulated)
            {
                // if system isn't calibrated, we will always move to CONFIG_REQUIRED instead of READY
                if ((state == InstrumentState.Idle) && (!_systemConfig.IsSystemCalibrated))
                {
                    state = InstrumentState.CONFIG_REQUIRED;
                }
                else if (state == InstrumentState.Idle)
                {
                    // A null MgCore makes the comparison null == false, which is false, so Idle is
                    // kept.
                    if (_systemConfig.MgCore?.IsCalibrated == false)
                    {
                        state = InstrumentState.RequiresCoreCalibration;
                    }
                }
            }
            // ErrorText is replaced on every real change, so a call without errorText clears the
            // previous text.
            InstrumentData.ErrorText = errorText;
            InstrumentData.InstrumentState = state;

            // The LED is set before the update message is sent. LED failures are only logged
            // inside SetLEDDisplayState and do not stop the update.
            SetLEDDisplayState(state);

            // Send a instrument state update to the application
            SendInstrumentStateUpdate();
        }
        /// <summary>
        /// Sets a new state for InstrumentController
        /// </summary>
        /// <param name="lcex">Forces system into Errored state</param>
        private void SetInstrumentErrorState(BranoTroException lcex)
        {
            // None of SetInstrumentState's checks run here, so Error is set and broadcast even
            // when the instrument is already in Error.
            InstrumentState state = InstrumentState.Error;
            InstrumentData.ErrorText = lcex.SolmetoErrorDisplayMessage;
            InstrumentData.ErrorDetailedText = lcex.SolmetoErrorMessage;
            // Severity and resolution text come from the exception's SolmetoError data along with
            // the display and detailed messages.
            InstrumentData.ErrorSeverity = lcex.SolmetoError.Severity;
            InstrumentData.ErrorResolutionText = lcex.SolmetoErrorResolution;
            InstrumentData.InstrumentState = state;

            // The LED and state update go out before TEC control is disabled. The null-conditional
            // calls skip the disable when no TEC controller exists.
            SetLEDDisplayState(state);

            // Send a instrument state update to the application
            SendInstrumentStateUpdate();

            // disable TEC if we are on Error
            _TecTemperatureControl?.TecTemperature?.EnableControl(false);
        }

        /// <summary>
        /// Send the BranoTroException information to application with the given command return type.
        /// </summary>
        /// <param name="command">Return command</param>
        /// <param name="code">Status code</param>
        /// <param name="ex">Exception that occurred</param>
        private bool SendExceptionCommandReturn(CommandType command, StatusCode code, BranoTroException ex)
        {
            CommandMessage message = new CommandMessage(command, code);
            // The display message is the error text, and the stack trace is sent as the details.
            message.CommandParams.Add(ApiConstants.apiKeys[ParamsId.InstrumentError], ex.SolmetoErrorDisplayMessage);
            message.CommandParams.Add(ApiConstants.apiKeys[ParamsId.InstrumentErrorDetails], ex.StackTrace);
            // The reply is addressed to CentralPCIpAddress.
            message.TargetIPAddress = CentralPCIpAddress;

            return RunCallbackCommand(message);
        }

        /// <summary>
        /// This overload is chosen when the argument's static type is Exception, and it sends
        /// ex.Message as the error text.
        /// </summary>
        private bool SendExceptionCommandReturn(CommandType command, StatusCode code, Exception ex)
        {
            CommandMessage message = new CommandMessage(command, code);
            message.CommandParams.Add(ApiConstants.apiKeys[ParamsId.InstrumentError], ex.Message);
            message.CommandParams.Add(ApiConstants.apiKeys[ParamsId.InstrumentErrorDetails], ex.StackTrace);
            message.TargetIPAddress = CentralPCIpAddress;

            return RunCallbackCommand(message);
        }

        /// <summary>
        /// Set the instrument led state based on a generic instrument state message
        /// </summary>
        /// <param name="state"></param>
        private void SetLEDDisplayState(InstrumentState state)
        {
            // Without a loaded system config, no LED colour is computed or set.
            if (SystemConfig == null) // Don't try setting LED if no system config is loaded
            {
                return;
            }

            try
            {
                // A missing housing or HousingLx still lets the colour be computed, but nothing is
                // displayed.
                var housingLx = HousingModule?.HousingLx;
                // States with no case here, for example RUNNING, give None.
                LEDColorType ledColor = LEDColorType.None;
                // NOT_INITIALIZED, HOMING, Initializing, RequiresCoreCalibration and
                // CONFIG_REQUIRED all show the Initialization colour. The two control-required
                // states show Amber, Unknown and Error show the Error colour, and Idle shows Idle.
                switch (state)
                {
                    case InstrumentState.NOT_INITIALIZED:
                        ledColor = LEDColorType.Initialization;
                        break;
                    case InstrumentState.CORE_CONTROL_REQUIRED:
                    case InstrumentState.CARTRIDGE_CONTROL_REQUIRED:
                        ledColor = LEDColorType.Amber;
                        break;
                    case InstrumentState.Unknown:
                    case InstrumentState.Error:
                        ledColor = LEDColorType.Error;
                        break;
                    case InstrumentState.Idle:
                        ledColor = LEDColorType.Idle;
                        break;
                    case InstrumentState.HOMING:
                        ledColor = LEDColorType.Initialization;
                        break;
                    case InstrumentState.Initializing:
                    case InstrumentState.RequiresCoreCalibration:
                    case InstrumentState.CONFIG_REQUIRED:
                        ledColor = LEDColorType.Initialization;
                        break;
                }

                if (housingLx != null)
                {
                    housingLx.SetDisplayState(ledColor);
                }
            }
            catch (BranoTroException lcex)
            {
                // LED failures are only logged, so the calling state change still sends its
                // update.
                LCLog.Error(lcex.SolmetoErrorMessage, lcex);
            }
            catch (Exception ex)
            {
                LCLog.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Set the instrument led state based on a protocol operation message
        /// </summary>
        /// <param name="protocolOperation"></param>
        private bool SetLEDDisplayState(ProtocolOperation protocolOperation)
        {
            // Unlike the state overload, this one has no system-config check and no exception
            // handling. It returns false when no housing light exists, and otherwise returns the
            // result of SetDisplayState.
            var housingLx = HousingModule?.HousingLx;
            return housingLx != null && housingLx.SetDisplayState(protocolOperation.DisplayColorType);
        }

        /// <summary>
        /// Send a instrument state update message to the application
        /// </summary>
        public void SendInstrumentStateUpdate()
        {
            CommandMessage message = new CommandMessage(CommandType.INSTRUMENT_STATE_UPDATE, StatusCode.OK);
            // The state is sent as its underlying integer as text. ErrorText may be null after a
            // state change without error text.
            message.CommandParams.Add(ApiConstants.apiKeys[ParamsId.InstrumentState], ((int)InstrumentData.InstrumentState).ToString());
            message.CommandParams.Add(ApiConstants.apiKeys[ParamsId.InstrumentError], InstrumentData.ErrorText);
            RunCallbackCommand(message);
        }

        /// <summary>
        /// Send an experiment update message to the application
        /// </summary>
        /// <param name="type">Command type of the message to send</param>
        private void SendExperimentUpdate(CommandType type)
        {
            CommandMessage message = new CommandMessage(type, StatusCode.OK);

            if (InstrumentData.ActiveExperiment != null)
            {
                message.CommandParams.Add(ApiConstants.apiKeys[ParamsId.experiment], InstrumentData.ActiveExperiment.ToJson());
            }
            else
            {
                // An empty string tells the receiver that no experiment is active.
                message.CommandParams.Add(ApiConstants.apiKeys[ParamsId.experiment], string.Empty);
            }
            RunCallbackCommand(message);
        }

        private void SendExperimentCompleted(CommandType commandType)
        {
            // The state is refreshed from the protocol outcome first, so the state sent below
            // matches it. With no active experiment, the state is still updated but no message is
            // sent.
            UpdateInstrumentExperimentState();
            if (InstrumentData.ActiveExperiment == null)
                return;
            CommandMessage message = new CommandMessage(commandType, StatusCode.OK);
            // The message carries the refreshed state's integer value and the active experiment's
            // JSON.
            message.CommandParams.Add(ApiConstants.apiKeys[ParamsId.InstrumentState], ((int)InstrumentData.InstrumentState).ToString());
            message.CommandParams.Add(ApiConstants.apiKeys[ParamsId.experiment], InstrumentData.ActiveExperiment.ToJson());
            RunCallbackCommand(message);
        }
    }
}
