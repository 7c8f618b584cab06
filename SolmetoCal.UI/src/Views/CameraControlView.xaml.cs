/*
 * A UserControl code-behind with no logic of its own: its constructor only builds the content
 * declared in CameraControlView.xaml by calling InitializeComponent.
 */
using System.Dynamic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using SolmetoCal.UI.ViewModels;
using System.Windows.Markup;







namespace SolmetoCal.UI.Views
{
    /// <summary>
    /// Interaction logic for CameraControlView.xaml
    /// </summary>
    public partial class CameraControlView : UserControl
    {



        public CameraControlView()
        {
            InitializeComponent();
        }
    }
}
