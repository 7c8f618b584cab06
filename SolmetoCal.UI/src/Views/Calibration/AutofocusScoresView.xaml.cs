using System.Windows.Controls;

namespace SolmetoCal.UI.Views.Calibration {
    /// <summary>
    /// Interaction logic for AutofocusScoresView.xaml
    /// </summary>
    public partial class AutofocusScoresView : UserControl {
        /// <summary>
        /// InitializeComponent builds the XAML tree, so named elements such as LineChart are null
        /// until it has run.
        /// </summary>
        public AutofocusScoresView() {
            InitializeComponent();
        }
    }
}
