using System.Dynamic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Emgu.CV;
using Emgu.CV.Structure;
using BranoTro.Common.Input;
using BranoTro.ImageProcessing.Cameras;
using SolmetoCal.UI.ViewModels;
using System.Windows.Markup;
using Emgu.CV.OCR;
using BranoTro.ImageProcessing.CameraSpinnaker;







namespace SolmetoCal.UI.Views
{
    /// <summary>
    /// Interaction logic for CameraControlView.xaml
    /// </summary>
    public partial class CameraControlView : UserControl
    {



        /// <summary>
        /// The control has no code-behind logic; everything it shows comes from its XAML.
        /// </summary>
        public CameraControlView()
        {
            // InitializeComponent must run first so the elements named in the XAML exist before
            // anything touches them.
            InitializeComponent();
        }
    }
}
