using System.Windows.Controls;

namespace SolmetoCal.UI.Views.Calibration {
    /// <summary>
    /// Interaction logic for EMCView.xaml
    /// </summary>
    public partial class EMCView : UserControl {
        /// <summary>
        /// InitializeComponent builds the XAML tree, so named elements are null until it has run.
        /// </summary>
        public EMCView() {
            InitializeComponent();
        }
    }
}
