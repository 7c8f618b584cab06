using System.Windows.Controls;

namespace BranoTro.UI.Views.History
{
    /// <summary>
    /// Interaction logic for HistoryDetailView.xaml: the summary and images of one saved run.
    /// </summary>
    public partial class HistoryDetailView : UserControl
    {
        public HistoryDetailView()
        {
            InitializeComponent();
        }
    }
}
