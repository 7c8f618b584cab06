/*
 * Models one port line shown in a bound view: its line names, role id, a status flag, a value to
 * set and a messaging parameter id.
 */
using BranoTro.MessagingInterfaces;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BrineTo.DataModel
{
    public class PortLine : INotifyPropertyChanged
    {
        private bool status;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the property name when none is passed.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public string P_Line { get; set; }

        public string PLName { get; set; }

        public int RoleId { set; get; }

        public bool Status
        {
            get
            {
                return status;
            }
            set
            {
                // PropertyChanged fires only on a real change, and only for Status. Changes to the
                // other properties are not signalled to bindings.
                if (status != value)
                {
                    status = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs(nameof(Status)));
                    }
                }
            }
        }

        public bool SetValue { get; set; }

        public ParamsId PLineID { get; set; }
    }
}
