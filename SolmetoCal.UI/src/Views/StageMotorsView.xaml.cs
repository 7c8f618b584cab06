/*
 * Code-behind for StageMotorsView that holds no state and only loads its XAML-declared content in
 * the constructor.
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
    /// Interaction logic for StageMotorsView.xaml
    /// </summary>
    public partial class StageMotorsView : UserControl
    {


        public StageMotorsView()
        {
            InitializeComponent();

        }


    }
}
