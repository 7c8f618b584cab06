using System.Windows.Controls;

namespace SolmetoCal.UI.Views
{
    /// <summary>
    /// The application's storage and sign-in settings.
    /// </summary>
    public partial class ConfigurationView : UserControl
    {
        public ConfigurationView()
        {
            InitializeComponent();
        }
    }
}
