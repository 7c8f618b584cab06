/*
 * WPF user control code-behind whose constructor only loads the XAML-defined content; it adds no
 * behavior of its own.
 */
using System.Windows.Controls;

namespace SolmetoCal.UI.Views.Calibration {
    /// <summary>
    /// Interaction logic for BottomOpticalCalibrationView.xaml
    /// </summary>
    public partial class BottomOpticalCalibrationView : UserControl {
        public BottomOpticalCalibrationView() {
            InitializeComponent();
        }
    }
}
