using System;
using System.Collections.Generic;
using System.Linq;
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
        public void FocusTest_MtfSweep_IsJudgedAndStored()
        {
            StartBench();
            try
            {
                // FocusTestViewModel.OnFocusTest: init for OpticalUniformity, then StartOpticalUniformityTest with a sweep
                // of ±1.0 around the optical-centre fiducial focus (clamped to the focus limits) in FocusStepSize steps.
                InitCalSystem(CalibrateType.FocusTest);
                var config = _bench.Session.InstrumentConfiguration;
                double pointFocus = config.PeriscopeReticleConfig.DetectedOpticalCenterFiducial?.DetectedPosition?.Focus ?? 0;
                var param = new AutoFocusParameters
                {
                    FocusMotorType = FocusMotorType.Coarse,
                    StepSize = 0.2,
                    StartPosition = pointFocus,
                    MaxPosition = Math.Min(config.Focus.UpperLimit, pointFocus + 1.0),
                    MinPosition = Math.Max(config.Focus.LowerLimit, pointFocus - 1.0),
                    ROI = null,
                    LightName = "Green",
                    ExposureTime = config.PeriscopeReticleConfig.FiducialDetectionExposureTime
                };
                var answer = SendAndAwait<FocusTestReturnEvent, (bool success, string error)>(() =>
                {
                    var msg = ToInstrument(CommandType.StartOpticalUniformityTest);
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CAL_DATA], Serialization.ToJson(param));
                    _bench.Central.SendToInstrument(msg);
                }, null, TimeSpan.FromSeconds(60));
                // The simulated camera's frames carry no pixels, so no target can be measured: the instrument answers
                // with a failure and the screen stores the run without MTF results, judged failed.
                Assert.False(answer.success, _bench.Session.CalibrationText + _bench.Session.ImageStatusText);
                var mtfResults = answer.success ? Serialization.FromJson<List<MTFTargetResult>>(answer.error) : null;
                var stored = StoreAndReadBack(new OpticalFocusUniformityTestResults(SN, _bench.Session.InstrumentProductInfo.InstrumentName,
                    config.MgCore?.InstalledSerialNumber, _bench.Session.InstrumentProductInfo.SoftwareVersion, "tester", "", mtfResults));
                Assert.Equal(EvalResult.Fail, stored.Evaluate());
            }
            finally
            {
                _bench.Dispose();
            }
        }

        [Fact]
        public void AutofocusScores_FocusRangeScan_IsAnsweredAndJudged()
        {
            StartBench();
            try
            {
                // AutofocusScoresViewModel.OnTestStart: init for AutofocusScores, then StartAutofocus over the whole
                // focus range in 100 µm steps, lit and exposed as the fiducial detection, images not sent back.
                InitCalSystem(CalibrateType.AutofocusScores);
                var config = _bench.Session.InstrumentConfiguration;
                var param = new AutoFocusParameters
                {
                    FocusMotorType = FocusMotorType.Piezo,
                    StepSize = 0.1,
                    StartPosition = 0,
                    MaxPosition = config.Focus.UpperLimit,
                    MinPosition = config.Focus.LowerLimit,
                    ROI = null,
                    LightName = config.LightSource.GetLightByName(config.PeriscopeReticleConfig.FiducialDetectionLightSource)?.Name ?? "Green",
                    ExposureTime = config.PeriscopeReticleConfig.FiducialDetectionExposureTime,
                    CalibrateType = CalibrateType.AutofocusScores
                };
                var scores = SendAndAwait<AutoFocusScoresReturnEvent, (bool success, Dictionary<double, double> variance, Dictionary<double, double> laplacian)>(() =>
                {
                    var msg = ToInstrument(CommandType.StartAutofocus);
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CAL_DATA], Serialization.ToJson(param));
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.INS_DEBUG_MODE], false.ToString());
                    _bench.Central.SendToInstrument(msg);
                }, null, TimeSpan.FromSeconds(60));

                // The screen's rule: a run passes when both curves vary over the range (it then charts and saves them).
                // The simulated camera's frames carry no pixels, so the instrument answers with a failure and no curves.
                bool passed = scores.success && scores.variance.Count > 0 && scores.laplacian.Count > 0
                    && scores.variance.Values.Max() > scores.variance.Values.Min() && scores.laplacian.Values.Max() > scores.laplacian.Values.Min();
                Assert.False(passed, _bench.Session.CalibrationText + _bench.Session.ImageStatusText);
            }
            finally
            {
                _bench.Dispose();
            }
        }
    }
}
