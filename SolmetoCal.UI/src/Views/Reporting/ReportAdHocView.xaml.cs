/*
 * Code-behind whose constructor only builds the controls declared in this view's XAML through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace SolmetoCal.UI.Views.Reporting
{
    /// <summary>
    /// Interaction logic for ReportAdHocView.xaml
    /// </summary>
    public partial class ReportAdHocView : UserControl
    {
        public ReportAdHocView()
        {
            InitializeComponent();
        }
    }
}
