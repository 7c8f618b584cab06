/*
 * Code-behind for a WPF user control that builds its XAML layout in the constructor and declares a
 * selection-changed handler for a camera data grid.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using BranoTro.DataModel;
using BranoTro.ImageProcessing;
using SolmetoCal.DataModel;
using SolmetoCal.Hardware;
using SolmetoCal.UI.InstrumentSelector;
using SolmetoCal.UI.Views.Charts;

using MessageBox = System.Windows.Forms.MessageBox;


namespace SolmetoCal.UI.Views.Calibration
{
    /// <summary>
    /// Interaction logic for OpticalBackgroundView.xaml
    /// </summary>
    public partial class OpticalBackgroundView : System.Windows.Controls.UserControl
    {
        

        public OpticalBackgroundView()
        {
            // Creates the elements declared in XAML and connects any event handlers that the XAML
            // names.
            this.InitializeComponent();
        }
        private void datagrid_camera_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {

        }


    }
}
