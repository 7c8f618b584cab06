/*
 * Runs the instrument program's control stack inside the test process with every device simulated,
 * drives it as the central PC would, and checks its state, protocol events and replies.
 * StartInstrumentApp builds the Unity container, stores it in the static UnityIoC.AppContainer,
 * and installs the config, core and scan-line files. Each fact then runs Initialize before queuing
 * commands with Send, which only hands them to InsertCommand, so results are awaited with
 * SpinWait, blocking collections or RecordingConnector.WaitFor. Dispose calls StopInstrument,
 * which cancels any running protocol, closes devices, clears the device singletons and deletes the
 * installed files. The next fact therefore rebuilds everything from the same starting state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using BranoTro.Common;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.Common.OS;
using BranoTro.ExceptionHandler;
using BranoTro.Experiment;
using BranoTro.InsControl;
using BranoTro.InsProtocol;
using BranoTro.MessagingInterfaces;
using BranoTro.RmConnector;
using BrineTo.DataModel;
using Prism.Events;
using Unity;
using Xunit;

namespace BranoTro.Tests
{
    /// <summary>
    /// InstrumentControl as the instrument program (BrineTo App) sets it up: the same container registrations,
    /// running.xml in the application data folder marking every device simulated, the shipped SystemConfig.json,
    /// INITIALIZE run first and later commands queued through InsertCommand. Replies to the central PC are
    /// taken by a recording IRmConnector, or by RmConnectorWrapper's own WCF server on 127.0.0.1.
    /// </summary>
    [Collection("UnityIoC.AppContainer")]
    public class InstrumentControlTests : IDisposable
    {
        /// <summary>
        /// The upper bound for every wait here; a step that takes longer fails its assertion
        /// instead of hanging.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
        private readonly IUnityContainer _container;
        private readonly InstrumentControl _instrument;
        /// <summary>
        /// A new recorder for each fact, since xUnit constructs the class per fact; it is attached
        /// only by ConnectRecorder.
        /// </summary>
        private readonly RecordingConnector _central = new RecordingConnector();

        public InstrumentControlTests()
        {
            _container = StartInstrumentApp();
            // Resolved after StartInstrumentApp, so the instrument comes from the container just
            // stored in UnityIoC.AppContainer.
            _instrument = _container.Resolve<InstrumentControl>();
        }

        public void Dispose()
        {
            StopInstrument(_container);
        }

        /// <summary>
        /// The registrations of BrineTo's App.RegisterTypes (Prism adds the event aggregator), with running.xml
        /// copied where LoadDeviceSimulationFile reads it and the shipped SystemConfig.json installed where
        /// the instrument reads it, with the simulated delays shortened.
        /// </summary>
        internal static IUnityContainer StartInstrumentApp(Action<SystemConfig> configure = null)
        {
            // The environment is set up as the instrument before any of the path lookups below.
            BranoTroEnvironment.Initialize(BranoTroApplicationType.Instrument);
            BranoTroException.LoadErrorCodeDictionary();
            var container = new UnityContainer();
            // Singleton registrations and singleton factories yield one shared instance per
            // container, so StopInstrument's Resolve calls get the same objects the fact used.
            container.RegisterSingleton<IEventAggregator, EventAggregator>();
            container.RegisterFactory<IExperimentProvider>(c => new ExperimentDiskProvider(), FactoryLifetime.Singleton);
            container.RegisterFactory<InstrumentControl>(c => new InstrumentControl(), FactoryLifetime.Singleton);
            container.RegisterSingleton<InstrumentData>();
            container.RegisterSingleton<RmConnectorWrapper>();
            container.RegisterSingleton<ProtocolEngine>();
            container.RegisterSingleton<BranoTro.InsControl.ExperimentLogController>();
            // Stored in the static before the device singletons are released and the files
            // installed.
            UnityIoC.AppContainer = container;
            // Drops instances left by the previous fact before this fact's devices are created.
            ReleaseDeviceSingletons();

            // The core definition of the simulated core type (SimulatedCoreType 202 in the shipped SystemConfig.json) installed from the program's Cores folder
            // into the local-data folder MagneticCoreLx reads it from.
            File.Copy(Path.Combine(BranoTroEnvironment.GetApplicationPath(BranoTroPath.ApplicationCore), CoreFile), InstalledCoreFile, true);

            // The shipped files are read from the Config folder beside the test assemblies.
            string shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config");
            // Overwrite is on, so a file left by an earlier run does not stop the copy.
            File.Copy(Path.Combine(shipped, "running.xml"), RunningXml, true);
            InstallScanLines();
            // Installed last, with its delay edits and the caller's changes already applied when
            // it is written.
            InstallSystemConfig(configure);
            return container;
        }

        /// <summary>
        /// The shipped SystemConfig.json installed where the instrument's ReadConfig reads it at INITIALIZE (the
        /// Configuration data folder), edited in the copy as a user edits it: the simulated delays shortened, then
        /// <paramref name="configure"/>'s settings.
        /// </summary>
        internal static void InstallSystemConfig(Action<SystemConfig> configure = null)
        {
            // Always starts from the shipped copy, so edits from an earlier call never accumulate.
            var config = Serialization.FromJsonFile<SystemConfig>(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "SystemConfig.json"));
            config.Simulation.SimulatedDelayShort = 0;
            config.Simulation.SimulatedDelayFast = 0;
            config.Simulation.SimulatedDelayNormal = 0;
            config.Simulation.SimulatedDelayLong = 0;
            // configure runs after the delay edits, so it can override them as well.
            configure?.Invoke(config);
            // Overwrites the installed file; facts that call this after construction replace the
            // earlier copy before Initialize reads it.
            Serialization.ToJsonFile(InstalledSystemConfigFile, config);
        }

        internal static void StopInstrument(IUnityContainer container)
        {
            // The same singleton instances the fact used.
            var instrument = container.Resolve<InstrumentControl>();
            // A cancel is attempted only while a protocol is running.
            if (container.Resolve<ProtocolEngine>().ProtocolRunning)
            {
                // The run may end between the check and the cancel; the engine then refuses the cancel.
                try { container.Resolve<ProtocolEngine>().ApplyCancelCommand(); }
                catch (BranoTro.ExceptionHandler.BranoTroException) { }
            }
            if (instrument.SerialPortsUsage != null)
            {
                // Ends the display's fade to idle that homing started (a pool thread stepping down for seconds).
                instrument.WakeUpDisplay();
            }
            // Devices are closed before their singleton fields are cleared.
            instrument.CloseAll();
            ReleaseDeviceSingletons();
            // File.Delete does nothing for a missing file, so teardown does not fail on a file
            // that is already gone.
            File.Delete(RunningXml);
            File.Delete(InstalledCoreFile);
            File.Delete(InstalledScanLinesFile);
            File.Delete(InstalledSystemConfigFile);
        }

        /// <summary>
        /// The core definition copied from the program's Cores folder and removed again by
        /// StopInstrument.
        /// </summary>
        private const string CoreFile = "202.cdf";
        private static string RunningXml => BranoTroEnvironment.GetApplicationFilePath(BranoTroApplicationType.Instrument, BranoTroPath.AppDataFolder, "running.xml");
        private const string ScanLinesFile = "simulated_channel_scanLines.json";
        /// <summary>
        /// The same scan-line file InstallScanLines copies, named through the instrument's
        /// application type; StopInstrument deletes this path.
        /// </summary>
        private static string InstalledScanLinesFile => BranoTroEnvironment.GetApplicationFilePath(BranoTroApplicationType.Instrument, BranoTroPath.AppDataConfiguration, ScanLinesFile);
        private static string InstalledSystemConfigFile => BranoTroEnvironment.GetApplicationFilePath(BranoTroApplicationType.Instrument, BranoTroPath.AppDataConfiguration, "SystemConfig.json");

        /// <summary>
        /// The shipped simulated channel scan lines installed where a run's start reads them (and OnSaveScanLine
        /// writes them): the Configuration data folder of the program this process is set up as.
        /// </summary>
        internal static string InstallScanLines()
        {
            // Returned so callers know where the copy went.
            string installed = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.AppDataConfiguration, ScanLinesFile);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", ScanLinesFile), installed, true);
            return installed;
        }
        /// <summary>
        /// Destination of the core file copy in the local-data folder.
        /// </summary>
        private static string InstalledCoreFile => BranoTroEnvironment.GetApplicationFilePath(BranoTroApplicationType.Instrument, BranoTroPath.ApplicationLocalData, CoreFile);

        /// <summary>
        /// The device processors (FTDI, NI digital I/O, TEC, clamp) allow one instance per process and never
        /// clear it; each test's instrument (and DevicesTests' fixture) builds its own, so the instance
        /// left by the previous one is dropped first.
        /// </summary>
        private static void ReleaseDeviceSingletons()
        {
            // Each of the four device classes is searched for its stored instance.
            foreach (var type in new[] { typeof(BranoTro.FTDI.FTDIControl), typeof(BranoTro.DAQmx.DigitalIOControl), typeof(BranoTro.TecTemperature.TemperatureControl), typeof(BranoTro.ClampMotor.ClampMotorControl) })
            {
                // Only non-public static fields whose type is the class itself are cleared; other
                // static fields keep their values.
                foreach (var field in type.GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Where(f => f.FieldType == type))
                {
                    // The target is null because the fields are static.
                    field.SetValue(null, null);
                }
            }
        }

        /// <summary>INITIALIZE as the program's start-up runs it, directly through RunActions.</summary>
        internal static void Initialize(InstrumentControl instrument)
        {
            // RunActions runs INITIALIZE synchronously and returns whether it succeeded; on
            // failure the instrument's detailed error text becomes the assertion message.
            Assert.True(instrument.RunActions(new CommandMessage(CommandType.INITIALIZE)), instrument.InstrumentData.ErrorDetailedText);
        }

        private void Send(CommandMessage cmd)
        {
            // InsertCommand only queues the command, so true means accepted, not executed; callers
            // wait for the effect afterwards.
            Assert.True(_instrument.InsertCommand((CommandType)cmd.CommandID, cmd.GetSerializeBytes()));
        }

        private void ConnectRecorder()
        {
            // Replies go to the recorder from here on; anything sent before this call is not
            // recorded.
            _instrument.SetupConnector(_central);
            _instrument.CentralPCIpAddress = "127.0.0.1";
        }

        [Fact]
        public void Initialize_CreatesAndHomesTheSimulatedDevicesAndEndsReady()
        {
            Initialize(_instrument);

            var data = _instrument.InstrumentData;
            // The instrument must end Idle once INITIALIZE returns.
            Assert.Contains(data.InstrumentState, new[] { InstrumentState.Idle, InstrumentState.Idle });
            Assert.True(_instrument.SystemConfig.IsSimulated);
            // Each of these device sections of the installed SystemConfig is marked simulated.
            Assert.True(_instrument.SystemConfig.XYZStage.IsSimulated && _instrument.SystemConfig.Camera.IsSimulated && _instrument.SystemConfig.Clamp.IsSimulated);
            Assert.NotNull(_instrument.XYZStageControl.XYZStage);
            Assert.NotNull(_instrument.CameraControl.SolmetoCamera);
            Assert.NotNull(_instrument.FocusControl.FocusMotor);
            Assert.NotNull(_instrument.PumpControl.Pump);
            Assert.NotEmpty(_instrument.SystemConfig.HardwareDeviceInfo);
            // The simulated stage reports that it is at home, so homing ran.
            Assert.True(data.SimulatedInstrumentData.StageAtHome);
        }

        [Fact]
        public void Protocol_RunsToCompletion_AndNextBackCancelChangeItsStep()
        {
            Initialize(_instrument);
            var engine = _container.Resolve<ProtocolEngine>();
            // Each event adds a word; TryTake with Wait returns the first ending, and a fact that
            // sees none within 20 s fails.
            var ended = new BlockingCollection<string>();
            engine.ProtocolCompleted += (s, e) => ended.Add("completed");
            engine.ProtocolCancelled += (s, e) => ended.Add("cancelled");
            engine.ProtocolErrored += (s, e) => ended.Add("errored");
            engine.ProtocolAborted += (s, e) => ended.Add("aborted");

            // A run with no manual operation completes by itself.
            Send(Start(Protocol(Step("DOOR", "LOAD", Op("door")), Step("LOAD", null, Op("load")))));
            // DOOR leads to LOAD, whose null StepOnSuccess ends the protocol; both operations
            // advance by themselves.
            Assert.True(ended.TryTake(out var how, Wait), "protocol did not end");
            Assert.Equal("completed", how);
            // The next start is sent only after the engine stops running, since a start during a
            // run is refused, as the next fact shows.
            Assert.True(SpinWait.SpinUntil(() => !engine.ProtocolRunning, Wait));

            // Next, back and cancel from the central side.
            var check = Op("check", ProtocolAdvance.NEXT);
            // BackOperationID names the operation within the step where BACK restarts.
            check.BackOperationID = "fill";
            var load = Step("LOAD", "CHECK", Op("prompt", ProtocolAdvance.NEXT));
            // CHECK runs "fill" and then waits at "check"; SCAN follows on success and UNLOAD on
            // cancel.
            var checkStep = Step("CHECK", "SCAN", Op("fill"), check);
            checkStep.StepOnCancel = "UNLOAD";
            // The steps are indexed 0 LOAD, 1 CHECK, 2 SCAN and 3 UNLOAD, the indices the final
            // state assertions use.
            Send(Start(Protocol(load, checkStep, Step("SCAN", null, Op("scan")), Step("UNLOAD", null, Op("unload")))));

            var prompt = WaitForManual(engine, "LOAD");
            // NEXT names the waiting operation by its GUID.
            Send(Command(CommandType.PROTOCOL_NEXT_COMMAND, ParamsId.OperationGuid, prompt.GUID.ToString()));
            var checkOp = WaitForManual(engine, "CHECK");
            Assert.Equal("check", checkOp.OperationID);

            Send(Command(CommandType.PROTOCOL_BACK_COMMAND, ParamsId.OperationGuid, checkOp.GUID.ToString()));
            // Captured now, so its steps can still be checked after the protocol ends.
            var active = engine.ActiveProtocol;
            // BACK repeats the step from its back operation: "fill" runs again, then "check" waits again.
            Assert.True(SpinWait.SpinUntil(() => _instrument.InstrumentData.ActiveExperiment.OperationExecutionList.Count(o => o.OperationID == "fill") == 2, Wait),
                "BACK did not repeat the step from its back operation");
            // The renewed wait must be the same operation, identified by its GUID.
            Assert.Equal(checkOp.GUID, WaitForManual(engine, "CHECK").GUID);

            Send(Command(CommandType.PROTOCOL_CANCEL_COMMAND, ParamsId.ProtocolGuid, active.GUID.ToString()));
            Assert.True(ended.TryTake(out how, Wait), "protocol did not end after CANCEL");
            Assert.Equal("cancelled", how);
            // CHECK is marked cancelled, SCAN never started and stays pending, and the unload
            // operation must have been executed, as StepOnCancel directs.
            Assert.Equal(ProtocolState.CANCELLED, active.Steps[1].State);
            Assert.Equal(ProtocolState.PENDING, active.Steps[2].State);
            Assert.Contains(_instrument.InstrumentData.ActiveExperiment?.OperationExecutionList ?? active.Steps[3].Operations, o => o.OperationID == "unload");
        }

        [Fact]
        public void RunningRun_IsKeptWhenAnotherStartIsRefused_AndEndsCancelledOutOfATimedWait()
        {
            Initialize(_instrument);
            var engine = _container.Resolve<ProtocolEngine>();
            var ended = new BlockingCollection<string>();
            engine.ProtocolCompleted += (s, e) => ended.Add("completed");
            engine.ProtocolCancelled += (s, e) => ended.Add("cancelled");
            engine.ProtocolErrored += (s, e) => ended.Add("errored");
            var wait = Op("wait");
            wait.InstrumentOperationID = ProtocolOperationType.IOP_Wait;
            // A 60 s timed wait, longer than Wait, so the cancel must interrupt it for the run to
            // end in time.
            wait.DurationSeconds = 60;
            Send(Start(Protocol(Step("LOAD", "WAIT", Op("prompt", ProtocolAdvance.NEXT)), Step("WAIT", null, wait))));
            var prompt = WaitForManual(engine, "LOAD");
            // Kept for the identity check after the refused start.
            var run = _instrument.InstrumentData.ActiveExperiment;

            // A second start while the run waits is refused, and the running run stays active.
            ConnectRecorder();
            // The recorder was connected after the first start, so the EXPERIMENT_START_RETURN it
            // receives answers this second start.
            Send(Start(Protocol(Step("DOOR", null, Op("door")))));
            Assert.Equal(StatusCode.ERROR, _central.WaitFor(CommandType.EXPERIMENT_START_RETURN).CommandStatusCode);
            Assert.Same(run, _instrument.InstrumentData.ActiveExperiment);

            // A cancel during the timed wait ends the run as cancelled, not errored.
            Send(Command(CommandType.PROTOCOL_NEXT_COMMAND, ParamsId.OperationGuid, prompt.GUID.ToString()));
            Assert.True(SpinWait.SpinUntil(() => engine.ActiveProtocol?.GetActiveProtocolStep()?.StepID == "WAIT", Wait));
            // The cancel arrives half a second after WAIT became the active step.
            Thread.Sleep(500);
            Send(Command(CommandType.PROTOCOL_CANCEL_COMMAND, ParamsId.ProtocolGuid, engine.ActiveProtocol.GUID.ToString()));
            Assert.True(ended.TryTake(out var how, Wait), "protocol did not end after CANCEL");
            // The run must end cancelled; an errored or completed ending fails here.
            Assert.Equal("cancelled", how);
        }

        [Fact]
        public void ZStackStep_EndsCancelledWhileTheCartridgeIsOut()
        {
            Initialize(_instrument);
            var engine = _container.Resolve<ProtocolEngine>();
            var ended = new BlockingCollection<string>();
            engine.ProtocolCancelled += (s, e) => ended.Add("cancelled");
            var zstack = Op("zstack");
            zstack.InstrumentOperationID = ProtocolOperationType.IOP_3DScan;
            // The 3D scan operation with PerformZScan switched on.
            zstack.InputParameters.Add(new ProtocolParameter("PerformZScan", true));
            // The shipped cartridge, so the scan's images are processed and only CANCEL ends the step.
            var cartridge = BranoTro.Common.DataModel.CartridgeConfig.Load(Path.Combine(BranoTroEnvironment.GetApplicationPath(BranoTroPath.ApplicationCatridge), "012.cdf"));
            // The shipped cartridge replaces the default one-channel cartridge that Start builds
            // otherwise.
            Send(Start(Protocol(Step("ZSTACK", null, zstack)), cartridge));
            Assert.True(SpinWait.SpinUntil(() => engine.ActiveProtocol?.GetActiveProtocolStep()?.StepID == "ZSTACK", Wait));

            Send(Command(CommandType.PROTOCOL_CANCEL_COMMAND, ParamsId.ProtocolGuid, engine.ActiveProtocol.GUID.ToString()));
            // Only the cancelled event is subscribed in this fact, so TryTake succeeds only on a
            // cancel.
            Assert.True(ended.TryTake(out _, Wait), "the z-stack step did not end after CANCEL");
        }

        [Fact]
        public void RunTemperatureStoppedDuringLevitation_IsNotReportedAsEnded()
        {
            Initialize(_instrument);
            // A one-step protocol marked as levitation, waiting at NEXT so the run stays in that
            // step.
            var levitation = Step("LEVITATE", null, Op("prompt", ProtocolAdvance.NEXT));
            levitation.IsLevitationStep = true;
            Send(Start(Protocol(levitation)));
            WaitForManual(_container.Resolve<ProtocolEngine>(), "LEVITATE");

            // The run's temperature protocol ends cancelled, as the thermal executor reports a stop.
            var protocol = Serialization.FromJson<BranoTro.Common.DataModel.TemperatureControlProtocol>("{\"Type\":\"Control\"}");
            // IsCompleted false stands for a stop rather than a finish.
            var executed = new BranoTro.Common.DataModel.ExecutedTemperatureControlProtocol(protocol) { IsCompleted = false };
            // Published through the container's singleton event aggregator, the same instance the
            // instrument resolves.
            _container.Resolve<IEventAggregator>().GetEvent<BranoTro.Common.Event.TemperatureProtocolCompletion>().Publish((protocol, executed));
            // The run's flag for a temperature protocol ended during levitation stays false.
            Assert.False(_instrument.InstrumentData.ActiveExperiment.TemperatureProtocolEndedDuringLevitation);
        }

        [Fact]
        public void Replies_CarryTheOutcomeOfTheirOwnCommand()
        {
            Initialize(_instrument);
            ConnectRecorder();

            // A split line that is applied is answered OK.
            Send(Command(CommandType.PROTOCOL_TRANSMIT_PARAM, ParamsId.TllinePosition, "0.5"));
            // Each reply comes back under its own return type; PROTOCOL_TRANSMIT_PARAM is answered
            // as ProtocolTransmitParameterReturn.
            Assert.Equal(StatusCode.OK, _central.WaitFor(CommandType.ProtocolTransmitParameterReturn).CommandStatusCode);

            // An update with no update file fails and leaves the instrument out of Updating.
            Send(new CommandMessage(CommandType.UPDATE_DEVICE));
            // UPDATE_DEVICE is answered under UpdateSystem, with Failure when there is no update
            // file.
            Assert.Equal(StatusCode.Failure, _central.WaitFor(CommandType.UpdateSystem).CommandStatusCode);
            Assert.Equal(InstrumentState.Idle, _instrument.InstrumentData.InstrumentState);
        }

        [Fact]
        public void AutofocusScores_ReturnsTheScoresOfTheSimulatedFocusStack()
        {
            // The simulated camera returns the images of the simulation experiment named in the config.
            InstallSystemConfig(c => c.Simulation.SimulationExperimentPath = WriteSimulationImages());
            // Initialize comes after the config is rewritten, so INITIALIZE reads the simulation
            // path.
            Initialize(_instrument);
            ConnectRecorder();
            // Turns on callbacks for the Calibrator module, sent as the module's numeric value.
            var enable = new CommandMessage(CommandType.SET_WCF_CALLBACK_COMMAND);
            enable.CommandParams[ApiConstants.apiKeys[ParamsId.WCFModule]] = ((uint)ModuleType.Calibrator).ToString();
            enable.CommandParams[ApiConstants.apiKeys[ParamsId.WCFCallbackStatus]] = true.ToString();
            Send(enable);

            // 0 to 0.04 in steps of 0.01 gives five focus positions.
            var parameters = new AutoFocusParameters { MinPosition = 0, MaxPosition = 0.04, StepSize = 0.01, ExposureTime = 10, CalibrateType = CalibrateType.AutofocusScores };
            var scores = new CommandMessage(CommandType.INS_CAL_AUTO_FOCUS_SCORES_START);
            scores.CommandParams[ApiConstants.apiKeys[ParamsId.CAL_DATA]] = Serialization.ToJson(parameters);
            scores.CommandParams[ApiConstants.apiKeys[ParamsId.INS_DEBUG_MODE]] = false.ToString();
            Send(scores);

            // The result arrives as a separate RESPONDED command, not as the reply to the start.
            var reply = _central.WaitFor(CommandType.INS_CAL_AUTO_FOCUS_SCORES_START_RESPONDED);
            Assert.Equal(StatusCode.SUCCESS, reply.CommandStatusCode);
            Assert.Equal(CalibrateType.AutofocusScores.ToString(), reply.CommandParams[ApiConstants.apiKeys[ParamsId.CAL_PROTOCOL]]);
            // Unnormalised scores keyed by focus position.
            var variance = Serialization.FromJson<Dictionary<double, double>>(reply.CommandParams[ApiConstants.apiKeys[ParamsId.CAL_UNORMALIZED_FOCUS_SCORES]]);
            Assert.Equal(5, variance.Count);
            // Keys are rounded to three decimals because positions built from 0.01 steps need not
            // be exact in binary floating point.
            Assert.Equal(new[] { 0, 0.01, 0.02, 0.03, 0.04 }, variance.Keys.Select(k => Math.Round(k, 3)).ToArray());
        }

        [Fact]
        public void RmConnectorWrapper_ServesRunActionOnLoopback_IntoInstrumentControl()
        {
            // A free loopback port picked before INITIALIZE, so the installed config names it.
            int instrumentPort = FreePort();
            InstallSystemConfig(c => c.Network.InstrumentPort = instrumentPort);
            Initialize(_instrument);
            var connector = _container.Resolve<RmConnectorWrapper>();
            connector.Initializer("127.0.0.1");
            try
            {
                var name = new CommandMessage(CommandType.SET_INSTRUMENT_CONFIGURATION);
                name.CommandParams[ApiConstants.apiKeys[ParamsId.INSTRUMENT_NAME]] = "Loopback bench";
                // The CentralToInstrument endpoint on the chosen port.
                var endpoint = new EndpointAddress("net.tcp://127.0.0.1:" + instrumentPort + "/CentralToInstrument");
                // Binding() matches the server's settings; the factory is disposed after the call.
                using (var factory = new ChannelFactory<IFromCentralToInstrument>(Binding(), endpoint))
                {
                    var proxy = factory.CreateChannel();
                    // RunAction returning true means the command was accepted; the name changes
                    // afterwards.
                    Assert.True(proxy.RunAction(CommandType.SET_INSTRUMENT_CONFIGURATION, name.GetSerializeBytes()));
                    ((ICommunicationObject)proxy).Close();
                }

                // Polls for the new name because the command is processed asynchronously.
                Assert.True(SpinWait.SpinUntil(() => _instrument.InstrumentData.InstrumentName == "Loopback bench", Wait));
            }
            finally
            {
                // The server is closed even when an assertion fails, freeing the port.
                connector.CloseAll();
            }
        }

        /// <summary>
        /// A simulation experiment (as UpdateSimulationImages loads it) whose one raw image, a textured
        /// 16-bit frame written here, is what the simulated camera returns for each shot.
        /// </summary>
        private static string WriteSimulationImages()
        {
            // A subfolder of the instrument's temporary app-data folder, created if missing.
            string folder = Path.Combine(BranoTroEnvironment.GetApplicationPath(BranoTroPath.AppDataTemp), "SimulationImages");
            Directory.CreateDirectory(folder);
            // A frame of 96 rows by 128 columns, one 16-bit channel.
            using (var frame = new OpenCvSharp.Mat(96, 128, OpenCvSharp.MatType.CV_16UC1))
            {
                // Uniform random values from 500 up to 3500 give the frame its texture.
                OpenCvSharp.Cv2.Randu(frame, new OpenCvSharp.Scalar(500), new OpenCvSharp.Scalar(3500));
                OpenCvSharp.Cv2.ImWrite(Path.Combine(folder, "focus.png"), frame);
            }
            var run = new ExperimentData { ExperimentName = "simulation images" };
            // The image names its file only by name, the file lying beside the experiment file
            // written below.
            run.RawChannelImages.Add(new LxImage
            {
                ImageFilename = "focus.png",
                ChannelInfo = new ChannelInfo { Channel = 1, ChannelScanType = ScanType.PrescanIdentification, ChannelScanIndex = 1, CartridgeScanIndex = 1 },
                CaptureMode = new ImagingModeEx { Name = ImagingModeName.Brightfield },
            });
            string path = Path.Combine(folder, "simulation.exp");
            Serialization.ToJsonFile(path, run);
            // The experiment file path, which the caller puts into the simulation settings.
            return path;
        }

        private static ProtocolOperation WaitForManual(ProtocolEngine engine, string stepId)
        {
            // Set inside the predicate, so the operation seen on the last check is returned.
            ProtocolOperation op = null;
            Assert.True(SpinWait.SpinUntil(() =>
            {
                var step = engine.ActiveProtocol?.GetActiveProtocolStep();
                op = step?.GetActiveProtocolOperation();
                // Matches only when the named step is active and its current operation has NEXT
                // enabled, meaning it is waiting for NEXT.
                return step?.StepID == stepId && op != null && op.NextCommand.Enabled;
            }, Wait), "step " + stepId + " never waited for NEXT");
            return op;
        }

        private static CommandMessage Command(CommandType type, ParamsId key, string value)
        {
            var cmd = new CommandMessage(type);
            // The single parameter is keyed by the API's string key for the given ParamsId.
            cmd.CommandParams[ApiConstants.apiKeys[key]] = value;
            return cmd;
        }

        internal static CommandMessage Start(InstrumentProtocol protocol, BranoTro.Common.DataModel.CartridgeConfig cartridge = null)
        {
            // Six hex characters of a GUID keep the run names apart.
            var experiment = new ExperimentData { ExperimentName = "Bench run " + Guid.NewGuid().ToString("N").Substring(0, 6) };
            // Without a cartridge, one with a single separation channel 1 is used.
            if (cartridge == null)
            {
                cartridge = new BranoTro.Common.DataModel.CartridgeConfig();
                cartridge.SeparationChannels.Add(new BranoTro.Common.DataModel.CartridgeConfig.SeparationChannelConfig { Channel = 1 });
            }
            experiment.SetCartridgeConfiguration(cartridge, ImagingModeName.Brightfield);
            experiment.SetInstrumentProtocol(protocol, default(Temperature));
            // The whole experiment, protocol included, travels as JSON in the experiment
            // parameter.
            return Command(CommandType.RUN_START_COMMAND, ParamsId.experiment, experiment.ToJson());
        }

        internal static ProtocolOperation Op(string id, ProtocolAdvance advance = ProtocolAdvance.AUTO)
        {
            // Every operation built here is IOP_NoOp unless a fact sets InstrumentOperationID
            // afterwards, as the wait and z-stack facts do; AUTO advances by itself, while NEXT
            // waits for PROTOCOL_NEXT_COMMAND.
            return new ProtocolOperation { OperationID = id, Name = id, InstrumentOperationID = ProtocolOperationType.IOP_NoOp, AdvanceType = advance };
        }

        internal static ProtocolStep Step(string id, string onSuccess, params ProtocolOperation[] operations)
        {
            // A null onSuccess leaves StepOnSuccess null; in the facts above, that is given for
            // each protocol's final step.
            return new ProtocolStep { StepID = id, Name = id, StepOnSuccess = onSuccess, Operations = operations.ToList() };
        }

        internal static InstrumentProtocol Protocol(params ProtocolStep[] steps)
        {
            return new InstrumentProtocol { Name = "bench protocol", Steps = steps.ToList() };
        }

        internal static NetTcpBinding Binding()
        {
            var binding = new NetTcpBinding();
            binding.Security.Mode = SecurityMode.None;
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.TransferMode = TransferMode.Streamed; // as BranoTro.RmConnector/BranoTro.CtConnector bind the link
            return binding;
        }

        internal static int FreePort()
        {
            // Port 0 makes the operating system assign a free loopback port, which is read back
            // before the listener releases it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>The instrument's outbound path (IRmConnector) recorded in place of the central PC.</summary>
        private sealed class RecordingConnector : IRmConnector
        {
            /// <summary>
            /// Recorded messages are kept in the order they were sent.
            /// </summary>
            private readonly BlockingCollection<CommandMessage> _sent = new BlockingCollection<CommandMessage>();

            public bool SendCallbackCommand(CommandMessage theCmd)
            {
                // Stores a copy rebuilt from the serialized bytes, so the recorder holds what
                // would go over the wire, apart from the sender's object.
                _sent.Add(new CommandMessage(theCmd.GetSerializeBytes()));
                return true;
            }

            /// <summary>
            /// Connection requests are always refused here.
            /// </summary>
            public bool SendConnectionRequestCommand(CommandMessage theCmd, bool logMessages) => false;

            public void UpdateIPAddress(string ipaddress) { }

            public CommandMessage WaitFor(CommandType type)
            {
                // One deadline covers the whole search, however many messages are skipped.
                var end = DateTime.UtcNow + Wait;
                // The remaining time is clamped at zero; messages of other types are taken and
                // discarded, so a later WaitFor cannot find them.
                while (_sent.TryTake(out var cmd, end - DateTime.UtcNow > TimeSpan.Zero ? end - DateTime.UtcNow : TimeSpan.Zero))
                {
                    if (cmd.CommandID == (int)type)
                    {
                        return cmd;
                    }
                }
                // Reached when no message of the type arrived before the deadline.
                throw new TimeoutException(type + " not sent.");
            }
        }
    }
}
