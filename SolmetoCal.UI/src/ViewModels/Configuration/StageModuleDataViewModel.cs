/*
 * Presents the XYZ stage settings of the active instrument to a configuration view as a list of
 * three axis view models. The stage data is found by matching the central controller's active
 * instrument ID against the system's instrument list. That lookup runs at construction and again
 * whenever the selected instrument changes; a configuration-returned event instead replaces the
 * stage data directly from its payload. Each path that updates the stage data ends in
 * CreateAxisViewModels, which builds a new collection and announces it, so bindings move to the
 * new axes. Destroy removes both event handlers.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

using BranoTro.CntControl;
using BranoTro.Common;
using BranoTro.DataModel;
using BranoTro.DataModel.Event;
using System;
using log4net;
using Prism.Events;
using Prism.Regions;
using Unity;
using BrineTo.DataModel;

namespace SolmetoCal.UI.ViewModels.Configuration
{
    public class StageModuleDataViewModel : BaseViewModel, INotifyPropertyChanged
    {
        private CentralControl _centralController;
        private readonly IRegionManager _regionManager;
        private SessionInsData _sessionInsData;

        private XYZStageModuleData _stageConfiguration;

        public CentralSystemData SystemData
        {
            // Resolved from the container on every read rather than cached in a field.
            get => UnityIoC.AppContainer.Resolve<CentralSystemData>();
        }

        public SessionInsData SessionInsData
        {
            get => _sessionInsData;
            set => SetProperty(ref _sessionInsData, value);
        }

        public XYZStageModuleData StageConfiguration
        {
            get => _stageConfiguration;
            set => SetProperty(ref _stageConfiguration, value);
        }

        /// <summary>
        /// CreateAxisViewModels replaces this collection wholesale rather than clearing it. The
        /// auto-property setter raises nothing, so that method raises the notification by name.
        /// </summary>
        public ObservableCollection<StageModuleAxisDataViewModel> AxisDataModels { get; set; }

        ILog LCLog = LogManager.GetLogger("UI");

        public StageModuleDataViewModel(IRegionManager regionManager) : base(regionManager)
        {
            _regionManager = regionManager;

            LCLog.Debug("InstrumentConfigurationViewModel created");
            _centralController = UnityIoC.AppContainer.Resolve<CentralControl>();

            // Both handlers are removed again in Destroy.
            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Subscribe(OnSelectedInstrumentChanged);
            EventAggregator.GetEvent<InstrumentConfigurationReturnEvent>().Subscribe(OnInstrumentConfigurationChanged);

            SessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID == _centralController.ActiveInstrumentID);

            // Without a session or a configuration, StageConfiguration stays null and the axis
            // list is built empty.
            if (SessionInsData != null && SessionInsData.InstrumentConfiguration != null)
            {
                StageConfiguration = SessionInsData.InstrumentConfiguration.XYZStage;
            }

            CreateAxisViewModels();
        }


        public override void Destroy()
        {
            base.Destroy();

            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Unsubscribe(OnSelectedInstrumentChanged);
            EventAggregator.GetEvent<InstrumentConfigurationReturnEvent>().Unsubscribe(OnInstrumentConfigurationChanged);
        }

        protected void OnInstrumentConfigurationChanged(object obj)
        {
            // Payloads other than a SystemConfig are ignored, which leaves the current stage and
            // axes as they were.
            if (obj is SystemConfig)
            {
                var config = obj as SystemConfig;
                if (config != null)
                {
                    // Taken from the event payload, not from SessionInsData, so SessionInsData
                    // keeps its previous value here.
                    StageConfiguration = config.XYZStage;
                    CreateAxisViewModels();
                }
            }
        }

        protected void OnSelectedInstrumentChanged(Guid instrumentID)
        {
            // The instrumentID argument is not used; the lookup goes through the controller's
            // ActiveInstrumentID and yields null when no listed instrument has that ID.
            SessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID == _centralController.ActiveInstrumentID);

            // When the new instrument has no configuration StageConfiguration is cleared,
            // and its axes are rebuilt.
            if (SessionInsData != null && SessionInsData.InstrumentConfiguration != null)
            {
                StageConfiguration = SessionInsData.InstrumentConfiguration.XYZStage;
            }
            else
            {
                StageConfiguration = null;
            }

            CreateAxisViewModels();
        }

        private void CreateAxisViewModels()
        {
            // A fresh collection is created on each call, so wrappers for the previous stage are
            // discarded rather than updated.
            AxisDataModels = new ObservableCollection<StageModuleAxisDataViewModel>();

            if (StageConfiguration != null)
            {
                // Adding X, then Y, then Z fixes the row order in the bound list. Each wrapper
                // edits the stage's own axis object.
                AxisDataModels.Add(new StageModuleAxisDataViewModel(StageConfiguration.XAxis));
                AxisDataModels.Add(new StageModuleAxisDataViewModel(StageConfiguration.YAxis));
                AxisDataModels.Add(new StageModuleAxisDataViewModel(StageConfiguration.ZAxis));
            }

            RaisePropertyChanged("AxisDataModels");
        }
    }
}
