using SolmetoCal.UI.ViewModels;
using Prism.Events;
using System.Windows;
using System.Windows.Controls;

namespace SolmetoCal.UI.Views
{
    /// <summary>
    /// Interaction logic for StatusLEDView.xaml
    /// </summary>
    public partial class StatusLEDView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StatusLEDView"/> class.
        /// </summary>
        public StatusLEDView()
        {
            // Layout only; the buttons and fields carry no handlers in this file.
            InitializeComponent();
        }

    }
}
