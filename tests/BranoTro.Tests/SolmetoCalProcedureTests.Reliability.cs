using System;
using System.Collections.Generic;
using System.Linq;
using BranoTro.DataModel.Event;
using BranoTro.MessagingInterfaces;
using BrineTo.DataModel;
using SolmetoCal.DataModel.Results;
using Xunit;

namespace BranoTro.Tests
{
    /// <summary>
    /// Reliability tests, EMC and pump connections: from the start command each screen sends to the result it judges.
    /// </summary>
    public partial class SolmetoCalProcedureTests
    {
        [Fact]
        public void Reliability_ClampCycles_AreCountedAndJudged()
        {
            StartBench();
            try
            {
                // TestViewModel: init for the Test type, then MCTStartTest with the cycle count and the test type; the
                // screen shows each cycle the instrument reports and the run's pass/fail when it completes.
                InitCalSystem(CalibrateType.Test);
                var cycles = new List<int>();
                var cycleToken = _bench.Events.GetEvent<TestCycleInquiryReturnEvent>().Subscribe(n => { lock (cycles) cycles.Add(n); });
                bool started = false;
                var startToken = _bench.Events.GetEvent<TestStartReturnEvent>().Subscribe(v => started = (bool)v);
                var done = SendAndAwait<TestCompletedReturnEvent, (bool success, FunctionalTestType type)>(() =>
                {
                    var msg = ToInstrument(CommandType.MCTStartTest);
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CAL_TEST_CARTRIDGE], "2");
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.FunctionTestType], FunctionalTestType.ClampLimitSwitch.ToString());
                    _bench.Central.SendToInstrument(msg);
                }, r => r.type == FunctionalTestType.ClampLimitSwitch, TimeSpan.FromSeconds(30));
                _bench.Events.GetEvent<TestStartReturnEvent>().Unsubscribe(startToken);
                _bench.Events.GetEvent<TestCycleInquiryReturnEvent>().Unsubscribe(cycleToken);

                Assert.True(started, _bench.Session.ImageStatusText);
                // Every clamp/unclamp cycle of the simulated clamp succeeds: both cycles are reported and the run passes.
                lock (cycles) Assert.Equal(new[] { 1, 2 }, cycles);
                Assert.True(done.success, _bench.Session.ImageStatusText);
            }
            finally
            {
                _bench.Dispose();
            }
        }

        [Fact]
        public void Emc_Workflow_ReportsEachCheckForJudgement()
        {
            StartBench();
            try
            {
                // EMCViewModel: init for EMC, then EMCStartReq; the completion carries one flag per check, which the
                // screen judges (all five checks, plus the TEC one on a thermal core) into its status text.
                InitCalSystem(CalibrateType.EMC);
                bool started = false;
                var startToken = _bench.Events.GetEvent<EMCStartReturnEvent>().Subscribe(v => started = (bool)v);
                var done = SendAndAwait<EMCCompletedEvent, (bool ret, bool image, bool clamp, bool leds, bool sensors, bool pumps, bool tec)>(() =>
                {
                    _bench.Central.SendToInstrument(ToInstrument(CommandType.EMCStartReq));
                    // The operator stops the repeating EMC run (OnEMCStop), so this completion starts no further run.
                    _bench.Central.StopEMC = true;
                }, null, TimeSpan.FromSeconds(75));
                _bench.Events.GetEvent<EMCStartReturnEvent>().Unsubscribe(startToken);

                Assert.True(started, _bench.Session.CalibrationText);
                Assert.True(done.ret, "the EMC run timed out: " + _bench.Session.CalibrationText);
                // The simulated clamp, status LED/backlight, door/cartridge sensors and pumps all pass their checks.
                Assert.True(done.clamp && done.leds && done.sensors && done.pumps,
                    $"clamp {done.clamp} leds {done.leds} sensors {done.sensors} pumps {done.pumps}");
            }
            finally
            {
                _bench.Dispose();
            }
        }

        [Fact]
        public void Emc_TecMaintaining_ReportsWhetherTemperatureIsReached()
        {
            StartBench();
            try
            {
                // EMCViewModel.OnTEC_EMCStart in maintaining mode: the set points, threshold and timeout go with
                // MaintainInit, and the screen enables EMC only once the instrument reports the temperatures reached.
                InitCalSystem(CalibrateType.EMC);
                bool started = false;
                var startToken = _bench.Events.GetEvent<EMCTecStartReturnEvent>().Subscribe(r => started = r.success);
                var reached = SendAndAwait<EMCTecReachTempReturnEvent, (bool success, string error)>(() =>
                {
                    var msg = ToInstrument(CommandType.EMCTecTestReq);
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CAL_TEC_MIN_MAIN_TEMP], 10.0.ToString());
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CAL_TEC_MIN_AC_TEMP], 10.0.ToString());
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.MainSpeedSP], 7000.0.ToString());
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.AmbientSpeedSP], 2100.0.ToString());
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CAL_TEC_TEMP_THRESHOLD], 0.5.ToString());
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.EMCMode], TecEMCMode.MaintainInit.ToString());
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.Timeout], (0.1 * 60 * 1000).ToString());
                    _bench.Central.SendToInstrument(msg);
                }, null, TimeSpan.FromSeconds(20));
                _bench.Events.GetEvent<EMCTecStartReturnEvent>().Unsubscribe(startToken);
                Assert.True(started, _bench.Session.CalibrationText);
                // The simulated TEC's actual temperature does not follow the set point, so the ramp ends at its timeout
                // and the screen shows "Not reached", keeping EMC disabled.
                Assert.False(reached.success, _bench.Session.CalibrationText);
                Assert.Equal("Temperature not reached before the timeout.", reached.error);
            }
            finally
            {
                _bench.Dispose();
            }
        }

        [Fact]
        public void PumpConnections_EachOutlet_IsAspiratedJudgedAndStored()
        {
            StartBench();
            try
            {
                // PressureSensorsViewModel's connection test: zero the (simulated) hub, then TecanAspirateOutlet for pump 1
                // outlets 1..4 and pump 2 outlets 1..4, one after each return, keeping the eight sensor values per outlet.
                int volume = 1, speed = 1000;
                var hub = new SolmetoCal.UI.Hardware.SimulatedPressureSensorsHub();
                Assert.True(hub.Initialize() && hub.GetOffsetValues());
                var mapping = _bench.CalManager.LoadPageParameters("PressureSensors")
                    .Where(p => p.Key.Contains(",")).ToDictionary(p => p.Key, p => (int)Convert.ToInt16(p.Value));
                var connections = new Dictionary<string, List<double>>();
                var pressures = Enumerable.Range(1, 8).ToDictionary(i => i, i => new List<double>());
                foreach (var pumpId in new[] { 1, 2 })
                    foreach (var outlet in new[] { 1, 2, 3, 4 })
                    {
                        var reply = SendAndAwait<TecanAspirateOutletReturnEvent, (bool status, int pumpId, int pumpOutlet)>(() =>
                        {
                            var msg = ToInstrument(CommandType.TecanAspirateOutlet);
                            msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PumpId], pumpId.ToString());
                            msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PumpOutlet], outlet.ToString());
                            msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.Volume], volume.ToString());
                            msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PUMP_TOP_SPEED_ULPERMIN], speed.ToString());
                            _bench.Central.SendToInstrument(msg);
                        });
                        Assert.True(reply.status, _bench.Session.TecanPumpText);
                        Assert.Equal((pumpId, outlet), (reply.pumpId, reply.pumpOutlet));
                        var values = Enumerable.Range(1, 8).Select(hub.GetSensorValue).ToList();
                        connections[$"{reply.pumpId},{reply.pumpOutlet}"] = values;
                        for (int i = 0; i < 8; i++) pressures[i + 1].Add(values[i]);
                    }

                // The simulated sensors never see the pump: the mapped sensor stays within the ON range, but the other
                // sensors read below the OFF limit, so every outlet fails its OFF check.
                var stored = StoreAndReadBack(new PumpConnectionsTestResults(SN, _bench.Session.InstrumentProductInfo.InstrumentName,
                    _bench.Session.InstrumentConfiguration?.MgCore?.InstalledSerialNumber, _bench.Session.InstrumentProductInfo.SoftwareVersion,
                    "tester", "", new Dictionary<int, double>(hub.OffsetValues), connections, pressures, mapping));
                Assert.Equal(8, ((PumpConnectionsTestResults)stored).AspirateData.Count);
                Assert.Equal(EvalResult.Fail, stored.Evaluate());
            }
            finally
            {
                _bench.Dispose();
            }
        }
    }
}
