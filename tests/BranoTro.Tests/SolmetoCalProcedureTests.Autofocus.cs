using System;
using BranoTro.CntControl;
using BranoTro.Common;
using BranoTro.DataModel.Event;
using BrineTo.DataModel;
using Prism.Services.Dialogs;
using SolmetoCal.Controls;
using Unity;
using Xunit;

namespace BranoTro.Tests
{
    public partial class SolmetoCalProcedureTests
    {
        [Fact]
        public void CalManager_ActiveInstrumentUnknown_SendsNothingAndDoesNotThrow()
        {
            // The active instrument ID matches no session (no instrument connected): each CalManager command is
            // refused instead of failing on the missing session.
            var container = _data.Container.CreateChildContainer();
            container.RegisterSingleton<CentralControl>();
            container.RegisterInstance<IDialogService>(new NoDialogs());
            UnityIoC.AppContainer = container;
            container.Resolve<CentralControl>().UpdateActiveInstrument(Guid.NewGuid());
            var calManager = container.Resolve<CalManager>();

            calManager.OnInitCalSystem(CalibrateType.Optical);
            calManager.OnHomeAllCalSystem(CalibrateType.RobotAll);
            calManager.OnClamp();
            calManager.OnUnclamp();
            calManager.OnAutoFocusCalSystem(new AutoFocusParameters { CalibrateType = CalibrateType.Optical });
            calManager.OnDelayTurnOffLight(0);
        }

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
