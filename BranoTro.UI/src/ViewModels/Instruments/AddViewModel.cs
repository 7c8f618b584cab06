/*
 * Backs a view whose only action is cancelling. The cancel command empties the instrument region,
 * and arriving by navigation sets up nothing.
 */
using System.Windows.Navigation;
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace BranoTro.UI.ViewModels.Instruments
{
	class AddViewModel : BaseViewModel
	{
		public DelegateCommand CancelCommand { get; private set; }

		public AddViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager, dialogService)
		{
			CancelCommand = new DelegateCommand(Cancel);
		}

		private void Cancel()
		{
			// Removing every view from the region is what closes this panel.
			RegionManager.Regions["InstrumentRegion"].RemoveAll();
		}

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            //Do nothing
        }
    }
}
