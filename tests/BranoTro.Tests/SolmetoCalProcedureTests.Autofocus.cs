using System;
using BranoTro.Common;
using BranoTro.DataModel.Event;
using BrineTo.DataModel;
using Xunit;

namespace BranoTro.Tests
{
    public partial class SolmetoCalProcedureTests
    {
        [Fact]
        public void Autofocus_ThroughCalManager_AnswersWithTypeAndFocus()
        {
            StartBench();
            try
            {
                // BaseCalibrationViewModel.OnAutoFocus as OpticalCalibrationViewModel calls it: init, then
                // CalManager.OnAutoFocusCalSystem with ±1 around the current focus clamped to the focus limits; the
                // screen reads AutoFocusReturnEvent and keeps only answers of its own type.
                InitCalSystem(CalibrateType.Optical);
                var limits = _bench.Session.InstrumentConfiguration.Focus;
                var param = new AutoFocusParameters
                {
                    FocusMotorType = FocusMotorType.Periscope,
                    CalibrateType = CalibrateType.Optical,
                    StepSize = 0.5,
                    StartPosition = 0,
                    MaxPosition = Math.Min(limits.UpperLimit, 1),
                    MinPosition = Math.Max(limits.LowerLimit, -1),
                    ROI = null,
                    LightName = "Green"
                };
                var answer = SendAndAwait<AutoFocusReturnEvent, (bool success, CalibrateType calType, float focus, LxImage image)>(
                    () => _bench.CalManager.OnAutoFocusCalSystem(param), r => r.calType == CalibrateType.Optical,
                    TimeSpan.FromSeconds(30));
                // The answer carries the page's type back. The simulated camera's frames carry no pixels, so no focus
                // score can be taken: the instrument answers with a failure and no focus position or image, which the
                // central gives as float.MinValue and null, and the screen reports "Autofocus failed!".
                Assert.Equal(CalibrateType.Optical, answer.calType);
                Assert.False(answer.success, _bench.Session.ImageStatusText);
                Assert.Equal(float.MinValue, answer.focus);
                Assert.Null(answer.image);
            }
            finally
            {
                _bench.Dispose();
            }
        }
    }
}
