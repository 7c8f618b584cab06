using System.Windows.Controls;

namespace SolmetoCal.UI.Views.Reporting
{
    /// <summary>
    /// The Reports tab: a "Reports" region the report screens navigate within.
    /// </summary>
    public partial class ReportContainerView : UserControl
    {
        public ReportContainerView()
        {
            InitializeComponent();
        }
    }
}
