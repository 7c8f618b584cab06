/*
 * Supplies bindable pieces for a port selection UI: a selectable port item that notifies on
 * change, and a view model exposing a fixed list of roles.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace BrineTo.DataModel
{
    public class NI6001PortModel : INotifyPropertyChanged
    {
        private bool isSelected;

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                if (isSelected != value)
                {
                    isSelected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
    public class PortsComboBoxViewModel
    {
        List<Role> colRoles = new List<Role>();
        public PortsComboBoxViewModel()
        {
            // The list is built in a fixed order: role id 0 is "Input" and role id 1 is "Output".
            colRoles.Add(new Role { RoleId = 0, RoleName = "Input" });
            colRoles.Add(new Role { RoleId = 1, RoleName = "Output" });
        }
        public List<Role> Roles
        {
            // The same list instance is returned on every call, so a caller that edits it changes
            // the roles for everyone bound to this view model.
            get { return colRoles; }
        }
    }
    public class Role
    {
        public int RoleId { get; set; }

        public string RoleName { get; set; }
    }
}
