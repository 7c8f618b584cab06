using System.Windows.Controls;

namespace BranoTro.UI.Views.Instruments
{
    /// <summary>
    /// Interaction logic for ConfigProtocolSetupView.xaml: starting a configuration protocol (shipping preparation, core calibration), shown in InstrumentRegion.
    /// </summary>
    public partial class ConfigProtocolSetupView : UserControl
    {
        public ConfigProtocolSetupView()
        {
            InitializeComponent();
        }
    }
}
