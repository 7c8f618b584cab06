using System.Windows.Controls;

namespace BranoTro.UI.Views
{
    /// <summary>
    /// Interaction logic for HistoryView.xaml: the run history screen; the list and the detail of a run show in HistoryRegion.
    /// </summary>
    public partial class HistoryView : UserControl
    {
        public HistoryView()
        {
            InitializeComponent();
        }
    }
}
