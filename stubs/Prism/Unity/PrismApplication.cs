// Stand-in for Prism 8 Prism.Unity.PrismApplication, written from this repo's callers (the three
// App classes).
using System.Windows;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Unity;

namespace Prism.Unity
{
    /// <summary>
    /// Application base that builds the Unity container and starts the app in this order:
    /// Startup handlers, Prism's own services, RegisterTypes, ConfigureModuleCatalog, each module's
    /// RegisterTypes then OnInitialized, CreateShell (its view model auto-wired unless the shell
    /// says otherwise), then the shell is shown.
    /// </summary>
    public abstract class PrismApplication : Application
    {
        private IContainerExtension _containerExtension;

        protected IContainerProvider Container => _containerExtension;

        protected abstract Window CreateShell();

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected virtual void ConfigureModuleCatalog(IModuleCatalog moduleCatalog)
        {
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var container = new UnityContainerExtension();
            _containerExtension = container;
            ContainerLocator.Container = container.Instance;
            var moduleCatalog = new ModuleCatalog();
            container.Instance.RegisterInstance<IContainerExtension>(container);
            container.Instance.RegisterInstance<IContainerProvider>(container);
            container.Instance.RegisterInstance<IModuleCatalog>(moduleCatalog);
            container.RegisterSingleton(typeof(IEventAggregator), typeof(EventAggregator));
            container.RegisterSingleton(typeof(IRegionManager), typeof(RegionManager));
            container.RegisterSingleton(typeof(IDialogService), typeof(DialogService));

            RegisterTypes(container);
            ConfigureModuleCatalog(moduleCatalog);
            moduleCatalog.InitializeModules(container);

            Window shell = CreateShell();
            if (shell != null)
            {
                ViewModelLocator.AutowireIfUnset(shell);
                MainWindow = shell;
                shell.Show();
            }
        }
    }
}
