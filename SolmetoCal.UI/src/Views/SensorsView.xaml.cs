using SolmetoCal.UI.ViewModels;
using Prism.Events;
using System.Windows;
using System.Windows.Controls;

namespace SolmetoCal.UI.Views
{
    /// <summary>
    /// Interaction logic for SensorsView.xaml
    /// </summary>
    public partial class SensorsView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SensorsView"/> class.
        /// </summary>
        public SensorsView()
        {
            // Layout only; the buttons carry no handlers in this file.
            InitializeComponent();
        }
    }
}
