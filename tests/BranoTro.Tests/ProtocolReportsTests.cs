/*
 * Each test builds a small protocol from the Op, Step and Protocol helpers, runs it on a
 * ProtocolEngine whose NoOp and Wait handlers record operation IDs in _ran, and waits for one of
 * the four end events, which End records. Tests that need a user command first wait until the
 * operation's NextCommand is enabled and then apply NEXT, GOTO, BACK or CANCEL by the operation's
 * GUID. The checks are the recorded order, the end word and the protocol and step states. The last
 * three tests build a finished run or a calibration table, write a PDF, and read it back with
 * PdfSharp for its page count and orientation.
 */
using BranoTro.Common;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.ExceptionHandler;
using BranoTro.Experiment;
using BranoTro.InsProtocol;
using BranoTro.Reports;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BranoTro.Tests
{
    /// <summary>
    /// A small protocol run through ProtocolEngine the way BranoTro.InsControl's ConfigureProtocolEngine sets it up
    /// (protocol logger, one handler per operation type, user-attention handlers), and NEXT/GOTO/BACK/CANCEL
    /// applied as .4's protocol commands apply them.
    /// </summary>
    public class ProtocolReportsTests
    {
        /// <summary>
        /// Upper bound for every wait in these tests, so a run that stalls fails its test after ten
        /// seconds instead of hanging.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test gets its own
        /// engine, queue and end signal.
        /// </summary>
        private readonly ProtocolEngine _engine = new ProtocolEngine { ProtocolLogger = log4net.LogManager.GetLogger("Protocol") };
        /// <summary>
        /// RunProtocol returns before the run ends, since the tests wait on _ended afterwards, so
        /// the handlers fill this queue while the test thread reads it.
        /// </summary>
        private readonly ConcurrentQueue<string> _ran = new ConcurrentQueue<string>();
        /// <summary>
        /// Set by End. A test that runs a second protocol on the same engine has to Reset it first,
        /// or Ended returns at once with the first run's result.
        /// </summary>
        private readonly ManualResetEventSlim _ended = new ManualResetEventSlim(false);
        /// <summary>
        /// Word for whichever end event fired: "completed", "cancelled", "aborted" or "errored". It
        /// is read only after _ended has been signalled.
        /// </summary>
        private string _endedBy;
        private ProtocolEngineEventArgs _endedArgs;

        public ProtocolReportsTests()
        {
            // Op gives every operation IOP_NoOp and the drain back operation uses IOP_Wait, so
            // these two handlers see all operations the tests build.
            _engine.RegisterOperationHandler(ProtocolOperationType.IOP_NoOp, Record);
            _engine.RegisterOperationHandler(ProtocolOperationType.IOP_Wait, Record);
            // User-attention operations are accepted without being recorded, so they never show up
            // in _ran.
            _engine.RegisterOperationHandler(ProtocolOperationType.IOP_EnableUserAttention, args => true);
            _engine.RegisterOperationHandler(ProtocolOperationType.IOP_DisableUserAttention, args => true);
            _engine.ProtocolCompleted += (s, e) => End("completed", e);
            _engine.ProtocolCancelled += (s, e) => End("cancelled", e);
            _engine.ProtocolAborted += (s, e) => End("aborted", e);
            _engine.ProtocolErrored += (s, e) => End("errored", e);
        }

        private bool Record(ProtocolEngineHandlerArgs args)
        {
            // The engine also calls handlers with ValidateOnly set, as the heating test's handler
            // relies on. Skipping those calls leaves _ran holding only operations that actually
            // ran.
            if (!args.ValidateOnly)
            {
                _ran.Enqueue(args.Operation.OperationID);
            }
            // Always succeeds, so any failure or stop in these runs comes from commands,
            // conditions or missing handlers, never from this handler.
            return true;
        }

        private void End(string how, ProtocolEngineEventArgs e)
        {
            // Both fields are written before Set, so a test that returns from Wait sees the result
            // of the run that signalled.
            _endedBy = how;
            _endedArgs = e;
            _ended.Set();
        }

        /// <summary>
        /// AUTO operations move on by themselves, while NEXT operations wait until
        /// ApplyOperationNextCommand is called with their GUID.
        /// </summary>
        private static ProtocolOperation Op(string id, ProtocolAdvance advance = ProtocolAdvance.AUTO)
        {
            return new ProtocolOperation { OperationID = id, Name = id, InstrumentOperationID = ProtocolOperationType.IOP_NoOp, AdvanceType = advance };
        }

        /// <summary>
        /// onSuccess names the StepID that follows. Every test passes null for its last step.
        /// </summary>
        private static ProtocolStep Step(string id, string onSuccess, params ProtocolOperation[] operations)
        {
            return new ProtocolStep { StepID = id, Name = id, StepOnSuccess = onSuccess, Operations = operations.ToList() };
        }

        private static InstrumentProtocol Protocol(params ProtocolStep[] steps)
        {
            return new InstrumentProtocol { Name = "test protocol", Steps = steps.ToList() };
        }

        private string Ended()
        {
            Assert.True(_ended.Wait(Wait), "protocol did not end");
            return _endedBy;
        }

        /// <summary>
        /// Polls until the engine enables the operation's NEXT command, which is the point where it
        /// is waiting for the user.
        /// </summary>
        private static void WaitingForNext(ProtocolOperation op)
        {
            Assert.True(SpinWait.SpinUntil(() => op.NextCommand.Enabled, Wait), op.OperationID + " never waited for NEXT");
        }

        [Fact]
        public void Protocol_runs_every_step_in_order_to_completion()
        {
            // Three AUTO steps chained by StepOnSuccess, so the run should record door-1, door-2,
            // load-1, scan-1 with no commands applied.
            var protocol = Protocol(
                Step("DOOR", "LOAD", Op("door-1"), Op("door-2")),
                Step("LOAD", "SCAN", Op("load-1")),
                Step("SCAN", null, Op("scan-1")));

            _engine.RunProtocol(protocol);

            Assert.Equal("completed", Ended());
            Assert.Equal(new[] { "door-1", "door-2", "load-1", "scan-1" }, _ran.ToArray());
            Assert.Equal(ProtocolState.COMPLETED, protocol.State);
            Assert.All(protocol.Steps, s => Assert.Equal(ProtocolState.COMPLETED, s.State));
            Assert.NotNull(protocol.CompletedTime);
        }

        [Fact]
        public void Next_moves_a_manual_operation_on_to_the_next_step()
        {
            var prompt = Op("insert-cartridge", ProtocolAdvance.NEXT);
            var protocol = Protocol(Step("INSERT", "RUN", prompt), Step("RUN", null, Op("run-1")));

            _engine.RunProtocol(protocol);
            WaitingForNext(prompt);
            // Gives the engine time to move on wrongly. _ran must still hold only the prompt and
            // the active step must still be INSERT.
            Thread.Sleep(300);
            Assert.Equal(new[] { "insert-cartridge" }, _ran.ToArray());
            Assert.Equal("INSERT", protocol.GetActiveProtocolStep()?.StepID);

            _engine.ApplyOperationNextCommand(prompt.GUID);

            Assert.Equal("completed", Ended());
            Assert.Equal(new[] { "insert-cartridge", "run-1" }, _ran.ToArray());
        }

        [Fact]
        public void Goto_takes_the_step_on_goto_instead_of_the_step_on_success()
        {
            var prompt = Op("ask", ProtocolAdvance.NEXT);
            var ask = Step("ASK", "NORMAL", prompt);
            // GOTO follows StepOnGoto, so the run goes ASK then SHORTCUT, and NORMAL (Steps[1]) is
            // never entered and stays PENDING.
            ask.StepOnGoto = "SHORTCUT";
            var protocol = Protocol(ask, Step("NORMAL", null, Op("normal-1")), Step("SHORTCUT", null, Op("shortcut-1")));

            _engine.RunProtocol(protocol);
            WaitingForNext(prompt);
            Assert.True(prompt.GotoCommand.Enabled);
            _engine.ApplyOperationGotoCommand(prompt.GUID);

            Assert.Equal("completed", Ended());
            Assert.Equal(new[] { "ask", "shortcut-1" }, _ran.ToArray());
            Assert.Equal(ProtocolState.PENDING, protocol.Steps[1].State);
        }

        [Fact]
        public void Next_moves_on_from_a_step_with_a_goto_target_when_its_operation_offers_no_goto()
        {
            var prompt = Op("ask", ProtocolAdvance.NEXT);
            // With the operation offering no GotoCommand, NEXT still follows StepOnSuccess to
            // NORMAL even though the step has a goto target.
            prompt.GotoCommand = null;
            var ask = Step("ASK", "NORMAL", prompt);
            ask.StepOnGoto = "SHORTCUT";
            var protocol = Protocol(ask, Step("NORMAL", null, Op("normal-1")), Step("SHORTCUT", null, Op("shortcut-1")));

            _engine.RunProtocol(protocol);
            WaitingForNext(prompt);
            _engine.ApplyOperationNextCommand(prompt.GUID);

            Assert.Equal("completed", Ended());
            Assert.Equal(new[] { "ask", "normal-1" }, _ran.ToArray());
        }

        [Fact]
        public void Back_runs_the_back_operations_and_repeats_the_step_from_the_back_operation()
        {
            var fill = Op("fill");
            var check = Op("check", ProtocolAdvance.NEXT);
            // BACK runs the back operations and then goes back to the operation named here, in the
            // same step. Trace: fill, check, BACK, drain, fill, check.
            check.BackOperationID = "fill";
            // IOP_Wait goes to Record, so the back operation appears in _ran between the two
            // passes.
            check.BackOperations.Add(new ProtocolOperation { OperationID = "drain", Name = "drain", InstrumentOperationID = ProtocolOperationType.IOP_Wait });
            var protocol = Protocol(Step("FILL", "DONE", fill, check), Step("DONE", null, Op("done-1")));

            _engine.RunProtocol(protocol);
            WaitingForNext(check);
            _engine.ApplyOperationBackCommand(check.GUID);

            // Waits until check has run a second time and is again waiting for NEXT, before
            // checking the full sequence.
            Assert.True(SpinWait.SpinUntil(() => _ran.Count(x => x == "check") == 2 && check.NextCommand.Enabled, Wait));
            Assert.Equal(new[] { "fill", "check", "drain", "fill", "check" }, _ran.ToArray());
            Assert.Equal("FILL", protocol.GetActiveProtocolStep()?.StepID);

            _engine.ApplyOperationNextCommand(check.GUID);
            Assert.Equal("completed", Ended());
            Assert.Equal("done-1", _ran.Last());
        }

        [Fact]
        public void Cancel_ends_the_step_and_runs_its_step_on_cancel()
        {
            var prompt = Op("levitate", ProtocolAdvance.NEXT);
            var levitate = Step("LEVITATE", "SCAN", prompt);
            // CANCEL runs UNLOAD instead of the success step SCAN. The run still ends as
            // cancelled, and SCAN (Steps[1]) stays PENDING.
            levitate.StepOnCancel = "UNLOAD";
            var protocol = Protocol(levitate, Step("SCAN", null, Op("scan-1")), Step("UNLOAD", null, Op("unload-1")));

            _engine.RunProtocol(protocol);
            WaitingForNext(prompt);
            _engine.ApplyCancelCommand();

            Assert.Equal("cancelled", Ended());
            Assert.Equal(new[] { "levitate", "unload-1" }, _ran.ToArray());
            Assert.Equal(ProtocolState.CANCELLED, protocol.State);
            Assert.Equal(ProtocolState.CANCELLED, levitate.State);
            Assert.Equal(ProtocolState.PENDING, protocol.Steps[1].State);
        }

        [Fact]
        public void Cancel_is_refused_when_no_protocol_is_running()
        {
            var protocol = Protocol(Step("ONLY", null, Op("only-1")));
            _engine.RunProtocol(protocol);
            Assert.Equal("completed", Ended());

            // After the run has completed, cancelling throws instead of being ignored, and the
            // message contains "not running".
            var e = Assert.Throws<BranoTroException>(() => _engine.ApplyCancelCommand());
            Assert.Contains("not running", e.Message);
        }

        [Fact]
        public void An_operation_type_without_a_handler_fails_validation_before_the_run()
        {
            var op = Op("heat");
            // No handler is registered for this type in the constructor, so RunProtocol throws at
            // once, the protocol is ERRORED and nothing is recorded.
            op.InstrumentOperationID = ProtocolOperationType.IOP_StartPostRunHeating;
            var protocol = Protocol(Step("HEAT", null, op));

            Assert.Throws<BranoTroException>(() => _engine.RunProtocol(protocol));
            Assert.Equal(ProtocolState.ERRORED, protocol.State);
            Assert.Empty(_ran);
        }

        [Fact]
        public void A_step_precondition_that_is_not_met_stops_the_protocol_with_an_error()
        {
            var doorClosed = false;
            // The handler returns the captured false, so PREP runs and then SCAN's DOOR_CLOSE
            // precondition stops the run before scan-1.
            _engine.RegisterConditionHandler(ProtocolStepCondition.DOOR_CLOSE, c => doorClosed);
            var scan = Step("SCAN", null, Op("scan-1"));
            scan.PreConditions = new List<ProtocolStepCondition> { ProtocolStepCondition.DOOR_CLOSE };
            var protocol = Protocol(Step("PREP", "SCAN", Op("prep-1")), scan);

            _engine.RunProtocol(protocol);

            Assert.Equal("errored", Ended());
            Assert.Equal(new[] { "prep-1" }, _ran.ToArray());
            Assert.Equal(ProtocolState.ERRORED, protocol.State);
            Assert.Equal(ProtocolState.ERRORED, scan.State);
        }

        [Fact]
        public void A_background_module_error_aborts_the_run_and_does_not_fail_the_next_run()
        {
            var prompt = Op("image", ProtocolAdvance.NEXT);
            var first = Protocol(Step("IMAGE", null, prompt));
            _engine.RunProtocol(first);
            WaitingForNext(prompt);

            _engine.AbortProtocolWithError(new BranoTroException(SolmetoErrorCodes.BRANOTRO_ERROR, "camera lost"));
            // The operation still waits for the user's NEXT before the engine ends the run as aborted.
            _engine.ApplyOperationNextCommand(prompt.GUID);
            Assert.Equal("aborted", Ended());
            Assert.Equal(ProtocolState.ABORTED, first.State);

            // Clears the first run's signal so that Ended waits for the second run to end.
            _ended.Reset();
            var second = Protocol(Step("AGAIN", null, Op("again-1")));
            _engine.RunProtocol(second);
            Assert.Equal("completed", Ended());
            Assert.Equal("again-1", _ran.Last());
        }

        [Fact]
        public void An_operation_that_fails_without_a_next_command_aborts_the_run()
        {
            // Returns true during validation and false when the operation runs, so it passes the
            // pre-run check and then fails.
            _engine.RegisterOperationHandler(ProtocolOperationType.IOP_StartPostRunHeating, args => args.ValidateOnly);
            var heat = Op("heat");
            heat.InstrumentOperationID = ProtocolOperationType.IOP_StartPostRunHeating;
            // With no NEXT command to wait on, the failed operation makes the engine abort the
            // run.
            heat.NextCommand = null;
            var protocol = Protocol(Step("HEAT", null, heat));

            _engine.RunProtocol(protocol);

            Assert.Equal("aborted", Ended());
            Assert.Equal(ProtocolState.ABORTED, protocol.State);
        }

        /// <summary>
        /// Checks that the file exists and starts with the "%PDF" header, then opens it in Import
        /// mode. It returns the page count and whether the first page is wider than it is tall.
        /// </summary>
        private static (int pages, bool landscape) ReadPdf(string path)
        {
            Assert.True(File.Exists(path));
            Assert.Equal("%PDF", Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, 4));
            using (var doc = PdfSharp.Pdf.IO.PdfReader.Open(path, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
            {
                return (doc.PageCount, doc.Pages[0].Width.Point > doc.Pages[0].Height.Point);
            }
        }

        /// <summary>
        /// A completed two-lane run: lane 1 has a bright-field image from the final scan, lane 2 was
        /// enabled but has no image.
        /// </summary>
        private static (ExperimentData, ExperimentImageSet) GeneratedRun()
        {
            var protocol = Protocol(Step("LEVITATION", null, Op("lev-1")));
            // The report run needs a finished protocol, so CompletedTime is set by hand instead of
            // by running the protocol.
            protocol.CompletedTime = DateTimeOffset.Now;
            var ed = new ExperimentData { ExperimentName = "Run 42", Barcode = "CART-0042", User = "operator", Notes = "generated in a test" };
            ed.SetInstrumentProtocol(protocol, Temperature.Ambient);
            // Both lanes are enabled, but only channel 1 gets an image below, so the report covers
            // one lane with an image and one without.
            ed.Samples.Add(new ExperimentSampleData { Channel = 1, Enabled = true, Name = "S1", SplitValue = 10 });
            ed.Samples.Add(new ExperimentSampleData { Channel = 2, Enabled = true, Name = "S2" });

            var image = new LxImage
            {
                ImageWidth = 64,
                ImageHeight = 32,
                PixelByteDepth = 1,
                CaptureTime = DateTimeOffset.Now,
                CaptureMode = new ImagingModeEx { Name = ImagingModeName.Brightfield },
                ChannelInfo = new ChannelInfo { StepID = "LEVITATION", Channel = 1, SampleName = "S1", CartridgeScanIndex = 1 },
            };
            // One byte per pixel (PixelByteDepth 1) for 64 x 32 pixels, which is 2048 bytes.
            var pixels = new byte[64 * 32];
            for (int i = 0; i < pixels.Length; i++)
            {
                // (i % 64) * 4 gives a ramp across each row: column 0 is 0, column 10 is 40,
                // column 63 is 252, so every value fits in a byte.
                pixels[i] = (byte)(i % 64 * 4);
            }
            image.ImageData = pixels;
            // The set's StepID matches both the step and the image's ChannelInfo.StepID.
            var imageSet = new ExperimentImageSet { StepID = "LEVITATION" };
            imageSet.AddImage(image);
            return (ed, imageSet);
        }

        [Fact]
        public async Task PDFReportGenerator_writes_a_one_page_landscape_run_report()
        {
            var (ed, imageSet) = GeneratedRun();
            // A GUID in the file name keeps concurrent runs from clashing, and the finally block
            // removes the file whether or not the asserts pass.
            var path = Path.Combine(Path.GetTempPath(), "run-report-" + Guid.NewGuid().ToString("N") + ".pdf");
            try
            {
                var generator = new PDFReportGenerator();
                // Prepare has to come before SavePDF, as the next test shows.
                await generator.PrepareSummaryReportPDF(ed, imageSet);
                await generator.SavePDF(path);

                var (pages, landscape) = ReadPdf(path);
                Assert.Equal(1, pages);
                Assert.True(landscape);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public async Task PDFReportGenerator_refuses_to_save_before_a_report_is_prepared()
        {
            var generator = new PDFReportGenerator();
            // Saving before any report is prepared throws NullReferenceException, and so does
            // preparing with a null image set. The test pins both behaviours.
            await Assert.ThrowsAsync<NullReferenceException>(() => generator.SavePDF(Path.Combine(Path.GetTempPath(), "never.pdf")));
            await Assert.ThrowsAsync<NullReferenceException>(() => generator.PrepareSummaryReportPDF(GeneratedRun().Item1, null));
        }

        [Fact]
        public async Task Calibration_report_table_too_long_for_a_page_runs_onto_further_pages()
        {
            var folder = Path.Combine(Path.GetTempPath(), "cal-report-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "calibration.pdf");
            try
            {
                // 80 rows. Each row gets value 0.5·i to one decimal, for example i = 3 gives
                // "1.5", and every seventh row (7, 14 … 77, so 11 rows) is FAIL.
                var rows = Enumerable.Range(1, 80).Select(i => new List<string> { "Magnet " + i, (0.5 * i).ToString("0.0"), i % 7 == 0 ? "FAIL" : "PASS" }).ToList();
                // The report is disposed at the end of the using block, before ReadPdf opens the
                // file.
                using (var report = new ReportGeneratorSolmetoCal())
                {
                    // Calls follow this order: initialize, header, summary page, table, complete,
                    // update the summary, and number the pages last.
                    await report.Initialize("1.0", path, "Magnet check", "L-3", true);
                    await report.AddHeader("Magnet check", "1.0", "L-3", true);
                    await report.AddSummaryPage();
                    await report.AddTable(new List<string> { "Item", "Value", "Result" }, null, rows, "Magnets");
                    await report.CompleteReport();
                    await report.UpdateSummaryPage();
                    await report.AddPageNumbers();
                }

                var (pages, landscape) = ReadPdf(path);
                // One summary page plus a table too long for one page gives at least three pages.
                Assert.True(pages >= 3, "summary page plus at least two table pages, got " + pages);
                Assert.True(landscape);
            }
            finally
            {
                // Recursive delete removes both the PDF and its per-test folder.
                Directory.Delete(folder, true);
            }
        }
    }
}
