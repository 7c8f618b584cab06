/*
 * Two tests follow the same pattern: start the bench, send one command through the central, wait
 * for its completion event, then store a result and read it back to check how it is judged. The
 * origin test also listens for a single detected fiducial and builds either a result with data or
 * one without, depending on what came back. The blower fan test counts the step-completion events
 * of a one-step protocol and expects it to pass. In both tests the bench is disposed in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using CommonModel = BranoTro.Common.DataModel;
using BranoTro.Common;
using BranoTro.DataModel.Event;
using BranoTro.MessagingInterfaces;
using BrineTo.DataModel;
using SolmetoCal.DataModel;
using SolmetoCal.DataModel.Results;
using Xunit;

namespace BranoTro.Tests
{
    public partial class SolmetoCalProcedureTests
    {
        [Fact]
        public void OriginCalibration_AutoDetection_IsJudgedAndStored()
        {
            StartBench();
            try
            {
                // OriginCalibrationViewModel: init through CalManager as OpticalCalibration, then its Auto command
                // (JqSystem_DetectedFiducialSetup) with the same parameters; a found fiducial comes back through
                // DetectedFiducialReturnEvent, the detection's outcome through DetectedFiducialListReturnEvent.
                InitCalSystem(CalibrateType.Optical);
                DetectedFiducial fiducial = null;
                // The handler keeps only the most recent fiducial. If several are reported, the
                // last one is the one judged, and if none is reported the variable stays null.
                var fiducialToken = _bench.Events.GetEvent<DetectedFiducialReturnEvent>().Subscribe(r => fiducial = r.fiducialCoord);
                var done = SendAndAwait<DetectedFiducialListReturnEvent, (bool success, List<DetectedFiducial> fiducials, CalibrateType calType)>(() =>
                {
                    var msg = ToInstrument(CommandType.JqSystem_DetectedFiducialSetup);
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.UPDATE_DATA_CONFIG], true.ToString());
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CALIBRATE_TYPE], CalibrateType.Optical.ToString());
                    _bench.Central.SendToInstrument(msg);
                });
                // Unsubscribing as soon as the list answer has arrived stops any later fiducial
                // event from overwriting the fiducial being judged below.
                _bench.Events.GetEvent<DetectedFiducialReturnEvent>().Unsubscribe(fiducialToken);
                // The answer is for the screen's own type, which it checks before acting.
                Assert.True(CalibrateType.Optical == done.calType, _bench.Session.StatusText);

                // The screen's two branches: a detected fiducial is judged with its data, a failed detection is
                // stored without data.
                var session = _bench.Session;
                var config = session.InstrumentConfiguration;
                // Both conditions must hold to take the data branch. For example, a successful
                // answer with no fiducial event, or a fiducial with a null DetectedPosition, falls
                // to the constructor without data.
                var result = done.success && fiducial?.DetectedPosition != null
                    ? new InstrumentOriginCalibrationResults(SN, session.InstrumentProductInfo.InstrumentName, config?.MgCore?.InstalledSerialNumber,
                        session.InstrumentProductInfo.SoftwareVersion, "tester", "",
                        new InstrumentOriginCalibrationResultsData(System.DateTimeOffset.Now, fiducial.DetectedImagingOffset, fiducial.DetectedExposureTime,
                            fiducial.DetectedPosition.Focus, fiducial.DetectedPosition.XYZ, config.SystemOriginReticleConfig.OriginFiducial.Position))
                    : new InstrumentOriginCalibrationResults(SN, session.InstrumentProductInfo.InstrumentName, config?.MgCore?.InstalledSerialNumber,
                        session.InstrumentProductInfo.SoftwareVersion, "tester", "");
                var stored = StoreAndReadBack(result);
                // Comparing the evaluation before storage with the one after it checks that
                // storing and reading back does not change how the run is judged.
                Assert.Equal(result.Evaluate(), stored.Evaluate());
                // Whichever branch produced the result, this run is expected to be judged Fail.
                Assert.Equal(EvalResult.Fail, stored.Evaluate());
            }
            finally
            {
                _bench.Dispose();
            }
        }

        [Fact]
        public void Sensors_BlowerFan_ProtocolRun_IsJudgedAndStored()
        {
            StartBench();
            try
            {
                // SensorsViewModel's blower fan test: TecRunProtocol with the closed-loop type, run step-wise, and the
                // loaded protocol; each finished step and the end of the run come back as the screen's events.
                var step = new CommonModel.ThermalStep("Fan at 37", BrineTo.DataModel.ThermalControlID.Main, new[] { 1, 2 }, new[] { 37.0, 37.0 },
                    new[] { new BranoTro.Common.Range(36.5, 37.5), new BranoTro.Common.Range(36.5, 37.5) },
                    new[] { new BranoTro.Common.Range(36.0, 38.0), new BranoTro.Common.Range(36.0, 38.0) },
                    CommonModel.FanOnWhen.NoChange, 0, 30, 0, null, true, true);
                // The protocol holds exactly one step, so exactly one step-completion event is
                // expected.
                var protocol = new CommonModel.TemperatureControlProtocol("Blower fan", 1, new List<CommonModel.ThermalStep> { step });
                int steps = 0;
                // The counter goes up once for each TecRunProtocolStepCompletionReturnEvent,
                // whatever its payload.
                var stepToken = _bench.Events.GetEvent<TecRunProtocolStepCompletionReturnEvent>().Subscribe(r => steps++);
                var done = SendAndAwait<TecRunProtocolCompletionReturnEvent, (bool completed, CommonModel.ExecutedTemperatureControlProtocol executed)>(() =>
                {
                    var msg = ToInstrument(CommandType.TecRunProtocol);
                    // The protocol type is sent as the enum's integer value written as a string,
                    // not as its name.
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ProtocolType], ((int)CommonModel.TemperatureProtocolType.LoopClosedProtocol).ToString());
                    // Running step-wise is what makes each finished step raise its own completion
                    // event, which the step counter relies on.
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.TemperatureProtocolRunStepWiseApiKey], true.ToString());
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.TemperatureProtocolStringApiKey], Serialization.ToJson(protocol));
                    _bench.Central.SendToInstrument(msg);
                }, null, TimeSpan.FromSeconds(45));
                _bench.Events.GetEvent<TecRunProtocolStepCompletionReturnEvent>().Unsubscribe(stepToken);
                // The instrument ran the protocol the screen sent, step by step.
                Assert.True(done.completed, _bench.Session.TemperatureText);
                Assert.Equal("Blower fan", done.executed?.Name);
                // One step in, one step event out. More or fewer means the instrument did not run
                // the protocol as it was sent.
                Assert.Equal(1, steps);

                var stored = StoreAndReadBack(new BlowerFanTestResults(SN, _bench.Session.InstrumentProductInfo.InstrumentName,
                    _bench.Session.InstrumentConfiguration?.MgCore?.InstalledSerialNumber, _bench.Session.InstrumentProductInfo.SoftwareVersion,
                    "tester", "", done.executed));
                // Unlike the camera-based tests, the thermal run completes here, so the stored
                // result is expected to pass.
                Assert.Equal(EvalResult.Pass, stored.Evaluate());
            }
            finally
            {
                // Disposing in finally releases the bench even when an assertion above throws.
                _bench.Dispose();
            }
        }
    }
}
