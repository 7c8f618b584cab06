/*
 * Turns imaging commands and queries into calls on one ImagingLx instance, which is created in the
 * constructor and given the imaging section of the system configuration. CreateDelegates maps each
 * command id to a handler. Each handler reads optional text or object parameters from the incoming
 * message, falls back to defaults, calls the matching ImagingLx method, and turns its boolean
 * result into a SUCCESS or ERROR response. Query handlers always answer SUCCESS and carry the
 * boolean result as the query value. The abort event is the one piece of state shared across
 * commands: the abort command sets it and every scan command resets it before starting.
 */
#region Using Directive

using log4net;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;

using BranoTro.Common;
using BranoTro.Common.DataModel;
using BrineTo.DataModel;
using BranoTro.ExceptionHandler;
using BranoTro.Experiment;
using BranoTro.ImageProcessing;
using BranoTro.SolmetoCamera;
using BranoTro.MessagingInterfaces;
using BranoTro.Reports;
using BranoTro.DerivedDevices;
using BranoTro.Focus;

using BranoTro.Common.Strings;
using static System.Math;
#endregion

namespace BranoTro.InsControl
{
    /// <summary>
    /// Command processor for the imaging hardware; the base class dispatches messages through
    /// command_dictionary and query_dictionary.
    /// </summary>
    public class ImagingModule : BaseCommandProcessor
    {
        /// <summary>
        /// Created once in the constructor and never replaced, so every handler and the ImageLx
        /// property share the same instance.
        /// </summary>
        private IImagingLx _imagingLx = null;
        public delegate void ERROR_RETURN_HANDLER(BranoTroException lcex);
        public ERROR_RETURN_HANDLER OnReturnError;
        public delegate void IMAGELIST_RETURN_HANDLER(List<LxImage> imagelist);
        public IMAGELIST_RETURN_HANDLER OnReturnImageList;
        public delegate void IMAGE_RETURN_HANDLER(LxImage image);
        public IMAGE_RETURN_HANDLER OnReturnImage;

        public IImagingLx ImageLx => _imagingLx;

        /// <summary>
        /// Manual-reset event that starts unsignaled; once set, it stays set until a scan handler
        /// calls Reset.
        /// </summary>
        private ManualResetEvent _Abort = new ManualResetEvent(false);
		/// <summary>
		/// Hands out the event itself, not a copy, so code outside this class can wait on it or set
		/// it.
		/// </summary>
		public ManualResetEvent AbortEvent => _Abort;

        /// <summary>
        /// The base constructor runs first with the module name. ImagingLx receives this module and
        /// the controller, and gets its module data from SystemConfig.Imaging before any handler is
        /// registered.
        /// </summary>
        public ImagingModule(IInstrumentControl theCtl, InstrumentData instrumentData) :
                base("Imaging Module", theCtl, instrumentData)
        {
            _imagingLx = new ImagingLx(this, theCtl);
            _imagingLx.SetupModuleData(InstrumentControl.SystemConfig.Imaging);
            CreateDelegates();
        }
        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so each command id can be registered only once
        /// in command_dictionary.
        /// </summary>
        public override void CreateDelegates()
        {
            command_dictionary.Add((int)CommandType.INITIALIZE_IMAGING, OnInitialize);
            command_dictionary.Add((int)CommandType.HOME_IMAGING, OnHome);
            command_dictionary.Add((int)CommandType.HOME_XYZ_STAGE, OnHomeXYZStage);
            command_dictionary.Add((int)CommandType.UPDATE_IMAGING, OnUpdate);
            command_dictionary.Add((int)CommandType.INITIALIZE_RUN_IMAGING, OnInitializeRun);
            command_dictionary.Add((int)CommandType.MOVE_TO_READY_POSITION_IMAGING, OnMoveToReadyPosition);
            command_dictionary.Add((int)CommandType.MOVE_TO_POSITION_IMAGING, OnMoveToPosition);
            command_dictionary.Add((int)CommandType.SET_EXPOSURE_IMAGING, OnSetExposure);
            command_dictionary.Add((int)CommandType.PRESCAN_SEPARATION_CHANNEL_IMAGING, OnPreScanSepChannel);
            command_dictionary.Add((int)CommandType.SCAN_3D_SEPARATION_CHANNEL_IMAGING, On3DScanSepChannel);
            command_dictionary.Add((int)CommandType.RESUME_SCAN_SEPARATION_CHANNEL_IMAGING, OnResumeScanSepChannel);
            command_dictionary.Add((int)CommandType.LEVITATION_SCAN_SEPARATION_CHANNEL_IMAGING, OnLevitationScanSepChannel);
            command_dictionary.Add((int)CommandType.SAMPLE_FLOW_SCAN_SEPARATION_CHANNEL_IMAGING, OnSampleFlowScanSepChannel);
            command_dictionary.Add((int)CommandType.ABORT_SCAN_IMAGING, OnAbort);
            command_dictionary.Add((int)CommandType.RESET_IMAGING, OnReset);

            // A fresh dictionary replaces any query map built earlier, so only the two entries
            // below answer queries.
            query_dictionary = new Dictionary<int, COMMAND_HANDLER>();

            query_dictionary.Add((int)CommandType.IS_SCAN_SEPARATION_CHANNEL_COMPLETED_IMAGING, OnIsScanSepChannelCompleted);
            query_dictionary.Add((int)CommandType.IS_IMAGE_PROCESSING_COMPLETED_IMAGING, OnIsImageProcessingCompleted);

        }

        /// <summary>
        /// With no OnReturnMessage subscriber, the failure is wrapped and rethrown with the
        /// original as inner exception; for HOME_IMAGING the message reads "Imaging Action:
        /// HOME_IMAGING error: " followed by the original message. Otherwise the error is logged,
        /// turned into an exception result, sent to the subscriber and also returned.
        /// </summary>
        public override CommandMessage ExceptionHandler(CommandMessage theCmd, Exception ex)
        {
            CommandMessage cmd;
            if (OnReturnMessage == null)
            {
                BranoTroException lcex = new BranoTroException(SolmetoErrorCodes.ERROR_IMAGING, string.Format("Imaging Action: {0} error: {1}",
                                                                            (CommandType)theCmd.CommandID, ex.Message), ex);
                throw lcex;
            }
            LCLog.Error(ex.Message, ex);
            cmd = ProcessExceptionResult(theCmd, ex.Message, ex.StackTrace);
            OnReturnMessage(cmd);
            return cmd;
        }

        /// <summary>
        /// The incoming message is not read; a true result gives SUCCESS and false gives ERROR, the
        /// same mapping used by the other command handlers.
        /// </summary>
        private CommandMessage OnInitialize(CommandMessage cmd)
        {
            bool retval = _imagingLx.Initialize();

            return new CommandMessage(CommandType.INITIALIZE_IMAGING_RESPONSE, retval ? StatusCode.SUCCESS : StatusCode.ERROR);
        }

        private CommandMessage OnHome(CommandMessage cmd)
        {
            bool retval = _imagingLx.Home();
            return new CommandMessage(CommandType.HOME_IMAGING_RESPONSE, retval ? StatusCode.SUCCESS : StatusCode.ERROR);
        }

        private CommandMessage OnHomeXYZStage(CommandMessage cmd)
        {
            bool retval = _imagingLx.HomeXYZStage();
            return new CommandMessage(CommandType.HOME_XYZ_STAGE_RESPONSE, retval ? StatusCode.SUCCESS : StatusCode.ERROR);
        }

        /// <summary>
        /// Only signals the event and always answers SUCCESS. Any effect on a running scan depends
        /// on code that watches AbortEvent.
        /// </summary>
        private CommandMessage OnAbort(CommandMessage cmd)
        {
            _Abort.Set();
            return new CommandMessage(CommandType.ABORT_SCAN_IMAGING_RESPONSE, StatusCode.SUCCESS);
        }

        private CommandMessage OnReset(CommandMessage cmd)
        {
            bool retval = _imagingLx.ResetScan();
            return new CommandMessage(CommandType.RESET_IMAGING_RESPONSE, retval ? StatusCode.SUCCESS : StatusCode.ERROR);
        }

        /// <summary>
        /// The cartridge parameter is required and holds JSON. The experiment type is optional and
        /// stays UNDEFINED when absent.
        /// </summary>
        private CommandMessage OnUpdate(CommandMessage cmd)
        {
            if (!cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_CARTRIDGE]))
            {
                throw new BranoTroException(SolmetoErrorCodes.ERROR_IMAGING, "OnUpdate: Catridge definition not found.", null);
            }

            CartridgeConfig cartridgeConfig = Serialization.FromJson<CartridgeConfig>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_CARTRIDGE]]);
            ExperimentType expType = ExperimentType.UNDEFINED;
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_EXP_TYPE]))
            {
                // Enum.Parse is case-sensitive here and throws ArgumentException for an unknown
                // name. This happens before the null-cartridge check below, so a bad type name
                // fails first.
                expType = (ExperimentType) Enum.Parse(typeof(ExperimentType), cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_EXP_TYPE]]);
            }
            
            // A null result from deserialization is rejected rather than passed on to Update.
            if (cartridgeConfig == null)
            {
                throw new BranoTroException(SolmetoErrorCodes.ERROR_IMAGING, "OnUpdate: Invalid cartridge definition format", null);
            }
            bool retval = _imagingLx.Update(cartridgeConfig, expType);
            return new CommandMessage(CommandType.UPDATE_IMAGING_RESPONSE, retval ? StatusCode.SUCCESS : StatusCode.ERROR);
        }

        /// <summary>
        /// The modes arrive as an object parameter under the literal key "ImagingModes". When it is
        /// absent, null is passed on, and a value of another type makes the cast throw
        /// InvalidCastException.
        /// </summary>
        private CommandMessage OnInitializeRun(CommandMessage cmd)
        {
            List<ChannelImagingModes> imagingModes = null;
            if (cmd.CommandParamObjects.ContainsKey("ImagingModes"))
            {
                imagingModes = (List<ChannelImagingModes>)cmd.CommandParamObjects["ImagingModes"];
            }
            bool retval = _imagingLx.InitializeRun(imagingModes);
            return new CommandMessage(CommandType.INITIALIZE_RUN_IMAGING_RESPONSE, retval ? StatusCode.SUCCESS : StatusCode.ERROR);
        }

        private CommandMessage OnMoveToReadyPosition(CommandMessage cmd)
        {
            bool retval = _imagingLx.MoveToReadyPosition();
            return new CommandMessage(CommandType.MOVE_TO_READY_POSITION_IMAGING_RESPONSE, retval ? StatusCode.SUCCESS : StatusCode.ERROR);
        }

        private CommandMessage OnMoveToPosition(CommandMessage cmd)
        {
            // The defaults, used whenever the parameters are left out, are a default Point3D
            // given in device coordinates.
            bool isDeviceCoordinate = true;
            // The value under PARAM_MOVE_TO_ZERO sets isDeviceCoordinate. bool.Parse accepts
            // "true" or "false" in any letter case and throws FormatException for anything else.
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_MOVE_TO_ZERO]))
            {
                isDeviceCoordinate = bool.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_MOVE_TO_ZERO]]);
            }
            Point3D position = new Point3D();
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_XY_STAGE_OFFSET]))
            {
                // The position comes as JSON under PARAM_XY_STAGE_OFFSET and replaces the default
                // point entirely.
                position = Serialization.FromJson<Point3D>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_XY_STAGE_OFFSET]]);
            }
            bool retval = _imagingLx.MoveToPosition(isDeviceCoordinate, position);
            return new CommandMessage(CommandType.MOVE_TO_READY_POSITION_IMAGING_RESPONSE, retval ? StatusCode.SUCCESS : StatusCode.ERROR);
        }
        
        /// <summary>
        /// Always throws, so this command never produces a normal response from this handler.
        /// </summary>
        private CommandMessage OnSetExposure(CommandMessage cmd)
        {
            throw new Exception("SetExposure is not supported");
        }

        private CommandMessage OnPreScanSepChannel(CommandMessage cmd)
        {
            // An empty step id is passed on when the sender gives none. How it is treated is up to
            // PreScanSepChannel.
            string stepID = string.Empty;
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PROTOCOL_STEP_ID]))
            {
                stepID = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PROTOCOL_STEP_ID]];
            }
            // Clears an abort left signaled by an earlier command, so it is not still set when
            // this scan starts.
            _Abort.Reset();
            bool retval = _imagingLx.PreScanSepChannel(stepID);
            return new CommandMessage(CommandType.PRESCAN_SEPARATION_CHANNEL_IMAGING_RESPONSE, retval ? StatusCode.SUCCESS : StatusCode.ERROR);
        }

        private CommandMessage On3DScanSepChannel(CommandMessage cmd)
        {
            string stepID = string.Empty;
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PROTOCOL_STEP_ID]))
            {
                stepID = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PROTOCOL_STEP_ID]];
            }

            // One image unless PARAM_NUM_SCANNING_REPEATS is given. int.Parse throws
            // FormatException for text such as "two" and OverflowException beyond the int range.
            int numImages = 1;
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_NUM_SCANNING_REPEATS]))
            {
                numImages = int.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_NUM_SCANNING_REPEATS]]);
            }

            double zInterval = 0;
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_SCAN_PERIOD]))
            {
                // InvariantCulture keeps '.' as the decimal separator whatever the machine locale
                // is. Zero means no interval was given.
                zInterval = double.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_SCAN_PERIOD]], CultureInfo.InvariantCulture);
            }

            // A JSON list of name and z-value pairs. It stays null when the parameter is absent.
            List<Tuple<string, double>> zPositions = null;
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_3D_SCAN_DEFINITIONS]))
            {
                zPositions = Serialization.FromJson<List<Tuple<string, double>>>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_3D_SCAN_DEFINITIONS]]);
            }
            // Reset just before the scan call, after all parameters are parsed, so a parse failure
            // leaves the event as it was.
            _Abort.Reset();
            bool retval = _imagingLx.ScanSepChannelIn3D(stepID, numImages, zInterval, zPositions);
            return new CommandMessage(CommandType.PRESCAN_SEPARATION_CHANNEL_IMAGING_RESPONSE, retval ? StatusCode.SUCCESS : StatusCode.ERROR);
        }

        private CommandMessage OnResumeScanSepChannel(CommandMessage cmd)
        {
            string stepID = string.Empty;
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PROTOCOL_STEP_ID]))
            {
                stepID = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PROTOCOL_STEP_ID]];
            }
            _Abort.Reset();
            bool retval = _imagingLx.ResumeScanSepChannel(stepID);
            return new CommandMessage(CommandType.RESUME_SCAN_SEPARATION_CHANNEL_IMAGING_RESPONSE, retval ? StatusCode.SUCCESS : StatusCode.ERROR);
        }

        private CommandMessage OnLevitationScanSepChannel(CommandMessage cmd)
        {
            string stepID = string.Empty;
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PROTOCOL_STEP_ID]))
            {
                stepID = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PROTOCOL_STEP_ID]];
            }

            // Taken from the object parameters, not the text ones, and cast directly. It stays
            // null when absent.
            CartridgeScanIntervals scanIntervals = null;
            if (cmd.CommandParamObjects.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_SCAN_INTERVALS]))
            {
                scanIntervals = (CartridgeScanIntervals)cmd.CommandParamObjects[ApiConstants.apiKeys[ParamsId.PARAM_SCAN_INTERVALS]];
            }

            // Enum.TryParse sets scanType to default(ScanType) on failure, which equals New only
            // if New is the zero value. It also accepts numeric text, so "7" yields value 7 even
            // when no member has it.
            ScanType scanType = ScanType.New;
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.SCAN_TYPE]))
            {
                Enum.TryParse<ScanType>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.SCAN_TYPE]], out scanType);
            }

            // The default is -1, but an unparsable value such as "abc" leaves 0, because TryParse
            // overwrites the out argument.
            int initialCartridgeIndex = -1;
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.INITIAL_CARTRIDGE_INDEX]))
            {
                int.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.INITIAL_CARTRIDGE_INDEX]], out initialCartridgeIndex);
            }

            _Abort.Reset();
            bool retval = _imagingLx.LevitationScanSepChannel(stepID, scanType, scanIntervals, initialCartridgeIndex);
            return new CommandMessage(CommandType.LEVITATION_SCAN_SEPARATION_CHANNEL_IMAGING_RESPONSE, retval ? StatusCode.SUCCESS : StatusCode.ERROR);
        }

        private CommandMessage OnSampleFlowScanSepChannel(CommandMessage cmd)
        {
            string stepID = string.Empty;
            // Defaults: a 30.0 duration, a 1.0 interval, no upper limit on the exposure factor,
            // brightfield only, and channel 0. Each is replaced only when its key is present.
            double scanDuration = 30.0;
            double scanInterval = 1.0;
            double maxExpFactor = double.MaxValue;
            bool brightfieldOnly = true;
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PROTOCOL_STEP_ID]))
            {
                stepID = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PROTOCOL_STEP_ID]];
            }
            // TryParse writes its out argument even on failure, so an unparsable value leaves 0
            // here rather than the 30.0 set above. A missing key keeps the default.
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_MIN_FLOW_RATE]))
                double.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_MIN_FLOW_RATE]], NumberStyles.Any, CultureInfo.InvariantCulture, out scanDuration);
            
            // The value under PARAM_MAX_FLOW_RATE becomes scanInterval. As above, an unparsable
            // value leaves 0 rather than 1.0.
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_MAX_FLOW_RATE]))
                double.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_MAX_FLOW_RATE]], NumberStyles.Any, CultureInfo.InvariantCulture, out scanInterval);
            // The value under PARAM_SCAN_STOP_TIME_OFFSET becomes maxExpFactor. NumberStyles.Any
            // allows thousands separators, so "1,000" parses to 1000 under the invariant culture.
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_SCAN_STOP_TIME_OFFSET]))
                double.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_SCAN_STOP_TIME_OFFSET]], NumberStyles.Any, CultureInfo.InvariantCulture, out maxExpFactor);
            // An unparsable value turns brightfieldOnly to false, even though it starts out
            // true.
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_PRE_SCAN]))
                bool.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_PRE_SCAN]], out brightfieldOnly);
            // The value under PARAM_CYCLE_NUMBER is what fills channel.
            int channel = 0;
            // channel becomes 0 when the text does not parse as an integer.
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_CYCLE_NUMBER]))
                int.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_CYCLE_NUMBER]], NumberStyles.Any, CultureInfo.InvariantCulture, out channel);
            _Abort.Reset();
            // Arguments are passed in a different order from the local declarations:
            // brightfieldOnly and channel come before maxExpFactor. Keep this order when changing
            // the call.
            bool retval = _imagingLx.SampleFlowScanSepChannel(stepID, scanDuration, scanInterval, brightfieldOnly, channel, maxExpFactor);
            return new CommandMessage(CommandType.SAMPLE_FLOW_SCAN_SEPARATION_CHANNEL_IMAGING_RESPONSE, retval ? StatusCode.SUCCESS : StatusCode.ERROR);
        }


        /// <summary>
        /// A query: the answer is always SUCCESS, and the completion state travels as the boolean
        /// query value from IsScanCompleted.
        /// </summary>
        private CommandMessage OnIsScanSepChannelCompleted(CommandMessage cmd)
        {
            CommandMessage retCmd = new CommandMessage(CommandType.IS_SCAN_SEPARATION_CHANNEL_COMPLETED_IMAGING_RESPONSE,
                StatusCode.SUCCESS);
            retCmd.SetQueryValueBool(_imagingLx.IsScanCompleted());
            return retCmd;
        }

        /// <summary>
        /// Same pattern as the scan query, reporting IsImageProcessingCompleted instead.
        /// </summary>
        private CommandMessage OnIsImageProcessingCompleted(CommandMessage cmd)
        {
            CommandMessage retCmd = new CommandMessage(CommandType.IS_IMAGE_PROCESSING_COMPLETED_IMAGING_RESPONSE,
                StatusCode.SUCCESS);
            retCmd.SetQueryValueBool(_imagingLx.IsImageProcessingCompleted());
            return retCmd;
        }
    }
}
