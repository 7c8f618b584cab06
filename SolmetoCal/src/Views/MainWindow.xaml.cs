/*
 * Decides whether the main window may close. Each tab-region view model that implements ICanClose
 * can veto the close, a running instrument file transfer blocks it, and the user is asked to
 * confirm when any tab view exists. Once closing is allowed, the views are cleaned up, the
 * connector's links are closed and the process ends.
 */
using BranoTro.Common;
using BranoTro.Common.UI;
using Prism.Regions;
using System;
using System.Windows;
using System.Windows.Controls;
using Unity;
using BranoTro.Common.OS;
using SolmetoCal.DataModel;
using SolmetoCal.Controls;
using BranoTro.CntControl;
using SolmetoCal.DataModel.Repositories;
using BranoTro.CtConnector;

namespace SolmetoCal.Views {
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

        }

        private void AppWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Each view in the tab region is cast to UserControl, so every registered view there
            // must be one.
            IViewsCollection views = UnityIoC.AppContainer.Resolve<IRegionManager>().Regions[DataModel.Constants.Regions.TabRegion].Views;
            var vi = views.GetEnumerator();
            if (vi != null)
            {
                // Counts every tab view, not only those implementing ICanClose. A count of zero
                // skips the confirmation prompt.
                var c = 0;
                while (vi.MoveNext())
                {
                    if (((UserControl)vi.Current).DataContext is ICanClose closer)
                    {
                        if (!closer.CanClose())
                        {
                            // The first view that refuses stops the scan, so later views are not
                            // asked and nothing is cleaned up.
                            e.Cancel = true;
                            return;
                        }
                    }
                    c++;
                }

                var centralControl = UnityIoC.AppContainer.Resolve<CentralControl>();
                // check if any instrument has any file transfer running; currently this only works with TCP, not when using MQTT

                if (centralControl.AnyInstrumentFileTransferRunning)
                {
                    ToastNotifications.ShowInfoToast("Downloading instrument logs is in progress. Please try again after the download is completed.", false);
                    e.Cancel = true;
                    return;
                }

                if (c > 0 && MessageBox.Show(SolmetoCal.Properties.Resources.CloseVerification, SolmetoCal.Properties.Resources.ProductName, MessageBoxButton.YesNo)
                    == MessageBoxResult.No
                ) {
                    e.Cancel = true;
                    return;
                }
            }

            // A fresh enumerator is needed because the first one is consumed. Cleanup runs only
            // after every check above has passed.
            vi = views.GetEnumerator();
            if (vi != null)
            {
                while (vi.MoveNext())
                {
                    if (((UserControl)vi.Current).DataContext is ICanClose closer)
                    {
                        closer.Cleanup();
                    }
                }
            }

            CntConnectorWrapper _connectorWrapper = UnityIoC.AppContainer.Resolve<CntConnectorWrapper>();
            if(_connectorWrapper != null)
                _connectorWrapper.CloseAll();

            // Ends the process immediately with the current exit code instead of letting WPF
            // finish its normal shutdown.
            Environment.Exit(Environment.ExitCode);
        }
    }
}
