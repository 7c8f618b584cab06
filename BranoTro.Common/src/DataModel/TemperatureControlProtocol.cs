/*
 * Holds an ordered list of thermal steps read from JSON and estimates how many seconds the
 * protocol needs to become thermally ready. There are three estimates: a maximum-wait sum of each
 * step's limits, a step analysis that ramps tracked temperatures through the steps, and an average
 * of recorded durations with the same protocol key and similar temperatures.
 * GetEstimatedToReadyDuration tries them in that order, keeps the last one that applies and
 * reports which through its out parameter. The duration walks match steps by ID and stop after the
 * first step marked ThermalReadyWhenStepComplete. UpdateProtocolFromFile swaps in a whole protocol
 * from a referenced parameter file and keeps only the given name.
 */
using BranoTro.Common.OS;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace BranoTro.Common.DataModel
{
    public class TemperatureControlProtocol
    {
        /// <summary>
        /// Name of the history file under the application data folder;
        /// GetEstimatedDurationFromHistory reads it on each call.
        /// </summary>
        [JsonIgnore]
        public const string ToReadyDurationHistoryFilename = "ProtocolToReadyDuration.json";

        /// <summary>
        /// Part of the protocol key; the empty default still yields a key that ends in an
        /// underscore.
        /// </summary>
        [JsonProperty]
        public string Version { get; private set; } = "";
        [JsonProperty]
        public string Name { get; private set; }
        [JsonProperty]
        public string ParameterFileName { get; private set; }
        [JsonProperty]
        public TemperatureProtocolType Type { get; private set; }
        /// <summary>
        /// Forms the first part of GetProtocolKey, through its string form.
        /// </summary>
        [JsonProperty]
        public Temperature ProtocolTemperature { get; private set; }

        [JsonProperty]
        public double HoldTemperature { get; private set; }

        [JsonProperty]
        public int NumberOfCycles { get; set; }
        /// <summary>
        /// Order matters: every lookup and estimate walks this list by index.
        /// </summary>
        [JsonProperty]
        public List<ThermalStep> ThermalSteps { get; private set; }

        [JsonProperty]
        public bool TrackDeviationDuringIncubation { get; private set; } = false;

        public TemperatureControlProtocol()
        {

        }

        /// <summary>
        /// Keeps the given list itself, so later changes to that list show in the protocol.
        /// </summary>
        public TemperatureControlProtocol(string name, int ncycle, List<ThermalStep> steps)
        {
            Name = name;
            NumberOfCycles = ncycle;
            ThermalSteps = steps;
        }

        public void UpdateName(string newName)
        {
            Name = newName;
        }

        /// <summary>
        /// Returns the step after the one with the same ID, or null at the end, for an empty list,
        /// or for null input. An ID that is not found gives index -1, so the first step comes back.
        /// </summary>
        public ThermalStep GetNextStep(ThermalStep currStep)
        {
            if (ThermalSteps == null || currStep == null)
                return null;

            var currIndex = ThermalSteps.FindIndex((x)=>x.ID==currStep.ID);
            if (currIndex + 1 >= ThermalSteps.Count)
                return null;

            return ThermalSteps[currIndex + 1];
        }

        /// <summary>
        /// Searches from the given step itself onward, so a pre-collection step returns itself. An
        /// unknown ID gives index -1, the first access throws, and the empty catch returns null.
        /// </summary>
        public ThermalStep GetNextPreCollectionStep(ThermalStep currStep)
        {
            if (ThermalSteps == null || currStep == null)
                return null;

            try
            {
                var currIndex = ThermalSteps.FindIndex((x) => x.ID == currStep.ID);
                for (int k = currIndex; k < ThermalSteps.Count; k++)
                {
                    if (ThermalSteps[k].IsPreCollectionStep)
                        return ThermalSteps[k];
                }
            } catch { }

            return null;
        }

        /// <summary>
        /// Sums the maximum-wait estimate starting from the first step.
        /// </summary>
        public double GetMaxTemperatureReadyDuration()
        {
            // Use max step params, no estimation
            return GetMaxRemainingTemperatureReadyDuration();
        }

        /// <summary>
        /// Returns 0 when no step is a pre-collection step; otherwise sums the maximum-wait
        /// estimate from the first such step.
        /// </summary>
        public double GetMaxPreCollectionTemperatureReadyDuration()
        {
            // Use max step params, no estimation
            ThermalStep firstPreCollectionStep = ThermalSteps.FirstOrDefault(x => x.IsPreCollectionStep);
            if (firstPreCollectionStep == null)
                return 0;

            return GetMaxRemainingTemperatureReadyDuration(firstPreCollectionStep);
        }

        /// <summary>
        /// Adds up each step from the start step through the first ready step inclusive: the four
        /// wait limits, the agree wait a second time as margin, and the hold. It also adds one
        /// second for each of the control, relative, ramp, fan schedule or fan range fields that is
        /// set, plus one more second. Example: waits of 60, 30, 10 and 0, hold 5, control
        /// temperatures and ramp rate set, fan NoChange and no fan range give 60+30+10+0+10+5+1+1+1
        /// = 118.
        /// </summary>
        public double GetMaxRemainingTemperatureReadyDuration(ThermalStep fromThisStep = null)
        {
            // Use max step params, no estimation
            double remainGetToTempTime = 0;
            if (ThermalSteps == null)
                return 0;

            int fromStepIndex = 0;
            // FindIndex gives -1 for an unknown ID; Math.Max turns that into 0, so the sum starts
            // at the first step.
            if (fromThisStep != null)
                fromStepIndex = Math.Max(0, ThermalSteps.FindIndex((x) => x.ID == fromThisStep.ID));

            for (int k = fromStepIndex; k < ThermalSteps.Count; k++)
            {
                ThermalStep thisStep = ThermalSteps[k];

                // Limits that are NaN (unset) are skipped.
                if (!double.IsNaN(thisStep.MaximumWaitForReadyDuration))
                    remainGetToTempTime += thisStep.MaximumWaitForReadyDuration;

                if (!double.IsNaN(thisStep.MaximumWaitForHeatSinkReadyDuration))
                    remainGetToTempTime += thisStep.MaximumWaitForHeatSinkReadyDuration;

                if (!double.IsNaN(thisStep.MaximumWaitForControlAndHeatSinkTemperatureToAgree))
                    remainGetToTempTime += thisStep.MaximumWaitForControlAndHeatSinkTemperatureToAgree;

                if (!double.IsNaN(thisStep.MaximumWaitForFanReadyDuration))
                    remainGetToTempTime += thisStep.MaximumWaitForFanReadyDuration;

                // Add some margin
                if (!double.IsNaN(thisStep.MaximumWaitForControlAndHeatSinkTemperatureToAgree))
                    remainGetToTempTime += thisStep.MaximumWaitForControlAndHeatSinkTemperatureToAgree;

                // Hold
                remainGetToTempTime += thisStep.HoldDurationAfterReady;

                // Assume the following takes about 1s or less. Consider more to be safe.
                if (thisStep.ControlTemperatures != null)
                    remainGetToTempTime += 1.0;
                if (thisStep.RelativeControlTemperatures != null)
                    remainGetToTempTime += 1.0;
                if (thisStep.RampRate != null)
                    remainGetToTempTime += 1.0;

                if(thisStep.FanOnSchedule != FanOnWhen.NoChange)
                    remainGetToTempTime += 1.0;
                if (thisStep.FanReadyRange != null)
                    remainGetToTempTime += 1.0;

                // Fixed second charged to every step.
                remainGetToTempTime += 1.0;

                // The ready step has already been counted when the loop ends here.
                if (thisStep.ThermalReadyWhenStepComplete)
                {
                    // This step is the last ready step
                    break;
                }
            }

            return remainGetToTempTime;
        }

        /// <summary>
        /// Sums only hold time and the same one-second charges as the maximum-wait estimate, from
        /// the given step through the first ready step. A ready step that lies before the start
        /// means there is no hold left.
        /// </summary>
        public double GetRemainingHoldDuration(ThermalStep fromThisStep = null)
        {
            // Use max step params, no estimation
            double remainHoldTime = 0;
            if (ThermalSteps == null)
                return 0;

            int fromStepIndex = 0;
            if (fromThisStep != null)
                fromStepIndex = Math.Max(0, ThermalSteps.FindIndex((x) => x.ID == fromThisStep.ID));

            // With no step given, or an ID that is not found, fromStepIndex stays at 0 and
            // this loop does nothing.
            for (int k = 0; k < fromStepIndex; k++)
            {
                ThermalStep thisStep = ThermalSteps[k];
                if (thisStep.ThermalReadyWhenStepComplete)
                {
                    // This step is already evaluated as the ready step
                    // We have nothing to hold
                    return 0;
                }
            }

            for (int k = fromStepIndex; k < ThermalSteps.Count; k++)
            {
                ThermalStep thisStep = ThermalSteps[k];

                // Hold
                remainHoldTime += thisStep.HoldDurationAfterReady;

                // Assume the following takes about 1s or less. Consider more to be safe.
                if (thisStep.ControlTemperatures != null)
                    remainHoldTime += 1.0;
                if (thisStep.RelativeControlTemperatures != null)
                    remainHoldTime += 1.0;
                if (thisStep.RampRate != null)
                    remainHoldTime += 1.0;

                if (thisStep.FanOnSchedule != FanOnWhen.NoChange)
                    remainHoldTime += 1.0;
                if (thisStep.FanReadyRange != null)
                    remainHoldTime += 1.0;

                remainHoldTime += 1.0;

                if (thisStep.ThermalReadyWhenStepComplete)
                {
                    // This step is the last ready step
                    // Hold only for this step
                    break;
                }
            }

            return remainHoldTime;
        }

        /// <summary>
        /// Ramps two tracked temperatures through the steps, one for DeviceID "Main" and one for
        /// all other devices; both start at objectT with a rate of 1. Steps before fromThisStep
        /// still move those temperatures and rates but add no time. If fromThisStep is never found,
        /// nothing is added and the result is 0. The sum is then scaled for ambient.
        /// </summary>
        public double GetReadyDurationFromSteps(double ambient, double objectT, ThermalStep fromThisStep = null)
        {
            double remainingT = 0;
            // assume object temp and control temperature dose not differ much after spinning
            double startTempCore1 = objectT;
            double startTempCore2 = objectT;
            double approxRate1 = 1;
            double approxRate2 = 1;
            bool validStep = fromThisStep == null;   // We wish to exam all steps from fromThisStep until into the step that can be considered thermal ready
            foreach (ThermalStep step in ThermalSteps)
            {
                if (!validStep && fromThisStep.ID == step.ID)
                    validStep = true;

                double timePassed = 0;
                // check core which takes more time to heat up/cool down the coolstock
                if (step.DeviceID == "Main")
                {
                    // A step without RampRate keeps the last rate seen on the same device.
                    if (step.RampRate != null)
                        approxRate1 = step.RampRate.Average();

                    // Ramp time is the distance to the lowest target divided by the rate, scaled
                    // by the factor. From 25 to targets {95, 94} at rates {2, 3} with factor 1 it
                    // is |25-94|/2.5 = 27.6.
                    if (step.ControlTemperatures != null && step.ReadyRanges != null)
                        timePassed += Math.Abs((startTempCore1 - step.ControlTemperatures.Min()) / approxRate1) * step.RampRateDurationEstimationFactor;
                    // Relative targets ramp by the largest offset taken as absolute; for example,
                    // offsets {-5, 3} at rate 2 give |3|/2 = 1.5.
                    if (step.RelativeControlTemperatures != null && step.ReadyRanges != null)
                        timePassed += Math.Abs(step.RelativeControlTemperatures.Max() / approxRate1) * step.RampRateDurationEstimationFactor;

                    // The next step on this device starts at the highest target, or at the
                    // previous start shifted by the mean offset; in the example above it becomes
                    // 95.
                    if (step.ControlTemperatures != null && !Double.IsNaN(step.ControlTemperatures[0]))
                        startTempCore1 = step.ControlTemperatures.Max();
                    else if (step.RelativeControlTemperatures != null)
                        startTempCore1 += step.RelativeControlTemperatures.Average();
                }
                else
                {
                    // Same rules for every device other than "Main", applied to the second tracked
                    // temperature.
                    if (step.RampRate != null)
                        approxRate2 = step.RampRate.Average();

                    if (step.ControlTemperatures != null && step.ReadyRanges != null)
                        timePassed += Math.Abs((startTempCore2 - step.ControlTemperatures.Min()) / approxRate2) * step.RampRateDurationEstimationFactor;
                    if (step.RelativeControlTemperatures != null && step.ReadyRanges != null)
                        timePassed += Math.Abs(step.RelativeControlTemperatures.Max() / approxRate2) * step.RampRateDurationEstimationFactor;

                    if (step.ControlTemperatures != null && !Double.IsNaN(step.ControlTemperatures[0]))
                        startTempCore2 = step.ControlTemperatures.Max();
                    else if (step.RelativeControlTemperatures != null)
                        startTempCore2 += step.RelativeControlTemperatures.Average();
                }

                // Assume the following takes about 1s or less. Consider more to be safe.
                if (step.ControlTemperatures != null)
                    timePassed += 1.0;
                if (step.RampRate != null)
                    timePassed += 1.0;

                if (step.FanOnSchedule != FanOnWhen.NoChange)
                    timePassed += 1.0;

                timePassed += 1.0;

                // heatsink changes
                if (step.HeatSinkReadyRanges != null)
                    timePassed += step.EstimatedHeatSinkReachDuration;

                // The agree wait counts only when an agreement threshold is set, and only once.
                if (step.ControlAndHeatSinkTemperatureAgreeThreshold.HasValue)
                    timePassed += step.MaximumWaitForControlAndHeatSinkTemperatureToAgree;

                timePassed += step.HoldDurationAfterReady;

                // Only steps from fromThisStep onward add time.
                if (validStep)
                    remainingT += timePassed;

                if (step.ThermalReadyWhenStepComplete)
                {   // This step is the last ready step
                    break;
                }
            }

            // The ambient factor is 1.2 when ambient is NaN. Otherwise it is ((ambient-20)/20)²
            // with a floor of 1, which stays 1 from 0 to 40 (22 gives 0.01, so 1) and reaches 4 at
            // -20.
            double ratio = 1.2;
            if(!double.IsNaN(ambient))
                ratio = Math.Max(1, Math.Pow((ambient - 20) / 20, 2));    // If ambient temperature is lower than normal, the protocol will use more time

            return remainingT*ratio;
        }

        /// <summary>
        /// Starts from the maximum-wait estimate (ByMaxStepParams) and returns it when
        /// objectTemperature is NaN. Otherwise ambient defaults to 22, the step analysis from the
        /// first step replaces the estimate (ByStepAnalysis), and a matching history average
        /// replaces that (ByHistory). Because ambient is never NaN past this point, the 1.2 factor
        /// and the NaN check in the history lookup are not reached from here.
        /// </summary>
        public double GetEstimatedToReadyDuration(string coreSN, double ambientTemperature, double objectTemperature,
                                                  out DurationEstimationType estimationType)
        {
            // Default
            estimationType = DurationEstimationType.ByMaxStepParams;
            double defGetToTempTime = GetMaxTemperatureReadyDuration();

            if (double.IsNaN(objectTemperature))
                return defGetToTempTime;

            if (double.IsNaN(ambientTemperature))
                ambientTemperature = 22;

            // Analysis by steps
            estimationType = DurationEstimationType.ByStepAnalysis;
            defGetToTempTime = GetReadyDurationFromSteps(ambientTemperature, objectTemperature);

            // Read the history
            if (GetEstimatedDurationFromHistory(coreSN, ambientTemperature, objectTemperature, out double history_duration))
            {   // History exist, replace the analyzed duration by the measured
                estimationType = DurationEstimationType.ByHistory;
                defGetToTempTime = history_duration;
            }

            return defGetToTempTime;
        }

        /// <summary>
        /// Joins ProtocolTemperature, Type and Version with underscores; protocols that differ only
        /// in Name or steps share one key and so share history records.
        /// </summary>
        public string GetProtocolKey()
        {
            return String.Format("{0}_{1}_{2}", ProtocolTemperature, Type, Version);
        }

        /// <summary>
        /// Returns the non-null protocol when the other is null; when the maximum-wait sums are
        /// equal it returns protocol2.
        /// </summary>
        public static TemperatureControlProtocol GetLongerProtocol(TemperatureControlProtocol protocol1, TemperatureControlProtocol protocol2)
        {
            if (protocol1 == null)
                return protocol2;
            if (protocol2 == null)
                return protocol1;

            // Use max step params, no estimation
            double t1 = protocol1.GetMaxTemperatureReadyDuration();
            double t2 = protocol2.GetMaxTemperatureReadyDuration();
            if (t1 > t2)
                return protocol1;
            else
                return protocol2;
        }

        /// <summary>
        /// When ParameterFileName is set, the protocol is replaced by the one in that file under
        /// folderPath, and only a non-empty Name is carried over; fields such as NumberOfCycles
        /// come from the file. A missing file or a null read result throws Exception, so callers
        /// must handle it.
        /// </summary>
        public static TemperatureControlProtocol UpdateProtocolFromFile(TemperatureControlProtocol protocol, string folderPath)
        {
            if (protocol == null)
                return null;

            if (String.IsNullOrEmpty(protocol.ParameterFileName))   // did not reference to other file
                return protocol;

            string paramPath = Path.Combine(folderPath, protocol.ParameterFileName);
            if (!File.Exists(paramPath))
                throw new Exception("Temperature Control Protocol File: " + paramPath + " does not exist.");

            TemperatureControlProtocol fileProtocol = Serialization.FromJsonFile<TemperatureControlProtocol>(paramPath);
            if (fileProtocol == null)
                throw new Exception("Temperature Control Protocol File: " + paramPath + " read error.");

            // Override protocol name
            if(!String.IsNullOrEmpty(protocol.Name))
                fileProtocol.Name = protocol.Name;

            return fileProtocol;
        }

        /// <summary>
        /// Reads the whole history file on every call and averages Duration over the records that
        /// qualify. A record qualifies when it has an object temperature and a non-empty CoreSN,
        /// carries this protocol's key, and lies strictly within 2 degrees of objectTemperature and
        /// 0.5 of ambientTemperature. For example, matches of 100 and 120 give 110; no match
        /// returns false with 0.
        /// </summary>
        private bool GetEstimatedDurationFromHistory(string coreSN, double ambientTemperature, double objectTemperature,
                                                     out double history_duration)
        {
            history_duration = 0;
            if (String.IsNullOrEmpty(coreSN) || double.IsNaN(ambientTemperature))
                return false;

            string fname = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.AppDataApplicationData, ToReadyDurationHistoryFilename);
            List<ReadyDurationItem> rdItems = ReadyDurationItem.ReadHistory(fname);

            if(rdItems == null || rdItems.Count < 1)
                return false;

            string protocolKey = GetProtocolKey();
            int count = 0;
            foreach (ReadyDurationItem r in rdItems)
			{
                if (double.IsNaN(r.ObjectTemperature) || string.IsNullOrEmpty(r.CoreSN))
                    continue;   // The old records do not have object temperature

                if (protocolKey != r.ProtocolKey)   // Different protocol
                    continue;

                double dT = Math.Abs(r.ObjectTemperature - objectTemperature);
                double dAmbient = Math.Abs(r.AmbientTemperature - ambientTemperature);
                if (dT < 2 && dAmbient < 0.5)
				{
                    history_duration += r.Duration;
                    count++;                    
                }
            }

            if (count > 0)
                history_duration = history_duration / count;

            return count > 0;
        }
    }
}
