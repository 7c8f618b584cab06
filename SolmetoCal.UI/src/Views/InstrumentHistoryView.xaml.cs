/*
 * Code-behind for the instrument history view; it only loads its XAML content.
 */
using System.Windows.Controls;

namespace SolmetoCal.UI.Views
{
    public partial class InstrumentHistoryView : UserControl
    {
        public InstrumentHistoryView()
        {
            InitializeComponent();
        }
    }
}
