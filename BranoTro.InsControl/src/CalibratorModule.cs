/*
 * Routes calibration commands, each arriving as a CommandMessage, to private handlers that call
 * one ICalibratorLx instance and build the reply message. CreateDelegates fills the inherited
 * command and query dictionaries, and the constructor calls it once the calibrator exists and has
 * the system configuration. Longer jobs (the EMC workflow, functional tests and temperature ramps)
 * return a start reply at once, and a background task later sends a completion message through
 * ProcessResult. Images, fiducials, magnet notches and cartridge positions are pushed the same way
 * as separate messages before the handler's own reply. Core calibration in protocol mode spans two
 * commands: core detection keeps validated fiducials in a field, and magnet detection consumes
 * them to save the calibration and then clears the field.
 */
using BranoTro.Common;
using BranoTro.DerivedDevices;
using BranoTro.ExceptionHandler;
using BranoTro.ImageProcessing;
using BranoTro.SolmetoCamera;
using BranoTro.MessagingInterfaces;
using BrineTo.DataModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BranoTro.InsControl
{
    /// <summary>
    /// Handlers are private and are reached only through the dictionaries filled in
    /// CreateDelegates. Every message sent outside a handler's return value goes through
    /// ProcessResult, including notifications raised from background tasks.
    /// </summary>
    public class CalibratorModule : BrineTo.DataModel.BaseCommandProcessor
    {
        /// <summary>
        /// Cancellation source of the most recent temperature ramp. RampingTemp replaces it on
        /// every call and OnCalStopTECControl cancels it. It is cleared and disposed only when a
        /// ramp ends by cancellation, so after a normal finish it still holds the old source.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Set when a TEC start command parses a mode, and passed to StartEMCWorkflow. Until a TEC
        /// start has run, it holds the enum's default value.
        /// </summary>
        private TecEMCMode _tecMode;

        /// <summary>
        /// Threshold passed to StartEMCWorkflow. It starts at 0.5 and is replaced whenever a TEC
        /// start command carries a threshold. RampingTemp does not read this field; it parses its
        /// own copy from the command.
        /// </summary>
        private float _tempThreshold = 0.5f;

        /// <summary>
        /// Core fiducials that passed validation in a protocol-mode core detection. Magnet
        /// detection passes them to the calibrator and then sets the field back to null. Core
        /// detection also clears it first, so a failed detection leaves nothing stale for the
        /// magnet step.
        /// </summary>
        private List<DetectedFiducial> _detectedCoreFiducialsForCoreCalibrationProtocol;
        /// <summary>
        /// Assigned only in the constructor. Every handler delegates motion, imaging and detection
        /// work to this instance.
        /// </summary>
        private ICalibratorLx _calibratorLx;

        /// <summary>
        /// Returns the same instance the handlers use.
        /// </summary>
        public ICalibratorLx CalibratorLx
        {
            get { return _calibratorLx; }
        }

        #region Socket Messages

        public delegate void IMAGELIST_RETURN_HANDLER(List<LxImage> imagelist);
        /// <summary>
        /// Receives single images from protocol-mode core and magnet detection, which are not sent
        /// over the socket. Core detection skips the call when this is unassigned or the image is
        /// null; magnet detection checks only that this is assigned.
        /// </summary>
        public IMAGELIST_RETURN_HANDLER OnReturnImageList;

        /// <summary>
        /// The calibrator receives this module and the controller, then the system configuration,
        /// and only after that are the handlers registered.
        /// </summary>
        public CalibratorModule(IInstrumentControl theCtl, InstrumentData instrumentData) : base("Calibrator Module", theCtl, instrumentData)
        {
            _calibratorLx = new CalibratorLx(this, theCtl);
            _calibratorLx.SetModuleData(theCtl.SystemConfig);
            CreateDelegates();
        }

        /// <summary>
        /// Pushes a door-monitor notification outside any command reply. The number is sent as text
        /// under the cycle-or-length key, with SUCCESS status.
        /// </summary>
        public void SendMonitoringChangeResult(int number)
        {
            var result = new CommandMessage(CommandType.INS_CAL_DOOR_MONITOR_NOTIFY) { CommandStatusCode = StatusCode.SUCCESS };
            result.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PARAM_CYCLE_OR_LENGTH], number.ToString());
            ProcessResult(result);
        }

        /// <summary>
        /// Same shape as the door-monitor notification, but sent under the test-cycle notify
        /// command id.
        /// </summary>
        public void SendTestCycleChangeResult(int number)
        {
            var result = new CommandMessage(CommandType.INS_CAL_CYCLE_NOTIFY) { CommandStatusCode = StatusCode.SUCCESS };
            result.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PARAM_CYCLE_OR_LENGTH], number.ToString());
            ProcessResult(result);
        }

        /// <summary>
        /// Commands go to command_dictionary. The core-operation-complete poll is the only entry
        /// placed in query_dictionary, and its handler answers with a boolean query value.
        /// </summary>
        public override void CreateDelegates()
        {
            command_dictionary.Add((Int32)CommandType.INS_CAL_INIT, OnCalSystemInitialize);
            command_dictionary.Add((Int32)CommandType.INS_CAL_HOME, OnCalSystemHome);

            command_dictionary.Add((Int32)CommandType.INS_CAL_AUTO_FOCUS_START, OnCalSystemAutoFocus);
            command_dictionary.Add((Int32)CommandType.INS_CAL_AUTO_FOCUS_SCORES_START, OnCalSystemAutoFocusScores);
            command_dictionary.Add((Int32)CommandType.INS_CAL_AUTO_FOCUS_TEST_START, OnCalSystemFocusTest);

            command_dictionary.Add((Int32)CommandType.INS_CAL_AUTO_FIDUCIAL_DETECTION_START, OnCalAutoFiducialDetection);
            command_dictionary.Add((Int32)CommandType.INS_CAL_AUTO_CORE_DETECTION_START, OnCalAutoCoreDetection);

            command_dictionary.Add((Int32)CommandType.INS_CAL_AUTO_MAGNET_DETECTION_START, OnCalAutoMagentDetection);
            command_dictionary.Add((Int32)CommandType.INS_CAL_AUTO_MAGNET_CARTRIDGE_DETECTION_START, OnCalAutoMagentCartridgeDetection);

            command_dictionary.Add((Int32)CommandType.INS_CAL_AUTO_UNIFORMITY_START, OnCalCalculateUniformity);
            command_dictionary.Add((Int32)CommandType.INS_CAL_SAVE_FLAT_FIELD_CORRECTION, OnCalSaveFlatField);
            command_dictionary.Add((Int32)CommandType.INS_CAL_AUTO_PARAMETER_CALIBRATION, OnCalAutoParameters);
            command_dictionary.Add((Int32)CommandType.CalibrationSystemDetermineFocusImagingCenter, OnCalDetermineFocusImagingCenter);
            command_dictionary.Add((Int32)CommandType.INS_CAL_MAGNET_CHECK_START, OnCalMagentCheck);
            command_dictionary.Add((int)CommandType.INS_CAL_AUTO_FIDUCIAL_JIG_DETECTION_START, OnCalAutoFiducialJigDetection);
            command_dictionary.Add((int)CommandType.INS_CAL_CALCULATE_BACKGROUND_CALIBRATION_START, OnCalCalculateBackgroundUniformity);

            query_dictionary.Add((int)CommandType.INS_CAL_CHECK_CORE_OPERATION_COMPLETE, OnCalCheckCoreOperationComplete);

            // The EMC, TEC, functional-test and door-monitor handlers go into the same command
            // dictionary, from a separate method.
            AddEmcTestDelegates();
        }

        private void AddEmcTestDelegates()
        {
            command_dictionary.Add((Int32)CommandType.INS_CAL_EMC_TEST_START, OnCalStartEMCWorkflow);

            command_dictionary.Add((Int32)CommandType.INS_CAL_TEC_START, OnCalStartTECControl);
            command_dictionary.Add((Int32)CommandType.INS_CAL_TEC_STOP, OnCalStopTECControl);

            command_dictionary.Add((Int32)CommandType.INS_CAL_TEST_START, OnCalTest);

            command_dictionary.Add((Int32)CommandType.INS_CAL_DOOR_MONITOR_START, OnCalMonitorStart);
            command_dictionary.Add((Int32)CommandType.INS_CAL_DOOR_MONITOR_STOP, OnCalMonitorStop);
        }

        /// <summary>
        /// Any exception from the calibrator is logged and turns into a FAIL reply instead of
        /// propagating.
        /// </summary>
        private CommandMessage OnCalMonitorStart(CommandMessage cmd)
        {
            var result = false;
            try
            {
                InstrumentData.LocalCmdText += "OnCalMonitorStart start...\n";
                result = _calibratorLx.StartMonitor();
            }
            catch (Exception ex)
            {
                
                LCLog.Error($"INS_CAL_DOOR_MONITOR_START error: " + ex.Message, ex);
            }
            return new CommandMessage(CommandType.INS_CAL_DOOR_MONITOR_START_RESPONDED) { CommandStatusCode = result ? StatusCode.SUCCESS : StatusCode.FAIL };
        }

        /// <summary>
        /// If StopMonitor throws, count stays 0. The reply therefore still carries a count, which
        /// is then 0, together with FAIL.
        /// </summary>
        private CommandMessage OnCalMonitorStop(CommandMessage cmd)
        {
            bool result = false;
            var count = 0;
            try
            {
                InstrumentData.LocalCmdText += "OnCalMonitorStart start...\n";
                result = _calibratorLx.StopMonitor(out count);
            }
            catch (Exception ex)
            {
                LCLog.Error($"INS_CAL_DOOR_MONITOR_STOP error: " + ex.Message, ex);
            }
            var resultMessage = new CommandMessage(CommandType.INS_CAL_DOOR_MONITOR_STOP_RESPONDED) { CommandStatusCode = result ? StatusCode.SUCCESS : StatusCode.FAIL };
            // The count is added whatever the status, so a reader finds the key even on failure.
            resultMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PARAM_CYCLE_OR_LENGTH], count.ToString());
            return resultMessage;
        }

        /// <summary>
        /// Uses the TEC mode and threshold left by the last TEC start command. The start reply goes
        /// back at once, and completion is reported later by the EMC complete notification from the
        /// polling task.
        /// </summary>
        private CommandMessage OnCalStartEMCWorkflow(CommandMessage cmd)
        {
            var result = false;
            try
            {
                InstrumentData.LocalCmdText += "OnCalEMCWorkflow start...\n";
                result = _calibratorLx.StartEMCWorkflow(_tecMode, _tempThreshold);

                if (result)
                {
                    // The task is discarded. Its outcome reaches the client only through the
                    // notification that IsEMCWorkflowCompleted sends, never through this handler's
                    // reply.
                    _ = Task.Run(() =>
                    {
                        IsEMCWorkflowCompleted();
                    });
                }
            }
            catch (Exception ex)
            {
                LCLog.Error($"OnCalEMCWorkflow error: " + ex.Message, ex);
            }
            return new CommandMessage(CommandType.INS_CAL_EMC_TEST_START_RESPONDED) { CommandStatusCode = result ? StatusCode.SUCCESS : StatusCode.FAIL };
        }

        /// <summary>
        /// Polls the calibrator every 100 ms for up to 60 seconds, starting with one check before
        /// the loop. The six step flags come from the last poll, so after a timeout they show which
        /// steps had finished by then, and the status is FAIL. For example, a workflow that
        /// completes after about 12 s ends the loop after roughly 120 polls, and the notification
        /// carries SUCCESS with the flags reported at that moment.
        /// </summary>
        private void IsEMCWorkflowCompleted()
        {
            DateTime Start = DateTime.Now;

            bool hasImagePattern = false;
            bool hasClampCycled = false;
            bool hasSledMoved = false;
            bool hasSensorImageChecked = false;
            bool hasPumpReset = false;
            bool hasTecReset = false;
            bool result = _calibratorLx.IsEMCWorkflowCompleted(
                out hasImagePattern,
                out hasClampCycled,
                out hasSledMoved,
                out hasSensorImageChecked,
                out hasPumpReset,
                out hasTecReset);

            LCLog.Debug(string.Format("IsEMCWorkflowCompleted Started: {0}", Start));
            while (result == false)
            {
                // On timeout the simple-move safety check is switched back on before the loop
                // stops. A workflow that completes within the limit does not trigger this call
                // here.
                if ((DateTime.Now - Start).TotalSeconds > 60) // 60 seconds timeout
                {
                    LCLog.Error("IsEMCWorkflowCompleted Timed Out");
                    InstrumentControl.EnableSafeMoveCheck(SafeMoveType.SimpleMoveType, true);
                    break;
                }

                Thread.Sleep(100);
                result = _calibratorLx.IsEMCWorkflowCompleted(
                    out hasImagePattern,
                    out hasClampCycled,
                    out hasSledMoved,
                    out hasSensorImageChecked,
                    out hasPumpReset,
                    out hasTecReset);
            }

            LCLog.Debug(string.Format("IsEMCWorkflowCompleted End: {0} Image:{1} Clamp:{2} SLED:{3} Sensor:{4} Pump:{5} TEC:{6}", result, hasImagePattern
                , hasClampCycled
                , hasSledMoved
                , hasSensorImageChecked
                , hasPumpReset
                , hasTecReset));

            // Each step flag is sent as its True or False text under its own key, so a reader can
            // tell which steps passed even when the status is FAIL.
            var message = new CommandMessage(CommandType.INS_CAL_EMC_TEST_COMPLETE_NOTIFY) { CommandStatusCode = result ? StatusCode.SUCCESS : StatusCode.FAIL };
            message.CommandParams.Add(ApiConstants.apiKeys[ParamsId.EMC_CHECK_IMAGE_PATTERN], hasImagePattern.ToString());
            message.CommandParams.Add(ApiConstants.apiKeys[ParamsId.EMC_CHECK_CLAMP_CYCLED], hasClampCycled.ToString());
            message.CommandParams.Add(ApiConstants.apiKeys[ParamsId.EMC_CHECK_SLED_MOVED], hasSledMoved.ToString());
            message.CommandParams.Add(ApiConstants.apiKeys[ParamsId.EMC_CHECK_SENSOR_IMAGE_CHECK], hasSensorImageChecked.ToString());
            message.CommandParams.Add(ApiConstants.apiKeys[ParamsId.EMC_CHECK_PUMP_RESET], hasPumpReset.ToString());
            message.CommandParams.Add(ApiConstants.apiKeys[ParamsId.EMC_CHECK_TEC_RESET], hasTecReset.ToString());

            ProcessResult(message);
        }

        /// <summary>
        /// The mode key is required. Without it the reply is FAIL with a message and nothing is
        /// started. An unknown mode name makes Enum.Parse throw, and the catch turns that into
        /// FAIL.
        /// </summary>
        private CommandMessage OnCalStartTECControl(CommandMessage cmd)
        {
            var result = false;
            try
            {
                if (!cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.CAL_TEC_MODE]))
                {
                    LCLog.Error("OnCalStartTECControl error: EMCTECMode not provided");
                    return new CommandMessage(CommandType.INS_CAL_TEC_START_RESPONDED, StatusCode.FAIL, "EMCTECMode not provided");
                }

                // Stored in the field so that a later EMC workflow start uses this mode.
                _tecMode = (TecEMCMode)Enum.Parse(typeof(TecEMCMode), cmd.CommandParams[ApiConstants.apiKeys[ParamsId.CAL_TEC_MODE]]);

                InstrumentData.LocalCmdText += "OnCalStartTECControl start...\n";

                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.CAL_TEC_TEMP_THRESHOLD]))
                {
                    // Parsed with the current culture. A malformed value throws into the catch and
                    // the reply is FAIL.
                    _tempThreshold = float.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.CAL_TEC_TEMP_THRESHOLD]]);
                }

                result = _calibratorLx.StartTECControl();
                // The &= operator does not short-circuit, so the limits are sent even when
                // StartTECControl returned false. Both calls must succeed for a SUCCESS reply.
                result &= SetTecParams(cmd);

                // Only the thermal-cycle and maintain-init modes start a ramp. The reply below
                // does not wait for it; the ramp's outcome arrives later as the
                // temperature-reached event.
                if (_tecMode == TecEMCMode.ThermalCycle || _tecMode == TecEMCMode.MaintainInit)
                {
                    _ = Task.Run(() =>
                    {
                        RampingTemp (cmd);
                    });
                }
            }
            catch (Exception ex)
            {
                LCLog.Error($"OnCalStartTECControl error: " + ex.Message, ex);
                result = false;
            }
            return new CommandMessage(CommandType.INS_CAL_TEC_START_RESPONDED) { CommandStatusCode = result ? StatusCode.SUCCESS : StatusCode.FAIL };
        }

        /// <summary>
        /// Any of the four limits missing from the command is passed to SetTemp as NaN. For
        /// example, a command with only a minimum main temperature of 37 sends (37, NaN, NaN, NaN).
        /// Parse errors propagate to OnCalStartTECControl, which catches them.
        /// </summary>
        private bool SetTecParams(CommandMessage cmd)
        {
            float minMainTemp = float.NaN;
            float minACTemp = float.NaN;
            float maxMainTemp = float.NaN;
            float maxACTemp = float.NaN;

            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.CAL_TEC_MIN_MAIN_TEMP]))
            {
                minMainTemp = float.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.CAL_TEC_MIN_MAIN_TEMP]]);
            }
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.CAL_TEC_MIN_AC_TEMP]))
            {
                minACTemp = float.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.CAL_TEC_MIN_AC_TEMP]]);
            }
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.CAL_TEC_MAX_MAIN_TEMP]))
            {
                maxMainTemp = float.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.CAL_TEC_MAX_MAIN_TEMP]]);
            }
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.CAL_TEC_MAX_AC_TEMP]))
            {
                maxACTemp = float.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.CAL_TEC_MAX_AC_TEMP]]);
            }

            return _calibratorLx.SetTemp(minMainTemp, minACTemp, maxMainTemp, maxACTemp);
        }

        /// <summary>
        /// async void, so exceptions from float.Parse or the ramp itself are caught here and
        /// reported as FAIL. Defaults are a 0.5 threshold and a 30000 timeout, in the units the
        /// calibrator expects.
        /// </summary>
        private async void RampingTemp (CommandMessage cmd)
        {
            // Each call installs a new source in the field. The local copy is what the cancel path
            // compares against, so a source that a newer ramp has since stored in _cts is left in
            // place.
            _cts = new CancellationTokenSource();
            var cts = _cts;
            var token = cts.Token;

            float minMainTemp = float.NaN;
            float minACTemp = float.NaN;
            var threshold = 0.5f;
            var timeout = 30000f;
            var errorMessage = "";
            bool result = false;

            try
            {
                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.CAL_TEC_MIN_MAIN_TEMP]))
                {
                    minMainTemp = float.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.CAL_TEC_MIN_MAIN_TEMP]]);
                }
                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.CAL_TEC_MIN_AC_TEMP]))
                {
                    minACTemp = float.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.CAL_TEC_MIN_AC_TEMP]]);
                }

                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.CAL_TEC_TEMP_THRESHOLD]))
                {
                    threshold = float.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.CAL_TEC_TEMP_THRESHOLD]]);
                }

                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.CAL_TEC_TEMP_TIMEOUT]))
                {
                    timeout = float.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.CAL_TEC_TEMP_TIMEOUT]]);
                }

                // The token goes both to Task.Run and to the calibrator. If it is already
                // cancelled before the task starts, the await throws OperationCanceledException.
                // Once the task is running, the effect of cancellation depends on how the
                // calibrator uses the token.
                var task = Task.Run(
                    () =>
                    {
                        // errorMessage is a captured local set through out, so after the await it
                        // holds whatever message the calibrator wrote.
                        return _calibratorLx.RampingTemp(minMainTemp, minACTemp, threshold, timeout, token, out errorMessage);
                    },
                    token
                 );

                result = await task;
            }
            catch (OperationCanceledException)
            {
                // result stays false here, so a cancelled ramp is reported as FAIL with this text.
                errorMessage = "Temperature Ramping cancelled.";
                // The source is disposed only on cancellation, and _cts is cleared if it still
                // references it.
                Interlocked.CompareExchange(ref _cts, null, cts);
                cts.Dispose();
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                LCLog.Error($"RampingTemp error: " + ex.Message, ex);
            }

            // The temperature-reached event is sent on every path: success, cancellation and
            // error. Only the status and the message differ.
            LCLog.Debug(errorMessage);
            var message = new CommandMessage(CommandType.INS_CAL_TEC_TEMP_REACHED_EVENT, result ? StatusCode.SUCCESS : StatusCode.FAIL, errorMessage);
            ProcessResult(message);
        }

        /// <summary>
        /// Cancels any running ramp, blocks for a fixed 3 seconds, then stops TEC control. Unlike
        /// the other handlers, exceptions here are logged and then rethrown to the caller.
        /// </summary>
        private CommandMessage OnCalStopTECControl(CommandMessage cmd)
        {
            var result = false;
            try
            {
                InstrumentData.LocalCmdText += "OnCalStopTECControl start...\n";

                // _cts is null before any ramp has started, and after a cancelled ramp has cleared
                // it.
                if (_cts != null)
                {
                    _cts.Cancel();
                }

                // Blocks this handler for 3 s between the cancel request and the stop request.
                Thread.Sleep(3000);

                result = _calibratorLx.StopTECControl();
                return new CommandMessage(CommandType.INS_CAL_TEC_STOP_RESPONDED) { CommandStatusCode = result ? StatusCode.SUCCESS : StatusCode.FAIL };
            }
            catch (Exception ex)
            {
                LCLog.Error($"OnCalStopTECControl error: " + ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Accepts two forms. The pressure form needs all five integers (volume, test time, speed,
        /// ramp-down time, settle time), as the pressure sensors screen sends them. The cartridge form needs a single integer. If the test id is
        /// missing, the indexer throws and the catch reports FAIL.
        /// </summary>
        private CommandMessage OnCalTest(CommandMessage cmd)
        {
            var result = false;
            // The reply echoes this value. Only the cartridge form replaces the default of 1.
            int cycles = 1;

            int volume = 0, testTime = 0, speed = 0, rampDownTime = 0, settleTime = 0;

            try
            {
                InstrumentData.LocalCmdText += "OnCalTest start...\n";

                // An unrecognised test-type name makes TryParse return false. Nothing is then
                // started and the reply is FAIL, without an exception.
                if (Enum.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.FunctionTestType]], out FunctionalTestType testType))
                {
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.Volume]))
                    {
                        // Volume, test time, speed, ramp-down time and settle time are parsed with the
                        // invariant culture. If one is missing the indexer throws, and if one is
                        // malformed the test is not started.
                        if (
                            int.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.Volume]], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out volume)
                            && int.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.TestTime]], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out testTime)
                            && int.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.Speed]], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out speed)
                            && int.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.RampDownTimeLimit]], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out rampDownTime)
                            && int.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.SettlingTime]], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out settleTime)
                        )
                        {
                            result = _calibratorLx.StartTest(testType, volume, testTime, speed, rampDownTime, settleTime);
                        }
                    }
                    else if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.CAL_TEST_CARTRIDGE]))
                    {
                        // Parsed with the current culture. For example, a value of 5 is passed to
                        // StartTest, and a successful reply echoes 5. A malformed count throws
                        // into the catch and the reply is FAIL.
                        cycles = int.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.CAL_TEST_CARTRIDGE]]);
                        result = _calibratorLx.StartTest(testType, cycles);
                    }

                    // If neither the volume key nor the cartridge key is present, result stays
                    // false and no test or poll is started.
                    if (result)
                    {
                        // The polling task is discarded. The test's outcome reaches the client
                        // only through the test complete notification.
                        _ = Task.Run(() =>
                        {
                            IsTestCompleted(testType);
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                LCLog.Error($"OnCalClampTest error: " + ex.Message, ex);
            }

            var commandMessage = new CommandMessage(CommandType.INS_CAL_TEST_START_RESPONDED) { CommandStatusCode = result ? StatusCode.SUCCESS : StatusCode.FAIL };
            if (result)
            {
                // The cycles value is echoed on success. In the volume form this is the default
                // of 1.
                commandMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CAL_TEST_CARTRIDGE], cycles.ToString());
            }
            return commandMessage;
        }

        /// <summary>
        /// Polls every 100 ms for up to an hour. Results are fetched only if the test completed,
        /// and the return value of GetTestResults becomes the final status. The notification names
        /// the test type, so a listener can match it to the start command.
        /// </summary>
        private void IsTestCompleted(FunctionalTestType testType)
        {
            var result = false;

            var start = DateTime.Now;

            LCLog.Debug(string.Format("IsTestCompleted Started: {0}", start));

            result = _calibratorLx.IsTestCompleted();
            while (result == false)
            {
                if ((DateTime.Now - start).TotalSeconds > 3600)//60*60 Seconds Timeout
                {
                    LCLog.Debug("IsTestCompleted Timed out");
                    break;
                }

                Thread.Sleep(100);
                result = _calibratorLx.IsTestCompleted();
            }

            if (result)
            {
                result = _calibratorLx.GetTestResults(testType);
            }

            var message = new CommandMessage(CommandType.INS_CAL_TEST_COMPLETE_NOTIFY) { CommandStatusCode = result ? StatusCode.SUCCESS : StatusCode.FAIL };
            message.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PARAM_FUNC_TEST_TYPE], testType.ToString());
            ProcessResult(message);
        }
        #endregion Socket Messages

        /// <summary>
        /// If nothing is subscribed to return messages, the error is rethrown, wrapped with the
        /// command name and keeping the original exception as the inner one. Otherwise the error is
        /// logged, turned into a failure reply by the base class, pushed to the subscriber and also
        /// returned.
        /// </summary>
        public override CommandMessage ExceptionHandler(CommandMessage theCmd, Exception ex)
        {
            if (OnReturnMessage == null)
            {
                // Casting the id to CommandType shows the enum member name, or the bare number
                // when no member matches.
                throw new BranoTroException(SolmetoErrorCodes.UI_COMMAND_FAIL, $"Calibrator Action: {(CommandType)theCmd.CommandID} error: {ex.Message}", ex);
            }

            LCLog.Error(ex.Message, ex);

            var result = ProcessExceptionResult(theCmd, ex.Message, ex.StackTrace);

            OnReturnMessage(result);

            return result;
        }


        #region CalibratorModule Commands

        // -------------- Handlers ------------------------
        private CommandMessage OnCalSystemInitialize(CommandMessage cmd)
        {
            // Optical is used when the protocol is absent or not a valid CalibrateType name.
            CalibrateType type = CalibrateType.Optical;
            // Two keys are checked in turn. A valid value under the CalibrateType key, read
            // second, wins over the protocol key.
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.CAL_PROTOCOL]))
            {
                if (Enum.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.CAL_PROTOCOL]], out CalibrateType t))
                {
                    type = t;
                }
            }

            // CalManager sends the type under the central's CalibrateType key.
            if (cmd.CommandParams.TryGetValue(ApiConstants.apiKeys[ParamsId.CalibrateType], out var centralType) && Enum.TryParse(centralType, out CalibrateType ct))
                type = ct;

            ScanPoint4D scanPoint = null;
            // The reply carries the type and the scan point on failure as well as on success.
            var result = _calibratorLx.InitCalibratorSystem(type, out scanPoint);

            // The type and the scan point are each written twice, under the calibrator's own keys
            // and under the keys the central reads, so both readers find them.
            CommandMessage message = new CommandMessage(CommandType.INS_CAL_INIT_RESPONDED)
            {
                CommandStatusCode = result ? StatusCode.SUCCESS : StatusCode.FAIL,
                CommandParams =
                {
                    {ApiConstants.apiKeys[ParamsId.CAL_PROTOCOL],
                        $"{type}"
                    },
                    {
                        ApiConstants.apiKeys[ParamsId.CAL_DATA],
                        Serialization.ToJson(scanPoint)
                    },
                    // The central's reading of the same reply (CentralControl.UpdateCalSystemStatus).
                    { ApiConstants.apiKeys[ParamsId.PARAM_CALIBRATION_TYPE], $"{type}" },
                    { ApiConstants.apiKeys[ParamsId.PARAM_CAM_ATTRIBUTE], Serialization.ToJson(scanPoint) }
                }
            };
            return message;
        }

        private CommandMessage OnCalSystemHome(CommandMessage cmd)
        {
            // Only the protocol key is read here, not the CalibrateType key that initialization
            // also accepts. A missing or unknown value homes as Optical.
            CalibrateType type = CalibrateType.Optical;
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.CAL_PROTOCOL]))
            {
                if (Enum.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.CAL_PROTOCOL]], out CalibrateType t))
                {
                    type = t;
                }
            }

            var result = _calibratorLx.HomeCalibratorSystem(type);
            return new CommandMessage(CommandType.INS_CAL_HOME_RESPONDED) { CommandStatusCode = result ? StatusCode.SUCCESS : StatusCode.FAIL };
        }

        /// <summary>
        /// Without calibration data the reply is FAIL and carries no parameters. JSON errors in
        /// that data are raised outside the try and propagate. Exceptions from the focus run or
        /// from reading the image become FAIL, but keys added before the failure stay in the reply.
        /// </summary>
        private CommandMessage OnCalSystemAutoFocus(CommandMessage cmd)
        {
            CommandMessage cmdResult = new CommandMessage(CommandType.INS_CAL_AUTO_FOCUS_START_RESPONDED);
            bool result = false;

            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.CAL_DATA]))
            {
                var autoFocusParams = Serialization.FromJson<AutoFocusParameters>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.CAL_DATA]]);
                CalibrateType type = autoFocusParams.CalibrateType;
                // Under the keys the central reads (CentralControl.UpdateCalibrationFocusValue).
                cmdResult.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PARAM_CALIBRATION_TYPE], string.Format("{0}", type));

                try
                {
                    result = _calibratorLx.OnAutoFocus(
                        autoFocusParams,
                        out var focusPos,
                        out var img
                    );

                    cmdResult.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PARAM_FOCUS_POSITION], $"{focusPos.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                    cmdResult.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PARAM_IMAGE_META_DATA], Serialization.ToJson(img));

                    // Pixels travel in the byte or the ushort table according to pixel depth. Any
                    // other depth sends only the metadata.
                    if (img.PixelByteDepth == 1)
                    {
                        cmdResult.CommandParamsByte.Add(ApiConstants.apiKeys[ParamsId.PARAM_IMAGE], (byte[])img.ImageData);
                    }
                    else if (img.PixelByteDepth == 2)
                    {
                        cmdResult.CommandParamsUshort.Add(ApiConstants.apiKeys[ParamsId.PARAM_IMAGE], (ushort[])img.ImageData);
                    }
                }
                catch (Exception)
                {
                    result = false;
                }
            }

            cmdResult.CommandStatusCode = result ? StatusCode.SUCCESS : StatusCode.FAIL;
            return cmdResult;
        }

        /// <summary>
        /// Whenever calibration data is present, the debug-mode key is read with the indexer,
        /// outside the try, so it must be present too. Its value, upper-cased and compared with
        /// TRUE, decides whether the calibrator returns the focus stack through the callback.
        /// </summary>
        private CommandMessage OnCalSystemAutoFocusScores(CommandMessage cmd)
        {
            CommandMessage cmdResult = new CommandMessage(CommandType.INS_CAL_AUTO_FOCUS_SCORES_START_RESPONDED);
            bool result = false;

            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.CAL_DATA]))
            {
                var autoFocusParams = Serialization.FromJson<AutoFocusParameters>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.CAL_DATA]]);
                CalibrateType type = autoFocusParams.CalibrateType;
                // Unlike plain auto focus, this handler echoes the type under the protocol key.
                cmdResult.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CAL_PROTOCOL], string.Format("{0}", type));

                bool sendBackFocusStack = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.INS_DEBUG_MODE]].ToUpper() == "TRUE";

                try
                {
                    result = _calibratorLx.OnAutoFocusScores(
                        autoFocusParams,
                        sendBackFocusStack,
                        out var focusScores,
                        out var normalizedFocusScores,
                        imageList =>
                        {
                            SendBackFocusStack(imageList);
                        }
                    );

                    cmdResult.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CAL_UNORMALIZED_FOCUS_SCORES], Serialization.ToJson(focusScores));
                    cmdResult.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CAL_NORMALIZED_FOCUS_SCORES], Serialization.ToJson(normalizedFocusScores));
                }
                catch (Exception)
                {
                    result = false;
                }
            }

            cmdResult.CommandStatusCode = result ? StatusCode.SUCCESS : StatusCode.FAIL;
            return cmdResult;
        }

        /// <summary>
        /// This handler has no try, so calibrator exceptions propagate out of it. The final image
        /// is sent even when the test failed, and SendBackImage ignores a null image. MTF results
        /// are attached only on success.
        /// </summary>
        private CommandMessage OnCalSystemFocusTest(CommandMessage cmd)
        {
            var result = false;
            List<MTFTargetResult> mtfResults = null;

            InstrumentData.LocalCmdText += "OnCalSystemFocusTest start...\n";

            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.CAL_DATA]))
            {
                var autoFocusParams = Serialization.FromJson<AutoFocusParameters>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.CAL_DATA]]);

                result = _calibratorLx.OnFocusTest(
                    autoFocusParams,
                    out var img,
                    out mtfResults,
                    imageList =>
                    {
                        SendBackFocusStack(imageList);
                    }
                );

                SendBackImage(img);
            }

            CommandMessage resultMessage = new CommandMessage(CommandType.INS_CAL_AUTO_FOCUS_TEST_START_RESPONDED) { CommandStatusCode = result ? StatusCode.SUCCESS : StatusCode.FAIL };
            if (result && mtfResults != null)
            {
                resultMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PARAM_CAM_ATTRIBUTE], Serialization.ToJson(mtfResults));
            }
            return resultMessage;
        }

        /// <summary>
        /// The type comes from the protocol key, or else from the CalibrateType key. The CAL_PARAMS
        /// key and the auto-focus-info key are read with the indexer and must be present. The
        /// chosen operation produces the result text, and a null result means FAIL. For example,
        /// FindFocus returning true gives the result True, while false leaves it null, and the
        /// reply then omits focus, exposure and result.
        /// </summary>
        private CommandMessage OnCalAutoParameters(CommandMessage cmd)
        {
            CalibrateType type = default(CalibrateType);

            // The optical calibration view models send the type under the central's CalibrateType key.
            if (cmd.CommandParams.TryGetValue(ApiConstants.apiKeys[ParamsId.CAL_PROTOCOL], out var protocol) || cmd.CommandParams.TryGetValue(ApiConstants.apiKeys[ParamsId.CalibrateType], out protocol))
            {
                type = (CalibrateType)Enum.Parse(typeof(CalibrateType), protocol);
            }

            CalAutoParams calAutoType = default(CalAutoParams);
            // A present key holding a null value keeps default(CalAutoParams).
            if (cmd.CommandParams[ApiConstants.apiKeys[ParamsId.CAL_PARAMS]] != null)
            {
                calAutoType = (CalAutoParams)Enum.Parse(typeof(CalAutoParams), cmd.CommandParams[ApiConstants.apiKeys[ParamsId.CAL_PARAMS]]);
            }

            AutoFocusParameters autoFocusInfo = Serialization.FromJson<AutoFocusParameters>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.CAL_AUTO_FOCUS_INFO]]);
            string result = null;
            LxImage img = null;
            double focusPos = 0.0;

            switch (calAutoType)
            {
                case CalAutoParams.FindCenter:
                    var cross = _calibratorLx.FindCenter(
                                        autoFocusInfo,
                                        out focusPos,
                                        out img);

                    if (cross != null)
                    {
                        result = Serialization.ToJson(cross);
                    }
                    break;
                case CalAutoParams.FindResolutionMarkers:

                    var resolutionMarkers = _calibratorLx.FindOutmostResolutionMarkers(
                                        autoFocusInfo,
                                        out focusPos,
                                        out img);

                    // An empty marker list counts as failure and leaves result null.
                    if (resolutionMarkers.Count > 0)
                    {
                        result = Serialization.ToJson(resolutionMarkers);
                    }
                    break;
                case CalAutoParams.FindFocus:
                    var success = _calibratorLx.FindFocus(
                                        autoFocusInfo,
                                        out focusPos,
                                        out img);

                    if (success)
                    {
                        result = success.ToString();
                    }
                    break;
                case CalAutoParams.FindAllOptical:
                    var calResult = _calibratorLx.FindAllOptical(
                                        autoFocusInfo,
                                        out focusPos,
                                        out img);

                    if (calResult != null)
                    {
                        result = Serialization.ToJson(calResult);
                    }
                    break;
                // Any other operation value throws out of the handler.
                default:
                    throw new Exception(string.Format("Unknown calibration parameter: {0}", calAutoType));
            }

            // The image is sent whenever one came back, even if the operation failed.
            if (img != null)
            {
                SendBackImage(img);
            }

            var resultMessage = new CommandMessage(CommandType.INS_CAL_AUTO_PARAMETER_CALIBRATION_RESPONDED, result == null ? StatusCode.FAIL : StatusCode.SUCCESS);
            // Type, parameter, focus and result under the keys the central reads (CentralControl.UpdateCalParameters).
            resultMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PARAM_CALIBRATION_TYPE], type.ToString());
            resultMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PARAM_CAL_AUTO_PARAM_ENUM], calAutoType.ToString());
            if (result != null)
            {
                // Exposure is read from img whenever result is set, so each successful branch
                // relies on img being non-null.
                resultMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PARAM_POSITION], focusPos.ToString(System.Globalization.CultureInfo.InvariantCulture));
                resultMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CAL_EXPOSURE_TIME], img.ExposureTime.ToString(System.Globalization.CultureInfo.InvariantCulture));
                resultMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PARAM_CAM_ATTRIBUTE], result);
            }

            return resultMessage;
        }

        /// <summary>
        /// BottomOpticalCalibrationViewModel's auto detection: the detected centre fiducial comes
        /// back as a fiducial (DetectedFiducialReturnEvent), the outcome as the fiducial detection
        /// reply (DetectedFiducialListReturnEvent).
        /// </summary>
        private CommandMessage OnCalDetermineFocusImagingCenter(CommandMessage cmd)
        {
            // calType is null when the key is absent. It is then sent as null in both the fiducial
            // message and the reply.
            cmd.CommandParams.TryGetValue(ApiConstants.apiKeys[ParamsId.CalType], out string calType);
            var result = _calibratorLx.OnBottomCenterDetection(out DetectedFiducial detectedFiducial, out LxImage image);
            SendBackImage(image);
            if (result)
                SendBackFiducial(detectedFiducial, calType);
            return new CommandMessage(CommandType.INS_CAL_AUTO_FIDUCIAL_DETECTION_START_RESPONDED, result ? StatusCode.SUCCESS : StatusCode.FAIL)
            {
                CommandParams = { { ApiConstants.apiKeys[ParamsId.PARAM_CALIBRATION_TYPE], calType } }
            };
        }

        /// <summary>
        /// The light and both flags are optional, and a missing light is passed as null. bool.Parse
        /// throws on text other than true or false in any case. The image and the metrics are sent
        /// only on success, and the metrics go under two keys.
        /// </summary>
        private CommandMessage OnCalCalculateUniformity(CommandMessage cmd)
        {
            bool result = false;

            Light light = null;
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.CAL_LIGHT]))
            {
                light = Serialization.FromJson<Light>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.CAL_LIGHT]]);
            }
            bool usingOriginJig = false;
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.UsingOriginJig]))
            {
                usingOriginJig = bool.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.UsingOriginJig]]);
            }
            bool checkOrigin = false;
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.CheckInstrumentOrigin]))
            {
                checkOrigin = bool.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.CheckInstrumentOrigin]]);
            }

            OpticalUniformityData opticalValues = null;
            LxImage img = null;

            result = _calibratorLx.CalculateUniformity(
                        light, usingOriginJig, checkOrigin, out opticalValues, out img);

            var resultMessage = new CommandMessage(CommandType.INS_CAL_CALCULATE_UNIFORMITY_RESPONDED, result ? StatusCode.SUCCESS : StatusCode.FAIL);

            if (result)
            {
                SendBackImage(img);
                resultMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CAL_DATA], Serialization.ToJson(opticalValues));
                // The central reads the metrics under its own key (CentralControl.UpdateUniformity).
                resultMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PARAM_CAM_ATTRIBUTE], Serialization.ToJson(opticalValues));
            }

            return resultMessage;
        }

        /// <summary>
        /// The light key and the current-image key are required. The image metadata arrives as
        /// JSON, and the pixels arrive in a separate table. If both a ushort array and a byte array
        /// sit under the image key, the byte array, set second, wins. If neither is present,
        /// ImageData keeps whatever the JSON held.
        /// </summary>
        private CommandMessage OnCalSaveFlatField(CommandMessage cmd)
        {
            Light light = null;
            light = Serialization.FromJson<Light>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.CAL_LIGHT]]);

            LxImage scanImage = Serialization.FromJson<LxImage>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.CurrentImage]]);

            if (cmd.CommandParamsUshort.ContainsKey(ApiConstants.apiKeys[ParamsId.ImageByteData]))
            {
                scanImage.ImageData = cmd.CommandParamsUshort[ApiConstants.apiKeys[ParamsId.ImageByteData]];
            }

            if (cmd.CommandParamsByte.ContainsKey(ApiConstants.apiKeys[ParamsId.ImageByteData]))
            {
                scanImage.ImageData = cmd.CommandParamsByte[ApiConstants.apiKeys[ParamsId.ImageByteData]];
            }

            bool result = _calibratorLx.SaveFlatField(light, scanImage, out var data);

            var resultMessage = new CommandMessage(CommandType.INS_CAL_SAVE_FLAT_FIELD_CORRECTION_RESPONDED, result ? StatusCode.SUCCESS : StatusCode.FAIL);

            if (result)
            {
                // The central reads the flat field under its own key (CentralControl.UpdateFlatField).
                resultMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PARAM_CAM_ATTRIBUTE], Serialization.ToJson(data));
            }

            return resultMessage;
        }

        private CommandMessage OnCalCalculateBackgroundUniformity(CommandMessage cmd)
        {
            bool result = false;
            // Defaults: DOD mode, exposure 0, background subtracted, minimum artifact area 0,
            // std-dev scaler 5 and ROI height 2.5 mm, each overridden only when its key is present.
            var imageMode = ImagingModeName.DOD;
            var exposure = 0.0;
            var subtractBackground = true;
            var minArtifactArea = 0.0;
            var sdScaler = 5.0;
            var roiYSizeInMm = 2.5;

            // Enum.Parse and double.Parse throw on malformed values. The numbers use the invariant
            // culture, so 2.5 reads as two and a half on any system locale.
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.IMAGING_MODE]))
            {
                imageMode = (ImagingModeName)Enum.Parse(typeof(ImagingModeName), cmd.CommandParams[ApiConstants.apiKeys[ParamsId.IMAGING_MODE]]);
            }
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.INS_CAMERA_EXPOSURE]))
            {
                exposure = double.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.INS_CAMERA_EXPOSURE]], System.Globalization.CultureInfo.InvariantCulture);
            }
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.EXP_SUBTRACT_BACKGROUND]))
            {
                subtractBackground = bool.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.EXP_SUBTRACT_BACKGROUND]]);
            }
            // The cell-size key carries the minimum artifact area, the ROI-width key carries the
            // ROI height, and the threshold-scale key carries the std-dev scaler.
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.CELL_SIZE]))
            {
                minArtifactArea = double.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.CELL_SIZE]], System.Globalization.CultureInfo.InvariantCulture);
            }
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.CELL_ROI_WIDTH]))
            {
                roiYSizeInMm = double.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.CELL_ROI_WIDTH]], System.Globalization.CultureInfo.InvariantCulture);
            }
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.CELL_THRE_SCALE]))
            {
                sdScaler = double.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.CELL_THRE_SCALE]], System.Globalization.CultureInfo.InvariantCulture);
            }

            BackgroundUniformityData backgroundData = null;
            LxImage img = null;

            result = _calibratorLx.CalculateBackgroundUniformity(
                        imageMode, exposure, subtractBackground, minArtifactArea, sdScaler, roiYSizeInMm, out backgroundData, out img);

            var resultMessage = new CommandMessage(CommandType.INS_CAL_CALCULATE_BACKGROUND_CALIBRATION_RESPONDED, result ? StatusCode.SUCCESS : StatusCode.FAIL);

            if (result)
            {
                SendBackImage(img);
                // The central reads the metrics under its own key (CentralControl.UpdateBackgroundUniformity).
                resultMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PARAM_CAM_ATTRIBUTE], Serialization.ToJson(backgroundData));
            }

            return resultMessage;
        }

        /// <summary>
        /// The type comes from the protocol key, or else from the CalibrateType key, or else stays
        /// null. The deck-location flag decides moveXYZ. The fiducial and the image are pushed only
        /// on success.
        /// </summary>
        private CommandMessage OnCalAutoFiducialDetection(CommandMessage cmd)
        {
            var result = false;
            DetectedFiducial detectedFiducial = null;
            LxImage image = null;

            var moveXYZ = false;

            string calType = null;
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.CAL_PROTOCOL]))
            {
                calType = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.CAL_PROTOCOL]];
            }
            // CoreCalibrationViewModel sends the type under the central's CalibrateType key.
            if (calType == null && cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.CalibrateType]))
                calType = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.CalibrateType]];
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.CAL_CORE_LOCATION_ON_DECK]))
            {
                // This bool.Parse is outside the try, so text other than true or false throws out
                // of the handler.
                moveXYZ = bool.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.CAL_CORE_LOCATION_ON_DECK]]);
            }

            // Caught here, as the neighbouring handlers do, so a failed detection is still
            // answered with its calibration type (the base handler's reply carries none).
            try
            {
                result = _calibratorLx.OnAutoFiducialDetection(
                    moveXYZ,
                    out detectedFiducial, out image);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnCalAutoFiducialDetection error: " + ex.Message, ex);
                result = false;
            }

            if (result)
            {
                SendBackImage(image);
                SendBackFiducial(detectedFiducial, calType);
            }

            return new CommandMessage(CommandType.INS_CAL_AUTO_FIDUCIAL_DETECTION_START_RESPONDED)
            {
                CommandStatusCode = result ? StatusCode.SUCCESS : StatusCode.FAIL,
                CommandParams =
                {
                    // The central reads the type under its own key (CentralControl.UpdateDetectedFiducialList).
                    {ApiConstants.apiKeys[ParamsId.PARAM_CALIBRATION_TYPE], calType}
                }
            };
        }

        private CommandMessage OnCalAutoFiducialJigDetection(CommandMessage cmd)
        {
            string calType = null;
            // The type comes from the CalibrateModule key, which must be present.
            calType = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.CalibrateModule]];

            // Every jig parameter is required. A missing key or a malformed number throws, and the
            // base exception handler takes over. Keys and meanings as FidJigViewModel sends them.
            int columns = int.Parse( cmd.CommandParams[ApiConstants.apiKeys[ParamsId.ColumnCount]] );
            int rows = int.Parse( cmd.CommandParams[ApiConstants.apiKeys[ParamsId.RowCount]] );
            string fromPosition = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.INS_AXIS_POSITION]];

            double xIncrement = double.Parse( cmd.CommandParams[ApiConstants.apiKeys[ParamsId.XDelta]] );
            double zIncrement = double.Parse( cmd.CommandParams[ApiConstants.apiKeys[ParamsId.ZDelta]] );
            // The deviation and the matching score are read from the IsCoreInstalled and YFOffset
            // keys. These doubles are parsed with the current culture.
            double deviationMM = double.Parse( cmd.CommandParams[ApiConstants.apiKeys[ParamsId.IsCoreInstalled]] );
            double matchingScore = double.Parse( cmd.CommandParams[ApiConstants.apiKeys[ParamsId.YFOffset]] );
            // The start position arrives as the JSON of a Point3D.
            Point3D fromPos = Serialization.FromJson<Point3D>( fromPosition );

            List<DetectedFiducial> detectedFiducials = null;
            List<LxImage> images = new List<LxImage>();

            // Each fiducial is pushed through the callback as it is detected. The empty images
            // list created above is overwritten by the out parameter.
            var result = _calibratorLx.OnAutoFiducialJigDetection(
                 fromPos, columns, rows,
                xIncrement, zIncrement, deviationMM, matchingScore,
                out detectedFiducials, out images,
                (detectedFidcuial) => SendBackFiducial( detectedFidcuial, calType )
            );

            // The image stack is sent whatever the result. If the calibrator returned a null list,
            // nothing is sent.
            SendBackFiducalJigImagesStack( images );

            var status = result ? StatusCode.SUCCESS : StatusCode.FAIL;

            var response = new CommandMessage( CommandType.INS_CAL_AUTO_FIDUCIAL_DETECTION_START_RESPONDED, status );
            // The central reads the type and the list under its own keys (CentralControl.UpdateDetectedFiducialList).
            response.CommandParams.Add( ApiConstants.apiKeys[ParamsId.PARAM_CALIBRATION_TYPE], calType );

            if (result)
                response.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PARAM_DETECTED_FIDUCIAL], Serialization.ToJson(detectedFiducials));

            return response;
        }

        /// <summary>
        /// A present axis-position or step-id key switches to protocol mode. In protocol mode,
        /// per-fiducial images go only to OnReturnImageList; the results are checked after a
        /// 5-second pause and either kept for the magnet step or the core calibration is
        /// invalidated. Outside protocol mode, each fiducial and its image are pushed as they are
        /// found, and the final image is pushed afterwards.
        /// </summary>
        private CommandMessage OnCalAutoCoreDetection(CommandMessage cmd)
        {
            var result = false;

            string fromPosition = null;
            string calType = null;
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.CAL_PROTOCOL]))
            {
                calType = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.CAL_PROTOCOL]];
            }
            // CoreCalibrationViewModel sends the type under the central's CalibrateType key.
            if (calType == null && cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.CalibrateType]))
                calType = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.CalibrateType]];
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.INS_AXIS_POSITION]))
            {
                fromPosition = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.INS_AXIS_POSITION]];
            }
            else if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.STEP_ID])) fromPosition = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.STEP_ID]]; // protocol steps send their step id

            // Any value under either key, not a particular one, selects protocol mode.
            var fromCalibrationProtocol = fromPosition != null;

            // Cleared before detection, so a failed run leaves no fiducials for a later magnet
            // step.
            _detectedCoreFiducialsForCoreCalibrationProtocol = null;
            List<DetectedFiducial> detectedFiducials = null;
            LxImage image = null;

            result = _calibratorLx.OnAutoCoreDetection(
                fromPosition, fromCalibrationProtocol,
                out detectedFiducials, out image,
                (detectedFidcuial, dfImage) =>
                {
                    if (fromCalibrationProtocol)
                    {
                        if (OnReturnImageList != null && dfImage != null)
                        {
                            OnReturnImageList(new List<LxImage>() { dfImage });
                        }
                    }
                    else
                    {
                        SendBackImage(dfImage);
                        SendBackFiducial(detectedFidcuial, calType);
                    }
                }
            );

            if (fromCalibrationProtocol)
            {
                if (result)
                {
                    // A fixed 5-second block between detection and the validity check.
                    System.Threading.Thread.Sleep(5000);
                    result = _calibratorLx.AreDetectedCoreFiducialsValid(detectedFiducials);
                }
                if (result)
                {
                    _detectedCoreFiducialsForCoreCalibrationProtocol = detectedFiducials;
                }
                else
                {
                    // Invalidation runs on any protocol-mode failure, whether from detection or
                    // from validation.
                    _calibratorLx.InvalidateCoreCalibration();
                }
            }
            else
            {
                SendBackImage(image);
            }

            var status = result ? StatusCode.SUCCESS : StatusCode.FAIL;

            var response = new CommandMessage(CommandType.INS_CAL_AUTO_FIDUCIAL_DETECTION_START_RESPONDED, status);
            // The central reads the type and the list under its own keys (CentralControl.UpdateDetectedFiducialList).
            response.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PARAM_CALIBRATION_TYPE], calType);

            if (result)
                response.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PARAM_DETECTED_FIDUCIAL], Serialization.ToJson(detectedFiducials));

            return response;
        }

        /// <summary>
        /// Second half of the protocol-mode core calibration. It passes the fiducials kept by core
        /// detection, checks the magnets and saves the core calibration from both lists. A failed
        /// magnet check only sets the bad-yellow flag; the status comes from detection and then
        /// from the save.
        /// </summary>
        private CommandMessage OnCalAutoMagentDetection(CommandMessage cmd)
        {
            var result = false;

            string fromPosition = null;
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.INS_AXIS_POSITION]))
            {
                fromPosition = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.INS_AXIS_POSITION]];
            }
            else if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.STEP_ID])) fromPosition = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.STEP_ID]]; // protocol steps send their step id
            bool saveImages = false;
            // CoreCalibrationViewModel sends the save-images flag under SaveFocusStackImages.
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.SaveFocusStackImages]))
            {
                // bool.Parse throws on text other than true or false, and this handler has no try.
                saveImages = bool.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.SaveFocusStackImages]]);
            }

            var fromCalibrationProtocol = fromPosition != null;

            List<DetectedMagnetNotchPair> detectedMagnetNotches = null;
            LxImage image = null;

            result = _calibratorLx.OnAutoMagnetDetection(
                fromPosition, fromCalibrationProtocol, saveImages,
                fromCalibrationProtocol ? _detectedCoreFiducialsForCoreCalibrationProtocol : null,
                out detectedMagnetNotches, out image,
                (detecteMagnetNotch, dfImage) =>
                {
                    if (fromCalibrationProtocol)
                    {
                        if (OnReturnImageList != null)
                        {
                            OnReturnImageList(new List<LxImage>() { dfImage });
                        }
                    }
                    else
                    {
                        SendBackImage(dfImage);
                        SendBackMagnetNotch(detecteMagnetNotch);
                    }
                }
            );

            bool hasBadYellowLocation = false;
            if (fromCalibrationProtocol)
            {
                if (result)
                {
                    // The check runs before the save. Its outcome is reported as the flag and does
                    // not change result.
                    hasBadYellowLocation = !_calibratorLx.AreDetectedCoreMagnetsValid(detectedMagnetNotches);
                    result = _calibratorLx.SaveCoreCalibration(_detectedCoreFiducialsForCoreCalibrationProtocol, detectedMagnetNotches);
                }
                if (!result)
                {
                    _calibratorLx.InvalidateCoreCalibration();
                }
            }

            // Cleared on every path, so each magnet step needs a fresh core detection before it.
            _detectedCoreFiducialsForCoreCalibrationProtocol = null;

            // The final image is pushed only outside protocol mode and only on success.
            if (result && image != null && !fromCalibrationProtocol)
            {
                SendBackImage(image);
            }

            var status = result ? StatusCode.SUCCESS : StatusCode.FAIL;

            var response = new CommandMessage(CommandType.INS_CAL_AUTO_MAGNET_DETECTION_START_RESPONDED, status);
            if (result)
            {
                response.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CAL_CARTRIDGE_LOCATION_FROM_MAGNETS], Serialization.ToJson(detectedMagnetNotches));
                response.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CAL_BAD_YELLOW_LOCATION], hasBadYellowLocation.ToString());
            }

            return response;
        }

        /// <summary>
        /// The notch-pair key is required, and int.Parse throws without it. With the view flag set,
        /// the result of OnMagnetView becomes the status. Otherwise one check image is taken, and a
        /// non-null image means success.
        /// </summary>
        private CommandMessage OnCalMagentCheck(CommandMessage cmd)
        {
            // CoreCalibrationViewModel sends the notch pair, the align (view) flag and the
            // magnet-offset-view flag under its own keys.
            var magnetIndex = int.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.CoreNotchPairID]]);

            bool isViewPosition = false;
            bool viewBottom = false;
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.SelectActive]))
            {
                isViewPosition = bool.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.SelectActive]]);
            }
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.IsMagnetOffsetViewOnly]))
            {
                viewBottom = bool.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.IsMagnetOffsetViewOnly]]);
            }

            var result = true;
            if (isViewPosition)
            {
                // CAL_GET_DEPTH_WISE_PEAKS means "get all the depths in a sample, and save depth-wise peak images"
                result = _calibratorLx.OnMagnetView(magnetIndex, viewBottom);
            }
            else
            {
                // Without the view flag a single check image is returned. A null image means
                // failure, and sending it back is then a no-op.
                var img = _calibratorLx.OnMagnetCheck(magnetIndex);
                SendBackImage(img);
                result = img != null;
            }

            var resultMessage = new CommandMessage(CommandType.INS_CAL_MAGNET_CHECK_START_RESPONDED, result ? StatusCode.SUCCESS : StatusCode.FAIL);
            if (result)
            {
                // The central reads them under its own keys (CentralControl.UpdateMagnetPosition).
                resultMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PARAM_CYCLE_OR_LENGTH], magnetIndex.ToString());
                // The magnet index goes under the cycle-or-length key and the bottom-view flag
                // under the warning-toast key, matching what the reader expects.
                resultMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PARAM_IS_VIEW_POSITION], isViewPosition.ToString());
                resultMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PARAM_WARNING_TOAST], viewBottom.ToString());
            }
            return resultMessage;
        }

        /// <summary>
        /// Each detected cartridge and its image are pushed through the callback as they are found.
        /// On success the final image and the full list follow. On failure the reply carries the
        /// calibrator's error text when there is one.
        /// </summary>
        private CommandMessage OnCalAutoMagentCartridgeDetection(CommandMessage cmd)
        {
            List<CoreMagnetCartridgePositions> detectedMagnetCartridgePositions = null;
            LxImage image = null;
            string errorMessage = null;
            bool saveImages = false;
            // CoreMagnetCartridgeTestViewModel sends its save-focus-stack flag under ExternalUse.
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.ExternalUse]))
            {
                saveImages = bool.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.ExternalUse]]);
            }

            var result = _calibratorLx.OnAutoMagnetCartridgeDetection(saveImages, out detectedMagnetCartridgePositions, out image, out errorMessage,
                (detecteMagnetCartridge, dfImage) =>
                {
                    SendBackImage(dfImage);
                    SendBackMagnetCartridgePositions(detecteMagnetCartridge);
                }
            );

            if (result && image != null)
            {
                SendBackImage(image);
            }

            var resultMessage = new CommandMessage(CommandType.INS_CAL_AUTO_MAGNET_CARTRIDGE_DETECTION_START_RESPONDED, result ? StatusCode.SUCCESS : StatusCode.FAIL);
            if (result)
            {
                resultMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CAL_MAGNET_CARTRIDGE_POSITIONS], Serialization.ToJson(detectedMagnetCartridgePositions));
            }
            else if (errorMessage != null)
            {
                resultMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PARAM_RESULT_MESSAGE], errorMessage);
            }

            return resultMessage;
        }

        /// <summary>
        /// Registered as a query. The status is SUCCESS and the answer is carried as the boolean
        /// query value, whatever the calibrator reports.
        /// </summary>
        private CommandMessage OnCalCheckCoreOperationComplete(CommandMessage cmd)
        {
            var resultMessage = new CommandMessage(CommandType.INS_CAL_CHECK_CORE_OPERATION_COMPLETE_RESPONDED, StatusCode.SUCCESS);
            resultMessage.SetQueryValueBool(_calibratorLx.IsCoreOperationCompleted());
            return resultMessage;
        }

        /// <summary>
        /// Null images are ignored, so callers can pass a failed result straight in. Pixels go to
        /// the byte or the ushort table by depth, and the metadata goes as JSON in the text table.
        /// </summary>
        private void SendBackImage(LxImage dfImage)
        {
            if (dfImage == null) { return; }
            var result = new CommandMessage(CommandType.INS_CAL_SEND_BACK_IMAGE, StatusCode.SUCCESS);
            // Under the keys the central reads (CentralControl.UpdateImageRawDataStream), as the focus stack.
            if (dfImage.PixelByteDepth == 1)
            {
                result.CommandParamsByte.Add(ApiConstants.apiKeys[ParamsId.PARAM_IMAGE], (byte[])dfImage.ImageData);
            }
            else if (dfImage.PixelByteDepth == 2)
            {
                result.CommandParamsUshort.Add(ApiConstants.apiKeys[ParamsId.PARAM_IMAGE], (ushort[])dfImage.ImageData);
            }
            result.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PARAM_IMAGE_META_DATA], Serialization.ToJson(dfImage));
            ProcessResult(result);
        }

        /// <summary>
        /// Stamps each image's channel info before sending it, which changes the images in the list
        /// itself. For example, three images at focus 1.25, 1.5 and 1.75 go out with indices 0, 1
        /// and 2, only the third marked last, and named Focus_1.250.png, Focus_1.500.png and
        /// Focus_1.750.png. The decimal separator follows the current culture.
        /// </summary>
        private void SendBackFocusStack(List<LxImage> images)
        {
            if (images == null) { return; }

            foreach (var (value, i) in images.Select((value, i) => (value, i)))
            {
                value.ChannelInfo.ChannelScanIndex = i;
                value.ChannelInfo.LastCartridgeScan = i == images.Count - 1;
                value.ChannelInfo.ImageDisplayName = "Focus_" + value.ChannelInfo.CapturePosition.Focus.ToString("F3") + ".png";

                var result = new CommandMessage(CommandType.INS_CAL_AUTO_FOCUS_TEST_SEND_BACK_IMAGE_STACK, StatusCode.SUCCESS);
                if (value.PixelByteDepth == 1)
                {
                    result.CommandParamsByte.Add(ApiConstants.apiKeys[ParamsId.PARAM_IMAGE], (byte[])value.ImageData);
                }
                else if (value.PixelByteDepth == 2)
                {
                    result.CommandParamsUshort.Add(ApiConstants.apiKeys[ParamsId.PARAM_IMAGE], (ushort[])value.ImageData);
                }
                result.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PARAM_IMAGE_META_DATA], Serialization.ToJson(value));
                ProcessResult(result);
            }
        }

        /// <summary>
        /// Same indexing and last-image flag as the focus stack, but with no display name and under
        /// the jig stack command.
        /// </summary>
        private void SendBackFiducalJigImagesStack(List<LxImage> images)
        {
            if (images == null) { return; }

            foreach (var (value, i) in images.Select((value, i) => (value, i)))
            {
                value.ChannelInfo.ChannelScanIndex = i;
                value.ChannelInfo.LastCartridgeScan = i == images.Count - 1;

                var result = new CommandMessage(CommandType.INS_CAL_AUTO_FIDUCIAL_JIG_SEND_BACK_IMAGE_STACK, StatusCode.SUCCESS);
                // Under the keys the central reads (CentralControl.UpdateImageRawDataStream).
                if (value.PixelByteDepth == 1)
                {
                    result.CommandParamsByte.Add(ApiConstants.apiKeys[ParamsId.PARAM_IMAGE], (byte[])value.ImageData);
                }
                else if (value.PixelByteDepth == 2)
                {
                    result.CommandParamsUshort.Add(ApiConstants.apiKeys[ParamsId.PARAM_IMAGE], (ushort[])value.ImageData);
                }

                result.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PARAM_IMAGE_META_DATA], Serialization.ToJson(value));

                ProcessResult(result);
            }
        }

        /// <summary>
        /// Null fiducials are ignored. The type is sent as given, possibly null.
        /// </summary>
        private void SendBackFiducial(DetectedFiducial detectedFiducial, string calType)
        {
            if (detectedFiducial == null) { return; }
            var result = new CommandMessage(CommandType.INS_CAL_SEND_BACK_FIDUCIAL, StatusCode.SUCCESS);
            // Under the keys the central reads (CentralControl.UpdateDetectedFiducial).
            result.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PARAM_CALIBRATION_TYPE], calType);
            result.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PARAM_DETECTED_SP], Serialization.ToJson(detectedFiducial));
            ProcessResult(result);
        }

        /// <summary>
        /// Each notch goes out under the same command id as the magnet detection reply. It is told
        /// apart by carrying the magnet-location key instead of the final list.
        /// </summary>
        private void SendBackMagnetNotch(DetectedMagnetNotchPair detectedMagnet)
        {
            if (detectedMagnet == null) { return; }
            var result = new CommandMessage(CommandType.INS_CAL_AUTO_MAGNET_DETECTION_START_RESPONDED, StatusCode.SUCCESS);
            result.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CAL_MAGNET_LOCATION], Serialization.ToJson(detectedMagnet));
            ProcessResult(result);
        }

        /// <summary>
        /// Each position goes out under the same command id as the cartridge detection reply. It is
        /// told apart by the single-position key, while the final reply uses the list key.
        /// </summary>
        private void SendBackMagnetCartridgePositions(CoreMagnetCartridgePositions dcc)
        {
            if (dcc == null) { return; }
            var result = new CommandMessage(CommandType.INS_CAL_AUTO_MAGNET_CARTRIDGE_DETECTION_START_RESPONDED, StatusCode.SUCCESS);
            // Under the single-position key; the list key is the final reply's (CentralControl.UpdateDetectedMagnetCartridgePositions).
            result.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PARAM_CARTRIDGE_DETECTION], Serialization.ToJson(dcc));
            ProcessResult(result);
        }
        #endregion CalibratorModule Commands
    }
}
