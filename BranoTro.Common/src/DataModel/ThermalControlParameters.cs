using System;
using System.Collections.Generic;
using BranoTro.Common.Interfaces;
using Newtonsoft.Json;

namespace BranoTro.Common.DataModel
{
    public class ExecutedTemperatureControlProtocol : IRunExpExport
    {
        /// <summary>
        /// Name of the protocol that was executed.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Type of the protocol that was executed.
        /// </summary>
        public TemperatureProtocolType Type { get; set; }

        /// <summary>
        /// The specific temperature that this protocol is supposed to maintain. Only applicable to Incubate protocols.
        /// </summary>
        public Temperature ProtocolTemperature { get; set; }

        /// <summary>
        /// The version of the protocol, e.g 85/37/4/20/22/23/24 deg C, used to determine which protocol it is.
        /// </summary>
        public string ProtocolVersion { get; set; }

        /// <summary>
        /// temperature of the chamber when the assay run was first kicked off
        /// </summary>
        public double AmbientTemperature { get; set; }

        /// <summary>
        /// temperature of the thermal controller when the assay run started
        /// </summary>
        public double StartObjectTemperature { get; set; }

        /// <summary>
        /// The time it took the device to get to target temperature. This helps us get more accurate estimations during the next run.
        /// </summary>
        public double EstimatedToReadyDuration { get; set; }

        /// <summary>
        /// The type of the estimation, either calculated, or estimated. Static incubates always have a calculated type.
        /// </summary>
        public DurationEstimationType ToReadyDurationEstimationType { get; set; }

        /// <summary>
        /// The temperature at which the device was held warm or cool after the protocol was done.
        /// </summary>
        public double HoldTemperature { get; set; }

        /// <summary>
        /// When was this executed protocol started.
        /// </summary>
        public DateTimeOffset StartTime { get; set; }

        /// <summary>
        /// When was this executed protocol ended.
        /// </summary>
        public DateTimeOffset EndTime { get; set; }

        /// <summary>
        /// A bool indicating if the protocol has been completed or not. Protocols can still complete and have Ready times out of tolerance.
        /// </summary>
        public bool IsCompleted { get; set; }

        /// <summary>
        /// A bool indicating if the protocol has been completed with no errors.
        /// </summary>
        public bool NoError { get; set; }

        /// <summary>
        /// A bool indicating if the hardware within the system has error'd.
        /// Signals unrecoverable hardware error.
        /// </summary>
        public bool SystemErrored { get; set; } = false;


        /// <summary>
        /// A double indicating the temperature deviation from target temperature at the start of the run.
        /// </summary>
        public double InitialRunTemperatureDeviation { get; set; } = 0;


        /// <summary>
        /// A double indicating the temperature deviation from target temperature during incubation.
        /// </summary>
        public double TemperatureDeviationDuringIncubation { get; set; } = 0;


        /// <summary>
        /// The list of executed thermal steps.
        /// Only ThermalIncubate protocols will have multiple incubate steps.
        /// Others will only have a single step.
        /// </summary>
        [JsonProperty]
        public List<ExecutedThermalStep> ExecutedThermalSteps { get; private set; }

        public ExecutedTemperatureControlProtocol()
        {
            StartTime = DateTimeOffset.Now;
            Type = TemperatureProtocolType.Unknown;
            ProtocolTemperature = Temperature.Invalid;
            ProtocolVersion = "";
            // NaN marks "no hold temperature" until a protocol sets it.
            HoldTemperature = double.NaN;
            ExecutedThermalSteps = new List<ExecutedThermalStep>();
        }

        public ExecutedTemperatureControlProtocol(TemperatureControlProtocol protocol)
        {
            Name = protocol.Name;
            Type = protocol.Type;
            ProtocolTemperature = protocol.ProtocolTemperature;
            ProtocolVersion = protocol.Version;
            HoldTemperature = protocol.HoldTemperature;
            StartTime = DateTimeOffset.Now;
            ExecutedThermalSteps = new List<ExecutedThermalStep>();
        }

        public string GetProtocolKey()
        {
            // Key combines temperature, type and version, so runs of the same protocol share a
            // key.
            return $"{ProtocolTemperature}_{Type}_{ProtocolVersion}";
        }

        /// <summary>
        /// One row for each event of each step, holding the step columns repeated and then one
        /// column per monitored sensor.
        /// </summary>
        public List<List<Tuple<string, string>>> Export()
        {
            List<List<Tuple<string, string>>> temperatureRecord = new List<List<Tuple<string, string>>>();
            DateTimeOffset runStartTime = StartTime;
            foreach (ExecutedThermalStep executedStep in ExecutedThermalSteps)
            {
                foreach (ThermalStepEvent thermalStepEvent in executedStep.Events)
                {
                    List<Tuple<string, string>> eventRecord = new List<Tuple<string, string>>();
                    eventRecord.Add(new Tuple<string, string>("Section", "Thermal Details"));
                    eventRecord.Add(new Tuple<string, string>("Step Name", executedStep.ModelStep.Name));
                    // Casts the nullable start time, so a step that never started throws here. A
                    // step that has started but not ended has an empty duration.
                    eventRecord.Add(new Tuple<string, string>("Step Start Time (s)", ((DateTimeOffset)executedStep.StartTime).ToString("G")));
                    eventRecord.Add(new Tuple<string, string>("Step Duration (s)", executedStep.EndTime.HasValue ? (((DateTimeOffset)executedStep.EndTime - (DateTimeOffset)executedStep.StartTime).TotalSeconds.ToString("F3")) : string.Empty));
                    // Elapsed times are measured from the protocol start, not from the step start.
                    eventRecord.Add(new Tuple<string, string>("Step Elapsed Time (s)", ((((DateTimeOffset)executedStep.StartTime) - runStartTime).TotalSeconds).ToString("F3")));
                    eventRecord.Add(new Tuple<string, string>("Event Type", thermalStepEvent.EventType.ToString()));
                    eventRecord.Add(new Tuple<string, string>("Event Elapsed Time (s)", (thermalStepEvent.Time - runStartTime).TotalSeconds.ToString("F3")));
                    eventRecord.Add(new Tuple<string, string>("Event Values", thermalStepEvent.ValuesString));
                    foreach (var temperatureMonitor in thermalStepEvent.MonitoringData)
                    {
                        eventRecord.Add(new Tuple<string, string>(temperatureMonitor.Key, temperatureMonitor.Value.ToString("F2")));
                    }
                    temperatureRecord.Add(eventRecord);
                }
            }
            return temperatureRecord;
        }

        /// <summary>
        /// Returns the hold time of the last incubation step only, in hours: 7200 s gives 2. It is
        /// the planned time, not the measured time, and 0 if there is no such step.
        /// </summary>
        public double GetIncubationDurationinHours()
        {
            double incubationDuration = 0.0;
            foreach (ExecutedThermalStep executedStep in ExecutedThermalSteps)
            {
                if (executedStep.ModelStep.IsIncubationStep)
                    incubationDuration = executedStep.ModelStep.HoldDurationAfterReady / 3600;
            }
            return incubationDuration;
        }
    }

    public class ExecutedThermalStep
    {
        /// <summary>
        /// The thermal step.
        /// </summary>
        public ThermalStep ModelStep { get; set; }
        /// <summary>
        /// Null until the step starts or ends; Export needs both to be set.
        /// </summary>
        public DateTimeOffset? StartTime { get; set; }
        public DateTimeOffset? EndTime { get; set; }
        public int? CycleIndex { get; set; }
        public bool? Completed { get; set; }
        public List<ThermalStepEvent> Events { get; set; }

        public ExecutedThermalStep()
        {
            ModelStep = null;
            StartTime = null;
            EndTime = null;
            Completed = null;
            Events = new List<ThermalStepEvent>();
        }

        public ExecutedThermalStep(ThermalStep modelStep)
        {
            ModelStep = modelStep;
            StartTime = null;
            EndTime = null;
            Completed = null;
            Events = new List<ThermalStepEvent>();
        }
    }
}
