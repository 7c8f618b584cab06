/*
 * Exercises ExperimentDiskProvider on disk: saving, listing, loading, deleting through the run
 * log, and compressing raw images. Each instance works in its own temporary folder, which Dispose
 * removes. NewExperiment builds a two-lane run with a LEVITATION step and four processed-image
 * records, two scans by two channels, whose files never exist. The tests check what survives a
 * save-and-load round trip and how run data groups images into scan sets. They also cover how the
 * run temperature is written and read back and how the run log tracks a saved run.
 */
using BranoTro.Common;
using BranoTro.Common.DataModel;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.Experiment;
using BranoTro.Experiment.DataModel;
using BranoTro.Experiment.UI.ViewModels;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace BranoTro.Tests
{
    public class ExperimentTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh folder and never
        /// sees another test's runs.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "exp-tests-" + Guid.NewGuid().ToString("N"));
        private readonly ExperimentDiskProvider _provider;

        public ExperimentTests()
        {
            Directory.CreateDirectory(_root);
            // Points the provider's base folder at the temporary root, so every save lands under
            // it.
            _provider = new ExperimentDiskProvider { _baseExperimentFolder = _root };
        }

        public void Dispose()
        {
            // A recursive delete removes every saved run along with the folder.
            if (Directory.Exists(_root))
                Directory.Delete(_root, true);
        }

        /// <summary>
        /// The file name combines step, channel, scan and mode, so each record of NewExperiment is
        /// distinct. The path is relative, and no file is written.
        /// </summary>
        private static LxImage Image(string step, int channel, int scan, ImagingModeName mode, DateTimeOffset time)
        {
            return new LxImage
            {
                ImageFilename = Path.Combine("ProcessedImages", $"{step}_{channel}_{scan}_{mode}.png"),
                CaptureTime = time,
                CaptureMode = new ImagingModeEx { Name = mode },
                ChannelInfo = new ChannelInfo { StepID = step, Channel = channel, CartridgeScanIndex = scan },
            };
        }

        /// <summary>
        /// A two-lane run with a protocol whose report step is LEVITATION, named samples and
        /// processed images of two levitation scans (both lanes, bright field).
        /// </summary>
        private static ExperimentData NewExperiment()
        {
            var ed = new ExperimentData { ExperimentName = "Run A", Barcode = "BC-1", User = "op" };
            var cartridge = new CartridgeConfig();
            cartridge.SeparationChannels.Add(new CartridgeConfig.SeparationChannelConfig { Channel = 1 });
            cartridge.SeparationChannels.Add(new CartridgeConfig.SeparationChannelConfig { Channel = 2 });
            ed.SetCartridgeConfiguration(cartridge, ImagingModeName.Brightfield);
            var protocol = new InstrumentProtocol { Name = "P1" };
            protocol.Steps.Add(new ProtocolStep { StepID = "LEVITATION", IsLevitationStep = true });
            ed.SetInstrumentProtocol(protocol, Temperature.Ambient);
            ed.Samples[0].Name = "S1";
            ed.Samples[1].Name = "S2";
            var t0 = DateTimeOffset.Now;
            // Capture times are t0 plus 11, 12, 21 and 22 minutes (scan * 10 + channel), so the
            // records order by scan, then channel.
            for (int scan = 1; scan <= 2; scan++)
                for (int ch = 1; ch <= 2; ch++)
                    ed.AddProcessedImage(Image("LEVITATION", ch, scan, ImagingModeName.Brightfield, t0.AddMinutes(scan * 10 + ch)));
            return ed;
        }

        [Fact]
        public async Task SavedExperimentLoadsBackWithSamplesAndImages()
        {
            var ed = NewExperiment();

            // Returns the path of the saved run file, expected to be Run.Exp under the root.
            string path = _provider.SaveExperiment(ed);

            Assert.StartsWith(_root, path);
            Assert.Equal("Run.Exp", Path.GetFileName(path));
            // Listing the root must find exactly this one run, at the same path.
            var listed = (await _provider.GetExperimentList(_root)).ToList();
            var item = Assert.Single(listed);
            Assert.Equal(path, item.ExperimentFilePath);

            var loaded = _provider.LoadExperiment(path);
            Assert.Equal(ed.ExperimentGuid, loaded.ExperimentGuid);
            Assert.Equal(new[] { "S1", "S2" }, loaded.Samples.Select(x => x.Name));
            // The loaded run takes its folder from the path it was read from.
            Assert.Equal(Path.GetDirectoryName(path), loaded.ExperimentFullPathFolderName);
            // All four image records survive the round trip.
            Assert.Equal(4, loaded.ProcessedChannelImages.Count);

            IExperimentRunData runData = await _provider.LoadExperiment(item);
            // The final set is the last scan of the report step; one scan set per cartridge scan.
            Assert.Equal(2, runData.FinalImageSet.ImageSetIndex);
            Assert.Equal(new[] { 1, 2 }, runData.FinalImageSet.Images.Select(x => x.ChannelInfo.Channel));
            Assert.Equal(new[] { 1, 2 }, runData.ImageScanSets.Select(x => x.ImageSetIndex));
            Assert.All(runData.ImageScanSets, s => Assert.True(s.IsLevitationStep));

            // Image files are missing here, so loading fills the sets without reading pixels.
            await _provider.LoadExperimentImages(item, runData, null);
            // Each scan set ends up with both lanes' images.
            Assert.All(runData.ImageScanSets, s => Assert.Equal(2, s.Images.Count));
        }

        /// <summary>
        /// The completed-run review (BranoTro.Experiment.UI ExperimentCompletedRunVM) builds its step list once, so
        /// saving a run whose steps have no image sets keeps one entry per protocol step.
        /// </summary>
        [Fact]
        public void SavingAReviewedRunWithoutImageSetsKeepsItsStepList()
        {
            var vm = new ExperimentCompletedRunVM(new ExperimentRunData(NewExperiment(), _provider));
            Assert.Single(vm.RunSteps);

            vm.SaveExperimentData();

            // Saving must not add a step entry to the list built when the view model was created.
            Assert.Single(vm.RunSteps);
        }

        [Fact]
        public void RunAtAmbientIsShownAndSavedAsAmbient()
        {
            string path = _provider.SaveExperiment(NewExperiment());

            // The run file keeps the members' own names; the run PDF's summary row (BranoTro.Reports
            // PDFReportGenerator) shows RunTemperatureName of the loaded run.
            string json = File.ReadAllText(path);
            // These text matches depend on the file's exact formatting, including the space after
            // the colon.
            Assert.Contains("\"RunTemperature\": \"Ambient\"", json);
            Assert.Contains("\"Brightfield\"", json);
            Assert.Equal("Ambient", _provider.LoadExperiment(path).RunTemperatureName);

            // A file that holds another part's name for the value still reads.
            File.WriteAllText(path, json.Replace("\"RunTemperature\": \"Ambient\"", "\"RunTemperature\": \"Room\""));
            Assert.Equal(Temperature.Ambient, _provider.LoadExperiment(path).RunTemperature);
        }

        [Fact]
        public async Task DeletedExperimentIsNoLongerListed()
        {
            var ed = NewExperiment();
            string path = _provider.SaveExperiment(ed);
            Assert.Single(await _provider.GetExperimentList(_root));

            // The log controllers keep one run-log entry per saved experiment and delete its folder.
            var runLog = new ExperimentRunLogFile();
            // The log item is built from the run's folder, not from the file path.
            runLog.AddExperimentRunLog(new ExperimentRunLogItem(Path.GetDirectoryName(path), ed));
            string logPath = Path.Combine(_root, "runlog.json");
            _provider.SaveExperimentRunLog(runLog, logPath);
            var logItem = Assert.Single(_provider.LoadExperimentRunLog(logPath).ExperimentRunLogItems);
            Assert.Equal(ed.ExperimentGuid, logItem.ExperimentGuid);
            Assert.Equal("Run.Exp", logItem.ExperimentDataFileName);
            // The folder holds at least the saved run file, so its byte count is above zero.
            Assert.True(logItem.GetExperimentFolderBytes(true) > 0);

            // Both steps are needed: deleting the folder takes the run off the provider's listing,
            // and removing the entry by GUID empties the log.
            Directory.Delete(logItem.ExperimentFullFolderPath, true);
            runLog.RemoveExperimentRunLog(logItem.ExperimentGuid);

            Assert.Empty(await _provider.GetExperimentList(_root));
            Assert.Empty(runLog.ExperimentRunLogItems);
        }

        [Fact]
        public void LoadingAMissingFileRaisesProviderException()
        {
            // A missing folder and file must surface as the provider's own exception, with the
            // cause kept as its inner exception.
            var e = Assert.Throws<ExperimentDataProviderException>(() => _provider.LoadExperiment(Path.Combine(_root, "none", "Run.Exp")));
            Assert.NotNull(e.InnerException);
        }

        [Fact]
        public void CompressPacksRawImagesAndMarksTheExperiment()
        {
            var ed = NewExperiment();
            string path = _provider.SaveExperiment(ed);
            // Raw images go in the run's RawImagesSubFolder; one dummy file gives Compress
            // something to pack.
            string rawFolder = Path.Combine(Path.GetDirectoryName(path), ed.RawImagesSubFolder);
            Directory.CreateDirectory(rawFolder);
            File.WriteAllText(Path.Combine(rawFolder, "a.png"), "x");

            var loaded = _provider.LoadExperiment(path);
            Assert.True(loaded.Compress(_provider, default, null));

            // After Compress, the raw folder is gone and the archive sits beside the run file. A
            // fresh load reads IsCompressed as true, so the flag was saved to disk.
            Assert.False(Directory.Exists(rawFolder));
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(path), ExperimentData.CompressedRawImagesFileName)));
            Assert.True(_provider.LoadExperiment(path).IsCompressed);
        }
    }
}
