/*
 * Constructs a WPF user control whose layout and behaviour come from its XAML; the constructor's
 * single InitializeComponent call loads that markup.
 */
using System.Windows;
using System.Windows.Controls;
using SolmetoCal.Hardware;
using BrineTo.DataModel;
using Microsoft.Win32;

namespace SolmetoCal.UI.Views
{
    /// <summary>
    /// Interaction logic for FlowControlView.xaml
    /// </summary>
    public partial class FlowControlView : UserControl
    {
        #region Constructor
        public FlowControlView()
        {
            this.InitializeComponent();
        }
        #endregion
    }
}
