using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BranoTro.Common;
using CommonModel = BranoTro.Common.DataModel;
using BranoTro.DataModel.Event;
using BranoTro.MessagingInterfaces;
using BrineTo.DataModel;
using Newtonsoft.Json.Linq;
using SolmetoCal.DataModel.Results;
using SolmetoCal.Hardware;
using Xunit;

namespace BranoTro.Tests
{
    public partial class SolmetoCalProcedureTests
    {
        /// <summary>
        /// A temperature cartridge file of twelve sensors (four lanes of three) in its own folder, loaded the way the
        /// screens load it (TemperatureCartridge.CreateTemperatureCartridge). The folder stands in for the one the
        /// operator picks or the drive scan finds.
        /// </summary>
        private static TemperatureCartridge LoadCartridge(string folder)
        {
            Directory.CreateDirectory(folder);
            typeof(TemperatureCartridge).GetField("TemperatureCartridgeFileFullPath", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, folder);
            var file = new TemperatureCartridge();
            for (int line = 0; line < 12; line++)
                file.ChannelSensors.Add(new ChannelSensor(line, new CommonModel.Poly2Conversion("°C", new List<double> { 0.0, 1.0, 0.0 }), "°C", line / 3 + 1, line % 3 + 1));
            Assert.NotNull(file.Save("setup"));
            var cartridge = TemperatureCartridge.CreateTemperatureCartridge(CommonModel.ConversionModel.Poly2, false, out var err);
            Assert.Null(err);
            return cartridge;
        }

        private static void ForgetCartridgeFolder(TemperatureCartridge cartridge, string folder)
        {
            cartridge?.Close();
            typeof(TemperatureCartridge).GetField("TemperatureCartridgeFileFullPath", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            try { Directory.Delete(folder, true); } catch (Exception) { }
        }

        [Fact]
        public void TcmPerformance_ProtocolRunWithCartridge_IsJudgedAndStored()
        {
            var folder = Path.Combine(Path.GetTempPath(), "h18tec_cartridge_" + Guid.NewGuid().ToString("N"));
            TemperatureCartridge cartridge = null;
            StartBench();
            try
            {
                // TCMIntegrationTestViewModel's performance test: the PC-side cartridge on the (simulated) NI card, the
                // TEC devices opened, then RUN_TEMPERATURE_CONTROL_PROTOCOL run step-wise with polling; at the cartridge
                // step the cartridge's readings are kept, and the executed protocol with them is judged.
                cartridge = LoadCartridge(folder);
                Assert.True(cartridge.Initialize(true, "Dev1"));

                var tcm = _bench.Session.InstrumentConfiguration.MgCore.InstalledCoreConfig.ThermalControlUnit;
                Assert.True(SendAndAwait<TecOpenDeviceReturnEvent, bool>(() =>
                {
                    var open = ToInstrument(CommandType.OPEN_CONNECTION);
                    open.CommandParamObjects.Add(ApiConstants.apiKeys[ParamsId.TemperatureDevicesInfo],
                        new List<TemperatureControlDevice> { tcm.MainControlDevice, tcm.AirCondControlDevice });
                    _bench.Central.SendToInstrument(open);
                }), _bench.Session.TemperatureText);

                // The simulated card reads 0.65–1.88 V, shown as °C through the identity conversion; the limits take
                // any such cartridge.
                var step = new CommonModel.ThermalStep("Heat to 37", ThermalControlID.Main, new[] { 1, 2 }, new[] { 37.0, 37.0 },
                    new[] { new BranoTro.Common.Range(36.5, 37.5), new BranoTro.Common.Range(36.5, 37.5) }, new[] { new BranoTro.Common.Range(36.0, 38.0), new BranoTro.Common.Range(36.0, 38.0) },
                    CommonModel.FanOnWhen.NoChange, 0, 30, 0, null, true, true);
                var json = JObject.Parse(Serialization.ToJson(new CommonModel.TemperatureControlProtocol("TCM Performance Test Protocol", 1, new List<CommonModel.ThermalStep> { step })));
                json["ThermalSteps"][0]["Tag"] = "Cartridge";
                json["ThermalSteps"][0]["PerformanceCriteria"] = JObject.FromObject(new
                {
                    Type = "CartridgeTemperature",
                    Limits = new[]
                    {
                        new { Name = "Lane spread", Start = 0.0, End = 1.5, UID = "h18tec-lane" },
                        new { Name = "Cartridge spread", Start = 0.0, End = 1.5, UID = "h18tec-spread" },
                        new { Name = "Cartridge range", Start = 0.5, End = 2.0, UID = "h18tec-range" },
                    },
                });
                var protocol = Serialization.FromJson<CommonModel.TemperatureControlProtocol>(json.ToString());

                var started = new List<(bool, bool?)>();
                int polled = 0;
                List<ChannelSensor> cartridgeData = null;
                Action<(bool, bool?)> onRun = r => { lock (started) started.Add(r); };
                Action<(bool, TCMData)> onPoll = d => { if (d.Item1 && d.Item2 != null) Interlocked.Increment(ref polled); };
                Action<(bool, CommonModel.ExecutedThermalStep, List<CommonModel.ExecutedThermalStep>)> onStep = s =>
                {
                    if (s.Item2?.ModelStep?.PerformanceCriteria?.Type == CommonModel.PerformanceType.CartridgeTemperature)
                        cartridgeData = ChannelSensor.CopyList(cartridge.ChannelSensors);
                };
                var runToken = _bench.Events.GetEvent<TecRunProtocolReturnEvent>().Subscribe(onRun);
                var pollToken = _bench.Events.GetEvent<TecDeviceDataReturnEvent>().Subscribe(onPoll);
                var stepToken = _bench.Events.GetEvent<TecRunProtocolStepCompletionReturnEvent>().Subscribe(onStep);
                (bool completed, CommonModel.ExecutedTemperatureControlProtocol executed) done;
                try
                {
                    done = SendAndAwait<TecRunProtocolCompletionReturnEvent, (bool completed, CommonModel.ExecutedTemperatureControlProtocol executed)>(() =>
                    {
                        SendInlineTemperatureProtocol(Serialization.ToJson(protocol));
                        _bench.Central.SendToInstrument(ToInstrument(CommandType.POLL_TEMP));
                    }, null, TimeSpan.FromSeconds(45));
                    _bench.Central.SendToInstrument(ToInstrument(CommandType.STOP_POLL_TEMP));
                }
                finally
                {
                    _bench.Events.GetEvent<TecRunProtocolReturnEvent>().Unsubscribe(runToken);
                    _bench.Events.GetEvent<TecDeviceDataReturnEvent>().Unsubscribe(pollToken);
                    _bench.Events.GetEvent<TecRunProtocolStepCompletionReturnEvent>().Unsubscribe(stepToken);
                    GC.KeepAlive(onRun); GC.KeepAlive(onPoll); GC.KeepAlive(onStep);
                }

                // The run's start reply arrives as an acknowledgement (no end state), then the end-of-protocol reply as
                // completed.
                Assert.True(SpinWait.SpinUntil(() => { lock (started) return started.Count >= 2; }, Wait), _bench.Session.TemperatureText);
                lock (started)
                    Assert.Equal(new List<(bool, bool?)> { (true, null), (true, true) }, started);
                Assert.True(polled > 0, "no TCM data came from polling: " + _bench.Session.TemperatureText);
                Assert.True(done.completed, _bench.Session.TemperatureText);
                Assert.NotNull(done.executed);
                Assert.NotNull(cartridgeData);

                var stored = StoreAndReadBack(new TCMPerformanceTestResults(SN, _bench.Session.InstrumentProductInfo.InstrumentName,
                    _bench.Session.InstrumentConfiguration?.MgCore?.InstalledSerialNumber, _bench.Session.InstrumentProductInfo.SoftwareVersion,
                    "tester", "", new TCMPerformanceTestData(done.executed, cartridgeData)));
                Assert.Equal(EvalResult.Pass, stored.Evaluate());
            }
            finally
            {
                ForgetCartridgeFolder(cartridge, folder);
                _bench.Dispose();
            }
        }

        [Fact]
        public void TemperatureCartridge_CalibrateAllSensors_IsJudgedAndStored()
        {
            var folder = Path.Combine(Path.GetTempPath(), "h18tec_cartridge_" + Guid.NewGuid().ToString("N"));
            TemperatureCartridge cartridge = null;
            try
            {
                // TemperatureCartridgeViewModel: init the cartridge on the simulated NI card, add one point per sensor at
                // each expected temperature from its averaged raw reading, then CalibrateAllSensors: every sensor must
                // have enough points, Calibrate, back up and save.
                cartridge = LoadCartridge(folder);
                Assert.False(cartridge.IsCalibrated);
                Assert.True(cartridge.Initialize(true, "Dev1"));
                var points = new Dictionary<string, List<CommonModel.CalibrationPair>>();
                foreach (var expected in new[] { 20.0, 37.0, 50.0 })
                {
                    Thread.Sleep(1200);
                    foreach (var sensor in cartridge.GetSensorReadings())
                    {
                        var pair = new CommonModel.CalibrationPair { Expected = expected, Measured = sensor.RawValue };
                        cartridge.AddCalibrationPoint(sensor.Label, pair);
                        if (!points.ContainsKey(sensor.Label)) points[sensor.Label] = new List<CommonModel.CalibrationPair>();
                        points[sensor.Label].Add(pair);
                    }
                }
                Assert.All(cartridge.ChannelSensors, s => Assert.True(s.Conversion.CanCalibration(), s.Label));
                Assert.True(cartridge.Calibrate());
                Assert.True(cartridge.Backup("tester", out _));
                Assert.NotNull(cartridge.Save("tester", false));
                cartridge.Close();

                // Stored: the cartridge read back is calibrated on this card, and each sensor's conversion turns its
                // measured readings into the expected temperatures.
                cartridge = TemperatureCartridge.CreateTemperatureCartridge(CommonModel.ConversionModel.Poly2, false, out var err);
                Assert.Null(err);
                Assert.True(cartridge.IsCalibrated);
                Assert.Equal("123456", cartridge.NICardSN);
                Assert.Equal("tester", cartridge.Username);
                foreach (var sensor in cartridge.ChannelSensors)
                    foreach (var pair in points[sensor.Label])
                        Assert.Equal(pair.Expected, sensor.Conversion.Convert(pair.Measured), 3);
            }
            finally
            {
                ForgetCartridgeFolder(cartridge, folder);
            }
        }

        [Fact]
        public void TcmControl_ShippedProtocol_IsJudgedFromMeasuredValues()
        {
            StartBench();
            try
            {
                // The shipped TCM control protocol (its holds shortened) run as TCMIntegrationTestViewModel runs it: each
                // finished step is judged as it comes (handleStepResult), the executed protocol is stored and judged.
                // The simulated TEC starts at 25 °C and settles on 37 °C within 10 s, so the heating step's ramp rate
                // is 12 °C over the step's time, inside the shipped 0.01–2.0 °C/s.
                var run = RunShippedTcmControlProtocol(steps => { });
                var heat = run.executed.ExecutedThermalSteps.Single(s => s.ModelStep.Name == "Heat to 37");
                var rate = 12.0 / (heat.EndTime.Value - heat.StartTime.Value).TotalSeconds;
                var measured = $"CH1:  {rate:F3} {(char)176}C/s\nCH2:  {rate:F3} {(char)176}C/s";
                Assert.Equal(new[] { ("Cool to 25", true, ""), ("Heat to 37", true, measured) }, run.live);

                var stored = StoreAndReadBack(new TCMControlTestResults(SN, _bench.Session.InstrumentProductInfo.InstrumentName,
                    _bench.Session.InstrumentConfiguration?.MgCore?.InstalledSerialNumber, _bench.Session.InstrumentProductInfo.SoftwareVersion,
                    "tester", "", run.executed));
                Assert.Equal(EvalResult.Pass, stored.Evaluate());
                Assert.Contains($"    Ramp Rate (CH1, CH2):  {rate:F3} {(char)176}C/s, {rate:F3} {(char)176}C/s", stored.FormatDataForReport().Split('\n').Select(l => l.TrimEnd('\r')));
            }
            finally
            {
                _bench.Dispose();
            }
        }

        [Fact]
        public void TcmControl_UnmetCriterion_IsJudgedFailWithItsText()
        {
            StartBench();
            try
            {
                // The shipped heating step alone, its ramp rate held to 5–10 °C/s, which the simulated TEC (12 °C in
                // about 10 s) cannot reach: the step and the stored run fail, and both texts carry the measured rate.
                var run = RunShippedTcmControlProtocol(steps =>
                {
                    steps.RemoveAt(0);
                    steps[0]["PerformanceCriteria"]["Limits"][0] = JObject.FromObject(new { Name = "Fast Ramp Rate", Start = 5.0, End = 10.0, UID = "i26-unmet-ramp" });
                });
                var heat = run.executed.ExecutedThermalSteps.Single();
                var rate = 12.0 / (heat.EndTime.Value - heat.StartTime.Value).TotalSeconds;
                Assert.Equal(new[] { ("Heat to 37", false, $"CH1:  {rate:F3} {(char)176}C/s\nCH2:  {rate:F3} {(char)176}C/s") }, run.live);

                var stored = StoreAndReadBack(new TCMControlTestResults(SN, _bench.Session.InstrumentProductInfo.InstrumentName,
                    _bench.Session.InstrumentConfiguration?.MgCore?.InstalledSerialNumber, _bench.Session.InstrumentProductInfo.SoftwareVersion,
                    "tester", "", run.executed));
                Assert.Equal(EvalResult.Fail, stored.Evaluate());
                Assert.Contains($"    Fast Ramp Rate (CH1, CH2):  {rate:F3} {(char)176}C/s, {rate:F3} {(char)176}C/s - OUT OF TOLERANCE",
                    stored.FormatDataForReport().Split('\n').Select(l => l.TrimEnd('\r')));
            }
            finally
            {
                _bench.Dispose();
            }
        }

        /// <summary>
        /// Runs SolmetoCal's shipped TCMControlTest.json (installed next to the binaries), holds cut to 3 s and changed by <paramref name="change"/>, on the
        /// simulated instrument as the TCM screen does (inline, step-wise), judging each finished step as the screen
        /// does. Returns the executed protocol and each step's (name, passed, text).
        /// </summary>
        private (CommonModel.ExecutedTemperatureControlProtocol executed, List<(string, bool, string)> live) RunShippedTcmControlProtocol(Action<JArray> change)
        {
            var json = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Protocols", "TCMControlTest.json")));
            var steps = (JArray)json["ThermalSteps"];
            foreach (var step in steps)
                step["HoldDurationAfterReady"] = 3;
            change(steps);
            var protocol = Serialization.FromJson<CommonModel.TemperatureControlProtocol>(json.ToString());

            var live = new List<(string, bool, string)>();
            Action<(bool, CommonModel.ExecutedThermalStep, List<CommonModel.ExecutedThermalStep>)> onStep = s =>
            {
                bool passed = SolmetoCal.DataModel.ThermalPerformanceEvaluator.Evaluate(s.Item2, null, out string reason);
                lock (live) live.Add((s.Item2.ModelStep.Name, passed, reason));
            };
            var stepToken = _bench.Events.GetEvent<TecRunProtocolStepCompletionReturnEvent>().Subscribe(onStep);
            try
            {
                var done = SendAndAwait<TecRunProtocolCompletionReturnEvent, (bool completed, CommonModel.ExecutedTemperatureControlProtocol executed)>(() =>
                {
                    SendInlineTemperatureProtocol(Serialization.ToJson(protocol));
                }, null, TimeSpan.FromSeconds(45));
                Assert.True(done.completed, _bench.Session.TemperatureText);
                Assert.True(SpinWait.SpinUntil(() => { lock (live) return live.Count == steps.Count; }, Wait), _bench.Session.TemperatureText);
                lock (live) return (done.executed, live.ToList());
            }
            finally
            {
                _bench.Events.GetEvent<TecRunProtocolStepCompletionReturnEvent>().Unsubscribe(stepToken);
                GC.KeepAlive(onStep);
            }
        }

        [Fact]
        public void TemperatureProtocol_RefusedByInstrument_ReachesTheScreen()
        {
            StartBench();
            try
            {
                // The screens' RUN_TEMPERATURE_CONTROL_PROTOCOL with a protocol the instrument cannot read: the start
                // reply's refusal is what TemperatureViewModel.OnRunProtocolReturn shows ("failed to start").
                var run = SendAndAwait<TecRunProtocolReturnEvent, (bool, bool?)>(() =>
                {
                    SendInlineTemperatureProtocol("{ \"ThermalSteps\": [");
                });
                Assert.Equal((false, (bool?)null), run);
            }
            finally
            {
                _bench.Dispose();
            }
        }
    }
}
