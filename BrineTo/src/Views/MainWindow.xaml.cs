/*
 * Main shell window. The constructor configures log4net and hooks the load, session-ending and
 * mouse-down events. Loading places the two views in ContentRegion, sends INITIALIZE to the
 * instrument on a worker task, and then initializes the connector on the UI thread with the IP
 * address that initialization found. Window closing and Windows session end both ask
 * InstrumentControl whether shutdown is allowed. If it is not, they cancel and show the reasons as
 * toasts, and the session-end path first closes the Windows "End Program" dialog from a helper
 * thread. Each mouse click wakes the display and restarts a five-second idle countdown.
 */
using BranoTro.Common;
using BranoTro.Common.UI;
using BranoTro.InsControl;
using BranoTro.RmConnector;
using BrineTo.DataModel;
using BranoTro.Common.Win32;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using BranoTro.Common.OS;
using Unity;
using System.Reflection;
using log4net;
using BranoTro.Common.Event;
using BranoTro.InsProtocol;
using BranoTro.MessagingInterfaces;

namespace BrineTo.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Resolved from the static container again on every access.
        /// </summary>
        private IEventAggregator EventAggregator { get { return UnityIoC.AppContainer.Resolve<IEventAggregator>(); } }
       
        #region Private Members

        private IContainerExtension _container;
        private IRegionManager _regionManager;
        private IRegion _region;

        private CentralControl _viewCentralControl;
        private InstrumentView _instrumentView;

        private InstrumentData _instrumentData;
        private RmConnectorWrapper _connectorWrapper;
        private IDialogService _dialogService;

        /// <summary>
        /// Only one idle-countdown thread is kept, and each click aborts the previous one.
        /// </summary>
        private Thread _turnBackToIdle;
        private Thread _killEndProgramThread;
        /// <summary>
        /// Set by the KillEndProgramWindows thread and polled by OnCloseEndProgramDialog.
        /// </summary>
        private bool _epClosed;
        #endregion
        private ILog LCLog = LogManager.GetLogger("Application");
        public MainWindow(IContainerExtension container, IRegionManager regionManager, IDialogService dialogService)
        {
            // Defines a log4net global property "tab" holding a tab character for log layouts to
            // use.
            GlobalContext.Properties["tab"] = "\t";
            // The config file and log folder come from BranoTroEnvironment, which
            // App.RegisterTypes initialized before this window was resolved.
            Logger.InitLogger(new FileInfo(BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.LogXmlFile, "log4net.xml")),
               BranoTroEnvironment.GetApplicationPath(BranoTroPath.BrineToApplicationLogFolder));

            InitializeComponent();

            _dialogService = dialogService;
            _container = container;
            _regionManager = regionManager;


            // A 1920x1080 screen counts as landscape and gets a normal bordered window, while a
            // 1080x1920 screen gets a borderless maximized one.
            this.Loaded += (s, e) =>
            {
                if (SystemParameters.PrimaryScreenWidth > SystemParameters.PrimaryScreenHeight)
                {
                    // Landscape Mode
                    this.WindowState = WindowState.Normal;
                    this.WindowStyle = WindowStyle.SingleBorderWindow;
                }
                else
                {
                    // Portrait Mode
                    Application.Current.MainWindow.WindowStyle = WindowStyle.None;
                    Application.Current.MainWindow.WindowState = WindowState.Maximized;
                }
            };

            this.Loaded += MainWindow_Loaded;
            // Windows logoff and shutdown pass through Instrument_ShutingDown, which can cancel
            // them.
            Application.Current.SessionEnding += Instrument_ShutingDown;
            Application.Current.MainWindow.MouseDown += Window_MouseDown;

        }


        private void AppWindow_Closing(object sender, CancelEventArgs e)
        {
            InstrumentControl instrumentController = UnityIoC.AppContainer.Resolve<InstrumentControl>();
            // When shutdown is refused, the close is cancelled, and the toasts run on a background
            // task so this handler returns at once.
            if (instrumentController.CanInstrumentShutDown(out List<string> msgs, out bool showAsInfo, out bool startScheduledTask) == false)
            {
                Task.Run(() =>
                {
                    ShowMessageAndStartScheduledTasks(msgs, showAsInfo, startScheduledTask);
                });

                e.Cancel = true;
                return;
            }

            // On an allowed close, the instrument is notified first, then experiment logs and the
            // connector are closed, and Environment.Exit ends the process with the current exit
            // code.
            instrumentController.SendShutdownNotification();
            UnityIoC.AppContainer.Resolve<ExperimentLogController>().CloseAll();
            _connectorWrapper.CloseAll();

            LCLog.Debug("***************************End BrineTo***************************");

            Environment.Exit(Environment.ExitCode);
        }


        private void Instrument_ShutingDown(object sender, System.Windows.SessionEndingCancelEventArgs e)
        {
            InstrumentControl instrumentController = UnityIoC.AppContainer.Resolve<InstrumentControl>();
            // Same check as on window closing, but the background path first dismisses the End
            // Program dialog before showing the reasons.
            if (instrumentController.CanInstrumentShutDown(out List<string> msgs, out bool showAsInfo, out bool startScheduledTask) == false)
            {
                Task.Run(() =>
                {
                    OnCloseEndProgramDialog(msgs, showAsInfo, startScheduledTask);
                });

                e.Cancel = true;
                return;
            }
            // When shutdown is allowed, only the notification is sent, and logs and the connector
            // are not closed in this handler.
            instrumentController.SendShutdownNotification();
        }

        private void MainWindow_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            _connectorWrapper = UnityIoC.AppContainer.Resolve<RmConnectorWrapper>();
            InstrumentControl instrumentController = UnityIoC.AppContainer.Resolve<InstrumentControl>();
            _instrumentData = UnityIoC.AppContainer.Resolve<InstrumentData>();

            _viewCentralControl = _container.Resolve<CentralControl>();
            _instrumentView = _container.Resolve<InstrumentView>();

            // Both views are added to ContentRegion, but only InstrumentView is activated, so
            // CentralControl stays inactive until it is activated.
            _region = _regionManager.Regions["ContentRegion"];
            _region.Add(_viewCentralControl);
            _region.Add(_instrumentView);
            _region.Activate(_instrumentView);

            _instrumentData.ReceivedText = "";
            _instrumentData.LocalCmdText = "";

            // Send INITIALIZE to instrument: InitSystem creates the devices, the command queue,
            // the ping timer and the local IP address.

            Task.Run(() =>
            {
                // Initialization runs on a worker task, off the UI thread.
                CommandMessage command = new CommandMessage(CommandType.INITIALIZE);
                instrumentController.RunActions(command);
                // The connector is set up with the instrument's local IP address, so it must be
                // initialized after InitSystem has found it (on the UI thread, as before).
                Dispatcher.BeginInvoke(new Action(() => _connectorWrapper.Initializer(instrumentController.LocalIPAddress)));
            });


            // Called right away, without waiting for the INITIALIZE task to finish.
            UnityIoC.AppContainer.Resolve<ExperimentLogController>().Initialize(false);

            // NotificationsView is created into ToastRegion once that region is available.
            _regionManager.RegisterViewWithRegion("ToastRegion", typeof(NotificationsView));


        }
        /// <summary>
        /// Handles F11 key press to toggle between fullscreen and windowed display modes.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">The event arguments containing the pressed key.</param>
        private void Window_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.F11)
            {
                ToggleFrame();
            }
        }
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            UnityIoC.AppContainer.Resolve<InstrumentControl>().WakeUpDisplay();

            if (_turnBackToIdle != null && _turnBackToIdle.IsAlive == true)
            {
                // Aborting the pending thread ends its five-second wait, so only the latest
                // click's countdown can set the display idle.
                _turnBackToIdle.Abort();
            }
            _turnBackToIdle = new Thread(new ThreadStart(TurnToIdle));
            _turnBackToIdle.Start();
        }

        private void TurnToIdle()
        {
            InstrumentControl instrumentControl = UnityIoC.AppContainer.Resolve<InstrumentControl>();
            // Counts down only when already Idle and checks again after the wait. For example, a
            // click at 0 s with no later click dims the display at 5 s, while a second click at 3
            // s restarts the countdown so it dims at 8 s.
            if (instrumentControl.InstrumentData.InstrumentState != InstrumentState.Idle) return;
            Thread.Sleep(5000);
            if (instrumentControl.InstrumentData.InstrumentState == InstrumentState.Idle)
                instrumentControl.SetDisplayIdle();
        }



        /// <summary>
        /// Toggles the application window between borderless fullscreen and standard windowed display modes.
        /// </summary>
        private void ToggleFrame()
        {
            // Going borderless maximizes only in portrait, so on a landscape screen it just
            // removes the border and keeps the current size.
            if (Application.Current.MainWindow.WindowStyle == WindowStyle.SingleBorderWindow)
            {
                Application.Current.MainWindow.WindowStyle = WindowStyle.None;
                if (SystemParameters.PrimaryScreenHeight > SystemParameters.PrimaryScreenWidth)
                {
                    Application.Current.MainWindow.WindowState = WindowState.Maximized;
                }
            }
            else
            {
                Application.Current.MainWindow.WindowStyle = WindowStyle.SingleBorderWindow;
                Application.Current.MainWindow.WindowState = WindowState.Normal;
            }
        }

        private void OnCloseEndProgramDialog(List<string> msgs, bool showAsInfo, bool startScheduledTask)
        {
            // A leftover helper is aborted, followed by a 100 ms pause, so only one thread
            // searches and sets _epClosed.
            if (_killEndProgramThread != null)
            {
                if(_killEndProgramThread.IsAlive == true)
                {
                    LCLog.Warn("Previous Kill-End-Program-Dialog thread is still alive.  Abort it now.");
                    _killEndProgramThread.Abort();
                    Thread.Sleep(100);
                }

            }
            _killEndProgramThread = new Thread(new ThreadStart(KillEndProgramWindows));
            // Reset before the start so the loop below waits for this helper's result.
            _epClosed = false;
            _killEndProgramThread.Start();

            DateTimeOffset dto = DateTimeOffset.Now;
            // Polls every 100 ms for up to 20 s, and if the dialog is never closed, the messages
            // are not shown.
            while (_epClosed == false)
            {
                if ((DateTimeOffset.Now - dto).TotalSeconds > 20)
                {
                    _killEndProgramThread.Abort();
                    LCLog.Warn("Can't close End Program dialog.  Thread aborted");

                    break;
                }
                Thread.Sleep(100);
            }

            if (_epClosed)
                ShowMessageAndStartScheduledTasks(msgs, showAsInfo, startScheduledTask);

        }

        private void ShowMessageAndStartScheduledTasks(List<string> msgs, bool showAsInfo, bool startScheduledTask)
        {
            // The 100 ms pauses space out the toasts, and the scheduled-tasks event is published
            // only after all messages.
            Thread.Sleep(100);
            foreach (string msg in msgs)
            {
                if (showAsInfo)
                    ToastNotifications.ShowInfoToast(msg, true);
                else
                    ToastNotifications.ShowWarningToast(msg, true);
                Thread.Sleep(100);
            }
            if (startScheduledTask)
                   EventAggregator.GetEvent<ScheduledTasksToStartEvent>().Publish();
        }


        private void KillEndProgramWindows()
        {
            DateTime dto = DateTime.Now;
            LCLog.Debug("Start searching End Program dialog.");
            while ((DateTime.Now - dto).TotalSeconds < 20)
            {
                // Searches for a top-level window of the standard Win32 dialog class "#32770"
                // whose caption contains "End Program - ", retrying every 100 ms for up to 20 s.
                WindowInformation wi = WindowList.FindTopWindowByCaptionContainString("#32770", "End Program - ");
                if(wi != null)
                {
                    WindowList.CloseWindow(wi);
                    // Set after the close so the waiting OnCloseEndProgramDialog loop can go on to
                    // show the messages.
                    _epClosed = true;
                    LCLog.Debug("End Program dialog found and closed.");
                    return;
                }
                Thread.Sleep(100);
            }
            LCLog.Debug("End Program dialog can't be found.");
        }
    }
}
