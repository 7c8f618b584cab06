using System.Globalization;
using BranoTro.Common;
using BranoTro.DataModel.Event;
using BranoTro.MessagingInterfaces;
using BrineTo.DataModel;
using SolmetoCal.DataModel;
using SolmetoCal.DataModel.Results;
using Xunit;

namespace BranoTro.Tests
{
    /// <summary>
    /// Illumination brightness uniformity (IlluminationBrightnessViewModel) and optical background uniformity
    /// (OpticalBackgroundViewModel), from the start command to the judged, stored result.
    /// </summary>
    public partial class SolmetoCalProcedureTests
    {
        [Fact]
        public void IlluminationBrightnessUniformity_Brightfield_IsJudgedAndStored()
        {
            StartBench();
            try
            {
                // IlluminationBrightnessViewModel: init through CalManager, select the "Green" light (brightfield),
                // then CalUniformity with the light and the origin-jig flags.
                InitCalSystem(CalibrateType.Brightness);
                var light = _bench.Session.InstrumentConfiguration.LightSource.GetLightByName("Green");
                var data = SendAndAwait<UniformityMetricsReturnEvent, OpticalUniformityData>(() =>
                {
                    var msg = ToInstrument(CommandType.CalUniformity);
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.LightName], light.ToJson());
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.UsingOriginJig], false.ToString());
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CheckInstrumentOrigin], true.ToString());
                    _bench.Central.SendToInstrument(msg);
                });
                // The simulated camera's frames carry no pixels, so there are no metrics: the instrument answers with
                // a failure (not with empty metrics, which could not be judged) and the screen records a failed run,
                // its test type taken from the selected light.
                Assert.Null(data);

                var stored = StoreAndReadBack(new BaseBrightnessUniformityTestResults(SolmetoCalTestType.BrightfieldOpticalBrightnessUniformity, SN,
                    _bench.Session.InstrumentProductInfo.InstrumentName, _bench.Session.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                    _bench.Session.InstrumentProductInfo.SoftwareVersion, "tester", ""));
                Assert.Equal(EvalResult.Fail, stored.Evaluate());
            }
            finally
            {
                _bench.Dispose();
            }
        }

        [Fact]
        public void OpticalBackgroundUniformity_Brightfield_IsJudgedAndStored()
        {
            StartBench();
            try
            {
                // OpticalBackgroundViewModel: init through CalManager, then OPTICAL_ARTIFACT_TEST for one channel.
                InitCalSystem(CalibrateType.OpticalBackground);
                var data = SendAndAwait<BackgroundUniformityMetricsReturnEvent, BackgroundUniformityData>(() =>
                {
                    var msg = ToInstrument(CommandType.OPTICAL_ARTIFACT_TEST);
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.IMAGING_MODE], nameof(ImagingModeName.Brightfield));
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.EXP_TIME], 10.0.ToString(CultureInfo.InvariantCulture));
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CELL_SIZE], 20.0.ToString(CultureInfo.InvariantCulture));
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CELL_ROI_WIDTH], 1.0.ToString(CultureInfo.InvariantCulture));
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CELL_THRE_SCALE], 3.0.ToString(CultureInfo.InvariantCulture));
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.EXP_SUBTRACT_BACKGROUND], true.ToString());
                    _bench.Central.SendToInstrument(msg);
                });
                // The simulated camera's frames carry no pixels, so no background can be measured: the instrument
                // answers with a failure and the screen records the run as failed, without metrics.
                Assert.Null(data);

                var stored = StoreAndReadBack(new BaseOpticalBackgroundUniformityTestResults(SolmetoCalTestType.BrightfieldOpticalBackgroundUniformityTest, SN,
                    _bench.Session.InstrumentProductInfo.InstrumentName, _bench.Session.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                    _bench.Session.InstrumentProductInfo.SoftwareVersion, "tester", "", data));
                Assert.Equal(EvalResult.Fail, stored.Evaluate());
            }
            finally
            {
                _bench.Dispose();
            }
        }
    }
}
