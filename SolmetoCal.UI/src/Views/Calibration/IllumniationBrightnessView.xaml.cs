/*
 * WPF user control code-behind whose constructor only loads the XAML content and adds nothing
 * else.
 */
using System.Windows.Controls;

namespace SolmetoCal.UI.Views.Calibration {
    /// <summary>
    /// Interaction logic for IlluminationBrightnessView.xaml
    /// </summary>
    public partial class IlluminationBrightnessView : UserControl {
        public IlluminationBrightnessView() {
            InitializeComponent();
        }
    }
}
