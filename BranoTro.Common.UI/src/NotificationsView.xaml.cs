using System.Windows.Controls;

namespace BranoTro.Common.UI
{
    /// <summary>
    /// The toasts, shown in "ToastRegion"; its model is NotificationsViewModel.
    /// </summary>
    public partial class NotificationsView : UserControl
    {
        public NotificationsView()
        {
            InitializeComponent();
            if (DataContext == null)
            {
                DataContext = new NotificationsViewModel();
            }
        }
    }
}
