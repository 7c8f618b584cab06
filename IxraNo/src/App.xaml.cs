using System;
using System.Configuration;
using System.Windows;
using BranoTro.Common;
using BranoTro.Common.OS;
using BranoTro.Common.UI;
using BranoTro.ExceptionHandler;
using BranoTro.Experiment;
using IxraNo.Controllers;
using IxraNo.Interfaces;
using IxraNo.Views;
using Prism.Ioc;
using Prism.Regions;
using Prism.Unity;
using TalraLin;
using Unity;

namespace IxraNo
{
    /// <summary>
    /// Starts IxraNo: the shared container, the run provider, the run log, the licence (read from the
    /// current user's registry) and the views the view models navigate to.
    /// </summary>
    public partial class App : PrismApplication
    {
        protected override Window CreateShell()
        {
            return Container.Resolve<Shell>();
        }

        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            try
            {
                BranoTroEnvironment.Initialize(BranoTroApplicationType.Analysis);
                BranoTroException.LoadErrorCodeDictionary();

                // The shared container is set first: the controllers and view models resolve through it.
                UnityIoC.AppContainer = containerRegistry.GetContainer();

                // The licence web service address is a setting; empty keeps TalraLin's own address.
                var webApiAddress = ConfigurationManager.AppSettings["TalraLinWebApiAddress"];
                if (!string.IsNullOrWhiteSpace(webApiAddress))
                {
                    WebAPI.APIURI = new Uri(webApiAddress);
                }

                containerRegistry.RegisterSingleton(typeof(IExperimentProvider), () => new ExperimentDiskProvider());
                containerRegistry.RegisterSingleton<ExperimentLogController>();

                // The licence controller reads its icons from the application resources, which are
                // loaded by now (App.xaml); the stored key is checked once it is registered.
                var licenseController = new LicenseController();
                UnityIoC.AppContainer.RegisterInstance<ILicenseController>(licenseController);
                licenseController.Initialize();

                containerRegistry.RegisterDialog<NotificationDialogView, NotificationDialogViewModel>();
                containerRegistry.RegisterForNavigation<StartView>();
                containerRegistry.RegisterForNavigation<ExperimentView>();
                containerRegistry.RegisterForNavigation<ExperimentEditView>();
                containerRegistry.RegisterForNavigation<ImageReviewView>();
                containerRegistry.RegisterForNavigation<FractionationView>();
                containerRegistry.RegisterForNavigation<LevitationProfileView>();
                containerRegistry.RegisterForNavigation<ProfileAnalysisView>();
                containerRegistry.RegisterForNavigation<AboutView>();
                containerRegistry.RegisterForNavigation<RegisterView>();

                var regionManager = UnityIoC.AppContainer.Resolve<IRegionManager>();
                regionManager.RegisterViewWithRegion("ToastRegion", typeof(NotificationsView));
                regionManager.RegisterViewWithRegion("ContentRegion", typeof(StartView));

                _ = UnityIoC.AppContainer.Resolve<ExperimentLogController>().Initialize();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fail to RegisterTypes " + ex.Message + "\n", "RegisterTypes Halted!", MessageBoxButton.OK);
            }
        }
    }
}
