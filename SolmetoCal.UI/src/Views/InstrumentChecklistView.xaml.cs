using System.Windows.Controls;

namespace SolmetoCal.UI.Views
{
    /// <summary>
    /// The latest result of each instrument test for one instrument.
    /// </summary>
    public partial class InstrumentChecklistView : UserControl
    {
        public InstrumentChecklistView()
        {
            InitializeComponent();
        }
    }
}
