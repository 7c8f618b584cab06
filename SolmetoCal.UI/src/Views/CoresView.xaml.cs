using System.Windows.Controls;

namespace SolmetoCal.UI.Views
{
    /// <summary>
    /// Cores with stored results: open a core's history or checklist, or export its history.
    /// </summary>
    public partial class CoresView : UserControl
    {
        public CoresView()
        {
            InitializeComponent();
        }
    }
}
