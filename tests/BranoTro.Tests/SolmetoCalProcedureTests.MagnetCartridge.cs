using System;
using System.Collections.Generic;
using System.Linq;
using BranoTro.Common;
using BranoTro.DataModel.Event;
using BranoTro.MessagingInterfaces;
using BrineTo.DataModel;
using SolmetoCal.DataModel.Results;
using Xunit;

namespace BranoTro.Tests
{
    /// <summary>
    /// The core magnet cartridge test (CoreMagnetCartridgeTestViewModel) and the fiducial jig screening (FidJigViewModel).
    /// </summary>
    public partial class SolmetoCalProcedureTests
    {
        [Fact]
        public void CoreMagnetCartridge_AutoDetection_IsJudgedAndStored()
        {
            StartBench();
            try
            {
                // CoreMagnetCartridgeTestViewModel: init through CalManager, then MagentCartridgeAutoCalibrate with its
                // save-focus-stack flag; the final answer carries the list, or neither list nor position and a reason.
                InitCalSystem(CalibrateType.CoreMagnetCartridge);
                var answer = SendAndAwait<CalibrationMagnetCartridgeReturnEvent, (CoreMagnetCartridgePositions, List<CoreMagnetCartridgePositions>, string)>(() =>
                {
                    var msg = ToInstrument(CommandType.MagentCartridgeAutoCalibrate);
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ExternalUse], false.ToString());
                    _bench.Central.SendToInstrument(msg);
                }, r => r.Item1 == null, TimeSpan.FromSeconds(30));

                // The simulated instrument's core carries no core calibration, so there are no magnets to find again:
                // the run fails with the instrument's reason, and the screen stores it without positions.
                Assert.Null(answer.Item2);
                Assert.False(string.IsNullOrEmpty(answer.Item3), _bench.Session.ImageStatusText);
                var stored = StoreAndReadBack(new CoreMagnetCartridgeTestResult(SN, _bench.Session.InstrumentProductInfo.InstrumentName,
                    _bench.Session.InstrumentConfiguration?.MgCore?.InstalledSerialNumber, _bench.Session.InstrumentProductInfo.SoftwareVersion,
                    "tester", "", answer.Item2));
                Assert.Equal(EvalResult.Fail, stored.Evaluate());
            }
            finally
            {
                _bench.Dispose();
            }
        }

        [Fact]
        public void FiducialJig_Screening_EachPositionIsJudged()
        {
            StartBench();
            try
            {
                // FidJigViewModel: init through CalManager as IsolateDyedCellHolder, then DoFiducialJigScreening over a
                // 2 x 1 grid; each fiducial comes back on its own (no detected position is a Fail on the screen), the
                // image stack follows, and the list answer ends the run.
                var type = CalibrateType.FidJigTest;
                InitCalSystem(type);
                var status = new Dictionary<int, string>();
                bool? stackDone = null;
                Action<(DetectedFiducial fiducialCoord, CalibrateType type)> onFiducial = d =>
                {
                    if (d.type == type)
                        lock (status) status[(int)d.fiducialCoord.Index] = d.fiducialCoord.DetectedPosition == null ? "Fail" : "Pass";
                };
                Action<bool> onStack = ok => stackDone = ok;
                var fiducialToken = _bench.Events.GetEvent<DetectedFiducialReturnEvent>().Subscribe(onFiducial);
                var stackToken = _bench.Events.GetEvent<FiducialJigStackCompleteEvent>().Subscribe(onStack);
                var done = SendAndAwait<DetectedFiducialListReturnEvent, (bool success, List<DetectedFiducial> fiducials, CalibrateType calType)>(() =>
                {
                    var msg = ToInstrument(CommandType.DoFiducialJigScreening);
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ColumnCount], 2.ToString());
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.RowCount], 1.ToString());
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CalibrateModule], type.ToString());
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.StartPosition], Serialization.ToJson(new Point3D(10.0, 13.0, 10.0)));
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.XDelta], 10.0.ToString());
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ZDelta], 9.0.ToString());
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.IsCoreInstalled], 0.05.ToString());
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.YFOffset], 0.9.ToString());
                    _bench.Central.SendToInstrument(msg);
                }, r => r.calType == type, TimeSpan.FromSeconds(60));
                _bench.Events.GetEvent<DetectedFiducialReturnEvent>().Unsubscribe(fiducialToken);
                _bench.Events.GetEvent<FiducialJigStackCompleteEvent>().Unsubscribe(stackToken);
                GC.KeepAlive(onFiducial);
                GC.KeepAlive(onStack);

                // The simulated camera's frames carry no pixels, so no jig fiducial is found: both positions are
                // reported and the screen judges them Fail, and the run answers as failed.
                Assert.False(done.success);
                lock (status)
                {
                    Assert.Equal(new[] { 1, 2 }, status.Keys.OrderBy(k => k));
                    Assert.All(status.Values, s => Assert.Equal("Fail", s));
                }
                // The screen stores a run as its stack images (FiducialJigTest history); frames without pixels are
                // not sent back, so there is no stack to store.
                Assert.Null(stackDone);
                Assert.Null(_bench.Session.CurrentFiducialJigStack);
            }
            finally
            {
                _bench.Dispose();
            }
        }
    }
}
