/*
 * Describes one connected device (number, name, serial number, firmware and the axis it drives
 * with its position) as a bindable model. Each setter raises PropertyChanged with the property
 * name, but only when the value actually changes, so listeners see no events for repeated
 * identical writes.
 */
using BranoTro.Common;
using System.Collections.Concurrent;
using System.ComponentModel;

namespace BrineTo.DataModel
{
    public class MimeliaDeviceModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private int _deviceNumber;
        private string _deviceName;
        private uint _serialNumber;
        private string _firmwareVersion;
        private double _axisPosition;
        private InstrumentAxis _axis;

        public MimeliaDeviceModel() { }

        /// <summary>
        /// The copy goes through the setters. On a new instance no handler is attached yet, so
        /// copying raises no events.
        /// </summary>
        public MimeliaDeviceModel(MimeliaDeviceModel one)
        {
            this.DeviceNumber = one.DeviceNumber;
            this.DeviceName = one.DeviceName;
            this.SerialNumber = one.SerialNumber;
            this.FirmwareVersion = one.FirmwareVersion;
            this.AxisPosition = one.AxisPosition;
            this.InstrumentAxis = one.InstrumentAxis;
        }

        /// <summary>
        /// This is computed from DeviceName and SerialNumber and raises no change event of its own;
        /// listeners have to react to those two properties instead.
        /// </summary>
        public string DeviceType
        {
            get
            {
                return $"{DeviceName} - {SerialNumber}";
            }
        }
        /// <summary>
        /// All the setters follow this pattern, comparing with != before raising the event.
        /// </summary>
        public int DeviceNumber
        {
            get { return _deviceNumber; }
            set
            {
                if (_deviceNumber != value)
                {
                    _deviceNumber = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DeviceNumber"));
                }
            }
        }

        public string DeviceName
        {
            get { return _deviceName; }
            set
            {
                if (_deviceName != value)
                {
                    _deviceName = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DeviceName"));
                }
            }
        }

        public uint SerialNumber
        {
            get { return _serialNumber; }
            set
            {
                if (_serialNumber != value)
                {
                    _serialNumber = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SerialNumber"));
                }
            }
        }

        public string FirmwareVersion
        {
            get { return _firmwareVersion; }
            set
            {
                if (_firmwareVersion != value)
                {
                    _firmwareVersion = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("FirmwareVersion"));
                }
            }
        }


        public double AxisPosition
        {
            get { return _axisPosition; }
            set
            {
                // For doubles, NaN != NaN is always true, so writing NaN again raises the event
                // every time.
                if (_axisPosition != value)
                {
                    _axisPosition = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("AxisPosition"));
                }
            }
        }

        public InstrumentAxis InstrumentAxis
        {
            get { return _axis; }
            set
            {
                if (_axis != value)
                {
                    _axis = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("InstrumentAxis"));
                }
            }
        }
    }
}
