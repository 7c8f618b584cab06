/*
 * Runs the central side of the instrument link over net.tcp on loopback and drives it from a fake
 * instrument. Each test's constructor builds a fresh Unity container of central singletons,
 * publishes it as UnityIoC.AppContainer, rewrites CentralPCConfig to loopback and free ports,
 * opens the fake instrument's service, and only then starts the central host. Tests send commands
 * from FakeInstrument.Send into the central contract and read what the central sends back from
 * FakeInstrument's queue, or watch CentralSystemData and Prism events. WaitFor polls, because
 * sessions, replies and events arrive on other threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using BranoTro.CntControl;
using BranoTro.Common;
using BranoTro.Common.OS;
using BranoTro.CtConnector;
using BranoTro.DataModel;
using BranoTro.DataModel.Event;
using BranoTro.Experiment;
using BranoTro.MessagingInterfaces;
using BrineTo.DataModel;
using Prism.Events;
using Unity;
using Xunit;

namespace BranoTro.Tests
{
    /// <summary>
    /// The central side of the central-instrument link on loopback: CentralControl with the CntConnectorWrapper
    /// singleton hosting net.tcp on 127.0.0.1 (ports from CentralPCConfig), against a stand-in instrument that serves
    /// the instrument-side contract (IFromCentralToInstrument) and calls the central contract as an instrument does.
    /// </summary>
    [Collection("UnityIoC.AppContainer")]
    public class CentralLinkTests : IDisposable
    {
        private const string Loopback = "127.0.0.1";
        private readonly IUnityContainer _container;
        private readonly CntConnectorWrapper _connector;
        private readonly FakeInstrument _instrument;
        private readonly int _hostPort;

        public CentralLinkTests()
        {
            // The container is also stored in the static UnityIoC.AppContainer, so each test
            // replaces the one that central code resolves from.
            BranoTroEnvironment.Initialize(BranoTroApplicationType.CentralPC);
            _container = new UnityContainer();
            _container.RegisterSingleton<IEventAggregator, EventAggregator>();
            _container.RegisterSingleton<CentralSystemData>();
            _container.RegisterSingleton<CentralControl>();
            _container.RegisterSingleton<ExperimentLogController>();
            _container.RegisterSingleton<CntConnectorWrapper>();
            UnityIoC.AppContainer = _container;

            // The config must be edited before Initializer below, because the host binds to HostIP
            // and HostPort as they are at that call.
            var config = _container.Resolve<CentralSystemData>().CentralPCConfig;
            _hostPort = FreePort();
            config.HostIP = Loopback;
            config.HostPort = _hostPort;
            config.InstrumentPort = FreePort();
            // Two seconds is the window PairedInstrument_IsDisconnectedAfterMissedPings relies on:
            // its one-second pings stay inside it, and its final silence exceeds it.
            config.AutoDisconnectTimeoutSec = 2;

            // The fake instrument's service opens first, so anything the central sends once the
            // host is up has a listener.
            _instrument = new FakeInstrument(config.InstrumentPort, _hostPort);
            _connector = _container.Resolve<CntConnectorWrapper>();
            _connector.Initializer(config.HostIP, config.HostPort);
        }

        public void Dispose()
        {
            // The central host closes before the fake instrument's host, which is the reverse of
            // the order they were opened in.
            _connector.CloseAll();
            _instrument.Dispose();
        }

        [Fact]
        public void Ping_CreatesSessionAndIsAcknowledged()
        {
            var ping = _instrument.Ping(InstrumentState.Idle);

            Assert.True(ping);
            // The session is keyed by the sender's IP, which Send sets to loopback; its product
            // name is read from the ping's product parameter.
            var session = WaitFor(() => _container.Resolve<CentralSystemData>().GetInstrumentByIPAddress(Loopback));
            Assert.Equal("Bench instrument", session.InstrumentProductInfo.InstrumentName);
            // The acknowledgement comes back through the instrument-side contract, so RunAction
            // has queued it.
            var ack = _instrument.WaitForCommand(CommandType.PING_ACK);
            Assert.Equal(StatusCode.OK, ack.CommandStatusCode);
        }

        [Fact]
        public void StartExperiment_ReachesInstrumentAndStartReplyBecomesActiveExperiment()
        {
            _instrument.Ping(InstrumentState.Idle);
            var session = WaitFor(() => _container.Resolve<CentralSystemData>().GetInstrumentByIPAddress(Loopback));
            var ed = new ExperimentData { ExperimentName = "Loopback run", InstrumentIPAddress = Loopback };

            _container.Resolve<CentralControl>().StartExperiment(ed);

            // WaitForCommand discards every command it takes before a match, so the waits must
            // follow the order the central sends in: SYNC_TIME, then EXPERIMENT_CREATE.
            var sync = _instrument.WaitForCommand(CommandType.SYS_SYNC_TIME);
            Assert.True(sync.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM_DATE]));
            var create = _instrument.WaitForCommand(CommandType.SYS_EXPERIMENT_CREATE);
            var sent = Serialization.FromJson<ExperimentData>(create.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_EXPERIMENT]]);
            Assert.Equal(ed.ExperimentGuid, sent.ExperimentGuid);
            Assert.Equal("Loopback run", sent.ExperimentName);

            // The instrument answers that the run started, with its own copy of the experiment.
            sent.Notes = "started on instrument";
            var started = new CommandMessage(CommandType.SYS_EXPERIMENT_START_COMPLETE, StatusCode.OK);
            started.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_EXPERIMENT]] = Serialization.ToJson(sent);
            Assert.True(_instrument.Send(started));
            WaitFor(() => session.ActiveExperiment?.Notes == "started on instrument" ? session : null);
            Assert.Equal(ed.ExperimentGuid, session.ActiveExperiment.ExperimentGuid);
        }

        [Fact]
        public void UnpairInstrument_DropsTheSession()
        {
            var removed = new ManualResetEventSlim(false);
            _container.Resolve<IEventAggregator>().GetEvent<RemoveInstrumentEvent>().Subscribe(id => removed.Set());
            _instrument.Ping(InstrumentState.Idle);
            var data = _container.Resolve<CentralSystemData>();
            var session = WaitFor(() => data.GetInstrumentByIPAddress(Loopback));

            _container.Resolve<CentralControl>().UnpairInstrument(session.InstrumentID);

            // Checked without waiting, so the session is already gone when UnpairInstrument
            // returns; only the event may come later.
            Assert.Null(data.GetInstrumentByIPAddress(Loopback));
            Assert.True(removed.Wait(TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public void PairedInstrument_IsDisconnectedAfterMissedPings()
        {
            var disconnected = new ManualResetEventSlim(false);
            _instrument.Ping(InstrumentState.Idle);
            var session = WaitFor(() => _container.Resolve<CentralSystemData>().GetInstrumentByIPAddress(Loopback));
            // Only this instrument's disconnection counts: instruments of earlier tests may still be timing out.
            _container.Resolve<IEventAggregator>().GetEvent<InstrumentDisconnectedEvent>().Subscribe(id => { if (id == session.InstrumentID) disconnected.Set(); });

            var initReturn = new CommandMessage(CommandType.INS_INIT_RETURN, StatusCode.OK);
            // The state is sent here as the enum name, whereas Ping sends the numeric value.
            initReturn.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_STATE_MESSAGE]] = InstrumentState.Idle.ToString();
            Assert.True(_instrument.Send(initReturn));
            WaitFor(() => session.IsConnected && session.InstrumentPaired ? session : null);

            // Pings inside the timeout keep the connection; then the instrument goes quiet.
            for (int i = 0; i < 3; i++)
            {
                Thread.Sleep(1000);
                _instrument.Ping(InstrumentState.Idle);
            }
            Assert.True(session.IsConnected);
            Assert.False(disconnected.IsSet);

            Assert.True(disconnected.Wait(TimeSpan.FromSeconds(10)));
            Assert.False(session.IsConnected);
        }

        [Fact]
        public void CameraOpenReply_PublishesItsResult()
        {
            var results = new BlockingCollection<object>();
            _container.Resolve<IEventAggregator>().GetEvent<CameraInitReturnEvent>().Subscribe(r => results.Add(r));
            // The calibration application runs the central side in calibration mode, which handles camera replies.
            _container.Resolve<CentralControl>().CalibrationSoftwareMode = true;
            _instrument.Ping(InstrumentState.Idle);
            WaitFor(() => _container.Resolve<CentralSystemData>().GetInstrumentByIPAddress(Loopback));

            Assert.True(_instrument.Send(new CommandMessage(CommandType.DEV_CAMERA_OPEN, StatusCode.OK)));
            Assert.True(results.TryTake(out var opened, TimeSpan.FromSeconds(10)));
            // The event payload is boxed, so true is compared as an object; a failed open would
            // give a different value.
            Assert.Equal(true, opened);
        }

        [Fact]
        public void DisconnectTimer_DoesNotFireAfterReconnectOrDisconnect()
        {
            int fired = 0;
            var reconnected = new SessionInsData();
            // Reconnecting with three seconds must cancel the one-second timer; at 1.8 s the old
            // timer would already have fired, while the new one has not.
            reconnected.ConnectInstrument(_ => Interlocked.Increment(ref fired), 1);
            reconnected.ConnectInstrument(_ => Interlocked.Increment(ref fired), 3);
            var disconnected = new SessionInsData();
            disconnected.ConnectInstrument(_ => Interlocked.Increment(ref fired), 1);
            // Disconnecting must stop the one-second timer from firing too, so both sessions
            // together must leave the counter at zero.
            disconnected.DisconnectInstrument();

            // Interlocked is used above because timer callbacks run on other threads.
            Thread.Sleep(1800);
            Assert.Equal(0, fired);
        }

        /// <summary>
        /// Polls every 50 ms and returns the first non-null probe result; conditions are written as
        /// "cond ? value : null". With the default 10000 ms, a probe that stays null throws
        /// TimeoutException after about ten seconds.
        /// </summary>
        private static T WaitFor<T>(Func<T> probe, int timeoutMs = 10000) where T : class
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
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

        private static int FreePort()
        {
            // Port 0 lets the OS pick a free loopback port; the listener is stopped at once so
            // that the port can be bound again.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Stand-in for the instrument's end of the link: serves CentralToInstrument on its port and records what the
        /// central side sends; calls InstrumentToCentral on the central host port.
        /// </summary>
        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
        private sealed class FakeInstrument : IFromCentralToInstrument, IDisposable
        {
            /// <summary>
            /// Passing this instance to ServiceHost requires InstanceContextMode.Single;
            /// ConcurrencyMode.Multiple lets central calls overlap, which the thread-safe queue
            /// tolerates.
            /// </summary>
            private readonly ServiceHost _host;
            private readonly string _centralEndpoint;
            private readonly BlockingCollection<CommandMessage> _received = new BlockingCollection<CommandMessage>();

            public FakeInstrument(int instrumentPort, int centralPort)
            {
                _host = new ServiceHost(this, new Uri("net.tcp://" + Loopback + ":" + instrumentPort));
                _host.AddServiceEndpoint(typeof(IFromCentralToInstrument), Binding(), "CentralToInstrument");
                _host.Open();
                _centralEndpoint = "net.tcp://" + Loopback + ":" + centralPort + "/InstrumentToCentral";
            }

            public bool RunAction(CommandType cmdID, byte[] payloadData)
            {
                // The command is rebuilt from its serialized payload alone; cmdID is not used, and
                // every call reports success.
                _received.Add(new CommandMessage(payloadData));
                return true;
            }

            public CommandMessage WaitForCommand(CommandType type)
            {
                var end = DateTime.UtcNow.AddSeconds(10);
                // The remaining time is recomputed on each take and clamped at zero, so the whole
                // wait is bounded at ten seconds and not ten seconds per command.
                while (_received.TryTake(out var cmd, end - DateTime.UtcNow > TimeSpan.Zero ? end - DateTime.UtcNow : TimeSpan.Zero))
                {
                    // Commands of other types are taken and dropped, not returned to the queue.
                    if (cmd.CommandID == (int)type)
                    {
                        return cmd;
                    }
                }
                throw new TimeoutException(type + " not received.");
            }

            public bool Ping(InstrumentState state)
            {
                var ping = new CommandMessage(CommandType.PING);
                ping.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_PRODUCT_MESSAGE]] = Serialization.ToJson(new ProductInfo { InstrumentName = "Bench instrument" });
                // The state goes as its short value in text, for example Idle's numeric value and
                // not its name.
                ping.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_STATE_MESSAGE]] = ((short)state).ToString();
                return Send(ping);
            }

            /// <summary>Sends as the instrument's connector does, retrying while the central host is still opening.</summary>
            public bool Send(CommandMessage cmd)
            {
                // The central keys sessions by this source address.
                cmd.SourceIPAddress = Loopback;
                // For up to 15 seconds, communication and socket failures are retried every 200
                // ms; after that, or on any other exception, the error propagates to the test.
                var end = DateTime.UtcNow.AddSeconds(15);
                while (true)
                {
                    try
                    {
                        // A new factory and channel are created for each send, so a channel
                        // faulted by an earlier failed attempt is never reused.
                        using (var factory = new ChannelFactory<IFromInstrumentToCentral>(Binding(), new EndpointAddress(_centralEndpoint)))
                        {
                            var proxy = factory.CreateChannel();
                            bool result = proxy.CallbackToCentralPC((CommandType)cmd.CommandID, cmd.GetSerializeBytes());
                            ((ICommunicationObject)proxy).Close();
                            return result;
                        }
                    }
                    catch (Exception ex) when ((ex is CommunicationException || ex is SocketException) && DateTime.UtcNow < end)
                    {
                        Thread.Sleep(200);
                    }
                }
            }

            private static NetTcpBinding Binding()
            {
                var binding = new NetTcpBinding();
                // Both ends must use matching bindings; no security and the maximum message size
                // let large serialized experiments pass.
                binding.Security.Mode = SecurityMode.None;
                binding.MaxReceivedMessageSize = int.MaxValue;
                binding.TransferMode = TransferMode.Streamed; // as BranoTro.RmConnector/BranoTro.CtConnector bind the link
                return binding;
            }

            public void Dispose()
            {
                // Close throws on a faulted host, and Abort then tears it down without closing it
                // gracefully.
                try { _host.Close(); } catch { _host.Abort(); }
            }
        }
    }
}
