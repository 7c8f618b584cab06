/*
 * Code-behind for a WPF user control whose constructor only builds its XAML layout; it holds no
 * other state or behavior.
 */
using System.Windows.Controls;

using MessageBox = System.Windows.Forms.MessageBox;


namespace SolmetoCal.UI.Views.Calibration
{
    /// <summary>
    /// Interaction logic for OpticalCalibrationView.xaml
    /// </summary>
    public partial class OpticalCalibrationView : System.Windows.Controls.UserControl
    {
        public OpticalCalibrationView()
        {
            this.InitializeComponent();

        }

    }
}
