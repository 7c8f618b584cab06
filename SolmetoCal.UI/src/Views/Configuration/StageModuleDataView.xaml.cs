/*
 * Code-behind for a WPF user control; its constructor calls InitializeComponent to build the
 * controls declared in the matching XAML before any handler in this class can run.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace SolmetoCal.UI.Views.Configuration
{
    /// <summary>
    /// Interaction logic for StageModuleDataView.xaml
    /// </summary>
    public partial class StageModuleDataView : UserControl
    {
        public StageModuleDataView()
        {
            InitializeComponent();
        }
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void UserControl_SourceUpdated(object sender, DataTransferEventArgs e)
        {

        }
    }
}
