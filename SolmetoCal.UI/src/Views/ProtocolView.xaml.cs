/*
 * Code-behind for ProtocolView; its constructor loads the XAML-declared content and does nothing
 * else.
 */
using SolmetoCal.DataModel;
using SolmetoCal.UI.ViewModels;
using log4net;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Markup;
namespace SolmetoCal.UI.Views
{
    /// <summary>
    /// Interaction logic for ProtocolView.xaml
    /// </summary>
    public partial class ProtocolView : UserControl
    {
        public ProtocolView()
        {
            InitializeComponent();
        }
    }
}
