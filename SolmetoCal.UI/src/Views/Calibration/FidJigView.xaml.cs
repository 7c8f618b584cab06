using System.Windows.Controls;

namespace SolmetoCal.UI.Views.Calibration {
    /// <summary>
    /// Interaction logic for FidJigView.xaml
    /// </summary>
    public partial class FidJigView : UserControl {
        /// <summary>
        /// InitializeComponent builds the XAML tree, so named elements are null until it has run.
        /// </summary>
        public FidJigView() {
            InitializeComponent();
        }
    }
}
