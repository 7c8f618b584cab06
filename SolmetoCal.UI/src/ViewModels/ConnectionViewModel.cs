/*
 * Backs the view for one instrument, chosen by the Guid passed to the constructor. It takes that
 * instrument's session data from CentralControl and copies its name, addresses, serial numbers and
 * states into bindable string properties. It refreshes them, along with the enabled state of the
 * three instrument buttons, whenever the session data raises PropertyChanged. Connect first checks
 * a named mutex, then sends a server-connect command with local time zone, time, date, client type
 * and client version, followed by two module-capability commands. Remove publishes the instrument
 * ID after a yes/no prompt, and update writes the edited name back and asks CentralControl to
 * store it.
 */
using BranoTro.CntControl;
using BranoTro.Common;
using BranoTro.Common.UI;
using BranoTro.DataModel;
using BranoTro.DataModel.Event;
using BranoTro.MessagingInterfaces;
using SolmetoCal.DataModel;
using SolmetoCal.UI.Extensions;
using SolmetoCal.UI.Helpers;
using SolmetoCal.UI.Views;
using BrineTo.DataModel;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Unity;

namespace SolmetoCal.UI.ViewModels
{
    public class ConnectionViewModel : BaseViewModel
    {
        private readonly IRegionManager _regionManager;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Both are set once in the constructor. _insData stays null when CentralControl has no
        /// session for the ID, which turns every instrument button off and leaves the display
        /// fields unset.
        /// </summary>
        private CentralControl _centralController;
        private SessionInsData _insData;

        public DelegateCommand ConnectInstrumentCommand { get; set; }
        public DelegateCommand RemoveInstrumentCommand { get; set; }
        public DelegateCommand UpdateInstrumentCommand { get; set; }
        public DelegateCommand LoadedCommand { get; set; }

        /// <summary>
        /// Resolved from the container on each read rather than held in a field.
        /// </summary>
        public CentralSystemData SystemData
        {
            get { return UnityIoC.AppContainer.Resolve<CentralSystemData>(); }
        }

        private log4net.ILog LCLog = log4net.LogManager.GetLogger("UI");

        /// <summary>
        /// There is no setter, so the ID passed at construction is the one instrument this view
        /// model serves.
        /// </summary>
        private Guid _instrumentID = Guid.Empty;
        public Guid InstrumentID
        {
            get { return _instrumentID; }
        }
        
        private string _instrumentName;
        public string InstrumentName
        {
            get { return _instrumentName; }
            set { SetProperty(ref _instrumentName, value); }
        }

        private string _insStatusText;
        public string InsStatusText
        {
            get { return _insStatusText; }
            set { SetProperty(ref _insStatusText, value); }
        }             


        private string _localIPAddress;
        public string LocalIPAddress
        {
            get { return _localIPAddress; }
            set { SetProperty(ref _localIPAddress, value); }
        }

        private string _instrumentIPAddress;
        public string InstrumentIPAddress
        {
            get { return _instrumentIPAddress; }
            set { SetProperty(ref _instrumentIPAddress, value); }
        }

        private string _instrumentStatus;
        public string InstrumentStatus
        {
            get { return _instrumentStatus; }
            set { SetProperty(ref _instrumentStatus, value); }
        }

        private string _instrumentSN;
        public string InstrumentSN
        {
            get { return _instrumentSN; }
            set { SetProperty(ref _instrumentSN, value); }
        }

        private string _coreSN;
        public string CoreSN
        {
            get { return _coreSN; }
            set { SetProperty(ref _coreSN, value); }
        }

        private string _instrumentConnection;
        public string InstrumentConnection
        {
            get { return _instrumentConnection; }
            set { SetProperty(ref _instrumentConnection, value); }
        }


        /// <summary>
        /// Shown until OnLoaded finishes its awaited check and replaces this text.
        /// </summary>
        private string _statusText = "Please Wait...";
        public string StatusText
        {
            get { return _statusText; }
            set { SetProperty(ref _statusText, value); }
        }

        public ConnectionViewModel(IRegionManager regionManager, IDialogService dialogService, Guid instrumentID) : base(regionManager)
        {
            _instrumentID = instrumentID;
            _regionManager = regionManager;
            _dialogService = dialogService;

            ConnectInstrumentCommand = new DelegateCommand(OnConnectInstrument, CanConnectInstrument);
            RemoveInstrumentCommand = new DelegateCommand(OnRemoveInstrument, CanRemoveInstrument);
            UpdateInstrumentCommand = new DelegateCommand(OnUpdateInstrument, CanUpdateInstrument);
            LoadedCommand = new DelegateCommand(OnLoaded);

            _centralController = UnityIoC.AppContainer.Resolve<CentralControl>(); ;

            // The local address is read from the connector wrapper once, at construction, and is
            // not refreshed afterwards.
            BranoTro.CtConnector.CntConnectorWrapper wrapper = UnityIoC.AppContainer.Resolve<BranoTro.CtConnector.CntConnectorWrapper>();
            LocalIPAddress = wrapper.IPAddress;

            _insData = _centralController.GetInstrumentSessionData(_instrumentID);
            // This subscription keeps the display live: any property change on the session data,
            // whatever its name, triggers a full refresh.
            if (_insData != null)
                _insData.PropertyChanged += InsData_PropertyChanged;

            // Fills the fields right away, because no PropertyChanged arrives until the session
            // data next changes.
            UpdateInstrumentData();

            LCLog.Debug("ConnectionViewModel created");
        }

        /// <summary>
        /// Runs when the view loads; the status line reads, for example, "Authentication On.
        /// Storage Location: " followed by the configured history location.
        /// </summary>
        private async void OnLoaded()
        {
            bool isAuthMode = await LdapHelper.IsAuthMode();
            StatusText = "Authentication " + (isAuthMode ? "On" : "Off") + ". Storage Location: " + SolmetoCal.DataModel.RunningConfigManager.GetApplicationHistoryLocation();
        }
        private void InsData_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateInstrumentData();
        }

        /// <summary>
        /// Copies every shown field from the session data. The ?. steps leave a field null instead
        /// of throwing when product info, configuration or its core entry is missing, and the two
        /// states are shown through ToString. Raising CanExecuteChanged on all three commands at
        /// the end lets bound buttons re-query the Can methods after each change of connection
        /// state.
        /// </summary>
        private void UpdateInstrumentData()
        {
            if (_insData == null)
                return;

            InstrumentName = _insData.InstrumentProductInfo?.InstrumentName;
            InstrumentIPAddress = _insData.IPAddress;
            InsStatusText = _insData.StatusText;
            InstrumentStatus = _insData.InstrumentState.ToString();
            InstrumentSN = _insData.InstrumentProductInfo?.InstrumentSN;
            CoreSN = _insData.InstrumentConfiguration?.MgCore?.InstalledSerialNumber;
            InstrumentConnection = _insData.InstrumentConnectionState.ToString();

            ConnectInstrumentCommand.RaiseCanExecuteChanged();
            UpdateInstrumentCommand.RaiseCanExecuteChanged();
            RemoveInstrumentCommand.RaiseCanExecuteChanged();
        }

        #region Buttons Status

        /// <summary>
        /// Connect is enabled while the pinging instrument is not yet connected (Disconnected,
        /// which is the same value as Disconnected); remove is enabled in every state except
        /// Disconnected, and rename only when Disconnected.
        /// </summary>
        private bool CanConnectInstrument()
        {
            if (_insData == null)
                return false;

            return (_insData.InstrumentConnectionState == ConnectionState.Disconnected);
        }

        private bool CanRemoveInstrument()
        {
            if (_insData == null)
                return false;

            return (_insData.InstrumentConnectionState != ConnectionState.Disconnected);
        }

        private bool CanUpdateInstrument()
        {
            if (_insData == null)
                return false;

            return (_insData.InstrumentConnectionState == ConnectionState.Disconnected);
        }
        #endregion

        /// <summary>
        /// Nothing is removed here: the instrument ID is published on RemoveInstrumentEvent only
        /// after the user answers Yes, and the removal is left to whatever handles that event.
        /// </summary>
        private void OnRemoveInstrument()
        {

			// The product info may be absent, in which case the name shows empty; this method has no
			// catch.
			if (_dialogService.ShowYesNoDialog($"Are you sure you want to remove instrument {_insData.InstrumentProductInfo?.InstrumentName}?", "Remove Instrument"))
			{
				// Remove the instrument
				EventAggregator.GetEvent<RemoveInstrumentEvent>().Publish(_insData.InstrumentID);
            }
        }

        /// <summary>
        /// Pushes the edited InstrumentName into the live session data, then has CentralControl
        /// store the user settings for this instrument. If product info is missing, the assignment
        /// throws and the catch only logs it, so the user sees no message and nothing is stored.
        /// </summary>
        private void OnUpdateInstrument()
        {
            try
            {
                LCLog.Debug($"OnUpdateInstrument");

                // update user settings
                _insData.InstrumentProductInfo.InstrumentName = InstrumentName;
                LCLog.Debug($"InstrumentName: {_insData.InstrumentProductInfo.InstrumentName}");

                _centralController.UpdateInstrumentUserSettings(_insData.InstrumentID);
            }
            catch(Exception ex)
            {
                LCLog.Error($"OnUpdateInstrument error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Sends three commands in order, all to the instrument's IP address: the server connect,
        /// capabilities for ModuleType.All, then capabilities for ModuleType.CC. Any exception from
        /// the mutex check or from a send is logged and shown in an error toast, and the remaining
        /// sends are skipped.
        /// </summary>
        private void OnConnectInstrument()
        {
            try
            {
                // server side create a named mutex, check if this mutex is created by in current user session, if not, meaning the EOS is already running, then we can't connect to instrument.
                // Use Global\{$GUID} means the mutex is created in the session 0, which means it is created by the service.
                // Since the mutex is created by the service, we can't use it to check if the EOS is running.
                // So we need to use a named mutex created by user session.
                Mutex servermutex;
                bool createdNew;
                // createdNew is true only when no mutex with this name existed yet. In that case
                // this process owns it and releases it straight away, so the check holds nothing
                // during the connection. When the name already exists, the connect is refused with
                // a warning toast.
                servermutex = new Mutex(true, "{B0B25019-2E31-4409-881D-39A9300D53BA}", out createdNew);            
                if(createdNew)
                {
                    // released the mutex
                    servermutex.ReleaseMutex();
                    servermutex.Dispose();
                    servermutex.Close();
                }
                else
                {
                    ToastNotifications.ShowWarningToast("Cannot connect instrument since EOS Manager is already running.", true);
                    return;
                }

                LCLog.Debug($"OnConnectInstrument");

                CommandMessage connectCmd = new CommandMessage(CommandType.ServerConnectMessage);
                // StandardName gives the standard-time name of the local zone, even while daylight
                // saving is in effect.
                connectCmd.CommandParams[ApiConstants.apiKeys[ParamsId.TimeZone]] = TimeZone.CurrentTimeZone.StandardName;
                // Time and date come from two separate reads of DateTime.Now. The time uses a
                // 24-hour clock with hundredths, for example 14:05:09.37, and the date is month,
                // day and four-digit year joined by dashes.
                connectCmd.CommandParams[ApiConstants.apiKeys[ParamsId.Time]] = DateTime.Now.ToString("HH:mm:ss.ff");
                connectCmd.CommandParams[ApiConstants.apiKeys[ParamsId.Date]] = DateTime.Now.ToString("MM-dd-yyyy");

                connectCmd.TargetIPAddress = _insData.IPAddress;
                // 2019/11/6 add client type support
                connectCmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ClientType], BranoTro.Common.OS.BranoTroEnvironment.ApplicationType.ToString());        
                // 2021/4/21 add client version support
                connectCmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ClientVersion], (System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetExecutingAssembly()).GetName().Version.ToString());
                
                // The client version added above is the entry assembly's four-part version. When
                // GetEntryAssembly returns null, as it can when the process was not started from a
                // managed executable, the version falls back to this assembly's.
                _centralController.SendToInstrument(connectCmd);



                //all module capabilities
                ModuleType moduleType = ModuleType.All;
                bool status = true;

                // A fresh command object is used, so no connect parameters carry over. The module
                // type travels as the decimal text of its uint value, and the callback flag
                // travels as "True".
                connectCmd = new CommandMessage(CommandType.SetModuleCapabilities);
                connectCmd.TargetIPAddress = _insData.IPAddress;
                connectCmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ModuleType], ((uint)moduleType).ToString());
                connectCmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.WCFCallbackStatus], status.ToString());

                _centralController.SendToInstrument(connectCmd);

                // Follows the ModuleType.All capability command with one for ModuleType.CC alone.
                TestSetGetWCFCallbackStatus();
            }
            catch( Exception ex)
            {
                LCLog.Error($"OnConnectInstrument error: {ex.Message}", ex);
                ToastNotifications.ShowErrorToast($"Instrument connection error: {ex.Message}.");
            }
        }

        /// <summary>
        /// Builds the same SetModuleCapabilities command as OnConnectInstrument, but for
        /// ModuleType.CC with the callback flag on. It relies on _insData being set and lets
        /// exceptions reach the caller's catch.
        /// </summary>
        private void TestSetGetWCFCallbackStatus()
        {
            //cc capabilities
            ModuleType moduleType = ModuleType.CC;
            bool status = true;          

            CommandMessage connectCmd = new CommandMessage(CommandType.SetModuleCapabilities);
            connectCmd.TargetIPAddress = _insData.IPAddress;
            connectCmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ModuleType], ((uint)moduleType).ToString());
            connectCmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.WCFCallbackStatus], status.ToString());

            _centralController.SendToInstrument(connectCmd);
        }

    }
}
