/*
 * Carries out the thermal, cartridge, wait and sample steps of an instrument protocol, one handler
 * per protocol operation. Each handler runs in two modes: with ValidateOnly set, it only prepares
 * the step by setting its duration, its description or whether it is a no-op for this run, and
 * returns true; otherwise it sends commands through FunctionalCommand and usually returns whether
 * the last status was OK. Long steps poll the instrument once or twice a second until a status
 * flips or cancellation is requested. The sample steps share the image-list handler on
 * _imagingModule and the raw-image fields with ProcessImageListReturn.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Timers;
using BranoTro.Common;
using BranoTro.Common.DataModel;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.Common.Service;
using BranoTro.Common.Strings;
using BranoTro.ExceptionHandler;
using BranoTro.Experiment;
using BranoTro.InsProtocol;
using BranoTro.MessagingInterfaces;
using BranoTro.Reports;
using BrineTo.DataModel;

namespace BranoTro.InsControl
{
    #region InstrumentControl

    public partial class InstrumentControl : IInstrumentControl
    {
        #region Start IOP Functions

        public bool IOP_ConditioningCore(ProtocolEngineHandlerArgs args)
        {
            // During validation the step length comes from the instrument's equilibrium time for
            // the run temperature. A reply of 95.7 is truncated to 95 seconds, and the step runs.
            // A reply of 0.4 truncates to 0, so the duration is cleared and the step is marked a
            // no-op. A failed query or an empty value leaves both settings as they were, and
            // validation still returns true.
            if (args.ValidateOnly)
            {
                var commandMsg = new CommandMessage(CommandType.GetTemperatureEquilibriumTimeForCondition);
                commandMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.TargetTemperature], InstrumentData.ActiveExperiment.RunTemperature.ToString());
                var statusMsg = FunctionalCommand.RunQuery(commandMsg);
                if (statusMsg.IsStatusCodeOK)
                {
                    if (statusMsg.GetQueryValueDouble().HasValue)
                    {
                        int timeSec = (int)statusMsg.GetQueryValueDouble().Value;
                        if (timeSec > 0)
                        {
                            args.Step.DurationSeconds = timeSec;
                            args.Operation.IsNoOpForThisRun = false;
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

            LCProtocolLog.Info("Wait for conditioning core to complete " + InstrumentData.ActiveExperiment.RunTemperature.ToString() + " ...");

            SetLEDDisplayState(args.Operation);

            // Conditioning is started first, and then the temperature-protocol status is polled
            // about once a second. Polling stops when the status reads true or a query fails. The
            // result is the OK flag of the last query.
            var startMsg = new CommandMessage(CommandType.StartConditioning);
            FunctionalCommand.RunActions(startMsg);

            CommandMessage queryMsg = new CommandMessage(CommandType.GetTemperatureProtocolStatus);
            var statusMsg2 = FunctionalCommand.RunQuery(queryMsg);

            // A null status value counts as not done, so polling continues.
            while (statusMsg2.IsStatusCodeOK && statusMsg2.GetQueryValueBool() != true)
            {
                // A cancellation breaks out only when IsFromCancellationToken also holds. The last
                // status was OK, so a step cancelled this way still returns true.
                if (args.CancelTokens.IsCancellationRequested && args.CancelTokens.IsFromCancellationToken()) break;

                System.Threading.Thread.Sleep(1000);
                // The same message object is reused for every poll, and its CommandID is set again
                // before each query.
                queryMsg.CommandID = (int) CommandType.GetTemperatureProtocolStatus;
                statusMsg2 = FunctionalCommand.RunQuery(queryMsg);
            }

            return statusMsg2.IsStatusCodeOK;
        }


        public bool IOP_WaitingForCool(ProtocolEngineHandlerArgs args)
        {
            // Both temperature waits go through WaitForTemperatureToReach, and the two flags are
            // swapped between cooling and warming.
            return WaitForTemperatureToReach(args,true,false);
        }

        public bool IOP_WaitingForWarm(ProtocolEngineHandlerArgs args)
        {
            return WaitForTemperatureToReach(args, false, true);
        }

        public bool IOP_PreCollectionTemperature(ProtocolEngineHandlerArgs args)
        {
            if (args.ValidateOnly)
            {
                var enableParam = false;
                // Pre-collection runs only when the EnablePreCollection parameter is present and
                // true. If it is absent or false, the step becomes a no-op with no duration, and
                // the instrument is not queried.
                if (args.Parameters.ContainsKey("EnablePreCollection"))
                {
                    enableParam = args.Parameters["EnablePreCollection"].BooleanValue;
                }

                if (!enableParam)
                {
                    args.Step.DurationSeconds = null;
                    args.Operation.IsNoOpForThisRun = true;
                    return true;
                }

                var commandMsg = new CommandMessage(CommandType.GetTemperatureEquilibriumTimeForPreCollection);
                commandMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.TargetTemperature], InstrumentData.ActiveExperiment.RunTemperature.ToString());
                var statusMsg = FunctionalCommand.RunQuery(commandMsg);
                if (statusMsg.IsStatusCodeOK)
                {
                    if (statusMsg.GetQueryValueDouble().HasValue)
                    {
                        // The value is truncated like the conditioning time: 59.9 becomes 59
                        // seconds. The truncated number, even 0, is also stored as the
                        // experiment's ExtendedLevitationDesignDuration.
                        double holdSec = statusMsg.GetQueryValueDouble().Value;
                       
                        // map to int
                        int timeSec = (int) holdSec;
                        if (timeSec > 0)
                        {
                            args.Step.DurationSeconds = timeSec;
                            args.Operation.IsNoOpForThisRun = false;
                        }
                        else
                        {
                            args.Step.DurationSeconds = null;
                            args.Operation.IsNoOpForThisRun = true;
                        }
                        InstrumentData.ActiveExperiment.ExtendedLevitationDesignDuration = timeSec;
                    }
                }
                return true;
            }

            LCProtocolLog.Info("Wait for conditioning collection to complete " + InstrumentData.ActiveExperiment.RunTemperature.ToString() + " ...");

            SetLEDDisplayState(args.Operation);

            var startMsg = new CommandMessage(CommandType.StartConditioningForCollection);
            FunctionalCommand.RunActions(startMsg);

            var queryMsg = new CommandMessage(CommandType.GetTemperatureProtocolStatus);
            var statusMsg2 = FunctionalCommand.RunQuery(queryMsg);

            // The remaining time is measured from the moment the first status query returns.
            var startTime = DateTimeOffset.Now;
            while (statusMsg2.IsStatusCodeOK && statusMsg2.GetQueryValueBool() != true)
            {
                if (args.CancelTokens.IsCancellationRequested && args.CancelTokens.IsFromCancellationToken()) break;

                System.Threading.Thread.Sleep(1000);
                queryMsg.CommandID = (int) CommandType.GetTemperatureProtocolStatus;
                statusMsg2 = FunctionalCommand.RunQuery(queryMsg);

                // Remaining seconds equal the validated duration minus the elapsed time. With a
                // duration of 120 s and 112 s elapsed, 8 s remain. That is at or below 10, so
                // WarmLaserModules is sent. From then on it is sent again on every poll until the
                // loop ends. If DurationSeconds is null, the lifted subtraction gives null, the
                // comparison is false, and no warm command is sent.
                var sec = (args.Step.DurationSeconds - (DateTimeOffset.Now - startTime).TotalSeconds);
                double warmSeconds = 10;
                if (sec <= warmSeconds)
                {
                    var warmMsg = new CommandMessage(CommandType.WarmLaserModules);
                    FunctionalCommand.RunActions(warmMsg);
                }
            }
            // On leaving the loop, ProcessImageListReturn is removed from the imaging module's
            // image-list event.
            _imagingModule.OnReturnImageList -= ProcessImageListReturn;

            return statusMsg2.IsStatusCodeOK;
        }

        public bool IOP_StartThermalProtocol(ProtocolEngineHandlerArgs args)
        {
            if (args.ValidateOnly)
            {
                // The thermal protocol is skipped when the run temperature needs no thermal
                // control.
                if (!IsRunThermalControlRequired(InstrumentData.ActiveExperiment.RunTemperature))
                {
                    args.Operation.IsNoOpForThisRun = true;
                }
                return true;
            }

            LCProtocolLog.Info("Start thermal protocol for " + InstrumentData.ActiveExperiment.RunTemperature.ToString() + " ...");

            SetLEDDisplayState(args.Operation);

            CommandMessage commandMsg = new CommandMessage(CommandType.StartThermalProtocol);

            var statusMsg = FunctionalCommand.RunActions(commandMsg);

            // After the command the thread pauses half a second. The same pause follows the other
            // thermal and post-run commands below.
            System.Threading.Thread.Sleep(500);

            return statusMsg.IsStatusCodeOK;
        }

        public bool IOP_StopThermalProtocol(ProtocolEngineHandlerArgs args)
        {
            if (args.ValidateOnly)
            {
                // Stopping is also skipped when the experiment records that the temperature
                // protocol already ended during the run.
                if ((!IsRunThermalControlRequired(InstrumentData.ActiveExperiment.RunTemperature)) || InstrumentData.ActiveExperiment.TemperatureProtocolEndedDuringRun)
                {
                    args.Operation.IsNoOpForThisRun = true;
                }
                return true;
            }

            LCProtocolLog.Info("Stop thermal protocol for " + InstrumentData.ActiveExperiment.RunTemperature.ToString() + " ...");

            SetLEDDisplayState(args.Operation);

            CommandMessage commandMsg = new CommandMessage(CommandType.StopThermalProtocol);
            var statusMsg = FunctionalCommand.RunActions(commandMsg);

            System.Threading.Thread.Sleep(500);

            return statusMsg.IsStatusCodeOK;
        }

        public bool IOP_StartPostRunHeating(ProtocolEngineHandlerArgs args)
        {
            if (args.ValidateOnly)
            {
                if (!IsPostRunHeatingRequired(InstrumentData.ActiveExperiment.RunTemperature))
                {
                    args.Operation.IsNoOpForThisRun = true;
                }
                return true;
            }

            LCProtocolLog.Info("Start post-run heating for " + InstrumentData.ActiveExperiment.RunTemperature.ToString() + " ...");

            SetLEDDisplayState(args.Operation);

            var useSystemPostRunProtocol = false;
            // UseSystemPostRunProtocol defaults to false when the parameter is absent. Its value
            // is passed to the instrument as SkipStartTemperatureProtocol.
            if (args.Parameters.ContainsKey("UseSystemPostRunProtocol"))
            {
                useSystemPostRunProtocol = args.Parameters["UseSystemPostRunProtocol"].BooleanValue;
            }

            // always schedule post run heating if required. use a pre-registered protocol
            // as appropriate. 

            CommandMessage commandMsg = new CommandMessage(CommandType.StartPostRunHeating);
            commandMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.SkipStartTemperatureProtocol], useSystemPostRunProtocol.ToString());
            var statusMsg = FunctionalCommand.RunActions(commandMsg);

            System.Threading.Thread.Sleep(500);

            // The instrument state becomes PostRunHeating whether or not the command succeeded.
            SetInstrumentState(InstrumentState.PostRunHeating);

            // The post-run task is scheduled here only when the system post-run protocol is not
            // used.
            if (!useSystemPostRunProtocol)
            {
                AddScheduledPostRunTaskIfRequired(InstrumentData.ActiveExperiment.RunTemperature);
            }
            return statusMsg.IsStatusCodeOK;
        }

        public bool IOP_StopPostRunHeating(ProtocolEngineHandlerArgs args)
        {
            if (args.ValidateOnly)
            {
                // In validation the instrument is asked about the type of its current temperature
                // protocol. Only an explicit false reply makes this stop a no-op. A true reply
                // makes it run. A failed query or a null value leaves the no-op flag untouched.
                CommandMessage queryMsg = new CommandMessage(CommandType.GetTemperatureProtocolTypeForCurrentProtocol);
                var statusMsg1 = FunctionalCommand.RunQuery(queryMsg);
                if (statusMsg1.IsStatusCodeOK)
                {
                    if (statusMsg1.GetQueryValueBool().HasValue)
                    {
                        args.Operation.IsNoOpForThisRun = statusMsg1.GetQueryValueBool() == false;
                    }
                }
                return true;
            }

            LCProtocolLog.Info("Stop post-run heating for " + InstrumentData.ActiveExperiment.RunTemperature.ToString() + " ...");

            SetLEDDisplayState(args.Operation);

            // Post-run heating is stopped with the same StopThermalProtocol command as the thermal
            // protocol. Afterwards the state becomes ExperimentPaused and the experiment state is
            // refreshed, even if the command failed.
            CommandMessage commandMsg = new CommandMessage(CommandType.StopThermalProtocol);
            var statusMsg = FunctionalCommand.RunActions(commandMsg);

            System.Threading.Thread.Sleep(500);
            SetInstrumentState(InstrumentState.ExperimentPaused);

            UpdateInstrumentExperimentState();

            return statusMsg.IsStatusCodeOK;
        }

        public bool IOP_ResumePostRunHeating(ProtocolEngineHandlerArgs args)
        {
            if (args.ValidateOnly)
            {
                if (!IsResumePostRunHeatingRequired(InstrumentData.ActiveExperiment.RunTemperature))
                {
                    args.Operation.IsNoOpForThisRun = true;
                }
                return true;
            }

            LCProtocolLog.Info("Resume post-run heating for " + InstrumentData.ActiveExperiment.RunTemperature.ToString() + " ...");

            SetLEDDisplayState(args.Operation);

            CommandMessage commandMsg = new CommandMessage(CommandType.StartPostRunHeating);
            // Resuming reuses StartPostRunHeating with EnableResumePostRunHeating set to "True".
            // Unlike the first start, it does not schedule a post-run task.
            commandMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.EnableResumePostRunHeating], true.ToString());
            var statusMsg = FunctionalCommand.RunActions(commandMsg);

            System.Threading.Thread.Sleep(500);

            SetInstrumentState(InstrumentState.PostRunHeating);

            return statusMsg.IsStatusCodeOK;
        }

        public bool IOP_DispenseSamples(ProtocolEngineHandlerArgs args)
        {
            if (args.ValidateOnly)
            {
                // When SkipSampleDispensingStep is set, the step is a no-op and the instrument is
                // not queried for a description.
                if (args.Parameters.ContainsKey("SkipSampleDispensingStep") && args.Parameters["SkipSampleDispensingStep"].BooleanValue)
                {
                    args.Operation.IsNoOpForThisRun = true;
                    return true;
                } 
                
                var commandMsg = new CommandMessage(CommandType.GetSampleStepMessageToAddToDesc);
                commandMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.SampleStep], SampleStep.Dispense.ToString());
                var statusMsg = FunctionalCommand.RunQuery(commandMsg);
                if (statusMsg.IsStatusCodeOK)
                {
                    // The operation description is replaced only when the instrument returns a
                    // non-null string.
                    if (statusMsg.GetQueryValueString() != null)
                    {
                        args.Operation.Description = statusMsg.GetQueryValueString();
                    }
                }
                return true;
            }

            // At run time dispensing only updates the LED display and always succeeds.
            SetLEDDisplayState(args.Operation);
            return true;
        }

        public bool IOP_RemoveCartridge(ProtocolEngineHandlerArgs args)
        {
            if (args.ValidateOnly)
            {
                return true;
            }

            SetLEDDisplayState(args.Operation);

            // The handler waits until the door query stops reporting a chip, checking every half
            // second. Unlike the thermal loops, any cancellation request ends the wait. The result
            // is the OK flag of the last query, so a cancelled wait still returns true.
            var chipInDoor = _functionalCommand.RunQuery(new CommandMessage(CommandType.GetChipDoorState));
            while (chipInDoor.IsStatusCodeOK && chipInDoor.GetQueryValueBool() == true)
            {
                if (args.CancelTokens.IsCancellationRequested) break;

                System.Threading.Thread.Sleep(500);
                chipInDoor = _functionalCommand.RunQuery(new CommandMessage(CommandType.GetChipDoorState));
            }

            return chipInDoor.IsStatusCodeOK;
        }

        public bool IOP_InsertCartridge(ProtocolEngineHandlerArgs args)
        {
            if (args.ValidateOnly)
            {
                return true;
            }

            SetLEDDisplayState(args.Operation);

            // The first door reading is taken before a one-second pause. The loop then keeps
            // polling every half second while no chip is reported.
            var chipInDoor = _functionalCommand.RunQuery(new CommandMessage(CommandType.GetChipDoorState));
            System.Threading.Thread.Sleep(1000);
            while (chipInDoor.IsStatusCodeOK && chipInDoor.GetQueryValueBool() == false)
            {
                if (args.CancelTokens.IsCancellationRequested) break;

                System.Threading.Thread.Sleep(500);
                chipInDoor = _functionalCommand.RunQuery(new CommandMessage(CommandType.GetChipDoorState)); 
            }

            return chipInDoor.IsStatusCodeOK;
        }

        public bool IOP_Wait(ProtocolEngineHandlerArgs args)
        {
            if (args.ValidateOnly)
            {
                // A Wait operation without a duration fails validation with an exception, so the
                // run never reaches the Value access below.
                if (!args.Operation.DurationSeconds.HasValue)
                {
                    throw new BranoTroException(SolmetoErrorCodes.BRANOTRO_INS_PROTOCOL_ERROR, "Duration is not defined");
                }
                return true;
            }

            SetLEDDisplayState(args.Operation);

            try
            {
                // The wait runs as a cancellable delay: 30 seconds becomes 30000 ms. Blocking on
                // GetResult turns cancellation of AllCT into TaskCanceledException, and the step
                // then returns false.
                var task = System.Threading.Tasks.Task.Delay(args.Operation.DurationSeconds.Value * 1000, args.CancelTokens.AllCT);
                task.GetAwaiter().GetResult();
            }
            catch (System.Threading.Tasks.TaskCanceledException)
            {
                LCProtocolLog.Info("Wait canceled");
                return false;
            }
            LCProtocolLog.Info(string.Format("Waited for {0} sec", args.Operation.DurationSeconds.Value));
            return true;
        }

        public bool IOP_NoOp(ProtocolEngineHandlerArgs args)
        {
            if (args.ValidateOnly)
            {
                return true;
            }

            SetLEDDisplayState(args.Operation);
            return true;
        }

        public bool IOP_LoadSampleInChannel(ProtocolEngineHandlerArgs args)
        {
            // The load modulation is read before the mode check, so validation and loading use the
            // same custom parameters. When they are null, no modulation object is sent.
            var customParams = GetSampleLoadModulation(args);
            
            if (args.ValidateOnly)
            {
                if (args.Parameters.ContainsKey("SkipSampleLoadingStep") && args.Parameters["SkipSampleLoadingStep"].BooleanValue)
                {
                    args.Operation.IsNoOpForThisRun = true;
                    return true;
                }

                var commandMsg = new CommandMessage(CommandType.GetMotorTravelTimeForLoadSampleInChannels);
                commandMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.SampleStep], SampleStep.Load.ToString());
                if (customParams != null)
                {
                    commandMsg.CommandParamObjects.Add(ApiConstants.apiKeys[ParamsId.SampleModulation], customParams);
                }

                var statusMsg = FunctionalCommand.RunQuery(commandMsg);
                if (statusMsg.IsStatusCodeOK)
                {
                    if (statusMsg.GetQueryValueDouble().HasValue)
                    {
                        // The instrument's travel time is multiplied by 60 and truncated, so 2.5
                        // becomes 150 seconds. A failed query leaves the step duration unchanged.
                        args.Step.DurationSeconds = (int)(statusMsg.GetQueryValueDouble().Value * 60);
                    }
                }
                return true;
            }

            SetLEDDisplayState(args.Operation);

            // ProcessImageListReturn is detached before loading, so image lists that arrive during
            // this step skip that handler.
            _imagingModule.OnReturnImageList -= ProcessImageListReturn;
            var loadMsg = new CommandMessage(CommandType.LoadSampleInChannel);

            // The channels of enabled samples are sent as a JSON list, and the same list is
            // logged.
            List<int> chanells = InstrumentData.ActiveExperiment.GetChannelsOfEnabledChannels();
            string chanellsJson = Serialization.ToJson(chanells);
            loadMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ChannelsToLoad], chanellsJson);
            if (customParams != null)
            {
                loadMsg.CommandParamObjects.Add(ApiConstants.apiKeys[ParamsId.SampleModulation], customParams);
            }

            LCProtocolLog.Info("Loading lanes: " + Utility.ListToString(chanells));

            var results = FunctionalCommand.RunActions(loadMsg);           
            return results.IsStatusCodeOK;        
        }

        public bool IOP_FlowSamples(ProtocolEngineHandlerArgs args)
        {
            // Runs with individual sample collection are handed to IOP_FlowIndvSamples in both
            // modes, before any of the checks below.
            if (InstrumentData.ActiveExperiment.IndividualSampleCollection)
            {
                return IOP_FlowIndvSamples(args);
            }

            var customParams = GetSampleFlowModulation(args);
            if (args.ValidateOnly)
            {
                // As with loading, a set SkipSampleFlowStep makes the step a no-op. Otherwise the
                // duration is taken from the instrument's travel time for flow and collection, in
                // minutes times 60, and the flow modulation is included when present.
                if (args.Parameters.ContainsKey("SkipSampleFlowStep") && args.Parameters["SkipSampleFlowStep"].BooleanValue)
                {
                    args.Operation.IsNoOpForThisRun = true;
                    return true;
                }

                var commandMsg = new CommandMessage(CommandType.GetMotorTravelTimeForLoadSampleInChannels);
                commandMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.SampleStep], SampleStep.FlowAndCollection.ToString());
                if (customParams != null)
                {
                    commandMsg.CommandParamObjects.Add(ApiConstants.apiKeys[ParamsId.SampleFlowModulation], customParams);
                }

                var statusMsg = FunctionalCommand.RunQuery(commandMsg);
                if (statusMsg.IsStatusCodeOK)
                {
                    if (statusMsg.GetQueryValueDouble().HasValue)
                    {
                        args.Step.DurationSeconds = (int)(statusMsg.GetQueryValueDouble().Value * 60);
                    }
                }
                return true;
            }

            SetLEDDisplayState(args.Operation);

            // Every enabled, non-null sample gets the same levitation end time, taken once before
            // the loop.
            var time = DateTimeOffset.Now;
            //this set the levStop time for all samples
            foreach (var sample in InstrumentData.ActiveExperiment.Samples)
            {
                if (sample != null && sample.Enabled)
                {
                    sample.LevitationEnd = time;
                }
            }

            // These fields are state shared with the image-list handler. Raw flow images are saved
            // by default. The image limit and step duration are reset to -1, and the step start
            // time is copied from the active protocol step.
            _saveRawImages = true;
            if (args.Parameters.ContainsKey("SaveRawFlowScans"))
            {
                _saveRawImages = args.Parameters["SaveRawFlowScans"].BooleanValue;
            }

            _stepMaxNumberOfImages = -1;

            _stepStartTime = InstrumentData.ActiveExperiment.Protocol.GetActiveProtocolStep().StartedTime;
            _stepDurationInMin = -1;

            _checkNextScanTime = false;
            InitSaveingRawImage();

            // The handler is attached only when the event has no subscriber, so repeated flow
            // steps do not attach it twice. If another handler is already attached, this one is
            // not added.
            if (_imagingModule.OnReturnImageList == null)
            {
                _imagingModule.OnReturnImageList += ProcessImageListReturn;
            }

            // Defaults when a parameter is absent: capture interval 1.0, no exposure limit
            // (double.MaxValue), bright-field images only. The doubles are written with the
            // invariant culture, so the decimal separator is always a period.
            var flowImageCaptureInterval = 1.0; // 1 fps as default
            if (args.Parameters.ContainsKey("FlowSampleImageCaptureInterval"))
            {
                flowImageCaptureInterval = args.Parameters["FlowSampleImageCaptureInterval"].DoubleValue;
            }

            var imageExposureToMaxWhiteRatio = double.MaxValue;
            if (args.Parameters.ContainsKey("FlowSampleStainImageMaxExposureFactor"))
            {
                imageExposureToMaxWhiteRatio = args.Parameters["FlowSampleStainImageMaxExposureFactor"].DoubleValue;
            }

            var brightFieldImageOnly = true;
            if (args.Parameters.ContainsKey("FlowSampleBrightFieldImageOnly"))
            {
                brightFieldImageOnly = args.Parameters["FlowSampleBrightFieldImageOnly"].BooleanValue;
            }

            var flowMsg = new CommandMessage(CommandType.FlowSamples);
            flowMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ProtocolStepId], args.Step.StepID);
            flowMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.FlowSampleImageCaptureInterval], flowImageCaptureInterval.ToString(CultureInfo.InvariantCulture));
            flowMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.FlowSampleImageMaxExposureFactor], imageExposureToMaxWhiteRatio.ToString(CultureInfo.InvariantCulture));
            flowMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.FlowSampleBrightFieldImageOnly], brightFieldImageOnly.ToString());
            if (customParams != null)
            {
                flowMsg.CommandParamObjects.Add(ApiConstants.apiKeys[ParamsId.SampleFlowModulation], customParams);
            }

            // The channel and split value come only from the first enabled sample. The channel
            // list still covers every enabled sample. With no enabled sample, none of these
            // parameters are added.
            var firstEnabledSample = InstrumentData.ActiveExperiment.Samples.FirstOrDefault(x => x.Enabled);
            if (firstEnabledSample != null)
            {
                flowMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ChannelNum], firstEnabledSample.Channel.ToString(CultureInfo.InvariantCulture));
                flowMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.SplitValue], firstEnabledSample.SplitValue.ToString(CultureInfo.InvariantCulture));

                List<int> chanells = InstrumentData.ActiveExperiment.GetChannelsOfEnabledChannels();
                string chanellsJson = Serialization.ToJson(chanells);
                flowMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ChannelsToLoad], chanellsJson);

                LCProtocolLog.Info(string.Format("Separating lanes: {0} with split line value of {1}", Utility.ListToString(chanells),firstEnabledSample.SplitValue));
            }
            else
            {
                LCProtocolLog.Info("No lane to separate");
            }

            var statMsg = FunctionalCommand.RunActions(flowMsg);

            // After the flow command, the step blocks in WaitAny on its cancel tokens. The
            // callback and the booster threads below run only after that wait returns, and the
            // command's status is only checked at the end.
            args.CancelTokens.WaitAny();

            var tbCallBack = new CommandMessage(CommandType.TestBoundaryCallback, StatusCode.OK);
            // The test-boundary callback carries all samples as JSON, including the levitation end
            // times set above.
            var samplesJsonString = Serialization.ToJson(InstrumentData.ActiveExperiment.Samples);
            tbCallBack.CommandParams.Add(ApiConstants.apiKeys[ParamsId.SampleInfoJson], samplesJsonString);
            RunCallbackCommand(tbCallBack);

            ImageSaveDeleteService.EnableBoosterThreads();

            return statMsg.IsStatusCodeOK;

        }

        #endregion
    }

    #endregion
}
