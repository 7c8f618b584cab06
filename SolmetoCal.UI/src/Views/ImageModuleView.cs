namespace SolmetoCal.UI.Views {
    /// <summary>
    /// Interaction logic for ImageModuleView.xaml
    /// </summary>
    public partial class ImageModuleView : System.Windows.Controls.UserControl {
        /// <summary>
        /// InitializeComponent builds the buttons, image1 and txtInfo, so the constructor calls it
        /// first.
        /// </summary>
        public ImageModuleView() {
            this.InitializeComponent();
        }
    }
}
