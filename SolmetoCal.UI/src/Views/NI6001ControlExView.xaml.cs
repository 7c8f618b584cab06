/*
 * Code-behind whose constructor loads the content declared in NI6001ControlExView.xaml and adds no
 * further setup.
 */
using SolmetoCal.DataModel;
using SolmetoCal.UI.ViewModels;
using System.IO.Ports;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Markup;

namespace SolmetoCal.UI.Views
{
    /// <summary>
    /// Interaction logic for NI6001ControlExView.xaml
    /// </summary>
    public partial class NI6001ControlExView : UserControl
    {


        public NI6001ControlExView()
        {
            // InitializeComponent creates the named elements from the markup, so it must run
            // before any event handler in this class can use them.
            InitializeComponent();
        }


        private void DataCheckBoxChange_Unchecked(object sender, RoutedEventArgs e)
        {

        }


    }


}
