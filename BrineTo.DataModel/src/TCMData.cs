/*
 * Holds one timestamped snapshot of temperature-control readings: a main controller, an
 * air-conditioning controller, a list of line sensors and extra labeled sensors. GetAllDataDict
 * flattens them into one dictionary from label to numeric value. The timestamp is not included in
 * that dictionary.
 */
using BranoTro.Common.DataModel;
using System;
using System.Collections.Generic;

namespace BrineTo.DataModel
{
    public class TCMData
    {
        public DateTimeOffset Timestamp { get; set; }
        public TemperatureData MainDeviceData { get; set; }
        public TemperatureData AirCondDeviceData { get; set; }
        public List<ChannelSensor> TSCData { get; set; }
        public Dictionary<string, Tuple<SensorType, float>> AdditionalSensors { get; set; } = new Dictionary<string, Tuple<SensorType, float>>();

        public TCMData()
        {
        }

        /// <summary>
        /// Builds a new dictionary on each call. Because entries are inserted with Add, a repeated
        /// key throws ArgumentException. This happens if two sensors share a Label, or if an
        /// additional sensor's key matches one of the fixed TCMDataLabels keys.
        /// </summary>
        public Dictionary<string, double> GetAllDataDict()
        {
            Dictionary<string, double> all_data_dict = new Dictionary<string, double>();

            if (TSCData != null)
            {
                // Each sensor contributes its ConvertedValue, which is NaN for a sensor without a
                // conversion. A sensor with a null Label throws ArgumentNullException.
                foreach (var s in TSCData)
                {
                    all_data_dict.Add(s.Label, s.ConvertedValue);
                }
            }

            if (MainDeviceData != null)
            {
                // Channel 1 is always read at index 0, so every per-channel array on the main
                // controller must have at least one element.
                all_data_dict.Add(TCMDataLabels.MainObjectCH1, MainDeviceData.ObjectTemperature[0]);
                all_data_dict.Add(TCMDataLabels.MainSinkCH1, MainDeviceData.SinkTemperature[0]);
                all_data_dict.Add(TCMDataLabels.MainTargetCH1, MainDeviceData.TargetObjectTemperature[0]);
                all_data_dict.Add(TCMDataLabels.MainOutputCurrentCH1, MainDeviceData.OutputCurrent[0]);
                all_data_dict.Add(TCMDataLabels.MainOutputVoltageCH1, MainDeviceData.OutputVoltage[0]);
                all_data_dict.Add(TCMDataLabels.MainControlCH1, MainDeviceData.OutputStageEnableStatus[0]);
                // Channel 2 is added only when ObjectTemperature has exactly two entries. The
                // other arrays are then read at index 1 on the assumption that they have the same
                // length.
                if (MainDeviceData.ObjectTemperature.Length == 2)
                {
                    all_data_dict.Add(TCMDataLabels.MainObjectCH2, MainDeviceData.ObjectTemperature[1]);
                    all_data_dict.Add(TCMDataLabels.MainSinkCH2, MainDeviceData.SinkTemperature[1]);
                    all_data_dict.Add(TCMDataLabels.MainTargetCH2, MainDeviceData.TargetObjectTemperature[1]);
                    all_data_dict.Add(TCMDataLabels.MainOutputCurrentCH2, MainDeviceData.OutputCurrent[1]);
                    all_data_dict.Add(TCMDataLabels.MainOutputVoltageCH2, MainDeviceData.OutputVoltage[1]);
                    all_data_dict.Add(TCMDataLabels.MainControlCH2, MainDeviceData.OutputStageEnableStatus[1]);
                }
                all_data_dict.Add(TCMDataLabels.MainFanSpeed, MainDeviceData.FanSpeed);
                all_data_dict.Add(TCMDataLabels.MainErrorCode, MainDeviceData.ErrorCode);
            }

            if (AirCondDeviceData != null)
            {
                // Only channel 1 is read for the air-conditioning controller, even if its arrays
                // hold more entries.
                all_data_dict.Add(TCMDataLabels.ACObject, AirCondDeviceData.ObjectTemperature[0]);
                all_data_dict.Add(TCMDataLabels.ACSink, AirCondDeviceData.SinkTemperature[0]);
                all_data_dict.Add(TCMDataLabels.ACTarget, AirCondDeviceData.TargetObjectTemperature[0]);
                all_data_dict.Add(TCMDataLabels.ACOutputCurrent, AirCondDeviceData.OutputCurrent[0]);
                all_data_dict.Add(TCMDataLabels.ACOutputVoltage, AirCondDeviceData.OutputVoltage[0]);
                all_data_dict.Add(TCMDataLabels.ACControl, AirCondDeviceData.OutputStageEnableStatus[0]);
                all_data_dict.Add(TCMDataLabels.ACFanSpeed, AirCondDeviceData.FanSpeed);
                all_data_dict.Add(TCMDataLabels.ACErrorCode, AirCondDeviceData.ErrorCode);
            }

            if (AdditionalSensors != null)
            {
                // Only the float reading is kept, widened to double. The sensor type in Item1 is
                // dropped.
                foreach (var labeled_sensor in AdditionalSensors)
                {
                    all_data_dict.Add(labeled_sensor.Key, labeled_sensor.Value.Item2);
                }
            }

            return all_data_dict;
        }
    }
}
