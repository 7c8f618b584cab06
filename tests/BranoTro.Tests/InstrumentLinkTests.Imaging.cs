/*
 * Runs an imaging step over the loopback link. The central side starts a two-step experiment and
 * waits at the imaging operation. It then sends the user's continue command, which carries
 * split-line settings. The test passes once the instrument's protocol leaves the IMAGING step and
 * its active experiment holds the sent split value and both flags.
 */
using System.Collections.Generic;
using System.Threading;
using BranoTro.CntControl;
using BranoTro.Common;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.DataModel;
using BranoTro.Experiment;
using BranoTro.InsProtocol;
using BranoTro.MessagingInterfaces;
using Unity;
using Xunit;

namespace BranoTro.Tests
{
    public partial class InstrumentLinkTests
    {
        [Fact]
        public void ImagingStepNext_CarriesSplitLinesToInstrument_AndAdvances()
        {
            var session = PairedSession();
            var protocol = InstrumentControlTests.Protocol(
                InstrumentControlTests.Step("IMAGING", "SCAN", InstrumentControlTests.Op("review", ProtocolAdvance.NEXT)),
                InstrumentControlTests.Step("SCAN", null, InstrumentControlTests.Op("scan")));
            // The experiment is read from the JSON of the instrument-side start message, so the
            // central start carries the same protocol; setting the IP makes the paired instrument
            // its target.
            var ed = Serialization.FromJson<ExperimentData>(InstrumentControlTests.Start(protocol).CommandParams[ApiConstants.apiKeys[ParamsId.experiment]]);
            ed.InstrumentIPAddress = session.IPAddress;
            _container.Resolve<CentralControl>().StartExperiment(ed);

            var engine = _container.Resolve<ProtocolEngine>();
            // The engine has to reach the review operation with its next command enabled before a
            // continue is sent, or the command would arrive at no waiting operation.
            Assert.True(SpinWait.SpinUntil(() => engine.ActiveProtocol?.GetActiveProtocolStep()?.GetActiveProtocolOperation()?.NextCommand.Enabled == true, Wait));
            // The central session's copy of the operation supplies the GUID that tells the
            // instrument which operation the command applies to.
            var operation = WaitFor(() => session.ActiveProtocolOperation?.OperationID == "review" ? session.ActiveProtocolOperation : null);

            // As BranoTro.UI ImagingViewModel.SendNextMessage sends the user's "next".
            var msg = new CommandMessage(CommandType.ResetOperation);
            msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.OperationGuid], operation.GUID.ToString());
            // The test expects 12.5 back as the first sample's SplitValue and both true flags back
            // on the experiment.
            msg.CommandParamObjects.Add(ApiConstants.apiKeys[ParamsId.SplitLineValues], new List<double> { 12.5 });
            msg.CommandParamObjects.Add(ApiConstants.apiKeys[ParamsId.IndividualSplitLines], true);
            msg.CommandParamObjects.Add(ApiConstants.apiKeys[ParamsId.IndividualSampleCollection], true);
            msg.TargetIPAddress = session.IPAddress;
            _container.Resolve<CentralControl>().SendToInstrument(msg);

            Assert.True(SpinWait.SpinUntil(() => engine.ActiveProtocol.GetActiveProtocolStep()?.StepID != "IMAGING", Wait), "the imaging step did not move on");
            var experiment = _instrument.InstrumentData.ActiveExperiment;
            Assert.Equal(12.5, experiment.Samples[0].SplitValue);
            Assert.True(experiment.IndividualSplitLines);
            Assert.True(experiment.IndividualSampleCollection);
        }
    }
}
