using BranoTro.Common;
using BranoTro.DataModel;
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
        public void OpticalCalibration1_AutoAll_IsJudgedAndStored()
        {
            StartBench();
            try
            {
                // OpticalCalibrationViewModel: init through CalManager, then AutoCalibratePeriscope with the "All"
                // parameter and the autofocus window; the answer comes back as CalibrationParametersReturnEvent.
                InitCalSystem(CalibrateType.Optical);
                var focus = new AutoFocusParameters
                {
                    FocusMotorType = FocusMotorType.Periscope,
                    CalibrateType = CalibrateType.Optical,
                    StepSize = 0.5,
                    StartPosition = 0,
                    MinPosition = 0,
                    MaxPosition = 0.5,
                    LightName = "Green"
                };
                var answer = SendAndAwait<CalibrationParametersReturnEvent, CalAutoParameters>(() =>
                {
                    var msg = ToInstrument(CommandType.AutoCalibratePeriscope);
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CalibrateType], $"{CalibrateType.Optical}");
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CalParam], "All");
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.AutoFocusData], Serialization.ToJson(focus));
                    _bench.Central.SendToInstrument(msg);
                }, null, System.TimeSpan.FromSeconds(30));
                // The reply names the page's type and parameter (the alignment page drops replies of other types).
                Assert.Equal(CalibrateType.Optical, answer.CalType);
                Assert.Equal(CalAutoParams.All, answer.CalParam);
                // The simulated camera shows no reticle: no cross, no markers, so the page stores a failed run.
                Assert.Null(answer.ParamStr);

                var stored = StoreAndReadBack(new OpticalCalibration1Results(SN, _bench.Session.InstrumentProductInfo.InstrumentName,
                    _bench.Session.InstrumentConfiguration?.MgCore?.InstalledSerialNumber, _bench.Session.InstrumentProductInfo.SoftwareVersion,
                    "tester", "", null));
                Assert.Equal(EvalResult.Fail, stored.Evaluate());
            }
            finally
            {
                _bench.Dispose();
            }
        }
    }
}
