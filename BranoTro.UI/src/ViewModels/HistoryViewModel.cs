/*
 * Gives the run history tab its localized title and logs its creation at debug level; it adds no
 * commands or state of its own.
 */
using BranoTro.Common.Strings.Properties;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace BranoTro.UI.ViewModels
{

    public class HistoryViewModel : BaseViewModel
    {
        public HistoryViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager, dialogService)
        {
            LCLog.Debug("HistoryViewModel created");
            Title = BranoTroStrings.RunHistoryNavigationTab;
        }
    }
}
