namespace SolmetoCal.UI.Views {
    /// <summary>
    /// Interaction logic for LightSourceControlView.xaml
    /// </summary>
    public partial class LightSourceControlView : System.Windows.Controls.UserControl {
        /// <summary>
        /// The named controls in the XAML, such as txtInfo, exist only after InitializeComponent
        /// runs, so it must come first.
        /// </summary>
        public LightSourceControlView() {
            this.InitializeComponent();
        }
    }
}
