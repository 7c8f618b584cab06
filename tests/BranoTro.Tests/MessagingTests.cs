/*
 * Checks that a CommandMessage survives the byte round trip the connectors use. It also checks
 * that the different enum names each side uses for one command, parameter key or status land on
 * the same number or key. Most tests build a message, serialize it with GetSerializeBytes, rebuild
 * it from the bytes and compare the read-back id, parameters or status under another name. The
 * range and query tests compare enum numbers directly, and one passes a CommandType through the
 * data contract serializer. No state is shared between tests.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using BranoTro.MessagingInterfaces;
using Xunit;

namespace BranoTro.Tests
{
    /// <summary>
    /// The central workstation, the calibration app and the instrument each name commands,
    /// parameter keys and status codes their own way. These tests send a message the way the
    /// connectors do (GetSerializeBytes on one side, the byte[] constructor on the other) and read
    /// it back under the other side's names.
    /// </summary>
    public class MessagingTests
    {
        /// <summary>
        /// Turns a ParamsId into the string key that CommandParams is indexed by; a lookup under
        /// one id finds a value written under another only when both ids map to the same string.
        /// </summary>
        private static string Key(ParamsId id) => ApiConstants.apiKeys[id];

        [Fact]
        public void CentralExperimentCreate_ReadsBackAsInstrumentRunStart()
        {
            // CentralControl: new CommandMessage(CommandType.SYS_EXPERIMENT_CREATE) carrying the experiment
            var sent = new CommandMessage(CommandType.SYS_EXPERIMENT_CREATE);
            // Written under the central's PARAM_ names and read back below under EXPERIMENT_DATA
            // and TimeZone, so each pair must yield the same key string.
            sent.CommandParams[Key(ParamsId.PARAM_EXPERIMENT)] = "{\"Name\":\"run 1\"}";
            sent.CommandParams[Key(ParamsId.PARAM_TIMEZONE)] = "UTC";
            sent.TargetIPAddress = "127.0.0.1";

            // Rebuilding from GetSerializeBytes is the same path a message takes between the two
            // connectors.
            var received = new CommandMessage(sent.GetSerializeBytes());

            // InstrumentControl registers ExperimentStartCommand under RUN_START_COMMAND
            Assert.Equal((int)CommandType.RUN_START_COMMAND, received.CommandID);
            // With the assert above, SYS_EXPERIMENT_CREATE, RUN_START_COMMAND and
            // INS_EXPERIMENT_START must share one number, since CommandID is compared as an int.
            Assert.Equal((int)CommandType.INS_EXPERIMENT_START, received.CommandID);
            // The name read back is INS_EXPERIMENT_START, not the name the message was built with.
            Assert.Equal("INS_EXPERIMENT_START", received.CommandName);
            Assert.Equal("{\"Name\":\"run 1\"}", received.CommandParams[Key(ParamsId.EXPERIMENT_DATA)]);
            Assert.Equal("UTC", received.CommandParams[Key(ParamsId.TimeZone)]);
            Assert.Equal("127.0.0.1", received.TargetIPAddress);
        }

        [Fact]
        public void CentralAndInstrumentNames_ProduceIdenticalBytes()
        {
            var central = new CommandMessage(CommandType.INS_INIT);
            central.CommandParams[Key(ParamsId.PARAM_DATE)] = "12-13-2026";
            central.CommandParams[Key(ParamsId.PARAM_TIME)] = "10:00:00.00";
            central.CommandParams[Key(ParamsId.PARAM_BDM_LAST_DETECTED_LOCATION)] = "M/d/yyyy";

            var instrument = new CommandMessage(CommandType.CONNECT);
            instrument.CommandParams[Key(ParamsId.SystemDate)] = "12-13-2026";
            instrument.CommandParams[Key(ParamsId.SystemTime)] = "10:00:00.00";
            instrument.CommandParams[Key(ParamsId.DateFormat)] = "M/d/yyyy";
            // Copying the timestamp removes the one field that would differ between two messages
            // built at different moments, so any remaining difference comes from the command or
            // key names.
            instrument.TimeStamp = central.TimeStamp;

            // Comparing decoded text rather than raw bytes makes a failure show which part of the
            // two messages differs.
            Assert.Equal(Encoding.UTF8.GetString(central.GetSerializeBytes()),
                         Encoding.UTF8.GetString(instrument.GetSerializeBytes()));
        }

        [Theory]
        [InlineData(CommandType.SYS_SYNC_TIME, CommandType.SYNC_TIME_COMMAND)]
        [InlineData(CommandType.SYS_EXPERIMENT_CLEAR, CommandType.RECORD_CLEAR_COMMAND)]
        [InlineData(CommandType.SYS_EXPERIMENT_STAGE_UPDATE, CommandType.RUN_UPDATE_COMMAND)]
        [InlineData(CommandType.INS_GET_SETTINGS, CommandType.GET_SYSTEM_CONFIG)]
        [InlineData(CommandType.INS_UPDATE_SETTINGS, CommandType.SET_INSTRUMENT_CONFIGURATION)]
        [InlineData(CommandType.INS_UPDATE_SOFTWARE, CommandType.UPDATE_DEVICE)]
        [InlineData(CommandType.DEBUG_LOG_FILE, CommandType.REQUEST_SEND_LOGS)]
        [InlineData(CommandType.OPERATION_ADVANCE, CommandType.PROTOCOL_NEXT_COMMAND)]
        [InlineData(CommandType.OPERATION_GOTO, CommandType.PROTOCOL_GOTO_COMMAND)]
        [InlineData(CommandType.OPERATION_BACK, CommandType.PROTOCOL_BACK_COMMAND)]
        [InlineData(CommandType.CANCEL_RUN, CommandType.PROTOCOL_CANCEL_COMMAND)]
        [InlineData(CommandType.DEV_ALCT_STAGE_LIST, CommandType.XYZ_STAGE_GET_LIST_DEVICE)]
        [InlineData(CommandType.InitCalSys, CommandType.INS_CAL_INIT)]
        [InlineData(CommandType.EMCTecTestReq, CommandType.INS_CAL_TEC_START)]
        public void SentCommand_ReachesTheHandlerTheInstrumentRegistered(CommandType sentAs, CommandType registeredAs)
        {
            // Built with only the sent name, then serialized and rebuilt; the id must equal the
            // number the instrument registered its handler under.
            var received = new CommandMessage(new CommandMessage(sentAs).GetSerializeBytes());

            Assert.Equal((int)registeredAs, received.CommandID);
        }

        [Theory]
        [InlineData(CommandType.EXPERIMENT_START_RETURN, CommandType.SYS_EXPERIMENT_START_COMPLETE)]
        [InlineData(CommandType.SYNC_TIME_RETURN, CommandType.SBC_TIME_SYNCED)]
        [InlineData(CommandType.WRITE_INSTRUMENT_CONFIG_FILE_RETURN, CommandType.INS_UPDATE_SETTINGS_RET)]
        [InlineData(CommandType.INS_CAL_INIT_RESPONDED, CommandType.ALCT_INIT_RETURN)]
        [InlineData(CommandType.INS_CAL_TEC_TEMP_REACHED_EVENT, CommandType.ALCT_REACH_TARGET_TEMP_RETURN)]
        [InlineData(CommandType.XYZ_STAGE_GET_LIST_DEVICE_RESPONSE, CommandType.DEV_MIMELIA_STAGE_LIST)]
        public void InstrumentReply_ReachesTheCentralHandler(CommandType sentAs, CommandType centralHandles)
        {
            // Replies carry StatusCode.Success; only the command id is checked here, against the
            // number the central side handles.
            var received = new CommandMessage(new CommandMessage(sentAs, StatusCode.Success).GetSerializeBytes());

            Assert.Equal((int)centralHandles, received.CommandID);
        }

        [Theory]
        [InlineData(StatusCode.SUCCESS)]
        public void ReplyWrittenWithAnySuccessSpelling_ReadsAsOK(StatusCode written)
        {
            // The reply is built with the status spelling under test; after the round trip it must
            // read as scOK and count as OK.
            var reply = new CommandMessage(CommandType.TEC_OPEN_RESP, written);

            var received = new CommandMessage(reply.GetSerializeBytes());

            Assert.True(received.IsStatusCodeOK);
            Assert.Equal(StatusCode.scOK, received.CommandStatusCode);
        }

        [Theory]
        [InlineData(StatusCode.ERROR)]
        [InlineData(StatusCode.BAD_REQUEST)]
        [InlineData(StatusCode.ProductError)]
        public void ReplyWrittenWithAFailureSpelling_IsNotOK(StatusCode written)
        {
            // Uses the int-id constructor with ConnectSystem; each failure spelling must survive
            // the round trip without reading as OK.
            var received = new CommandMessage(new CommandMessage((int)CommandType.ConnectSystem, written).GetSerializeBytes());

            Assert.False(received.IsStatusCodeOK);
        }

        [Fact]
        public void DeviceCommands_FallInsideTheRangeTheInstrumentRoutesBy()
        {
            // InstrumentControl.RunActions picks the processor whose Start/End range holds the id
            AssertInRange(CommandType.DEV_ALCT_STAGE_READ_STATUS, CommandType.CONTROL_ZABERMOTOR_START, CommandType.CONTROL_ZABERMOTOR_END);
            // Each check pairs a device command with the Start/End bounds of its processor; an id
            // outside its pair would not fall in that processor's range.
            AssertInRange(CommandType.cmdInitPump, CommandType.CONTROL_SYRINGEPUMP_START, CommandType.CONTROL_SYRINGEPUMP_END);
            AssertInRange(CommandType.TMCLOpenClamp, CommandType.CONTROL_CLAMPMOTOR_START, CommandType.CONTROL_CLAMPMOTOR_END);
            AssertInRange(CommandType.RunTecProtocol, CommandType.CONTROL_MAGNETIC_CORE_START, CommandType.CONTROL_MAGNETIC_CORE_END);
            AssertInRange(CommandType.LCDSetBrightnessPercent, CommandType.CONTROL_LCD_BACKLIGHT_START, CommandType.CONTROL_LCD_BACKLIGHT_END);
            AssertInRange(CommandType.InitializeInstrument, CommandType.CONTROL_FUNCTIONAL_COMMAND_START, CommandType.CONTROL_FUNCTIONAL_COMMAND_END);
            AssertInRange(CommandType.MCTStartMonitoring, CommandType.CONTROL_CALIBRATOR_MODULE_START, CommandType.CONTROL_CALIBRATOR_MODULE_END);
            // Main-table commands stay outside every processor range
            Assert.True((int)CommandType.RUN_START_COMMAND > (int)CommandType.CONTROL_SAMPLE_PROCESSOR_MODULE_END
                && (int)CommandType.RUN_START_COMMAND < (int)CommandType.CONTROL_FUNCTIONAL_COMMAND_START);
        }

        [Fact]
        public void ForwardedQuery_CarriesTheIdTheModuleRegistered()
        {
            // FunctionalCommand rewrites the id before calling the sample processor's RunQuery
            var query = new CommandMessage((int)QueryType.GetSampleStepDuration);
            // Overwriting CommandID with the module's query number mirrors that rewrite; the
            // result must equal the number of QUERY_SPP_SAMPLE_STEP_DURATION.
            query.CommandID = (int)QueryType.SampleProcessorModuleGetSampleStepDuration;

            Assert.Equal((int)CommandType.QUERY_SPP_SAMPLE_STEP_DURATION, query.CommandID);
            // No message is involved here: the two names are compared as plain numbers.
            Assert.Equal((int)CommandType.IS_SCAN_SEPARATION_CHANNEL_COMPLETED_IMAGING, (int)QueryType.GetImagingComplete);
        }

        [Fact]
        public void CommandIdArgumentOfTheWcfContract_RoundTripsUnderEitherName()
        {
            // RunAction(CommandType cmdID, byte[]) carries the id through the data contract serializer
            var serializer = new DataContractSerializer(typeof(CommandType));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, CommandType.SYS_EXPERIMENT_CREATE);
                stream.Position = 0;

                // Comparing with RUN_START_COMMAND passes because Assert.Equal compares enum
                // values, so the written and expected names must share one number.
                var read = (CommandType)serializer.ReadObject(stream);

                Assert.Equal(CommandType.RUN_START_COMMAND, read);
            }
        }

        [Fact]
        public void TruncatedOrEmptyMessage_IsRefusedRatherThanReadHalfBuilt()
        {
            // What the connectors' InsertCommand gets when a message arrives cut short: they catch and log it
            byte[] sent = new CommandMessage(CommandType.SYS_EXPERIMENT_CREATE).GetSerializeBytes();
            // Half the length, rounded down by integer division: a 301-byte message keeps its
            // first 150 bytes.
            byte[] truncated = new byte[sent.Length / 2];
            System.Array.Copy(sent, truncated, truncated.Length);

            Assert.ThrowsAny<System.Exception>(() => new CommandMessage(truncated));
            // The string constructor given an empty string must throw as well, rather than yield
            // an empty message.
            Assert.ThrowsAny<System.Exception>(() => new CommandMessage(""));
        }

        private static void AssertInRange(CommandType id, CommandType start, CommandType end)
        {
            // Casts to int so the id is checked by number; xUnit's InRange counts both ends as
            // inside the range.
            Assert.InRange((int)id, (int)start, (int)end);
        }
    }
}
