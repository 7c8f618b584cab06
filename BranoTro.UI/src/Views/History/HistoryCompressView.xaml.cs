using System.Windows.Controls;

namespace BranoTro.UI.Views.History
{
    /// <summary>
    /// Interaction logic for HistoryCompressView.xaml: progress of compressing saved runs, shown in SettingsRegion.
    /// </summary>
    public partial class HistoryCompressView : UserControl
    {
        public HistoryCompressView()
        {
            InitializeComponent();
        }
    }
}
