using System;
using System.Windows;
using System.Windows.Controls;
using BranoTro.Common.UI;
using BranoTro.UI.ViewModels.Instruments;

namespace BranoTro.UI.Views.Instruments
{
    /// <summary>
    /// Interaction logic for UpdateSoftwareView.xaml: updating the instruments' software, shown in
    /// InstrumentRegion.
    /// </summary>
    public partial class UpdateSoftwareView : UserControl
    {
        public UpdateSoftwareView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Launches the chosen installer; a launch failure is shown as an error toast.
        /// </summary>
        private void UpdateNow_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is UpdateSoftwareViewModel viewModel)
            {
                try
                {
                    viewModel.UpdateSoftware();
                }
                catch (Exception ex)
                {
                    ToastNotifications.ShowErrorToast(ex.Message, false);
                }
            }
        }
    }
}
