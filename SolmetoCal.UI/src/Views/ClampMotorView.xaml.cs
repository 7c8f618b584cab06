/*
 * Code-behind for ClampMotorView whose only work is building the control's XAML-declared content
 * in its constructor.
 */
using SolmetoCal.DataModel;
using SolmetoCal.UI.ViewModels;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Markup;
using SolmetoCal.Hardware;
using System.IO.Ports;

namespace SolmetoCal.UI.Views
{
    /// <summary>
    /// Interaction logic for ClampMotorView.xaml
    /// </summary>
    public partial class ClampMotorView : UserControl
    {


        public ClampMotorView()
        {
            InitializeComponent();

        }


    }
}
