/*
 * Code-behind for a WPF user control with no logic beyond its constructor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using SolmetoCal.UI.Views.Charts;
namespace SolmetoCal.UI.Views.Calibration
{
    /// <summary>
    /// Interaction logic for OpticalAlignmentView.xaml
    /// </summary>
    public partial class OpticalAlignmentView : System.Windows.Controls.UserControl
    {

        public OpticalAlignmentView()
        {
            // Builds the XAML-declared elements; named controls can be used only after this call
            // returns.
            this.InitializeComponent();
        }
    }
}
