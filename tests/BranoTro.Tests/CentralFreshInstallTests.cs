using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BranoTro.CntControl;
using BranoTro.Common;
using BranoTro.Common.DataModel;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.Common.Event;
using BranoTro.Common.OS;
using BranoTro.CtConnector;
using BranoTro.DataModel;
using BranoTro.Experiment;
using BranoTro.InsControl;
using BranoTro.InsProtocol;
using BranoTro.RmConnector;
using BranoTro.ViewModels;
using Newtonsoft.Json.Linq;
using Prism.Events;
using Unity;
using Xunit;

namespace BranoTro.Tests
{
    /// <summary>
    /// The central workstation (BranoTro) on a fresh install: only the files it ships, found where its output puts them
    /// (Config/DefaultConfig.json, Protocols, Protocols/Configuration, Cartridges), with the cartridge definitions
    /// copied to its data folder and, for a run on one machine, the user's Config.json made from DefaultConfig.json
    /// with the host on 127.0.0.1, as the README says. The start path is ShellViewModel's load command itself; the
    /// instrument is InstrumentLinkTests' simulated one on loopback.
    /// </summary>
    [Collection("UnityIoC.AppContainer")]
    public class CentralFreshInstallTests : IDisposable
    {
        private const string Loopback = "127.0.0.1";
        private const string ShippedCartridge = "012.cdf";
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
        private readonly IUnityContainer _container;
        private readonly InstrumentControl _instrument;
        private readonly RmConnectorWrapper _instrumentConnector;
        private readonly CentralSystemData _central;
        private readonly string _userConfig;
        private readonly string _installedCartridge;
        private readonly string _centralScanLines;

        public CentralFreshInstallTests()
        {
            int hostPort = InstrumentControlTests.FreePort();
            int instrumentPort = InstrumentControlTests.FreePort();
            // The instrument, and the central program's registrations (BranoTro App.RegisterTypes) in the same container.
            _container = InstrumentLinkTests.StartInstrumentAndCentral(hostPort, instrumentPort, out _centralScanLines);
            _instrument = _container.Resolve<InstrumentControl>();
            _central = _container.Resolve<CentralSystemData>();

            // The install steps of the README: the shipped cartridge definition into the data folder, and the
            // one-machine Config.json (DefaultConfig.json with the host on loopback, here on free ports).
            _installedCartridge = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.DataCartridgeBaseDirectory, ShippedCartridge);
            File.Copy(Path.Combine(BranoTroEnvironment.GetApplicationPath(BranoTroPath.ApplicationCatridge), ShippedCartridge), _installedCartridge, true);
            var config = JObject.Parse(File.ReadAllText(BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.DataBaseDirectory, "DefaultConfig.json")));
            config["HostIP"] = Loopback;
            config["HostPort"] = hostPort;
            config["InstrumentPort"] = instrumentPort;
            _userConfig = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.ConfigFilesDirectory, "Config.json");
            File.WriteAllText(_userConfig, config.ToString());

            new ShellViewModel(null).LoadApplicationCommand.Execute();

            _instrumentConnector = _container.Resolve<RmConnectorWrapper>();
            _instrumentConnector.Initializer(_instrument.LocalIPAddress);
        }

        public void Dispose()
        {
            InstrumentControlTests.StopInstrument(_container);
            _instrumentConnector.CloseAll();
            _container.Resolve<CntConnectorWrapper>().CloseAll();
            _container.Resolve<BranoTro.CntControl.ExperimentLogController>().CloseAll();
            File.Delete(_userConfig);
            File.Delete(_installedCartridge);
            File.Delete(_centralScanLines);
        }

        [Fact]
        public void StartPath_WithTheShippedFiles_HostsTheLinkAndLoadsTheCartridgeAndProtocols()
        {
            // The definitions load on pool tasks the start path does not wait for.
            var cartridge = WaitFor(() => _central.GetCartridgeConfigurations().FirstOrDefault(c => c.CartridgeType == "012"));
            var run = WaitFor(() => _central.GetExperimentProtocols().FirstOrDefault(p => p.CartridgeTypes.Contains(cartridge.CartridgeType)));
            foreach (var name in new[] { ConfigurationProtocolNames.ShippingPreparation, ConfigurationProtocolNames.ShippingPreparationWithoutCore, ConfigurationProtocolNames.CoreCalibration })
            {
                WaitFor(() => _central.GetConfigurationProtocols().FirstOrDefault(p => p.Name == name));
            }
            Assert.DoesNotContain(_central.GetExperimentProtocols(), p => ConfigurationProtocolNames.IsConfigurationProtocol(p.Name));
            Assert.NotEmpty(run.Steps);

            // The imaging modes the set-up, settings and imaging screens read.
            var imaging = _central.CentralPCConfig.ImagingConfiguration;
            Assert.Equal(ImagingModeName.GreenFluorescence, imaging.StainAImageMode.Name);
            Assert.Equal(ImagingModeName.RedFluorescence, imaging.StainBImageMode.Name);
            Assert.Equal(ImagingModeName.Brightfield, imaging.BrightFieldImageMode.Name);

            // The link is hosted: the instrument finds the central and pings it.
            WaitFor(() => _central.GetInstrumentByIPAddress(_instrument.LocalIPAddress));
        }

        [Fact]
        public void ShippedProtocol_SetUpAndStartedFromCentral_RunsToCompletionOnTheSimulatedInstrument()
        {
            var session = WaitFor(() => _central.GetInstrumentByIPAddress(_instrument.LocalIPAddress));
            var centralControl = _container.Resolve<CentralControl>();
            centralControl.ConnectInstrument(session.InstrumentID);
            WaitFor(() => session.IsConnected && session.InstrumentPaired ? session : null);

            // As the set-up wizard fills the run in (barcode, instrument, protocol and temperature).
            var cartridge = WaitFor(() => _central.GetCartridgeConfigurations().FirstOrDefault(c => c.CartridgeType == "012"));
            var protocol = WaitFor(() => _central.GetExperimentProtocols().FirstOrDefault(p => p.CartridgeTypes.Contains(cartridge.CartridgeType)));
            var temperature = session.InstrumentConfiguration.MgCore.GetAvailableTemperatureOptions.First(t => t.IsActive).ProtocolTemperature;
            ExperimentData SetUp(string name)
            {
                var data = _central.SetupExperimentData;
                data.SetCartridgeConfiguration(cartridge, _central.CentralPCConfig.ImagingConfiguration.BrightFieldImageMode?.Name);
                data.InstrumentIPAddress = session.IPAddress;
                data.ExperimentName = name;
                data.SetInstrumentProtocol(protocol, temperature);
                return data;
            }
            var ed = SetUp("Fresh install run " + Guid.NewGuid().ToString("N").Substring(0, 6));
            var imaged = new ManualResetEventSlim(false);
            _container.Resolve<IEventAggregator>().GetEvent<StepImageScanReturnEvent>().Subscribe(e => { if (e.Item1 == session.InstrumentID) imaged.Set(); });

            centralControl.StartExperiment(ed);

            // The prescan images the lanes, and its images reach the central side, until the cartridge is in.
            Assert.True(imaged.Wait(Wait), "StepImageScanReturnEvent was not published");
            // Each saved batch of images updates the central's experiment (Experiment_SampleListUpdated is the experiment update).
            WaitFor(() => session.ActiveExperiment?.RawChannelImages.Count > 0 ? session : null);
            _instrument.InstrumentData.SimulatedInstrumentData.CartridgeInserted = true;

            var engine = _container.Resolve<ProtocolEngine>();
            Assert.True(SpinWait.SpinUntil(() => _instrument.InstrumentData.ActiveExperiment?.ExperimentGuid == ed.ExperimentGuid
                                                 && engine.ActiveProtocol?.State == ProtocolState.COMPLETED, Wait), "the shipped protocol did not run to completion");
            Assert.All(engine.ActiveProtocol.Steps, s => Assert.Equal(ProtocolState.COMPLETED, s.State));
            WaitFor(() => session.ActiveExperiment?.ExperimentGuid == ed.ExperimentGuid && session.ActiveExperiment.Protocol?.State == ProtocolState.COMPLETED ? session : null);
            Assert.Contains(session.ExperimentImageScanSets, x => x.StepID == "PRESCAN");

            // A second run, cancelled from the central (as RunViewModel.OnCancelCommand sends it) while it waits for the cartridge.
            _instrument.InstrumentData.SimulatedInstrumentData.CartridgeInserted = false;
            var again = SetUp(ed.ExperimentName + " cancelled");
            centralControl.StartExperiment(again);
            var prescan = WaitFor(() => session.ActiveExperiment?.ExperimentGuid == again.ExperimentGuid && session.ActiveProtocolOperation?.OperationID == "PRESCAN_CARTRIDGE" ? session.ActiveProtocolOperation : null);
            Assert.True(prescan.CancelCommand.Enabled, "the central offers no Cancel while the run waits for the cartridge");
            InstrumentLinkTests.CancelFromCentral(centralControl, session);
            WaitFor(() => session.ActiveExperiment?.Protocol?.State == ProtocolState.CANCELLED ? session : null);
            Assert.Equal(new[] { ProtocolState.CANCELLED, ProtocolState.PENDING, ProtocolState.PENDING, ProtocolState.PENDING, ProtocolState.PENDING },
                session.ActiveExperiment.Protocol.Steps.Select(x => x.State).ToArray());
            Assert.NotEqual(BrineTo.DataModel.InstrumentState.Error, _instrument.InstrumentData.InstrumentState);
        }

        private static T WaitFor<T>(Func<T> probe) where T : class => InstrumentLinkTests.WaitFor(probe);
    }
}
