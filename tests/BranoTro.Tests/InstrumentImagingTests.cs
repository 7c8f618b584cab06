using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BranoTro.CntControl;
using BranoTro.Common;
using BranoTro.Common.DataModel;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.Common.Event;
using BranoTro.DataModel;
using BranoTro.Experiment;
using BranoTro.InsControl;
using BranoTro.InsProtocol;
using BranoTro.MessagingInterfaces;
using BranoTro.RmConnector;
using BrineTo.DataModel;
using Prism.Events;
using Unity;
using Xunit;
using static BranoTro.Tests.InstrumentControlTests;

namespace BranoTro.Tests
{
    /// <summary>
    /// The imaging and door steps of a run on the simulated instrument, set up as InstrumentControlTests sets it up
    /// (BrineTo's registrations, running.xml, the shipped SystemConfig.json and its SimulationImages frames).
    /// </summary>
    [Collection("UnityIoC.AppContainer")]
    public class InstrumentImagingTests : IDisposable
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
        private readonly IUnityContainer _container;
        private readonly InstrumentControl _instrument;
        private readonly ProtocolEngine _engine;
        private readonly BlockingCollection<string> _ended = new BlockingCollection<string>();

        public InstrumentImagingTests()
        {
            _container = StartInstrumentApp();
            _instrument = _container.Resolve<InstrumentControl>();
            Initialize(_instrument);
            _engine = _container.Resolve<ProtocolEngine>();
            _engine.ProtocolCompleted += (s, e) => _ended.Add("completed");
            _engine.ProtocolCancelled += (s, e) => _ended.Add("cancelled");
            _engine.ProtocolErrored += (s, e) => _ended.Add("errored");
            _engine.ProtocolAborted += (s, e) => _ended.Add("aborted");
        }

        public void Dispose()
        {
            StopInstrument(_container);
        }

        [Fact]
        public void ScanRun_BroadcastsMontagedImagesOfTheShippedFramesToTheCentralSide()
        {
            // The central side in the same process: the session of this instrument, fed what the instrument sends.
            _container.RegisterSingleton<CentralSystemData>();
            var central = new CentralControl();
            var session = new SessionInsData { IPAddress = "127.0.0.1" };
            _container.Resolve<CentralSystemData>().ListInsData.Add(session);
            var published = new ManualResetEventSlim(false);
            _container.Resolve<IEventAggregator>().GetEvent<StepImageScanReturnEvent>().Subscribe(e => published.Set());
            _instrument.SetupConnector(new ForwardingConnector(central));
            _instrument.CentralPCIpAddress = "127.0.0.1";
            try
            {
                // A one-lane cartridge whose lane the three frames cover along the shipped scan line of channel 1.
                var cartridge = new CartridgeConfig();
                cartridge.SeparationChannels.Add(new CartridgeConfig.SeparationChannelConfig
                {
                    Channel = 1, SplitterLength = 1.0, SeparationChannel = new Box3D(new Point3D(0, 0, 0), 9.5, 0.24, 0.1),
                    ImagingCenterLine = new Line3D(new Point3D(0, 0.12, 0), new Point3D(9.5, 0.12, 0)),
                });
                var run = new ExperimentData { ExperimentName = "Scan run " + Guid.NewGuid().ToString("N").Substring(0, 6) };
                run.SetCartridgeConfiguration(cartridge, ImagingModeName.Brightfield);
                run.SetInstrumentProtocol(Protocol(Step("PRESCAN", "STOP", StepOp("prescan", ProtocolOperationType.IOP_Prescan)),
                    Step("STOP", "SCAN", StepOp("stop", ProtocolOperationType.IOP_StopLevitationScan)),
                    Step("SCAN", null, StepOp("scan", ProtocolOperationType.IOP_FullScan))), default(Temperature));
                run.ProtocolLevitationStepDurationMin = 1;
                session.ActiveExperiment = run;
                var start = new CommandMessage(CommandType.RUN_START_COMMAND);
                start.CommandParams[ApiConstants.apiKeys[ParamsId.experiment]] = run.ToJson();
                Assert.True(_instrument.InsertCommand(CommandType.RUN_START_COMMAND, start.GetSerializeBytes()));

                // The prescan images the lane until the cartridge is in.
                Assert.True(published.Wait(Wait), "StepImageScanReturnEvent was not published");
                _instrument.InstrumentData.SimulatedInstrumentData.CartridgeInserted = true;

                // Then the scan step's scans reach it; the scan goes on until the run is cancelled.
                Assert.True(SpinWait.SpinUntil(() => session.ExperimentImageScanSets.Any(x => x.StepID == "SCAN"), Wait), "the scan step's images did not reach the central side");
                foreach (var step in new[] { "PRESCAN", "SCAN" })
                {
                    var image = session.ExperimentImageScanSets.First(x => x.StepID == step).Images.First();
                    // The montage of the frames is one even lane: row by row, each stretch of it shows the lane as its
                    // first stretch does (a frame joined off the lane shows background or a cut lane there).
                    var pixels = (byte[])image.ImageData;
                    int width = image.ImageWidth, stretches = 12, size = width / stretches;
                    double[] Rows(int stretch) => Enumerable.Range(0, image.ImageHeight).Select(y => (double)new ArraySegment<byte>(pixels, y * width + stretch * size, size).OrderBy(p => p).ElementAt(size / 2)).ToArray();
                    var first = Rows(0);
                    for (int s = 1; s < stretches; s++)
                    {
                        Assert.True(Rows(s).Zip(first, (a, b) => Math.Abs(a - b)).Max() <= 12, $"{step}: the montage's lane breaks in stretch {s + 1} of {stretches}");
                    }
                }
            }
            finally
            {
                central.Stopper.Set();
            }
        }

        [Fact]
        public void DoorOpenStep_WaitsWhileTheDoorIsShutAndGoesOnOnceItOpens()
        {
            var door = _instrument.InstrumentData.SimulatedInstrumentData;
            door.DoorOpened = false;
            Assert.True(_instrument.InsertCommand(CommandType.RUN_START_COMMAND, Start(Protocol(Step("DOOR", null, StepOp("door", ProtocolOperationType.IOP_WaitForDoorOpen)))).GetSerializeBytes()));

            // Shut, the step polls the door (every 500 ms) and the run waits.
            Assert.True(SpinWait.SpinUntil(() => _engine.ActiveProtocol?.GetActiveProtocolStep()?.StepID == "DOOR", Wait));
            Assert.False(_ended.TryTake(out _, TimeSpan.FromSeconds(1.5)), "the door-open step did not wait for the door");

            door.DoorOpened = true;
            Assert.True(_ended.TryTake(out var how, Wait), "the run did not go on once the door opened");
            Assert.Equal("completed", how);
        }

        private static ProtocolOperation StepOp(string id, ProtocolOperationType type)
        {
            var op = Op(id);
            op.InstrumentOperationID = type;
            return op;
        }

        /// <summary>The instrument's outbound path delivered to CentralControl as the central link delivers it.</summary>
        private sealed class ForwardingConnector : IRmConnector
        {
            private readonly CentralControl _central;

            public ForwardingConnector(CentralControl central)
            {
                _central = central;
            }

            public bool SendCallbackCommand(CommandMessage theCmd)
            {
                var received = new CommandMessage(theCmd.GetSerializeBytes()) { SourceIPAddress = "127.0.0.1" };
                return _central.InsertCommand((CommandType)received.CommandID, received.GetSerializeBytes());
            }

            public bool SendConnectionRequestCommand(CommandMessage theCmd, bool logMessages) => false;

            public void UpdateIPAddress(string ipaddress) { }
        }
    }
}
