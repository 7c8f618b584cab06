using System.Windows.Controls;

namespace SolmetoCal.UI.Views
{
    /// <summary>
    /// The shell's bottom region: the instrument tabs.
    /// </summary>
    public partial class BottomRegionView : UserControl
    {
        public BottomRegionView()
        {
            InitializeComponent();
        }
    }
}
