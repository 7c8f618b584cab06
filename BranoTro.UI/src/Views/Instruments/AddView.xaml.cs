using System.Windows.Controls;

namespace BranoTro.UI.Views.Instruments
{
    /// <summary>
    /// Interaction logic for AddView.xaml: adding an instrument, shown in InstrumentRegion.
    /// </summary>
    public partial class AddView : UserControl
    {
        public AddView()
        {
            InitializeComponent();
        }
    }
}
