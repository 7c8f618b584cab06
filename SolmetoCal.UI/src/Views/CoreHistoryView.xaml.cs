/*
 * Code-behind for a view that only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace SolmetoCal.UI.Views
{
    public partial class CoreHistoryView : UserControl
    {
        public CoreHistoryView()
        {
            InitializeComponent();
        }
    }
}
