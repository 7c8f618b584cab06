/*
 * Turns sample processor command and query messages into calls on one ISampleProcessorLx and wraps
 * each result in a reply CommandMessage. CreateDelegates builds two tables keyed by the integer
 * value of each CommandType: one maps action commands to handlers, the other maps queries. Most
 * action handlers report READY or ERROR from the boolean the processor returns. Every query
 * handler replies READY and puts its answer in the query value, sometimes with extra params.
 * Inputs arrive either as strings in CommandParams, parsed with TryParse or JSON, or as typed
 * objects in CommandParamObjects that are cast directly. ExceptionHandler turns an exception into
 * either a wrapped BranoTroException or an error reply sent through OnReturnMessage.
 */
using BranoTro.Common;
using BranoTro.Common.DataModel;
using BranoTro.ExceptionHandler;
using BranoTro.MessagingInterfaces;
using BrineTo.DataModel;
using System;
using System.Collections.Generic;
using System.Globalization;
using static BranoTro.MessagingInterfaces.ApiConstants;

namespace BranoTro.InsControl
{
    /// <summary>
    /// Every handler goes through the single _sampleProcessorLx created in the constructor. This
    /// class keeps no other fields beyond the inherited tables.
    /// </summary>
    public class SampleProcessorModule : BaseCommandProcessor
    {
        /// <summary>
        /// Created once in the constructor from the same control object that is handed to the base,
        /// and never reassigned; the property below exposes it read-only.
        /// </summary>
        private ISampleProcessorLx _sampleProcessorLx;
        public ISampleProcessorLx SampleProcessorLx { get { return _sampleProcessorLx; } }

        public SampleProcessorModule(IInstrumentControl theCtl, InstrumentData instrumentData) :
                        base("Sample Processor Module", theCtl, instrumentData)
        {
            // The processor is built before the tables. CreateDelegates only binds method groups,
            // so a handler touches this field only when it is invoked.
            _sampleProcessorLx = new SampleProcessorLx(theCtl);
            CreateDelegates();
        }

        /// <summary>
        /// Each call replaces both dictionaries with fresh instances, so calling it again discards
        /// entries added by anyone else. Dictionary.Add throws ArgumentException on a duplicate
        /// key, so two CommandType members with the same integer value would make construction fail
        /// here.
        /// </summary>
        public override void CreateDelegates()
        {
            command_dictionary = new Dictionary<int, COMMAND_HANDLER>();
            // The first two entries do not drive the processor: one always throws, and the other
            // always answers ERROR.
            command_dictionary.Add((int)CommandType.CMD_TEST, OnThrowException);                            //1829
            command_dictionary.Add((int)CommandType.CMD_ERROR, OnError);                                    //1831
            command_dictionary.Add((int)CommandType.CMD_SPP_INITIALIZE, OnInitialize);                      //1801
            command_dictionary.Add((int)CommandType.CMD_SPP_HOME, OnHome);                                  //1803
            command_dictionary.Add((int)CommandType.CMD_SPP_HOME_PUMP, OnHomePump);                         //1835
            command_dictionary.Add((int)CommandType.CMD_SPP_UPDATE, OnUpdate);                              //1805
            command_dictionary.Add((int)CommandType.CMD_SPP_CLAMP_CARTRIDGE, OnClampCartidge);              //1807
            command_dictionary.Add((int)CommandType.CMD_SPP_UNCLAMP_CARTRIDGE, OnUnclampCartidge);          //1809
            command_dictionary.Add((int)CommandType.CMD_SPP_LOAD_SAMPLES, OnLoadSamples);                   //1811
            command_dictionary.Add((int)CommandType.CMD_SPP_LEVITATION, OnLevitation);                      //1815
            command_dictionary.Add((int)CommandType.CMD_SPP_ADVANCE_SAMPLES, OnAdvanceSamples);             //1817
            command_dictionary.Add((int)CommandType.CMD_SPP_FLOW_SAMPLES, OnFlowSamples);                   //1819
            command_dictionary.Add((int)CommandType.CMD_SPP_FLOW_INDIVIDUAL_SAMPLE, OnFlowIndividualSample);//1833
            command_dictionary.Add((int)CommandType.CMD_SPP_ABORT, OnAbort);                                //1821

            command_dictionary.Add((int)CommandType.CMD_SPP_RUN_CONDITIONING_PROTOCOL, OnRunConditioningProtocol);      //1857
            command_dictionary.Add((int)CommandType.CMD_SPP_RUN_PRE_COLLECTION_PROTOCOL, OnRunPreCollectionProtocol);       //1865
            command_dictionary.Add((int)CommandType.CMD_SPP_RUN_CONTROL_PROTOCOL, OnRunControlProtocol);                    //1839
            command_dictionary.Add((int)CommandType.CMD_SPP_RUN_POST_HEATING, OnRunPostHeating);                            //1845
            command_dictionary.Add((int)CommandType.CMD_SPP_STOP_THERMAL_PROTOCOL, OnStopThermalProtocol);                  //1853

            // Queries use a separate table. Every handler registered in it replies with
            // StatusCode.READY, and a failure is shown only through an exception.
            query_dictionary = new Dictionary<int, COMMAND_HANDLER>();
            query_dictionary.Add((int)CommandType.QUERY_SPP_CARTRIDGE_PRESENT, OnIsCartridgePresent);                  //1823
            query_dictionary.Add((int)CommandType.QUERY_SPP_CARTRIDGE_CLAMPED, OnIsCartridgeClamped);                  //1825
            query_dictionary.Add((int)CommandType.QUERY_SPP_BUSY, OnIsBusy);                                            //1827
            query_dictionary.Add((int)CommandType.QUERY_SPP_SAMPLE_STEP_DURATION, OnGetSampleStepDuration);            //1813
            query_dictionary.Add((int)CommandType.QUERY_SPP_SAMPLE_STEP_DESCRIPTION, OnGetSampleStepDescription);      //1837
            query_dictionary.Add((int)CommandType.QUERY_SPP_WAIT_TEMPERATURE_DURATION, OnGetWaitTemperatureDuration);  //1841
            query_dictionary.Add((int)CommandType.QUERY_SPP_CONDITIONING_DURATION, OnGetConditioningDuration);         //1855
            query_dictionary.Add((int)CommandType.QUERY_SPP_PRE_COLLECTION_DURATION, OnGetPreCollectionDuration);      //1863
            query_dictionary.Add((int)CommandType.QUERY_SPP_WAIT_TEMPERATURE_MAX_DURATION, OnGetWaitTemperatureMaxDuration);  //1851
            query_dictionary.Add((int)CommandType.QUERY_SPP_IS_TEMPERATURE_REACHED, OnIsTemperatureReached);               //1847
            query_dictionary.Add((int)CommandType.QUERY_SPP_IS_TEMPERATURE_WAIT_COMPLETED, OnIsTemperatureWaitCompleted);   //1859
            query_dictionary.Add((int)CommandType.QUERY_SPP_IS_TEMPERATURE_REACHED_WITH_DEVIATION, OnIsTemperatureReachedWithDeviation); //1849
            query_dictionary.Add((int)CommandType.QUERY_SPP_IS_STOP_POST_RUN_HEATING_REQUIRED, OnIsStopPostRunHeatingRequired); //1861
        }

        /// <summary>
        /// Called with the failing command and its exception. With a return callback, it logs the
        /// exception, builds an error reply through the inherited ProcessExceptionResult, and then
        /// both sends and returns that reply. Without a callback, it throws instead.
        /// </summary>
        public override CommandMessage ExceptionHandler(CommandMessage theCmd, Exception ex)
        {
            // No callback means no reply can be delivered. The exception is therefore wrapped with
            // ErrorCode60, the command id is formatted as its CommandType name (an id with no
            // member prints as a number), and the original exception is kept as the inner
            // exception.
            if (OnReturnMessage == null)
                throw new BranoTroException(SolmetoErrorCodes.ErrorCode60, $"Sample Processor Action: {(CommandType) theCmd.CommandID} error: {ex.Message}", ex);

            // Logging comes before the reply is built, so the error is recorded even if building
            // or sending the reply fails. The caller receives the same object that was already
            // passed to OnReturnMessage.
            LCLog.Error(ex.Message, ex);
            CommandMessage resultmessage = ProcessExceptionResult(theCmd, ex.Message, ex.StackTrace);
            OnReturnMessage(resultmessage);

            return resultmessage;
        }

        private CommandMessage OnThrowException(CommandMessage cmd)
        {
            // Throws on every call with ErrorCode60 and no inner exception, so this handler never
            // returns a message.
            throw new BranoTroException(SolmetoErrorCodes.ErrorCode60, "Test exception from SPP", null);
        }

        private CommandMessage OnError(CommandMessage cmd)
        {
            // The reply type is the request id plus one; for a request id N the reply carries N+1.
            // It names a RET_ member only if the enum numbers that member directly after the
            // request.
            return new CommandMessage((CommandType) (cmd.CommandID + 1), StatusCode.ERROR);
        }

        private CommandMessage OnInitialize(CommandMessage cmd)
        {
            // Parameterless actions follow one pattern: true maps to READY and false maps to ERROR
            // under the fixed RET_ type. Home, HomePump, clamp, unclamp, Levitation and Abort
            // repeat it.
            bool success = _sampleProcessorLx.Initialize();
            return new CommandMessage(CommandType.RET_SPP_INITIALIZE, success? StatusCode.READY : StatusCode.ERROR);
        }

        private CommandMessage OnHome(CommandMessage cmd)
        {
            bool success = _sampleProcessorLx.Home();
            return new CommandMessage(CommandType.RET_SPP_HOME, success ? StatusCode.READY : StatusCode.ERROR);
        }

        private CommandMessage OnHomePump(CommandMessage cmd)
        {
            bool success = _sampleProcessorLx.HomePump();
            return new CommandMessage(CommandType.RET_SPP_HOME_PUMP, success ? StatusCode.READY : StatusCode.ERROR);
        }

        private CommandMessage OnUpdate(CommandMessage cmd)
        {
            // The cartridge configuration is mandatory. A missing key throws ErrorCode60 before
            // any deserialization is tried.
            if (!cmd.CommandParams.ContainsKey(apiKeys[ParamsId.ARG_CARTIDGE_CONFIG]))
            {
                throw new BranoTroException(SolmetoErrorCodes.ErrorCode60, "OnUpdate: Catridge definition not found.", null);
            }

            // The configuration arrives as JSON text. A null result is the only deserialization
            // failure checked here, and it is reported with its own ErrorCode60 message.
            CartridgeConfig cartridgeConfig = Serialization.FromJson<CartridgeConfig>(cmd.CommandParams[apiKeys[ParamsId.ARG_CARTIDGE_CONFIG]]);

            if (cartridgeConfig == null)
            {
                throw new BranoTroException(SolmetoErrorCodes.ErrorCode60, "OnUpdate: Invalid cartridge definition format", null);
            }

            bool success = _sampleProcessorLx.Update(cartridgeConfig);
            return new CommandMessage(CommandType.RET_SPP_UPDATE, success ? StatusCode.READY : StatusCode.ERROR);
        }

        private CommandMessage OnClampCartidge(CommandMessage cmd)
        {
            bool success = _sampleProcessorLx.ClampCartidge();
            return new CommandMessage(CommandType.RET_SPP_CLAMP_CARTRIDGE, success ? StatusCode.READY : StatusCode.ERROR);
        }

        private CommandMessage OnUnclampCartidge(CommandMessage cmd)
        {
            bool success = _sampleProcessorLx.UnclampCartidge();
            return new CommandMessage(CommandType.RET_SPP_UNCLAMP_CARTRIDGE, success ? StatusCode.READY : StatusCode.ERROR);
        }

        /// <summary>
        /// Both parameters are optional and are passed on as null when absent. A channel list present
        /// but not valid JSON depends on Serialization.FromJson, while the modulation object must
        /// already be a SampleLoadModulation, or the cast throws InvalidCastException.
        /// </summary>
        private CommandMessage OnLoadSamples(CommandMessage cmd)
        {
            // Without the kit list key, channels stays null and is passed on as null; nothing here
            // substitutes a default channel set.
            List<int> channels = null;
            if (cmd.CommandParams.ContainsKey(apiKeys[ParamsId.ARG_KIT_LIST]))
            {
                channels = Serialization.FromJson<List<int>>(cmd.CommandParams[apiKeys[ParamsId.ARG_KIT_LIST]]);
            }
            SampleLoadModulation loadModulation = null;
            if (cmd.CommandParamObjects.ContainsKey(apiKeys[ParamsId.ARG_LOAD_SAMPLES_MODULATION]))
            {
                loadModulation = (SampleLoadModulation)cmd.CommandParamObjects[apiKeys[ParamsId.ARG_LOAD_SAMPLES_MODULATION]];
            }

            bool success = _sampleProcessorLx.LoadSamples(channels, loadModulation);
            return new CommandMessage(CommandType.RET_SPP_LOAD_SAMPLES, success ? StatusCode.READY : StatusCode.ERROR);
        }

        /// <summary>
        /// Reads a required sample step plus optional channel count and modulation objects, and
        /// returns the computed duration as a double query value.
        /// </summary>
        private CommandMessage OnGetSampleStepDuration(CommandMessage cmd)
        {
            if (!cmd.CommandParams.ContainsKey(apiKeys[ParamsId.ARG_SAMPLE_STEP]))
            {
                throw new ArgumentNullException("Sample Step type not provided");
            }
            // Enum.TryParse is case-sensitive here and accepts either a member name or numeric
            // text. Text that fails leaves default(SampleStep). Numeric text such as "99" succeeds
            // even if no member has that value.
            Enum.TryParse(cmd.CommandParams[apiKeys[ParamsId.ARG_SAMPLE_STEP]], out SampleStep sampleStep);
            // -1 is passed on when no channel count is given. A value present but unparseable becomes
            // 0, because TryParse writes 0 on failure.
            int numberOfChannels = -1;
            // The channel count is read from the PARAM_SAMPLE_ID key, with any number style in
            // invariant culture.
            if (cmd.CommandParams.ContainsKey(apiKeys[ParamsId.PARAM_SAMPLE_ID]))
            {
                int.TryParse(cmd.CommandParams[apiKeys[ParamsId.PARAM_SAMPLE_ID]], NumberStyles.Any, CultureInfo.InvariantCulture, out numberOfChannels);
            }

            // Both modulation objects are optional and stay null when absent. Each must already
            // have its exact type, or the cast throws InvalidCastException.
            SampleLoadModulation loadModulation = null;
            if (cmd.CommandParamObjects.ContainsKey(apiKeys[ParamsId.ARG_LOAD_SAMPLES_MODULATION]))
            {
                loadModulation = (SampleLoadModulation)cmd.CommandParamObjects[apiKeys[ParamsId.ARG_LOAD_SAMPLES_MODULATION]];
            }

            SampleFlowModulation flowModulation = null;
            if (cmd.CommandParamObjects.ContainsKey(apiKeys[ParamsId.ARG_FLOW_SAMPLES_MODULATION]))
            {
                flowModulation = (SampleFlowModulation)cmd.CommandParamObjects[apiKeys[ParamsId.ARG_FLOW_SAMPLES_MODULATION]];
            }

            double sampleStepDuration = _sampleProcessorLx.GetSampleStepDuration(sampleStep, loadModulation, flowModulation, numberOfChannels);
            CommandMessage resMsg = new CommandMessage(CommandType.RET_SPP_SAMPLE_STEP_DURATION, StatusCode.READY);
            // The duration is returned unchanged; no rounding or unit conversion happens in this
            // handler.
            resMsg.SetQueryValueDouble(sampleStepDuration);
            return resMsg;
        }

        /// <summary>
        /// Parses the step and channel count exactly as OnGetSampleStepDuration does, including the
        /// -1 default and 0 on a bad number, but reads no modulation objects. The text from the
        /// processor is returned as the query value.
        /// </summary>
        private CommandMessage OnGetSampleStepDescription(CommandMessage cmd)
        {
            if (!cmd.CommandParams.ContainsKey(apiKeys[ParamsId.ARG_SAMPLE_STEP]))
            {
                throw new ArgumentNullException("Sample Step type not provided");
            }
            Enum.TryParse(cmd.CommandParams[apiKeys[ParamsId.ARG_SAMPLE_STEP]], out SampleStep sampleStep);
            int numberOfChannels = -1;
            if (cmd.CommandParams.ContainsKey(apiKeys[ParamsId.PARAM_SAMPLE_ID]))
            {
                int.TryParse(cmd.CommandParams[apiKeys[ParamsId.PARAM_SAMPLE_ID]], NumberStyles.Any, CultureInfo.InvariantCulture, out numberOfChannels);
            }

            string resString = _sampleProcessorLx.GetSampleStepDescription(sampleStep, numberOfChannels);
            CommandMessage resMsg = new CommandMessage(CommandType.RET_SPP_SAMPLE_STEP_DESCRIPTION, StatusCode.READY);
            resMsg.SetQueryValueString(resString);
            return resMsg;
        }

        private CommandMessage OnGetWaitTemperatureDuration(CommandMessage cmd)
        {
            // The temperature key is read without a ContainsKey check, unlike OnRunPostHeating.
            // Text that does not parse leaves default(Temperature), and that value is still passed
            // to the processor.
            Enum.TryParse(cmd.CommandParams[apiKeys[ParamsId.ARG_TEMPERATURE]], out Temperature temperature);
            double duration = _sampleProcessorLx.GetWaitTemperatureDuration(temperature);
            CommandMessage resMsg = new CommandMessage(CommandType.RET_SPP_WAIT_TEMPERATURE_DURATION, StatusCode.READY);
            resMsg.SetQueryValueDouble(duration);
            return resMsg;
        }

        private CommandMessage OnGetConditioningDuration(CommandMessage cmd)
        {
            // Same parsing as the wait-duration query; only the processor method and the reply
            // type differ.
            Enum.TryParse(cmd.CommandParams[apiKeys[ParamsId.ARG_TEMPERATURE]], out Temperature temperature);
            double duration = _sampleProcessorLx.GetConditioningDuration(temperature);
            CommandMessage resMsg = new CommandMessage(CommandType.RET_SPP_CONDITIONING_DURATION, StatusCode.READY);
            resMsg.SetQueryValueDouble(duration);
            return resMsg;
        }

        private CommandMessage OnGetPreCollectionDuration(CommandMessage cmd)
        {
            // Same parsing as the wait-duration query; only the processor method and the reply
            // type differ.
            Enum.TryParse(cmd.CommandParams[apiKeys[ParamsId.ARG_TEMPERATURE]], out Temperature temperature);
            double duration = _sampleProcessorLx.GetPreCollectionDuration(temperature);
            CommandMessage resMsg = new CommandMessage(CommandType.RET_SPP_PRE_COLLECTION_DURATION, StatusCode.READY);
            resMsg.SetQueryValueDouble(duration);
            return resMsg;
        }

        private CommandMessage OnGetWaitTemperatureMaxDuration(CommandMessage cmd)
        {
            // Same parsing as the wait-duration query; only the processor method and the reply
            // type differ.
            Enum.TryParse(cmd.CommandParams[apiKeys[ParamsId.ARG_TEMPERATURE]], out Temperature temperature);
            double duration = _sampleProcessorLx.GetWaitTemperatureMaxDuration(temperature);
            CommandMessage resMsg = new CommandMessage(CommandType.RET_SPP_WAIT_TEMPERATURE_MAX_DURATION, StatusCode.READY);
            resMsg.SetQueryValueDouble(duration);
            return resMsg;
        }

        /// <summary>
        /// Three queries share IsProtocolTemperatureWaitCompleted, and each reports a different
        /// part of its output. This one reports only the first out value and ignores the method's
        /// return value.
        /// </summary>
        private CommandMessage OnIsTemperatureReached(CommandMessage cmd)
        {
            bool reached;
            double temp;
            bool reachedWithDeviation;
            double deviation;

            // The temperature, deviation flag and deviation are filled in but dropped.
            _sampleProcessorLx.IsProtocolTemperatureWaitCompleted(out reached, out temp, out reachedWithDeviation, out deviation);
            CommandMessage resMsg = new CommandMessage(CommandType.RET_SPP_IS_TEMPERATURE_REACHED, StatusCode.READY);
            resMsg.SetQueryValueBool(reached);
            return resMsg;
        }

        private CommandMessage OnIsTemperatureWaitCompleted(CommandMessage cmd)
        {
            bool reached;
            double temp;
            bool unusedReached, unusedBool;
            double unusedDouble;

            // Here the return value is the answer, and the first out flag is dropped. The current
            // temperature also travels back in the reply params.
            reached = _sampleProcessorLx.IsProtocolTemperatureWaitCompleted(out unusedReached, out temp, out unusedBool, out unusedDouble);
            CommandMessage resMsg = new CommandMessage(CommandType.RET_SPP_IS_TEMPERATURE_WAIT_COMPLETED, StatusCode.READY);
            // Formatting with the invariant culture keeps a dot decimal separator; for example,
            // 37.5 becomes "37.5" on every system locale.
            resMsg.CommandParams.Add(apiKeys[ParamsId.PARAM_TEMPERATURE], temp.ToString(CultureInfo.InvariantCulture));
            resMsg.SetQueryValueBool(reached);
            return resMsg;
        }

        private CommandMessage OnIsTemperatureReachedWithDeviation(CommandMessage cmd)
        {
            bool reached;
            double deviation;
            bool unusedBool;
            double unusedDouble;

            // Only the third and fourth out values are used: the deviation flag becomes the
            // answer, and the deviation becomes a param.
            _sampleProcessorLx.IsProtocolTemperatureWaitCompleted(out unusedBool, out unusedDouble, out reached, out deviation);

            CommandMessage resMsg = new CommandMessage(CommandType.RET_SPP_IS_TEMPERATURE_REACHED_WITH_DEVIATION, StatusCode.READY);
            // The deviation is written in invariant culture under ARG_TEMPERATURE_DEVIATION, so
            // the reader must parse it the same way.
            resMsg.CommandParams.Add(apiKeys[ParamsId.ARG_TEMPERATURE_DEVIATION], deviation.ToString(CultureInfo.InvariantCulture));
            resMsg.SetQueryValueBool(reached);
            return resMsg;
        }

        private CommandMessage OnIsStopPostRunHeatingRequired(CommandMessage cmd)
        {
            // The answer is the negation of completion: a completed post-run protocol yields
            // false, and an unfinished one yields true.
            bool unfinished = !_sampleProcessorLx.IsCurrPostRunProtocolCompleted();

            CommandMessage resMsg = new CommandMessage(CommandType.RET_SPP_IS_STOP_POST_RUN_HEATING_REQUIRED, StatusCode.READY);
            resMsg.SetQueryValueBool(unfinished);
            return resMsg;
        }

        /// <summary>
        /// The thermal protocol starters share one shape: an unchecked temperature parse, then
        /// READY or ERROR from the processor's boolean.
        /// </summary>
        private CommandMessage OnRunConditioningProtocol(CommandMessage cmd)
        {
            Enum.TryParse(cmd.CommandParams[apiKeys[ParamsId.ARG_TEMPERATURE]], out Temperature temperature);
            bool success = _sampleProcessorLx.RunConditioningProtocol(temperature);
            return new CommandMessage(CommandType.RET_SPP_RUN_CONDITIONING_PROTOCOL, success ? StatusCode.READY : StatusCode.ERROR);
        }

        private CommandMessage OnRunControlProtocol(CommandMessage cmd)
        {
            Enum.TryParse(cmd.CommandParams[apiKeys[ParamsId.ARG_TEMPERATURE]], out Temperature temperature);
            bool success = _sampleProcessorLx.RunControlProtocol(temperature);
            return new CommandMessage(CommandType.RET_SPP_RUN_CONTROL_PROTOCOL, success ? StatusCode.READY : StatusCode.ERROR);
        }

        private CommandMessage OnRunPreCollectionProtocol(CommandMessage cmd)
        {
            Enum.TryParse(cmd.CommandParams[apiKeys[ParamsId.ARG_TEMPERATURE]], out Temperature temperature);
            bool success = _sampleProcessorLx.RunPreCollectionProtocol(temperature);
            return new CommandMessage(CommandType.RET_SPP_RUN_PRE_COLLECTION_PROTOCOL, success ? StatusCode.READY : StatusCode.ERROR);
        }

        private CommandMessage OnStopThermalProtocol(CommandMessage cmd)
        {
            // The reply is READY whatever the processor returns, unlike the other actions.
            ExecutedTemperatureControlProtocol executedTemperatureControlProtocol = _sampleProcessorLx.StopCurrThermalProtocol();
            CommandMessage cmdRet = new CommandMessage(CommandType.RET_SPP_STOP_THERMAL_PROTOCOL, StatusCode.READY);
            // The executed protocol is attached as JSON only when the processor returns one. A
            // reply without the RET_EXECUTED_PROTOCOL key means null was returned.
            if (executedTemperatureControlProtocol != null)
                cmdRet.CommandParams.Add(apiKeys[ParamsId.RET_EXECUTED_PROTOCOL], Serialization.ToJson(executedTemperatureControlProtocol));

            return cmdRet;
        }

        /// <summary>
        /// Temperature is optional and defaults to Invalid when the key is missing. If
        /// the key is present but unparseable, Enum.TryParse leaves default(Temperature) instead.
        /// </summary>
        private CommandMessage OnRunPostHeating(CommandMessage cmd)
        {
            Temperature temperature = Temperature.Invalid;
            if (cmd.CommandParams.ContainsKey(apiKeys[ParamsId.ARG_TEMPERATURE]))
            {
                Enum.TryParse(cmd.CommandParams[apiKeys[ParamsId.ARG_TEMPERATURE]], out temperature);
            }
            // Both flags are required: a missing key throws KeyNotFoundException, and any
            // text other than "true" or "false" (case-insensitive) throws FormatException.
            bool resumeOnly = bool.Parse(cmd.CommandParams[apiKeys[ParamsId.ARG_EJECT]]);
            bool useSystemPostRun = bool.Parse(cmd.CommandParams[apiKeys[ParamsId.PARAM_ELEVATE_TEMPERATURE]]);

            // The post-run flags come from the ARG_EJECT and PARAM_ELEVATE_TEMPERATURE keys, and
            // are passed in that order after the temperature.
            bool success = _sampleProcessorLx.RunPostRunProtocol(temperature, resumeOnly, useSystemPostRun);
            return new CommandMessage(CommandType.RET_SPP_RUN_POST_HEATING, success ? StatusCode.READY : StatusCode.ERROR);
        }

        private CommandMessage OnLevitation(CommandMessage cmd)
        {
            bool success = _sampleProcessorLx.Levitation();
            return new CommandMessage(CommandType.RET_SPP_LEVITATION, success ? StatusCode.READY : StatusCode.ERROR);
        }

        private CommandMessage OnAdvanceSamples(CommandMessage cmd)
        {
            // The kit list is optional; when it is absent, null goes to AdvanceSamples.
            List<int> channels = null;
            if (cmd.CommandParams.ContainsKey(apiKeys[ParamsId.ARG_KIT_LIST]))
            {
                channels = Serialization.FromJson<List<int>>(cmd.CommandParams[apiKeys[ParamsId.ARG_KIT_LIST]]);
            }

            bool success = _sampleProcessorLx.AdvanceSamples(channels);
            return new CommandMessage(CommandType.RET_SPP_ADVANCE_SAMPLES, success ? StatusCode.READY : StatusCode.ERROR);
        }

        private CommandMessage OnFlowSamples(CommandMessage cmd)
        {
            // The split line stays 0 when the key is absent or the text does not parse, and it
            // accepts any number style in invariant culture.
            double splitLine = 0;
            if (cmd.CommandParams.ContainsKey(apiKeys[ParamsId.ARG_FLOW_SAMPLES_STARTUP_JUMP]))
            {
                double.TryParse(cmd.CommandParams[apiKeys[ParamsId.ARG_FLOW_SAMPLES_STARTUP_JUMP]], NumberStyles.Any, CultureInfo.InvariantCulture, out splitLine);
            }

            List<int> channels = null;

            // The channel list is handled as in OnAdvanceSamples: JSON when present, otherwise
            // null.
            if (cmd.CommandParams.ContainsKey(apiKeys[ParamsId.ARG_KIT_LIST]))
            {
                channels = Serialization.FromJson<List<int>>(cmd.CommandParams[apiKeys[ParamsId.ARG_KIT_LIST]]);
            }

            SampleFlowModulation flowModulation = null;
            if (cmd.CommandParamObjects.ContainsKey(apiKeys[ParamsId.ARG_FLOW_SAMPLES_MODULATION]))
            {
                // The flow modulation is optional, and an object of another type throws
                // InvalidCastException at this cast.
                flowModulation = (SampleFlowModulation)cmd.CommandParamObjects[apiKeys[ParamsId.ARG_FLOW_SAMPLES_MODULATION]];
            }
            // Channels, split line and modulation are passed in that order; the modulation may be
            // null.
            bool success = _sampleProcessorLx.FlowSamples(channels, splitLine, flowModulation);
            return new CommandMessage(CommandType.RET_SPP_FLOW_SAMPLES, success ? StatusCode.READY : StatusCode.ERROR);
        }

        private CommandMessage OnFlowIndividualSample(CommandMessage cmd)
        {
            int sampleId;
            double splitLine = 0;
            int.TryParse(cmd.CommandParams[apiKeys[ParamsId.ARG_SAMPLE_ID]], NumberStyles.Any, CultureInfo.InvariantCulture, out sampleId);
            double.TryParse(cmd.CommandParams[apiKeys[ParamsId.ARG_FLOW_SAMPLES_STARTUP_JUMP]], NumberStyles.Any, CultureInfo.InvariantCulture, out splitLine);

            SampleFlowModulation flowModulation = null;
            if (cmd.CommandParamObjects.ContainsKey(apiKeys[ParamsId.ARG_FLOW_SAMPLES_MODULATION]))
            {
                flowModulation = (SampleFlowModulation)cmd.CommandParamObjects[apiKeys[ParamsId.ARG_FLOW_SAMPLES_MODULATION]];
            }

            // The single sample is sent as a one-element channel list through the same FlowSamples
            // call.
            bool success = _sampleProcessorLx.FlowSamples(new List<int> { sampleId }, splitLine, flowModulation);
            // Uses the same plus-one reply numbering as OnError, instead of naming a RET_ member.
            return new CommandMessage((CommandType) (cmd.CommandID + 1), success ? StatusCode.READY : StatusCode.ERROR);
        }

        private CommandMessage OnAbort(CommandMessage cmd)
        {
            bool success = _sampleProcessorLx.Abort();
            return new CommandMessage(CommandType.RET_SPP_ABORT, success ? StatusCode.READY : StatusCode.ERROR);
        }

        private CommandMessage OnIsCartridgePresent(CommandMessage cmd)
        {
            // The cartridge and busy queries read a processor property directly and return it as a
            // boolean query value, with no input params.
            bool response = _sampleProcessorLx.IsCartridgePresent;
            CommandMessage resMsg = new CommandMessage(CommandType.RET_SPP_CARTRIDGE_PRESENT, StatusCode.READY);
            resMsg.SetQueryValueBool(response);
            return resMsg;
        }

        private CommandMessage OnIsCartridgeClamped(CommandMessage cmd)
        {
            bool response = _sampleProcessorLx.IsCartridgeClamped;
            CommandMessage resMsg = new CommandMessage(CommandType.RET_SPP_CARTRIDGE_CLAMPED, StatusCode.READY);
            resMsg.SetQueryValueBool(response);
            return resMsg;
        }

        private CommandMessage OnIsBusy(CommandMessage cmd)
        {
            bool response = _sampleProcessorLx.IsBusy;
            CommandMessage resMsg = new CommandMessage(CommandType.RET_SPP_BUSY, StatusCode.READY);
            resMsg.SetQueryValueBool(response);
            return resMsg;
        }
    }
}
