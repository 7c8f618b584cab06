using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BranoTro.CntControl;
using BranoTro.Common;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.Common.OS;
using BranoTro.CtConnector;
using BranoTro.DataModel;
using BranoTro.DataModel.Event;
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
    /// Both ends of the central-instrument link on loopback, each the project's own code: InstrumentControl
    /// (every device simulated) with RmConnectorWrapper serving CentralToInstrument on its port, and
    /// CentralControl with CntConnectorWrapper serving InstrumentToCentral on another. Addresses and ports
    /// come from the settings each side reads: the instrument's Network settings (the central PC at 127.0.0.1;
    /// the instrument takes this machine's other IPv4 address as its own) and CentralPCConfig.
    /// </summary>
    [Collection("UnityIoC.AppContainer")]
    public partial class InstrumentLinkTests : IDisposable
    {
        private const string Loopback = "127.0.0.1";
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
        private readonly IUnityContainer _container;
        private readonly InstrumentControl _instrument;
        private readonly RmConnectorWrapper _instrumentConnector;
        private readonly CntConnectorWrapper _centralConnector;
        private readonly CentralSystemData _central;
        private bool _instrumentStopped;
        private readonly string _centralScanLines;

        public InstrumentLinkTests()
        {
            int hostPort = InstrumentControlTests.FreePort();
            int instrumentPort = InstrumentControlTests.FreePort();
            _container = StartInstrumentAndCentral(hostPort, instrumentPort, out _centralScanLines);
            _instrument = _container.Resolve<InstrumentControl>();
            _central = _container.Resolve<CentralSystemData>();
            var config = _central.CentralPCConfig;
            config.HostIP = Loopback;
            config.HostPort = hostPort;
            config.InstrumentPort = instrumentPort;
            // Longer than the instrument's 10 s ping period, so only an instrument that stops pinging is dropped.
            config.AutoDisconnectTimeoutSec = 12;
            _centralConnector = _container.Resolve<CntConnectorWrapper>();
            _centralConnector.Initializer(config.HostIP, config.HostPort);

            // As the instrument's main window does once it is loaded.
            _instrumentConnector = _container.Resolve<RmConnectorWrapper>();
            _instrumentConnector.Initializer(_instrument.LocalIPAddress);
        }

        /// <summary>
        /// The instrument program (devices simulated, initialized, the central PC looked for at 127.0.0.1 on
        /// <paramref name="hostPort"/>), then the central program's registrations (BranoTro.CntControl CentralControl, BranoTro.CtConnector connector)
        /// in the same process and container. Both programs share this process: from then on the instrument reads its
        /// scan lines from the central program's folders, where they are installed (<paramref name="centralScanLines"/>).
        /// </summary>
        internal static IUnityContainer StartInstrumentAndCentral(int hostPort, int instrumentPort, out string centralScanLines)
        {
            var container = InstrumentControlTests.StartInstrumentApp(config =>
            {
                config.Network.CentralPCIpAddresses = new List<string> { Loopback };
                config.Network.CentralPCPort = hostPort;
                config.Network.InstrumentPort = instrumentPort;
            });
            InstrumentControlTests.Initialize(container.Resolve<InstrumentControl>());

            BranoTroEnvironment.Initialize(BranoTroApplicationType.CentralPC);
            centralScanLines = InstrumentControlTests.InstallScanLines();
            container.RegisterSingleton<CentralSystemData>();
            container.RegisterSingleton<CentralControl>();
            container.RegisterSingleton<BranoTro.CntControl.ExperimentLogController>();
            container.RegisterSingleton<CntConnectorWrapper>();
            return container;
        }

        public void Dispose()
        {
            StopInstrument();
            _centralConnector.CloseAll();
            System.IO.File.Delete(_centralScanLines);
        }

        private void StopInstrument()
        {
            if (!_instrumentStopped)
            {
                _instrumentStopped = true;
                InstrumentControlTests.StopInstrument(_container);
                _instrumentConnector.CloseAll();
            }
        }

        /// <summary>The instrument finds the central PC and pings it; the central side then pairs with it.</summary>
        private SessionInsData PairedSession()
        {
            var session = WaitFor(() => _central.GetInstrumentByIPAddress(_instrument.LocalIPAddress));
            _container.Resolve<CentralControl>().ConnectInstrument(session.InstrumentID);
            return WaitFor(() => session.IsConnected && session.InstrumentPaired ? session : null);
        }

        [Fact]
        public void InstrumentFindsCentralAndPing_CreatesSession()
        {
            var session = WaitFor(() => _central.GetInstrumentByIPAddress(_instrument.LocalIPAddress));

            Assert.Equal(ProductInfo.GetInstrumentProductInfo().InstrumentName, session.InstrumentProductInfo.InstrumentName);
            Assert.False(string.IsNullOrEmpty(_instrument.CentralPCIpAddress));
            Assert.Equal(ConnectionState.Connected, WaitFor(() => _instrument.InstrumentData.ServerConnectionState == ConnectionState.Connected ? (object)ConnectionState.Connected : null));
        }

        [Fact]
        public void ExperimentStartedFromCentral_RunsOnInstrument_StatusReachesCentral_AndCancelStopsIt()
        {
            var session = PairedSession();
            // The instrument's configuration comes back with the pairing.
            Assert.Equal(_instrument.SystemConfig.Network.InstrumentPort, session.InstrumentConfiguration.Network.InstrumentPort);
            var prompt = InstrumentControlTests.Op("insert", ProtocolAdvance.NEXT);
            var protocol = InstrumentControlTests.Protocol(InstrumentControlTests.Step("INSERT", "SCAN", prompt), InstrumentControlTests.Step("SCAN", null, InstrumentControlTests.Op("scan")));
            var start = InstrumentControlTests.Start(protocol);
            var ed = Serialization.FromJson<ExperimentData>(start.CommandParams[ApiConstants.apiKeys[ParamsId.experiment]]);
            ed.InstrumentIPAddress = session.IPAddress;

            _container.Resolve<CentralControl>().StartExperiment(ed);

            // The run starts on the instrument and waits at its manual step; the step reaches the central side.
            var engine = _container.Resolve<ProtocolEngine>();
            Assert.True(SpinWait.SpinUntil(() => engine.ProtocolRunning && engine.ActiveProtocol?.GetActiveProtocolStep()?.GetActiveProtocolOperation()?.NextCommand.Enabled == true, Wait));
            Assert.Equal(ed.ExperimentGuid, _instrument.InstrumentData.ActiveExperiment.ExperimentGuid);
            WaitFor(() => session.ActiveExperiment?.ExperimentGuid == ed.ExperimentGuid
                          && session.ActiveExperiment.Protocol?.GetActiveProtocolStep()?.StepID == "INSERT" ? session : null);

            CancelFromCentral(_container.Resolve<CentralControl>(), session);

            Assert.True(SpinWait.SpinUntil(() => !engine.ProtocolRunning, Wait), "the run did not stop");
            Assert.Equal(ProtocolState.CANCELLED, engine.ActiveProtocol.State);
            WaitFor(() => session.ActiveExperiment?.Protocol?.State == ProtocolState.CANCELLED ? session : null);
        }

        [Fact]
        public void StoppedInstrument_IsDroppedAfterMissedPings()
        {
            // This session's own state: the disconnection event also carries the drops of earlier tests' central sides.
            var session = PairedSession();
            Assert.True(session.IsConnected);

            StopInstrument();

            Assert.True(SpinWait.SpinUntil(() => !session.IsConnected, TimeSpan.FromSeconds(30)), "the central side kept the stopped instrument");
        }

        /// <summary>Cancels the session's active run as the central run view (RunViewModel.OnCancelCommand) sends it.</summary>
        internal static void CancelFromCentral(CentralControl centralControl, SessionInsData session)
        {
            var cancel = new CommandMessage(CommandType.CANCEL_RUN);
            cancel.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CURRENT_PROTOCOL_GUID], session.ActiveProtocol.GUID.ToString());
            cancel.TargetIPAddress = session.IPAddress;
            centralControl.SendToInstrument(cancel);
        }

        internal static T WaitFor<T>(Func<T> probe) where T : class
        {
            var end = DateTime.UtcNow + Wait;
            while (DateTime.UtcNow < end)
            {
                var value = probe();
                if (value != null)
                {
                    return value;
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException("Condition not reached in time.");
        }
    }
}
