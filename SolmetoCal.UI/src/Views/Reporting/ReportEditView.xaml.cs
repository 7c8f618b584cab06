/*
 * Code-behind whose constructor only builds this report editing view's XAML-declared controls
 * through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace SolmetoCal.UI.Views.Reporting
{
    /// <summary>
    /// Interaction logic for ReportEditView.xaml
    /// </summary>
    public partial class ReportEditView : UserControl
    {
        public ReportEditView()
        {
            InitializeComponent();
        }
    }
}
