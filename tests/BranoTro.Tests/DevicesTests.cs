/*
 * Runs device command processors against simulated hardware, with a small in-test instrument in
 * the place of InstrumentControl. The Devices fixture builds one Instrument with the named modules
 * simulated, puts InstrumentData in a fresh Unity container, and attaches each processor with its
 * command range. Each test builds CommandMessages and calls Instrument.Send, which hands each
 * message to the first processor whose range holds its ID and returns that processor's reply.
 * Replies that arrive as callbacks are collected in Instrument.Callbacks, which the magnetic core
 * test polls. The fixture is shared, so TEC, line and light states carry over between tests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using BranoTro.ClampMotor;
using BranoTro.Common;
using BranoTro.DAQmx;
using BranoTro.DerivedDevices;
using BranoTro.FTDI;
using BranoTro.MessagingInterfaces;
using BranoTro.TecanPump;
using BranoTro.TecTemperature;
using BrineTo.DataModel;
using BranoTro.Common.DataModel;
using BranoTro.Common.OS;
using Prism.Events;
using System.IO;
using Unity;
using Xunit;

namespace BranoTro.Tests
{
    /// <summary>
    /// Runs alone: the device processors are process-wide singletons (MyControl) and the simulated
    /// drivers resolve InstrumentData from the static UnityIoC.AppContainer on every access.
    /// </summary>
    [CollectionDefinition("Devices", DisableParallelization = true)]
    public class DevicesCollection : ICollectionFixture<DevicesTests.Devices>
    {
    }

    /// <summary>
    /// TEC, NI digital I/O, door, cartridge, pump, clamp, magnetic core (thermal protocol), enclosure fan,
    /// light source, status LED and LCD backlight on simulated devices, driven the way
    /// InstrumentControl drives them: each processor is created with the instrument and its
    /// InstrumentData in CreateDevices' order, given its CONTROL_* range, and commands are routed
    /// to the processor whose range holds the ID.
    /// </summary>
    [Collection("Devices")]
    public class DevicesTests
    {
        /// <summary>
        /// Commands carry their parameters under string keys, so every parameter in these tests is
        /// written and read through the string that ApiConstants.apiKeys gives for the ParamsId.
        /// </summary>
        private static string Key(ParamsId id) => ApiConstants.apiKeys[id];

        /// <summary>
        /// The single collection fixture, shared by every test in the "Devices" collection, so
        /// processors and the simulated device state persist from one test to the next.
        /// </summary>
        private readonly Devices _devices;

        /// <summary>
        /// xUnit creates a new DevicesTests for each test, so this constructor restores the
        /// fixture's container before every test runs.
        /// </summary>
        public DevicesTests(Devices devices)
        {
            _devices = devices;
            // Other test classes replace the app container; the simulated drivers read it.
            UnityIoC.AppContainer = devices.Container;
        }

        /// <summary>
        /// Opens the TEC, writes the nominal target object temperature, then reads the target and
        /// current object temperatures until the current one equals the target.
        /// </summary>
        [Fact]
        public void Tec_SetPointWrittenAtNominalTarget_IsReachedAndReadBack()
        {
            var ins = _devices.Instrument;
            // The same JSON names the controller throughout: TEC_OPEN gets it deserialized into a
            // TemperatureControlDevice, while the write and read commands get it as the raw
            // string.
            string device = "{\"Address\":2,\"Channels\":[1]}";

            var open = new CommandMessage(CommandType.TEC_OPEN);
            // TEC_OPEN takes a list of devices as an object parameter, not a string parameter.
            open.CommandParamObjects[Key(ParamsId.TEMPERATUREDEVICES)] = new List<TemperatureControlDevice> { Serialization.FromJson<TemperatureControlDevice>(device) };
            Assert.Equal(StatusCode.OK, ins.Send(open).CommandStatusCode);
            Assert.True(_devices.Tec.TecTemperature.IsInitialized);

            // Takes the parameter definition from the default table by its ID; First throws if the
            // table has no such ID.
            ITecParam target = TECParamsDefinition.GetDefaultParams().First(x => x.ParamID == (ushort)TecParamID.NominalTemperatureTargetObjectTemp);
            var write = new CommandMessage(CommandType.TEC_WRITE_PARAM);
            write.CommandParamObjects[Key(ParamsId.PARAM)] = target;
            // The value goes as text, and INSTANCE "1" selects channel 1, the only channel the
            // device JSON lists.
            write.CommandParams[Key(ParamsId.PARAMVAL)] = "37.5";
            write.CommandParams[Key(ParamsId.TEMPERATUREDEVICE)] = device;
            write.CommandParams[Key(ParamsId.INSTANCE)] = "1";
            var written = ins.Send(write);
            // The reply carries the matching _RESP command type rather than the request's ID.
            Assert.Equal((int)CommandType.TEC_WRITE_PARAM_RESP, written.CommandID);
            Assert.Equal(StatusCode.OK, written.CommandStatusCode);

            // The controller reports the target at 1010 and the object temperature settles on it.
            List<ITecParam> reads = TECParamsDefinition.GetDefaultParams()
                .Where(x => x.ParamID == (ushort)TecParamID.TargetObjectTemperature || x.ParamID == (ushort)TecParamID.CurrentObjectTemperature).ToList();
            // Sends one TEC_READ_PARAM for both parameters, casts the PARAMLISTVAL object to its
            // list of parameter and value-array pairs, and returns the first value of each as
            // [target, current]. Single throws if either parameter is missing from the reply or
            // appears twice.
            float[] ReadBack()
            {
                var read = new CommandMessage(CommandType.TEC_READ_PARAM);
                read.CommandParams[Key(ParamsId.TEMPERATUREDEVICE)] = device;
                read.CommandParamObjects[Key(ParamsId.PARAMLIST)] = reads;
                var reply = ins.Send(read);
                Assert.Equal(StatusCode.OK, reply.CommandStatusCode);
                var values = (List<Tuple<ITecParam, float[]>>)reply.CommandParamObjects[Key(ParamsId.PARAMLISTVAL)];
                return new[]
                {
                    values.Single(x => x.Item1.ParamID == (ushort)TecParamID.TargetObjectTemperature).Item2[0],
                    values.Single(x => x.Item1.ParamID == (ushort)TecParamID.CurrentObjectTemperature).Item2[0],
                };
            }

            // Read straight after the write: the target already holds 37.5 while the object is
            // still above it, which shows that the set point is applied at once and the object
            // temperature then moves toward it.
            float[] first = ReadBack();
            Assert.Equal(37.5f, first[0]);
            Assert.True(first[1] > 37.5f);

            float[] last = first;
            // Polls at most 60 times, 250 ms apart, so about 15 s, and stops early once the
            // current value equals 37.5 exactly. The float comparison needs the simulated
            // temperature to land on the set point exactly, not just near it.
            for (int i = 0; i < 60 && last[1] != 37.5f; i++)
            {
                Thread.Sleep(250);
                last = ReadBack();
            }
            Assert.Equal(37.5f, last[1]);
        }

        /// <summary>
        /// Sets an output line high and low and checks the port read, then expects a write to an
        /// input line to be refused.
        /// </summary>
        [Fact]
        public void Dio_OutputLineSetIsReadBackInItsPort_InputLineWriteRefused()
        {
            var ins = _devices.Instrument;
            // Confirms that marking "ni6001" simulated gave the processor the simulated driver.
            Assert.IsType<SimulatedNI6001Driver>(_devices.Dio.NI6001Driver);
            Assert.Equal(StatusCode.OK, ins.Send(new CommandMessage(CommandType.NI_DO_INIT_REQ)).CommandStatusCode);

            // Port 0 line 4 is an output of the simulated board (line 0 the cartridge input).
            var set = new CommandMessage(CommandType.NI_DO_SETL_REQ);
            // A line key with "true" sets that line high, and "false" sets it low.
            set.CommandParams[Key(ParamsId.NI_LINE_4)] = "true";
            var setReply = ins.Send(set);
            Assert.Equal((int)CommandType.NI_DO_SETL_RSP, setReply.CommandID);
            Assert.Equal(StatusCode.OK, setReply.CommandStatusCode);

            var read = ins.Send(new CommandMessage(CommandType.NI_DI_READ_REQ));
            Assert.Equal(StatusCode.OK, read.CommandStatusCode);
            // Port 0 comes back under the NI_PORT1_DATA key as a decimal byte string.
            byte port0 = byte.Parse(read.CommandParams[Key(ParamsId.NI_PORT1_DATA)]);
            // Line n of port 0 is bit 7-n (as NI6001Driver packs a port read).
            Assert.True((port0 & (1 << (7 - 4))) != 0);

            set = new CommandMessage(CommandType.NI_DO_SETL_REQ);
            set.CommandParams[Key(ParamsId.NI_LINE_4)] = "false";
            Assert.Equal(StatusCode.OK, ins.Send(set).CommandStatusCode);
            port0 = byte.Parse(ins.Send(new CommandMessage(CommandType.NI_DI_READ_REQ)).CommandParams[Key(ParamsId.NI_PORT1_DATA)]);
            Assert.True((port0 & (1 << (7 - 4))) == 0);

            // The line NI_LINE_1 names is not an output in the simulated layout, so the processor
            // answers ERROR instead of driving it.
            var toInput = new CommandMessage(CommandType.NI_DO_SETL_REQ);
            toInput.CommandParams[Key(ParamsId.NI_LINE_1)] = "true";
            Assert.Equal(StatusCode.ERROR, ins.Send(toInput).CommandStatusCode);
        }

        /// <summary>
        /// Sends a direction configuration that has a key for every line from NI_LINE_1 to
        /// NI_LINE_11, then checks that an output line can still be written afterwards.
        /// </summary>
        [Fact]
        public void Dio_ConfigWithoutALine_LeavesTheOtherLinesOnTheirOwnDirections()
        {
            var ins = _devices.Instrument;
            // The simulated board's layout (lines 4 to 6 outputs), with line 0 left out.
            var config = new CommandMessage(CommandType.NI_CONFIG_REQ);
            for (ParamsId line = ParamsId.NI_LINE_1; line <= ParamsId.NI_LINE_11; line++)
                config.CommandParams[Key(line)] = (line >= ParamsId.NI_LINE_4 && line <= ParamsId.NI_LINE_6) ? "true" : "false";
            Assert.Equal(StatusCode.OK, ins.Send(config).CommandStatusCode);

            var set = new CommandMessage(CommandType.NI_DO_SETL_REQ);
            set.CommandParams[Key(ParamsId.NI_LINE_6)] = "false";
            Assert.Equal(StatusCode.OK, ins.Send(set).CommandStatusCode);
        }

        /// <summary>
        /// Changes the simulated door and cartridge flags directly and checks that the GET_STATE
        /// replies follow each change.
        /// </summary>
        [Fact]
        public void DoorAndCartridge_FollowTheSimulatedInstrument()
        {
            var ins = _devices.Instrument;
            // The flags live in the InstrumentData singleton, the same object the simulated
            // drivers resolve, so setting them here changes what the devices report.
            var simulated = ins.Data.SimulatedInstrumentData;
            Assert.Equal(StatusCode.OK, ins.Send(new CommandMessage(CommandType.DOOR_INIT_CONNECTION)).CommandStatusCode);
            Assert.Equal(StatusCode.OK, ins.Send(new CommandMessage(CommandType.CARTR_INIT_CONNECTION)).CommandStatusCode);

            string DoorState()
            {
                var reply = ins.Send(new CommandMessage(CommandType.DOOR_GET_STATE));
                Assert.Equal(StatusCode.OK, reply.CommandStatusCode);
                // The state comes back as the enum member's name, so the test compares it against
                // ToString of the expected member.
                return reply.CommandParams[Key(ParamsId.DOOR_CURRENT_STATE)];
            }
            string CartridgeState()
            {
                var reply = ins.Send(new CommandMessage(CommandType.CARTR_GET_STATE));
                Assert.Equal(StatusCode.OK, reply.CommandStatusCode);
                return reply.CommandParams[Key(ParamsId.CARTR_CURRENT_STATE)];
            }

            // Each flag is checked in both directions, so the assertions would fail if a reply
            // showed a stale state rather than the flag at the time of the read.
            simulated.DoorOpened = true;
            Assert.Equal(BrineTo.DataModel.DoorState.OPEN.ToString(), DoorState());
            simulated.DoorOpened = false;
            Assert.Equal(BrineTo.DataModel.DoorState.CLOSED.ToString(), DoorState());

            simulated.CartridgeInserted = true;
            Assert.Equal(BrineTo.DataModel.CartridgeState.INSTALLED.ToString(), CartridgeState());
            simulated.CartridgeInserted = false;
            Assert.Equal(BrineTo.DataModel.CartridgeState.REMOVED.ToString(), CartridgeState());
        }

        /// <summary>
        /// Opens the pump, homes it, aspirates and dispenses 250 µL on pump 1, then reads the pump
        /// data back as JSON.
        /// </summary>
        [Fact]
        public void Pump_OpensHomesAspiratesAndDispenses()
        {
            var ins = _devices.Instrument;
            Assert.IsType<SimulatedPump>(_devices.Pump.Pump);
            // The pump must be opened with START_TECAN_PUMP_OP before it is initialised or moved.
            Assert.Equal(StatusCode.OK, ins.Send(new CommandMessage(CommandType.START_TECAN_PUMP_OP)).CommandStatusCode);

            var home = ins.Send(new CommandMessage(CommandType.START_TECAN_PUMP_INIT_PUMPS));
            // The pump processor replies with the STOP_ type that pairs with each START_ request.
            Assert.Equal((int)CommandType.STOP_TECAN_PUMP_INIT_PUMPS, home.CommandID);
            Assert.Equal(StatusCode.OK, home.CommandStatusCode);

            // A single SET_DATA command type does both moves; the volume key chooses aspirate or
            // dispense, and the reply echoes the pump ID.
            foreach (ParamsId volumeKey in new[] { ParamsId.PUMP_ASPIRATE_UL, ParamsId.PUMP_DISPENSE_UL })
            {
                var move = new CommandMessage(CommandType.START_TECAN_PUMP_SET_DATA);
                move.CommandParams[Key(ParamsId.PUMP_ID)] = "1";
                move.CommandParams[Key(volumeKey)] = "250.0";
                var reply = ins.Send(move);
                Assert.Equal((int)CommandType.STOP_TECAN_PUMP_SET_DATA, reply.CommandID);
                Assert.Equal(StatusCode.OK, reply.CommandStatusCode);
                Assert.Equal("1", reply.CommandParams[Key(ParamsId.PUMP_ID)]);
            }

            var data = ins.Send(new CommandMessage(CommandType.START_TECAN_PUMP_READ_DATA));
            Assert.Equal(StatusCode.OK, data.CommandStatusCode);
            // PUMP_JSON_DATA holds a serialized SyringePumpData; the test expects two entries in
            // positionUL.
            var pumpData = Serialization.FromJson<SyringePumpData>(data.CommandParams[Key(ParamsId.PUMP_JSON_DATA)]);
            Assert.Equal(2, pumpData.positionUL.Length);
        }

        /// <summary>
        /// Opens the clamp motor's port, then closes and opens the clamp and checks the clamped
        /// state after each.
        /// </summary>
        [Fact]
        public void Clamp_ClampsAndUnclamps()
        {
            var ins = _devices.Instrument;
            Assert.IsType<SimulateClampMotor>(_devices.Clamp.Clamp);
            Assert.Equal(StatusCode.OK, ins.Send(new CommandMessage(CommandType.TrinamicOpenCommPort)).CommandStatusCode);

            // Sends ClampIsClamped and reads the reply's query value as a bool, true when the
            // clamp reports clamped.
            bool IsClamped()
            {
                var reply = ins.Send(new CommandMessage(CommandType.ClampIsClamped));
                Assert.Equal(StatusCode.OK, reply.CommandStatusCode);
                return reply.GetQueryValueBool() == true;
            }

            var close = ins.Send(new CommandMessage(CommandType.INS_CLAMPMOTOR_CLOSE_CLAMP));
            // The clamp processor replies with the _RTN type of each request.
            Assert.Equal((int)CommandType.INS_CLAMPMOTOR_CLOSE_CLAMP_RTN, close.CommandID);
            Assert.Equal(StatusCode.OK, close.CommandStatusCode);
            Assert.True(IsClamped());

            var open = ins.Send(new CommandMessage(CommandType.INS_CLAMPMOTOR_OPEN_CLAMP));
            Assert.Equal((int)CommandType.INS_CLAMPMOTOR_OPEN_CLAMP_RTN, open.CommandID);
            Assert.Equal(StatusCode.OK, open.CommandStatusCode);
            Assert.False(IsClamped());
        }

        /// <summary>
        /// Initialises the magnetic core from a core definition file, runs a one-step custom
        /// thermal protocol on the main TEC, and waits for the step and protocol callbacks.
        /// </summary>
        [Fact]
        public void MagneticCore_RunsOneThermalStepToTheSetPointOnTheSimulatedTec()
        {
            var ins = _devices.Instrument;
            // Errors the core reports through OnReturnError are collected under a lock and must be
            // empty once the protocol is done; this handler replaces whatever an earlier test
            // installed on the shared processor.
            var errors = new List<Exception>();
            _devices.MagneticCore.OnReturnError = ex => { lock (errors) errors.Add(ex); };

            // The core definition of the simulated core type is installed from the program's Cores
            // folder into the local-data folder MagneticCoreLx reads it from at initialisation.
            string coreFile = ins.SystemConfig.Simulation.SimulatedCoreType.ToString("000") + ".cdf";
            string installed = Path.Combine(BranoTroEnvironment.GetApplicationPath(BranoTroPath.ApplicationLocalData), coreFile);
            // The copy overwrites any earlier file, and the finally block deletes it even when
            // initialisation fails, so the file exists only while MagneticCoreInitialize runs.
            File.Copy(Path.Combine(BranoTroEnvironment.GetApplicationPath(BranoTroPath.ApplicationCore), coreFile), installed, true);
            try
            {
                var init = ins.Send(new CommandMessage(CommandType.MagneticCoreInitialize));
                Assert.Equal((int)CommandType.MagneticCoreInitializeReturn, init.CommandID);
                Assert.Equal(StatusCode.OK, init.CommandStatusCode);
            }
            finally
            {
                File.Delete(installed);
            }
            // Type and barcode come from the clamp motor's user data words (type, then 8).
            Assert.Equal(coreFile.Substring(0, 3) + "-0008", ins.SystemConfig.MgCore.InstalledSerialNumber);
            TemperatureControlDevice main = ins.SystemConfig.MgCore.InstalledCoreConfig.ThermalControlUnit.MainControlDevice;
            // After initialisation the main device is still at the configured initial object
            // temperature, so the step that follows has to move it.
            Assert.Equal(ins.SystemConfig.Simulation.SimulatedInitialObjectTemperature, _devices.Tec.TecTemperature.GetCurrTemperature(main));

            // One step on both channels of the main TEC, ready within 0.5 degree of 37.
            var step = new ThermalStep("Heat to 37", ThermalControlID.Main, new[] { 1, 2 }, new[] { 37.0, 37.0 },
                new[] { new Range(36.5, 37.5), new Range(36.5, 37.5) }, new[] { new Range(36.0, 38.0), new Range(36.0, 38.0) },
                FanOnWhen.NoChange, 0, 30, 0, null, true, true);
            var start = new CommandMessage(CommandType.StartMagneticCoreTempControl);
            // A Custom protocol type with the protocol as JSON. MagCoreIsThermalStepReturn "true"
            // goes with the MCThermalStepReturned callback the test checks further down.
            start.CommandParams[Key(ParamsId.MCProtocolType)] = TemperatureProtocolType.Custom.ToString();
            start.CommandParams[Key(ParamsId.MagCoreProtocol)] = new TemperatureControlProtocol("One step", 1, new List<ThermalStep> { step }).ToJson();
            start.CommandParams[Key(ParamsId.MagCoreIsThermalStepReturn)] = "true";
            // Clears the callbacks from earlier tests so that Callback can only find messages from
            // this run.
            lock (ins.Callbacks) ins.Callbacks.Clear();
            var started = ins.Send(start);
            Assert.Equal((int)CommandType.StartMagneticCoreTempControlReturn, started.CommandID);
            Assert.Equal(StatusCode.OK, started.CommandStatusCode);

            // Returns the first collected callback of the given type, or null if none has arrived
            // yet. The lock matches the lock in RunCallbackCommand, which adds the callbacks as
            // they arrive.
            CommandMessage Callback(CommandType type)
            {
                lock (ins.Callbacks) return ins.Callbacks.FirstOrDefault(x => x.CommandID == (int)type);
            }
            // Waits up to 300 × 100 ms, so about 30 s, for the protocol callback; if it never
            // comes, the lookups below find nothing and the test fails.
            for (int i = 0; i < 300 && Callback(CommandType.MCThermalProtocolReturned) == null; i++)
            {
                Thread.Sleep(100);
            }
            Assert.Empty(errors);

            CommandMessage stepReturned = Callback(CommandType.MCThermalStepReturned);
            Assert.NotNull(stepReturned);
            // Callback parameters are strings, so completion is compared against true.ToString().
            Assert.Equal(true.ToString(), stepReturned.CommandParams[Key(ParamsId.Completed)]);
            var executedStep = Serialization.FromJson<ExecutedThermalStep>(stepReturned.CommandParams[Key(ParamsId.MCThermalStep)]);
            Assert.True(executedStep.Completed);
            // The simulated object starts above the new set point and settles on it over its ramp,
            // so the step waited for it before reporting the temperature reached.
            ThermalStepEvent reached = executedStep.Events.Single(x => x.EventType == ThermalStepEventType.ControlTemperatureReached);
            // ElaspedTime is checked in seconds; more than 5 shows that the step waited out the
            // ramp before reporting the temperature reached.
            Assert.True(reached.ElaspedTime > 5, $"reached after {reached.ElaspedTime} s");
            // The protocol completion event is added to the step's own event list, so the last
            // event other than that one must be the step completion.
            Assert.Equal(ThermalStepEventType.IsStepCompleted, executedStep.Events.Last(x => x.EventType != ThermalStepEventType.IsProtocolCompleted).EventType);

            CommandMessage protocolReturned = Callback(CommandType.MCThermalProtocolReturned);
            Assert.Equal(true.ToString(), protocolReturned.CommandParams[Key(ParamsId.Completed)]);
            var executed = Serialization.FromJson<ExecutedTemperatureControlProtocol>(protocolReturned.CommandParams[Key(ParamsId.MagCoreExecutedProtocol)]);
            Assert.True(executed.IsCompleted);
            Assert.True(executed.NoError);
            // The single executed step ends with the protocol completion event.
            Assert.Equal(ThermalStepEventType.IsProtocolCompleted, executed.ExecutedThermalSteps.Single().Events.Last().EventType);

            // After the protocol the main device reads exactly the 37.0 set point.
            Assert.Equal(37.0, _devices.Tec.TecTemperature.GetCurrTemperature(main));

            // The shared TEC is left closed, as at shutdown, so the next open initialises it afresh.
            Assert.Equal(StatusCode.OK, ins.Send(new CommandMessage(CommandType.TEC_CLOSE)).CommandStatusCode);
        }

        /// <summary>
        /// Switches the enclosure fan and the configured lights and checks their lines on the
        /// simulated board after each command.
        /// </summary>
        [Fact]
        public void EnclosureFanAndLightSource_SwitchTheirLinesOnTheSimulatedBoard()
        {
            var ins = _devices.Instrument;
            // Port 0 line n is bit 7-n of the first port value, port 1 line n bit 3-n of the second.
            bool Line(int port, int line)
            {
                var read = ins.Send(new CommandMessage(CommandType.NI_DI_READ_REQ));
                Assert.Equal(StatusCode.OK, read.CommandStatusCode);
                byte data = byte.Parse(read.CommandParams[Key(port == 0 ? ParamsId.NI_PORT1_DATA : ParamsId.NI_PORT2_DATA)]);
                return (data & (1 << ((port == 0 ? 7 : 3) - line))) != 0;
            }

            // The fan's port and line come from the system config, so the check follows wherever
            // the config puts the fan.
            EnclosureFanModuleData fan = ins.SystemConfig.EnclosureFan;
            var fanInit = ins.Send(new CommandMessage(CommandType.FAN_INITIALIZE));
            Assert.Equal((int)CommandType.FAN_INITIALIZE_RSP, fanInit.CommandID);
            // The fan processor reports NO_ERROR rather than OK, and its replies use the _RSP
            // types.
            Assert.Equal(StatusCode.NO_ERROR, fanInit.CommandStatusCode);
            Assert.False(Line(fan.Port, fan.Line));
            var on = ins.Send(new CommandMessage(CommandType.FAN_TURN_ON));
            Assert.Equal((int)CommandType.FAN_TURN_ON_RSP, on.CommandID);
            Assert.Equal(StatusCode.NO_ERROR, on.CommandStatusCode);
            Assert.True(Line(fan.Port, fan.Line));
            var off = ins.Send(new CommandMessage(CommandType.FAN_TURN_OFF));
            Assert.Equal((int)CommandType.FAN_TURN_OFF_RSP, off.CommandID);
            Assert.Equal(StatusCode.NO_ERROR, off.CommandStatusCode);
            Assert.False(Line(fan.Port, fan.Line));

            LightSourceModuleData lights = ins.SystemConfig.LightSource;
            // The processor's light source object is held so that its state can be checked
            // directly after each command.
            ILightSourceLx lightSource = _devices.LightSource.LightSourceLx;
            var lightInit = ins.Send(new CommandMessage(CommandType.LightSourceInitialize));
            Assert.Equal((int)CommandType.LightSourceInitializeCompleted, lightInit.CommandID);
            // The light source answers with the Completed command types and StatusCompleted
            // instead of OK.
            Assert.Equal(StatusCode.StatusCompleted, lightInit.CommandStatusCode);
            Assert.Equal(LightSourceState.ReadyToLight, lightSource.LightSourceState);

            // Sends LightSourceTurnOn with the light serialized to JSON under the light key and
            // returns the reply.
            CommandMessage TurnOn(Light light)
            {
                var cmd = new CommandMessage(CommandType.LightSourceTurnOn);
                cmd.CommandParams[Key(ParamsId.light)] = light.ToJson();
                return ins.Send(cmd);
            }
            // Blue must be a light that the configuration names.
            Light blue = lights.GetLightByName("Blue");
            var lit = TurnOn(blue);
            Assert.Equal((int)CommandType.LightSourceTurnOnCompleted, lit.CommandID);
            Assert.Equal(StatusCode.StatusCompleted, lit.CommandStatusCode);
            Assert.Equal(LightSourceState.Lighting, lightSource.LightSourceState);
            // Exactly one configured light, Blue, has its line high.
            Assert.Equal(new[] { "Blue" }, lights.Lights.Where(x => Line(x.Port, x.Line)).Select(x => x.Name));

            // A light the configuration does not name is refused and nothing else is switched.
            Assert.NotEqual(StatusCode.StatusCompleted, TurnOn(new Light { Name = "Red" }).CommandStatusCode);
            Assert.Equal(new[] { "Blue" }, lights.Lights.Where(x => Line(x.Port, x.Line)).Select(x => x.Name));

            var allOff = ins.Send(new CommandMessage(CommandType.LightSourceTurnAllOff));
            Assert.Equal((int)CommandType.LightSourceTurnAllOffCompleted, allOff.CommandID);
            Assert.Equal(StatusCode.StatusCompleted, allOff.CommandStatusCode);
            // Turning everything off returns the state to ReadyToLight and leaves no configured
            // light's line high.
            Assert.Equal(LightSourceState.ReadyToLight, lightSource.LightSourceState);
            Assert.DoesNotContain(lights.Lights, x => Line(x.Port, x.Line));
        }

        /// <summary>
        /// Drives the status LED by colour type and by RGB value, then sets, dims, brightens and
        /// clamps the LCD backlight, with the FTDI device simulated.
        /// </summary>
        [Fact]
        public void StatusLedColourAndLcdBacklight_OverTheSimulatedI2CBridge()
        {
            var ins = _devices.Instrument;
            // Confirms that marking "ftdi" simulated gave the FTDI processor the simulated device.
            Assert.IsType<SimulateFtdi>(_devices.Ftdi.FtdiDevice);

            IStatusLED led = _devices.StatusLED.StatusLed;
            var open = ins.Send(new CommandMessage(CommandType.STATUS_LED_OPEN));
            Assert.Equal((int)CommandType.STATUS_LED_OPEN_RE, open.CommandID);
            Assert.Equal(StatusCode.OK, open.CommandStatusCode);

            // Sends STATUS_LED_SET_TYPE_COLOR with the type's name, checks the _RE reply type, and
            // returns the reply.
            CommandMessage ByType(LEDColorType type)
            {
                var cmd = new CommandMessage(CommandType.STATUS_LED_SET_TYPE_COLOR);
                cmd.CommandParams[Key(ParamsId.STATUS_LED_COLOR_TYPE)] = type.ToString();
                var reply = ins.Send(cmd);
                Assert.Equal((int)CommandType.STATUS_LED_SET_TYPE_COLOR_RE, reply.CommandID);
                return reply;
            }
            Assert.Equal(StatusCode.OK, ByType(LEDColorType.Running).CommandStatusCode);
            Assert.Equal(LEDColorType.Running, led.LEDColorType);
            // A type with no configured colour is refused and the shown colour stays.
            Assert.Equal(StatusCode.Fail, ByType(LEDColorType.Initialization).CommandStatusCode);
            Assert.Equal(LEDColorType.Running, led.LEDColorType);

            // Sets the colour by RGB values together with a display name; the reply echoes the
            // name, and the LED's type becomes Custom.
            var rgb = new CommandMessage(CommandType.STATUS_LED_SET_RGB_LIGHT);
            rgb.CommandParams[Key(ParamsId.STATUS_LED_RED_VALUE)] = "255";
            rgb.CommandParams[Key(ParamsId.STATUS_LED_GREEN_VALUE)] = "0";
            rgb.CommandParams[Key(ParamsId.STATUS_LED_BLUE_VALUE)] = "0";
            rgb.CommandParams[Key(ParamsId.STATUS_LED_DISPLAY_COLOR)] = "Red";
            var rgbReply = ins.Send(rgb);
            Assert.Equal((int)CommandType.STATUS_LED_SET_RGB_LIGHT_RE, rgbReply.CommandID);
            Assert.Equal(StatusCode.OK, rgbReply.CommandStatusCode);
            Assert.Equal("Red", rgbReply.CommandParams[Key(ParamsId.STATUS_LED_DISPLAY_COLOR)]);
            Assert.Equal(LEDColorType.Custom, led.LEDColorType);

            // Sends a backlight command, with a level when one is given, checks the reply type and
            // NO_ERROR, and returns the reply's LCD_BRIGHTNESS value, or null if the reply has
            // none.
            string Brightness(CommandType type, CommandType reply, string level = null)
            {
                var cmd = new CommandMessage(type);
                if (level != null)
                    cmd.CommandParams[Key(ParamsId.LCD_BRIGHTNESS)] = level;
                var response = ins.Send(cmd);
                Assert.Equal((int)reply, response.CommandID);
                Assert.Equal(StatusCode.NO_ERROR, response.CommandStatusCode);
                return response.CommandParams.TryGetValue(Key(ParamsId.LCD_BRIGHTNESS), out string value) ? value : null;
            }
            Brightness(CommandType.LCD_INITIALIZE, CommandType.LCD_INITIALIZE_RSP);
            // After initialisation the backlight is at 50.
            Assert.Equal("50", Brightness(CommandType.LCD_GET_BRIGHTNESS, CommandType.LCD_GET_BRIGHTNESS_RSP));
            Brightness(CommandType.LCD_SET_BRIGHTNESS, CommandType.LCD_SET_BRIGHTNESS_RSP, "80");
            // The set value is checked on the backlight object as well as through the reply.
            Assert.Equal(80, _devices.LCDBacklight.LCDBacklight.GetBrightness());
            // Dimming from 80 gives 70 and brightening gives 80 again, a step of 10 each way.
            Assert.Equal("70", Brightness(CommandType.LCD_DIM, CommandType.LCD_DIM_RSP));
            Assert.Equal("80", Brightness(CommandType.LCD_BRIGHTEN, CommandType.LCD_BRIGHTEN_RSP));
            // Levels are held to 0..100 percent.
            Brightness(CommandType.LCD_SET_BRIGHTNESS, CommandType.LCD_SET_BRIGHTNESS_RSP, "150");
            Assert.Equal("100", Brightness(CommandType.LCD_GET_BRIGHTNESS, CommandType.LCD_GET_BRIGHTNESS_RSP));
        }

        /// <summary>
        /// The device processors InstrumentControl.CreateDevices adds, created once (they are
        /// singletons) on an instrument whose device modules are all simulated.
        /// </summary>
        public sealed class Devices
        {
            /// <summary>
            /// Builds the instrument first so that its container is in place before any processor
            /// is created.
            /// </summary>
            public Devices()
            {
                // Each name is passed to SystemConfig.GetModuleDataByName and marked simulated;
                // "xyzstage" is marked too, though no processor here uses it.
                Instrument = new Instrument("ftdi", "clamp", "ni6001", "pump", "thermal", "door", "cartridge", "mgcore",
                    "lightsource", "statusled", "enclosurefan", "lcd", "xyzstage");
                // The Instrument constructor has just made this container the static one; keeping
                // it lets each test restore it after other test classes replace it.
                Container = UnityIoC.AppContainer;
                // InstrumentControl gives the FTDI processor no command range: it handles no command.
                Ftdi = new FTDIControl(Instrument, Instrument.Data);
                // Add gives each processor its command range and registers it; Send searches the
                // processors in this order, so the order only matters if two ranges overlap.
                Clamp = Instrument.Add(new ClampMotorControl(Instrument, Instrument.Data), CommandType.CONTROL_CLAMPMOTOR_START, CommandType.CONTROL_CLAMPMOTOR_END);
                Dio = Instrument.Add(new DigitalIOControl(Instrument, Instrument.Data), CommandType.CONTROL_DIGITAL_START, CommandType.CONTROL_DIGITAL_END);
                Pump = Instrument.Add(new PumpControl(Instrument, Instrument.Data), CommandType.CONTROL_SYRINGEPUMP_START, CommandType.CONTROL_SYRINGEPUMP_END);
                Tec = Instrument.Add(new TemperatureControl(Instrument, Instrument.Data), CommandType.CONTROL_TECTEMPERATURE_START, CommandType.CONTROL_TECTEMPERATURE_END);
                Door = Instrument.Add(new DoorControl(Instrument, Instrument.Data), CommandType.CONTROL_DOOR_START, CommandType.CONTROL_DOOR_END);
                MagneticCore = Instrument.Add(new MagneticCoreControl(Instrument, Instrument.Data), CommandType.CONTROL_MAGNETIC_CORE_START, CommandType.CONTROL_MAGNETIC_CORE_END);
                LightSource = Instrument.Add(new LightSourceControl(Instrument, Instrument.Data), CommandType.CONTROL_LIGHTSOURCE_START, CommandType.CONTROL_LIGHTSOURCE_END);
                StatusLED = Instrument.Add(new StatusLEDControl(Instrument, Instrument.Data), CommandType.CONTROL_STATUSLEDIODIMMER_START, CommandType.CONTROL_STATUSLEDIODIMMER_END);
                EnclosureFan = Instrument.Add(new EnclosureFanControl(Instrument, Instrument.Data), CommandType.CONTROL_ENCLOSURE_FAN_START, CommandType.CONTROL_ENCLOSURE_FAN_END);
                LCDBacklight = Instrument.Add(new LCDBacklightControl(Instrument, Instrument.Data), CommandType.CONTROL_LCD_BACKLIGHT_START, CommandType.CONTROL_LCD_BACKLIGHT_END);
                Cartridge = Instrument.Add(new CartridgeControl(Instrument, Instrument.Data), CommandType.CONTROL_CARTRIDGE_START, CommandType.CONTROL_CARTRIDGE_END);
            }

            /// <summary>
            /// Each processor is exposed so the tests can check driver types and device state
            /// directly, besides sending commands.
            /// </summary>
            public Instrument Instrument { get; }
            public IUnityContainer Container { get; }
            public FTDIControl Ftdi { get; }
            public ClampMotorControl Clamp { get; }
            public DigitalIOControl Dio { get; }
            public PumpControl Pump { get; }
            public TemperatureControl Tec { get; }
            public DoorControl Door { get; }
            public MagneticCoreControl MagneticCore { get; }
            public LightSourceControl LightSource { get; }
            public StatusLEDControl StatusLED { get; }
            public EnclosureFanControl EnclosureFan { get; }
            public LCDBacklightControl LCDBacklight { get; }
            public CartridgeControl Cartridge { get; }
        }

        /// <summary>
        /// The parts of InstrumentControl the processors use: the system config with the named
        /// modules simulated (as running.xml marks them), the app container holding InstrumentData,
        /// routing by command range, and the callback that receives replies.
        /// </summary>
        public sealed class Instrument : IInstrumentControl
        {
            /// <summary>
            /// Processors in the order Add registered them, which is the order Send searches them.
            /// </summary>
            private readonly List<BaseCommandProcessor> _processors = new List<BaseCommandProcessor>();

            /// <summary>
            /// Starts from the default system config and sets all four simulated delays to zero, so
            /// the simulated devices add no waiting of their own.
            /// </summary>
            public Instrument(params string[] simulatedModules)
            {
                SystemConfig = new SystemConfig();
                SystemConfig.InitWithDefault();
                SystemConfig.Simulation.SimulatedDelayShort = 0;
                SystemConfig.Simulation.SimulatedDelayFast = 0;
                SystemConfig.Simulation.SimulatedDelayNormal = 0;
                SystemConfig.Simulation.SimulatedDelayLong = 0;
                // Each named module is marked simulated before any processor exists, since the
                // processors are created after this constructor returns.
                foreach (string name in simulatedModules)
                {
                    SystemConfig.GetModuleDataByName(name).IsSimulated = true;
                }

                // A fresh container with InstrumentData as a singleton, made the static app
                // container, so Data and everything the simulated drivers resolve from the
                // container are one and the same instance.
                var container = new UnityContainer();
                container.RegisterSingleton<InstrumentData>();
                // The program's Prism bootstrap registers it; ThermalExecutor publishes protocol events on it.
                container.RegisterInstance<IEventAggregator>(new EventAggregator());
                UnityIoC.AppContainer = container;
                Data = container.Resolve<InstrumentData>();
            }

            public InstrumentData Data { get; }
            /// <summary>
            /// Filled by RunCallbackCommand; readers lock on the list itself, as RunCallbackCommand
            /// does.
            /// </summary>
            public List<CommandMessage> Callbacks { get; } = new List<CommandMessage>();

            /// <summary>
            /// Sets the start and end IDs that Send compares inclusively, enables the WCF callback,
            /// and returns the processor typed as T so the fixture can keep it in a typed property.
            /// </summary>
            public T Add<T>(T processor, CommandType start, CommandType end) where T : BaseCommandProcessor
            {
                processor.StartCommandType = start;
                processor.EndCommandType = end;
                processor.EnableWCFCallback = true;
                _processors.Add(processor);
                return processor;
            }

            /// <summary>
            /// Runs on the caller's thread and returns the reply from RunActions. A command whose
            /// ID equals a range's end still routes to that processor, and an ID in no range makes
            /// First throw InvalidOperationException.
            /// </summary>
            public CommandMessage Send(CommandMessage cmd)
            {
                var processor = _processors.First(x => cmd.CommandID >= (int)x.StartCommandType && cmd.CommandID <= (int)x.EndCommandType);
                return processor.RunActions(cmd);
            }

            public SystemConfig SystemConfig { get; }
            public bool IsReleaseMode => false;
            public string LocalIPAddress => "127.0.0.1";
            public Dictionary<string, string> SerialPortsUsage { get; set; } = new Dictionary<string, string>();
            /// <summary>
            /// True exactly when the routed command's reply has an OK status code.
            /// </summary>
            public bool RunActions(CommandMessage theCmd) => Send(theCmd).IsStatusCodeOK;
            /// <summary>
            /// Raw byte commands are always refused.
            /// </summary>
            public bool InsertCommand(CommandType cmdID, byte[] byteArrayP) => false;

            /// <summary>
            /// Keeps every callback message and always reports success.
            /// </summary>
            public bool RunCallbackCommand(CommandMessage theData)
            {
                lock (Callbacks) Callbacks.Add(theData);
                return true;
            }

            /// <summary>
            /// Device state and safe-move checks all pass, and safe-zone updates are ignored, so no
            /// processor is held back by them.
            /// </summary>
            public bool ValidateDeviceState(DeviceOperation action) => true;
            public bool EnableSafeMoveCheck(SafeMoveType sf_type, bool enable) => true;
            public void UpdateSafeZonesInDeviceCoordinates(List<SafeZone> safeZones) { }
            public bool IsMoveSafe(SafeMoveType move, Point3D currDevicePos, Point3D newDevicePos) => true;

            /// <summary>
            /// Always allows shutdown, with no messages and no scheduled task.
            /// </summary>
            public bool CanInstrumentShutDown(out List<string> msgs, out bool showAsInfo, out bool startScheduledTask)
            {
                msgs = new List<string>();
                showAsInfo = false;
                startScheduledTask = false;
                return true;
            }

            /// <summary>
            /// Config saving, port scanning, scheduled tasks and display calls all succeed or do
            /// nothing.
            /// </summary>
            public bool SaveSystemConfig(bool backup_config, string backup_reason, bool send_config_to_client) => true;
            public bool ScanComPort() => true;
            public void SaveAndClearScheduledTasks() { }
            public void WakeUpDisplay() { }
            public void SetDisplayIdle() { }
        }
    }
}
