using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BranoTro.CntControl;
using BranoTro.Common;
using BranoTro.Common.OS;
using CommonModel = BranoTro.Common.DataModel;
using BranoTro.CtConnector;
using BranoTro.DataModel;
using BranoTro.DataModel.Event;
using BranoTro.MessagingInterfaces;
using BrineTo.DataModel;
using Prism.Events;
using Prism.Services.Dialogs;
using SolmetoCal.Controls;
using SolmetoCal.DataModel;
using SolmetoCal.DataModel.Limits;
using SolmetoCal.DataModel.Results;
using SolmetoCal.UI.ViewModels;
using Unity;
using Xunit;

namespace BranoTro.Tests
{
    /// <summary>
    /// SolmetoCal's commissioning procedures from the command that starts them to the judged, stored result, one per
    /// family, against the simulated instrument (BranoTro.InsControl) on loopback. The procedure view models (SolmetoCal.UI ViewModels/Calibration,
    /// SensorsViewModel, ...) all derive from BaseCalibrationViewModel, whose live image field is a PresentationCore
    /// BitmapImage, so Mono cannot load them: each test drives the next level down as those view models do: CalManager
    /// and CentralControl's calibration branch send the start command, the branch's return event carries the
    /// instrument's answer, and the procedure's SolmetoCal.DataModel result is judged against SolmetoCal.DataModel's limits and stored in the results
    /// repository, then read back.
    /// </summary>
    [Collection("CalibrationData")]
    public partial class SolmetoCalProcedureTests : IDisposable
    {
        private const string Loopback = "127.0.0.1";
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
        private readonly CalibrationDataTests.CalibrationData _data;
        private Bench _bench;

        public SolmetoCalProcedureTests(CalibrationDataTests.CalibrationData data)
        {
            _data = data;
            UnityIoC.AppContainer = data.Container;
        }

        /// <summary>
        /// Each test starts and stops its own bench on its own thread, as SolmetoCalTests does.
        /// </summary>
        private void StartBench()
        {
            _bench = new Bench();
            _bench.Start(_data);
        }

        public void Dispose()
        {
            UnityIoC.AppContainer = _data.Container;
        }

        /// <summary>
        /// The calibration PC (SolmetoCal's App registrations) connected to one simulated instrument.
        /// </summary>
        public sealed class Bench : IDisposable
        {
            private AppDomain _domain;
            private SolmetoCalTests.SimulatedInstrumentHost _instrument;
            private CntConnectorWrapper _connector;
            public IUnityContainer Container { get; private set; }
            public SessionInsData Session { get; private set; }
            public CalManager CalManager { get; private set; }
            public IEventAggregator Events => Container.Resolve<IEventAggregator>();
            public ISolmetoCalResults Results => Container.Resolve<ISolmetoCalResults>();
            public CentralControl Central => Container.Resolve<CentralControl>();
            /// <summary>The last message either way and the instrument's own state, for a reply that never came.</summary>
            public string Describe() => "last " + Session?.StatusText + "instrument: " + _instrument.Describe();

            public void Start(CalibrationDataTests.CalibrationData data)
            {
                if (Container != null) return;
                _domain = AppDomain.CreateDomain("SimulatedInstrumentProcedures", null, new AppDomainSetup
                {
                    ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                    ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile,
                });
                _instrument = (SolmetoCalTests.SimulatedInstrumentHost)_domain.CreateInstanceAndUnwrap(
                    typeof(SolmetoCalTests.SimulatedInstrumentHost).Assembly.FullName, typeof(SolmetoCalTests.SimulatedInstrumentHost).FullName);

                var container = data.Container.CreateChildContainer();
                container.RegisterSingleton<CentralControl>();
                container.RegisterSingleton<CntConnectorWrapper>();
                container.RegisterInstance<IDialogService>(new NoDialogs());
                Container = container;
                UnityIoC.AppContainer = container;
                container.Resolve<CentralControl>().CalibrationSoftwareMode = true;
                BranoTroEnvironment.Initialize(BranoTroApplicationType.Calibration);
                var config = container.Resolve<CentralSystemData>().CentralPCConfig;
                config.HostIP = Loopback;
                config.HostPort = FreePort();
                config.InstrumentPort = FreePort();
                _connector = container.Resolve<CntConnectorWrapper>();
                _connector.Initializer(config.HostIP, config.HostPort);

                // Sessions left by an earlier simulated instrument in this process (same address and ID) are gone.
                Central.SystemData.ListInsData.Clear();
                var started = _instrument.Start(config.InstrumentPort, config.HostPort);
                Assert.Null(started);
                SessionInsData session = null;
                Assert.True(SpinWait.SpinUntil(() => (session = Central.SystemData.ListInsData.FirstOrDefault()) != null, Wait),
                    "the simulated instrument never pinged the calibration PC");
                var connection = new ConnectionViewModel(null, null, session.InstrumentID);
                Assert.True(SpinWait.SpinUntil(() => connection.ConnectInstrumentCommand.CanExecute(), Wait), "Connect not offered");
                connection.ConnectInstrumentCommand.Execute();
                Assert.True(SpinWait.SpinUntil(() => session.IsConnected, Wait), "not connected");
                Central.UpdateActiveInstrument(session.InstrumentID);
                Session = session;
                // As the App registers it: one CalManager, built once the active instrument is known.
                container.RegisterSingleton<CalManager>();
                CalManager = container.Resolve<CalManager>();
            }

            public void Dispose()
            {
                try { _connector?.CloseAll(); } catch (Exception) { }
                if (Session != null) Central.SystemData.ListInsData.Remove(Session);
                // SimulatedInstrumentHost.Stop crashes Mono here once calibration commands have run; unloading the
                // domain stops the instrument instead.
                // Under Mono an unload can wait forever on an instrument thread it cannot abort, so it is given a
                // bounded time; a domain left behind only keeps its own ports.
                if (_domain != null)
                {
                    var domain = _domain;
                    var unload = new Thread(() => { try { AppDomain.Unload(domain); } catch (Exception) { } }) { IsBackground = true };
                    unload.Start();
                    unload.Join(TimeSpan.FromSeconds(30));
                }
            }
        }

        /// <summary>No operator here: every dialog is answered OK.</summary>
        private sealed class NoDialogs : IDialogService
        {
            public void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback) =>
                ShowDialog(name, parameters, callback);

            public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback) =>
                callback?.Invoke(new DialogResult(ButtonResult.OK, new DialogParameters { { "Username", "tester" }, { "Notes", "" } }));
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Subscribes to a return event, runs the start action and waits for the first answer.</summary>
        private T SendAndAwait<TEvent, T>(Action start, Func<T, bool> accept = null, TimeSpan? wait = null) where TEvent : PubSubEvent<T>, new()
        {
            var answer = new List<T>();
            var gate = new ManualResetEventSlim();
            Action<T> handler = v =>
            {
                if (accept != null && !accept(v)) return;
                lock (answer) { if (answer.Count == 0) { answer.Add(v); gate.Set(); } }
            };
            var token = _bench.Events.GetEvent<TEvent>().Subscribe(handler);
            try
            {
                start();
                if (!gate.Wait(wait ?? Wait))
                    Assert.Fail(typeof(TEvent).Name + " never came: " + _bench.Session.CalibrationText + _bench.Session.SensorsText + _bench.Session.ImageStatusText + _bench.Describe());
                return answer[0];
            }
            finally
            {
                _bench.Events.GetEvent<TEvent>().Unsubscribe(token);
                // The aggregator holds its subscribers weakly, as Prism's does.
                GC.KeepAlive(handler);
            }
        }

        private CommandMessage ToInstrument(CommandType type)
        {
            return new CommandMessage(type) { TargetIPAddress = _bench.Session.IPAddress };
        }

        /// <summary>The temperature screens' RUN_TEMPERATURE_CONTROL_PROTOCOL: an inline protocol (its JSON) run step-wise.</summary>
        private void SendInlineTemperatureProtocol(string protocolJson)
        {
            var msg = ToInstrument(CommandType.RUN_TEMPERATURE_CONTROL_PROTOCOL);
            msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.TemperatureProtocolTypeApiKey], CommonModel.TemperatureProtocolType.INLINE.ToString());
            msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.TemperatureProtocolRunStepWiseApiKey], "True");
            msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.TemperatureProtocolStringApiKey], protocolJson);
            _bench.Central.SendToInstrument(msg);
        }

        /// <summary>
        /// Init through CalManager, as each calibration screen's init does; the instrument answers for the type. The
        /// instrument may still be busy with the initialisation its connection started, so the wait is long.
        /// </summary>
        private void InitCalSystem(CalibrateType type)
        {
            var init = SendAndAwait<CalSystemInitReturnEvent, (bool success, CalibrateType calType, ScanPoint4D pos)>(
                () => _bench.CalManager.OnInitCalSystem(type), r => r.calType == type, TimeSpan.FromSeconds(90));
            Assert.True(init.success, "init " + type + ": " + _bench.Session.CalibrationText);
        }

        private string SN => _bench.Session.InstrumentProductInfo?.InstrumentSN;

        /// <summary>Stores the result as the screens do and reads the latest of its type back.</summary>
        private ISolmetoCalResult StoreAndReadBack(ISolmetoCalResult result)
        {
            _bench.Results.AddOrUpdate(result, null).Wait();
            var stored = _bench.Results.GetResultsMostRecent(result.InstrumentSerialNumber, result.TestType).Result;
            Assert.NotNull(stored);
            Assert.Equal(result.Id, stored.Id);
            return stored;
        }

        [Fact]
        public void Sensors_ClampState_IsReadJudgedAndStored()
        {
            StartBench();
            try
            {
                // SensorsViewModel's clamp test reads the clamp's state (IsClamped) after each move; the test passes
                // when every read answers.
                var clamp = SendAndAwait<IsClampedReturnEvent, (bool success, bool state)>(
                    () => _bench.Central.SendToInstrument(ToInstrument(CommandType.IsClamped)));
                Assert.True(clamp.success, _bench.Session.SensorsText);

                var stored = StoreAndReadBack(new ClampTestResult(SN, _bench.Session.InstrumentProductInfo.InstrumentName,
                    _bench.Session.InstrumentConfiguration?.MgCore?.InstalledSerialNumber, _bench.Session.InstrumentProductInfo.SoftwareVersion,
                    "tester", "", clamp.success));
                Assert.Equal(EvalResult.Pass, stored.Evaluate());
            }
            finally
            {
                _bench.Dispose();
            }
        }

        [Fact]
        public void CoreFiducials_AutoDetection_IsJudgedAndStored()
        {
            StartBench();
            try
            {
                // CoreCalibrationViewModel: init through CalManager, then AutoFidDetect for the core.
                InitCalSystem(CalibrateType.MagneticCore);
                var found = SendAndAwait<DetectedFiducialListReturnEvent, (bool success, List<DetectedFiducial> fiducials, CalibrateType calType)>(() =>
                {
                    var msg = ToInstrument(CommandType.AutoFidDetect);
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CalibrateType], CalibrateType.MagneticCore.ToString());
                    _bench.Central.SendToInstrument(msg);
                });
                // The simulated core yields no fiducial, so the instrument answers with a failure, typed Core
                // (the screen drops answers of another calibration type).
                Assert.False(found.success);
                Assert.Equal(CalibrateType.MagneticCore, found.calType);

                // The screen's rule: no list, or a fiducial without a detected position, is a failed detection,
                // stored without data.
                bool detected = found.fiducials != null && found.fiducials.All(f => f.DetectedPosition != null);
                Assert.False(detected, "the simulated core's fiducials carry no detected list in this build");
                var stored = StoreAndReadBack(new CoreCalibrationFiducialsResults(SN, _bench.Session.InstrumentProductInfo.InstrumentName,
                    _bench.Session.InstrumentConfiguration?.MgCore?.InstalledSerialNumber, _bench.Session.InstrumentProductInfo.SoftwareVersion,
                    "tester", ""));
                Assert.Equal(EvalResult.Fail, stored.Evaluate());
            }
            finally
            {
                _bench.Dispose();
            }
        }

        [Fact]
        public void PressureLoss_PumpRun_IsJudgedAndStored()
        {
            StartBench();
            try
            {
                // PressureSensorsViewModel: zero the (simulated) hub, send FunctionalTest with the pump's run
                // parameters, record the sensors every refresh until the instrument reports the run complete.
                int volume = 1, speed = 60, testTime = 2, rampDownTime = 10, settleTime = 0;
                var hub = new SolmetoCal.UI.Hardware.SimulatedPressureSensorsHub();
                Assert.True(hub.Initialize() && hub.GetOffsetValues());
                var pressures = new Dictionary<int, List<double>>();
                var recording = new CancellationTokenSource();
                var recorder = System.Threading.Tasks.Task.Run(() =>
                {
                    while (!recording.IsCancellationRequested)
                    {
                        lock (pressures)
                            for (int i = 1; i <= 8; i++)
                            {
                                if (!pressures.ContainsKey(i)) pressures[i] = new List<double>();
                                pressures[i].Add(hub.GetSensorValue(i));
                            }
                        Thread.Sleep(Constants.PressureSensorRefreshInMs);
                    }
                });
                bool started = false;
                var startToken = _bench.Events.GetEvent<TestStartReturnEvent>().Subscribe(v => started = (bool)v);
                var done = SendAndAwait<TestCompletedReturnEvent, (bool success, FunctionalTestType type)>(() =>
                {
                    var msg = ToInstrument(CommandType.FunctionalTest);
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.FunctionTestType], FunctionalTestType.PressureLossTest.ToString());
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.Volume], volume.ToString());
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.TestTime], testTime.ToString());
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.Speed], speed.ToString());
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.RampDownTimeLimit], rampDownTime.ToString());
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.SettlingTime], settleTime.ToString());
                    _bench.Central.SendToInstrument(msg);
                }, r => r.type == FunctionalTestType.PressureLossTest, TimeSpan.FromSeconds(40));
                recording.Cancel();
                recorder.Wait();
                _bench.Events.GetEvent<TestStartReturnEvent>().Unsubscribe(startToken);
                Assert.True(started, _bench.Session.ImageStatusText);
                Assert.True(done.success, _bench.Session.ImageStatusText);

                // The pump ran for its hold, ramp and ramp-down times, so the recording covers every window the
                // limits judge; the simulated sensors never see the pump's pressure, so the run is a failed one.
                var stored = StoreAndReadBack(new PressureLossTestResults(SN, _bench.Session.InstrumentProductInfo.InstrumentName,
                    _bench.Session.InstrumentConfiguration?.MgCore?.InstalledSerialNumber, _bench.Session.InstrumentProductInfo.SoftwareVersion,
                    "tester", "", new Dictionary<int, double>(hub.OffsetValues), pressures,
                    new BranoTro.Common.DataModel.PumpRunParameters(volume, speed, settleTime)));
                Assert.Equal(EvalResult.Fail, stored.Evaluate());
            }
            finally
            {
                _bench.Dispose();
            }
        }

        [Fact]
        public void Sensors_LcdResponsiveness_IsAnsweredJudgedAndStored()
        {
            StartBench();
            try
            {
                // SensorsViewModel's LCD test: LCDTestResponsiveness; the instrument waits 30 s for the front panel's
                // button. No one presses it here, so the answer is "not responsive" and the test is stored as failed.
                var lcd = SendAndAwait<LCDTestResponsivenessReturnEvent, (bool success, bool resp)>(
                    () => _bench.Central.SendToInstrument(ToInstrument(CommandType.LCDTestResponsiveness)), null, TimeSpan.FromSeconds(45));
                Assert.False(lcd.resp, _bench.Session.LCDText);

                var stored = StoreAndReadBack(new LCDResponsivenessTestResult(SN, _bench.Session.InstrumentProductInfo.InstrumentName,
                    _bench.Session.InstrumentConfiguration?.MgCore?.InstalledSerialNumber, _bench.Session.InstrumentProductInfo.SoftwareVersion,
                    "tester", "", lcd.resp));
                Assert.Equal(EvalResult.Fail, stored.Evaluate());
            }
            finally
            {
                _bench.Dispose();
            }
        }

        [Fact]
        public void TcmControl_ProtocolRun_IsJudgedAndStored()
        {
            StartBench();
            try
            {
                // TCMIntegrationTestViewModel's control test: RUN_TEMPERATURE_CONTROL_PROTOCOL with an inline protocol run
                // step-wise; the instrument's end-of-protocol reply carries the executed protocol, which is judged.
                var step = new CommonModel.ThermalStep("Heat to 37", BrineTo.DataModel.ThermalControlID.Main, new[] { 1, 2 }, new[] { 37.0, 37.0 },
                    new[] { new BranoTro.Common.Range(36.5, 37.5), new BranoTro.Common.Range(36.5, 37.5) },
                    new[] { new BranoTro.Common.Range(36.0, 38.0), new BranoTro.Common.Range(36.0, 38.0) },
                    CommonModel.FanOnWhen.NoChange, 0, 30, 0, null, true, true);
                var protocol = new CommonModel.TemperatureControlProtocol("TCM control", 1, new List<CommonModel.ThermalStep> { step });
                var done = SendAndAwait<TecRunProtocolCompletionReturnEvent, (bool completed, CommonModel.ExecutedTemperatureControlProtocol executed)>(() =>
                {
                    SendInlineTemperatureProtocol(Serialization.ToJson(protocol));
                }, null, TimeSpan.FromSeconds(45));
                Assert.True(done.completed, _bench.Session.TemperatureText);
                Assert.NotNull(done.executed);

                var stored = StoreAndReadBack(new TCMControlTestResults(SN, _bench.Session.InstrumentProductInfo.InstrumentName,
                    _bench.Session.InstrumentConfiguration?.MgCore?.InstalledSerialNumber, _bench.Session.InstrumentProductInfo.SoftwareVersion,
                    "tester", "", done.executed));
                Assert.Equal(EvalResult.Pass, stored.Evaluate());
            }
            finally
            {
                _bench.Dispose();
            }
        }
    }
}
