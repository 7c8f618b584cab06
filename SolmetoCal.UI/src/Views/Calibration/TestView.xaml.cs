using System.Windows.Controls;

namespace SolmetoCal.UI.Views.Calibration {
    /// <summary>
    /// Interaction logic for TestView.xaml
    /// </summary>
    public partial class TestView : UserControl {
        /// <summary>
        /// Loads the named controls declared in TestView.xaml.
        /// </summary>
        public TestView() {
            InitializeComponent();
        }
    }
}
