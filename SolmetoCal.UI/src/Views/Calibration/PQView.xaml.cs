/*
 * Code-behind for a WPF user control: the constructor builds the XAML layout, and a radio button
 * Checked handler is declared.
 */
using System.Windows.Controls;

namespace SolmetoCal.UI.Views.Calibration
{
    /// <summary>
    /// Interaction logic for PQView.xaml
    /// </summary>
    public partial class PQView : System.Windows.Controls.UserControl
    {

        public PQView()
        {
            this.InitializeComponent();
        }

        private void RadioButton_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            
        }
    }
}
