using System.Windows.Controls;

namespace BranoTro.UI.Views.History
{
    /// <summary>
    /// Interaction logic for HistoryListView.xaml: the filtered, paged list of saved runs.
    /// </summary>
    public partial class HistoryListView : UserControl
    {
        public HistoryListView()
        {
            InitializeComponent();
        }
    }
}
