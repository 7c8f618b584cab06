/*
 * Registers the UI module's views with Prism. Prism calls RegisterTypes first, adding each view to
 * the container for navigation by type name, plus one dialog paired with its view model.
 * OnInitialized then binds view types to named regions, so each region is filled with its views
 * when it is created. Several views are both bound to a region and navigable, and a region named
 * more than once receives every view listed for it.
 */
using System.Windows.Controls;
using BranoTro.UI.ViewModels;
using BranoTro.UI.Views;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;
using BranoTro.UI.Views.Instruments;
using BranoTro.UI.Views.Runs;
using BranoTro.UI.Views.Runs.Run;
using BranoTro.UI.Views.Setup;
using BranoTro.UI.Views.History;
using BranoTro.Common.UI;

namespace BranoTro.UI;

public class UIModule : IModule
{
    private readonly IRegionManager _regionManager;

    /// <summary>
    /// The region manager is injected and kept because region binding happens later, in
    /// OnInitialized.
    /// </summary>
    public UIModule(IRegionManager regionManager)
    {
        _regionManager = regionManager;
    }
    public void OnInitialized(IContainerProvider containerProvider)
    {
        // Region names are plain strings, so each must match the name the region is declared
        // under, or its views never appear.
        _regionManager.RegisterViewWithRegion("AppRegion", typeof(MainView));
        // StartView, RunsView and HistoryView share ContentRegion and are also registered for
        // navigation below, so they can be reached by name too.
        _regionManager.RegisterViewWithRegion("ContentRegion", typeof(StartView));
        _regionManager.RegisterViewWithRegion("ContentRegion", typeof(RunsView));
        _regionManager.RegisterViewWithRegion("ContentRegion", typeof(HistoryView));
        _regionManager.RegisterViewWithRegion("ExperimentSetupRegion", typeof(BarcodeView));
        _regionManager.RegisterViewWithRegion("ExperimentSetupRegion", typeof(ParametersAndInstrumentView));
        _regionManager.RegisterViewWithRegion("ExperimentSetupRegion", typeof(ProtocolAndTemperatureView));
        _regionManager.RegisterViewWithRegion("ExperimentSetupRegion", typeof(SamplesView));
        _regionManager.RegisterViewWithRegion("ToastRegion", typeof(NotificationsView));
        _regionManager.RegisterViewWithRegion("HistoryRegion", typeof(HistoryListView));
        _regionManager.RegisterViewWithRegion("HistoryRegion", typeof(HistoryDetailView));
    }
    /// <summary>
    /// RegisterForNavigation keys each view by its type name, which is the name RequestNavigate
    /// must pass to reach it.
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.RegisterForNavigation<StartView>();
        containerRegistry.RegisterForNavigation<SetupView>();
        containerRegistry.RegisterForNavigation<RunsView>();
        containerRegistry.RegisterForNavigation<RunView>();
        containerRegistry.RegisterForNavigation<HistoryView>();
        containerRegistry.RegisterForNavigation<AddView>();
        containerRegistry.RegisterForNavigation<EditView>();
        containerRegistry.RegisterForNavigation<UpdateSoftwareView>();
        containerRegistry.RegisterForNavigation<HistoryCompressView>();
        containerRegistry.RegisterForNavigation<ConfigProtocolSetupView>();
        containerRegistry.RegisterForNavigation<CancelView>();
        containerRegistry.RegisterForNavigation<AbortedView>();
        containerRegistry.RegisterForNavigation<CompletedView>();
        containerRegistry.RegisterForNavigation<ShippingPrepCompletedView>();
        containerRegistry.RegisterForNavigation<ErrorView>();
        containerRegistry.RegisterForNavigation<IdleView>();
        containerRegistry.RegisterForNavigation<PendingView>();
        containerRegistry.RegisterForNavigation<ImagingView>();
        containerRegistry.RegisterForNavigation<LiveImagingView>();
        containerRegistry.RegisterForNavigation<InstructionView>();
        containerRegistry.RegisterForNavigation<NotConnectedView>();
        containerRegistry.RegisterForNavigation<PipetteInstructionView>();
        containerRegistry.RegisterForNavigation<ResultsView>();
        // This is the only dialog registered here, paired with its view model for the dialog
        // service.
        containerRegistry.RegisterDialog<NotificationDialogView, NotificationDialogViewModel>();
        containerRegistry.RegisterForNavigation<NotificationsView>();
        containerRegistry.RegisterForNavigation<HistoryListView>();
        containerRegistry.RegisterForNavigation<HistoryDetailView>();
        containerRegistry.RegisterForNavigation<SettingsView>();
        containerRegistry.RegisterForNavigation<InstrumentsView>();
        containerRegistry.RegisterForNavigation<AboutView>();
    }
}
