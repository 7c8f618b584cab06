/*
 * Prism module that makes the application's views known to the container and puts the
 * notifications view into the toast region. Prism calls RegisterTypes first, so navigation and the
 * dialog service can create each view by name, and then OnInitialized, which needs the region
 * manager passed in at construction. Each registered view is created by the container, so its
 * constructor dependencies are injected at that time. The alias below lets nested view namespaces
 * be written as Views.Calibration or Views.Reporting.
 */
using BranoTro.Common.UI;
using SolmetoCal.UI.Views;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;
using Views = SolmetoCal.UI.Views;

namespace ZenroBex.UI
{
    public class UIModule : IModule
    {
        /// <summary>
        /// Comes from the constructor and is used only in OnInitialized.
        /// </summary>
        private readonly IRegionManager _regionManager;

        /// <summary>
        /// Public constant whose value is the same text as its name.
        /// </summary>
        public const string NavigationParameter = "NavigationParameter";

        /// <summary>
        /// Prism's container supplies the region manager when it creates the module.
        /// </summary>
        public UIModule(IRegionManager regionManager)
        {
            _regionManager = regionManager;
        }

        /// <summary>
        /// Called after RegisterTypes, once the container is complete.
        /// </summary>
        public void OnInitialized(IContainerProvider containerProvider)
        {
            // View discovery: NotificationsView is created and added whenever a region named
            // "ToastRegion" is created, without any explicit navigation to it.
            _regionManager.RegisterViewWithRegion("ToastRegion", typeof(NotificationsView));
        }

        /// <summary>
        /// With no name given, each view is registered under its class name (for example
        /// "DeviceHistoryView"). Two views that share a class name in different namespaces would
        /// therefore need explicit names to be told apart.
        /// </summary>
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterForNavigation<BottomRegionView>();

            containerRegistry.RegisterForNavigation<ConfigurationView>();

            containerRegistry.RegisterForNavigation<NI6001ControlExView>();
            // The Views. prefix uses the alias for SolmetoCal.UI.Views. Unprefixed types resolve
            // through the other using directives.
            containerRegistry.RegisterForNavigation<Views.CameraControlView>();

            containerRegistry.RegisterForNavigation<Views.SyringePumpView>();
            containerRegistry.RegisterForNavigation<Views.ClampMotorView>();
            containerRegistry.RegisterForNavigation<Views.StatusLEDView>();
            containerRegistry.RegisterForNavigation<Views.LCDBacklightView>();
            containerRegistry.RegisterForNavigation<Views.StageMotorsView>();
            containerRegistry.RegisterForNavigation<Views.DoverMotorView>();
            containerRegistry.RegisterForNavigation<Views.TemperatureView>();
            containerRegistry.RegisterForNavigation<Views.LightSourceControlView>();
            containerRegistry.RegisterForNavigation<Views.SensorsView>();
            // This resolves to SolmetoCal.UI.Views.Calibration.TestView.
            containerRegistry.RegisterForNavigation<Views.Calibration.TestView>();
            containerRegistry.RegisterForNavigation<Views.FlowControlView>();
            containerRegistry.RegisterForNavigation<ImageModuleView>();

            containerRegistry.RegisterForNavigation<UnderConstructionView>();

            containerRegistry.RegisterForNavigation<ProtocolView>();

            containerRegistry.RegisterForNavigation<Views.InstrumentConfigurationView>();
            containerRegistry.RegisterForNavigation<Views.Calibration.FocusTestView>();
            containerRegistry.RegisterForNavigation<Views.Calibration.EMCView>();
            containerRegistry.RegisterForNavigation<Views.Calibration.AutofocusScoresView>();
            containerRegistry.RegisterForNavigation<Views.Calibration.FidJigView>();
            containerRegistry.RegisterForNavigation<Views.TemperatureCartridgeView>();
            containerRegistry.RegisterForNavigation<Views.Calibration.OpticalAlignmentView>();
            containerRegistry.RegisterForNavigation<Views.Calibration.IlluminationBrightnessView>();
            containerRegistry.RegisterForNavigation<Views.Calibration.OpticalBackgroundView>();
            containerRegistry.RegisterForNavigation<Views.Calibration.OpticalCalibrationView>();
            containerRegistry.RegisterForNavigation<Views.Calibration.BottomOpticalCalibrationView>();
            containerRegistry.RegisterForNavigation<Views.Calibration.OriginCalibrationView>();
            containerRegistry.RegisterForNavigation<Views.Calibration.CoreCalibrationView>();
            containerRegistry.RegisterForNavigation<Views.Calibration.CoreMagnetCartridgeTestView>();
            containerRegistry.RegisterForNavigation<Views.Calibration.CoreMagnetOffsetTestView>();
            containerRegistry.RegisterForNavigation<Views.Calibration.PQView>();
            containerRegistry.RegisterForNavigation<Views.Calibration.PressureSensorsView>();
            containerRegistry.RegisterForNavigation<Views.Calibration.TCMIntegrationTestView>();

            // History and list views for instruments, devices and cores are all opened through
            // region navigation.
            containerRegistry.RegisterForNavigation<Views.InstrumentHistoryView>();
            containerRegistry.RegisterForNavigation<Views.InstrumentsView>();
            containerRegistry.RegisterForNavigation<Views.InstrumentChecklistView>();

            containerRegistry.RegisterForNavigation<Views.DevicesView>();
            containerRegistry.RegisterForNavigation<Views.DeviceHistoryView>();

            containerRegistry.RegisterForNavigation<Views.CoresView>();
            containerRegistry.RegisterForNavigation<Views.CoreChecklistView>();
            containerRegistry.RegisterForNavigation<Views.CoreHistoryView>();

            containerRegistry.RegisterForNavigation<Views.Reporting.ReportContainerView>();
            containerRegistry.RegisterForNavigation<Views.Reporting.ReportListView>();
            containerRegistry.RegisterForNavigation<Views.Reporting.ReportEditView>();
            containerRegistry.RegisterForNavigation<Views.Reporting.ReportAdHocView>();

            // RegisterDialog makes these types available to Prism's dialog service under their
            // class names, not to region navigation.
            containerRegistry.RegisterDialog<Views.Reporting.ReportInstrumentSelectionView>();

            // As a dialog it is resolved by the container, which supplies its IEventAggregator
            // constructor argument.
            containerRegistry.RegisterDialog<EnterUserNameView>();

            containerRegistry.RegisterDialog<LineChartDialog>();
            containerRegistry.RegisterDialog<DefaultDialog>();
            containerRegistry.RegisterDialog<SelectJigView>();

            containerRegistry.RegisterDialog<TemperatureWorkflowParams>();

            // NotificationsView is also placed in the toast region by OnInitialized, and it can be
            // reached through navigation as well.
            containerRegistry.RegisterForNavigation<NotificationsView>();
        }
    }
}
