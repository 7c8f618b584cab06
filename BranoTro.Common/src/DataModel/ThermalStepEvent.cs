/*
 * Records one event of a running thermal step: its name, event type, time, elapsed seconds, a
 * value and monitoring data. Each non-default constructor writes the event at Debug level to the
 * "Data" logger as it runs. Constructor pairs take either an explicit time and elapsed value, or a
 * start time from which Time becomes now and the elapsed value becomes the seconds since that
 * start. Values holds a bool, a double, or a copied double or int array, and GetValueStr formats
 * it for the log and for ValuesString.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;

namespace BranoTro.Common.DataModel
{
    public class ThermalStepEvent
    {
        readonly ILog LCDataLog = LogManager.GetLogger("Data");

        public string StepName { get; set; }
        public ThermalStepEventType EventType { get; set; }
        public DateTimeOffset Time { get; set; }
        public double ElaspedTime { get; set; }
        public object Values { get; set; }
        public Dictionary<string, double> MonitoringData { get; set; }

        /// <summary>
        /// Builds an empty event and, unlike the other constructors, writes nothing to the log.
        /// </summary>
        public ThermalStepEvent() : base() { }

        public ThermalStepEvent(string stepName, ThermalStepEventType type, DateTimeOffset time, double elaspedTime, double[] values, Dictionary<string, double> mdata)
        {
            StepName = stepName;
            EventType = type;
            Time = time;
            ElaspedTime = elaspedTime;
            // The array is cloned so later changes by the caller do not alter the stored event.
            if (values != null)
                Values = (double[])values.Clone();
            MonitoringData = mdata;
            LogData();
        }

        /// <summary>
        /// Time is read from the clock here; a start 90.5 s earlier gives ElaspedTime 90.5.
        /// </summary>
        public ThermalStepEvent(string stepName, ThermalStepEventType type, DateTimeOffset startTime, double[] values, Dictionary<string, double> mdata)
        {
            StepName = stepName;
            EventType = type;
            Time = DateTimeOffset.Now;
            ElaspedTime = (Time - startTime).TotalSeconds;
            if (values != null)
                Values = (double[])values.Clone();
            MonitoringData = mdata;
            LogData();
        }

        public ThermalStepEvent(string stepName, ThermalStepEventType type, DateTimeOffset time, double elaspedTime, int[] values, Dictionary<string, double> mdata)
        {
            StepName = stepName;
            EventType = type;
            Time = time;
            ElaspedTime = elaspedTime;
            if (values != null)
                Values = (int[])values.Clone();
            MonitoringData = mdata;
            LogData();
        }

        public ThermalStepEvent(string stepName, ThermalStepEventType type, DateTimeOffset startTime, int[] values, Dictionary<string, double> mdata)
        {
            StepName = stepName;
            EventType = type;
            Time = DateTimeOffset.Now;
            ElaspedTime = (Time - startTime).TotalSeconds;
            if (values != null)
                Values = (int[])values.Clone();
            MonitoringData = mdata;
            LogData();
        }

        public ThermalStepEvent(string stepName, ThermalStepEventType type, DateTimeOffset time, double elaspedTime, bool values, Dictionary<string, double> mdata)
        {
            StepName = stepName;
            EventType = type;
            Time = time;
            ElaspedTime = elaspedTime;
            Values = values;
            MonitoringData = mdata;
            LogData();
        }

        public ThermalStepEvent(string stepName, ThermalStepEventType type, DateTimeOffset startTime, bool values, Dictionary<string, double> mdata)
        {
            StepName = stepName;
            EventType = type;
            Time = DateTimeOffset.Now;
            ElaspedTime = (Time - startTime).TotalSeconds;
            Values = values;
            MonitoringData = mdata;
            LogData();
        }

        public ThermalStepEvent(string stepName, ThermalStepEventType type, DateTimeOffset time, double elaspedTime, double values, Dictionary<string, double> mdata)
        {
            StepName = stepName;
            EventType = type;
            Time = time;
            ElaspedTime = elaspedTime;
            Values = values;
            MonitoringData = mdata;
            LogData();
        }

        public ThermalStepEvent(string stepName, ThermalStepEventType type, DateTimeOffset startTime, double values, Dictionary<string, double> mdata)
        {
            StepName = stepName;
            EventType = type;
            Time = DateTimeOffset.Now;
            ElaspedTime = (Time - startTime).TotalSeconds;
            Values = values;
            MonitoringData = mdata;
            LogData();
        }

        /// <summary>
        /// Writes a header with name and type, the elapsed time, the formatted value and one line
        /// per MonitoringData pair; MonitoringData must be non-null because it is enumerated.
        /// </summary>
        private void LogData()
        {
            LCDataLog.Debug(String.Format("******  Event: {0}  :  {1}  ******", StepName, EventType));
            LCDataLog.Debug(String.Format("Elasped Time (s): {0}", ElaspedTime));
            LCDataLog.Debug("Event Data: " + GetValueStr(Values));

            IDictionaryEnumerator dicEnum = MonitoringData.GetEnumerator();
            while (dicEnum.MoveNext())
            {
                LCDataLog.Debug(String.Format("{0}: {1}", dicEnum.Key, dicEnum.Value.ToString()));
            }
        }

        /// <summary>
        /// Ignored by JSON, so the formatted text is not stored next to Values.
        /// </summary>
        [JsonIgnore]
        public string ValuesString { get => GetValueStr(Values); }

        /// <summary>
        /// Returns an empty string for null or for any type other than bool, double, double[] or
        /// int[]. Doubles use two decimals in the current culture.
        /// </summary>
        private string GetValueStr(object vals)
        {
            string ret = "";
            if (vals is bool)
            {
                ret = ((bool)vals).ToString();
            }
            else if (vals is double)
            {
                ret = ((double)vals).ToString("F2");
            }
            else if (vals is double[])
            {
                var dvals = (double[])vals;
                // A two-element array prints both values, so {1.234, 5} gives "[1.23, 5.00]"; any
                // other length prints only element 0, so {1.234, 5, 6} gives "1.23".
                if (dvals.Length == 2)
                    ret = "[" + dvals[0].ToString("F2") + ", " + dvals[1].ToString("F2") + "]";
                else
                    ret = dvals[0].ToString("F2");
            }
            else if (vals is int[])
            {
                var dvals = (int[])vals;
                // Same layout as the double case, without decimals.
                if (dvals.Length == 2)
                    ret = "[" + dvals[0].ToString() + ", " + dvals[1].ToString() + "]";
                else
                    ret = dvals[0].ToString();
            }
            return ret;
        }
    }
}
