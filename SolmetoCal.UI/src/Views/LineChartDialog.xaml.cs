using System.Windows.Controls;

namespace SolmetoCal.UI.Views
{
    /// <summary>
    /// Dialog showing a stored result's line chart (ChartDialogHelper opens it).
    /// </summary>
    public partial class LineChartDialog : UserControl
    {
        public LineChartDialog()
        {
            InitializeComponent();
        }
    }
}
