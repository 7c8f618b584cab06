/*
 * Shows the configuration of the controller's active instrument and sends read or write
 * configuration commands to it. The shown session is re-read from the controller whenever the
 * selected instrument changes, and IsConnected is recomputed then and whenever a
 * configuration-return event arrives. Both commands observe IsConnected, so they are enabled only
 * while the shown session holds a configuration object.
 */
using SolmetoCal.UI.Views;
using BranoTro.CntControl;
using BranoTro.Common;
using BranoTro.DataModel;
using BranoTro.DataModel.Event;
using BranoTro.MessagingInterfaces;
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.ComponentModel;
using System.Linq;
using Unity;
using Ookii.Dialogs.Wpf;
using System.Windows;
using Prism.Events;
using BrineTo.DataModel;
using log4net;
using SolmetoCal.Hardware;

namespace SolmetoCal.UI.ViewModels
{
    public class InstrumentConfigurationViewModel : BaseViewModel, INotifyPropertyChanged
    {
        private readonly IRegionManager _regionManager;
        private BranoTro.CntControl.CentralControl _centralController;
        private SessionInsData _sessionInsData;
        private bool _isConnected;
        private ILog LCLog = LogManager.GetLogger("UI");

        public CentralSystemData SystemData
        {
            // Resolved from the container on every read instead of being cached.
            get { return UnityIoC.AppContainer.Resolve<CentralSystemData>(); }
        }

        //TX Commands
        public DelegateCommand TransmitReadConfigurationCommand { get; set; }
        public DelegateCommand TransmitWriteConfigurationCommand { get; set; }

        public SessionInsData SessionInsData
        {
            get { return _sessionInsData; }
            set { SetProperty(ref _sessionInsData, value); }
        }

        /// <summary>
        /// Set from whether the current session has a non-null InstrumentConfiguration, not from a
        /// connection status; both commands take their enabled state from it.
        /// </summary>
        public bool IsConnected
        {
            get { return _isConnected; }
            set { SetProperty(ref _isConnected, value); }
        }

        public InstrumentConfigurationViewModel(IRegionManager regionManager)
            : base(regionManager)
        {
            Title = "Configuration";
            _regionManager = regionManager;
            LCLog.Debug($"InstrumentConfigurationViewModel created");

            _centralController = UnityIoC.AppContainer.Resolve<CentralControl>();

            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Subscribe(OnSelectedInstrumentChanged);
            EventAggregator.GetEvent<InstrumentConfigurationReturnEvent>().Subscribe(OnInstrumentConfigurationChanged);

            // Chosen by the controller's ActiveInstrumentID; if nothing matches, SessionInsData is
            // null and IsConnected false, which disables both commands.
            SessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID == _centralController.ActiveInstrumentID);
            IsConnected = SessionInsData?.InstrumentConfiguration != null ? true : false;

            TransmitReadConfigurationCommand = new DelegateCommand(OnTransmitReadConfiguration).ObservesCanExecute(() => IsConnected);
            TransmitWriteConfigurationCommand = new DelegateCommand(OnTransmitWriteConfiguration).ObservesCanExecute(() => IsConnected);
        }

        public override void Destroy()
        {
            base.Destroy();
            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Unsubscribe(OnSelectedInstrumentChanged);
            EventAggregator.GetEvent<InstrumentConfigurationReturnEvent>().Unsubscribe(OnInstrumentConfigurationChanged);
        }

        protected void OnSelectedInstrumentChanged(Guid instrumentID)
        {
            // The event's instrumentID argument is not used; the session comes from
            // ActiveInstrumentID, so this relies on the controller having been updated before the
            // event is handled.
            SessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID == _centralController.ActiveInstrumentID);
            IsConnected = SessionInsData?.InstrumentConfiguration != null ? true : false;
        }

        protected void OnInstrumentConfigurationChanged(object obj)
        {
            // Re-checks the session already held; the event payload is ignored and the session is
            // not looked up again.
            IsConnected = SessionInsData?.InstrumentConfiguration != null ? true : false;
        }
        
        private void OnTransmitWriteConfiguration()
        {
            try
            {
                LCLog.Debug($"OnTransmitWriteConfiguration");
                var writeConfig = new CommandMessage(CommandType.SET_SYSTEM_CONFIGURATION);
                // Sends the locally held configuration as JSON; the overwrite flag goes as the
                // string "True", paired with a fixed reason string.
                writeConfig.CommandParams.Add(ApiConstants.apiKeys[ParamsId.SYSTEM_CONFIGURATION], _sessionInsData.InstrumentConfiguration.ToJson());
                writeConfig.CommandParams.Add(ApiConstants.apiKeys[ParamsId.OVERWRITE_PERSISTENT_SW_VALUES], true.ToString());
                writeConfig.CommandParams.Add(ApiConstants.apiKeys[ParamsId.OVERWRITE_PERSISTENT_SW_REASON], "Overwrite_From_SolmetoCal");
                writeConfig.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(writeConfig);
            }
            catch (Exception ex)
            {
                // Any exception, including one from a null session or configuration, is logged
                // here and not rethrown, so nothing reaches the caller.
                LCLog.Error($"OnTransmitWriteConfiguration error: {ex.Message}", ex);
            }

        }

        private void OnTransmitReadConfiguration()
        {
            try
            {
                LCLog.Debug($"OnTransmitReadConfiguration");
                var readConfig = new CommandMessage(CommandType.GET_SYSTEM_CONFIGURATION);
                // The read request carries no parameters beyond its command type and the target
                // address.
                readConfig.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(readConfig);
            }
            catch (Exception ex)
            {
                LCLog.Error($"OnTransmitReadConfiguration error: {ex.Message}", ex);
            }
        }

    }
}
