using System.Windows.Controls;

namespace BranoTro.UI.Views
{
    /// <summary>
    /// Interaction logic for InstrumentsView.xaml: the instrument tiles, shown in SettingsRegion.
    /// </summary>
    public partial class InstrumentsView : UserControl
    {
        public InstrumentsView()
        {
            InitializeComponent();
        }
    }
}
