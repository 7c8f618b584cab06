/*
 * Pairs a device number with an axis position. The setters assign only when the value differs, but
 * they raise no change notification.
 */
namespace BrineTo.DataModel
{
    public class DevicePositionModel
    {
        private int _deviceNumber;
        private double _axisPosition;

        public DevicePositionModel()
        {
        }

        public int DeviceNumber
        {
            get { return _deviceNumber; }
            set
            {
                if (_deviceNumber != value)
                {
                    _deviceNumber = value;
                }
            }
        }
        public double AxisPosition
        {
            get { return _axisPosition; }
            set
            {
                if (_axisPosition != value)
                {
                    _axisPosition = value;
                }
            }
        }
    }
}
