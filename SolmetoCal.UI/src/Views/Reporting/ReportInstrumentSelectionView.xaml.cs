/*
 * Code-behind for a report view; its constructor only builds the controls declared in its XAML
 * through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace SolmetoCal.UI.Views.Reporting
{
    /// <summary>
    /// Interaction logic for ReportInstrumentSelectionView.xaml
    /// </summary>
    public partial class ReportInstrumentSelectionView : UserControl
    {
        public ReportInstrumentSelectionView()
        {
            InitializeComponent();
        }
    }
}
