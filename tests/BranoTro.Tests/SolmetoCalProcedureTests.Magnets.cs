using System.Collections.Generic;
using BranoTro.DataModel.Event;
using BranoTro.MessagingInterfaces;
using BranoTro.Common;
using BrineTo.DataModel;
using SolmetoCal.DataModel;
using SolmetoCal.DataModel.Results;
using Xunit;

namespace BranoTro.Tests
{
    public partial class SolmetoCalProcedureTests
    {
        [Fact]
        public void CoreMagnets_AutoDetection_IsJudgedAndStored()
        {
            StartBench();
            try
            {
                // CoreCalibrationViewModel.OnAutoMCommand: init through CalManager, then AutoCoreMagnetDetection with
                // the page's focus-stack flag; the screen waits for the final CalibrationMagnetReturnEvent (a list, or
                // neither a notch nor a list when the run failed).
                InitCalSystem(CalibrateType.MagneticCore);
                var final = SendAndAwait<CalibrationMagnetReturnEvent, (DetectedMagnetNotchPair one, List<DetectedMagnetNotchPair> pairs)>(() =>
                {
                    var msg = ToInstrument(CommandType.AutoCoreMagnetDetection);
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.SaveFocusStackImages], false.ToString());
                    _bench.Central.SendToInstrument(msg);
                }, r => r.one == null, System.TimeSpan.FromSeconds(60));
                // The simulated core has no detected fiducials to place its notches by, so the instrument answers
                // with a failure and no notch list.
                Assert.Null(final.pairs);

                // The screen's failure branch stores the run without data.
                var stored = StoreAndReadBack(new CoreCalibrationResults(SN, _bench.Session.InstrumentProductInfo.InstrumentName,
                    _bench.Session.InstrumentConfiguration?.MgCore?.InstalledSerialNumber, _bench.Session.InstrumentProductInfo.SoftwareVersion,
                    "tester", ""));
                Assert.Equal(EvalResult.Fail, stored.Evaluate());
            }
            finally
            {
                _bench.Dispose();
            }
        }

        [Fact]
        public void CoreMagnets_DriveToNotch_IsAnsweredToTheScreen()
        {
            StartBench();
            try
            {
                // CoreCalibrationViewModel.DriveToMagnetNotch: GoToCoreMagnetOffset with the notch pair; the instrument's
                // magnet check answers and the screen hears it as CalibrationMagnetReturnEvent. The simulated core has
                // no detected notches, so the answer is a failure without a notch.
                InitCalSystem(CalibrateType.MagneticCore);
                var answer = SendAndAwait<CalibrationMagnetReturnEvent, (DetectedMagnetNotchPair one, List<DetectedMagnetNotchPair> pairs)>(() =>
                {
                    var msg = ToInstrument(CommandType.GoToCoreMagnetOffset);
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CoreNotchPairID], 1.ToString());
                    _bench.Central.SendToInstrument(msg);
                });
                Assert.Null(answer.one);
                Assert.Null(answer.pairs);
            }
            finally
            {
                _bench.Dispose();
            }
        }
    }
}
