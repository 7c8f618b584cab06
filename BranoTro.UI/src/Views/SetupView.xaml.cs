using System.Windows.Controls;

namespace BranoTro.UI.Views
{
    /// <summary>
    /// Interaction logic for SetupView.xaml: the run set-up wizard; its steps show in ExperimentSetupRegion.
    /// </summary>
    public partial class SetupView : UserControl
    {
        public SetupView()
        {
            InitializeComponent();
        }
    }
}
