/*
 * Code-behind for a WPF user control; its constructor only calls InitializeComponent, which builds
 * the control's content from the matching XAML markup.
 */
using System.Windows;
using System.Windows.Controls;
using SolmetoCal.Hardware;
using BrineTo.DataModel;

namespace SolmetoCal.UI.Views
{
    /// <summary>
    /// Interaction logic for ConnectionView.xaml
    /// </summary>
    public partial class ConnectionView : UserControl
    {
        #region Constructor
        public ConnectionView()
        {
            this.InitializeComponent();
        }
        #endregion
    }
}
