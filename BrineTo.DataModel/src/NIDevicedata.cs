/*
 * Holds a device version string behind the INotifyPropertyChanged interface.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;


namespace BrineTo.DataModel
{
    public class NIDeviceData : INotifyPropertyChanged
    {
        public string DeviceVersion { set; get; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name when no name is passed. The
        /// DeviceVersion auto-property does not call this helper.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public NIDeviceData()
        {
        }
    }
}
