using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BranoTro.CntControl;
using BranoTro.Common;
using BranoTro.Common.Extensions;
using BranoTro.Common.OS;
using BranoTro.CtConnector;
using BranoTro.DataModel;
using BranoTro.MessagingInterfaces;
using BrineTo.DataModel;
using SolmetoCal.DataModel;
using SolmetoCal.DataModel.Devices;
using SolmetoCal.DataModel.Limits;
using SolmetoCal.DataModel.Reporting;
using SolmetoCal.DataModel.Results;
using SolmetoCal.UI.Helpers;
using SolmetoCal.UI.ViewModels;
using SolmetoCal.UI.ViewModels.Reporting;
using Prism.Services.Dialogs;
using Unity;
using Xunit;

namespace BranoTro.Tests
{
    /// <summary>
    /// SolmetoCal's screens below their views (SolmetoCal.UI): an instrument's checklist built from its stored results, the
    /// checklist's routes to the test screens, the devices records edited and signed, a custom report template built
    /// and run to PDF, and the connection and light source screens driving the simulated instrument (BranoTro.InsControl) over the
    /// loopback link. Shares the calibration data fixture (settings file and history folder in a temp folder), whose
    /// collection runs alone because of the process-wide statics.
    /// </summary>
    [Collection("CalibrationData")]
    public class SolmetoCalTests
    {
        private const string Loopback = "127.0.0.1";
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
        private readonly CalibrationDataTests.CalibrationData _data;

        public SolmetoCalTests(CalibrationDataTests.CalibrationData data)
        {
            _data = data;
            UnityIoC.AppContainer = data.Container;
        }

        /// <summary>The fixture's data services plus the central side that SolmetoCal's App registers.</summary>
        private IUnityContainer AppContainer()
        {
            var container = _data.Container.CreateChildContainer();
            container.RegisterSingleton<CentralControl>();
            container.RegisterSingleton<CntConnectorWrapper>();
            UnityIoC.AppContainer = container;
            container.Resolve<CentralControl>().CalibrationSoftwareMode = true;
            return container;
        }

        private static OpticalCalibration2Results BottomCalibration(string sn)
        {
            return new OpticalCalibration2Results(sn, "Bench", "", "1.0", "tester", "",
                new BottomCalibrationResultsData(DateTimeOffset.Now, new Point2D(1, 2), 10, 3));
        }

        [Fact]
        public async Task InstrumentChecklist_ListsEachInstrumentTestOnce_WithItsLatestResultAndScreen()
        {
            var container = AppContainer();
            var results = container.Resolve<ISolmetoCalResults>();
            await results.AddOrUpdate(new LedStatusTestResults("CK1", "Bench", "", "1.0", "tester", "", false));
            Thread.Sleep(20);
            await results.AddOrUpdate(new LedStatusTestResults("CK1", "Bench", "", "1.0", "tester", "", true));
            await results.AddOrUpdate(BottomCalibration("CK1"));

            var checklist = new InstrumentChecklistViewModel(null, results, container.Resolve<ISolmetoCalLimits>(), results,
                container.Resolve<IReportRunner>());
            checklist.SerialNumber = "CK1";
            Assert.True(SpinWait.SpinUntil(() => checklist.Datatable?.Count > 0, Wait));

            var rows = checklist.Datatable.ToList();
            var expected = Enum.GetValues(typeof(SolmetoCalTestType)).Cast<SolmetoCalTestType>().Distinct()
                .Where(t => t.GetIsInstrumentReportableTest()).ToList();
            // One row per test type, even where the enum has several names for one value.
            Assert.Equal(expected.Count, rows.Count);
            Assert.Equal(rows.Count, rows.Select(r => r.TestType).Distinct().Count());

            var led = rows.Single(r => r.TestType == SolmetoCalTestType.LedStatus);
            Assert.True(led.IsCompleted);
            Assert.Equal("1 / 2", led.TestNumbersStr);
            Assert.Equal("SensorsView", led.Route);

            var bottom = rows.Single(r => r.TestType == SolmetoCalTestType.OpticalCalibration2);
            Assert.Equal("1 / 1", bottom.TestNumbersStr);
            Assert.Equal("BottomOpticalCalibrationView", bottom.Route);

            var untested = rows.Single(r => r.TestType == SolmetoCalTestType.OpticsAlignment);
            Assert.False(untested.IsCompleted);
            Assert.Equal("N/A", untested.TestNumbersStr);
        }

        [Fact]
        public void ProcessRoutes_SendEachTestToTheScreenThatRunsIt()
        {
            Assert.Equal("OpticalCalibrationView", ProcessRoutes.GetProcessRoute(SolmetoCalTestType.OpticalCalibration1));
            Assert.Equal("BottomOpticalCalibrationView", ProcessRoutes.GetProcessRoute(SolmetoCalTestType.OpticalCalibration2));
            Assert.Equal("CoreCalibrationView", ProcessRoutes.GetProcessRoute(SolmetoCalTestType.ChannelScanlines));
            Assert.Equal("TCMIntegrationTestView", ProcessRoutes.GetProcessRoute(SolmetoCalTestType.TCMPerformanceTest));
            Assert.Null(ProcessRoutes.GetProcessRoute(SolmetoCalTestType.Unknown));
            // Every test that appears on a checklist leads somewhere.
            foreach (var type in Enum.GetValues(typeof(SolmetoCalTestType)).Cast<SolmetoCalTestType>()
                .Where(t => t.GetIsInstrumentReportableTest() || t.GetIsCoreReportableTest()))
            {
                Assert.NotNull(ProcessRoutes.GetProcessRoute(type));
            }
        }

        [Fact]
        public async Task DevicesScreen_AChangedValueNeedsANote_ThenIsSavedAsANewVersionSignedByTheUser()
        {
            var container = AppContainer();
            var service = container.Resolve<IDeviceService>();
            await service.SaveDeviceList("DS1", new List<DeviceDto> { CalibrationDataTests.Device("Camera", "C-1"), CalibrationDataTests.Device("Pump", "P-1") }, "alice");
            var signing = new SigningDialogService("bob");
            container.RegisterInstance<IDialogService>(signing);

            var screen = new DevicesViewModel(null, service) { SerialNumber = "DS1" };
            Assert.Equal(1, screen.VersionNumber);
            // The first stored list may be confirmed as it is.
            Assert.True(screen.SaveCommand.CanExecute());

            var camera = screen.Datatable.Single(d => d.Name == "Camera");
            camera.SerialNumberValue = "C-2";
            // A changed value is not saved until it is explained.
            Assert.True(camera.IsDirty);
            Assert.False(screen.SaveCommand.CanExecute());
            camera.NoteValue = "camera replaced";
            Assert.True(screen.SaveCommand.CanExecute());

            screen.SaveCommand.Execute();
            Assert.Equal("EnterUserNameView", signing.Opened.Single());
            Assert.True(SpinWait.SpinUntil(() => screen.VersionNumber == 2, Wait));
            var latest = (await service.GetAllDeviceHistory("DS1")).Single(h => h.Version == 2);
            Assert.Equal("bob", latest.Who);
            var saved = latest.Devices.Single(d => d.Name == "Camera");
            Assert.Equal("C-2", saved.SerialNumber.Value);
            Assert.Equal("camera replaced", saved.Note.Value);
            Assert.Equal(DeviceChangeTracking.Modified, saved.ChangeTracking);
        }

        /// <summary>The sign-off dialog as an operator answers it: OK with a username.</summary>
        private sealed class SigningDialogService : IDialogService
        {
            private readonly string _username;
            public List<string> Opened { get; } = new List<string>();

            public SigningDialogService(string username)
            {
                _username = username;
            }

            public void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback)
            {
                ShowDialog(name, parameters, callback);
            }

            public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback)
            {
                Opened.Add(name);
                callback?.Invoke(new DialogResult(ButtonResult.OK, new DialogParameters { { "Username", _username }, { "Notes", "" } }));
            }
        }

        [Fact]
        public async Task ReportTemplate_BuiltAsTheEditScreenDoes_IsStoredListedAndRunToPdf()
        {
            var container = AppContainer();
            container.RegisterSingleton<ISolmetoCalReports, SolmetoCalReports>();
            var results = container.Resolve<ISolmetoCalResults>();
            await results.AddOrUpdate(new LedStatusTestResults("RT7", "Bench", "", "1.0", "tester", "", true));
            await results.AddOrUpdate(BottomCalibration("RT7"));

            // The edit screen's rows: each offers the reportable test types once.
            var led = new ReportItemForDisplay(new SolmetoCalReportItem { IsActive = true });
            Assert.Equal(led.ReportableTestTypes.Count, led.ReportableTestTypes.Select(v => v.Value).Distinct().Count());
            led.TestType = SolmetoCalTestType.LedStatus;
            led.Description = "Status LED";
            var bottom = new ReportItemForDisplay(new SolmetoCalReportItem { IsActive = true });
            bottom.TestType = SolmetoCalTestType.OpticalCalibration2;
            bottom.Description = "Optical calibration part 2";
            var template = new SolmetoCalReport { Name = "Bench template " + Guid.NewGuid().ToString("N").Substring(0, 6), IsActive = true };
            template.ReportItems.Add(led.GetSolmetoCalReportItem());
            template.ReportItems.Add(bottom.GetSolmetoCalReportItem());
            var reports = container.Resolve<ISolmetoCalReports>();
            // The list screen loads the templates first; Add then stores into the loaded list.
            await reports.GetAll(true);
            reports.Add(template);

            // The list screen's row, ticked and run for one instrument.
            var listed = (await reports.GetAll(true)).Single(r => r.Name == template.Name);
            var row = new ReportForDisplay(listed) { Execute = true };
            Assert.Equal(2, row.GetSolmetoCalReport().ReportItems.Count(i => i.IsActive));
            var pdf = Path.Combine(_data.Root, "template_RT7.pdf");
            await container.Resolve<IReportRunner>().GenerateHistorical(row.GetSolmetoCalReport(), new InstrumentDto("Bench", "RT7"), pdf);

            var head = new byte[5];
            using (var s = File.OpenRead(pdf))
                s.Read(head, 0, 5);
            Assert.Equal("%PDF-", System.Text.Encoding.ASCII.GetString(head));
        }

        /// <summary>
        /// A selected instrument on loopback that nothing answers: what a screen sends shows in its status text. The
        /// caller removes it from the shared list.
        /// </summary>
        private static SessionInsData SilentInstrument(IUnityContainer container)
        {
            var central = container.Resolve<CentralControl>();
            central.SystemData.CentralPCConfig.InstrumentPort = FreePort();
            var session = new SessionInsData { IPAddress = Loopback };
            central.SystemData.ListInsData.Add(session);
            central.UpdateActiveInstrument(session.InstrumentID);
            return session;
        }

        [Fact]
        public void StageMotorsScreen_JogToMinInStepMode_SendsTheDistanceTowardMin()
        {
            var container = AppContainer();
            var session = SilentInstrument(container);
            try
            {
                // Step mode is the screen's default; the stage moves a step jog by the signed value it is sent.
                var screen = new StageMotorsViewModel(null, null) { SessionInsData = session, IsOpenOK = true,
                    SelectedDevice = new MimeliaDeviceModel { DeviceNumber = 1 }, MovementStr = "5" };
                screen.JogToMinPositionCommand.Execute();
                Assert.Contains("position ==> -5", session.StatusText);
            }
            finally
            {
                container.Resolve<CentralSystemData>().ListInsData.Remove(session);
            }
        }

        [Fact]
        public void ProtocolScreen_AProtocolUpdateAfterAFileIsLoaded_StillTransmitsTheFile()
        {
            var container = AppContainer();
            var session = SilentInstrument(container);
            try
            {
                var screen = new ProtocolViewModel(null);
                screen.ProtocolJSON = Serialization.ToJson(new BranoTro.Common.DataModel.Protocol.InstrumentProtocol { Name = "From file" });
                // The instrument reports its protocol state: none running.
                screen.EventAggregator.GetEvent<BranoTro.Common.Event.ProtocolChangedReturnEvent>().Publish(session.InstrumentID);
                Assert.True(screen.TransmitProtocolCommand.CanExecute());
                screen.TransmitProtocolCommand.Execute();
                Assert.Equal("From file", session.ActiveProtocol?.Name);
            }
            finally
            {
                container.Resolve<CentralSystemData>().ListInsData.Remove(session);
            }
        }

        [Fact]
        public void ProtocolScreen_AnotherInstrumentsProtocol_IsNotShownForTheSelectedOne()
        {
            var container = AppContainer();
            var session = SilentInstrument(container);
            var other = new SessionInsData { IPAddress = "127.0.0.2", ActiveExperiment = new BranoTro.Experiment.ExperimentData() };
            other.ActiveExperiment.SetInstrumentProtocol(new BranoTro.Common.DataModel.Protocol.InstrumentProtocol { Name = "Other" },
                BranoTro.Common.Temperature.Ambient);
            container.Resolve<CentralSystemData>().ListInsData.Add(other);
            try
            {
                var screen = new ProtocolViewModel(null);
                screen.EventAggregator.GetEvent<BranoTro.Common.Event.ProtocolChangedReturnEvent>().Publish(other.InstrumentID);
                Assert.Null(screen.ActiveProtocol);
                Assert.False(screen.EnableCancel);
            }
            finally
            {
                container.Resolve<CentralSystemData>().ListInsData.Remove(session);
                container.Resolve<CentralSystemData>().ListInsData.Remove(other);
            }
        }

        [Fact]
        public void ConnectionAndLightSourceScreens_DriveTheSimulatedInstrument_OverLoopback()
        {
            // The simulated instrument (BranoTro.InsControl, every device simulated) runs in its own application domain, since both
            // programs keep their container and environment in process-wide statics.
            var domain = AppDomain.CreateDomain("SimulatedInstrument", null, new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile,
            });
            var instrument = (SimulatedInstrumentHost)domain.CreateInstanceAndUnwrap(
                typeof(SimulatedInstrumentHost).Assembly.FullName, typeof(SimulatedInstrumentHost).FullName);
            var container = AppContainer();
            BranoTroEnvironment.Initialize(BranoTroApplicationType.Calibration);
            var config = container.Resolve<CentralSystemData>().CentralPCConfig;
            config.HostIP = Loopback;
            config.HostPort = FreePort();
            config.InstrumentPort = FreePort();
            var connector = container.Resolve<CntConnectorWrapper>();
            connector.Initializer(config.HostIP, config.HostPort);
            try
            {
                Assert.Null(instrument.Start(config.InstrumentPort, config.HostPort));
                var central = container.Resolve<CentralControl>();
                SessionInsData session = null;
                Assert.True(SpinWait.SpinUntil(() => (session = central.SystemData.ListInsData.FirstOrDefault()) != null, TimeSpan.FromSeconds(30)),
                    "the simulated instrument never pinged the calibration PC: " + instrument.Describe());

                // The bottom region's tab for the instrument: Connect.
                var connection = new ConnectionViewModel(null, null, session.InstrumentID);
                Assert.True(SpinWait.SpinUntil(() => connection.ConnectInstrumentCommand.CanExecute(), Wait), "Connect not offered");
                connection.ConnectInstrumentCommand.Execute();
                Assert.True(SpinWait.SpinUntil(() => session.IsConnected, TimeSpan.FromSeconds(30)), "not connected: " + instrument.Describe());
                Assert.Equal(BranoTroApplicationType.Calibration.ToString(), instrument.ConnectedApplication);
                Assert.False(connection.ConnectInstrumentCommand.CanExecute());
                central.UpdateActiveInstrument(session.InstrumentID);

                // The light source tool screen: open the device, then turn a light on.
                var screen = new LightSourceControlViewModel(null);
                screen.OpenCloseButtonCommand.Execute();
                Assert.True(SpinWait.SpinUntil(() => screen.IsOpenOK, TimeSpan.FromSeconds(30)), session.LightSourceStatusText);
                screen.MySelectedLight = screen.LightTypeList.Single(l => l.Name == "Blue");
                screen.ExecTurnOnCommand.Execute();
                // The simulated light source's reply to the turn-on is logged after the one to the open.
                Assert.True(SpinWait.SpinUntil(() => session.LightSourceStatusText?.Contains("Light source CMD") == true, Wait), session.LightSourceStatusText);
                Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(session.LightSourceStatusText, "return: " + StatusCode.scOK + "\n").Count);
            }
            finally
            {
                connector.CloseAll();
                instrument.Stop();
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// The instrument program's start-up as BrineTo's App does it (InstrumentControlTests.StartInstrumentApp), looking
        /// for the calibration PC on 127.0.0.1 at the given port. The instrument serves its own end on the address it
        /// picks for itself (the first local IPv4 address that is not a central PC address), as it does on the bench.
        /// </summary>
        public sealed class SimulatedInstrumentHost : MarshalByRefObject
        {
            private IUnityContainer _container;

            public string Start(int instrumentPort, int centralPort)
            {
                _container = InstrumentControlTests.StartInstrumentApp(c =>
                {
                    c.Network.InstrumentPort = instrumentPort;
                    c.Network.CentralPCPort = centralPort;
                    c.Network.CentralPCIpAddresses = new List<string> { Loopback };
                    // The procedures here are followed on frames without pixels: the shipped simulation frames are
                    // channel lanes, not the calibration targets these procedures measure.
                    c.Simulation.SimulationExperimentPath = null;
                });
                var control = _container.Resolve<BranoTro.InsControl.InstrumentControl>();
                _container.Resolve<BranoTro.RmConnector.RmConnectorWrapper>().Initializer(Loopback);
                // INITIALIZE as the program's start-up runs it; failures are reported as text, since the test
                // framework's exceptions do not cross application domains.
                return control.RunActions(new CommandMessage(CommandType.INITIALIZE)) ? null : "INITIALIZE failed: " + control.InstrumentData.ErrorDetailedText;
            }

            public string Describe()
            {
                var control = _container.Resolve<BranoTro.InsControl.InstrumentControl>();
                return $"state {control.InstrumentData.InstrumentState}, local {control.LocalIPAddress}, central {control.CentralPCIpAddress}, " +
                    $"server {control.InstrumentData.ServerConnectionState}, app {control.InstrumentData.ConnectedApplication}, error {control.InstrumentData.ErrorDetailedText}";
            }

            public string ConnectedApplication => _container.Resolve<BranoTro.InsControl.InstrumentControl>().InstrumentData.ConnectedApplication.ToString();

            public void Stop()
            {
                if (_container == null) return;
                try { _container.Resolve<BranoTro.RmConnector.RmConnectorWrapper>().CloseAll(); }
                catch (Exception) { InstrumentControlTests.StopInstrument(_container); }
            }

            public override object InitializeLifetimeService() => null;
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
