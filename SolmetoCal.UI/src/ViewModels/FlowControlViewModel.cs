/*
 * Binds a flow panel to the session data of whichever instrument is selected. The constructor
 * resolves the central controller and looks up the session matching the controller's active
 * instrument id. After that, selection-change events replace the session, until Destroy removes
 * the subscription.
 */
using BranoTro.CntControl;
using BranoTro.DataModel;
using BranoTro.MessagingInterfaces;
using Prism.Commands;
using Prism.Regions;
using System.Collections.Generic;
using System.Linq;
using Unity;
using System.Runtime.InteropServices;
using System.Windows;

using BrineTo.DataModel;
using BranoTro.DataModel.Event;
using System.Timers;
using System;
using Timer = System.Timers.Timer;
using System.Diagnostics.Tracing;
using static BranoTro.MessagingInterfaces.ApiConstants;
using Prism.Events;
using Microsoft.Win32;
using BranoTro.Common.UI;
using System.Collections.Concurrent;
using System.Threading;
using Dict = System.Collections.Generic.Dictionary<string, string>;
using System.Windows.Threading;
using System.Diagnostics;
using BranoTro.Common;
using log4net;
using SolmetoCal.UI.ViewModels;
using System.Diagnostics.Eventing.Reader;

namespace SolmetoCal.UI.ViewModels
{
    /// <summary>
    /// Holds the flow-control panel for the selected instrument and exposes Next and Stop commands.
    /// </summary>
    public class FlowControlViewModel : BaseViewModel
    {
        private readonly IRegionManager _regionManager;
        private CentralControl _centralController;
        private SessionInsData _sessionInsData;

        public DelegateCommand NextCommand { get; set; }
        public DelegateCommand StopCommand { get; set; }
        /// <summary>
        /// Resolved from the container on each read, so every lookup goes through whatever instance
        /// the container returns at that moment.
        /// </summary>
        public CentralSystemData SystemData
        {
            get
            {
                return UnityIoC.AppContainer.Resolve<CentralSystemData>();
            }
        }
        /// <summary>
        /// SetProperty raises change notification only when a different reference is assigned, so
        /// bound views refresh when another instrument's session is picked.
        /// </summary>
        public SessionInsData SessionInsData
        {
            get { return _sessionInsData; }
            set
            {
                SetProperty(ref _sessionInsData, value);
            }
        }
        private ILog LCLog = LogManager.GetLogger("UI");

        public FlowControlViewModel(IRegionManager regionManager) : base(regionManager)
        {
            Title = "Flow";

            _regionManager = regionManager;
            _centralController = UnityIoC.AppContainer.Resolve<CentralControl>();

            // Stays active until Destroy, so a live instance keeps replacing SessionInsData on
            // every selection change.
            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Subscribe(OnSelectedInstrumentChanged);
            LCLog.Debug("FlowControlViewModel created");

            NextCommand = new DelegateCommand(OnNextCommand);
            StopCommand = new DelegateCommand(OnStopCommand);

            // The stage text is cleared only when an active instrument is found at construction.
            SessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID == _centralController.ActiveInstrumentID);
            // FirstOrDefault yields null when no session has the active id, for example when no
            // instrument is active yet; the guard skips the reset then.
            if (SessionInsData != null)
            {
                SessionInsData.StageText = "";
            }

        }

        public override void Destroy()
        {
            base.Destroy();

            // Mirrors the subscription made in the constructor; without it the handler would still
            // run on later selection changes.
            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Unsubscribe(OnSelectedInstrumentChanged);

        }

        private void OnNextCommand()
        {

        }


        private void OnStopCommand()
        {
        }

        /// <summary>
        /// Looks up by the id carried in the event, so the panel follows whichever instrument was
        /// selected; the result is null if none matches.
        /// </summary>
        protected void OnSelectedInstrumentChanged(Guid instrumentID)
        {
            // Unlike the constructor, this path leaves the newly selected session's StageText
            // unchanged.
            SessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID == instrumentID);

        }

    }     
}
