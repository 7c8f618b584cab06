/*
 * Scores one executed thermal step against its performance criteria and returns pass or fail
 * together with three forms of the measured values: a summary string, indented report lines and
 * label/value pairs for export. The public Evaluate dispatches on the criteria type to one private
 * evaluator per type. Most evaluators read the monitoring data of the step's last StepStarted
 * event, its last HoldTimeCompleted event, or both, and switch between the Main keys and the AC
 * keys by DeviceID. Each check goes through a limit's Contain, and a failed check tags its report
 * line with an out-of-tolerance suffix. GetAmbientTemperature looks through the whole list of
 * executed steps so that a power figure can be divided by ambient.
 */
using BranoTro.Common;
using BranoTro.Common.DataModel;
using System;
using System.Collections.Generic;
using System.Linq;

using static BrineTo.DataModel.TCMDataLabels;


namespace SolmetoCal.DataModel
{
    /// <summary>
    /// Holds no instance state: every member is static and depends only on its arguments, so calls
    /// can be made in any order and from any step.
    /// </summary>
    public class ThermalPerformanceEvaluator
    {
        /// <summary>
        /// Appended to a report line only when the check behind that line fails. A passing line
        /// ends right after its unit.
        /// </summary>
        private const string _oOT = " - OUT OF TOLERANCE";
        /// <summary>
        /// Returns true at once, with an empty summary and both lists null, when the step has no
        /// criteria. Otherwise the outputs come from the evaluator chosen by the criteria type.
        /// Only the cartridge check uses cartridgeData, and only the power-to-ambient ratio uses
        /// execSteps.
        /// </summary>
        public static bool Evaluate(ExecutedThermalStep execStep, List<BrineTo.DataModel.ChannelSensor> cartridgeData, 
            List<ExecutedThermalStep> execSteps, out string formatedResults, out List<string> resultsForReport, out List<Tuple<string, string>> resultsForExport)
        {
            // These defaults survive only on the no-criteria path or when the type matches no
            // case. Every evaluator that runs replaces the outputs with fresh lists.
            bool result = false;
            formatedResults = "";
            resultsForReport = null;
            resultsForExport = null;
            // Reads execStep.ModelStep without a null check. A null step throws here, although the
            // evaluators below use null-conditional access on it.
            if (execStep.ModelStep.PerformanceCriteria == null)
                return true;

            // A type with no case leaves result false. The summary then stays empty and the lists
            // stay null, so callers that read the lists must handle null.
            switch (execStep.ModelStep.PerformanceCriteria.Type)
            {
                case PerformanceType.TemperatureReachedWithCurrentDirection:
                    result = EvaluateTemperatureReachedWithCurrentDirection(execStep, out formatedResults, out resultsForReport, out resultsForExport);
                    break;

                case PerformanceType.FanSpeed:
                    result = EvaluateFanSpeed(execStep, out formatedResults, out resultsForReport, out resultsForExport);
                    break;

                case PerformanceType.AllTemperatureAgreement:
                    result = EvaluateAllTemperatureAgreement(execStep, out formatedResults, out resultsForReport, out resultsForExport);
                    break;

                case PerformanceType.ObjectAndHeatSinkTemperatureAgreement:
                    result = EvaluateObjectAndHeatSinkTemperatureAgreement(execStep, out formatedResults, out resultsForReport, out resultsForExport);
                    break;

                case PerformanceType.AmbientTemperature:
                    result = EvaluateAmbientTemperature(execStep, out formatedResults, out resultsForReport, out resultsForExport);
                    break;

                case PerformanceType.AmbientHumidity:
                    result = EvaluateAmbientHumidity(execStep, out formatedResults, out resultsForReport, out resultsForExport);
                    break;

                case PerformanceType.RampRate:
                    result = EvaluateRampRate(execStep, out formatedResults, out resultsForReport, out resultsForExport);
                    break;

                case PerformanceType.ACOutputTemperatureChange:
                    result = EvaluateACOutputTemperatureChange(execStep, out formatedResults, out resultsForReport, out resultsForExport);
                    break;
                
                // Unlike the other checks, this one takes its readings from the supplied sensor
                // list and not from the step's events.
                case PerformanceType.CartridgeTemperature:
                    result = EvaluateCartridgeTemperature(execStep, cartridgeData, out formatedResults, out resultsForReport, out resultsForExport);
                    break;

                case PerformanceType.Power:
                    result = EvaluatePower(execStep, out formatedResults, out resultsForReport, out resultsForExport);
                    break;

                // If execSteps is null, GetAmbientTemperature returns NaN and that NaN flows into
                // the ratio.
                case PerformanceType.PowerToAmbientRatio:
                    result = EvaluatePowerToAmbientRatio(execStep, execSteps, out formatedResults, out resultsForReport, out resultsForExport);
                    break;
            }

            return result;
        }

        /// <summary>
        /// The live form used while a protocol runs: only the summary text, and no list of the
        /// other executed steps (a power-to-ambient ratio then has no ambient and fails).
        /// </summary>
        public static bool Evaluate(ExecutedThermalStep execStep, List<BrineTo.DataModel.ChannelSensor> cartridgeData, out string formatedResults)
        {
            return Evaluate(execStep, cartridgeData, null, out formatedResults, out _, out _);
        }

        /// <summary>
        /// Ambient is the mean of the Main object and heat-sink temperatures at the end of the
        /// first Main step whose criteria type is AmbientTemperature. It returns NaN when the list
        /// is null, when no such step exists, or when that step has no hold-completed data.
        /// </summary>
        public static double GetAmbientTemperature(List<ExecutedThermalStep> execSteps)
        {
            if (execSteps == null)
                return double.NaN;

            foreach (var item in execSteps)
            {
                // Stops at the first step that matches. A later matching step is never consulted,
                // even when this one turns out to have no data.
                if (item.ModelStep.PerformanceCriteria?.Type == PerformanceType.AmbientTemperature && item.ModelStep.DeviceID == "Main")
                {
                    var lastEvent = item.Events?.LastOrDefault(x => x.EventType == ThermalStepEventType.HoldTimeCompleted);
                    // Returns NaN here instead of moving on to the next candidate step.
                    if (lastEvent?.MonitoringData == null)
                        return double.NaN;

                    // Sized at two readings per control channel. With one channel the array holds
                    // only the CH1 object and sink values. With two channels the CH2 pair fills
                    // slots 2 and 3.
                    var temperatures = new double[item.ModelStep.ControlChannels.Length * 2];
                    temperatures[0] = lastEvent.MonitoringData[MainObjectCH1];
                    temperatures[1] = lastEvent.MonitoringData[MainSinkCH1];
                    if (item.ModelStep.ControlChannels.Length == 2)
                    {
                        temperatures[2] = lastEvent.MonitoringData[MainObjectCH2];
                        temperatures[3] = lastEvent.MonitoringData[MainSinkCH2];
                    }

                    // For example, object 25.0 and sink 24.0 on one channel give 24.5. The
                    // instrument temperature is left out, unlike in EvaluateAmbientTemperature.
                    return temperatures.Average();
                }
            }

            return double.NaN;
        }

        /// <summary>
        /// Checks two things: how far the object temperature moved between step start and hold
        /// completion, and the output current at hold completion. Each channel must satisfy both
        /// limits for the step to pass.
        /// </summary>
        private static bool EvaluateTemperatureReachedWithCurrentDirection(ExecutedThermalStep execStep, 
            out string formatedResults, out List<string> resultsForReport, out List<Tuple<string, string>> resultsForExport)
        {
            var passed = false;
            formatedResults = "";
            resultsForReport = new List<string>();
            resultsForExport = new List<Tuple<string, string>>();

            // Start and end are the last StepStarted and the last HoldTimeCompleted events. If
            // either has no monitoring data the step fails with empty lists rather than throwing.
            var startData = execStep?.Events?.LastOrDefault(x => x.EventType == ThermalStepEventType.StepStarted)?.MonitoringData;
            var endData = execStep?.Events?.LastOrDefault(x => x.EventType == ThermalStepEventType.HoldTimeCompleted)?.MonitoringData;

            if (startData == null || endData == null)
                return false;

            // The limit order is fixed by index: Limits[0] bounds the current and Limits[1] bounds
            // the temperature change. A criteria list shorter than two entries throws here.
            var limitTempDifference = execStep.ModelStep.PerformanceCriteria.Limits[1];
            var limitOutputCurrent = execStep.ModelStep.PerformanceCriteria.Limits[0];

            // The channel count comes from the model step's ControlChannels. The code handles one
            // or two channels, and a length of 2 is what enables the CH2 reads below.
            var tempDifference = new double[execStep.ModelStep.ControlChannels.Length];
            var outputCurrent = new double[execStep.ModelStep.ControlChannels.Length];

            if (execStep.ModelStep.DeviceID == "Main")
            {
                // For example, start 20.00 and end 35.50 give a change of 15.50, and the end
                // current is taken as it stands, with no averaging.
                tempDifference[0] = endData[MainObjectCH1] - startData[MainObjectCH1];
                outputCurrent[0] = endData[MainOutputCurrentCH1];

                formatedResults = string.Format("CH1:  {0} {1}C, {2} A", tempDifference[0].ToString("F2"), (char)176, outputCurrent[0].ToString("F2"));
                resultsForExport.Add(new Tuple<string, string>("Main CH1 Relative Object-Tmp", tempDifference[0].ToString("F2")));
                resultsForExport.Add(new Tuple<string, string>("Main CH1 Current", outputCurrent[0].ToString("F2")));

                if (tempDifference.Length == 2)
                {
                    tempDifference[1] = endData[MainObjectCH2] - startData[MainObjectCH2];
                    outputCurrent[1] = endData[MainOutputCurrentCH2];

                    formatedResults += string.Format("\nCH2:  {0} {1}C, {2} A", tempDifference[1].ToString("F2"), (char)176, outputCurrent[1].ToString("F2"));
                    resultsForExport.Add(new Tuple<string, string>("Main CH2 Relative Object-Tmp", tempDifference[1].ToString("F2")));
                    resultsForExport.Add(new Tuple<string, string>("Main CH2 Current", outputCurrent[1].ToString("F2")));
                }
            }
            else
            {
                // The AC path reads a single object sensor and a single current, whatever the
                // length of ControlChannels.
                tempDifference[0] = endData[ACObject] - startData[ACObject];
                outputCurrent[0] = endData[ACOutputCurrent];

                formatedResults = string.Format("CH1:  {0} {1}C, {2} A", tempDifference[0].ToString("F2"), (char)176, outputCurrent[0].ToString("F2"));
                resultsForExport.Add(new Tuple<string, string>("AC Relative Object-Tmp", tempDifference[0].ToString("F2")));
                resultsForExport.Add(new Tuple<string, string>("AC Current", outputCurrent[0].ToString("F2")));
            }

            // The temperature and current checks are combined separately, so the report can mark
            // each line on its own while passed requires both to hold.
            var tempTolerance = limitTempDifference.Contain(tempDifference[0]);
            if (tempDifference.Length == 2)
                tempTolerance &= limitTempDifference.Contain(tempDifference[1]);

            var currentTolerance = limitOutputCurrent.Contain(outputCurrent[0]);
            if (outputCurrent.Length == 2)
                currentTolerance &= limitOutputCurrent.Contain(outputCurrent[1]);

            passed = tempTolerance && currentTolerance;

            // The suffix is chosen per quantity. A current failure marks only the current line,
            // and a temperature failure marks only the temperature line.
            var oOT = currentTolerance ? "" : _oOT;
            if (outputCurrent.Length == 2)
            {
                resultsForReport.Add("    " + limitOutputCurrent.Name + " (CH1, CH2):  " + outputCurrent[0].ToString("F2") + " A, " + outputCurrent[1].ToString("F2") + " A" + oOT);
            }
            else
            {
                resultsForReport.Add("    " + limitOutputCurrent.Name + ":  " + outputCurrent[0].ToString("F2") + " A" + oOT);
            }

            oOT = tempTolerance ? "" : _oOT;
            if (tempDifference.Length == 2)
            {
                resultsForReport.Add("    " + limitTempDifference.Name + " (CH1, CH2):  " + tempDifference[0].ToString("F2") + " " + (char)176 + "C, " + tempDifference[1].ToString("F2") + " " + (char)176 + "C" + oOT);
            }
            else
            {
                resultsForReport.Add("    " + limitTempDifference.Name + ":  " + tempDifference[0].ToString("F2") + " " + (char)176 + "C" + oOT);
            }

            return passed;
        }

        /// <summary>
        /// Passes when the fan speed at hold completion lies within Limits[0]. The time shown is
        /// the full step duration, not the moment the speed was reached.
        /// </summary>
        private static bool EvaluateFanSpeed(ExecutedThermalStep execStep, out string formatedResults, out List<string> resultsForReport, out List<Tuple<string, string>> resultsForExport)
        {
            var passed = false;
            formatedResults = "";
            resultsForReport = new List<string>();
            resultsForExport = new List<Tuple<string, string>>();

            var endData = execStep?.Events?.LastOrDefault(x => x.EventType == ThermalStepEventType.HoldTimeCompleted)?.MonitoringData;
            if (endData == null)
                return false;

            double fanSpeed;
            // Requires both StartTime and EndTime to be set, because .Value is read on each. The
            // duration spans the whole step in seconds.
            var elapsedTime = (execStep.EndTime.Value - execStep.StartTime.Value).TotalSeconds;

            if (execStep.ModelStep.DeviceID == "Main")
            {
                fanSpeed = endData[MainFanSpeed];
                formatedResults = "S @ T:  " + fanSpeed.ToString("0") + " @ " + elapsedTime.ToString("0") + " secs";
                resultsForExport.Add(new Tuple<string, string>("Main Fan Speed", fanSpeed.ToString("0")));
                resultsForExport.Add(new Tuple<string, string>("Time To Reach (s)", elapsedTime.ToString("0")));
            }
            else
            {
                fanSpeed = endData[ACFanSpeed];
                formatedResults = "S @ T:  " + fanSpeed.ToString("0") + " @ " + elapsedTime.ToString("0") + " secs";
                resultsForExport.Add(new Tuple<string, string>("AC Fan Speed", fanSpeed.ToString("0")));
                resultsForExport.Add(new Tuple<string, string>("Time To Reach (s)", elapsedTime.ToString("0")));
            }

            // Only the speed is tested against the limit. The elapsed time is reported but never
            // checked.
            var limitFanSpeed = execStep.ModelStep.PerformanceCriteria.Limits[0];
            passed = limitFanSpeed.Contain(fanSpeed);
            var oOT = passed ? "" : _oOT;
            resultsForReport.Add("    " + limitFanSpeed.Name + ":  " + fanSpeed.ToString("0") + " @ " + elapsedTime.ToString("0") + " secs" + oOT);

            return passed;
        }

        /// <summary>
        /// Measures the spread between the hottest and coldest of every temperature sensor at hold
        /// completion: Main object and sink, AC object and sink, instrument, and AC output. That
        /// spread is tested against Limits[0].
        /// </summary>
        private static bool EvaluateAllTemperatureAgreement(ExecutedThermalStep execStep, out string formatedResults, out List<string> resultsForReport, out List<Tuple<string, string>> resultsForExport)
        {
            var passed = false;
            formatedResults = "";
            resultsForReport = new List<string>();
            resultsForExport = new List<Tuple<string, string>>();

            var endData = execStep?.Events?.LastOrDefault(x => x.EventType == ThermalStepEventType.HoldTimeCompleted)?.MonitoringData;
            if (endData == null)
                return false;

            // Here the channel count comes from whether the monitoring data has a Main CH2 object
            // key, not from ControlChannels, and DeviceID is ignored.
            int channelCount = endData.ContainsKey(MainObjectCH2) ? 2 : 1;

            var objectTemperatures = new double[channelCount];
            var heatSinkTemperatures = new double[channelCount];

            objectTemperatures[0] = endData[MainObjectCH1];
            heatSinkTemperatures[0] = endData[MainSinkCH1];
            formatedResults = "Main CH1 (O, H):  " + objectTemperatures[0].ToString("F2") + " " + (char)176 + "C, " + heatSinkTemperatures[0].ToString("F2") + " " + (char)176 + "C";
            resultsForExport.Add(new Tuple<string, string>("Main CH1 Object-Tmp", objectTemperatures[0].ToString("F2")));
            resultsForExport.Add(new Tuple<string, string>("Main CH1 Heatsink-Tmp", heatSinkTemperatures[0].ToString("F2")));

            if (channelCount == 2)
            {
                objectTemperatures[1] = endData[MainObjectCH2];
                heatSinkTemperatures[1] = endData[MainSinkCH2];
                formatedResults += "\nMain CH2 (O, H):  " + objectTemperatures[1].ToString("F2") + " " + (char)176 + "C, " + heatSinkTemperatures[1].ToString("F2") + " " + (char)176 + "C";
                resultsForExport.Add(new Tuple<string, string>("Main CH2 Object-Tmp", objectTemperatures[1].ToString("F2")));
                resultsForExport.Add(new Tuple<string, string>("Main CH2 Heatsink-Tmp", heatSinkTemperatures[1].ToString("F2")));
            }

            // The AC, instrument and AC output keys are read unconditionally, so the end data must
            // contain them. Otherwise the dictionary lookup throws.
            var acObjectTemperature = endData[ACObject];
            var acHeatSinkTemperature = endData[ACSink];
            formatedResults += "\nAC CH1 (O, H):  " + acObjectTemperature.ToString("F2") + " " + (char)176 + "C, " + acHeatSinkTemperature.ToString("F2") + " " + (char)176 + "C";

            var instTemperature = endData[InstrumentTemperature];
            formatedResults += "\nInstrument:  " + instTemperature.ToString("F2") + " " + (char)176 + "C";

            var acOutputTemperature = endData[ACOutputTemperature];
            formatedResults += "\nAC Output:  " + acOutputTemperature.ToString("F2") + " " + (char)176 + "C";

            resultsForExport.Add(new Tuple<string, string>("AC Object-Tmp", acObjectTemperature.ToString("F2")));
            resultsForExport.Add(new Tuple<string, string>("AC Heatsink-Tmp", acHeatSinkTemperature.ToString("F2")));
            resultsForExport.Add(new Tuple<string, string>("Instrument-Tmp", instTemperature.ToString("F2")));
            resultsForExport.Add(new Tuple<string, string>("AC Outlet-Tmp", acOutputTemperature.ToString("F2")));

            // Every sensor value takes part in both the max and the min. For example, readings
            // 25.1, 24.9, 25.4, 25.0, 24.6 and 25.3 give 25.4 − 24.6 = 0.80.
            var maxTemp = Math.Max(Math.Max(Math.Max(objectTemperatures.Max(), heatSinkTemperatures.Max()), Math.Max(acObjectTemperature, acHeatSinkTemperature)), Math.Max(instTemperature, acOutputTemperature));
            var minTemp = Math.Min(Math.Min(objectTemperatures.Min(), heatSinkTemperatures.Min()), Math.Min(acObjectTemperature, acHeatSinkTemperature));
            minTemp = Math.Min(minTemp, Math.Min(instTemperature, acOutputTemperature));
            var difference = maxTemp - minTemp;
            formatedResults += "\n=> Difference:  " + difference.ToString("F2") + " " + (char)176 + "C";

            var limitTempDifference = execStep.ModelStep.PerformanceCriteria.Limits[0];
            passed = limitTempDifference.Contain(difference);
            var oOT = passed ? "" : _oOT;
            resultsForReport.Add("    " + limitTempDifference.Name + ":  " + difference.ToString("F2") + " " + (char)176 + "C" + oOT);

            return passed;
        }

        /// <summary>
        /// Tests how closely object and heat-sink temperatures agree at hold completion for the
        /// step's own device, optionally including the instrument sensor. The spread is checked
        /// against Limits[0].
        /// </summary>
        private static bool EvaluateObjectAndHeatSinkTemperatureAgreement(ExecutedThermalStep execStep, out string formatedResults, out List<string> resultsForReport, out List<Tuple<string, string>> resultsForExport)
        {
            var passed = false;
            formatedResults = "";
            resultsForReport = new List<string>();
            resultsForExport = new List<Tuple<string, string>>();

            var endData = execStep?.Events?.LastOrDefault(x => x.EventType == ThermalStepEventType.HoldTimeCompleted)?.MonitoringData;
            if (endData == null)
                return false;

            // Sized by ControlChannels. On the AC path only index 0 is written.
            var objectTemperatures = new double[execStep.ModelStep.ControlChannels.Length];
            var heatSinkTemperatures = new double[execStep.ModelStep.ControlChannels.Length];
            // The step duration is shown in the summary and the report and exported as the time to
            // agreement. It is never checked against a limit.
            var elapsedTime = (execStep.EndTime.Value - execStep.StartTime.Value).TotalSeconds;

            if (execStep.ModelStep.DeviceID == "Main")
            {
                objectTemperatures[0] = endData[MainObjectCH1];
                heatSinkTemperatures[0] = endData[MainSinkCH1];
                formatedResults = "CH1 (O, H):  " + objectTemperatures[0].ToString("F2") + " " + (char)176 + "C, " + heatSinkTemperatures[0].ToString("F2") + " " + (char)176 + "C";

                if (objectTemperatures.Length == 2)
                {
                    objectTemperatures[1] = endData[MainObjectCH2];
                    heatSinkTemperatures[1] = endData[MainSinkCH2];
                    formatedResults += "\nCH2 (O, H):  " + objectTemperatures[1].ToString("F2") + " " + (char)176 + "C, " + heatSinkTemperatures[1].ToString("F2") + " " + (char)176 + "C";
                }
            }
            else
            {
                objectTemperatures[0] = endData[ACObject];
                heatSinkTemperatures[0] = endData[ACSink];
                formatedResults = "CH1 (O, H):  " + objectTemperatures[0].ToString("F2") + " " + (char)176 + "C, " + heatSinkTemperatures[0].ToString("F2") + " " + (char)176 + "C";
            }

            var maxTemp = Math.Max(objectTemperatures.Max(), heatSinkTemperatures.Max());
            var minTemp = Math.Min(objectTemperatures.Min(), heatSinkTemperatures.Min());

            // When the model step asks for it, the instrument reading widens the max/min range, so
            // it can only increase the difference.
            if (execStep.ModelStep.IncludeInstrumentTemperatureForAgreementCalculation)
            {
                var instTemperature = endData[InstrumentTemperature];
                formatedResults += "\nInstrument:  " + instTemperature.ToString("F2") + " " + (char)176 + "C";
                maxTemp = Math.Max(instTemperature, maxTemp);
                minTemp = Math.Min(instTemperature, minTemp);
            }

            // For example, CH1 object 30.2 and sink 29.8 with instrument 30.5 included give 30.5 −
            // 29.8 = 0.70.
            var difference = maxTemp - minTemp;
            formatedResults += "\n=> Difference:  " + difference.ToString("F2") + " " + (char)176 + "C" + " @ " + elapsedTime.ToString("F0") + " secs";

            var limitTempDifference = execStep.ModelStep.PerformanceCriteria.Limits[0];
            passed = limitTempDifference.Contain(difference);
            var oOT = passed ? "" : _oOT;
            resultsForReport.Add("    " + limitTempDifference.Name + ":  " + difference.ToString("F2") + " " + (char)176 + "C @ " + elapsedTime.ToString("F0") + " secs" + oOT);
            // The duration is computed again here from the same timestamps, so it matches the
            // value in the report line.
            resultsForExport.Add(new Tuple<string, string>("Time to agreement", (execStep.EndTime.Value - execStep.StartTime.Value).TotalSeconds.ToString("F0")));

            return passed;
        }

        /// <summary>
        /// Estimates ambient as the plain mean of all readings taken: object, sink and instrument
        /// on Main, or object and sink on AC. The estimate is checked against Limits[0].
        /// </summary>
        private static bool EvaluateAmbientTemperature(ExecutedThermalStep execStep, out string formatedResults, out List<string> resultsForReport, out List<Tuple<string, string>> resultsForExport)
        {
            var passed = false;
            formatedResults = "";
            resultsForReport = new List<string>();
            resultsForExport = new List<Tuple<string, string>>();

            var endData = execStep?.Events?.LastOrDefault(x => x.EventType == ThermalStepEventType.HoldTimeCompleted)?.MonitoringData;
            if (endData == null)
                return false;

            var objectTemperatures = new double[execStep.ModelStep.ControlChannels.Length];
            var heatSinkTemperatures = new double[execStep.ModelStep.ControlChannels.Length];
            double ambientTemperature;

            if (execStep.ModelStep.DeviceID == "Main")
            {
                objectTemperatures[0] = endData[MainObjectCH1];
                heatSinkTemperatures[0] = endData[MainSinkCH1];
                formatedResults = "CH1 (O, H):  " + objectTemperatures[0].ToString("F2") + " " + (char)176 + "C, " + heatSinkTemperatures[0].ToString("F2") + " " + (char)176 + "C";

                if (objectTemperatures.Length == 2)
                {
                    objectTemperatures[1] = endData[MainObjectCH2];
                    heatSinkTemperatures[1] = endData[MainSinkCH2];
                    formatedResults += "\nCH2 (O, H):  " + objectTemperatures[1].ToString("F2") + " " + (char)176 + "C, " + heatSinkTemperatures[1].ToString("F2") + " " + (char)176 + "C";
                }

                var instTemperature = endData[InstrumentTemperature];
                formatedResults += "\nInstrument:  " + instTemperature.ToString("F2") + " " + (char)176 + "C";

                // Average times Length is just each array's sum, so this is the mean of every
                // sensor. For example, objects 25 and 26, sinks 24 and 27, and instrument 23 give
                // 125 / 5 = 25.00.
                ambientTemperature = (objectTemperatures.Average() * objectTemperatures.Length + heatSinkTemperatures.Average() * heatSinkTemperatures.Length + instTemperature) 
                    / (objectTemperatures.Length + heatSinkTemperatures.Length + 1);
            }
            else
            {
                objectTemperatures[0] = endData[ACObject];
                heatSinkTemperatures[0] = endData[ACSink];
                formatedResults = "CH1 (O, H):  " + objectTemperatures[0].ToString("F2") + " " + (char)176 + "C, " + heatSinkTemperatures[0].ToString("F2") + " " + (char)176 + "C";
                // The AC path leaves out the instrument, so the estimate is the mean of one object
                // and one sink value.
                ambientTemperature = (objectTemperatures.Average() * objectTemperatures.Length + heatSinkTemperatures.Average() * heatSinkTemperatures.Length
                    ) / (objectTemperatures.Length + heatSinkTemperatures.Length);

            }

            formatedResults += "\n=> Ambient Temperature:  " + ambientTemperature.ToString("F2") + " " + (char)176 + "C";

            var limitAmbientTemperature = execStep.ModelStep.PerformanceCriteria.Limits[0];
            passed = limitAmbientTemperature.Contain(ambientTemperature);
            var oOT = passed ? "" : _oOT;
            resultsForReport.Add("    " + limitAmbientTemperature.Name + ":  " + ambientTemperature.ToString("F2") + " " + (char)176 + "C" + oOT);

            // The export label records which device produced the estimate.
            if (execStep.ModelStep.DeviceID == "Main")
                resultsForExport.Add(new Tuple<string, string>("Ambient by Main", ambientTemperature.ToString("F2")));
            else
                resultsForExport.Add(new Tuple<string, string>("Ambient by AC", ambientTemperature.ToString("F2")));

            return passed;
        }

        /// <summary>
        /// Reads only the instrument humidity at hold completion and checks it against Limits[0].
        /// DeviceID plays no part.
        /// </summary>
        private static bool EvaluateAmbientHumidity(ExecutedThermalStep execStep, out string formatedResults, out List<string> resultsForReport, out List<Tuple<string, string>> resultsForExport)
        {
            var passed = false;
            formatedResults = "";
            resultsForReport = new List<string>();
            resultsForExport = new List<Tuple<string, string>>();

            var data = execStep?.Events?.LastOrDefault(x => x.EventType == ThermalStepEventType.HoldTimeCompleted)?.MonitoringData;
            if (data == null)
                return false;

            // Printed with no decimals, so 45.6 shows as 46 in every output.
            var humidity = data[InstrumentHumidity];
            formatedResults += "Ambient Humidity:  " + humidity.ToString("0") + "%";

            var limitHumidity = execStep.ModelStep.PerformanceCriteria.Limits[0];
            passed = limitHumidity.Contain(humidity);
            var oOT = passed ? "" : _oOT;
            resultsForReport.Add("    " + limitHumidity.Name + ":  " + humidity.ToString("0") + "%" + oOT);

            resultsForExport.Add(new Tuple<string, string>("Humidity", humidity.ToString("0")));

            return passed;
        }

        /// <summary>
        /// Ramp rate is the object temperature change from step start to hold completion divided by
        /// the whole step duration in seconds. It is checked per channel against Limits[0].
        /// </summary>
        private static bool EvaluateRampRate(ExecutedThermalStep execStep, out string formatedResults, out List<string> resultsForReport, out List<Tuple<string, string>> resultsForExport)
        {
            var passed = false;
            formatedResults = "";
            resultsForReport = new List<string>();
            resultsForExport = new List<Tuple<string, string>>();

            var startData = execStep?.Events?.LastOrDefault(x => x.EventType == ThermalStepEventType.StepStarted)?.MonitoringData;
            var endData = execStep?.Events?.LastOrDefault(x => x.EventType == ThermalStepEventType.HoldTimeCompleted)?.MonitoringData;

            if (startData == null || endData == null)
                return false;

            var rampRate = new double[execStep.ModelStep.ControlChannels.Length];
            // The divisor is the step duration, not the gap between the two events. A zero
            // duration gives an infinite or NaN rate under double arithmetic.
            var elapsedTime = (execStep.EndTime.Value - execStep.StartTime.Value).TotalSeconds;

            if (execStep.ModelStep.DeviceID == "Main")
            {
                // For example, a move from 20.0 to 80.0 over 120 s gives 0.500 in units per
                // second, printed with three decimals.
                rampRate[0] = (endData[MainObjectCH1] - startData[MainObjectCH1]) / elapsedTime;
                formatedResults = "CH1:  " + rampRate[0].ToString("F3") + " " + (char)176 + "C/s";
                resultsForExport.Add(new Tuple<string, string>("Main CH1", rampRate[0].ToString("F3")));

                if (rampRate.Length == 2)
                {
                    rampRate[1] = (endData[MainObjectCH2] - startData[MainObjectCH2]) / elapsedTime;
                    formatedResults += "\nCH2:  " + rampRate[1].ToString("F3") + " " + (char)176 + "C/s";
                    resultsForExport.Add(new Tuple<string, string>("Main CH2", rampRate[1].ToString("F3")));
                }
            }
            else
            {
                rampRate[0] = (endData[ACObject] - startData[ACObject]) / elapsedTime;
                formatedResults = "CH1:  " + rampRate[0].ToString("F3") + " " + (char)176 + "C/s";
                resultsForExport.Add(new Tuple<string, string>("AC", rampRate[0].ToString("F3")));
            }          

            var limitRampRate = execStep.ModelStep.PerformanceCriteria.Limits[0];
            // Both channels must be within the limit. A single out-of-range channel marks the
            // combined report line.
            passed = limitRampRate.Contain(rampRate[0]);
            if (rampRate.Length == 2)
                passed &= limitRampRate.Contain(rampRate[1]);

            var oOT = passed ? "" : _oOT;
            if (rampRate.Length == 2)
            {
                resultsForReport.Add("    " + limitRampRate.Name + " (CH1, CH2):  " + rampRate[0].ToString("F3") + " " + (char)176 + "C/s, " + rampRate[1].ToString("F3") + " " + (char)176 + "C/s" + oOT);
            }
            else
            {
                resultsForReport.Add("    " + limitRampRate.Name + ":  " + rampRate[0].ToString("F3") + " " + (char)176 + "C/s" + oOT);
            }

            return passed;
        }

        /// <summary>
        /// Checks the change in AC output temperature between step start and hold completion
        /// against Limits[0]. The AC key is read whatever the step's device.
        /// </summary>
        private static bool EvaluateACOutputTemperatureChange(ExecutedThermalStep execStep, out string formatedResults, out List<string> resultsForReport, out List<Tuple<string, string>> resultsForExport)
        {
            var passed = false;
            formatedResults = "";
            resultsForReport = new List<string>();
            resultsForExport = new List<Tuple<string, string>>();

            var startData = execStep?.Events?.LastOrDefault(x => x.EventType == ThermalStepEventType.StepStarted)?.MonitoringData;
            var endData = execStep?.Events?.LastOrDefault(x => x.EventType == ThermalStepEventType.HoldTimeCompleted)?.MonitoringData;

            if (startData == null || endData == null)
                return false;

            // The change is signed: a drop from 22.0 to 20.5 gives −1.50, and Contain decides
            // whether that is inside the limit.
            var change = endData[ACOutputTemperature] - startData[ACOutputTemperature];
            var limitChange = execStep.ModelStep.PerformanceCriteria.Limits[0];
            formatedResults = "AC Output Change:  " + change.ToString("F2") + " " + (char)176 + "C";

            passed = limitChange.Contain(change);
            var oOT = passed ? "" : _oOT;
            resultsForReport.Add("    " + limitChange.Name + ":  " + change.ToString("F2") + " " + (char)176 + "C" + oOT);
            resultsForExport.Add(new Tuple<string, string>("Outlet-Tmp Change", change.ToString("F2")));

            return passed;
        }

        /// <summary>
        /// Tests the cartridge sensor readings in three ways. Each lane's max−min span is checked
        /// against Limits[0], the whole cartridge's span against Limits[1], and the overall min and
        /// max against the range in Limits[2]. The check fails outright when no sensor list is
        /// supplied.
        /// </summary>
        private static bool EvaluateCartridgeTemperature(ExecutedThermalStep execStep, List<BrineTo.DataModel.ChannelSensor> cartridgeData, 
            out string formatedResults, out List<string> resultsForReport, out List<Tuple<string, string>> resultsForExport)
        {
            formatedResults = "";
            resultsForReport = new List<string>();
            resultsForExport = new List<Tuple<string, string>>();

            // A null list returns false with an empty summary and empty lists. An empty but
            // non-null list reaches the overall Min below, which has no values to work on.
            if(cartridgeData == null)
                return false;

            // This starts as true, unlike the other evaluators, because each lane and overall
            // check can only clear it through &=.
            var passed = true;
            // Lanes are the distinct Channel values in order of first appearance, and each lane
            // gets its own summary and report line.
            var channelIDs = cartridgeData.Select(x => x.Channel).Distinct().ToList();
            double minTemp, maxTemp, temperatureDifference;
            string oOT;

            var criteria1 = execStep.ModelStep.PerformanceCriteria.Limits[0];
            var index = 0;
            foreach (int? channel in channelIDs)
            {
                // Each lane's span is worked out over only that lane's sensors. For example,
                // readings 36.8, 37.1 and 37.0 give a span of 0.30.
                minTemp = cartridgeData.Where(x => x.Channel == channel).Min(sensor => sensor.ConvertedValue);
                maxTemp = cartridgeData.Where(x => x.Channel == channel).Max(sensor => sensor.ConvertedValue);
                temperatureDifference = maxTemp - minTemp;
                
                var temperatureToleranceChannel = criteria1.Contain(temperatureDifference);
                // The summary line lists min, max and span for the lane. The index puts a line
                // break before every lane after the first.
                formatedResults += (index > 0 ? "\n" : "") + string.Format("Lane {0}: [{1}, {2}, {3}]{4}C", channel, minTemp.ToString("F2"), maxTemp.ToString("F2"), temperatureDifference.ToString("F2"), (char)176);
                oOT = temperatureToleranceChannel ? "" : _oOT;
                resultsForReport.Add("    " + criteria1.Name + " (Lane " + channel + "):  " + temperatureDifference.ToString("F2") + " " + (char)176 + "C" + oOT);

                passed &= temperatureToleranceChannel;
                index++;
            }

            // The overall figures span every sensor across all lanes, so the cartridge span is at
            // least as large as any single lane's span.
            minTemp = cartridgeData.Min(sensor => sensor.ConvertedValue);
            maxTemp = cartridgeData.Max(sensor => sensor.ConvertedValue);
            temperatureDifference = maxTemp - minTemp;
            formatedResults += string.Format("\nCartridge: [{0}, {1}, {2}]{3}C", minTemp.ToString("F2"), maxTemp.ToString("F2"), temperatureDifference.ToString("F2"), (char)176);
            var criteria2 = execStep.ModelStep.PerformanceCriteria.Limits[1];
            var criteria3 = execStep.ModelStep.PerformanceCriteria.Limits[2];

            // The overall min and max must both lie within Limits[2], and the overall span within
            // Limits[1]. Any lane failure already recorded keeps passed false.
            passed &= criteria2.Contain(temperatureDifference) && criteria3.Contain(maxTemp) && criteria3.Contain(minTemp);

            // Contain is called again for each report line, so each line is marked only by its own
            // check.
            oOT = criteria2.Contain(temperatureDifference) ? "" : _oOT;
            resultsForReport.Add("    " + criteria2.Name + ":  " + temperatureDifference.ToString("F2") + " " + (char)176 + "C" + oOT);
            oOT = criteria3.Contain(minTemp) && criteria3.Contain(maxTemp) ? "" : _oOT;
            resultsForReport.Add("    " + criteria3.Name + " (Min, Max):  " + minTemp.ToString("F2") + " " + (char)176 + "C, " + maxTemp.ToString("F2") + " " + (char)176 + "C" + oOT);
            resultsForExport.Add(new Tuple<string, string>("Min", minTemp.ToString("F2")));
            resultsForExport.Add(new Tuple<string, string>("Max", maxTemp.ToString("F2")));

            return passed;
        }

        /// <summary>
        /// Power is end current times end voltage at hold completion, checked per channel against
        /// Limits[0]. The start data is required by the null check but never used in the
        /// calculation.
        /// </summary>
        private static bool EvaluatePower(ExecutedThermalStep execStep, out string formatedResults, out List<string> resultsForReport, out List<Tuple<string, string>> resultsForExport)
        {
            var passed = false;
            formatedResults = "";
            resultsForReport = new List<string>();
            resultsForExport = new List<Tuple<string, string>>();

            var startData = execStep?.Events?.LastOrDefault(x => x.EventType == ThermalStepEventType.StepStarted)?.MonitoringData;
            var endData = execStep?.Events?.LastOrDefault(x => x.EventType == ThermalStepEventType.HoldTimeCompleted)?.MonitoringData;

            if (startData == null || endData == null)
                return false;

            // The length of ControlChannels decides whether CH2 power is computed. The AC path
            // fills only index 0.
            var power = new double[execStep.ModelStep.ControlChannels.Length];

            if (execStep.ModelStep.DeviceID == "Main")
            {
                var current = endData[MainOutputCurrentCH1];
                var voltage = endData[MainOutputVoltageCH1];
                // For example, 3.20 A at 12.00 V gives 38.40. The summary and report round this to
                // one decimal as 38.4 W.
                power[0] = current * voltage;

                resultsForExport.Add(new Tuple<string, string>("Main CH1 Current", current.ToString("F2")));
                resultsForExport.Add(new Tuple<string, string>("Main CH1 Voltage", voltage.ToString("F2")));
                resultsForExport.Add(new Tuple<string, string>("Main CH1 Power", power[0].ToString("F2")));

                if (power.Length == 2)
                {
                    current = endData[MainOutputCurrentCH2];
                    voltage = endData[MainOutputVoltageCH2];
                    power[1] = current * voltage;

                    resultsForExport.Add(new Tuple<string, string>("Main CH2 Current", current.ToString("F2")));
                    resultsForExport.Add(new Tuple<string, string>("Main CH2 Voltage", voltage.ToString("F2")));
                    resultsForExport.Add(new Tuple<string, string>("Main CH2 Power", power[1].ToString("F2")));
                }
            }
            else
            {
                var current = endData[ACOutputCurrent];
                var voltage = endData[ACOutputVoltage];
                power[0] = current * voltage;
                resultsForExport.Add(new Tuple<string, string>("AC Current", current.ToString("F2")));
                resultsForExport.Add(new Tuple<string, string>("AC Voltage", voltage.ToString("F2")));
                resultsForExport.Add(new Tuple<string, string>("AC Power", power[0].ToString("F2")));
            }

            var limitPower = execStep.ModelStep.PerformanceCriteria.Limits[0];
            // All channels must pass. With two channels one combined line is reported, marked if
            // either channel failed.
            passed = limitPower.Contain(power[0]);
            if (power.Length == 2)
                passed &= limitPower.Contain(power[1]);

            // The summary is built only after the check, because its layout depends on the channel
            // count and not on pass or fail.
            var oOT = passed ? "" : _oOT;
            if (power.Length == 2)
            {
                formatedResults = "Power (CH1, CH2):  " + power[0].ToString("F1") + " W, " + power[1].ToString("F1") + " W";
                resultsForReport.Add("    " + limitPower.Name + " (CH1, CH2):  " + power[0].ToString("F1") + " W, " + power[1].ToString("F1") + " W" + oOT);
            }
            else
            {
                formatedResults = "Power:  " + power[0].ToString("F1") + " W";
                resultsForReport.Add("    " + limitPower.Name + ":  " + power[0].ToString("F1") + " W" + oOT);
            }

            return passed;
        }

        /// <summary>
        /// Divides each channel's end power by the ambient temperature from the Main ambient step
        /// in execSteps. The ratio is checked against Limits[0] per channel.
        /// </summary>
        private static bool EvaluatePowerToAmbientRatio(ExecutedThermalStep execStep, List<ExecutedThermalStep> execSteps, 
            out string formatedResults, out List<string> resultsForReport, out List<Tuple<string, string>> resultsForExport)
        {
            var passed = false;
            formatedResults = "";
            resultsForReport = new List<string>();
            resultsForExport = new List<Tuple<string, string>>();
            var startData = execStep?.Events?.LastOrDefault(x => x.EventType == ThermalStepEventType.StepStarted)?.MonitoringData;
            var endData = execStep?.Events?.LastOrDefault(x => x.EventType == ThermalStepEventType.HoldTimeCompleted)?.MonitoringData;

            if (startData == null || endData == null)
                return false;

            var ratio = new double[execStep.ModelStep.ControlChannels.Length];
            // Ambient comes from another step's hold data, so that step must already hold a
            // HoldTimeCompleted event when this is evaluated. NaN comes back when it does not.
            var ambientTemperature = GetAmbientTemperature(execSteps);

            if (execStep.ModelStep.DeviceID == "Main")
            {
                var current = endData[MainOutputCurrentCH1];
                var voltage = endData[MainOutputVoltageCH1];
                var mainPower = current * voltage;

                // For example, 40.0 W over an ambient of 25.0 gives 1.60. A NaN ambient makes
                // every ratio NaN, and the export strings then show the NaN symbol.
                ratio[0] = mainPower / ambientTemperature;
                resultsForExport.Add(new Tuple<string, string>("Main CH1 Power-To-Ambient Ratio", ratio[0].ToString("F2")));

                if (ratio.Length == 2)
                {
                    current = endData[MainOutputCurrentCH2];
                    voltage = endData[MainOutputVoltageCH2];
                    mainPower = current * voltage;

                    ratio[1] = mainPower / ambientTemperature;
                    resultsForExport.Add(new Tuple<string, string>("Main CH2 Power-To-Ambient Ratio", ratio[1].ToString("F2")));
                }

                // The ambient value is exported only on the Main path. The AC path exports just
                // its ratio.
                resultsForExport.Add(new Tuple<string, string>("Ambient Temperature", ambientTemperature.ToString("F2")));
            }
            else
            {
                var current = endData[ACOutputCurrent];
                var voltage = endData[ACOutputVoltage];
                var acPower = current * voltage;
                ratio[0] = acPower / ambientTemperature;
                resultsForExport.Add(new Tuple<string, string>("AC Power-To-Ambient Ratio", ratio[0].ToString("F2")));
            }            

            var limitRatio = execStep.ModelStep.PerformanceCriteria.Limits[0];
            passed = limitRatio.Contain(ratio[0]);
            if (ratio.Length == 2)
                passed &= limitRatio.Contain(ratio[1]);

            // One suffix covers every channel because passed already combines them. The ambient
            // report line is added only in the two-channel layout.
            var oOT = passed ? "" : _oOT;
            if (ratio.Length == 2)
            {
                formatedResults = "Ratio (CH1, CH2):  " + ratio[0].ToString("F2") + ", " + ratio[1].ToString("F2");
                resultsForReport.Add("    " + limitRatio.Name + " (CH1, CH2):  " + ratio[0].ToString("F2") + ", " + ratio[1].ToString("F2") + " " + oOT);
                resultsForReport.Add("    Ambient Temperature:  " + ambientTemperature.ToString("F2") + " " + (char)176 + "C");     
            }
            else
            {
                formatedResults = "Ratio:  " + ratio[0].ToString("F2");
                resultsForReport.Add("    " + limitRatio.Name + ":  " + ratio[0].ToString("F2") + oOT);
            }

            return passed;
        }
    }
}
