/*
 * Bootstraps the Prism application. Prism calls RegisterTypes before CreateShell, and
 * RegisterTypes prepares the environment and error codes, then registers the instrument services
 * as singletons and the views for navigation. It also publishes the container through the static
 * UnityIoC holder, which other classes use to resolve the same singletons. OnStartup holds a named
 * mutex so a second copy shuts itself down. Any exception not handled on the dispatcher is shown
 * in a message box and then ends the application.
 */
using BranoTro.Common;
using BranoTro.Common.OS;
using BranoTro.Common.Strings.Properties;
using BranoTro.Common.UI;
using BranoTro.ExceptionHandler;
using BranoTro.Experiment;
using BranoTro.InsControl;
using BranoTro.InsProtocol;
using BranoTro.RmConnector;
using BrineTo.DataModel;
using BrineTo.ViewModels;
using BrineTo.Views;
using Prism.Ioc;
using Prism.Unity;
using System;
using System.Threading;
using System.Windows;
using Unity;

namespace BrineTo
{
    public partial class App : PrismApplication
    {
        /// <summary>
        /// Kept in a field so the mutex stays referenced while the application runs.
        /// </summary>
        private Mutex _singleInstance;

        protected override Window CreateShell()
        {
            Thread.CurrentThread.Name = "MainUI";
            return Container.Resolve<MainWindow>();
        }

        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            try
            {
                // Runs before the registrations because MainWindow's constructor builds its logger
                // from paths that BranoTroEnvironment provides.
                BranoTroEnvironment.Initialize(BranoTroApplicationType.Instrument);
                BranoTroException.LoadErrorCodeDictionary();

                // Classes without constructor injection, such as MainWindow and
                // CentralControlViewModel, resolve their services through this static copy.
                UnityIoC.AppContainer = containerRegistry.GetContainer();
                // With a factory, one instance is built on the first resolve and reused after
                // that.
                containerRegistry.RegisterSingleton(typeof(IExperimentProvider), () => { return new ExperimentDiskProvider(); });
                containerRegistry.RegisterSingleton(typeof(InstrumentControl), () => { return new InstrumentControl(); });
                containerRegistry.RegisterSingleton(typeof(InstrumentData));
                containerRegistry.RegisterSingleton(typeof(RmConnectorWrapper));
                containerRegistry.RegisterSingleton(typeof(ProtocolEngine));
                containerRegistry.RegisterSingleton(typeof(ExperimentLogController));
                // Views that the view models navigate to by name in ContentRegion, and the toast view.
                containerRegistry.RegisterForNavigation<InstrumentView>();
                containerRegistry.RegisterForNavigation<CentralControl>();
                containerRegistry.RegisterForNavigation<NotificationsView>();
            }
            catch (Exception ex)
            {
                // The failure is only reported, so startup continues with whatever registrations
                // completed before the exception.
                System.Windows.MessageBox.Show("Fail to RegisterTypes " + ex.Message + "\n", "RegisterTypes Halted!", MessageBoxButton.OK);
            }
        }

        private void OnStartup(object sender, StartupEventArgs e)
        {
            // createdNew is false when another process already owns a mutex of this name, and the
            // "Global\\" prefix makes that name visible across sessions.
            _singleInstance = new Mutex(true, "Global\\5F46D9A5-BFB9-421D-A782-6BB9E34CA5E8", out var createdNew);

            if (createdNew == false)
            {
                System.Windows.MessageBox.Show(BranoTroStrings.InstrumentApplicationAlreadyRunning);
                Current.Shutdown();
            }
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Exception exception = e.Exception;
            Exception innerException = exception.InnerException;
            MessageBox.Show(exception.Message + "\n\n" + exception.StackTrace
                + "\n\nInner Exception:\n" + innerException?.Message + "\n\n" + innerException?.StackTrace, "Application Halted!", MessageBoxButton.OK);
            // Prevent default unhandled exception processing
            e.Handled = true;
            // Handled is set to stop default processing, so the shutdown has to be requested here.
            Current.Shutdown();
        }
    }
}
