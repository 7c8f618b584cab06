/*
 * Carries one temperature-controller reading: error and status codes, fan state and stability,
 * plus two-element arrays for temperatures, currents and voltages. It implements
 * INotifyPropertyChanged with a helper that raises the event for a member name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BrineTo.DataModel
{
    public class TemperatureData : INotifyPropertyChanged
    {
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public int DeviceStatus { get; set; }
        public string DeviceStatusString { get; set; }
        public int SerialNumber { get; set; }
        public int FanStatus { get; set; }
        public float FanSpeed { get; set; }
        public int TemperatureIsStable { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name when no name is given.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Each array is created with two zeroed elements, so indexing 0 and 1 works before any
        /// reading has been assigned.
        /// </summary>
        public int[] OutputStageEnableStatus { get; set; } = new int[2];
        public float[] ObjectTemperature { get; set; } = new float[2];
        public float[] SinkTemperature { get; set; } = new float[2];
        public float[] TargetObjectTemperature { get; set; } = new float[2];
        public float[] OutputCurrent { get; set; } = new float[2];
        public float[] OutputVoltage { get; set; } = new float[2];

    }
}
