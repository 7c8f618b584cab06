/*
 * Placeholder page for views not yet built: it only sets the title "Under Construction", keeps the
 * region manager passed to the base view model, and logs its creation under the "UI" logger.
 */
using BranoTro.CntControl;
using BranoTro.Common;
using BranoTro.Common.UI;
using BranoTro.DataModel;
using BranoTro.Experiment;
using Ookii.Dialogs.Wpf;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Regions;
using Unity;

namespace SolmetoCal.UI.ViewModels
{
    public class UnderConstructionViewModel : BaseViewModel
    {
        private readonly IRegionManager _regionManager;
        private log4net.ILog LCLog = log4net.LogManager.GetLogger("UI");

        public UnderConstructionViewModel(IRegionManager regionManager) : base(regionManager)
        {
            Title = "Under Construction";
            _regionManager = regionManager;
            LCLog.Debug("UnderConstructionViewModel created");
        }
    }
}
