/*
 * Bootstraps the Prism and Unity application: RegisterTypes prepares the environment and error
 * codes, stores the container in the static UnityIoC.AppContainer and registers the shared
 * singletons. CreateShell then resolves the main window from that container, and
 * ConfigureModuleCatalog adds the UI module. The startup handler uses two named global mutexes to
 * stop the program when another copy of it, or SolmetoCal, is already running. Other classes, such
 * as ShellViewModel, resolve the same singletons through UnityIoC.AppContainer, so it must be
 * assigned before those classes are built.
 */
using Prism.Ioc;
using Prism.Unity;
using System;
using System.Windows;
using Unity;
using BranoTro.Experiment;
using Prism.Modularity;
using BranoTro.UI;
using Prism.Regions;
using BranoTro.DataModel;
using BranoTro.CntControl;
using BranoTro.CtConnector;
using System.Threading;
using BranoTro.Common;
using BranoTro.Common.OS;
using BranoTro.ExceptionHandler;
using BranoTro.Views;

namespace BranoTro
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : PrismApplication
    {
        /// <summary>
        /// Kept in a field so the mutex created at startup stays owned for the life of the process,
        /// and a second launch finds the name already taken.
        /// </summary>
        private Mutex _singleInstance;

        protected override Window CreateShell()
        {
            return Container.Resolve<Shell>();            
        }

        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {

            // Preloading the EOS application environment
            try
            {
                // The environment and the error code dictionary are set up first, before anything
                // registered below is resolved.
                BranoTroEnvironment.Initialize(BranoTroApplicationType.CentralPC);
                BranoTroException.LoadErrorCodeDictionary();

                // Stored statically so code that is not built by constructor injection can still
                // resolve the same singletons.
                UnityIoC.AppContainer = containerRegistry.GetContainer();

                // The factory lambda means the provider is only created on first resolve, and that
                // one instance is then reused.
                containerRegistry.RegisterSingleton(typeof(IExperimentProvider), () => new ExperimentDiskProvider());

                // Registering other modules
                containerRegistry.RegisterSingleton<CntConnectorWrapper>();
                containerRegistry.RegisterSingleton<CentralControl>();
                containerRegistry.RegisterSingleton<CentralSystemData>();
                containerRegistry.RegisterSingleton<ExperimentLogController>(); // registered experiment logger

                // Pass the Computer Name and Login Name To the CentralSystemData
                CentralSystemData centralDataModel =
                    (CentralSystemData)UnityIoC.AppContainer.Resolve(typeof(CentralSystemData));

                // Resolving here creates the CentralSystemData singleton early, so the
                // command-line arguments are stored on the same instance that every later Resolve
                // returns.
                if (centralDataModel != null)
                {
                    centralDataModel.SetLaunchArguments(Environment.GetCommandLineArgs());

                }// centraldataModel
            }
            catch (Exception ex)
            {
                // A failure is only reported and startup goes on, so any registration after the
                // failing step is simply absent.
                MessageBox.Show("Fail to RegisterTypes " + ex.Message + "\n", "RegisterTypes Halted!", MessageBoxButton.OK);
            }

        }

        // Overring the opening behavior: just run only one instances!
        private void OnStartup(object sender, StartupEventArgs e)
        {
            // Creating mutex for EOS


            bool singleInstance;
            // The out flag is true only when this call created the mutex, meaning no other process
            // holds that name.
            _singleInstance = new Mutex(true, "Global\\9B44FF09-8DC1-4264-A7C7-A5BA2D2C5F27", out singleInstance);
            if (!singleInstance)
            {
                MessageBox.Show(Common.Strings.Properties.BranoTroStrings.EOSApplicationAlreadyRunning, Common.Strings.Properties.BranoTroStrings.ProductName, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                Application.Current.Shutdown();
                return;
            }

            // Create mutext for SolmetoCal
            bool noSolmetoCalRunning;
            Mutex SolmetoCalSingleInstance;
            // This mutex is only a probe: when it is free it is released and disposed at once, so
            // this process never stops SolmetoCal from starting later.
            SolmetoCalSingleInstance = new Mutex(true, "Global\\CAC4D466-252C-4CC0-ADFD-D8D9F9DCD513", out noSolmetoCalRunning);
            if (!noSolmetoCalRunning)
            {
                MessageBox.Show(Common.Strings.Properties.BranoTroStrings.SolmetoCalApplicationAlreadyRunning, Common.Strings.Properties.BranoTroStrings.ProductName, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                Application.Current.Shutdown();
                return;
            }
            SolmetoCalSingleInstance.ReleaseMutex();
            SolmetoCalSingleInstance.Dispose();
            SolmetoCalSingleInstance.Close();

        }

        protected override void ConfigureModuleCatalog(IModuleCatalog moduleCatalog)
        {
            // WhenAvailable loads the module as soon as the catalog is processed, not on demand.
            moduleCatalog.AddModule<UIModule>(InitializationMode.WhenAvailable);
        }
    }
}
