/*
 * The constructor of this code-behind only builds the content declared in
 * TemperatureWorkflowParams.xaml.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;


namespace SolmetoCal.UI.Views
{
    /// <summary>
    /// Interaction logic for TemperatureWorkflowParams.xaml
    /// </summary>
    public partial class TemperatureWorkflowParams : UserControl
    {


        public TemperatureWorkflowParams()
        {
            InitializeComponent();
        }


    }
}
