using System.Windows.Controls;

namespace SolmetoCal.UI.Views
{
    /// <summary>
    /// Read and write the instrument's system configuration.
    /// </summary>
    public partial class InstrumentConfigurationView : UserControl
    {
        public InstrumentConfigurationView()
        {
            InitializeComponent();
        }
    }
}
