/*
 * WPF user control code-behind whose constructor only loads the XAML content, with no other logic
 * here.
 */
using System.Windows.Controls;

namespace SolmetoCal.UI.Views.Calibration {
    /// <summary>
    /// Interaction logic for CoreMagnetCartridgeTestView.xaml
    /// </summary>

    public partial class CoreMagnetCartridgeTestView : UserControl {

        public CoreMagnetCartridgeTestView() {

            InitializeComponent();

        }
    }
}
