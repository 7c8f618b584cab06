using BranoTro.Common.OS;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace IxraNo.ViewModels
{
    /// <summary>
    /// The main window: its title and the About/Register navigation of the base.
    /// </summary>
    public class ShellViewModel : BaseViewModel
    {
        public ShellViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager, dialogService)
        {
            Title = BranoTroEnvironment.ApplicationName;
        }
    }
}
