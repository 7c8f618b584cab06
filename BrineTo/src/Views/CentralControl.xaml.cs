using System.Windows.Controls;

namespace BrineTo.Views
{
    /// <summary>
    /// The log/debug view that MainWindow adds to ContentRegion and ShowLogsViewCommand navigates to;
    /// its view model is CentralControlViewModel.
    /// </summary>
    public partial class CentralControl : UserControl
    {
        public CentralControl()
        {
            InitializeComponent();
        }
    }
}
