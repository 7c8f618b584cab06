/*
 * Describes one step of a temperature control protocol: absolute or relative control temperatures
 * per channel, ramp rates, ready and deviation ranges, fan settings, wait limits and flags, all
 * filled from JSON through private setters. TemperatureControlProtocol finds steps by ID and sums
 * their wait, hold and ramp fields into ready-time estimates. Those estimates stop after the first
 * step whose ThermalReadyWhenStepComplete is set.
 */
using BranoTro.Common.OS;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;

namespace BranoTro.Common.DataModel
{
    public class ThermalStep
    {
        /// <summary>
        /// Each new instance gets a fresh GUID and a JSON value for ID replaces it; a file without
        /// IDs gives new, distinct IDs on every load.
        /// </summary>
        [JsonProperty]
        public string ID { get; private set; } = Guid.NewGuid().ToString();
        [JsonProperty]
        public string Name { get; private set; }

        [JsonProperty]
        public string Tag { get; private set; }
        /// <summary>
        /// The step-analysis estimate follows steps with DeviceID "Main" on one start temperature
        /// and steps with any other DeviceID on a second.
        /// </summary>
        [JsonProperty]
        public string DeviceID { get; private set; }
        [JsonProperty]
        public int[] ControlChannels { get; private set; }
        /// <summary>
        /// In the step-analysis estimate the smallest value sets the ramp distance. When element 0
        /// is not NaN, the largest value becomes the start temperature of the next step on the same
        /// device.
        /// </summary>
        [JsonProperty]
        public double[] ControlTemperatures { get; private set; }
        /// <summary>
        /// The estimate ramps by the largest value and moves the start temperature by the average
        /// when no absolute temperatures apply.
        /// </summary>
        [JsonProperty]
        public double[] RelativeControlTemperatures { get; private set; }
        [JsonProperty]
        public double? RelativeControlTemperatureToControlAndHeatSinkAgreedTemperature { get; private set; }
        [JsonProperty]
        public double[] RelativeControlTemperaturesToControlAndHeatSinkAgreedTemperature { get; private set; }
        [JsonProperty]
        public double[] RelativeControlTemperaturesToAverageHeatSinkTemperature { get; private set; }
        [JsonProperty]
        public double[] RelativeControlTemperaturesToInstrumentTemperature { get; private set; }
        [JsonProperty]
        public bool? MaxObjectTemperatureAndSetTemperature { get; private set; }
        [JsonProperty]
        public bool? MinObjectTemperatureAndSetTemperature  { get; private set; }
        /// <summary>
        /// Averaged into one rate per step by the step-analysis estimate; any non-null value also
        /// adds one second to every estimate.
        /// </summary>
        [JsonProperty]
        public double[] RampRate { get; private set; }
        /// <summary>
        /// A step's ramp time counts in the step-analysis estimate only when this is non-null.
        /// </summary>
        [JsonProperty]
        public Range[] ReadyRanges { get; private set; }
        [JsonProperty]
        public Range[] HeatSinkReadyRanges { get; private set; }
        [JsonProperty]
        public Range[] AllowableDeviationRanges { get; private set; }
        /// <summary>
        /// A value other than NoChange adds one second to each estimate.
        /// </summary>
        [JsonProperty]
        public FanOnWhen FanOnSchedule { get; private set; }
        [JsonProperty]
        public Range FanReadyRange { get; private set; }
        /// <summary>
        /// Seconds added by the step-analysis estimate when HeatSinkReadyRanges is set.
        /// </summary>
        [JsonProperty]
        public double EstimatedHeatSinkReachDuration { get; private set; } = 120;
        /// <summary>
        /// The maximum-wait estimate sums the four MaximumWait limits and skips any that are NaN.
        /// </summary>
        [JsonProperty]
        public double MaximumWaitForReadyDuration { get; private set; } = 0;
        [JsonProperty]
        public double MaximumWaitForHeatSinkReadyDuration { get; private set; } = 0;
        [JsonProperty]
        public double FanSpeed { get; private set; } = 0;
        [JsonProperty]
        public double MaximumWaitForFanReadyDuration { get; private set; } = 0;
        /// <summary>
        /// Multiplies each ramp time in the step-analysis estimate; 1 leaves it unchanged.
        /// </summary>
        [JsonProperty]
        public double RampRateDurationEstimationFactor { get; private set; } = 1;      // ramp rate estimation adjustment
        /// <summary>
        /// Null to skip checking
        /// </summary>
        [JsonProperty]
        public double? ControlAndHeatSinkTemperatureAgreeThreshold { get; private set; }
        /// <summary>
        /// Counted twice in the maximum-wait estimate, once as a wait and once as margin; the
        /// step-analysis estimate adds it only when the threshold above is set.
        /// </summary>
        [JsonProperty]
        public double MaximumWaitForControlAndHeatSinkTemperatureToAgree { get; private set; } = 0;
        [JsonProperty]
        public bool IncludeInstrumentTemperatureForAgreementCalculation { get; private set; } = false;
        [JsonProperty]
        public FanRegulationParameters FanRegulationParams { get; private set; }
        [JsonProperty]
        public double HoldDurationAfterReady { get; private set; } = 0;
        /// <summary>
        /// Ends every estimate and the hold sum after this step, which is still counted itself;
        /// GetRemainingHoldDuration returns 0 when such a step lies before its start.
        /// </summary>
        [JsonProperty]
        public bool ThermalReadyWhenStepComplete { get; private set; } = false;
        [JsonProperty]
        public bool StopProtocolIfStepFailed { get; private set; } = false;
        [JsonProperty]
        public bool SystemErrorIfStepFailed { get; private set; } = false;
        [JsonProperty]
        public string SystemErrorMessage { get; private set; } = null;
        [JsonProperty]
        public bool IsCompletedIfCanceled { get; private set; } = false;
        [JsonProperty]
        public bool IsIncubationStep { get; private set; } = false;
        /// <summary>
        /// GetNextPreCollectionStep and the pre-collection ready estimate look for the first step
        /// with this set.
        /// </summary>
        [JsonProperty]
        public bool IsPreCollectionStep { get; private set; } = false;
		[JsonProperty]
		public bool ExecutedOnlyOnce { get; private set; } = false;

        [JsonProperty]
        public ThermalStepPerformanceCriteria PerformanceCriteria { get; private set; }
        [JsonProperty]
        public List<StepDisplayInfo> DisplayInfos { get; private set; }

        [JsonProperty]
		public bool IsActive { get; set; } = true;

        public ThermalStep() { }

        /// <summary>
        /// Sets only the listed fields; ID gets a new GUID, and the other fields keep their
        /// defaults, such as a 120 s heat sink estimate and a ramp factor of 1.
        /// </summary>
        public ThermalStep(           string name, string deviceID,
                                      int[] chanels, double[] controlTemperatures,
                                      Range[] readyRanges, Range[] deviationRanges,
                                      FanOnWhen fanOnSchedule, double fanSpeed,
                                      double maxWaitDuration, double holdDuration,
                                      FanRegulationParameters fanRegParams = null,
                                      bool thermalReadyWhenStepComplete = false,
                                      bool stopProtocolIfStepFailed = false)
        {
            Name = name; DeviceID = deviceID;
            ControlChannels = chanels;
            ControlTemperatures = controlTemperatures;
            ReadyRanges = readyRanges;
            AllowableDeviationRanges = deviationRanges;
            FanOnSchedule = fanOnSchedule;
            FanSpeed = fanSpeed;
            FanRegulationParams = fanRegParams;
            MaximumWaitForReadyDuration = maxWaitDuration;
            HoldDurationAfterReady = holdDuration;
            StopProtocolIfStepFailed = stopProtocolIfStepFailed;
            ThermalReadyWhenStepComplete = thermalReadyWhenStepComplete;
        }
    }
}
