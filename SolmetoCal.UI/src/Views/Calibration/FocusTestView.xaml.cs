/*
 * Code-behind for a WPF user control; its constructor only builds the layout declared in its XAML.
 */
using System.Windows.Controls;
using System.Windows.Forms;

namespace SolmetoCal.UI.Views.Calibration
{
    /// <summary>
    /// Interaction logic for FocusTestView.xaml
    /// </summary>
    public partial class FocusTestView : System.Windows.Controls.UserControl
    {

        public FocusTestView()
        {
            this.InitializeComponent();
        }
    }
}
