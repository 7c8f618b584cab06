/*
 * Sets up the calibration application on Prism with a Unity container. RegisterTypes registers
 * shared services, switches CentralControl into calibration mode and starts the central-PC
 * connector with host settings from an optional config file. OnStartup allows only one running
 * instance through a named system-wide mutex, then copies -spec and -title command-line values
 * into gartatro and passes the title to the report generator. Singletons registered here are the
 * same instances that MainWindow later resolves through UnityIoC.AppContainer.
 */
using Prism.Ioc;
using Prism.Unity;
using System;
using System.Windows;
using Unity;

using SolmetoCal.Controls;
using SolmetoCal.DataModel.Repositories;
using SolmetoCal.DataModel.Results;
using SolmetoCal.DataModel.Reporting;
using SolmetoCal.DataModel.Limits;
using BranoTro.CtConnector;
using SolmetoCal.DataModel.Devices;
using BranoTro.CntControl;
using BranoTro.DataModel;
using BranoTro.Common;

using SolmetoCal.DataModel;
using System.Threading;
using BranoTro.Common.OS;


namespace SolmetoCal
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : PrismApplication
    {
        /// <summary>
        /// Kept in a field so the named mutex stays referenced, and owned by this process, while
        /// the app runs.
        /// </summary>
        Mutex _singleInstance;
        CntConnectorWrapper _connectorWrapper;

        protected override Window CreateShell()
        {
            return Container.Resolve<SolmetoCal.Views.MainWindow>();
        }

        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            try
            {
                BranoTroEnvironment.Initialize(BranoTroApplicationType.Calibration);
                // Stored globally so code outside Prism's injection, such as MainWindow's closing
                // handler, can resolve from the same container. It must be set before the UnityIoC
                // registrations below.
                UnityIoC.AppContainer = containerRegistry.GetContainer();
                containerRegistry.RegisterSingleton(typeof(CntConnectorWrapper));    //for ia connection
                containerRegistry.RegisterSingleton(typeof(CentralControl));    //for ia connection
                containerRegistry.RegisterSingleton(typeof(CentralSystemData));    //for ia INStrumentData
                
                //// Controls
                containerRegistry.RegisterSingleton(typeof(CalManager));


                containerRegistry.RegisterSingleton<IDeviceService, DeviceService>();

                //Unity Inversion Of Control is used for these services
                UnityIoC.AppContainer.RegisterType<IRepository, RepositoryJson>();
                // RegisterType entries give a new instance on each resolve, while
                // RegisterSingleton entries share one instance.
                UnityIoC.AppContainer.RegisterSingleton<ISolmetoCalResults, SolmetoCalResults>();
                UnityIoC.AppContainer.RegisterSingleton<ISolmetoCalReports, SolmetoCalReports>();
                UnityIoC.AppContainer.RegisterType<ISolmetoCalLimits, SolmetoCalLimits>();
                UnityIoC.AppContainer.RegisterType<IDeviceRepository, DeviceRepository>();
                UnityIoC.AppContainer.RegisterType<BranoTro.Reports.IReportGeneratorSolmetoCal, BranoTro.Reports.ReportGeneratorSolmetoCal>();
                UnityIoC.AppContainer.RegisterType<IReportRunner, ReportRunner>();

                CentralControl central = UnityIoC.AppContainer.Resolve<CentralControl>();
                // Set right after the first resolve, so every later resolve of this singleton sees
                // calibration mode.
                central.CalibrationSoftwareMode = true;

                _connectorWrapper = UnityIoC.AppContainer.Resolve<CntConnectorWrapper>();
                // The host address and port are the central PC settings (CentralPCConfig, defaults
                // 10.88.255.1:9000), read from Config/Config.json when that file exists.
                CentralSystemData systemData = UnityIoC.AppContainer.Resolve<CentralSystemData>();
                string centralConfigPath = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.Config, "Config.json");
                // When Config.json is absent, CentralPCConfig keeps the values CentralSystemData
                // already holds, and the connector still starts with them.
                if (System.IO.File.Exists(centralConfigPath))
                {
                    systemData.LoadDefaultConfiguration(centralConfigPath);
                }
                _connectorWrapper.Initializer(systemData.CentralPCConfig.HostIP, systemData.CentralPCConfig.HostPort);

                DeviceService DeviceService = containerRegistry.GetContainer().Resolve<IDeviceService>() as DeviceService;
            }
            catch (Exception ex)
            {
                // Any exception during registration is reported here and then swallowed, so
                // startup continues with whatever was registered before the failure.
                MessageBox.Show("Fail to RegisterTypes " + ex.Message + "\n", "RegisterTypes Halted!", MessageBoxButton.OK);
            }
        }

        private void OnStartup(object sender, StartupEventArgs e)
        {
            // createdNew is false when another process already created a mutex of this name. The
            // Global prefix makes that name visible across sessions.
            _singleInstance = new Mutex(true, "Global\\CAC4D466-252C-4CC0-ADFD-D8D9F9DCD513", out bool createdNew);
            if (!createdNew)
            {
                MessageBox.Show(SolmetoCal.Properties.Resources.ApplicationAlreadyRunning, SolmetoCal.Properties.Resources.ProductName, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                // The return skips argument parsing for this second instance while shutdown
                // proceeds.
                Current.Shutdown();
                return;
            }

            if (e.Args.Length > 0)
            {
                for (int i = 0; i < e.Args.Length; ++i)
                {
                    // Unrecognized arguments are skipped, and ++i consumes a flag's value. For the
                    // args -title X -spec, Title becomes X, and the trailing -spec is ignored
                    // because no value follows it.
                    switch (e.Args[i])
                    {
                        case "-spec":
                            if (i + 1 < e.Args.Length)
                            {
                                DataModel.Repositories.gartatro.Filename = e.Args[++i];
                            }
                            continue;

                        case "-title":
                            if (i + 1 < e.Args.Length)
                            {
                                DataModel.Repositories.gartatro.Title = e.Args[++i];
                            }
                            continue;
                    }
                }
            }

            // Copied after parsing, so the report title is the command-line value when one was
            // given and otherwise whatever gartatro.Title already holds.
            BranoTro.Reports.ReportGeneratorSolmetoCal.SoftwareTitle = DataModel.Repositories.gartatro.Title;
        }

        protected override void ConfigureModuleCatalog(Prism.Modularity.IModuleCatalog moduleCatalog)
        {
            // Registers the UI module type so Prism loads it during module initialization.
            moduleCatalog.AddModule<ZenroBex.UI.UIModule>();
        }
    }
}
