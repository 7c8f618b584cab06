/*
 * Shows the current step's title and instruction for one instrument's active run. It starts with
 * ready and idle text and subscribes to the protocol-changed event in its constructor. For each
 * event about the instrument held in InsData, it copies the active protocol operation's name and
 * description into StepTitle and StepInstruction. Assigning InsData while that instrument's
 * experiment protocol is running triggers the same refresh. Navigation passes in the active
 * experiment view model and clears it on leaving.
 */
using System;
using Prism.Regions;
using Prism.Services.Dialogs;
using BranoTro.DataModel;
using BranoTro.Common;
using Prism.Common;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.Experiment.UI.ViewModels;
using BranoTro.Common.Strings.Properties;


namespace BranoTro.UI.ViewModels.Runs.Run
{
	public class PipetteInstructionViewModel : BaseViewModel
	{
		private SessionInsData _insData;
		private OperationInterfaceVM _activeOperationVM;
		private ExperimentActiveRunVM _runExperimentVM;
		private string _stepTitle;
		private string _stepInstruction;
		

		public PipetteInstructionViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager, dialogService)
		{
			LCLog.Debug("PipetteInstructionViewModel created");
			Title = string.Empty;
			StepTitle = BranoTroStrings.ReadyLabel;
			StepInstruction = BranoTroStrings.InstrumentIdleInstruction;

            StartedByLabel = BranoTroStrings.StartedByLabel;
            ProtocolLabel = BranoTroStrings.ProtocolLabel;
            ImageModeLabel = BranoTroStrings.ImageModeLabel;
            CartridgeLabel = BranoTroStrings.CartridgeLabel;
            AgentConcentrationLabel = BranoTroStrings.AgentConcentrationLabel;
            TemperatureLabel = BranoTroStrings.TemperatureLabel;
            ExperimentNotesLabel = BranoTroStrings.ExperimentNotesLabel;

            // The subscription lasts as long as this instance, and OnProtocolChanged drops events
            // about other instruments.
            EventAggregator.GetEvent<Common.Event.ProtocolChangedReturnEvent>().Subscribe(OnProtocolChanged);
		}

		public override void OnNavigatedFrom(NavigationContext navigationContext)
		{
			// Dropping the run view model on leaving makes HasActiveExperiment false until the
			// next navigation supplies one.
			ActiveExperimentVM = null;
			base.OnNavigatedFrom(navigationContext);
		}

		public override void OnNavigatedTo(NavigationContext navigationContext)
		{
			ActiveExperimentVM = (ExperimentActiveRunVM)navigationContext.Parameters["ActiveExperimentVM"];

			base.OnNavigatedTo(navigationContext);
		}
		public override bool IsNavigationTarget(NavigationContext navigationContext)
		{
			SessionInsData insData = (SessionInsData)navigationContext.Parameters["ActiveInstrument"];
			// Prism reuses this instance only when both sides have instrument data with the same
			// ID. Otherwise it creates a new view model.
			return insData != null && _insData != null && insData.InstrumentID == _insData.InstrumentID;
		}

        public string StartedByLabel { get; }
        public string ProtocolLabel { get; }
        public string ImageModeLabel { get; }
        public string CartridgeLabel { get; }
        public string AgentConcentrationLabel { get; }
        public string TemperatureLabel { get; }
        public string ExperimentNotesLabel { get; }

        public SessionInsData InsData
		{
			get
			{
				return _insData;
			}
			set
			{
				// The value must be non-null because its ActiveExperiment is read right away.
				_insData = value;
				//in case the protocol state changes, which can occur on cooling timeouts
				if(value.ActiveExperiment != null && value.ActiveExperiment.Protocol?.State == ProtocolState.RUNNING)
				{
					UpdateProtocolState();
				}
				OnPropertyChanged("InsData");
			}
		}

		public OperationInterfaceVM ActiveOperationVM
		{
			get
			{
				return _activeOperationVM;
			}
			set
			{
				_activeOperationVM = value;
				OnPropertyChanged("ActiveOperationVM");
			}
		}
		public bool HasActiveExperiment { get { return ActiveExperimentVM != null; } }
		public ExperimentActiveRunVM ActiveExperimentVM
		{
			get
			{
				return _runExperimentVM;
			}
			set
			{
				_runExperimentVM = value;
				OnPropertyChanged("ActiveExperimentVM");
				OnPropertyChanged("HasActiveExperiment");
			}
		}
		public string StepTitle
		{
			get
			{
				return _stepTitle;
			}
			set
			{
				_stepTitle = value;
				OnPropertyChanged("StepTitle");
			}
		}

		public string StepInstruction
		{
			get
			{
				return _stepInstruction;
			}
			set
			{
				_stepInstruction = value;
				OnPropertyChanged("StepInstruction");
			}
		}

		protected void OnProtocolChanged(Guid instrumentGuid)
		{
			// Also ignores events that arrive before InsData has been assigned.
			if (InsData == null || instrumentGuid != _insData.InstrumentID) { return; }
			UpdateProtocolState();
		}
		private void UpdateProtocolState()
		{
			// Without an active experiment the step text is left as it was.
			if (InsData.ActiveExperiment == null) { return; } // Can occur when the run is not an Experiment and is shutting down

			ProtocolOperation runOp = InsData.ActiveProtocolOperation;
			// An operation with NoOperationInterfaceID leaves the previous title and instruction
			// showing.
			if (runOp?.InterfaceID == ProtocolOperation.NoOperationInterfaceID) { return; } //This probably means we are shutting down. 

			// A null operation likewise keeps the current text.
			if (runOp != null)
			{
				StepTitle = runOp?.Name;
				StepInstruction = runOp?.Description;
			}
		}
	}
}
