/*
 * Routes numbered instrument commands and queries to four hardware modules: sample processor,
 * imaging, housing and calibrator. CreateDelegates fills two maps from integer ids to handler
 * methods, using the module references the constructor stores first. Many handlers simply rewrite
 * the caller's CommandID and forward that same message to one module. Others build a fresh message
 * that carries only the parameters the module needs. Composite handlers call several modules in a
 * fixed order and merge their status codes, and the flow-and-image and scan-stop handlers block
 * the calling thread, polling the imaging module every 100 ms until it reports completion.
 * Failures either propagate as a wrapped exception or are logged and pushed to the OnReturnMessage
 * subscriber.
 */
using BranoTro.Common;
using BranoTro.Common.DataModel;
using BranoTro.Experiment;
using BranoTro.ExceptionHandler;
using BranoTro.MessagingInterfaces;
using BrineTo.DataModel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BranoTro.InsControl
{
    /// <summary>
    /// Command processor that turns high-level run steps into sequences of module calls. Actions go
    /// to a module's RunActions and queries go to its RunQuery, and each handler returns a
    /// CommandMessage whose CommandStatusCode is the caller's result.
    /// </summary>
    public class FunctionalCommand : BaseCommandProcessor
    {
        #region Class variables and properties

        /// <summary>
        /// The module references are set once in the constructor and never replaced. Every handler
        /// reads them at call time, so they must be valid before any command is dispatched.
        /// </summary>
        SampleProcessorModule _sampleProcessorModule;
        ImagingModule _imagingModule;
        HousingModule _housingModule;
        CalibratorModule _calibratorModule;

        #endregion

        #region Constructor and Initialization

        /// <summary>
        /// Constructor that initialize and configures the instrument's derived device(s).
        /// </summary>
        public FunctionalCommand(IInstrumentControl theCtl, InstrumentData instrumentData, 
            SampleProcessorModule sampleProcessorModule, ImagingModule imagingModule, HousingModule housingModule, CalibratorModule calibratorModule) : base("Functional Command Module", theCtl, instrumentData)
        {
            _sampleProcessorModule = sampleProcessorModule;
            _imagingModule = imagingModule;
            _housingModule = housingModule;
            _calibratorModule = calibratorModule;

            // Called only after all four module fields are assigned. The delegates it registers
            // read those fields whenever they are invoked.
            CreateDelegates();
        }

        /// <summary>
        /// Create dictionaries of delegates for execute and query command objects
        /// </summary>
        public override void CreateDelegates()
        {
            #region Action Command Objects

            // A new map replaces any earlier one on each call. Dictionary.Add throws
            // ArgumentException on a repeated key, so each registered CommandType value must be
            // distinct, or construction fails here.
            command_dictionary = new Dictionary<int, COMMAND_HANDLER>();

            // Instrument-wide lifecycle commands. Each of these either calls modules in sequence
            // or returns at once.
            command_dictionary.Add((int)CommandType.InitializeInstrument, InitializeInstrument);
            command_dictionary.Add((int)CommandType.InitializeRun, OnInitializeRun);
            command_dictionary.Add((int)CommandType.AbortAction, AbortInstrumentAction);
            command_dictionary.Add((int)CommandType.UpdateInstrument, UpdateInstrument);
            command_dictionary.Add((int)CommandType.HomeInstrument, HomeInstrument);
            command_dictionary.Add((int)CommandType.HomePumpAndApplyClamp, HomePumpAndApplyClamp);
            command_dictionary.Add((int)CommandType.HomeStageAndReleaseClamp, HomeStageAndReleaseClamp);
            
            // Sample loading and flow commands, all ending in sample-processor calls; the two
            // flow-and-image handlers also drive the imaging module around the flow.
            command_dictionary.Add((int)CommandType.LoadSamples, LoadSamples);
            command_dictionary.Add((int)CommandType.FlowAndImageSamples, FlowAndImageSamples);
            command_dictionary.Add((int)CommandType.FlowAndImageIndividualSample, FlowAndImageIndividualSample);
            command_dictionary.Add((int)CommandType.AdvanceSamples, AdvanceSamples);

            // The StartLevitation id is served by InitLevitation, which forwards the request as
            // Start_SampleStepInit to the sample processor.
            command_dictionary.Add((int)CommandType.StartLevitation, InitLevitation);
            command_dictionary.Add((int)CommandType.PrescanSeparationChannels, PrescanSeparationChannels);
            // The Scan3D id maps to ScanChannelsIn3D, which forwards the caller's message under
            // the imaging module's own ScanChannelsIn3D id.
            command_dictionary.Add((int)CommandType.Scan3D, ScanChannelsIn3D);
            command_dictionary.Add((int)CommandType.ResumescanSeparationChannels, ResumescanSeparationChannels);
            command_dictionary.Add((int)CommandType.StartImageScan, StartImageScan);
            command_dictionary.Add((int)CommandType.RestartImageScan, RestartImageScan);
            command_dictionary.Add((int)CommandType.StopImageScan, StopImageScan);

            command_dictionary.Add((int)CommandType.TestPass, TestPass);
            command_dictionary.Add((int)CommandType.TestError, TestError);
            command_dictionary.Add((int)CommandType.TestException, TestException);
            command_dictionary.Add((int)CommandType.TestMultiple, TestMultiple);
            command_dictionary.Add((int)CommandType.CompleteImageAnalysis, CompleteImageAnalysis);
            command_dictionary.Add((int)CommandType.MoveToStagePosition, MoveToStagePosition);
            command_dictionary.Add((int)CommandType.ShutdownInstrument, ShutdownInstrument);

            // The calibration commands both go to the calibrator module, which is used only by
            // these two actions and CheckCoreOperationCompleted.
            command_dictionary.Add((int)CommandType.DetectCoreFiducials, DetectCoreFiducials);
            command_dictionary.Add((int)CommandType.DetectCoreMagnets, DetectCoreMagnets);

            // Thermal commands. Start handlers attach the active experiment's run temperature
            // before forwarding to the sample processor.
            command_dictionary.Add((int)CommandType.StartPostRunHeating, StartPostRunHeating);
            command_dictionary.Add((int)CommandType.StartThermalProtocol, StartThermalProtocol);
            command_dictionary.Add((int)CommandType.StopThermalProtocol, StopThermalProtocol);
            command_dictionary.Add((int)CommandType.StartConditioningProtocol, StartConditioningProtocol);
            command_dictionary.Add((int)CommandType.StartPreCollectionProtocol, StartPreCollectionProtocol);

            #endregion

            #region Query Command Objects

            // Query ids are cast to int like the command ids. Because one entry uses a CommandType
            // value, that value must not equal any QueryType value registered here, or Add throws
            // during construction.
            query_dictionary = new Dictionary<int, COMMAND_HANDLER>();
            query_dictionary.Add((int)QueryType.CheckDoorOpen, CheckDoorOpen);
            // Registered under a CommandType id rather than a QueryType id. This handler answers
            // from the door controller instead of a module.
            query_dictionary.Add((int)CommandType.SystemQuery_DeviceDoor, CheckDeviceDoorOpen);
            query_dictionary.Add((int)QueryType.CheckClampApplied, CheckClampApplied);
            query_dictionary.Add((int)QueryType.CheckCartridgePresent, CheckCartridgePresent);
            query_dictionary.Add((int)QueryType.GetSampleStepDuration, GetSampleStepDuration);
            query_dictionary.Add((int)QueryType.GetScanImagingComplete, GetScanImagingComplete);
            query_dictionary.Add((int)QueryType.GetSampleStepDescription, GetSampleStepDescription);
            query_dictionary.Add((int)QueryType.GetWaitTemperatureStepDuration, GetWaitTemperatureStepDuration);
            query_dictionary.Add((int)QueryType.GetConditioningStepDuration, GetConditioningStepDuration);
            query_dictionary.Add((int)QueryType.GetPreCollectionStepDuration, GetPreCollectionStepDuration);
            query_dictionary.Add((int)QueryType.IsTemperatureReached, IsTemperatureReached);
            query_dictionary.Add((int)QueryType.IsTemperatureWaitCompleted, IsTemperatureWaitCompleted);
            query_dictionary.Add((int)QueryType.IsTemperatureReachedWithDeviation, IsTemperatureReachedWithDeviation);
            query_dictionary.Add((int)QueryType.CheckCoreOperationCompleted, CheckCoreOperationCompleted);
            query_dictionary.Add((int)QueryType.GetWaitTemperatureStepMaxDuration, GetWaitTemperatureStepMaxDuration);
            // A query id missing from this map has no handler in this class.
            query_dictionary.Add((int)QueryType.IsStopPostRunHeatingRequired, IsStopPostRunHeatingRequired);

            #endregion
        }

        /// <summary>
        /// Exception handler
        /// </summary>
        /// <param name="theCmd">The command</param>
        /// <param name="ex">The exception.</param>
        /// <returns>CommandMessage.</returns>
        /// <exception cref="BranoTroException">General Exception: {theCmd.CommandID}, {ex.Message}, ex</exception>
        public override CommandMessage ExceptionHandler(CommandMessage theCmd, Exception ex)
        {
            // Without a return-message subscriber, the error is rethrown as a BranoTroException
            // wrapping the original exception. In that case nothing is logged here. With a
            // subscriber, the error is logged, turned into a result message, pushed to the
            // subscriber and also returned.
            if (OnReturnMessage == null)
                throw new BranoTroException(SolmetoErrorCodes.CommandExecutionError, $"FunctionalCommand Action: {(CommandType)theCmd.CommandID} error: {ex.Message}", ex);
            // Only reached when a subscriber exists. The error is logged with its exception before
            // the result message is built.
            LCLog.Error(ex.Message, ex);
            // ProcessExceptionResult turns the message text and stack trace into a result message
            // tied to the failing command.
            CommandMessage processResult = ProcessExceptionResult(theCmd, ex.Message, ex.StackTrace);

            // The same result object goes synchronously to the subscriber and back to the caller,
            // so both see one instance.
            OnReturnMessage(processResult);
            return processResult;
        }

        #endregion

        #region Action Commands Handlers

        // Send the cartridge definition to the sample processor and imaging instrument modules
        CommandMessage UpdateInstrument(CommandMessage cmdMsg)
        {
            // The status starts at Success but is replaced below by the imaging result. The sample
            // processor's outcome never reaches the caller.
            CommandMessage returnMsg = new CommandMessage(cmdMsg) { CommandStatusCode = StatusCode.Success };

            // Only the cartridge definition is checked. ExperimentUId and PARAM_EXP_TYPE are read
            // below without a presence check, so the caller must supply them too.
            if (!cmdMsg.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.CatridgeDefinition]))
                throw new ArgumentNullException("CatridgeDefinition");

            // The sample processor gets only the cartridge definition, under a fresh
            // Update_SampleStepLoad message.
            CommandMessage msg = new CommandMessage((int)CommandType.Update_SampleStepLoad);
            msg.CommandParams[ApiConstants.apiKeys[ParamsId.CatridgeDefinition]] = cmdMsg.CommandParams[ApiConstants.apiKeys[ParamsId.CatridgeDefinition]];
            // This result is discarded. A failure here shows up only if RunActions throws.
            _sampleProcessorModule.RunActions(msg);

            CommandMessage imgMsg = new CommandMessage((int)CommandType.UPDATE_IMAGING); // ImagingModule.OnUpdate reads the cartridge definition
            imgMsg.CommandParams[ApiConstants.apiKeys[ParamsId.CatridgeDefinition]] = cmdMsg.CommandParams[ApiConstants.apiKeys[ParamsId.CatridgeDefinition]];
            imgMsg.CommandParams[ApiConstants.apiKeys[ParamsId.ExperimentUId]] = cmdMsg.CommandParams[ApiConstants.apiKeys[ParamsId.ExperimentUId]];
            imgMsg.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_EXP_TYPE]] = cmdMsg.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_EXP_TYPE]];

            // The imaging module gets the cartridge definition plus the experiment id and type,
            // and its status becomes the returned status.
            CommandMessage imgResult = _imagingModule.RunActions(imgMsg);

            returnMsg.CommandStatusCode = imgResult.CommandStatusCode;
            return returnMsg;
        }

        /// <summary>
        /// On initializing run: imaging only.  This method was created so that we can do other activities than Imaging Module requests prior to the QC check..
        /// </summary>
        /// <param name="cmdMsg">The command messagge.  Holds the experiment data.</param>
        /// <returns>CommandMessage.</returns>
        CommandMessage OnInitializeRun(CommandMessage cmdMsg)
        {
            // ChannelImagingMode holds info for image size, resolution, dynamic range, laser wavelength, and histograms
            ExperimentData experiment = null;
            // The experiment must travel as an object in CommandParamObjects, not as a string
            // parameter. A missing key and a null value both end in the NullParameter exception
            // below.
            if (cmdMsg.CommandParamObjects.ContainsKey(ApiConstants.apiKeys[ParamsId.Experiment]))
            {
                experiment = (ExperimentData)cmdMsg.CommandParamObjects[ApiConstants.apiKeys[ParamsId.Experiment]];
            }
            if (experiment == null)
                throw new BranoTroException(SolmetoErrorCodes.NullParameter, "Experiment data not provided");

            List<ChannelImagingModes> imgModeList = new List<ChannelImagingModes>();
            // Only enabled samples produce an entry. If none are enabled, an empty list is still
            // sent to the imaging module.
            foreach (ExperimentSampleData sample in experiment.Samples.Where(x => x.Enabled))
            {
                // Each entry pairs a sample's channel, name and agent concentration with the
                // imaging modes that sample reports.
                imgModeList.Add(new ChannelImagingModes()
                    {
                        Channel = sample.Channel,
                        SampleName = sample.Name,
                        AgentConcentration = sample.AgentConcentration,
                        ImagingModes = sample.GetImagingModes()
                    }
                    );
            }

            CommandMessage imgMsg = new CommandMessage((int)CommandType.INITIALIZE_RUN_IMAGING); // ImagingModule.OnInitializeRun reads the ImagingModes
            // The key is the literal "ImagingModes" rather than an apiKeys entry, so the imaging
            // module must look up this exact string.
            imgMsg.CommandParamObjects["ImagingModes"] = imgModeList;
            // The imaging module's own response is returned as is, not a copy of the caller's
            // message.
            return _imagingModule.RunActions(imgMsg);
        }

        /// <summary>
        /// Initialize each instrument module sequentially
        /// </summary>
        /// <param name="cmdMsg">The command msg.</param>
        /// <returns>CommandMessage.</returns>
        private CommandMessage InitializeInstrument(CommandMessage cmdMsg)
        {
            CommandMessage retMsg = new CommandMessage(cmdMsg);
            // The false start value is overwritten by the first module result. Each later step is
            // ANDed in.
            bool retVal = false;

            //initialize magazine
            CommandMessage msg = new CommandMessage((int)CommandType.InitHousingModule);
            // Housing runs first, then the sample processor, then imaging. A compound &= always
            // evaluates its right side, so every module is initialized even after an earlier
            // failure.
            retVal = (_housingModule.RunActions(msg).CommandStatusCode == StatusCode.Success);

            msg = new CommandMessage((int)CommandType.HomeLinAndClamp);
            CommandMessage sampleRes = _sampleProcessorModule.RunActions(msg);
            // For example, housing Success, sample processor Fail and imaging Success give false,
            // and the reply carries Fail.
            retVal &= sampleRes.CommandStatusCode == StatusCode.Success;

            // initialize imaging module
            msg = new CommandMessage((int)CommandType.ImagingModuleInit);
            CommandMessage imagingRes = _imagingModule.RunActions(msg);
            retVal &= (imagingRes.CommandStatusCode == StatusCode.Success);

            retMsg.CommandStatusCode = retVal ? StatusCode.Success : StatusCode.Fail;
            return retMsg;
        }

        /// <summary>
        /// Returns Success at once and sends nothing to any module.
        /// </summary>
        private CommandMessage ShutdownInstrument(CommandMessage cmdMsg)
        {
            CommandMessage retMsg = new CommandMessage(cmdMsg)
            {
                CommandStatusCode = StatusCode.Success
            };

            return retMsg;
        }

        private CommandMessage DetectCoreFiducials(CommandMessage cmdMsg)
        {
            CommandMessage retMsg = new CommandMessage(cmdMsg);

            // The caller's message is changed and forwarded itself, so its parameters reach the
            // calibrator. Afterwards the caller's object carries the calibrator id.
            cmdMsg.CommandID = (int)CommandType.CalibratorModuleDetectFiducials;
            return _calibratorModule.RunActions(cmdMsg);
        }

        private CommandMessage DetectCoreMagnets(CommandMessage cmdMsg)
        {
            CommandMessage retMsg = new CommandMessage(cmdMsg);

            // Same pattern as fiducial detection: the caller's message is re-addressed to the
            // calibrator's magnet-detection action.
            cmdMsg.CommandID = (int)CommandType.CalibratorModuleDetectMagnets;
            return _calibratorModule.RunActions(cmdMsg);
        }

        private CommandMessage CheckCoreOperationCompleted(CommandMessage cmdMsg)
        {
            // Forwards the caller's message as the calibrator's completion query and returns the
            // calibrator's answer directly.
            cmdMsg.CommandID = (int)QueryType.CalibratorModuleCheckOperationCompleted;
            return _calibratorModule.RunQuery(cmdMsg);
        }

        private CommandMessage CompleteImageAnalysis(CommandMessage cmdMsg)
        {
            // Check image wait
            CommandMessage imagingComplete = new CommandMessage((int)CommandType.CheckSeperationProcessingCompletion);
            // A CommandType id is sent through RunQuery, so the imaging module handles it as a
            // query.
            CommandMessage imageRes = _imagingModule.RunQuery(imagingComplete);

            // There is no timeout: the thread blocks, re-querying every 100 ms, until the imaging
            // module answers true. Anything but true keeps it waiting.
            while (imageRes.GetQueryValueBool() != true)
            {
                Thread.Sleep(100);
                imageRes = _imagingModule.RunQuery(imagingComplete);
            }

            // The last query response is returned, not a copy of the caller's message.
            return imageRes;
   
        }

        private CommandMessage MoveToStagePosition(CommandMessage cmdMsg)
        {
            CommandMessage retMsg = new CommandMessage(cmdMsg);

            // Re-addresses the caller's message to the imaging module's MoveToPipettePosition
            // action, keeping its parameters.
            cmdMsg.CommandID = (int)CommandType.MoveToPipettePosition;

            return _imagingModule.RunActions(cmdMsg);
        }

        // Home the housing instrument module
        /// <summary>
        /// Homes the instrument.
        /// </summary>
        /// <param name="cmdMsg">The command MSG.</param>
        /// <returns>CommandMessage.</returns>
        private CommandMessage HomeInstrument(CommandMessage cmdMsg)
        {
            CommandMessage retMsg = new CommandMessage(cmdMsg);
            // All three homing steps run whatever an earlier one returned. Any single failure
            // turns the final status to Fail.
            bool retVal = true;

            // magazine homing
            CommandMessage msg = new CommandMessage((int)CommandType.HomingHousingModule);
            // Housing is homed first, then the imaging stages, then the sample processor motors.
            var result1 = _housingModule.RunActions(msg);
            retVal &= result1.CommandStatusCode == StatusCode.Success;

            // stage homing
            msg = new CommandMessage((int)CommandType.ZenvitecMagnetModuleHomeStages);
            var result2 = _imagingModule.RunActions(msg);
            retVal &= result2.CommandStatusCode == StatusCode.Success;

            // sample loader homing
            msg = new CommandMessage((int)CommandType.ZenvitecSampleProccesorModuleHomeMotors);
            var result3 = _sampleProcessorModule.RunActions(msg);
            retVal &= result3.CommandStatusCode == StatusCode.Success;

            retMsg.CommandStatusCode = retVal ? StatusCode.Success : StatusCode.Fail;
            return retMsg;
        }

        private CommandMessage AbortInstrumentAction(CommandMessage cmdMsg)
        {
            CommandMessage returnMsg = new CommandMessage(cmdMsg);
            // The false start is overwritten by the sample processor result. The imaging abort is
            // still sent even if that first abort failed.
            bool retVal = false;

            // The sample processor is aborted before the imaging module.
            CommandMessage msg = new CommandMessage((int)CommandType.AbortSampleprocessorModule);
            var result1 = _sampleProcessorModule.RunActions(msg);
            retVal = result1.CommandStatusCode == StatusCode.Success;

            msg = new CommandMessage((int)CommandType.AbortImagingModule);
            var result2 = _imagingModule.RunActions(msg);
            retVal &= result2.CommandStatusCode == StatusCode.Success;

            // Success only when both aborts report Success.
            returnMsg.CommandStatusCode = retVal ? StatusCode.Success : StatusCode.Fail;

            return returnMsg;
        }


        #endregion

        #region Query Commands Handlers

        // Get the interlock values of the housing instrument module

        private CommandMessage CheckDoorOpen(CommandMessage cmdMsg)
        {
            // Re-addresses the caller's message to the housing interlock query and returns the
            // housing module's answer.
            cmdMsg.CommandID = (int)CommandType.CheckHousingInterlock;
            return _housingModule.RunQuery(cmdMsg);
        }

        // The door steps ask the door itself: true while it is open (the housing interlock above
        // answers true when it is closed and latched). The caller's message is left as it is.
        private CommandMessage CheckDeviceDoorOpen(CommandMessage cmdMsg)
        {
            // The reply is a fresh message with status OK rather than Success. Its CommandID is
            // DOOR_GET_STATE_RSP, not the query id the caller sent.
            CommandMessage response = new CommandMessage(CommandType.DOOR_GET_STATE_RSP, StatusCode.OK);
            // Casts InstrumentControl to the concrete InstrumentControl class. Any other
            // IInstrumentControl implementation raises InvalidCastException here.
            response.SetQueryValueBool(((InstrumentControl)InstrumentControl).DoorControl.DoorLx.DoorState == DoorState.OPEN);
            return response;
        }

        private CommandMessage CheckClampApplied(CommandMessage cmdMsg)
        {
            // A CommandType id is used as a query id here, unlike the QueryType ids in the
            // neighbouring forwarders.
            cmdMsg.CommandID = (int)CommandType.CheckClampApplied;
            return _sampleProcessorModule.RunQuery(cmdMsg);
        }

        private CommandMessage GetSampleStepDuration(CommandMessage cmdMsg)
        {
            // Like the query forwarders that follow, this changes the caller's CommandID to the
            // sample-processor query and returns the module's response unchanged. Any parameters
            // the caller set, such as a modulation object, travel with it.
            cmdMsg.CommandID = (int)QueryType.SampleProcessorModuleGetSampleStepDuration;
            return _sampleProcessorModule.RunQuery(cmdMsg);
        }

        private CommandMessage GetSampleStepDescription(CommandMessage cmdMsg)
        {
            cmdMsg.CommandID = (int)QueryType.SampleProcessorModuleGetSampleStepDescription;
            return _sampleProcessorModule.RunQuery(cmdMsg);
        }

        private CommandMessage GetWaitTemperatureStepDuration(CommandMessage cmdMsg)
        {
            cmdMsg.CommandID = (int)QueryType.SampleProcessorModuleGetWaitTemperatureStepDuration;
            return _sampleProcessorModule.RunQuery(cmdMsg);
        }

        private CommandMessage GetConditioningStepDuration(CommandMessage cmdMsg)
        {
            cmdMsg.CommandID = (int)QueryType.SampleProcessorModuleGetConditioningStepDuration;
            return _sampleProcessorModule.RunQuery(cmdMsg);
        }

        private CommandMessage GetPreCollectionStepDuration(CommandMessage cmdMsg)
        {
            cmdMsg.CommandID = (int)QueryType.SampleProcessorModuleGetPreCollectionStepDuration;
            return _sampleProcessorModule.RunQuery(cmdMsg);
        }

        private CommandMessage GetWaitTemperatureStepMaxDuration(CommandMessage cmdMsg)
        {
            cmdMsg.CommandID = (int)QueryType.SampleProcessorModuleGetWaitTemperatureStepMaxDuration;
            return _sampleProcessorModule.RunQuery(cmdMsg);
        }

        private CommandMessage IsTemperatureReached(CommandMessage cmdMsg)
        {
            // The three temperature checks differ only in the sample-processor query they select.
            // Interpreting the answer is up to the module.
            cmdMsg.CommandID = (int)QueryType.SampleProcessorModuleIsTemperatureReached;
            return _sampleProcessorModule.RunQuery(cmdMsg);
        }

        private CommandMessage IsTemperatureWaitCompleted(CommandMessage cmdMsg)
        {
            cmdMsg.CommandID = (int)QueryType.SampleProcessorModuleIsTemperatureWaitCompleted;
            return _sampleProcessorModule.RunQuery(cmdMsg);
        }

        private CommandMessage IsTemperatureReachedWithDeviation(CommandMessage cmdMsg)
        {
            cmdMsg.CommandID = (int)QueryType.SampleProcessorModuleIsTemperatureReachedWithDeviation;
            return _sampleProcessorModule.RunQuery(cmdMsg);
        }

        private CommandMessage CheckCartridgePresent(CommandMessage cmdMsg)
        {
            cmdMsg.CommandID = (int)QueryType.SampleProcessorModuleCheckCartridgePresent;
            return _sampleProcessorModule.RunQuery(cmdMsg);
        }

        private CommandMessage GetScanImagingComplete(CommandMessage cmdMsg)
        {
            // Forwards the caller's message as the imaging-complete query, the same query the flow
            // handlers poll.
            cmdMsg.CommandID = (int)QueryType.GetImagingComplete;
            return _imagingModule.RunQuery(cmdMsg);
        }

        private CommandMessage HomePumpAndApplyClamp(CommandMessage cmdMsg)
        {
            CommandMessage retMsg = new CommandMessage(cmdMsg);
            // Homing defaults to on when the parameter is absent.
            bool homeClamp = true;

            if (cmdMsg.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.HomeClamp]))
            {
                // bool.TryParse sets the flag to false when the text is not "true" or "false". For
                // example, "yes" skips homing rather than keeping the default.
                bool.TryParse(cmdMsg.CommandParams[ApiConstants.apiKeys[ParamsId.HomeClamp]], out homeClamp);
            }

            if (homeClamp)
            {
                // sample loader homing
                CommandMessage msg1 = new CommandMessage((int)CommandType.PumpHomingHousingModule);
                var result1 = _sampleProcessorModule.RunActions(msg1);
                // The homing status becomes the provisional result.
                retMsg.CommandStatusCode = result1.CommandStatusCode;
            }
            else
            {
                retMsg.CommandStatusCode = StatusCode.Success;
            }

            // clamp movement
            CommandMessage msg = new CommandMessage((int)CommandType.ApplySeparationModuleClamp);
            var result = _sampleProcessorModule.RunActions(msg);
            // The first failure wins. Homing Fail with clamp Success yields Fail, and homing
            // Success with clamp Fail yields Fail.
            if (retMsg.CommandStatusCode == StatusCode.Success)
                retMsg.CommandStatusCode = result.CommandStatusCode;
            return retMsg;
        }

        private CommandMessage HomeStageAndReleaseClamp(CommandMessage cmdMsg)
        {
            CommandMessage retMsg = new CommandMessage(cmdMsg);

            // stage homing
            CommandMessage msg1 = new CommandMessage((int)CommandType.ImagingModuleHomeStages);
            // The stage homing result is ignored. Only the clamp release status reaches the
            // caller.
            _imagingModule.RunActions(msg1);

            // clamp movement
            CommandMessage msg = new CommandMessage((int)CommandType.ReleaseSeparationModuleClamp);
            var result = _sampleProcessorModule.RunActions(msg);

            retMsg.CommandStatusCode = result.CommandStatusCode;
            return retMsg;
        }

        /// <summary>
        /// Method to start conditioning protocol
        /// </summary>
        /// <param name="cmdMsg">The command messagge.  No CommandParams are used.</param>
        /// <returns>CommandMessage.</returns>
        private CommandMessage StartConditioningProtocol(CommandMessage cmdMsg)
        {
            CommandMessage msg = new CommandMessage((int)CommandType.StartSeparationModuleConditioning);
            // Reads ActiveExperiment with no null check, so an experiment must be active before
            // this command.
            msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.RunTempVariable], this.InstrumentData.ActiveExperiment.RunTemperature.ToString());
            return _sampleProcessorModule.RunActions(msg);
        }

        /// <summary>
        /// Method to start pre-collection protocol
        /// </summary>
        /// <param name="cmdMsg">The command messagge.  No CommandParams are used.</param>
        /// <returns>CommandMessage.</returns>
        private CommandMessage StartPreCollectionProtocol(CommandMessage cmdMsg)
        {
            CommandMessage msg = new CommandMessage((int)CommandType.StartSeparationModulePreCollection);
            // Same precondition as conditioning: an active experiment supplies the run temperature
            // sent to the sample processor.
            msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.RunTempVariable], this.InstrumentData.ActiveExperiment.RunTemperature.ToString());
            return _sampleProcessorModule.RunActions(msg);
        }

        private CommandMessage StartThermalProtocol(CommandMessage cmdMsg)
        {
            CommandMessage msg = new CommandMessage((int)CommandType.SampleProccesorModuleThermalProtocol);
            // Same run temperature parameter as the conditioning and pre-collection starts, under
            // the thermal protocol action id.
            msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.RunTempVariable], this.InstrumentData.ActiveExperiment.RunTemperature.ToString());
            return _sampleProcessorModule.RunActions(msg);
        }

        private CommandMessage StopThermalProtocol(CommandMessage cmdMsg)
        {
            // Sends no parameters; the caller's message is not used.
            CommandMessage msg = new CommandMessage((int)CommandType.SampleProcessorModuleStopThermalProtocol);
            return _sampleProcessorModule.RunActions(msg);
        }

        private CommandMessage StartPostRunHeating(CommandMessage cmdMsg)
        {
            bool isHeatingOn = false;
            if (cmdMsg.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PostRunHeatingIsHeatingOn]))
            {
                // Unlike the TryParse calls elsewhere, bool.Parse throws FormatException for any
                // text other than "true" or "false", in any letter case.
                isHeatingOn = bool.Parse(cmdMsg.CommandParams[ApiConstants.apiKeys[ParamsId.PostRunHeatingIsHeatingOn]]);
            }

            bool isStopHeatingImmediate = false;
            if (cmdMsg.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PostRunHeatingIsStopHeatingImmediate]))
            {
                isStopHeatingImmediate = Boolean.Parse(cmdMsg.CommandParams[ApiConstants.apiKeys[ParamsId.PostRunHeatingIsStopHeatingImmediate]]);
            }

            CommandMessage msg = new CommandMessage((int)CommandType.SampleProcessorModuleStartPostRunHeating);
            // Heating can be requested without an active experiment. In that case no run
            // temperature is sent.
            if (this.InstrumentData?.ActiveExperiment != null)
            {
                // there can be cases where heating engine should be on durig experiment, but end of run heating should not be triggered.
                msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.RunTempVariable], this.InstrumentData.ActiveExperiment.RunTemperature.ToString());
            }
            // Both flags are always sent, as "True" or "False", whether or not the caller supplied
            // them.
            msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PostRunHeatingIsHeatingOn], isHeatingOn.ToString());
            msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PostRunHeatingIsStopHeatingImmediate], isStopHeatingImmediate.ToString());

            return _sampleProcessorModule.RunActions(msg);
        }

        private CommandMessage IsStopPostRunHeatingRequired(CommandMessage cmdMsg)
        {
            // Forwards as the sample-processor query that reports whether post-run heating must
            // stop.
            cmdMsg.CommandID = (int)QueryType.SampleProcessorModuleIsStopPostRunHeatingRequired;
            return _sampleProcessorModule.RunQuery(cmdMsg);
        }


        /// <summary>
        /// Flows the samples while the imaging module scans them.  StartFlowing and ImageScan are executed.
        /// </summary>
        /// <param name="cmdMsg">Parameters to use:
        /// "MetaPath", "PrimeVolume", "ImageTime", "PixelShift" (pass double as string.  invariantCulture), "FluxCalculation" and an optional flow modulation object.</param>
        /// <returns>CommandMessage.</returns>
        private CommandMessage FlowAndImageSamples(CommandMessage cmdMsg)
        {
            CommandMessage retMsg = new CommandMessage(cmdMsg);

            // MetaPath is optional, and a null value is still added to the imaging parameters
            // below.
            string metaPath = null;
            if (cmdMsg.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.MetaPath]))
            {
                metaPath = cmdMsg.CommandParams[ApiConstants.apiKeys[ParamsId.MetaPath]];
            }

            int primeVolume = 0;
            // PrimeVolume is read without a presence check, so the caller must supply it. A failed
            // parse leaves 0. With NumberStyles.Any, "250" gives 250 and "12.0" gives 12, but
            // "12.5" fails and gives 0.
            Int32.TryParse(cmdMsg.CommandParams[ApiConstants.apiKeys[ParamsId.PrimeVolume]], NumberStyles.Any, CultureInfo.InvariantCulture, out primeVolume);
            SampleFlowModulation modulation = null;
            if (cmdMsg.CommandParamObjects.ContainsKey(ApiConstants.apiKeys[ParamsId.FlowModulation]))
                modulation = (SampleFlowModulation)cmdMsg.CommandParamObjects[ApiConstants.apiKeys[ParamsId.FlowModulation]];
            // Adds 2 to the duration from GetFlowSampleDuration. For example, a step duration of
            // 1.5 becomes 90, so 92 is sent. If the duration query fails, 2 is sent.
            double flowTime = GetFlowSampleDuration(modulation) + 2;

            double imageTime = 1; // one minute to image
            if (cmdMsg.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.ImageTime]))
            {
                // If the text does not parse, TryParse leaves 0, not the default of 1.
                double.TryParse(cmdMsg.CommandParams[ApiConstants.apiKeys[ParamsId.ImageTime]], NumberStyles.Any, CultureInfo.InvariantCulture, out imageTime);
            }

            double pixelShift = double.MaxValue; // no shifting
            if (cmdMsg.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PixelShift]))
            {
                // A parse failure leaves 0 rather than the double.MaxValue default that means no
                // shifting.
                double.TryParse(cmdMsg.CommandParams[ApiConstants.apiKeys[ParamsId.PixelShift]], NumberStyles.Any, CultureInfo.InvariantCulture, out pixelShift);
            }

            bool fluxCalculation = true; // flux calc default value
            if (cmdMsg.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.FluxCalculation]))
            {
                // A parse failure turns flux calculation off, since TryParse yields false.
                bool.TryParse(cmdMsg.CommandParams[ApiConstants.apiKeys[ParamsId.FluxCalculation]], out fluxCalculation);
            }

            // Wait until any running image scan is complete.
            CommandMessage scanStatus = new CommandMessage((int)QueryType.GetImagingComplete);
            // Blocks, with no timeout, until any earlier scan reports complete. This keeps the new
            // flow-and-image request from overlapping a running scan.
            while (this._imagingModule.RunQuery(scanStatus).GetQueryValueBool() != true)
            {
                Thread.Sleep(100);
            }

            CommandMessage imgMsg = new CommandMessage((int)CommandType.ImagingModuleFlowAndImageSamples);
            imgMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.MetaPath], metaPath);
            imgMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.FlowTime], flowTime.ToString(CultureInfo.InvariantCulture));
            imgMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ImageTime], imageTime.ToString(CultureInfo.InvariantCulture));
            imgMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PixelShift], pixelShift.ToString(CultureInfo.InvariantCulture));
            imgMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.FluxCalculation], fluxCalculation.ToString());
            imgMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PrimeVolume], primeVolume.ToString(CultureInfo.InvariantCulture));
            // The imaging status is stored but then overwritten by the sample processor status. A
            // failing imaging start does not reach the caller unless the flow also fails.
            CommandMessage imgResult = _imagingModule.RunActions(imgMsg);
            retMsg.CommandStatusCode = imgResult.CommandStatusCode;

            // The caller's message itself is re-addressed and forwarded, so every parameter and
            // object it carries, including the modulation, reaches the sample processor.
            cmdMsg.CommandID = (int)CommandType.Start_SampleStepFlow_Only;
            CommandMessage sampleResult = _sampleProcessorModule.RunActions(cmdMsg);
            retMsg.CommandStatusCode = sampleResult.CommandStatusCode;

            // Send imaging command to have RawImageFileWriter finish whatever it was doing
            CommandMessage imagingStop = new CommandMessage((int)CommandType.ImageScanStop);
            // The stop result is not checked. Completion is confirmed only by the polling below.
            this._imagingModule.RunActions(imagingStop);

            // waits for imaging to send a done message.	
            while (this._imagingModule.RunQuery(scanStatus).GetQueryValueBool() != true)
            {
                Thread.Sleep(100);
            }

            return retMsg;
        }

        private CommandMessage FlowAndImageIndividualSample(CommandMessage cmdMsg)
        {
            CommandMessage retMsg = new CommandMessage(cmdMsg);

            string metaPath = null;
            if (cmdMsg.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.MetaPath]))
            {
                metaPath = cmdMsg.CommandParams[ApiConstants.apiKeys[ParamsId.MetaPath]];
            }


            int primeVolume = 0;
            double quantitationVolume = 0;
            // PrimeVolume and FlowVolume are both read without a presence check, so both are
            // required. A failed parse leaves 0.
            Int32.TryParse(cmdMsg.CommandParams[ApiConstants.apiKeys[ParamsId.PrimeVolume]], NumberStyles.Any, CultureInfo.InvariantCulture, out primeVolume);
            double.TryParse(cmdMsg.CommandParams[ApiConstants.apiKeys[ParamsId.FlowVolume]], NumberStyles.Any, CultureInfo.InvariantCulture, out quantitationVolume);
            SampleFlowModulation modulation = null;
            if (cmdMsg.CommandParamObjects.ContainsKey(ApiConstants.apiKeys[ParamsId.FlowModulation]))
                modulation = (SampleFlowModulation)cmdMsg.CommandParamObjects[ApiConstants.apiKeys[ParamsId.FlowModulation]];
            // Flow time is computed as in FlowAndImageSamples: step duration in whole units times
            // 60, plus 2.
            double flowTime = GetFlowSampleDuration(modulation) + 2;

            double imageTime = 1; // one minute to image
            if (cmdMsg.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.ImageTime]))
            {
                double.TryParse(cmdMsg.CommandParams[ApiConstants.apiKeys[ParamsId.ImageTime]], NumberStyles.Any, CultureInfo.InvariantCulture, out imageTime);
            }

            double pixelShift = double.MaxValue; // no shifting
            if (cmdMsg.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PixelShift]))
            {
                double.TryParse(cmdMsg.CommandParams[ApiConstants.apiKeys[ParamsId.PixelShift]], NumberStyles.Any, CultureInfo.InvariantCulture, out pixelShift);
            }

            bool fluxCalculation = true;
            if (cmdMsg.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.FluxCalculation]))
            {
                bool.TryParse(cmdMsg.CommandParams[ApiConstants.apiKeys[ParamsId.FluxCalculation]], out fluxCalculation);
            }

            // Wait until any running image scan is complete.
            CommandMessage scanStatus = new CommandMessage((int)QueryType.GetImagingComplete);
            while (this._imagingModule.RunQuery(scanStatus).GetQueryValueBool() != true)
            {
                Thread.Sleep(100);
            }

            CommandMessage imgMsg = new CommandMessage((int)CommandType.ImagingModuleFlowAndImageSamples);
            imgMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.MetaPath], metaPath);
            imgMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.FlowTime], flowTime.ToString(CultureInfo.InvariantCulture));
            imgMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ImageTime], imageTime.ToString(CultureInfo.InvariantCulture));
            imgMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PixelShift], pixelShift.ToString(CultureInfo.InvariantCulture));
            imgMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.FluxCalculation], fluxCalculation.ToString());
            imgMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PrimeVolume], primeVolume.ToString(CultureInfo.InvariantCulture));
            CommandMessage imgResult = _imagingModule.RunActions(imgMsg);
            retMsg.CommandStatusCode = imgResult.CommandStatusCode;

            // Sample Processor command to push a sample through the HIC
            CommandMessage msg = new CommandMessage((int)CommandType.SampleStepIndividual);
            msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PrimeVolume], primeVolume.ToString(CultureInfo.InvariantCulture));
            msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.FlowVolume], quantitationVolume.ToString(CultureInfo.InvariantCulture));
            if (modulation != null)
                msg.CommandParamObjects.Add(ApiConstants.apiKeys[ParamsId.FlowModulation], modulation);

            var internalResult = _sampleProcessorModule.RunActions(msg);
            // Overwrites the imaging status, so the flow step decides the result unless it throws.
            retMsg.CommandStatusCode = internalResult.CommandStatusCode;

            // Send imaging command to have RawImageFileWriter finish whatever it was doing
            CommandMessage imagingStop = new CommandMessage((int)CommandType.ImageScanStop);
            // As in FlowAndImageSamples, the stop is sent and completion is then polled without a
            // timeout.
            this._imagingModule.RunActions(imagingStop);

            // waits for imaging to send a done message.	
            while (this._imagingModule.RunQuery(scanStatus).GetQueryValueBool() != true)
            {
                Thread.Sleep(100);
            }

            return retMsg;
        }

        /// <summary>
        /// Method to drive to the particular syringe and flow it a volume that is required to get there.
        /// </summary>
        /// <param name="cmdMsg">The command messagge.</param>
        /// <returns>CommandMessage.</returns>
        private CommandMessage LoadSamples(CommandMessage cmdMsg)
        {
            // The load modulation is optional. When present, it is passed on as the same object.
            SampleLoadModulation modulation = null;
            if (cmdMsg.CommandParamObjects.ContainsKey(ApiConstants.apiKeys[ParamsId.LoadModulation]))
                modulation = (SampleLoadModulation)cmdMsg.CommandParamObjects[ApiConstants.apiKeys[ParamsId.LoadModulation]];

            CommandMessage retMsg = new CommandMessage(cmdMsg);
            CommandMessage msg = new CommandMessage((int)CommandType.SampleProcessorModuleLoadSamples);
            // Only the syringe position and load modulation are passed on. Any other caller
            // parameters are dropped.
            if (cmdMsg.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.SyringePositionVariable]))
            {
                msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.SyringePositionVariable], cmdMsg.CommandParams[ApiConstants.apiKeys[ParamsId.SyringePositionVariable]]);
            }
            if (modulation != null)
                msg.CommandParamObjects.Add(ApiConstants.apiKeys[ParamsId.LoadModulation], modulation);

            CommandMessage result = _sampleProcessorModule.RunActions(msg);
            retMsg.CommandStatusCode = result.CommandStatusCode;
            return retMsg;
        }

        /// <summary>
        /// Method to Home the Lead and Tail syringes into position on the magnet
        /// </summary>
        /// <param name="cmdMsg">The command messagge.</param>
        /// <returns>CommandMessage.</returns>
        private CommandMessage InitLevitation(CommandMessage cmdMsg)
        {
            CommandMessage retMsg = new CommandMessage(cmdMsg);

            // Re-addresses the caller's message itself, so its parameters reach the sample
            // processor. Only the status is copied into the reply.
            cmdMsg.CommandID = (int)CommandType.Start_SampleStepInit;
            CommandMessage result = _sampleProcessorModule.RunActions(cmdMsg);
            retMsg.CommandStatusCode = result.CommandStatusCode;
            return retMsg;
        }

        // Send the command to drive the pusher to the next syringe and stop, or an input position if the optional parameter is used.
        private CommandMessage AdvanceSamples(CommandMessage cmdMsg)
        {
            CommandMessage retMsg = new CommandMessage(cmdMsg);

            CommandMessage msg = new CommandMessage((int)CommandType.AdvanceSampleSyringe);
            // Without a position, the module gets no position parameter.
            if (cmdMsg.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.SyringePositionVariable]))
            {
                msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.SyringePositionVariable], cmdMsg.CommandParams[ApiConstants.apiKeys[ParamsId.SyringePositionVariable]]);
            }
            CommandMessage result = _sampleProcessorModule.RunActions(msg);
            retMsg.CommandStatusCode = result.CommandStatusCode;
            return retMsg;
        }

        private CommandMessage PrescanSeparationChannels(CommandMessage cmdMsg)
        {
            CommandMessage retMsg = new CommandMessage(cmdMsg);

            // Re-addresses the caller's message to the imaging prescan action, and only the status
            // comes back in the reply.
            cmdMsg.CommandID = (int)CommandType.PrescanChannels;
            CommandMessage imgResult = _imagingModule.RunActions(cmdMsg);
            retMsg.CommandStatusCode = imgResult.CommandStatusCode;

            return retMsg;
        }

        private CommandMessage ScanChannelsIn3D(CommandMessage cmdMsg)
        {
            CommandMessage retMsg = new CommandMessage(cmdMsg);

            cmdMsg.CommandID = (int)CommandType.ScanChannelsIn3D;
            CommandMessage imgResult = _imagingModule.RunActions(cmdMsg);
            retMsg.CommandStatusCode = imgResult.CommandStatusCode;

            return retMsg;
        }

        private CommandMessage ResumescanSeparationChannels(CommandMessage cmdMsg)
        {
            CommandMessage retMsg = new CommandMessage(cmdMsg);

            cmdMsg.CommandID = (int)CommandType.ResumeScanChannels;
            // Forwards as the imaging module's resume action, following the same pattern as the
            // prescan and restart handlers.
            CommandMessage imgResult = _imagingModule.RunActions(cmdMsg);
            retMsg.CommandStatusCode = imgResult.CommandStatusCode;

            return retMsg;
        }

        private CommandMessage RestartImageScan(CommandMessage cmdMsg)
        {
            CommandMessage retMsg = new CommandMessage(cmdMsg);

            cmdMsg.CommandID = (int)CommandType.RestartScanning;
            CommandMessage imgResult = _imagingModule.RunActions(cmdMsg);
            retMsg.CommandStatusCode = imgResult.CommandStatusCode;

            return retMsg;
        }

        private CommandMessage StartImageScan(CommandMessage cmdMsg)
        {
            CommandMessage retMsg = new CommandMessage(cmdMsg);

            // Starting a scan does not wait for it. Callers use GetScanImagingComplete or
            // StopImageScan to learn when it ends.
            cmdMsg.CommandID = (int)CommandType.StartScanning;
            CommandMessage imgResult = _imagingModule.RunActions(cmdMsg);

            retMsg.CommandStatusCode = imgResult.CommandStatusCode;

            return retMsg;

        }

        // Stop the imaging scan and wait until it is stopped.
        private CommandMessage StopImageScan(CommandMessage cmdMsg)
        {
            CommandMessage retMsg = new CommandMessage(cmdMsg);
     
            CommandMessage scopeMsg = new CommandMessage((int)CommandType.ImageScanStop);
            // The reply carries the stop action's status, even though the method still waits for
            // completion afterwards.
            CommandMessage stopResponse = this._imagingModule.RunActions(scopeMsg);
            retMsg.CommandStatusCode = stopResponse.CommandStatusCode;

            // waits for imaging to send a done message.
            CommandMessage statusMsg = new CommandMessage((int)QueryType.GetImagingComplete);
            CommandMessage stopping = this._imagingModule.RunQuery(statusMsg);
            // Polls every 100 ms with no timeout until the imaging module reports complete.
            while (stopping.GetQueryValueBool() != true)
            {
                Thread.Sleep(100);
                stopping = this._imagingModule.RunQuery(statusMsg);
            }

            return retMsg;
        }

        

        private double GetFlowSampleDuration(SampleFlowModulation modulation)
        {
            double flowTime = 0;

            // Builds a query with the GetSampleStepDuration id, the id registered in
            // query_dictionary for the GetSampleStepDuration handler. That handler forwards it to
            // the sample processor.
            CommandMessage msg = new CommandMessage((int)QueryType.GetSampleStepDuration);
            // Asks for the duration of the flow-only step. The modulation, when given, lets the
            // module account for it.
            msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.WellAction], SampleStep.FlowOnly.ToString());
            if (modulation != null)
                msg.CommandParamObjects.Add(ApiConstants.apiKeys[ParamsId.FlowModulation], modulation);
            // Goes through base.RunQuery rather than calling the sample processor module directly.
            CommandMessage response = base.RunQuery(msg);

            // A non-success response or one without a numeric value leaves 0.
            if (response.CommandStatusCode == StatusCode.Success)
            {
                if (response.GetQueryValueDouble().HasValue)
                {
                    // Multiplies by 60 and truncates toward zero. For example, 1.26 gives 75.6,
                    // which becomes 75.
                    flowTime = (int)(response.GetQueryValueDouble().Value * 60);
                }
            }

            return flowTime;
        }

        #region TDD Tests

        private CommandMessage TestPass(CommandMessage cmdMsg)
        {
            CommandMessage retMsg = new CommandMessage(cmdMsg);
            // Blocks the calling thread for 5 seconds, then reports Success.
            Task.Delay(5000).Wait();
            retMsg.CommandStatusCode = StatusCode.Success;
            return retMsg;
        }

        private CommandMessage TestError(CommandMessage cmdMsg)
        {
            CommandMessage retMsg = new CommandMessage(cmdMsg);
            // Same 5-second block, then reports Fail without throwing.
            Task.Delay(5000).Wait();
            retMsg.CommandStatusCode = StatusCode.Fail;
            return retMsg;
        }

        private CommandMessage TestMultiple(CommandMessage cmdMsg)
        {
            CommandMessage retMsg = new CommandMessage(cmdMsg);
            List<Task<StatusCode>> taskList = new List<Task<StatusCode>>();
            // The two delays run concurrently, so WaitAll returns after about 5 seconds rather
            // than 10.
            taskList.Add(Task.Run(async () =>
            {
                await Task.Delay(5000);
                return StatusCode.Success;
            }));
            taskList.Add(Task.Run(async () =>
            {
                await Task.Delay(5000);
                return StatusCode.Success;
            }));

            Task<StatusCode>[] taskArray = taskList.ToArray();
            Task.WaitAll(taskArray);
            // Fail if any task result is not Success. Both tasks here return Success.
            retMsg.CommandStatusCode = taskList.Any(x => x.Result != StatusCode.Success) ? StatusCode.Fail : StatusCode.Success;
            return retMsg;
        }

        private CommandMessage TestException(CommandMessage cmdMsg)
        {
            CommandMessage retMsg = new CommandMessage(cmdMsg);
            Task.Delay(5000).Wait();
            // Throws after the 5-second delay, so no status is ever set on the reply.
            throw new BranoTroException(SolmetoErrorCodes.Unknown, "General Unknown error");
        }

        #endregion

        #endregion
    }
}
