using BranoTro.DataModel;
using Prism.Regions;
using System.Windows;
using System.Windows.Controls;

namespace BranoTro.UI.Views.Runs.Run
{
    /// <summary>
    /// Interaction logic for IdleView.xaml
    /// </summary>
    public partial class IdleView : UserControl
    {
        /// <summary>
        /// default
        /// </summary>
        public IdleView()
        {
            // The idle screen takes no session data, so it never subscribes to the region context.
            this.InitializeComponent();
        }

    }
}
