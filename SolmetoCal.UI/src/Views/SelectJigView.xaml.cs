/*
 * Code-behind for a WPF user control whose constructor only builds its XAML-declared controls
 * through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace SolmetoCal.UI.Views
{
    /// <summary>
    /// Interaction logic for SelectJigView.xaml
    /// </summary>
    public partial class SelectJigView : UserControl
    {
        public SelectJigView()
        {
            InitializeComponent();            
        }        
    }
}
