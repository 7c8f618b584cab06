using System.Windows.Controls;

namespace SolmetoCal.UI.Views
{
    /// <summary>
    /// The device records (serial number, hardware id, software version, note) of one instrument.
    /// </summary>
    public partial class DevicesView : UserControl
    {
        public DevicesView()
        {
            InitializeComponent();
        }
    }
}
