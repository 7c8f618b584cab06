/*
 * Code-behind for SyringePumpView whose constructor builds the XAML-declared content with no other
 * setup.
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
    /// Interaction logic for SyringePumpView.xaml
    /// </summary>
    public partial class SyringePumpView : UserControl
    {




        public SyringePumpView()
        {
            InitializeComponent();

        }


    }
}
