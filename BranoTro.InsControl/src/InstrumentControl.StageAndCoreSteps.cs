/*
 * Protocol-step handlers for InstrumentControl that move the XYZ stage, run core fiducial and
 * magnet detection, wait for the run temperature, shut the instrument down and toggle the
 * user-attention flag. Helpers parse step parameters. Each IOP_ handler receives
 * ProtocolEngineHandlerArgs. Most return true at once during a validation pass; otherwise they
 * log, set the LED state for the operation, send a CommandMessage through FunctionalCommand and
 * map its status to a bool. The detection steps set the shared raw-image fields and attach
 * ProcessImageListReturn to the calibrator module only for the length of the command. The
 * temperature wait uses the validation pass to size the step and, while running, re-plans its
 * duration from live estimates.
 */
using System;
using System.Globalization;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;

#region MicroPnP controls
using BrineTo.DataModel;

#endregion

#region Lexicon controls
using BranoTro.Common;
using BranoTro.Common.DataModel;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.Common.Extensions;
using BranoTro.Common.Strings.Properties;
using BranoTro.Common.OS;
using BranoTro.Common.UI;
using BranoTro.DAQmx;
using BranoTro.Experiment;
using BranoTro.Focus;
using BranoTro.ImageProcessing;
using BranoTro.InsControl;
using BranoTro.InsProtocol;
using BranoTro.SolmetoCamera;
using BranoTro.MessagingInterfaces;
using BranoTro.TecanPump;
using BranoTro.ClampMotor;
using BranoTro.Reports;
using BranoTro.TecTemperature;
using BranoTro.XYZStage;
using log4net;
using BranoTro.ExceptionHandler;
using Prism.Events;
using Unity;
using BranoTro.DerivedDevices;
using BranoTro.Common.Strings;
using System.Windows;
using System.Threading;
using System.IO;
using System.Runtime;
#endregion
using Microsoft.Win32;

namespace BranoTro.InsControl
{
    /// <summary>
    /// InstrumentControl controls all hardware modules, instrument status.
    /// </summary>
    public partial class InstrumentControl : IInstrumentControl
    {
        public bool IOP_MoveStageToPosition(ProtocolEngineHandlerArgs args)
        {
            // During validation no hardware is touched and the step is reported valid.
            if (args.ValidateOnly)
            {
                return true;
            }
 
            // Missing parameters keep these defaults: device coordinates, and for position the
            // components of a new Point3D.
            bool isDevice = true;
            Point3D position = new Point3D();
            if (args.Parameters.ContainsKey("IsDeviceCoordinate"))
            {
                isDevice = args.Parameters["IsDeviceCoordinate"].BooleanValue;
            }

            if (args.Parameters.ContainsKey("StagePositionX"))
            {
                position.X = args.Parameters["StagePositionX"].DoubleValue;
            }

            if (args.Parameters.ContainsKey("StagePositionY"))
            {
                position.Y = args.Parameters["StagePositionY"].DoubleValue;
            }

            if (args.Parameters.ContainsKey("StagePositionZ"))
            {
                position.Z = args.Parameters["StagePositionZ"].DoubleValue;
            }
            
            if (isDevice)
            {
                LCProtocolLog.Info("Move stage to device position " + position.ToString() + "...");
            }
            else
            {
                LCProtocolLog.Info("Move stage to instrument position " + position.ToString() + "...");
            }

            // The LED is set before the move command is sent.
            SetLEDDisplayState(args.Operation);

            var cmdMsg = new CommandMessage(CommandType.MOVE_STAGE_TO_POSITION);
            // Command parameters are strings, so the flag travels as bool.ToString text ("True" or
            // "False") and the position as JSON.
            cmdMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.IS_DEVICE], isDevice.ToString());
            cmdMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.STAGE_POSITION], BranoTro.Common.Serialization.ToJson(position));

            // RunActions returns the response directly, and only its status code decides the step
            // result.
            var cmdMsgRtn = FunctionalCommand.RunActions(cmdMsg);
            return cmdMsgRtn.IsStatusCodeOK;
        }

        public bool IOP_MoveStageToLockingPosition(ProtocolEngineHandlerArgs args)
        {
            if (args.ValidateOnly)
            {
                return true;
            }

            // The locking move always uses device coordinates.
            bool isDevice = true;
            var position = SystemConfig.XYZStage.LockingPosition;
            // With no locking position configured, the stage is sent to the origin (0, 0, 0).
            if (position == null)
            {
                position = new Point3D(0.0,0.0,0.0);
            }

            LCProtocolLog.Info("Move stage to device position " + position.ToString() + "...");

            SetLEDDisplayState(args.Operation);

            var cmdMsg = new CommandMessage(CommandType.MOVE_STAGE_TO_POSITION);
            cmdMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.IS_DEVICE], isDevice.ToString());
            cmdMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.STAGE_POSITION], BranoTro.Common.Serialization.ToJson(position));

            var cmdMsgRtn = FunctionalCommand.RunActions(cmdMsg);
            return cmdMsgRtn.IsStatusCodeOK;
        }

        /// <summary>
        /// Detect Core Fiducial
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        /// 
        public bool IOP_DetectCoreFiducials(ProtocolEngineHandlerArgs args)
        {
            if (args.ValidateOnly)
            {
                return true;
            }

            LCProtocolLog.Info("Detect Core Fiducials ...");
            SetLEDDisplayState(args.Operation);

            // Raw saving is on unless SaveRawFiducialScans turns it off; the image cap and step
            // duration fields are set to -1 and the next-scan time check is turned off for this
            // step.
            _saveRawImages = true;
            if (args.Parameters.ContainsKey("SaveRawFiducialScans"))
            {
                _saveRawImages = args.Parameters["SaveRawFiducialScans"].BooleanValue;
            }
            _stepMaxNumberOfImages = -1;

            // The start time comes from the protocol's active step, so this must run while a step
            // is active; a missing active experiment or step throws here.
            _stepStartTime = InstrumentData.ActiveExperiment.Protocol.GetActiveProtocolStep().StartedTime;
            _stepDurationInMin = -1;

            _checkNextScanTime = false;

            InitSaveingRawImage();
            // ProcessImageListReturn is attached only when the delegate has no handlers, so
            // repeated steps do not stack copies; it is detached as soon as RunActions returns.
            if (_calibratorModule.OnReturnImageList == null)
            {
                _calibratorModule.OnReturnImageList += ProcessImageListReturn;
            }
            CommandMessage message = new CommandMessage(CommandType.DETECT_CORE_FIDUCIALS);
            message.CommandParams.Add(ApiConstants.apiKeys[ParamsId.STEP_ID], args.Step.StepID);
            // The command's result is ignored, and the step always reports true.
            FunctionalCommand.RunActions(message);
            _calibratorModule.OnReturnImageList -= ProcessImageListReturn;

            return true;
        }
        public bool IOP_DetectCoreMagnets(ProtocolEngineHandlerArgs args)
        {
            if (args.ValidateOnly)
            {
                return true;
            }

            LCProtocolLog.Info("Detect Core Magnets ...");
            SetLEDDisplayState(args.Operation);

            _saveRawImages = true;
            if (args.Parameters.ContainsKey("SaveRawMagnetScans"))
            {
                _saveRawImages = args.Parameters["SaveRawMagnetScans"].BooleanValue;
            }
            _stepMaxNumberOfImages = -1;
            _stepStartTime = InstrumentData.ActiveExperiment.Protocol.GetActiveProtocolStep().StartedTime;
            _stepDurationInMin = -1;
            _checkNextScanTime = false;

            InitSaveingRawImage();
            if (_calibratorModule.OnReturnImageList == null)
            {
                _calibratorModule.OnReturnImageList += ProcessImageListReturn;
            }
            CommandMessage message = new CommandMessage(CommandType.DETECT_CORE_MAGNETS);
            message.CommandParams.Add(ApiConstants.apiKeys[ParamsId.STEP_ID], args.Step.StepID);
            // Unlike fiducial detection, the response here decides the experiment outcome.
            CommandMessage res = FunctionalCommand.RunActions(message);
            _calibratorModule.OnReturnImageList -= ProcessImageListReturn;

            bool status = res.IsStatusCodeOK;
            bool hasDeviation = false;
            if (res.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.HAS_DEVIATION]))
            {
                // bool.Parse accepts only "True" or "False" (any case, surrounding whitespace
                // allowed); any other text throws.
                hasDeviation = bool.Parse(res.CommandParams[ApiConstants.apiKeys[ParamsId.HAS_DEVIATION]]);
            }
            // A failed command marks the experiment as failed with the calibration-failed note. A
            // success marks it as passed, records whether a deviation was found and picks the
            // matching note.
            if (!status)
            {
                InstrumentData.ActiveExperiment.ExperimentResult = false;
                InstrumentData.ActiveExperiment.Notes = BranoTroStrings.CoreCalibrationFailedMessage;
            }
            else
            {
                InstrumentData.ActiveExperiment.ExperimentResult = true;
                InstrumentData.ActiveExperiment.DeviationFound = hasDeviation;
                InstrumentData.ActiveExperiment.Notes = hasDeviation ? BranoTroStrings.CoreCalibrationPassedWithDeviationMessage
                    : BranoTroStrings.CoreCalibrationPassedMessage;
            }
            // The step itself always succeeds; the calibration outcome is carried only by the
            // experiment fields set above.
            return true;
        }
        

        public bool IOP_ShutdownInstrument(ProtocolEngineHandlerArgs args)
        {
            if (args.ValidateOnly)
            {
                return true;
            }

            SetLEDDisplayState(args.Operation);
            // Null means that no marker file is created.
            string fileName = null;
            if (args.Parameters.ContainsKey("TextFileNameToBeCreatedInConfigDirectory"))
            {
                fileName = args.Parameters["TextFileNameToBeCreatedInConfigDirectory"].Value;
            }

            var message = new CommandMessage(CommandType.SHUTDOWN_INSTRUMENT);
            CommandMessage res = FunctionalCommand.RunActions(message);
            // Nothing below runs unless the shutdown command succeeded.
            if (res.IsStatusCodeOK)
            {
                if (fileName != null)
                {
                    // The name is combined with the BIN application path; an absolute name
                    // replaces that base entirely. File.CreateText overwrites an existing file and
                    // leaves it empty, and Dispose closes the handle at once.
                    fileName = Path.Combine(BranoTroEnvironment.GetApplicationPath(BranoTroPath.BIN), fileName);
                    File.CreateText(fileName).Dispose();
                }

                // wait for 1 second to ensure the above complete
                Thread.Sleep(1000);
                // Scheduled tasks are cleared only when the scheduler exists.
                _scheduledTasks?.ClearTasks();

                // A simulated system only shows a message box; real hardware runs shutdown.exe
                // with -s -t 5, a full shutdown after a five-second delay.
                if (SystemConfig.IsSimulated)
                {
                    MessageBox.Show("System shutdown is requested.");
                }
                else
                {
                    Process.Start("shutdown.exe", "-s -t 5");
                }
            }
            return res.IsStatusCodeOK;
        }

        public bool IOP_EnableUserAttention(ProtocolEngineHandlerArgs args)
        {
            // Both attention handlers send the same callback and differ only in the
            // ACCESS_REQUIRED text, "True" here and "False" below. Neither one checks
            // ValidateOnly, and both always return true.
            var callbackCmd = new CommandMessage(CommandType.UPDATE_USER_ACCESS_REQUIRED);
            callbackCmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ACCESS_REQUIRED], true.ToString());
            RunCallbackCommand(callbackCmd);
            return true;
        }

        public bool IOP_DisableUserAttention(ProtocolEngineHandlerArgs args)
        {
            var callbackCmd = new CommandMessage(CommandType.UPDATE_USER_ACCESS_REQUIRED);
            callbackCmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ACCESS_REQUIRED], false.ToString());
            RunCallbackCommand(callbackCmd);
            return true;
        }

        private SampleFlowModulation GetSampleFlowModulation(ProtocolEngineHandlerArgs args)
        {
            // Returns null unless the step sets SampleFlowModulation to true. Otherwise missing
            // values fall back to 1.0 for the standard volume, the standard speed and the pump 1
            // second-part speed, 0.0 for the additional volume, and 0 for the pump.
            bool isFlowModulation = false;
            if (args.Parameters.ContainsKey("SampleFlowModulation"))
            {
                isFlowModulation = args.Parameters["SampleFlowModulation"].BooleanValue;
            }
            if (!isFlowModulation) return null;
            
            double standardFlowVolumeInPercent = 1.0, standardFlowSpeedInPercent = 1.0, secondPartAdditionalVolumeInPercent = 0.0, secondPartPump1FlowSpeedInPercent = 1.0;
            int secondPartPump = 0;
            if (args.Parameters.ContainsKey("StandardFlowVolumeInPercent"))
            {
                standardFlowVolumeInPercent = args.Parameters["StandardFlowVolumeInPercent"].DoubleValue;
            }
            if (args.Parameters.ContainsKey("StandardFlowSpeedInPercent"))
            {
                standardFlowSpeedInPercent = args.Parameters["StandardFlowSpeedInPercent"].DoubleValue;
            }
            if (args.Parameters.ContainsKey("SecondPartAdditionalVolumeInPercent"))
            {
                secondPartAdditionalVolumeInPercent = args.Parameters["SecondPartAdditionalVolumeInPercent"].DoubleValue;
            }
            if (args.Parameters.ContainsKey("SecondPartFlowPump"))
            {
                secondPartPump = args.Parameters["SecondPartFlowPump"].IntValue;
            }
            if (args.Parameters.ContainsKey("SecondPartPump1FlowSpeedInPercent"))
            {
                secondPartPump1FlowSpeedInPercent = args.Parameters["SecondPartPump1FlowSpeedInPercent"].DoubleValue;
            }

            return new SampleFlowModulation(standardFlowVolumeInPercent, standardFlowSpeedInPercent, 
                secondPartAdditionalVolumeInPercent, secondPartPump, secondPartPump1FlowSpeedInPercent);
        }

        private SampleLoadModulation GetSampleLoadModulation(ProtocolEngineHandlerArgs args)
        {
            // The expected format is temperature,percent pairs joined by '|'. For example, with
            // "1,0.5|2,1.25" and a run temperature whose int value is 2, the first pair is skipped
            // and 1.25 is used.
            string sampleLoadModulation = null;
            if (args.Parameters.ContainsKey("SampleLoadModulation"))
            {
                sampleLoadModulation = args.Parameters["SampleLoadModulation"].Value;
            }
            if (sampleLoadModulation == null) return null;

            // NaN stands for "no matching pair", so the end of the method can tell a match from
            // none.
            double volumeAdjustmentInPercent = double.NaN;
            var settings = sampleLoadModulation.Split('|');
            foreach (var set in settings)
            {
                // A malformed pair, such as one without a comma or with non-numeric text, throws
                // inside the try and is skipped silently, and the loop moves on.
                try
                {
                    var item = set.Split(',');
                    if ((int)InstrumentData.ActiveExperiment.RunTemperature == int.Parse(item[0]))
                    {
                        // Invariant culture requires '.' as the decimal separator; a ',' cannot
                        // appear in the value anyway, because it splits the pair.
                        volumeAdjustmentInPercent = double.Parse(item[1], CultureInfo.InvariantCulture);
                        // The first pair that matches the run temperature wins.
                        break;
                    }
                }
                catch
                {
                }
            }

            if (!double.IsNaN(volumeAdjustmentInPercent))
            {
                return new SampleLoadModulation(volumeAdjustmentInPercent);
            }
            // No matching pair, or only malformed ones, gives no adjustment object.
            return null;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <param name="isCool">if isCool or isWarm is true, WaitForTemperatureToReach will also compare whether the current
        /// run temperature at a step is the same as the run temperature of the experiment</param>
        /// <param name="isWarm">see isCool</param>
        /// <returns></returns>
        private bool WaitForTemperatureToReach(ProtocolEngineHandlerArgs args, bool isCool, bool isWarm)
        {
            // During validation the step is sized rather than run: the estimated change time for
            // the run temperature becomes the step duration.
            if (args.ValidateOnly)
            {
                var cmdMsg = new CommandMessage(CommandType.GET_TEMPERATURE_ESTIMATE_CHANGE_TIME);
                cmdMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.TEMPERATURE_TYPE], InstrumentData.ActiveExperiment.RunTemperature.ToString());
                CommandMessage msgRtn1 = FunctionalCommand.RunQuery(cmdMsg);
                if (msgRtn1.IsStatusCodeOK)
                {
				    var timeChange = msgRtn1.GetQueryValueDouble();
                    // A missing estimate, or a failed query, leaves the step untouched.
                    if (timeChange != null)
                    {
                        double estimatedChangeTime = (double)msgRtn1.GetQueryValueDouble();
                        // The cast truncates, so an estimate of 0.9 s gives 0 and takes the else
                        // branch.
                        int theTime = (int)estimatedChangeTime;
                        // The step counts as active only when both its isCool and isWarm flags
                        // equal those of the experiment's run temperature.
                        bool stepIsActive = (isCool == InstrumentData.ActiveExperiment.RunTemperature.GetIsCool()) &&
                            (isWarm == InstrumentData.ActiveExperiment.RunTemperature.GetIsWarm());
                        // With a positive estimate and a temperature that requires control, the
                        // step gets that duration and becomes a no-op only if it is inactive.
                        // Otherwise it has no duration and is always skipped.
                        if (theTime > 0 && InstrumentData.ActiveExperiment.RunTemperature.GetRequireControl())
                        {
                            args.Step.DurationSeconds = theTime;
                            args.Operation.IsNoOpForThisRun = !stepIsActive;
                        }
                        else
                        {
                            args.Step.DurationSeconds = null;
                            args.Operation.IsNoOpForThisRun = true;
                        }
                    }
                }
                return true;
            }

            LCProtocolLog.Info("Wait for Temperature to Reach " + InstrumentData.ActiveExperiment.RunTemperature + " ...");
            SetLEDDisplayState(args.Operation);

            // This start time anchors the elapsed-time arithmetic used to re-plan the duration
            // below.
            var tempChangeStartTime = DateTime.Now;
            var message = new CommandMessage(CommandType.IS_TEMPERATURE_REACHED);
            CommandMessage msgRtn = FunctionalCommand.RunQuery(message);
            // GetQueryValueBool returns a nullable bool, so a null answer keeps polling just like
            // false. The loop ends when the target is reached, when a query fails, or when the
            // user cancels.
            while (msgRtn.IsStatusCodeOK && msgRtn.GetQueryValueBool() != true)
            {
                if (args.CancelTokens.IsCancellationRequested && args.CancelTokens.IsFromCancellationToken())
                {
                    break;
                }

                System.Threading.Thread.Sleep(1000);

                // prepare for the next call
                message.CommandID = (int)CommandType.IS_TEMPERATURE_REACHED;
                msgRtn = FunctionalCommand.RunQuery(message);

                double newTimeEsimation = double.NaN;
                // A new estimate is optional; without TIME_TO_REACH the duration is left alone for
                // this poll.
                if (msgRtn.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.TIME_TO_REACH]))
                {
                    newTimeEsimation = double.Parse(msgRtn.CommandParams[ApiConstants.apiKeys[ParamsId.TIME_TO_REACH]], CultureInfo.InvariantCulture);
                }

                if (!double.IsNaN(newTimeEsimation))
                {
                    // DurationSeconds must hold a value whenever an estimate arrives, because the
                    // nullable cast throws otherwise.
                    var durationRemainedAccordingToEstimation = (double)args.Step.DurationSeconds - (DateTime.Now - tempChangeStartTime).TotalSeconds;
                    // && binds tighter than ||, so re-planning happens when the estimate and the
                    // remaining time differ by over 30 s, or by over 5 s once under a minute is
                    // estimated. Example: a duration of 600 with 100 s elapsed leaves 500; an
                    // estimate of 560 differs by 60, so the total becomes 600 + 60 = 660.
                    if (Math.Abs(durationRemainedAccordingToEstimation - newTimeEsimation) > 30 ||
                        Math.Abs(durationRemainedAccordingToEstimation - newTimeEsimation) > 5 && newTimeEsimation < 60)
                    {
                        int newTotalDurationSeconds = (int)args.Step.DurationSeconds +
                             (int)(newTimeEsimation - durationRemainedAccordingToEstimation);
                        // A total that is not positive is ignored, and the previous duration is
                        // kept.
                        if (newTotalDurationSeconds > 0)
                        {
                            args.Step.DurationSeconds = newTotalDurationSeconds;
                            // The engine and the callback listeners both receive the new total.
                            ProtocolEngine.UpdateActiveStepDuration();

                            CommandMessage cmd1 = new CommandMessage(CommandType.NOTIFICATION_TEMPERATURE_ESIMATE_CHANGE_TIME);
                            cmd1.CommandParams.Add(ApiConstants.apiKeys[ParamsId.TIME_TO_REACH], args.Step.DurationSeconds.ToString());
                            RunCallbackCommand(cmd1);
                        }
                    }
                }
            }

            // However the loop ended, the final temperature is checked against its tolerance; the
            // same message object is reused with a new CommandID.
            message.CommandID = (int)CommandType.IS_TEMPERATURE_REACHED_WITHIN_TOLERANCE;
            msgRtn = FunctionalCommand.RunQuery(message);
            bool isUserCanceling = args.CancelTokens.IsCancellationRequested && args.CancelTokens.IsFromCancellationToken();
            // A warning is raised only if the tolerance query succeeded, reported the temperature
            // out of tolerance, and the user did not cancel.
            if (msgRtn.IsStatusCodeOK && msgRtn.GetQueryValueBool() != true && !isUserCanceling)
            {
                message.CommandID = (int)CommandType.GET_TEMPERATURE_DEVIATION;
                msgRtn = FunctionalCommand.RunQuery(message);
                // .Value throws if an OK response carries no bool; the warning path below runs
                // only when this query does not report a deviation.
                bool hasDeviation = msgRtn.IsStatusCodeOK && msgRtn.GetQueryValueBool().Value;
                if (!hasDeviation)
                {
                    double temperature_deviation = 1.0;
                    if (msgRtn.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.DEVIATION]))
                    {
                        // Math.Max keeps the reported deviation at least 1.0 (0.4 becomes 1.0).
                        // Math.Max returns NaN when given NaN, and the IsNaN branch below catches
                        // that case.
                        temperature_deviation = Math.Max(1.0, double.Parse(msgRtn.CommandParams[ApiConstants.apiKeys[ParamsId.DEVIATION]], CultureInfo.InvariantCulture));
                    }

                    // The step is set to advance automatically, and the warning is attached to the
                    // operation instead of failing the step.
                    args.Operation.AdvanceType = ProtocolAdvance.AUTO;
                    if (double.IsNaN(temperature_deviation))
                    {
                        args.Operation.OperationWarning = BranoTroStrings.CannotReachTemperature;
                    }
                    else if (InstrumentData.ActiveExperiment.RunTemperature.GetIsWarm())
                    {
                        // F0 rounds the deviation to a whole number, so 2.6 shows as 3, while the
                        // log line below keeps two decimals.
                        args.Operation.OperationWarning = string.Format(BranoTroStrings.CannotReachTemperatureWithCoolDeviation,
                            temperature_deviation.ToString("F0"));
                    }
                    else
                    {
                        args.Operation.OperationWarning = string.Format(BranoTroStrings.CannotReachTemperatureWithWarmDeviation,
                            temperature_deviation.ToString("F0"));
                    }

                    string msgFmt = "Can not reach the requested protocol temperature.  Deviation: " + temperature_deviation.ToString("F2") + ".";
                    LCLog.Warn(msgFmt);
                }
            }

            // The result reflects the last query sent: the deviation query when one was sent, and
            // the tolerance query otherwise.
            return msgRtn.IsStatusCodeOK;
        }

        private List<Tuple<string, double>> GetScanPositions(string position_str)
        {
            // Parses name,value pairs joined by '|' and trims the spaces, so " A , 1.5|B,2" yields
            // (A, 1.5) and (B, 2.0). Unlike the load-modulation parser, a malformed pair throws to
            // the caller.
            var results = new List<Tuple<string, double>>();

            var items = position_str.Split('|');
            foreach (var item in items)
            {
                var pattern = item.Split(',');
                results.Add(new Tuple<string, double>(pattern[0].Trim(), double.Parse(pattern[1].Trim(), CultureInfo.InvariantCulture)));
            }

            return results;
        }

        #region Forward type declarations

        /// <summary>
        /// Handlers of this shape take a command message and return only a success flag.
        /// </summary>
        private delegate bool COMMAND_HANDLER(
            CommandMessage theCmd);

        #endregion Forward type declarations
    }
}
