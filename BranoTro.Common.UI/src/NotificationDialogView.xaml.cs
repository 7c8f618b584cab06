using System.Windows.Controls;

namespace BranoTro.Common.UI
{
    /// <summary>
    /// The message box shown by BranoTroMessageBoxes; the apps register it as a dialog with
    /// NotificationDialogViewModel.
    /// </summary>
    public partial class NotificationDialogView : UserControl
    {
        public NotificationDialogView()
        {
            InitializeComponent();
        }
    }
}
