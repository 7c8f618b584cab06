/*
 * Handles protocol-control commands that arrive as CommandMessage objects. Each handler reads
 * optional parameters by API key, applies them to ProtocolEngine or to the active experiment's
 * samples, and answers through RunCallbackCommand with the matching *Return command type. Handlers
 * return true once that reply is sent, even when the reply carries a failure status. Exceptions
 * are turned into a BranoTroException, sent back with SendExceptionCommandReturn and logged, and
 * the handler returns false. The rest of the file enumerates COM ports through WMI and loads,
 * writes and backs up the system configuration JSON files, where the public UpdateAndWriteConfig
 * serializes the config and passes the text to the private overload.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using System.Management;
using System.Globalization;

using log4net;

using BrineTo.DataModel;
using BranoTro.Common;

using BranoTro.ExceptionHandler;
using BranoTro.Common.OS;
using BranoTro.InsProtocol;
using BranoTro.MessagingInterfaces;

using BranoTro.Experiment;
using BranoTro.XYZStage;

namespace BranoTro.InsControl
{
    //The instrument control layer should be a bluck box. Clients can know nothing about the PMTs, motors, etc., 
    //and the changes of PMTs or motors should not require changes on clients
    public partial class InstrumentControl : IInstrumentControl
    {
        /// <summary>
        /// Cancels the running protocol only when the ProtocolGuid parameter matches
        /// ProtocolEngine.ActiveProtocol. Without the key the reply carries FailedProcessing. With
        /// no active protocol or a different GUID it carries FailedNonexistRecord. Only a match
        /// gives OK. A true return means the reply went out, not that anything was cancelled.
        /// </summary>
        private bool ProtocolCancelCommand(CommandMessage cmd)
        {
            bool ret = false;
            StatusCode statusCode = StatusCode.FailedProcessing;
            try
            {
                Guid protocolGuid = Guid.Empty;

                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.ProtocolGuid]))
                {
                    // new Guid(string) throws on malformed text, so a bad GUID goes to the catch
                    // block instead of producing a status code.
                    protocolGuid = new Guid(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.ProtocolGuid]]);

                    // The null check comes first so that no GUID is read from a missing protocol;
                    // with no protocol running, the request is treated as a nonexistent record.
                    if (ProtocolEngine.ActiveProtocol != null && protocolGuid == ProtocolEngine.ActiveProtocol.GUID)
                    {
                        ProtocolEngine.ApplyCancelCommand();
                        statusCode = StatusCode.OK;
                    }
                    else
                    {
                        statusCode = StatusCode.FailedNonexistRecord;
                    }
                }

                // The reply is sent on every path through the try block, including the missing-key
                // case, so the client always gets a ProtocolCancelReturn.
                CommandMessage cb_cmd = new CommandMessage(CommandType.ProtocolCancelReturn, statusCode);
                RunCallbackCommand(cb_cmd);

                ret = true;
            }
            catch (Exception exp)
            {
                // Engine errors that are already BranoTroException keep their own code. Any other
                // error is wrapped as an ack error. Either way the caller gets a return message,
                // and false tells the dispatcher that handling failed.
                BranoTroException lexiexp = exp as BranoTroException;
                if (lexiexp == null)
                {
                    lexiexp = new BranoTroException(SolmetoErrorCodes.ErrorInAckCommand, exp.Message, exp);
                }

                this.SendExceptionCommandReturn(CommandType.ProtocolCancelReturn, StatusCode.FailedProcessing, lexiexp);
                LCLog.Error(lexiexp.SolmetoErrorMessage, lexiexp); //log exception and don't throw it out again
            }

            return ret;
        }

        /// <summary>
        /// Resets the step named by the StepGuid parameter; note that the reply type is
        /// OperationResetReturn, not a protocol-level type. Without the key the engine is not
        /// called and the reply carries FailedProcessing.
        /// </summary>
        private bool ProtocolResetCommand(CommandMessage cmd)
        {
            bool ret = false;
            StatusCode statusCode = StatusCode.FailedProcessing;
            try
            {
                Guid opGuid = Guid.Empty;

                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.StepGuid]))
                {
                    opGuid = new Guid(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.StepGuid]]);
                    ProtocolEngine.ApplyStepResetCommand(opGuid);
                    statusCode = StatusCode.OK;
                }

                CommandMessage cb_cmd = new CommandMessage(CommandType.OperationResetReturn, statusCode);
                RunCallbackCommand(cb_cmd);

                ret = true;
            }
            catch (Exception exp)
            {
                // Errors are wrapped the same way as in ProtocolCancelCommand, but the failure
                // reply uses OperationResetReturn so the client can pair it with its request.
                BranoTroException lexiexp = exp as BranoTroException;
                if (lexiexp == null)
                {
                    lexiexp = new BranoTroException(SolmetoErrorCodes.ErrorInAckCommand, exp.Message, exp);
                }

                this.SendExceptionCommandReturn(CommandType.OperationResetReturn, StatusCode.FailedProcessing, lexiexp);
                LCLog.Error(lexiexp.SolmetoErrorMessage, lexiexp); //log exception and don't throw it out again
            }

            return ret;
        }

        /// <summary>
        /// Steps the protocol back to the operation named by OperationGuid through
        /// ApplyOperationBackCommand; a missing key skips the engine call and replies with
        /// FailedProcessing.
        /// </summary>
        private bool ProtocolBackCommand(CommandMessage cmd)
        {
            bool ret = false;
            StatusCode statusCode = StatusCode.FailedProcessing;
            try
            {
                Guid opGuid = Guid.Empty;

                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.OperationGuid]))
                {
                    opGuid = new Guid(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.OperationGuid]]);
                    ProtocolEngine.ApplyOperationBackCommand(opGuid);
                    statusCode = StatusCode.OK;
                }

                CommandMessage cb_cmd = new CommandMessage(CommandType.OperationBackReturn, statusCode);
                RunCallbackCommand(cb_cmd);

                ret = true;
            }
            catch (Exception exp)
            {
                BranoTroException lexiexp = exp as BranoTroException;
                if (lexiexp == null)
                {
                    lexiexp = new BranoTroException(SolmetoErrorCodes.ErrorInAckCommand, exp.Message, exp);
                }

                this.SendExceptionCommandReturn(CommandType.OperationBackReturn, StatusCode.FailedProcessing, lexiexp);
                LCLog.Error(lexiexp.SolmetoErrorMessage, lexiexp); //log exception and don't throw it out again
            }

            return ret;
        }

        /// <summary>
        /// Jumps to the operation named by OperationGuid. The optional GotoNext parameter is passed
        /// along with it to ApplyOperationGotoCommand.
        /// </summary>
        private bool ProtocolGotoCommand(CommandMessage cmd)
        {
            bool ret = false;
            StatusCode statusCode = StatusCode.FailedProcessing;
            try
            {
                Guid opGuid = Guid.Empty;

                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.OperationGuid]))
                {
                    opGuid = new Guid(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.OperationGuid]]);


                    // Defaults to true, so a command without GotoNext behaves as if "TRUE" had
                    // been sent.
                    bool gotoNext = true;
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.GotoNext]))
                    {
                        // The match ignores case, so "true" and "True" give true; "1", "yes" or a
                        // null value give false, because the null-conditional call yields null,
                        // which is not equal to "TRUE".
                        gotoNext = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.GotoNext]]?.ToUpper() == "TRUE";
                    }

                    ProtocolEngine.ApplyOperationGotoCommand(opGuid, gotoNext);
                    statusCode = StatusCode.OK;
                }

                CommandMessage cb_cmd = new CommandMessage(CommandType.OperationGotoReturn, statusCode);
                RunCallbackCommand(cb_cmd);

                ret = true;
            }
            catch (Exception exp)
            {
                BranoTroException lexiexp = exp as BranoTroException;
                if (lexiexp == null)
                {
                    lexiexp = new BranoTroException(SolmetoErrorCodes.ErrorInAckCommand, exp.Message, exp);
                }

                this.SendExceptionCommandReturn(CommandType.OperationGotoReturn, StatusCode.FailedProcessing, lexiexp);
                LCLog.Error(lexiexp.SolmetoErrorMessage, lexiexp); //log exception and don't throw it out again
            }

            return ret;
        }

        /// <summary>
        /// Stores split-line parameters on the active experiment, then advances the protocol. The
        /// steps run in a set order: the single value goes to every sample, then the per-sample
        /// list, then the two flags, then the engine call. When both a value and a list are sent,
        /// the list wins, e.g. value "12.5" and list [10, 11] for two samples leave them at 10 and
        /// 11.
        /// </summary>
        private bool ProtocolNextCommand(CommandMessage cmd)
        {
            bool ret = false;
            StatusCode statusCode = StatusCode.FailedProcessing;
            try
            {
                Guid opGuid = Guid.Empty;

                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.TllinePosition]))
                {
                    double tlp = 0.0;
                    var tlpStr = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.TllinePosition]];
                    // InvariantCulture with NumberStyles.Any reads "." as the decimal point and
                    // "," as a group separator, so "1,234.5" becomes 1234.5. A failed parse leaves
                    // every sample unchanged and raises no error.
                    var pres = double.TryParse(tlpStr, NumberStyles.Any, CultureInfo.InvariantCulture, out tlp);
                    if (pres && InstrumentData.ActiveExperiment != null)
                    {
                        foreach (var sample in InstrumentData.ActiveExperiment.Samples)
                        {
                            sample.SplitValue = tlp;
                            LCLog.Debug($"Split line value: {tlp} for channel {sample.Channel} received");
                        }
                    }
                }

                if (cmd.CommandParamObjects.ContainsKey(ApiConstants.apiKeys[ParamsId.TllinePositionList]))
                {
                    // JToken.FromObject converts whatever object the message carries into a
                    // List<double>; a value that can't be converted throws and is handled by the
                    // catch block.
                    List<double> tlplist = Newtonsoft.Json.Linq.JToken.FromObject(cmd.CommandParamObjects[ApiConstants.apiKeys[ParamsId.TllinePositionList]]).ToObject<List<double>>();
                    // The list is applied only when its length equals the sample count, and entry
                    // i goes to Samples[i]. For example, three values for four samples change
                    // nothing, and a null list is skipped as well.
                    if (tlplist?.Count == InstrumentData.ActiveExperiment.Samples.Count)
                    {
                        for (int ts_index = 0; ts_index < InstrumentData.ActiveExperiment.Samples.Count; ts_index++)
                        { 
                            InstrumentData.ActiveExperiment.Samples[ts_index].SplitValue = tlplist[ts_index];
                            LCLog.Debug($"Split line value: {tlplist[ts_index]} for channel {InstrumentData.ActiveExperiment.Samples[ts_index].Channel} received");
                        }
                    }
                }

                if (cmd.CommandParamObjects.ContainsKey(ApiConstants.apiKeys[ParamsId.TllinePositionIndividualFlag]))
                {
                    // The direct cast needs a boxed bool in the message; any other object type
                    // throws InvalidCastException and the command fails as a whole.
                    InstrumentData.ActiveExperiment.IndividualSplitLines = (bool)cmd.CommandParamObjects[ApiConstants.apiKeys[ParamsId.TllinePositionIndividualFlag]];
                    LCLog.Debug($"Individual split lines flag: {InstrumentData.ActiveExperiment.IndividualSplitLines} received");
                }

                if (cmd.CommandParamObjects.ContainsKey(ApiConstants.apiKeys[ParamsId.TllinePositionIndividualCollectionFlag]))
                {
                    InstrumentData.ActiveExperiment.IndividualSampleCollection = (bool)cmd.CommandParamObjects[ApiConstants.apiKeys[ParamsId.TllinePositionIndividualCollectionFlag]];
                    LCLog.Debug($"Individual sample collection: {InstrumentData.ActiveExperiment.IndividualSampleCollection} received");
                }

                // The parameters above are stored before the engine is asked to advance, so they
                // are already on the experiment when ApplyOperationNextCommand runs. If parsing
                // throws, the engine call is skipped.
                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.OperationGuid]))
                {
                    opGuid = new Guid(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.OperationGuid]]);


                    bool gotoNext = true;
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.GotoNext]))
                    {
                        gotoNext = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.GotoNext]]?.ToUpper() == "TRUE";
                    }

                    ProtocolEngine.ApplyOperationNextCommand(opGuid, gotoNext);
                    statusCode = StatusCode.OK;
                }

                CommandMessage cb_cmd = new CommandMessage(CommandType.OperationNextReturn, statusCode);
                RunCallbackCommand(cb_cmd);

                ret = true;
            }
            catch (Exception exp)
            {
                BranoTroException lexiexp = exp as BranoTroException;
                if (lexiexp == null)
                {
                    lexiexp = new BranoTroException(SolmetoErrorCodes.ErrorInAckCommand, exp.Message, exp);
                }

                this.SendExceptionCommandReturn(CommandType.OperationNextReturn, StatusCode.FailedProcessing, lexiexp);
                LCLog.Error(lexiexp.SolmetoErrorMessage, lexiexp); //log exception and don't throw it out again
            }

            return ret;
        }

        /// <summary>
        /// Applies the same split-line parameters as ProtocolNextCommand without moving the
        /// protocol. It also tracks whether any stored value changed, so the experiment file is
        /// saved only when needed.
        /// </summary>
        private bool ProtocolTransmitParameter(CommandMessage cmd)
        {
            bool ret = false;
            StatusCode statusCode = StatusCode.FailedProcessing;
            try
            {
                bool update_experiment = false;

                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.TllinePosition]))
                {
                    double tlp = 0.0;
                    var tlpStr = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.TllinePosition]];
                    var pres = double.TryParse(tlpStr, NumberStyles.Any, CultureInfo.InvariantCulture, out tlp);
                    if (pres && InstrumentData.ActiveExperiment != null)
                    {
                        foreach (var s in InstrumentData.ActiveExperiment.Samples)
                        {
                            // The |= keeps update_experiment true once any sample differs, and the
                            // comparison is exact. For example, samples at 5.0 and 5.0 receiving
                            // 5.0 leave it false, and no save is started.
                            update_experiment |= s.SplitValue != tlp;
                            s.SplitValue = tlp;
                            LCLog.Debug($"Split line value: {tlp} for channel {s.Channel} received");
                        }
                    }
                }

                if (cmd.CommandParamObjects.ContainsKey(ApiConstants.apiKeys[ParamsId.TllinePositionList]))
                {
                    List<double> tlplist = Newtonsoft.Json.Linq.JToken.FromObject(cmd.CommandParamObjects[ApiConstants.apiKeys[ParamsId.TllinePositionList]]).ToObject<List<double>>();
                    if (tlplist?.Count == InstrumentData.ActiveExperiment.Samples.Count)
                    {
                        for (int ts_index = 0; ts_index < InstrumentData.ActiveExperiment.Samples.Count; ts_index++)
                        { 
                            // The change is tested before the new value is written; after the
                            // assignment the two values would always be equal.
                            update_experiment |= InstrumentData.ActiveExperiment.Samples[ts_index].SplitValue != tlplist[ts_index];
                            InstrumentData.ActiveExperiment.Samples[ts_index].SplitValue = tlplist[ts_index];
                            LCLog.Debug($"Split line value: {tlplist[ts_index]} for channel {InstrumentData.ActiveExperiment.Samples[ts_index].Channel} received");
                        }
                    }
                }

                if (cmd.CommandParamObjects.ContainsKey(ApiConstants.apiKeys[ParamsId.TllinePositionIndividualFlag]))
                {
                    // The old flag is kept so that sending the same value again does not trigger a
                    // save.
                    bool old_value = InstrumentData.ActiveExperiment.IndividualSplitLines;
                    InstrumentData.ActiveExperiment.IndividualSplitLines = (bool)cmd.CommandParamObjects[ApiConstants.apiKeys[ParamsId.TllinePositionIndividualFlag]];
                    LCLog.Debug($"Individual split lines value: {InstrumentData.ActiveExperiment.IndividualSplitLines} received");
                    update_experiment |= old_value != InstrumentData.ActiveExperiment.IndividualSplitLines;
                }

                if (cmd.CommandParamObjects.ContainsKey(ApiConstants.apiKeys[ParamsId.TllinePositionIndividualCollectionFlag]))
                {
                    bool old_value = InstrumentData.ActiveExperiment.IndividualSampleCollection;
                    InstrumentData.ActiveExperiment.IndividualSampleCollection = (bool)cmd.CommandParamObjects[ApiConstants.apiKeys[ParamsId.TllinePositionIndividualCollectionFlag]];
                    LCLog.Debug($"Individual collection flag: {InstrumentData.ActiveExperiment.IndividualSampleCollection} received");
                    update_experiment |= old_value != InstrumentData.ActiveExperiment.IndividualSampleCollection;
                }

                // All parameters were applied, so the reply is sent with the OK status.
                statusCode = StatusCode.OK;
                // The reply goes out before the save starts, so the client does not wait for the
                // file write.
                CommandMessage cb_cmd = new CommandMessage(CommandType.ProtocolTransmitParameterReturn, statusCode);
                RunCallbackCommand(cb_cmd);

                //save the experiment asynchronous
                if (update_experiment)
                {
                    // Task.Run does not wait for the save. An exception inside SaveExperimentFile
                    // does not reach this catch block, and the client has already received OK.
                    Task.Run(() => InstrumentData.ActiveExperiment.SaveExperimentFile(this.ExperimentProvider));
                }

                ret = true;
            }
            catch (Exception exp)
            {
                BranoTroException lexiexp = exp as BranoTroException;
                if (lexiexp == null)
                {
                    lexiexp = new BranoTroException(SolmetoErrorCodes.ErrorInAckCommand, exp.Message, exp);
                }

                this.SendExceptionCommandReturn(CommandType.ProtocolTransmitParameterReturn, StatusCode.FailedProcessing, lexiexp);
                LCLog.Error(lexiexp.SolmetoErrorMessage, lexiexp); //log exception and don't throw it out again
            }

            return ret;
        }

        /// <summary>
        /// Takes a JSON ExperimentData from the ExperimentData parameter and copies only SplitValue
        /// into the active experiment's samples. Samples are paired by Channel, not by position.
        /// </summary>
        private bool ExperimentUpdateCommand(CommandMessage cmd)
        {
            bool ret = false;
            StatusCode statusCode = StatusCode.FailedProcessing;

            try
            {
                // get the param
                statusCode = StatusCode.OK;

                // The dictionary indexer throws when the key is missing. That error, like an empty
                // or whitespace string, ends in the catch block with ExperimentDataNotProvided.
                var expDataStr = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.ExperimentData]];

                if(string.IsNullOrWhiteSpace(expDataStr))
                {
                    throw new BranoTroException(SolmetoErrorCodes.ExperimentDataNotProvided, "Experiment data not provided", null); 
                }

                // A sample of the active experiment with no matching channel keeps its value.
                // Extra samples in the incoming data are ignored, and if two share a channel the
                // first one wins.
                var tgExp = Serialization.FromJson<ExperimentData>(expDataStr);
                if(InstrumentData.ActiveExperiment != null && tgExp != null)
                {
                    foreach(var sample in InstrumentData.ActiveExperiment.Samples) 
                    {
                        var tgSample = tgExp.Samples.FirstOrDefault(x=>x.Channel == sample.Channel);
                        if(tgSample != null )
                        { //update the split lines only
                            sample.SplitValue = tgSample.SplitValue;
                        }
                    }

                    //temperature and protocol shouldn't be updated
                }



                // statusCode was set to OK at the top, so the reply is OK even when there is no
                // active experiment or the JSON gives null and nothing was changed.
                RunCallbackCommand(new CommandMessage(CommandType.ExperimentUpdateReturn, statusCode));
                ret = true;
            }
            catch (Exception exp)
            {
                var solmetoExp = exp as BranoTroException;
                if (solmetoExp == null)
                {
                    // Unlike the protocol handlers, which use ErrorInAckCommand, other exceptions
                    // here are reported as ExperimentDataNotProvided.
                    solmetoExp = new BranoTroException(SolmetoErrorCodes.ExperimentDataNotProvided, exp.Message, exp);
                }

                this.SendExceptionCommandReturn(CommandType.ExperimentUpdateReturn, StatusCode.FailedProcessing, solmetoExp);
                LCLog.Error(solmetoExp.SolmetoErrorMessage, solmetoExp); //log exception and don't throw it out again
            }
            return ret;
        }

        //Update the commport list with current available ports
        private string[] SetupCOMPort()
        {
            // Builds port names from the Name property of every Win32_PnPEntity device that
            // contains "COM" followed by digits, e.g. "USB Serial Port (COM12)" gives "COM12". The
            // match is case-sensitive, so "Com" is not picked up.
            List<String> comports = new List<String>();

            ManagementClass pmc = new ManagementClass("Win32_PnPEntity");

            // Each device has its own try block, so one entry that fails is logged and the scan
            // continues with the next device.
            foreach (ManagementObject mo in pmc.GetInstances())
            {
                try
                {
                    object obj = mo.GetPropertyValue("Name");
                    if (obj != null)
                    {
                        string portName = obj.ToString();
                        if (portName.Contains("COM"))
                        {
                            StringBuilder sbComPortNumber = new StringBuilder(5);
                            // Only the first "COM" in the name is used, and digits are read from
                            // the position three characters after it.
                            int iCOMPos = portName.IndexOf("COM");
                            if (iCOMPos >= 0)
                            {
                                LCLog.Debug("Found: " + portName);

                                // Digit collection stops at the first non-digit, so "COM3)" gives
                                // "3".
                                for (int i = 3; i < 99; i++)
                                {
                                    if (!Char.IsNumber(portName[iCOMPos + i])) { break; }
                                    sbComPortNumber.Append((portName[iCOMPos + i]));
                                }

                                // A name with "COM" but no digits after it, such as "COMx", adds
                                // nothing.
                                if (sbComPortNumber.ToString() != string.Empty)
                                {
                                    comports.Add("COM" + sbComPortNumber.ToString());
                                }
                            }
                        }
                    }
                }
                catch (Exception exp)
                {
                    LCLog.Error("SetupCOMPort error: " + exp.Message, exp);
                }
            }

            // Ports appear in WMI enumeration order, and duplicates are kept.
            return comports.ToArray();
        }

        /// <summary>
        /// Returns the running configuration when its file exists, after bringing it up to date
        /// with UpdateUserConfig. Otherwise it builds an in-memory default config without writing
        /// it to disk. Unlike the command handlers, it rethrows every failure as
        /// SystemConfigLoadingError, including a file that deserializes to null.
        /// </summary>
        public SystemConfig ReadConfig()
        {
            LCLog.Debug($"Reading system Config from running or default");

            SystemConfig currentSysConfig = null;
            try
            {
                //load runningconfig or default config
                var fp = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.ConfigRoot, _runningConfigFilename);

                if (File.Exists(fp))
                {
                    currentSysConfig = Serialization.FromJsonFile<SystemConfig>(fp);
                    if (currentSysConfig == null)
                    {
                        throw new Exception($"Invalid user system configuration file.");
                    }

                    //updateuser configure to the lastest structure
                    UpdateUserConfig(currentSysConfig);

                    LCLog.Debug($"Custom System Config is used.");
                }
                else
                {
                    // The default is only built here; SaveDefaultConfig is what writes defaults to
                    // disk.
                    currentSysConfig = new SystemConfig();
                    currentSysConfig.InitWithDefault();
                    LCLog.Debug($"Default System Config is used.");
                }

            }
            catch (Exception exp)
            {
                throw new BranoTroException(SolmetoErrorCodes.SystemConfigLoadingError, exp.Message, exp);
            }

            return currentSysConfig;
        }

        //Serilize the SystemConfig parameter and save it to hard drive, and update the current configuration
        public bool UpdateAndWriteConfig(SystemConfig config, bool backup_config, string backup_reason, bool updateCalibration = true)
        {
            // Round-tripping through JSON means the private overload parses its own new
            // SystemConfig instance rather than working with the caller's object.
            string strConfig = BranoTro.Common.Serialization.ToJson(config);
            return UpdateAndWriteConfig(strConfig, backup_config, backup_reason, updateCalibration);
        }


        /// <summary>
        /// Writes a freshly initialized default config to the default-config folder and replaces
        /// any file already there. Errors are only logged, so callers get no sign that the write
        /// failed.
        /// </summary>
        public void SaveDefaultConfig()
        {
            try
            {
                var c = new SystemConfig();
                c.InitWithDefault();

                var text = BranoTro.Common.Serialization.ToJson(c);

                var fp = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.DefaultConfigRoot, _defaultConfigFilename);

                File.WriteAllText(fp, text);

            }
            catch (Exception exp)
            {
                LCLog.Error($"Save Default System Config.  File: {_defaultConfigFilename}. Error: {exp.Message}", exp);
            }
        }

        /// <summary>
        /// Merges the parsed config into _systemConfig through UpdateSystemComponentCalibration and
        /// writes _systemConfig, not the parsed object, to the running config file. Text that
        /// parses to null returns false and writes nothing, and any exception is logged and returns
        /// false.
        /// </summary>
        private bool UpdateAndWriteConfig(string strConfig, bool backup_config, string backup_reason, bool update_calibration = true)
        {
            bool ret = false;
            string runningCfgFileName = "";

            try
            {
                SystemConfig newSysConfig = BranoTro.Common.Serialization.FromJson<SystemConfig>(strConfig);

                if (newSysConfig != null)
                {
                    // The merge must come before the calibration check below, which reads
                    // IsSystemCalibrated from the merged _systemConfig.
                    _systemConfig.UpdateSystemComponentCalibration(newSysConfig);

                    //update the instrument origin if the system is calibrated and when needed 
                    if (_systemConfig.IsSystemCalibrated && update_calibration)
                    {
                        //updatethe instrument origin due to calibration
                        _MimeliaMotorControl.XYZStage.InstrumentOrigin = _systemConfig.XYZStage.InstrumentOrigin;
                        // The stage origin is taken from the merged _systemConfig, while the pixel
                        // resolution comes straight from the incoming config. Both are pushed to
                        // hardware only when calibrated and update_calibration is true.
                        _imagingModule.ImageLx.UpdatePixelResolution(newSysConfig.PeriscopeReticleConfig.PixelResolution);
                    }
                    

                    runningCfgFileName = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.ConfigRoot, _runningConfigFilename);

                    // The running file always gets the merged state. A later ReadConfig loads this
                    // file instead of the defaults.
                    BranoTro.Common.Serialization.ToJsonFile(runningCfgFileName, _systemConfig); //overwrite the current system config file
                    LCLog.Debug($"System Config is updated");

                    //backup the configure only when it's calibrated
                    if (_systemConfig.IsSystemCalibrated && backup_config)
                    {
                        // A backup is written only when both the calibrated state and
                        // backup_config hold, and its file name is derived from backup_reason. If
                        // this write throws, the running file has already been replaced, yet the
                        // method returns false.
                        BranoTro.Common.Serialization.ToJsonFile(GetBackupConfigFileName(backup_reason), _systemConfig);
                        LCLog.Debug($"A backup of System Config because of {backup_reason}");
                    }
                    // ret becomes true only after both writes that apply have finished.
                    ret = true;

                }
            }
            catch (Exception exp)
            {
                // runningCfgFileName is still empty in this message when the failure happens
                // before the path is resolved, for example during parsing or the merge.
                LCLog.Error($"Writing syste, Config file to {runningCfgFileName} error: {exp.Message}", exp);
            }

            return ret;
        }

    }

}
