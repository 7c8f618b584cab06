/*
 * Hosts the custom report template area. Every navigation to it shows ReportListView in the
 * "Reports" region, the view the other report pages also return to.
 */
using SolmetoCal.UI.Views;
using SolmetoCal.UI.Views.Reporting;
using Prism.Regions;


namespace SolmetoCal.UI.ViewModels.Reporting
{
    public class ReportContainerViewModel : BaseViewModel
    {
        public ReportContainerViewModel(IRegionManager regionManager) : base(regionManager)
        {
            Title = "Custom Report Templates";
        }

        public override void OnNavigatedTo(Prism.Regions.NavigationContext navigationContext)
        {

            //load list view on start
            RegionManager.RequestNavigate("Reports", nameof(ReportListView));
        }
    }
}
