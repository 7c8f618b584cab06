/*
 * These tests cover SolmetoCal's calibration side end to end against real files in a temporary
 * folder. A single CalibrationData fixture, shared by every test in the collection, copies the
 * shipped settings file with its history paths redirected. It points gartatro.Filename at the copy
 * and builds the Unity container the services resolve from. Each test instance puts that container
 * back into UnityIoC.AppContainer, since other collections replace the static. The tests check
 * limit evaluation and edge cases of result types, round trips through the JSON result and device
 * stores, and PDF reports, both by file header and by the drawn cell rectangles. The thermal power
 * step evaluation and a full temperature cartridge calibration on the simulated NI card are
 * covered too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BranoTro.Common;
using BranoTro.Common.DataModel;
using BranoTro.DataModel;
using BranoTro.Reports;
using BrineTo.DataModel;
using Prism.Events;
using SolmetoCal.DataModel;
using SolmetoCal.DataModel.Devices;
using SolmetoCal.DataModel.Limits;
using SolmetoCal.DataModel.Reporting;
using SolmetoCal.DataModel.Repositories;
using SolmetoCal.DataModel.Results;
using SolmetoCal.Hardware;
using Unity;
using Xunit;

namespace BranoTro.Tests
{
    /// <summary>
    /// Runs alone: the calibration data reads its settings file and history folder through process-wide
    /// statics (gartatro.Filename, RunningConfigManager) and resolves its services from UnityIoC.AppContainer.
    /// </summary>
    [CollectionDefinition("CalibrationData", DisableParallelization = true)]
    public class CalibrationDataCollection : ICollectionFixture<CalibrationDataTests.CalibrationData>
    {
    }

    /// <summary>
    /// SolmetoCal's calibration data (SolmetoCal.DataModel) and cartridge hardware (SolmetoCal.Hardware): limits from the shipped settings
    /// file, the JSON result and device stores in a temp history folder, reports to PDF, thermal step
    /// evaluation and the temperature cartridge calibration on the simulated NI card.
    /// </summary>
    [Collection("CalibrationData")]
    public class CalibrationDataTests
    {
        /// <summary>
        /// The shipped gartatro settings file (SolmetoCal/Config) with its history folders pointed at a
        /// temp folder, and the app's data services registered as SolmetoCal's App does.
        /// </summary>
        public class CalibrationData : IDisposable
        {
            /// <summary>
            /// A per-fixture temporary folder holding the settings copy, the history tree,
            /// generated PDFs and the cartridge file; Dispose deletes all of it.
            /// </summary>
            public string Root { get; }
            public string History { get; }
            public IUnityContainer Container { get; }

            public CalibrationData()
            {
                // The GUID in "N" form is 32 hex digits with no hyphens, giving each run its own
                // folder, so leftovers of an earlier run cannot be read back.
                Root = Path.Combine(Path.GetTempPath(), "caldata_" + Guid.NewGuid().ToString("N"));
                History = Path.Combine(Root, "History");
                Directory.CreateDirectory(History);

                var shipped = File.ReadAllText(FindShipped("SolmetoCal/Config/gartatro.xml"));
                // Only this exact path text is replaced; any other path in the shipped file is
                // left as it is.
                shipped = shipped.Replace(@"C:\SolmetoCal\History", History);
                var settings = Path.Combine(Root, "gartatro.xml");
                File.WriteAllText(settings, shipped);
                // Set before any service below is constructed, so whichever of them reads settings
                // reads this redirected copy instead of the shipped one.
                gartatro.Filename = settings;

                Container = new UnityContainer();
                Container.RegisterInstance<IEventAggregator>(new EventAggregator());
                Container.RegisterInstance(new CentralSystemData());
                // Assigned before the eagerly constructed instances below, so any of them that
                // resolves through the static already finds the aggregator and CentralSystemData.
                UnityIoC.AppContainer = Container;
                // RegisterType gives a new object on each Resolve, while RegisterSingleton and
                // RegisterInstance give one shared object for the container's lifetime.
                Container.RegisterType<IRepository, RepositoryJson>();
                Container.RegisterInstance<ISolmetoCalLimits>(new SolmetoCalLimits());
                Container.RegisterInstance<IDeviceRepository>(new DeviceRepository());
                Container.RegisterSingleton<IDeviceService, DeviceService>();
                Container.RegisterSingleton<ISolmetoCalResults, SolmetoCalResults>();
                Container.RegisterType<IReportGeneratorSolmetoCal, ReportGeneratorSolmetoCal>();
                Container.RegisterType<IReportRunner, ReportRunner>();
            }

            /// <summary>
            /// Walks up from the test's base directory, parent by parent, and returns the first
            /// folder where the relative path exists. For example, from a bin/Debug folder it
            /// reaches the folder that holds SolmetoCal/Config. It throws FileNotFoundException if
            /// it reaches the root without a match.
            /// </summary>
            private static string FindShipped(string relative)
            {
                for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
                {
                    var candidate = Path.Combine(dir.FullName, relative);
                    if (File.Exists(candidate))
                        return candidate;
                }
                throw new FileNotFoundException(relative);
            }

            public void Dispose()
            {
                // Only IOException is swallowed, so a locked file leaves the folder behind; other
                // exceptions still propagate.
                try { Directory.Delete(Root, true); } catch (IOException) { }
            }
        }

        private readonly CalibrationData _data;

        public CalibrationDataTests(CalibrationData data)
        {
            _data = data;
            // xUnit passes the one shared fixture; reassigning here makes every test run against
            // it even if another test class replaced the static in between.
            UnityIoC.AppContainer = data.Container;
        }

        /// <summary>
        /// Builds a bottom optical calibration whose detected point is (x, y) and whose detected
        /// focus is focus; the other text arguments are fixed for all tests.
        /// </summary>
        private static OpticalCalibration2Results BottomCalibration(string sn, double x, double y, double focus)
        {
            return new OpticalCalibration2Results(sn, "Bench", "", "1.0", "tester", "",
                new BottomCalibrationResultsData(DateTimeOffset.Now, new Point2D(x, y), 10, focus));
        }

        [Fact]
        public void Limits_FromShippedSettings_ChecksumMatchesAndVersionIsRead()
        {
            var limits = _data.Container.Resolve<ISolmetoCalLimits>() as SolmetoCalLimits;

            Assert.True(limits.ChecksumMatches);
            Assert.Equal("1.0", limits.Version);
        }

        [Fact]
        public void Limits_DoubleSided_PassAtBothBoundsAndFailJustOutside()
        {
            // The bounds are read from the limits in the settings copy, so the test holds whatever
            // values are shipped.
            var limit = (OpticalCalibration2TestLimits)_data.Container.Resolve<ISolmetoCalLimits>().GetLimitsWithoutTask(SolmetoCalTestType.OpticalCalibration2);
            double lo = limit.FluoroTargetXCenter.LowerLimit, hi = limit.FluoroTargetXCenter.UpperLimit;
            double focus = limit.FocusLimit.UpperLimit;

            // Both exact bounds pass, so a double-sided limit is inclusive at each end.
            Assert.Equal(EvalResult.Pass, BottomCalibration("DS1", lo, 0, focus).Evaluate());
            Assert.Equal(EvalResult.Pass, BottomCalibration("DS1", hi, 0, focus).Evaluate());
            // The views compare the verdict's text with "Pass".
            Assert.Equal("Pass", BottomCalibration("DS1", hi, 0, focus).Evaluate().ToString());

            var outside = BottomCalibration("DS1", hi + 0.5, 0, focus);
            Assert.Equal(EvalResult.Fail, outside.Evaluate());
            Assert.Equal("Fail", outside.Evaluate().ToString());
            // EvaluateAll reports each check by name; only the offending X check fails, and one
            // failing check is enough for Evaluate to fail.
            Assert.Equal(EvalResult.Fail, outside.EvaluateAll()["ImagingOffsetX"]);
            Assert.Equal(EvalResult.Pass, outside.EvaluateAll()["ImagingOffsetY"]);
            Assert.Equal(EvalResult.Fail, BottomCalibration("DS1", lo - 0.5, 0, focus).Evaluate());
            Assert.Equal(EvalResult.Fail, BottomCalibration("DS1", 0, 0, focus + 0.5).EvaluateAll()["Focus"]);
        }

        /// <summary>
        /// A horizontal target at grid position (x, y) with the given modulation ratio; the box and
        /// size are fixed.
        /// </summary>
        private static MTFTargetResult Target(int x, int y, double ratio)
        {
            return new MTFTargetResult(new MTFTarget(x, y, MTFOrientation.Horizontal, 10, new Box2D(new Point2D(0, 0), 10, 10))) { ModulationRatio = ratio, MRPosition = 0 };
        }

        private static OpticalFocusUniformityTestResults Focus(double left, double right)
        {
            // Two targets sit in column 0 with the left ratio and two in column 9 with the right
            // ratio, so the left-right difference is right minus left.
            var targets = new List<MTFTargetResult> { Target(0, 1, left), Target(0, 2, left), Target(9, 1, right), Target(9, 2, right) };
            return new OpticalFocusUniformityTestResults("SS1", "Bench", "", "1.0", "tester", "", targets);
        }

        [Fact]
        public void Limits_SingleSidedUpper_PassBelowAndFailAtOrAboveTheLimit()
        {
            var limit = (OpticalFocusUniformityTestLimits)_data.Container.Resolve<ISolmetoCalLimits>().GetLimitsWithoutTask(SolmetoCalTestType.OpticalFocusUniformity);
            double max = limit.LR_MaxMTFDiff.Limit;
            double left = limit.MinImageQuality;

            // A difference of half the allowed maximum passes.
            Assert.Equal(EvalResult.Pass, Focus(left, left + max / 2).Evaluate());
            // An upper single-sided limit excludes the bound itself.
            Assert.Equal(EvalResult.Fail, Focus(left, left + max).Evaluate());
            // Left exceeding right by twice the maximum also fails, so the difference is judged by
            // its size in either direction.
            Assert.Equal(EvalResult.Fail, Focus(left + 2 * max, left).Evaluate());
        }

        [Fact]
        public void Results_MissingTargetsOrOutOfRangeAnglesFailInsteadOfCrashingOrPassing()
        {
            // No target in the right edge column: the left-right comparison cannot be made.
            var leftOnly = new OpticalFocusUniformityTestResults("SS1", "Bench", "", "1.0", "tester", "", new List<MTFTargetResult> { Target(0, 1, 0.5), Target(0, 2, 0.5) });
            Assert.Equal(EvalResult.Fail, leftOnly.Evaluate());

            // A large negative Delta Y is as far out of tolerance as a large positive one.
            var tilted = new OpticsAlignmentTestResults("OA1", "Bench", "", "1.0", "tester", "", new PeriscopeCalibrationResultsData(null, 0, new Point2D(0, 0), 0, 0), 1, 4000, -500);
            Assert.Equal(EvalResult.Fail, tilted.EvaluateAll()["CameraTilt"]);

            var skewed = new CoreCalibrationFiducialsResults("CF1", "Bench", "", "1.0", "tester", "", new CoreCalibrationFiducialsResultsData(null, 5, 0, 0, 0));
            Assert.Equal(EvalResult.Fail, skewed.EvaluateAll()["XZLimit"]);
        }

        [Fact]
        public void Results_ThermalRunWithoutExecutedStepsReportsOnlyItsStatus()
        {
            // The run says it completed without error, but ExecutedThermalSteps is null, the case
            // where there are no step data to report.
            var run = Serialization.FromJson<ExecutedTemperatureControlProtocol>("{\"IsCompleted\":true,\"NoError\":true,\"ExecutedThermalSteps\":null}");
            var control = new TCMControlTestResults("TC1", "Bench", "", "1.0", "tester", "", run);
            var fan = new BlowerFanTestResults("TC1", "Bench", "", "1.0", "tester", "", run);

            // Only the status line and a blank line appear, and ExportResults gives null rather
            // than an empty export.
            Assert.Equal("Protocol Run Status:   Completed\n\n", control.FormatDataForReport());
            Assert.Null(control.ExportResults());
            Assert.Equal("Protocol Run Status:   Completed\n\n", fan.FormatDataForReport());
            Assert.Null(fan.ExportResults());
            // Limits read from no protocol display as empty text.
            Assert.Equal(string.Empty, new TCMControlTestLimits(string.Empty).FormatLimitForDisplay());
            Assert.Equal(string.Empty, new BlowerFanTestLimits(string.Empty).FormatLimitForDisplay());
        }

        [Fact]
        public void Results_PumpChartSkipsAChannelOnceItsSamplesRunOut()
        {
            // Channel 1 has two samples and channel 2 has one.
            var sensors = new Dictionary<int, List<double>> { [1] = new List<double> { 1, 2 }, [2] = new List<double> { 3 } };
            var pump = new PumpConnectionsTestResults("PC1", "Bench", "", "1.0", "tester", "", null, null, sensors, null);

            // Points are interleaved by sample index: index 0 gives channel 1's 1 and channel 2's
            // 3, index 1 gives channel 1's 2, and channel 2, having run out, is skipped.
            Assert.Equal(new[] { 1.0, 3.0, 2.0 }, pump.GetLineChartData().Select(d => d.Y));
        }

        [Fact]
        public void Results_ExportWithoutNotesGivesAnEmptyNotesCell()
        {
            var noNotes = new OpticalCalibration2Results("EX1", "Bench", "", "1.0", "tester", null,
                new BottomCalibrationResultsData(DateTimeOffset.Now, new Point2D(1, 2), 10, 3));

            // A null notes argument still produces a Notes row in the export, with empty text.
            Assert.Equal(string.Empty, noNotes.Export().Single(t => t.Item1 == "Notes").Item2);
        }

        [Fact]
        public void Limits_Boolean_PassWhenTheCheckSucceeded()
        {
            // A boolean result passes exactly when its check value is true.
            Assert.Equal(EvalResult.Pass, new LedStatusTestResults("B1", "Bench", "", "1.0", "tester", "", true).Evaluate());
            Assert.Equal(EvalResult.Fail, new LedStatusTestResults("B1", "Bench", "", "1.0", "tester", "", false).Evaluate());
        }

        [Fact]
        public async Task Results_RoundTripThroughTheInstrumentsJsonFile()
        {
            var stored = BottomCalibration("RT1", 1, 2, 3);
            // AddOrUpdate writes into the redirected history folder, under a per-instrument folder
            // named from the prefix and serial.
            await _data.Container.Resolve<ISolmetoCalResults>().AddOrUpdate(stored);

            var file = Path.Combine(_data.History, Constants.InstrumentFolderPrefix + "RT1", "SolmetoCalResults.json");
            Assert.True(File.Exists(file));
            // Test folders are named after the test type.
            Assert.StartsWith(Path.Combine(Constants.InstrumentFolderPrefix + "RT1", "OpticalCalibration2_"), stored.TestRelativePath);

            // A new SolmetoCalResults reads back from the JSON file, not from the instance that
            // stored it. The concrete result type survives the round trip, along with the Id and
            // the focus value, 3.
            var reloaded = (await new SolmetoCalResults().GetResults("RT1")).Single();
            Assert.IsType<OpticalCalibration2Results>(reloaded);
            Assert.Equal(stored.Id, reloaded.Id);
            Assert.Equal(SolmetoCalTestType.OpticalCalibration2, reloaded.TestType);
            Assert.Equal(stored.Evaluate(), reloaded.Evaluate());
            Assert.Equal(3, ((OpticalCalibration2Results)reloaded).BottomCalibrationResultsData.DetectedFocus);
        }

        /// <summary>
        /// Only the name and serial vary; the hardware id is derived from the name and the software
        /// version is fixed, so two calls with equal arguments give equal devices.
        /// </summary>
        internal static DeviceDto Device(string name, string serial)
        {
            return new DeviceDto
            {
                Name = name,
                SerialNumber = new DeviceDto.DeviceValue(serial),
                HardwareId = new DeviceDto.DeviceValue("hw-" + name),
                SoftwareVersion = new DeviceDto.DeviceValue("1.0"),
            };
        }

        [Fact]
        public async Task Devices_RoundTripAndAChangedValueIsTrackedAsModified()
        {
            var service = _data.Container.Resolve<IDeviceService>();
            // The first save of a list creates version 1 and writes Devices.json in the
            // instrument's history folder.
            await service.SaveDeviceList("DV1", new List<DeviceDto> { Device("Camera", "C-1"), Device("Pump", "P-1") }, "alice");

            Assert.True(File.Exists(Path.Combine(_data.History, Constants.InstrumentFolderPrefix + "DV1", "Devices.json")));
            // A fresh service over a new repository proves the list and its version come from the
            // file, not from memory.
            var fresh = new DeviceService(new DeviceRepository(), new EventAggregator());
            var reloaded = await fresh.GetDeviceList("DV1");
            Assert.Equal(new[] { "C-1", "P-1" }, reloaded.OrderBy(d => d.Name).Select(d => d.SerialNumber.Value));
            Assert.Equal(1, await fresh.GetCurrentVersionNumber("DV1"));

            // Saving the same list again is not a change.
            await service.SaveDeviceList("DV1", new List<DeviceDto> { Device("Camera", "C-1"), Device("Pump", "P-1") }, "bob");
            Assert.Equal(1, await service.GetCurrentVersionNumber("DV1"));

            // Changing only the camera's serial makes version 2, recorded with the saver's name,
            // and marks just that device as modified.
            await service.SaveDeviceList("DV1", new List<DeviceDto> { Device("Camera", "C-2"), Device("Pump", "P-1") }, "bob");
            var history = await service.GetAllDeviceHistory("DV1");
            var latest = history.Single(h => h.Version == 2);
            Assert.Equal("bob", latest.Who);
            Assert.Equal(DeviceChangeTracking.Modified, latest.Devices.Single(d => d.Name == "Camera").ChangeTracking);
            Assert.Equal(DeviceChangeTracking.None, latest.Devices.Single(d => d.Name == "Pump").ChangeTracking);
        }

        [Fact]
        public async Task ReportRunner_WritesTheLatestTestSummaryAsPdf()
        {
            var results = _data.Container.Resolve<ISolmetoCalResults>();
            await results.AddOrUpdate(new LedStatusTestResults("RP1", "Bench", "", "1.0", "tester", "", true));
            // Two results are stored for the same instrument before the summary is generated.
            await results.AddOrUpdate(BottomCalibration("RP1", 1, 2, 3));

            var pdf = Path.Combine(_data.Root, "RP1_Summary.pdf");
            await _data.Container.Resolve<IReportRunner>().GenerateInstrumentLatestTestSummary(new InstrumentDto("Bench", "RP1"),
                new List<string> { "Instrument", "Serial Number" }, new List<double> { 100, 100 },
                new List<List<string>> { new List<string> { "Bench", "RP1" } }, "Latest Test Summary", pdf);

            Assert.True(File.Exists(pdf));
            // Checking the first five bytes for the PDF signature is enough to show a PDF file was
            // written, without parsing it.
            var head = new byte[5];
            using (var s = File.OpenRead(pdf))
                s.Read(head, 0, 5);
            Assert.Equal("%PDF-", System.Text.Encoding.ASCII.GetString(head));
        }

        /// <summary>
        /// A power step whose single limit runs from 20 to 40, with zero current and voltage at the
        /// start event and the given readings at hold-time completion.
        /// </summary>
        private static ExecutedThermalStep PowerStep(double current, double voltage)
        {
            var step = Serialization.FromJson<ThermalStep>(
                "{\"Name\":\"Power\",\"DeviceID\":\"Main\",\"ControlChannels\":[1]," +
                "\"PerformanceCriteria\":{\"Type\":\"Power\",\"Limits\":[{\"Name\":\"Main Power\",\"Start\":20.0,\"End\":40.0}]}}");
            var start = new Dictionary<string, double> { [TCMDataLabels.MainOutputCurrentCH1] = 0, [TCMDataLabels.MainOutputVoltageCH1] = 0 };
            var end = new Dictionary<string, double> { [TCMDataLabels.MainOutputCurrentCH1] = current, [TCMDataLabels.MainOutputVoltageCH1] = voltage };
            return new ExecutedThermalStep(step)
            {
                Events = new List<ThermalStepEvent>
                {
                    new ThermalStepEvent { EventType = ThermalStepEventType.StepStarted, MonitoringData = start },
                    new ThermalStepEvent { EventType = ThermalStepEventType.HoldTimeCompleted, MonitoringData = end },
                }
            };
        }

        [Fact]
        public void ThermalPerformance_InSpecTracePassesAndOutOfSpecFails()
        {
            // At 2.5 A and 12 V the end power is 30.0 W, inside 20 to 40, so the step passes and
            // the summary shows that power.
            Assert.True(ThermalPerformanceEvaluator.Evaluate(PowerStep(2.5, 12), null, out string summary));
            Assert.Equal("Power:  30.0 W", summary);

            // At 4 A and 12 V the power is 48 W, above 40, so the step fails and its single report
            // line is flagged out of tolerance.
            Assert.False(ThermalPerformanceEvaluator.Evaluate(PowerStep(4, 12), null, null, out _, out List<string> report, out _));
            Assert.EndsWith("OUT OF TOLERANCE", report.Single());
        }

        [Fact]
        public void TemperatureCartridge_CalibratesOnTheSimulatedNICard()
        {
            // A cartridge file with three lane sensors on AI lines 0-2, read back as the app loads it.
            var dir = Path.Combine(_data.Root, "Cartridge");
            Directory.CreateDirectory(dir);
            var written = new TemperatureCartridge();
            for (int line = 0; line < 3; line++)
                written.ChannelSensors.Add(new ChannelSensor("S" + line, line, new Poly2Conversion("°C", new List<double> { 0, 1, 0 }), "°C", 1, line + 1));
            Serialization.ToJsonFile(Path.Combine(dir, "TemperatureCartridge.json"), written);

            var cartridge = TemperatureCartridge.Load(dir);
            Assert.False(cartridge.IsCalibrated);
            try
            {
                Assert.True(cartridge.Initialize(true, "Dev1"));
                // With averaging on, readings come from the once-a-second read timer.
                var wait = System.Diagnostics.Stopwatch.StartNew();
                // Polls every 100 ms until the timer has stored a first reading, giving up after
                // 10 seconds.
                while (cartridge.LastReadTimeStamp == default(DateTimeOffset) && wait.Elapsed < TimeSpan.FromSeconds(10))
                    System.Threading.Thread.Sleep(100);
                var sensors = cartridge.GetSensorReadings();
                Assert.Equal(3, sensors.Count);
                // All three lines must give raw values within the band the simulated card
                // produces.
                Assert.All(sensors, s => Assert.InRange(s.RawValue, 0.65, 1.88));

                // Too few reference points: no sensor can be fitted and nothing is recorded.
                cartridge.InitCalibration();
                foreach (var s in sensors)
                    cartridge.AddCalibrationPoint(s.Label, new CalibrationPair { Measured = 1.0, Expected = 35 });
                // One point per sensor cannot fit a curve, so Calibrate returns false and leaves
                // the cartridge uncalibrated.
                Assert.False(cartridge.Calibrate());
                Assert.False(cartridge.IsCalibrated);

                // Reference points on T = 10 + 20 m + 5 m^2 for every sensor.
                cartridge.InitCalibration();
                // The expected values are 26.45 at 0.7, 35 at 1.0 and 51.25 at 1.5; three points
                // fix a quadratic exactly.
                foreach (var measured in new[] { 0.7, 1.0, 1.5 })
                    foreach (var s in sensors)
                        cartridge.AddCalibrationPoint(s.Label, new CalibrationPair { Measured = measured, Expected = 10 + 20 * measured + 5 * measured * measured });

                Assert.True(cartridge.Calibrate());
                Assert.True(cartridge.IsCalibrated);
                // A successful calibration records the serial of the card it was made on.
                Assert.Equal(cartridge.ConnectedNICardSN, cartridge.NICardSN);
                // Each fitted conversion must reproduce the curve between the points: at 1.2 it
                // gives 10 + 24 + 7.2 = 41.2, to six decimals.
                Assert.All(sensors, s => Assert.Equal(10 + 20 * 1.2 + 5 * 1.44, s.Conversion.Convert(1.2), 6));
            }
            finally
            {
                // Closing in finally stops the read timer and releases the card even when an
                // assertion above fails.
                cartridge.Close();
            }
        }

        [Fact]
        public async Task ReportRunner_TestTableSpreadsItsRelativeColumnWidthsAcrossThePage()
        {
            var results = _data.Container.Resolve<ISolmetoCalResults>();
            await results.AddOrUpdate(new LedStatusTestResults("RP2", "Bench", "", "1.0", "tester", "", true));

            var pdf = Path.Combine(_data.Root, "RP2_Summary.pdf");
            await _data.Container.Resolve<IReportRunner>().GenerateInstrumentLatestTestSummary(new InstrumentDto("Bench", "RP2"),
                new List<string> { "Instrument", "Serial Number" }, new List<double> { 1, 1 },
                new List<List<string>> { new List<string> { "Bench", "RP2" } }, "Latest Test Summary", pdf);

            // The cells of the test table's header row (the topmost rectangles on its page): ReportRunner's
            // 11 widths add up to 208 and share the page's width less the 10-point side margins, so the
            // Result column (width 8) is 8/208 of it, not 8 points.
            using (var doc = PdfSharp.Pdf.IO.PdfReader.Open(pdf, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
            {
                var page = doc.Pages[doc.PageCount - 1];
                // Each "re" operator draws a rectangle whose operands are x, y, width and height;
                // integers and reals are both turned into numbers.
                var cells = PdfSharp.Pdf.Content.ContentReader.ReadContent(page).OfType<PdfSharp.Pdf.Content.Objects.COperator>()
                    .Where(op => op.OpCode.Name == "re")
                    .Select(op => op.Operands.Select(o => o is PdfSharp.Pdf.Content.Objects.CReal r ? r.Value : ((PdfSharp.Pdf.Content.Objects.CInteger)o).Value).ToArray())
                    .ToList();
                var top = cells.Max(c => c[1]);
                // A cell can be drawn twice at the same position, background then border, so
                // grouping by x and keeping one rectangle leaves one per column.
                var header = cells.Where(c => c[1] == top).GroupBy(c => c[0]).Select(g => g.First()).OrderBy(c => c[0]).ToList();

                var tableWidth = page.Width.Point - 20;
                Assert.Equal(11, header.Count);
                Assert.Equal(tableWidth, header.Sum(c => c[2]), 1);
                // Index 9 is the tenth column, the Result column. On a page 595 points wide, for
                // example, the table is 575 points wide and this column would be 575 × 8 / 208,
                // about 22.1 points.
                Assert.Equal(tableWidth * 8 / 208, header[9][2], 1);
            }
        }
    }
}
