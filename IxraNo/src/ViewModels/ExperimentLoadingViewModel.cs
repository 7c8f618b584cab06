/*
 * Reuses the shared experiment base view model unchanged, except that it sets the title to the
 * experiment view string from the resources.
 */
using BranoTro.Common.Strings.Properties;
using BranoTro.Common.UI;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace IxraNo.ViewModels
{
    public class ExperimentLoadingViewModel : ExperimentBaseViewModel
    {
        public ExperimentLoadingViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager, dialogService)
        {
            this.Title = BranoTroStrings.ExperimentViewTitle;
        }
    }
}
