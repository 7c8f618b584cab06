/*
 * Code-behind for a WPF user control; its constructor only builds the layout declared in its XAML.
 */
using System.Windows.Controls;

namespace SolmetoCal.UI.Views.Calibration
{
    /// <summary>
    /// Interaction logic for PressureSensors.xaml
    /// </summary>
    public partial class PressureSensorsView : System.Windows.Controls.UserControl
    {
        

        public PressureSensorsView()
        {
            this.InitializeComponent();
        }

    }
}
