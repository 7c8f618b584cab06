using BranoTro.CntControl;
using BranoTro.Common;
using BranoTro.Common.DataModel;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.Common.OS;
using BranoTro.Common.UI;
using BranoTro.DataModel;
using BranoTro.Experiment;
using BranoTro.MessagingInterfaces;
using Prism.Events;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Unity;
using Xunit;

namespace BranoTro.Tests
{
    /// <summary>
    /// Runs alone: CentralControl and the experiment log controller resolve CentralSystemData and
    /// each other through the process-wide UnityIoC.AppContainer.
    /// </summary>
    [CollectionDefinition("CentralWorkstation", DisableParallelization = true)]
    public class CentralWorkstationCollection
    {
    }

    /// <summary>
    /// The central workstation's jobs below its screens, as the BranoTro.UI view models drive them, over
    /// CentralControl (BranoTro.CntControl) with the instrument link replaced by a connector that records what would be
    /// sent: starting a set-up run, the run history over runs saved by the disk provider, and pairing
    /// an instrument. (The BranoTro.UI view models themselves cannot load under Mono: BaseViewModel's
    /// SaveImageFile names BitmapSource, a PresentationCore type.)
    /// </summary>
    [Collection("CentralWorkstation")]
    public class CentralWorkstationTests : IDisposable
    {
        private const string InstrumentIP = "127.0.0.1";

        private readonly string _root = Path.Combine(Path.GetTempPath(), "central-ui-tests-" + Guid.NewGuid().ToString("N"));
        private readonly IUnityContainer _previousContainer = UnityIoC.AppContainer;
        private readonly RecordingConnector _connector = new RecordingConnector();
        private readonly CentralControl _central;
        private readonly CentralSystemData _systemData = new CentralSystemData();
        private readonly ExperimentLogController _logController = new ExperimentLogController();
        private readonly ExperimentDiskProvider _provider;
        private readonly string _runLogPath;
        private readonly bool _runLogExisted;

        public CentralWorkstationTests()
        {
            Directory.CreateDirectory(_root);
            _provider = new ExperimentDiskProvider { _baseExperimentFolder = _root };

            var container = new UnityContainer();
            container.RegisterInstance<IEventAggregator>(new EventAggregator());
            container.RegisterInstance(_systemData);
            container.RegisterInstance<IExperimentProvider>(_provider);
            container.RegisterInstance(_logController);
            _central = new CentralControl();
            _central.SetupConnector(_connector);
            container.RegisterInstance(_central);
            UnityIoC.AppContainer = container;

            // The experiment log controller saves its run log to the workstation's data folder; a
            // log this test creates there is removed again afterwards.
            _runLogPath = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.CentralAccumulation, BranoTroEnvironment.RunLogFilename);
            _runLogExisted = File.Exists(_runLogPath);
        }

        public void Dispose()
        {
            _central.Stopper.Set();
            UnityIoC.AppContainer = _previousContainer;
            if (!_runLogExisted && File.Exists(_runLogPath))
                File.Delete(_runLogPath);
            if (Directory.Exists(_root))
                Directory.Delete(_root, true);
        }

        private SessionInsData AddInstrument(string name, bool connected, bool paired)
        {
            var insData = new SessionInsData { IPAddress = InstrumentIP, InstrumentPaired = paired };
            insData.InstrumentProductInfo.InstrumentName = name;
            if (connected)
                insData.ConnectInstrument(null, 0);
            _systemData.ListInsData.Add(insData);
            return insData;
        }

        private static CartridgeConfig TwoLaneCartridge()
        {
            var cartridge = new CartridgeConfig();
            cartridge.SeparationChannels.Add(new CartridgeConfig.SeparationChannelConfig { Channel = 1 });
            cartridge.SeparationChannels.Add(new CartridgeConfig.SeparationChannelConfig { Channel = 2 });
            return cartridge;
        }

        /// <summary>
        /// The set-up wizard's gates (SetupViewModel.CanNext) read these rules of the run being set up
        /// and of the connected instruments; its last step trims the sample names, names the run
        /// folder and hands the run to CentralControl.StartExperiment.
        /// </summary>
        [Fact]
        public void SetUpRunPassesTheWizardGatesAndStartsOnTheInstrument()
        {
            SessionInsData instrument = AddInstrument("Ins-1", connected: true, paired: true);
            _systemData.StartNewExperimentSetup();
            ExperimentData setup = _systemData.SetupExperimentData;

            // Barcode step: a recognised cartridge.
            Assert.Null(setup.CartridgeDefinition);
            setup.Barcode = "BC-0001";
            setup.SetCartridgeConfiguration(TwoLaneCartridge(), ImagingModeName.Brightfield);
            Assert.NotNull(setup.CartridgeDefinition);

            // Instrument step: instrument, name and operator; the name must not be running already.
            setup.InstrumentIPAddress = InstrumentIP;
            setup.ExperimentName = "Run A";
            setup.User = "op";
            Assert.DoesNotContain(setup.ExperimentName.ToUpper(), _systemData.GetRunningExperimentNames());

            // Protocol step: a protocol and an explicit temperature.
            setup.SetInstrumentProtocol(new InstrumentProtocol { Name = "P1" }, Temperature.Ambient);
            Assert.NotNull(setup.Protocol);
            Assert.NotEqual(Temperature.Invalid, setup.RunTemperature);
            Assert.False(setup.ProtocolLevitationDurationHasError);

            // Samples step: every enabled lane needs a name.
            setup.Samples[0].Name = "  S1 ";
            Assert.False(setup.AreAllEnabledSamplePropertyDefined());
            setup.Samples[1].Name = "S2";
            Assert.True(setup.AreAllEnabledSamplePropertyDefined());

            setup.TrimSampleNames();
            setup.ExperimentFolderName = ExperimentDataPersistance.GetExperimentFolderName(setup.ExperimentType, setup.ExperimentName, setup.Barcode, null);
            _central.StartExperiment(setup);

            // The run goes to the instrument: a clock sync, then the experiment itself.
            Assert.True(_connector.WaitFor(2));
            CommandMessage[] sent = _connector.Sent.ToArray();
            Assert.Equal((int)CommandType.SYS_SYNC_TIME, sent[0].CommandID);
            Assert.Equal((int)CommandType.SYS_EXPERIMENT_CREATE, sent[1].CommandID);
            Assert.All(sent, m => Assert.Equal(InstrumentIP, m.TargetIPAddress));
            var started = Serialization.FromJson<ExperimentData>(sent[1].CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_EXPERIMENT]]);
            Assert.Equal("Run A", started.ExperimentName);
            Assert.Equal("BC-0001", started.Barcode);
            Assert.Equal(new[] { "S1", "S2" }, started.Samples.Select(x => x.Name));
            Assert.Equal(setup.ExperimentFolderName, started.ExperimentFolderName);

            // The instrument now runs it, so the same name is refused for the next run, which starts
            // from a fresh set-up.
            Assert.Same(setup, instrument.ActiveExperiment);
            Assert.Contains("RUN A", _systemData.GetRunningExperimentNames());
            Assert.NotSame(setup, _systemData.SetupExperimentData);
        }

        [Fact]
        public void StartingARunForAnUnknownInstrumentSendsNothing()
        {
            AddInstrument("Ins-1", connected: true, paired: true);
            var setup = _systemData.SetupExperimentData;
            setup.ExperimentName = "Run A";
            setup.InstrumentIPAddress = "127.0.0.2";

            _central.StartExperiment(setup);

            Assert.False(_connector.WaitFor(1));
            Assert.NotSame(setup, _systemData.SetupExperimentData);
        }

        /// <summary>
        /// Saves a run with the disk provider and logs it with the experiment log controller, as the
        /// transfer from an instrument does.
        /// </summary>
        private IExperimentRunLogQueueItem SaveRun(string name, DateTimeOffset completed, ExperimentType type = ExperimentType.Experiment)
        {
            var ed = new ExperimentData { ExperimentName = name, Barcode = "BC-" + name, User = "op", ExperimentType = type };
            ed.SetCartridgeConfiguration(TwoLaneCartridge(), ImagingModeName.Brightfield);
            ed.SetInstrumentProtocol(new InstrumentProtocol { Name = "P1" }, Temperature.Ambient);
            ed.Protocol.CompletedTime = completed;
            ed.Samples[0].Name = "S1";
            string path = _provider.SaveExperiment(ed);
            return _logController.AddExperimentLogData(Path.GetDirectoryName(path), ed);
        }

        /// <summary>
        /// The run history list (HistoryListViewModel) shows the logged experiment runs newest first,
        /// twenty to a page, and deletes the selected runs through the log controller.
        /// </summary>
        [Fact]
        public async Task HistoryListsSavedRunsByPageAndDeletesSelectedRuns()
        {
            var day = new DateTimeOffset(2026, 3, 10, 12, 0, 0, TimeSpan.Zero);
            for (int i = 0; i < 22; i++)
                SaveRun($"Run {i:00}", day.AddDays(-i));
            SaveRun("Shipping", day, ExperimentType.ShippingPreparation);

            // Only experiment runs belong to the run history.
            var history = _logController.HistoryExperimentLogQueueItems
                .OrderByDescending(x => x.ExperimentRunLogItem.CompletedTime).ToList();
            Assert.Equal(22, history.Count);
            Assert.Equal("Run 00", history.First().ExperimentRunLogItem.ExperimentName);
            Assert.All(history, x => Assert.True(Directory.Exists(x.ExperimentRunLogItem.ExperimentFullFolderPath)));

            var pages = new PagedCollectionView(history) { PageSize = 20 };
            pages.Refresh();
            Assert.Equal(2, pages.PageCount);
            Assert.Equal(20, pages.Count);
            Assert.True(pages.MoveToNextPage());
            Assert.Equal(new[] { "Run 20", "Run 21" }, pages.Cast<IExperimentRunLogQueueItem>().Select(x => x.ExperimentRunLogItem.ExperimentName));
            Assert.False(pages.MoveToNextPage());

            // Deleting removes the run folders and the runs leave the history.
            var selected = history.Take(2).ToList();
            await _logController.DeleteExperiments(selected, show_notice: true);
            Assert.All(selected, x => Assert.False(Directory.Exists(x.ExperimentRunLogItem.ExperimentFullFolderPath)));
            Assert.Equal(20, _logController.HistoryExperimentLogQueueItems.Count);
            Assert.DoesNotContain(_logController.HistoryExperimentLogQueueItems, x => x.ExperimentRunLogItem.ExperimentName == "Run 00");
        }

        /// <summary>
        /// An instrument tile offers pairing (InstrumentViewModel.CanPairInstrument) only for a known,
        /// unpaired, disconnected instrument; pairing asks CentralControl to connect it.
        /// </summary>
        [Fact]
        public void PairingAnInstrumentSendsInitToTheInstrument()
        {
            SessionInsData instrument = AddInstrument("Ins-7", connected: false, paired: false);
            Assert.True(instrument.IsIPDefined && !instrument.IsConnected && !instrument.IsPaired);

            _central.ConnectInstrument(instrument.InstrumentID);

            Assert.True(_connector.WaitFor(1));
            CommandMessage init = _connector.Sent.Single();
            Assert.Equal((int)CommandType.INS_INIT, init.CommandID);
            Assert.Equal(InstrumentIP, init.TargetIPAddress);
            Assert.Equal("Ins-7", init.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_KEY_INST_NAME]]);
            Assert.Equal(BranoTroEnvironment.ApplicationType.ToString(), init.CommandParams[ApiConstants.apiKeys[ParamsId.PARAM_DEVICE_ID]]);
        }

        [Fact]
        public void PairingAnInstrumentThatIsNotKnownSendsNothing()
        {
            AddInstrument("Ins-7", connected: false, paired: false);

            _central.ConnectInstrument(Guid.NewGuid());

            Assert.False(_connector.WaitFor(1));
        }

        /// <summary>
        /// The instrument link, recording each message sent to an instrument.
        /// </summary>
        private class RecordingConnector : ICntConnector
        {
            public ConcurrentQueue<CommandMessage> Sent { get; } = new ConcurrentQueue<CommandMessage>();

            public bool SendToInstrumentCommand(CommandMessage theCmd)
            {
                Sent.Enqueue(theCmd);
                return true;
            }

            public bool WaitFor(int count)
            {
                for (int i = 0; i < 100 && Sent.Count < count; i++)
                    Thread.Sleep(50);
                return Sent.Count >= count;
            }
        }
    }
}
