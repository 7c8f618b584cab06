/*
 * Drives the main window: it builds the top menu from an XML configuration file, routes menu
 * clicks either to a named action or to navigation of a region, and reports outcomes through toast
 * notifications and dialogs. The constructor resolves shared services from the application
 * container, subscribes to two aggregator events and loads the menu; OnLoaded then fills the
 * bottom region and runs system initialisation. Each action that needs an instrument first fetches
 * the active session from the central controller and stops with a warning when there is none. Five
 * string properties record which view is open in each menu group, and the click handler reads them
 * to keep those groups exclusive.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices.ComTypes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml.Serialization;
using BranoTro.Common;
using BranoTro.Common.UI;
using BranoTro.CntControl;
using BranoTro.CtConnector;
using BranoTro.DataModel.Event;
using BranoTro.MessagingInterfaces;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using BranoTro.Common.OS;
using BranoTro.DataModel;
using SolmetoCal.DataModel;
using SolmetoCal.DataModel.Results;
using SolmetoCal.ViewModels;
using SolmetoCal.UI.Extensions;
using log4net;
using Prism.Events;
using Prism.Services.Dialogs;
using SolmetoCal.Properties;
using BrineTo.DataModel;
using Unity;

namespace SolmetoCal.ViewModels
{
    public class MainWindowViewModel : BindableBase
    {
        /// <summary>
        /// Writes to the log4net logger registered under the name "Application", so its output
        /// follows whatever appender configuration exists for that name.
        /// </summary>
        ILog LCLog = LogManager.GetLogger("Application");
        /// <summary>
        /// Injected by the container; used only to navigate BottomRegion and TabRegion.
        /// </summary>
        private readonly IRegionManager _regionManager;
        /// <summary>
        /// Injected; used here for the repository error dialog, while DownloadDataFiles resolves
        /// its own IDialogService from the container instead.
        /// </summary>
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Resolved from the application container rather than injected; every instrument action
        /// asks it for the active session and sends commands through it.
        /// </summary>
        private readonly CentralControl _centralController;
        private readonly CntConnectorWrapper _connectorWrapper;
        /// <summary>
        /// Resolved in the constructor; Destroy must use this same instance so its unsubscribe
        /// calls match the subscriptions.
        /// </summary>
        private IEventAggregator EventAggregator { get; }

        private string _title = string.Empty;
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }
        /// <summary>
        /// Holds the header text of the open Optical Calibration view, or null/empty when none is
        /// open. This class only ever sets these five properties; once one is set, the click
        /// handler refuses its group until the value is reset to null or empty from outside this
        /// class.
        /// </summary>
        private string _calViewOpen;
        public string CalViewOpen
        {
            get { return _calViewOpen; }
            set { SetProperty(ref _calViewOpen, value); }
        }
        private string _coreViewOpen;
        public string CoreViewOpen
        {
            get { return _coreViewOpen; }
            set { SetProperty(ref _coreViewOpen, value); }
        }
        private string _toolViewOpen;
        public string ToolViewOpen
        {
            get { return _toolViewOpen; }
            set { SetProperty(ref _toolViewOpen, value); }
        }
        private string _commissionViewOpen;
        public string CommissionViewOpen
        {
            get { return _commissionViewOpen; }
            set { SetProperty(ref _commissionViewOpen, value); }
        }
        private string _tcmViewOpen;
        public string TCMViewOpen
        {
            get { return _tcmViewOpen; }
            set { SetProperty(ref _tcmViewOpen, value); }
        }


        private ObservableCollection<MenuItem> _menuItems = new ObservableCollection<MenuItem>();
        public ObservableCollection<MenuItem> MenuItems
        {
            get { return _menuItems; }
            // Replacing the collection raises the change notification by hand so bindings pick up
            // the new instance; InitData instead clears and refills the existing one.
            set
            {
                _menuItems = value;
                OnPropertyChanged(new PropertyChangedEventArgs("MenuItems"));
            }
        }
        #region Commands

        public DelegateCommand LoadedCommand { get; private set; }
        public DelegateCommand InitSystemCommand { get; private set; }

        #endregion

        /// <summary>
        /// Order matters here: the event subscriptions and container lookups come before InitData.
        /// InitData reads the menu file synchronously, and FileMode.Open throws when
        /// page_loaded.xml is missing, so a missing or malformed file makes the constructor throw
        /// and no view model is created.
        /// </summary>
        public MainWindowViewModel(IRegionManager regionManager, IDialogService dialogService)
        {
            EventAggregator = (IEventAggregator)UnityIoC.AppContainer.Resolve(typeof(IEventAggregator));
            EventAggregator.GetEvent<HomeSystemReturnEvent>().Subscribe(OnHomeSystemReturn);
            EventAggregator.GetEvent<SolmetoCalResultsErrorEvent>().Subscribe(OnResultsError);
           _regionManager = regionManager;
            _dialogService = dialogService;
            _centralController = (CentralControl)UnityIoC.AppContainer.Resolve(typeof(CentralControl)); 
            _connectorWrapper = (CntConnectorWrapper)UnityIoC.AppContainer.Resolve(typeof(CntConnectorWrapper));
            LoadedCommand = new DelegateCommand(OnLoaded);
            // CanInitSystem always returns true, so OnLoaded always executes this command.
            InitSystemCommand = new DelegateCommand(OnInitSystem,CanInitSystem);
            // Produces "<repository title> - <entry assembly version>", where the version is the
            // four-part Major.Minor.Build.Revision value.
            Title = string.Format("{0} - {1}", SolmetoCal.DataModel.Repositories.gartatro.Title, Assembly.GetEntryAssembly().GetName().Version);

            InitData();

            LCLog.Debug("MainWindowViewModel created");
        }

        /// <summary>
        /// Detaches the two handlers added in the constructor. Until this is called, the aggregator
        /// can keep delivering homing results and repository errors to this instance.
        /// </summary>
        public void Destroy()
        {
            EventAggregator.GetEvent<HomeSystemReturnEvent>().Unsubscribe(OnHomeSystemReturn);
            EventAggregator.GetEvent<SolmetoCalResultsErrorEvent>().Unsubscribe(OnResultsError);
        }

        void OnLoaded()
        {
            // The bottom region is filled before initialisation starts, so it is shown even when
            // initialisation fails; OnInitSystem swallows its own exceptions.
            _regionManager.RequestNavigate("BottomRegion", "BottomRegionView");

            // Upon loading the user interface, attempt to initialize the system if possible
            if (InitSystemCommand.CanExecute())
            {
                InitSystemCommand.Execute();
            }
        }

        private bool CanInitSystem()
        {
            return true;
        }

        /// <summary>
        /// Loads cartridge definitions from the application's Data folder, then reads the
        /// instrument configuration file, in that order. An exception from either step is logged
        /// and ignored, so the window stays usable with partial or no configuration.
        /// </summary>
        private void OnInitSystem()
        {
            try
            {
                CentralSystemData csd = (CentralSystemData)UnityIoC.AppContainer.Resolve(typeof(CentralSystemData));
                csd.LoadCartridgeDefinitions(BranoTroEnvironment.GetApplicationPath(BranoTroPath.Data));

                CentralControl cc = (CentralControl)UnityIoC.AppContainer.Resolve(typeof(CentralControl));
                cc.ReadInstrumentConfigurationFile();
            }
            catch (Exception ex)
            {
                LCLog.Error("Fail to Save Parameter: " + ex.Message,ex);
            }
        }

        /// <summary>
        /// Rebuilds MenuItems from page_loaded.xml in the Config folder. A menu whose load flag is
        /// false is skipped together with all its pages. Inside a loaded menu, each loaded page
        /// becomes a clickable entry or a separator. Example: pages {A type item loaded, separator
        /// loaded, B type item not loaded} give entry A and one separator, and B is left out.
        /// </summary>
        void InitData()
        {
            string _menuConfigFile = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.Config, "page_loaded.xml");

            // Load from file.
            menus menus;
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(menus));
            using (Stream reader = new FileStream(_menuConfigFile, FileMode.Open, FileAccess.Read))
            {
                menus = (menus)xmlSerializer.Deserialize(reader);
            }


            // Clearing keeps the same ObservableCollection instance bound to the view, so a
            // repeated call replaces the entries instead of appending to them.
            MenuItems.Clear();

            foreach (var menu in menus.menu)
            {
                if (menu.load)
                {
                    MenuItem _menuItem = new MenuItem();
                    _menuItem.Header = menu.name;

                    foreach (var page in menu.page)
                    {
                        if (page.load)
                        {
                            // Only the exact, case-sensitive type "item" yields a clickable entry;
                            // any other type value becomes a separator.
                            if (page.type == "item")
                            {
                                MenuItem _subMenuItem = new MenuItem();
                                _subMenuItem.Header = page.name;
                                // Tag holds the navigation target and DataContext the action name.
                                // MenuItemSub_Click runs the action when DataContext is non-empty
                                // and otherwise navigates to Tag.
                                _subMenuItem.Tag = page.source;
                                _subMenuItem.DataContext = page.parameter;
                                _subMenuItem.Click += MenuItemSub_Click;
                                _menuItem.Items.Add(_subMenuItem);
                            }
                            else
                            {
                                Separator _itemSeparator = new Separator();
                                _menuItem.Items.Add(_itemSeparator);
                            }
                        }
                    }

                    MenuItems.Add(_menuItem);
                }
            }
        }


        /// <summary>
        /// Runs the matching action when the entry has a DataContext value; an unrecognised value
        /// does nothing, and no navigation happens. Without a DataContext value, it applies the
        /// one-open-view rules chosen by the parent menu's header and then navigates TabRegion to
        /// the Tag.
        /// </summary>
        private void MenuItemSub_Click(object sender, RoutedEventArgs e)
        {
            MenuItem _item = (MenuItem)sender;
            // A null or empty Tag makes the entry inert, even when it carries an action name.
            if (_item.Tag != null && !string.IsNullOrEmpty(_item.Tag.ToString()))
            {
                if (_item.DataContext != null && !string.IsNullOrEmpty(_item.DataContext.ToString()))
                {
                    string _cmd = _item.DataContext.ToString();
                    if (_cmd == "OpenImage")
                    {
                        OpenImage();
                    }
                    else if (_cmd == "OpenCorrectionImage")
                    {
                        OpenCorrectionImage();
                    }
                    else if (_cmd == "SaveImageAs")
                    {
                        SaveImageAs();
                    }
                    else if (_cmd == "ExportTestResult")
                    {
                        ExportTestResult();
                    }
                    else if (_cmd == "ExportSystemConfig")
                    {
                        ExportSystemConfig();
                    }
                    else if (_cmd == "ExportRunExp")
                    {
                        ExportRunExp();
                    }
                    else if (_cmd == "HomeInstrument")
                    {
                        HomeInstrument();
                    }
                    else if (_cmd == "DownloadLogFiles")
                    {
                        DownloadLogFiles();
                    }
                    else if (_cmd == "DownloadDataFiles")
                    {
                        DownloadDataFiles();
                    }
                    else if (_cmd == "UploadDataFiles")
                    {
                        UploadDataFiles();
                    }
                }
                else
                {
                    // The parent is the top-level MenuItem built in InitData, whose Header is the
                    // menu name from the XML, so these comparisons depend on those exact names.
                    // Optical Calibration and Core Calibration share one slot, so an open view in
                    // either blocks both. Example: with CoreViewOpen set, clicking any Optical
                    // Calibration page shows the warning and returns before navigation.
                    if ((string)((MenuItem)_item.Parent).Header == "Optical Calibration")
                    {
                        if (!string.IsNullOrEmpty(CalViewOpen))
                        {
                            ToastNotifications.ShowWarningToast($"Only ONE Optical Calibration / Core Calibration view can be opened at a time.  Close the opened Optical Calibration view before opening a new one", keepOpen: true);
                            return;
                        }
                        if (!string.IsNullOrEmpty(CoreViewOpen))
                        {
                            ToastNotifications.ShowWarningToast($"Only ONE Optical Calibration / Core Calibration view can be opened at a time.  Close the opened Core Calibration view before opening a new one", keepOpen: true);
                            return;
                        }
                        CalViewOpen = _item.Header.ToString();
                    }
                    if ((string)((MenuItem)_item.Parent).Header == "Core Calibration")
                    {
                        if (!string.IsNullOrEmpty(CoreViewOpen))
                        {
                            ToastNotifications.ShowWarningToast($"Only ONE Core Calibration / Optical Calibration view can be opened at a time.  Close the opened Core Calibration view before opening a new one", keepOpen: true);
                            return;
                        }
                        if (!string.IsNullOrEmpty(CalViewOpen))
                        {
                            ToastNotifications.ShowWarningToast($"Only ONE Core Calibration / Optical Calibration view can be opened at a time.  Close the opened Optical Calibration view before opening a new one", keepOpen: true);
                            return;
                        }
                        CoreViewOpen = _item.Header.ToString();
                    }
                    // Tools and Commissioning Tests form a second shared pair and are checked the
                    // same way, each against both properties.
                    if ((string)((MenuItem)_item.Parent).Header == "Tools")
                    {
                        if (!string.IsNullOrEmpty(ToolViewOpen))
                        {
                            ToastNotifications.ShowWarningToast($"Only ONE Tools / Commissioning Tests view can be opened at a time.  Close the opened Tools view before opening a new one", keepOpen: true);
                            return;
                        }
                        if (!string.IsNullOrEmpty(CommissionViewOpen))
                        {
                            ToastNotifications.ShowWarningToast($"Only ONE Tools / Commissioning Tests view can be opened at a time.  Close the opened Commissioning Tests view before opening a new one", keepOpen: true);
                            return;
                        }
                        ToolViewOpen = _item.Header.ToString();
                    }
                    if ((string)((MenuItem)_item.Parent).Header == "Commissioning Tests")
                    {
                        if (!string.IsNullOrEmpty(CommissionViewOpen))
                        {
                            ToastNotifications.ShowWarningToast($"Only ONE Tools / Commissioning Tests view can be opened at a time.  Close the opened Commissioning Tests view before opening a new one", keepOpen: true);
                            return;
                        }
                        if (!string.IsNullOrEmpty(ToolViewOpen))
                        {
                            ToastNotifications.ShowWarningToast($"Only ONE Tools / Commissioning Tests view can be opened at a time.  Close the opened Tools view before opening a new one", keepOpen: true);
                            return;
                        }
                        CommissionViewOpen = _item.Header.ToString();
                    }
                    // Temperature Control Module is checked only against its own property.
                    if ((string)((MenuItem)_item.Parent).Header == "Temperature Control Module")
                    {
                        if (!string.IsNullOrEmpty(TCMViewOpen))
                        {
                            ToastNotifications.ShowWarningToast($"Only ONE Temperature Control Module view can be opened at a time.  Close the opened view before opening a new one", keepOpen: true);
                            return;
                        }
                        TCMViewOpen = _item.Header.ToString();
                    }

                    // Reached without any check for menus under other headers, or after the
                    // matching check passed and its property was set to this entry's header.
                    _regionManager.RequestNavigate("TabRegion", _item.Tag.ToString());
                }
            }
        }

        /// <summary>
        /// Replaces the session's current image with one loaded from a chosen file. Cancelling the
        /// dialog changes nothing. A load failure is shown as an error toast and leaves the
        /// previous image in place.
        /// </summary>
        private void OpenImage()
        {
            SessionInsData currentInstrument = _centralController.GetActiveInstrument();

            if (currentInstrument == null)
            {
                ToastNotifications.ShowWarningToast("No connected system.", keepOpen: true);
                return;
            }

            OpenFileDialog openBrowserDialog = new OpenFileDialog();
            openBrowserDialog.FileName = "";
            openBrowserDialog.DefaultExt = ".png";
            openBrowserDialog.Filter = "PNG Files (*.png)|*.png|JPEG Files (*.jpg)|*.jpg|JPEG2000 Files (*.jp2)|*.jp2|All Files (*.*)|*.*";
            if (openBrowserDialog.ShowDialog() == true)
            {
                try
                {
                    currentInstrument.CurrentLxImage = new LxImage(openBrowserDialog.FileName);
                }
                catch (Exception e)
                {
                    ToastNotifications.ShowErrorToast($"Open image error: {e.Message}.");
                    return;
                }
            }
        }
        
        private void OpenCorrectionImage()
        {
            SessionInsData currentInstrument = _centralController.GetActiveInstrument();

            if (currentInstrument == null)
            {
                ToastNotifications.ShowWarningToast("No connected system.", keepOpen: true);
                return;
            }

            OpenFileDialog openBrowserDialog = new OpenFileDialog();
            openBrowserDialog.FileName = "";
            openBrowserDialog.DefaultExt = ".dat";
            openBrowserDialog.Filter = "DAT (*.dat)|*.dat";
            if (openBrowserDialog.ShowDialog() == true)
            {
                try
                {
                    // Width and height come from the session's camera configuration. A null result
                    // is turned into an exception so that it reaches the same error toast as a
                    // read failure.
                    var lxImage = LxImage.CreateImageFromCorrectionData(openBrowserDialog.FileName, currentInstrument.InstrumentConfiguration.Camera.GetImageWidth(), currentInstrument.InstrumentConfiguration.Camera.GetImageHeight());
                    if (lxImage == null)
                    {
                        throw new Exception($"Error in converting correction data {openBrowserDialog.FileName} to LxImage.");
                    }
                    else
                    {
                        currentInstrument.CurrentLxImage = lxImage;
                    }
                }
                catch (Exception e)
                {
                    ToastNotifications.ShowErrorToast($"Open correction image error: {e.Message}.");
                    return;
                }
            }
        }

        /// <summary>
        /// Writes the session's current image to a PNG file. It stops with a warning when there is
        /// no session or no image, and a false return from SaveImageData produces the error toast.
        /// </summary>
        private void SaveImageAs()
        {
            SessionInsData currentInstrument = _centralController.GetActiveInstrument();

            if (currentInstrument == null)
            {
                ToastNotifications.ShowWarningToast("No connected system.", keepOpen: true);
                return;
            }

            if (currentInstrument.CurrentLxImage == null)
            {
                ToastNotifications.ShowWarningToast("No image to save.", keepOpen: true);
                return;
            }

            // Configure save file dialog box
            SaveFileDialog saveBrowserDialog = new SaveFileDialog();
            saveBrowserDialog.FileName = "";
            saveBrowserDialog.DefaultExt = ".png";
            saveBrowserDialog.Filter = "PNG (*.png)|*.png";
            if (saveBrowserDialog.ShowDialog() == true)
            {
                if (currentInstrument.CurrentLxImage.SaveImageData(saveBrowserDialog.FileName) == false)
                {
                    ToastNotifications.ShowErrorToast("Can't save the currently displayed image.");
                    return;
                }
            }
        }

        /// <summary>
        /// Gathers SolmetoCal result files under the chosen parent folder and writes them into one
        /// tab-delimited file. bAppended reports whether the export added to an existing file
        /// instead of creating a new one.
        /// </summary>
        private void ExportTestResult()
        {
            try
            {
                VistaFolderBrowserDialog folderBrowser = new VistaFolderBrowserDialog
                {
                    Description = "Select the Parent Folder of Instrument Test Results",
                    UseDescriptionForTitle = true
                };

                if (folderBrowser.ShowDialog() == true)
                {
                    var resultFiles = SolmetoCalResults.FindSolmetoCalResultFileNames(folderBrowser.SelectedPath);
                    // A null result and an empty list both count as nothing found, and the save
                    // dialog is then not shown.
                    if (resultFiles == null || resultFiles.Count < 1)
                    {
                        ToastNotifications.ShowInfoToast("No SolmetoCal test results found.");
                        return;
                    }

                    VistaSaveFileDialog saveBrowserDialog = new VistaSaveFileDialog();
                    saveBrowserDialog.Title = "Define the Export Filename";
                    saveBrowserDialog.DefaultExt = ".txt";
                    saveBrowserDialog.Filter = "Tab Delimited (*.txt)|*.txt";
                    if (saveBrowserDialog.ShowDialog() == true)
                    {
                        bool bAppended = false;

                        // A false return shows the generic export error. Exceptions from either
                        // dialog or from the export itself go to the catch below.
                        if (SolmetoCalResults.ExportSolmetoCalResults(resultFiles,saveBrowserDialog.FileName,out bAppended) == true)
                        {
                            if (bAppended == true)
                            {
                                ToastNotifications.ShowInfoToast("Solmeto Test Results are appended to " + saveBrowserDialog.FileName + ".");
                            }
                            else
                            {
                                ToastNotifications.ShowInfoToast("Solmeto Test Results are exported to " + saveBrowserDialog.FileName + ".");
                            }
                        }
                        else
                        {
                            ToastNotifications.ShowErrorToast("Export error.");
                            return;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ToastNotifications.ShowErrorToast("Export Test Result Error: " + e.Message);
            }
        }

        /// <summary>
        /// Checks that the chosen JSON file reads as a SystemConfig before asking for an output
        /// file, so an unrelated file fails early. A null parse result is thrown and then shown by
        /// the catch as "Export SystemConfig Error: " followed by the message.
        /// </summary>
        private void ExportSystemConfig()
        {
            try
            {
                VistaOpenFileDialog openBrowserDialog = new VistaOpenFileDialog();
                openBrowserDialog.Title = "Select a SystemConfig File";
                openBrowserDialog.DefaultExt = "SystemConfig.json";
                openBrowserDialog.Filter = "JSON (*.json)|*.json";
                if (openBrowserDialog.ShowDialog() == true)
                {
                    string fileName = openBrowserDialog.FileName;
                    SystemConfig systemConfig = Serialization.FromJsonFile<SystemConfig>(fileName);
                    if (systemConfig == null)
                    {
                        throw new Exception("The selected file is not a SystemConfig file.");
                    }

                    VistaSaveFileDialog saveBrowserDialog = new VistaSaveFileDialog();
                    saveBrowserDialog.Title = "Define the Export Filename";
                    saveBrowserDialog.DefaultExt = ".txt";
                    saveBrowserDialog.Filter = "Tab Delimited (*.txt)|*.txt";
                    if (saveBrowserDialog.ShowDialog() == true)
                    {
                        bool bAppended = false;
                        // bAppended tells whether Export added to an existing file or created a
                        // new one; it changes only the wording of the success toast.
                        if (systemConfig.Export(saveBrowserDialog.FileName, out bAppended) == true)
                        {
                            if (bAppended == true)
                            {
                                ToastNotifications.ShowInfoToast("The results of the selected SystemConfig is appended to "+ saveBrowserDialog.FileName + ".");
                            }
                            else
                            {
                                ToastNotifications.ShowInfoToast("The selected SystemConfig is exported to " + saveBrowserDialog.FileName + ".");
                            }
                        }
                        else
                        {
                            ToastNotifications.ShowErrorToast("Export error.");
                            return;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ToastNotifications.ShowErrorToast("Export SystemConfig Error: " + e.Message);
            }
        }
        /// <summary>
        /// Loads a run file and writes it to a tab-delimited file. Unlike the other exports, this
        /// one uses Windows Forms dialogs, and the export itself runs on a thread-pool task so the
        /// UI stays responsive during long exports.
        /// </summary>
        private void ExportRunExp()
        {
            try
            {
                System.Windows.Forms.OpenFileDialog openBrowserDialog = new System.Windows.Forms.OpenFileDialog();
                openBrowserDialog.Title = "Select a Run File";
                openBrowserDialog.DefaultExt = "Run.Exp";
                openBrowserDialog.Filter = "Exp (*.exp)|*.exp";
                if (openBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    string fileName = openBrowserDialog.FileName;

                    var diskProvider = new BranoTro.Experiment.ExperimentDiskProvider();
                    BranoTro.Experiment.ExperimentData ed = diskProvider.LoadExperiment(fileName);                   

                    if (ed == null)
                    {
                        throw new Exception("The selected file is not a Run file.");
                    }

                    System.Windows.Forms.SaveFileDialog saveBrowserDialog = new System.Windows.Forms.SaveFileDialog();
                    saveBrowserDialog.Title = "Define the Export Filename";
                    saveBrowserDialog.DefaultExt = ".txt";
                    saveBrowserDialog.Filter = "Tab Delimited (*.txt)|*.txt";
                    if (saveBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        // Shown before the task starts and left open; the task posts a second
                        // toast when it finishes.
                        ToastNotifications.ShowInfoToast("Exporting Run: "+ed.ExperimentName+".  It may take a few minutes if it contains stain images.", keepOpen: true);

                        // Only the dialogs and the load run under the outer try. The outcome of
                        // the export is reported from inside this lambda.
                        Task.Run(() =>
                        {
                            if (ed.ExportToFlatFile(saveBrowserDialog.FileName) == true)
                            {
                                ToastNotifications.ShowInfoToast("The selected Run File is exported to " + saveBrowserDialog.FileName + ".", keepOpen: false);
                            }
                            else
                            {
                                ToastNotifications.ShowErrorToast("Export error.");
                                return;
                            }
                        });
                    }
                }
            }
            catch (Exception e)
            {
                ToastNotifications.ShowErrorToast("Export Run File Error: " + e.Message);
            }
        }

        /// <summary>
        /// Sends a SystemHome command to the active session's IP address and requires a connected
        /// session. Nothing here waits for completion; OnHomeSystemReturn shows the outcome when a
        /// HomeSystemReturnEvent arrives.
        /// </summary>
        private void HomeInstrument()
        {
            SessionInsData currentInstrument = _centralController.GetActiveInstrument();

            if (currentInstrument == null || currentInstrument.IsConnected == false)
            {
                ToastNotifications.ShowWarningToast("No connected system.", keepOpen: true);
                return;
            }

            // Issue a system home request
            CommandMessage msg = new CommandMessage(BranoTro.MessagingInterfaces.CommandType.SystemHome);
            msg.TargetIPAddress = currentInstrument.IPAddress;
            _centralController.SendToInstrument(msg);
        }

        /// <summary>
        /// BeginInvoke queues the toast on the UI dispatcher at Render priority. The toast
        /// therefore runs on the UI thread whichever thread published the event, and the publisher
        /// does not wait for it.
        /// </summary>
        private void OnHomeSystemReturn(bool bOK)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    if (!bOK)
                    {
                        ToastNotifications.ShowErrorToast("Home System: Homing Failed!");
                    }
                    else
                    {
                        ToastNotifications.ShowInfoToast("Home System: Homing Successful", keepOpen: true);
                    }
                }), DispatcherPriority.Render);
        }

        /// <summary>
        /// Handles SolmetoCalResultsErrorEvent. It logs the message and, on the UI thread, shows a
        /// modal error dialog with the message appended after the support notice.
        /// </summary>
        private void OnResultsError(string error_msg)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    LCLog.Error("Failed to Add result to repository " + error_msg);
                    _dialogService.ShowOkDialog(
                        $"Unable to access SolmetoCal repository - Please contact support for assistance.\n\n" + error_msg,
                        "Retrieving/Storing SolmetoCal Results Error",
                        MessageBoxImage.Error);
                }), DispatcherPriority.Render);
        }

        /// <summary>
        /// Starts a log download from the connected instrument into a folder the user picks.
        /// RequestFileDownload acts as a per-session busy flag: while it is true, a second request
        /// only shows an info toast. The chosen folder is stored in Settings.LogFolder and saved,
        /// so the next dialog opens there.
        /// </summary>
        private void DownloadLogFiles()
        {
            SessionInsData currentInstrument = _centralController.GetActiveInstrument();

            if (currentInstrument == null || currentInstrument.IsConnected == false)
            {
                ToastNotifications.ShowWarningToast("Download Log Files: No connected system.", keepOpen: true);
                return;
            }

            if (currentInstrument.RequestFileDownload == true)
            {
                ToastNotifications.ShowInfoToast("File download in progress.", keepOpen: true);
                return;
            }

            VistaFolderBrowserDialog folderBrowser = new VistaFolderBrowserDialog();

            folderBrowser.SelectedPath = Settings.Default.LogFolder;
            folderBrowser.Description = "Select Output Folder";
            folderBrowser.UseDescriptionForTitle = true;

            if (folderBrowser.ShowDialog() == true)
            {
                Settings.Default.LogFolder = folderBrowser.SelectedPath;
                Settings.Default.Save();
                // The returned task is not awaited, so this method returns as soon as the
                // background work is queued; that work reports its own errors.
                SendDownloadLogsMessage(folderBrowser.SelectedPath, currentInstrument);
            }
        }

        /// <summary>
        /// Builds and sends a DownloadLogFiles command on a thread-pool task. The destination is a
        /// subfolder named "Instrument Logs &lt;instrument name&gt; &lt;yyyyMMdd-HHmm&gt;", made
        /// path-safe by MakeStringPathSafe. Requests for the same instrument within the same minute
        /// therefore share one folder, which is created only when missing.
        /// </summary>
        private Task SendDownloadLogsMessage(string desitinationPath, SessionInsData sessionInsData)
        {
            return Task.Run(() =>
                    {
                        try
                        {
                            LCLog.Info("OnTransmitDownloadLogsCommand");

                            // Create a message
                            CommandMessage msg = new CommandMessage(BranoTro.MessagingInterfaces.CommandType.DownloadLogFiles);

                            var dateTimeString = $"Instrument Logs {sessionInsData.InstrumentProductInfo.InstrumentName} {System.DateTime.Now:yyyyMMdd-HHmm}";
                            var validDateTimeString = BranoTroEnvironment.MakeStringPathSafe(dateTimeString);
                            string detinationFolder = Path.Combine(desitinationPath, validDateTimeString);
                            if (Directory.Exists(detinationFolder) == false)
                            { 
                                Directory.CreateDirectory(detinationFolder);
                            }

                            // The destination folder is passed under the target path key, which
                            // the central's download-logs reply handler reads.
                            msg.CommandParams[BranoTro.MessagingInterfaces.ApiConstants.apiKeys[BranoTro.MessagingInterfaces.ParamsId.PARAM_DESTINATION_FOLDER]] = detinationFolder;
                            // The session also records the folder, so the destination can be read
                            // from the session as well as from the message.
                            sessionInsData.DownloadFolder = detinationFolder;
                            msg.TargetIPAddress = sessionInsData.IPAddress;
                            // send it to the target device
                            _centralController.SendToInstrument(msg);

                            // The catch below sets this flag back to false, so a failure anywhere
                            // in this lambda does not leave the session marked busy.
                            sessionInsData.RequestFileDownload = true;


                            // Falls back to a fixed module name when the product info or its
                            // instrument name is missing or empty.
                            var alertString = sessionInsData.InstrumentProductInfo?.InstrumentName;
                            if (string.IsNullOrEmpty(alertString)) alertString = "EOS Module";
                            ToastNotifications.ShowInfoToast(String.Format(BranoTro.Common.Strings.Properties.BranoTroStrings.DownloadLogsStarted, alertString), true);
                        }
                        catch (Exception ex)
                        {
                            ToastNotifications.ShowErrorToast("Error in download logs: " + ex.Message);
                            sessionInsData.RequestFileDownload = false;
                        }
                });
        }

        /// <summary>
        /// Zips the history folder of each instrument picked in a selection dialog into the chosen
        /// output folder. The folder choice is saved into Settings.LogFolder, the same setting
        /// DownloadLogFiles uses. Any exception, including one from a single instrument's zip,
        /// stops the loop and shows an error toast; archives already written stay and the remaining
        /// instruments are skipped.
        /// </summary>
        private void DownloadDataFiles()
        {
            try
            {

                VistaFolderBrowserDialog folderBrowserDialog = new VistaFolderBrowserDialog
                {
                    SelectedPath = Settings.Default.LogFolder,
                    Description = "Select Output Folder",
                    UseDescriptionForTitle = true
                };

                bool? folderSelected = folderBrowserDialog.ShowDialog();

                if (folderSelected == true)
                {
                    Settings.Default.LogFolder = folderBrowserDialog.SelectedPath;
                    Settings.Default.Save();

                    // show instrument list
                    var dialogService = (IDialogService)UnityIoC.AppContainer.Resolve(typeof(IDialogService));
                    var instruments = new List<InstrumentDto>();
                    // The callback sets instruments only on OK, and the check below relies on it
                    // having run by the time ShowDialog returns. Cancelling leaves the empty list,
                    // so nothing is zipped and no toast appears; a null from GetValue is also
                    // stopped by that check.
                    dialogService.ShowDialog("ReportInstrumentSelectionView", r =>
                    {
                        if (r.Result == ButtonResult.OK)
                        {
                            instruments =
                                r.Parameters.GetValue<List<InstrumentDto>>("SelectedInstruments");
                        }
                    });

                    if (instruments != null && instruments.Count > 0)
                    {

                        foreach (var instrument in instruments)
                        {
                            var path = RunningConfigManager.GetApplicationHistoryLocation(instrument.SerialNumber);
                            // Example: serial SN1 gives
                            // "<InstrumentFolderPrefix>SN1_<yyyyMMdd-HHmmss>.zip". The seconds in
                            // the timestamp keep repeated downloads of the same instrument apart
                            // unless they fall within the same second.
                            var zipPath = Path.Combine(folderBrowserDialog.SelectedPath,
                                                    $"{Constants.InstrumentFolderPrefix}{instrument.SerialNumber}_{System.DateTime.Now:yyyyMMdd-HHmmss}.zip");
                            // includeBaseDirectory is true, so the archive holds the history
                            // folder itself as its top-level entry rather than only its contents.
                            // CreateFromDirectory throws if the zip file already exists.
                            ZipFile.CreateFromDirectory(path, zipPath,System.IO.Compression.CompressionLevel.Optimal,true);

                        }
                        // Shown once, after every selected instrument's archive has been written.
                        ToastNotifications.ShowInfoToast("Download complete!", keepOpen: false);
                    }
                }
            }
            
            catch (Exception ex)
            {
                LCLog.Error($"Error exporting", ex);
                ToastNotifications.ShowErrorToast($"Export FAILED: {ex.Message}");
            }
        }

        /// <summary>
        /// Imports SolmetoCal results from a JSON file into the results repository. success stays
        /// false when the dialog is cancelled, when the file holds an empty list, or when reading
        /// or storing throws, and each of those cases ends in the failure toast. The await keeps
        /// the UI thread free while AddOrUpdate runs.
        /// </summary>
        private async void UploadDataFiles()
        {
            bool success = false;
            using (System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog())
            {
                openFileDialog.InitialDirectory = Settings.Default.ImportExportFolder;

                if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // Remembers the folder of the chosen file, not the file itself, so the next
                    // import dialog opens in that folder.
                    Settings.Default.ImportExportFolder = Path.GetDirectoryName(openFileDialog.FileName);
                    Settings.Default.Save();

                    // open file
                    try
                    {
                        // The file must deserialize as a list of ISolmetoCalResult. A null result
                        // throws at Count and is logged like any other failure.
                        var solmetoCalResults = Serialization.FromJsonFile<List<ISolmetoCalResult>>(openFileDialog.FileName);
                        if (solmetoCalResults.Count > 0)
                        {
                            var lexicalResults = (ISolmetoCalResults)UnityIoC.AppContainer.Resolve(typeof(ISolmetoCalResults));
                            // Repository errors may also be reported through
                            // SolmetoCalResultsErrorEvent, handled in OnResultsError.
                            await lexicalResults.AddOrUpdate(solmetoCalResults);
                            success = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        LCLog.Error($"SolmetoCal Import failed", ex);
                    }
                }
            }

            if (success)
            {
                ToastNotifications.ShowInfoToast("Import complete!", keepOpen: true);
            }
            else
            {
                ToastNotifications.ShowErrorToast("Import FAILED!");
            }
            
        }
    }
}
