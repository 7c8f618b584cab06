/*
 * Describes one sensor line with a raw reading, the value converted from it and chart display
 * settings. Setting RawValue recomputes ConvertedValue under a lock and raises change
 * notifications for both. Json.NET stores the private backing fields, not the notifying
 * properties. CopyList clones a list of sensors under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.ComponentModel;
using System.Drawing;

using BranoTro.Common.DataModel;
using Newtonsoft.Json;

namespace BrineTo.DataModel
{
    public class ChannelSensor : Sensor, INotifyPropertyChanged
    {
        /// <summary>
        /// This lock object is static, so one lock is shared by every ChannelSensor instance, not
        /// held per sensor.
        /// </summary>
        private static object lockData = new object();
        /// <summary>
        /// The backing fields carry the JsonProperty attribute and the public properties are
        /// ignored. Deserializing therefore restores both values directly, without running a
        /// conversion or raising events.
        /// </summary>
        [JsonProperty]
        private double _convertedValue;
        [JsonProperty]
        private double _rawValue;
        
        [JsonProperty]
        public int? Channel { get; private set; }
        [JsonProperty]
        public int? PositionID { get; private set; }
        [JsonProperty]
        public Color? DisplayColor { get; private set; }
        [JsonProperty]
        public LineChartMarkerShape DisplayMarkerShape { get; private set; }
        [JsonProperty]
        public int DisplayMarkerSize { get; private set; }
        /// <summary>
        /// Only the RawValue setter assigns this property, so it always reflects the last raw value
        /// passed through Conversion.
        /// </summary>
        [JsonIgnore]
        public double ConvertedValue
        {
            get => _convertedValue;
            private set
            {
                _convertedValue = value;
                OnPropertyChanged("ConvertedValue");
            }
        }
        [JsonIgnore]
        public double RawValue
        {
            get => _rawValue;
            set
            {
                // Storing the raw value and converting it happen under one lock, so the pair is
                // updated as a unit. The ConvertedValue notification fires inside the lock.
                lock (lockData)
                {
                    _rawValue = value;
                    // When a sensor has no conversion, ConvertedValue becomes NaN rather than
                    // keeping a stale value.
                    if (Conversion == null)
                        ConvertedValue = double.NaN;
                    else
                        ConvertedValue = Conversion.Convert(_rawValue);
                }
                // The RawValue notification is raised after the lock is released, so it follows
                // the ConvertedValue notification.
                OnPropertyChanged("RawValue");
            }
        }

        public ChannelSensor()
        {
        }

        public ChannelSensor(string label, int lineID, ConversionBase conversion, string unit, int? channel, int? positionID, SensorType type = SensorType.Temperature)
            : base(label, lineID, conversion, unit, type)
        {
            Channel = channel;
            PositionID = positionID;
            DisplayColor = null;
            DisplayMarkerShape = LineChartMarkerShape.Square;
            DisplayMarkerSize = 5;
        }

        /// <summary>
        /// The label is built from the channel and the positionID cast to ChannelPosition. Channel
        /// 2 gives "L2 : " followed by the enum member name, or by the bare number if no member has
        /// that value.
        /// </summary>
        public ChannelSensor(int lineID, ConversionBase conversion, string unit, int channel, int positionID)
            : base(string.Format("L{0} : {1}", channel, (ChannelPosition)positionID), lineID, conversion, unit, SensorType.Temperature)
        {
            Channel = channel;
            PositionID = positionID;
            DisplayColor = null;
            DisplayMarkerShape = LineChartMarkerShape.Square;
            DisplayMarkerSize = 5;
        }

        public ChannelSensor(int lineID, ConversionBase conversion, string unit, int channel, int positionID, Color? color, LineChartMarkerShape markerShape, int markerSize)
             : base(string.Format("L{0} : {1}", channel, (ChannelPosition)positionID), lineID, conversion, unit, SensorType.Temperature)
        {
            Channel = channel;
            PositionID = positionID;
            DisplayColor = color;
            DisplayMarkerShape = markerShape;
            DisplayMarkerSize = markerSize;
        }

        /// <summary>
        /// Used only by Copy, which passes the source sensor's type.
        /// </summary>
        private ChannelSensor(string label, int lineID, ConversionBase conversion, string unit, int? channel, int? positionID, Color? color, LineChartMarkerShape markerShape, int markerSize, double rawValue, SensorType type)
            : base(label, lineID, conversion, unit, type)
        {
            Channel = channel;
            PositionID = positionID;
            DisplayColor = color;
            DisplayMarkerShape = markerShape;
            DisplayMarkerSize = markerSize;
            RawValue = rawValue;
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        /// <summary>
        /// The copy is built through the private constructor, which assigns RawValue. The clone's
        /// ConvertedValue is therefore recomputed from its own Conversion, not copied.
        /// </summary>
        private ChannelSensor Copy()
        {
            return new ChannelSensor(Label, LineID, Conversion, Unit, Channel, PositionID, DisplayColor, DisplayMarkerShape, DisplayMarkerSize, RawValue, Type);
        }

        #region Public Methods
        /// <summary>
        /// A null list returns null, and an empty list returns a new empty list.
        /// </summary>
        public static List<ChannelSensor> CopyList(List<ChannelSensor> list)
        {
            if (list == null)
                return null;
            // Each Copy sets RawValue, which takes the same lock again. Monitor locks are
            // reentrant, so the thread holding the lock here does not block itself.
            lock (lockData)
            {
                List<ChannelSensor> templist = new List<ChannelSensor>();
                foreach (ChannelSensor chan in list)
                {
                    templist.Add(chan.Copy());
                }
                return templist;
            }
        }
        #endregion
    }
}
