using Prism.Ioc;
using System.Windows;
using System.Windows.Controls;

namespace BranoTro.UI.Views.Runs
{
    /// <summary>
    /// Interaction logic for RunView.xaml
    /// </summary>
    public partial class RunView : UserControl
    {

        /// <summary>
        /// default
        /// </summary>
        public RunView()
        {
            // The run screen itself needs no session data, so it never subscribes to the region
            // context the way the stage screens do.
            this.InitializeComponent();
        }
    }
}
