/*
 * These tests drive the instrument app's main-screen view model against a real InstrumentControl
 * and a running ProtocolEngine. All of them are bound into a fresh Unity container that replaces
 * UnityIoC.AppContainer for each test and is put back in Dispose. xUnit builds a new instance per
 * test, so the engine, the completion event and the view model never carry over between tests. The
 * protocol tests start a two-step protocol that stops on a NEXT prompt, then press OK and check
 * what InstrumentControl sent and whether the engine finished. The other tests set InstrumentData
 * flags and check the button, its label and the shown text.
 */
using System;
using System.Linq;
using System.Threading;
using BranoTro.Common;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.Common.Strings.Properties;
using BranoTro.Experiment;
using BranoTro.InsControl;
using BranoTro.InsProtocol;
using BranoTro.MessagingInterfaces;
using BrineTo.DataModel;
using BrineTo.ViewModels;
using Prism.Events;
using Unity;
using Xunit;

namespace BranoTro.Tests
{
    /// <summary>
    /// Runs alone: the instrument app's view models and InstrumentControl resolve InstrumentData,
    /// InstrumentControl and ProtocolEngine through the process-wide UnityIoC.AppContainer.
    /// </summary>
    [CollectionDefinition("BrineToApp", DisableParallelization = true)]
    public class BrineToAppCollection
    {
    }

    /// <summary>
    /// The instrument app's main-screen view model (BrineTo MainWindowViewModel) over the singletons
    /// App.RegisterTypes registers: the context button (OKCommand) sends the protocol Next command
    /// to a real InstrumentControl, which applies it to the running ProtocolEngine; it unlocks a
    /// locked instrument and acknowledges the test button. The view model is built without a region
    /// manager (navigation needs WPF, which Mono cannot load).
    /// </summary>
    [Collection("BrineToApp")]
    public class BrineToAppTests : IDisposable
    {
        /// <summary>
        /// Upper bound for every spin-wait and completion wait, so a protocol that never reaches
        /// the expected state fails the assertion instead of hanging the run.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Field initialisers run before the constructor body, so this captures the container that
        /// was in place before the test swaps in its own.
        /// </summary>
        private readonly IUnityContainer _previousContainer = UnityIoC.AppContainer;
        private readonly InstrumentData _instrumentData = new InstrumentData();
        private readonly ProtocolEngine _engine = new ProtocolEngine { ProtocolLogger = log4net.LogManager.GetLogger("Protocol") };
        private readonly InstrumentControl _instrumentControl;
        /// <summary>
        /// Set only by the engine's ProtocolCompleted handler; the tests wait on it to learn that
        /// the protocol ran past its last step.
        /// </summary>
        private readonly ManualResetEventSlim _completed = new ManualResetEventSlim(false);
        private readonly MainWindowViewModel _viewModel;

        public BrineToAppTests()
        {
            var container = new UnityContainer();
            container.RegisterInstance<IEventAggregator>(new EventAggregator());
            container.RegisterInstance(_instrumentData);
            container.RegisterInstance(_engine);
            // Assigned before InstrumentControl is constructed on the next line, because it
            // resolves its dependencies through this static.
            UnityIoC.AppContainer = container;

            _instrumentControl = new InstrumentControl();
            // Registered before the view model is built, so the view model resolves this same
            // instance, whose LastCommand the tests read.
            container.RegisterInstance(_instrumentControl);

            // Each handler returns true at once, so an operation of these types succeeds without
            // doing anything; Op gives every operation IOP_NoOp.
            _engine.RegisterOperationHandler(ProtocolOperationType.IOP_NoOp, args => true);
            _engine.RegisterOperationHandler(ProtocolOperationType.IOP_EnableUserAttention, args => true);
            _engine.RegisterOperationHandler(ProtocolOperationType.IOP_DisableUserAttention, args => true);
            _engine.ProtocolCompleted += (s, e) => _completed.Set();

            _viewModel = new MainWindowViewModel(null);
        }

        public void Dispose()
        {
            UnityIoC.AppContainer = _previousContainer;
        }

        /// <summary>
        /// The id doubles as the display name; only the advance type differs between the operations
        /// of the test protocol.
        /// </summary>
        private static ProtocolOperation Op(string id, ProtocolAdvance advance)
        {
            return new ProtocolOperation { OperationID = id, Name = id, InstrumentOperationID = ProtocolOperationType.IOP_NoOp, AdvanceType = advance };
        }

        /// <summary>
        /// A protocol whose first step waits for NEXT on its only operation, run as the active
        /// experiment's protocol.
        /// </summary>
        private ProtocolOperation RunProtocolWaitingForNext(out InstrumentProtocol protocol)
        {
            // The engine holds on this operation until Next is applied for its GUID; the step then
            // moves on through StepOnSuccess to RUN, whose AUTO operation advances without input.
            var prompt = Op("insert-cartridge", ProtocolAdvance.NEXT);
            // Its Next is answered on the instrument, so the main screen shows the button.
            prompt.NextCommand.OnInstrument = true;
            protocol = new InstrumentProtocol
            {
                Name = "test protocol",
                Steps = new[]
                {
                    new ProtocolStep { StepID = "INSERT", Name = "INSERT", StepOnSuccess = "RUN", Operations = new[] { prompt }.ToList() },
                    new ProtocolStep { StepID = "RUN", Name = "RUN", Operations = new[] { Op("run-1", ProtocolAdvance.AUTO) }.ToList() },
                }.ToList()
            };
            // The experiment is made active before the run starts, so the view model already sees
            // it when the engine raises its first operation event.
            var experiment = new ExperimentData { ExperimentName = "run" };
            experiment.SetInstrumentProtocol(protocol, Temperature.Ambient);
            _instrumentData.ActiveExperiment = experiment;
            _engine.RunProtocol(protocol);
            // RunProtocol returns before the prompt is reached, so this polls until the engine
            // enables the prompt's NextCommand, failing after Wait.
            Assert.True(SpinWait.SpinUntil(() => prompt.NextCommand.Enabled, Wait), "the prompt never waited for NEXT");
            return prompt;
        }

        [Fact]
        public void OkCommand_SendsProtocolNextToInstrumentControl_AndTheProtocolMovesOn()
        {
            ProtocolOperation prompt = RunProtocolWaitingForNext(out InstrumentProtocol protocol);
            // The engine's operation event shows the Next button, enabled while the operation waits.
            Assert.True(SpinWait.SpinUntil(() => _viewModel.ShowNextButton && _viewModel.EnableNextButton, Wait));
            Assert.True(_viewModel.OKCommand.CanExecute());

            _viewModel.OKCommand.Execute();

            // LastCommand stays null until InstrumentControl sends something, which the negative
            // tests below rely on.
            CommandMessage sent = _instrumentControl.LastCommand;
            Assert.NotNull(sent);
            Assert.Equal((int)CommandType.PROTOCOL_NEXT_COMMAND, sent.CommandID);
            // The operation is identified by its GUID in string form under the OperationGuid key,
            // so the engine can match Next to this prompt.
            Assert.Equal(prompt.GUID.ToString(), sent.CommandParams[ApiConstants.apiKeys[ParamsId.OperationGuid]]);
            Assert.Equal(_instrumentData.IPAddress, sent.TargetIPAddress);
            // Completion proves the whole path: the sent Next reached the engine, released INSERT,
            // and the AUTO operation in RUN finished.
            Assert.True(_completed.Wait(Wait), "the protocol did not move on after Next");
            Assert.Equal(ProtocolState.COMPLETED, protocol.State);
        }

        [Fact]
        public void OkCommand_SendsNothing_WhileTheActiveOperationDoesNotWaitForNext()
        {
            ProtocolOperation prompt = RunProtocolWaitingForNext(out InstrumentProtocol protocol);
            // With Next disabled, the view model treats the operation as not waiting, even though
            // the engine is still stopped on it.
            prompt.NextCommand.Enabled = false;

            _viewModel.OKCommand.Execute();

            Assert.Null(_instrumentControl.LastCommand);
            // A short 300 ms wait is enough to show the protocol did not advance; the step check
            // below confirms it is still on INSERT.
            Assert.False(_completed.Wait(300));
            Assert.Equal("INSERT", protocol.GetActiveProtocolStep()?.StepID);
            // Applying Next on the engine directly shows the prompt was still waiting all along,
            // and lets the run finish inside this test.
            _engine.ApplyOperationNextCommand(prompt.GUID);
            Assert.True(_completed.Wait(Wait));
        }

        [Fact]
        public void SampleNames_AreCompleteWhenTheInstrumentViewIsToldTheyChanged()
        {
            var instrumentView = new InstrumentViewModel(null);
            string[] shown = null;
            instrumentView.PropertyChanged += (s, e) =>
            {
                // The names are copied at the moment the event fires, so the assertion checks what
                // the view saw then, not the list's later state.
                if (e.PropertyName == nameof(InstrumentViewModel.SampleNames)) shown = instrumentView.SampleNames.ToArray();
            };
            var experiment = new ExperimentData { ExperimentName = "run" };
            experiment.Samples.Add(new ExperimentSampleData { Enabled = true, Name = "blood" });
            // A null sample slot is shown as "Not used", as the expected array shows.
            experiment.Samples.Add(null);

            _instrumentData.ActiveExperiment = experiment;

            Assert.Equal(new[] { "blood", "Not used" }, shown);
        }

        [Fact]
        public void OkCommand_OnALockedInstrument_UnlocksItToInitializing()
        {
            // A locking check alone is enough for the Next button to appear, with the unlock label
            // instead of a protocol prompt.
            _instrumentData.InstrumentState = InstrumentState.CheckLocking;
            Assert.True(_viewModel.ShowNextButton);
            Assert.Equal(BranoTroStrings.UnlockedButtonLabel, _viewModel.NextButtonLabel);

            _viewModel.OKCommand.Execute();

            Assert.Equal(InstrumentState.Initializing, _instrumentData.InstrumentState);
            Assert.False(_viewModel.ShowNextButton);
            Assert.Equal(BranoTroStrings.STATUS_Initializing, _viewModel.ExperimentName);
            // Unlocking is handled in the view model and InstrumentData only; nothing is sent to
            // the instrument.
            Assert.Null(_instrumentControl.LastCommand);
        }

        [Fact]
        public void TestButton_ShowsOk_AndOkAcknowledgesThePress()
        {
            _viewModel.ExperimentName = "before";
            // Raising the test-button flag takes over the button and the text, hiding the previous
            // experiment name.
            _instrumentData.TestButton = true;
            Assert.True(_viewModel.ShowNextButton);
            Assert.True(_viewModel.OKCommand.CanExecute());
            Assert.Equal(BranoTroStrings.OKButtonLabel, _viewModel.NextButtonLabel);

            _viewModel.OKCommand.Execute();

            Assert.True(_instrumentData.TestButtonPressed);
            Assert.False(_viewModel.ShowNextButton);
            Assert.Equal("Button Pressed", _viewModel.ExperimentName);

            // Clearing the flag brings back the name that was shown before the press, here
            // "before".
            _instrumentData.TestButton = false;
            Assert.Equal("before", _viewModel.ExperimentName);
        }
    }
}
