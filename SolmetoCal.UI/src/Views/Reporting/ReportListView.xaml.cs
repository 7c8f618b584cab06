/*
 * Code-behind whose constructor only builds the report list view's XAML-declared controls through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace SolmetoCal.UI.Views.Reporting
{
    /// <summary>
    /// Interaction logic for ReportListView.xaml
    /// </summary>
    public partial class ReportListView : UserControl
    {
        public ReportListView()
        {
            InitializeComponent();
        }
    }
}
