/*
 * Code-behind for UnderConstructionView; its constructor loads the XAML content and adds no
 * behavior.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;


namespace SolmetoCal.UI.Views
{
    /// <summary>
    /// Interaction logic for UnderConstructionView.xaml
    /// </summary>
    public partial class UnderConstructionView : UserControl
    {
        public UnderConstructionView()
        {
            InitializeComponent();
        }
    }
}
