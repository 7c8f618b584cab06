using System.Windows.Controls;

namespace SolmetoCal.UI.Views
{
    /// <summary>
    /// The latest result of each core test for one core.
    /// </summary>
    public partial class CoreChecklistView : UserControl
    {
        public CoreChecklistView()
        {
            InitializeComponent();
        }
    }
}
