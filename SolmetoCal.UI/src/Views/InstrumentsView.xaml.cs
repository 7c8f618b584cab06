using System.Windows.Controls;

namespace SolmetoCal.UI.Views
{
    /// <summary>
    /// Instruments with stored results: open an instrument's history or checklist, or export its history.
    /// </summary>
    public partial class InstrumentsView : UserControl
    {
        public InstrumentsView()
        {
            InitializeComponent();
        }
    }
}
