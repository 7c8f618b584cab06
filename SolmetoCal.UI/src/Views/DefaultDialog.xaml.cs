using System.Windows.Controls;

namespace SolmetoCal.UI.Views
{
    /// <summary>
    /// The message dialog the dialog-service extensions (ShowOkDialog, ShowYesNoDialog) open.
    /// </summary>
    public partial class DefaultDialog : UserControl
    {
        public DefaultDialog()
        {
            InitializeComponent();
        }
    }
}
