using System.Windows.Controls;
using System.Windows.Input;
using IxraNo.ViewModels;

namespace IxraNo.Views
{
    /// <summary>
    /// Recent and instrument runs; a double click opens the run.
    /// </summary>
    public partial class StartView : UserControl
    {
        public StartView()
        {
            InitializeComponent();
        }

        private void Run_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            var run = (sender as ListViewItem)?.DataContext as ExperimentDataViewModel;
            (DataContext as StartViewModel)?.OpenRunCommand.Execute(run);
        }
    }
}
