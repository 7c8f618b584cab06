namespace SolmetoCal.UI.Views {
    /// <summary>
    /// Interaction logic for LCDBacklightView.xaml
    /// </summary>
    public partial class LCDBacklightView : System.Windows.Controls.UserControl {
        /// <summary>
        /// InitializeComponent creates textBoxBrightness and the buttons, which stay null until it
        /// returns.
        /// </summary>
        public LCDBacklightView() {
            this.InitializeComponent();
        }
    }
}
