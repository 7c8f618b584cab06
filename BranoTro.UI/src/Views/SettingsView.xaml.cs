using System.Windows.Controls;

namespace BranoTro.UI.Views
{
    /// <summary>
    /// Interaction logic for SettingsView.xaml: the system settings (dye lists), shown in SettingsRegion.
    /// </summary>
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
        }
    }
}
