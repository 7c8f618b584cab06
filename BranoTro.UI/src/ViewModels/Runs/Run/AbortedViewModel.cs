/*
 * Drives the page shown when an experiment or one of its protocol operations has been aborted, and
 * exposes a title, an instruction, a warning message and an exclamation flag for binding. The
 * constructor fills in generic abort text. Navigation then assigns the active experiment, whose
 * type picks the run or protocol instruction. Finally UpdateProtocolState may replace the title
 * and instruction with the current operation's own name and description. Each text property raises
 * its own change notification so the bound view refreshes.
 */
using Prism.Regions;
using Prism.Services.Dialogs;
using System.Resources;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.DataModel;
using BranoTro.Common;
using BranoTro.Experiment;
using BrineTo.DataModel;
using BranoTro.Common.Strings.Properties;
using BranoTro.Experiment.UI.ViewModels;
using BranoTro.UI.ViewModels;

namespace BranoTro.UI.ViewModels.Runs.Run
{
    public class AbortedViewModel : BaseViewModel
    {
        private SessionInsData _insData;
        private string _stepTitle;
        private bool _showExclamation;
        private string _abortProtocolMessage;
        private string _stepInstruction;
        private ExperimentActiveRunVM _runExperimentVM;

        /// <summary>
        /// These defaults cover the case where navigation supplies neither an experiment nor an
        /// operation; the instruction set here is later replaced by ActiveExperimentVM or
        /// UpdateProtocolState.
        /// </summary>
        public AbortedViewModel( IRegionManager regionManager, IDialogService dialogService ) : base( regionManager, dialogService)
        {
            LCLog.Debug( "AbortedViewModel created" );

            Title = string.Empty;
            StepTitle = BranoTroStrings.AbortedTitle;
            StartNewExperimentButtonLabel = BranoTroStrings.StartNewExperimentButtonLabel;
            StepInstruction = BranoTroStrings.ProtocolOperationAbortedInstructions;

        }

        public string StartNewExperimentButtonLabel { get; set; }

        public ExperimentActiveRunVM ActiveExperimentVM
        {
            get
            {
                return _runExperimentVM;
            }

            // A null experiment keeps the previous instruction, but both notifications are still
            // raised. Type Run selects the run wording, and every other type selects the protocol
            // wording.
            set
            {
                _runExperimentVM = value;
                if(_runExperimentVM != null)
                { 
                    if (_runExperimentVM.ExperimentType == ExperimentType.Run)
                    {
                        StepInstruction = BranoTroStrings.RunAbortedInstructions;
                    }
                    else
                    { 
                        StepInstruction = BranoTroStrings.ProtocolAbortedInstructions;
                    }
                }
                OnPropertyChanged( "ActiveExperimentVM" );
                OnPropertyChanged( "StepInstruction" );
            }
        }

        /// <summary>
        /// The experiment is assigned before UpdateProtocolState runs, so an operation's
        /// description overrides the type-based instruction instead of being overwritten by it.
        /// </summary>
        public override void OnNavigatedTo( NavigationContext navigationContext )
        {
            ActiveExperimentVM = (ExperimentActiveRunVM)navigationContext.Parameters["ActiveExperimentVM"];

            base.OnNavigatedTo( navigationContext );
            UpdateProtocolState();
        }

        /// <summary>
        /// Prism reuses this instance only when the requested instrument's InstrumentID equals the
        /// one held here; if either side is null, the answer is false.
        /// </summary>
        public override bool IsNavigationTarget( NavigationContext navigationContext )
        {
            SessionInsData insData = (SessionInsData)navigationContext.Parameters["ActiveInstrument"];
            return (insData != null && _insData != null && insData.InstrumentID == _insData.InstrumentID);
        }

        public SessionInsData InsData
        {
            get
            {
                return _insData;
            }
            set
            {
                _insData = value;
                OnPropertyChanged( "InsData" );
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
                OnPropertyChanged( "StepTitle" );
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

        public string AbortProtocolMessage
        {
            get
            {
                return _abortProtocolMessage;
            }
            set
            {
                _abortProtocolMessage = value;
                OnPropertyChanged("AbortProtocolMessage");
            }
        }

        public bool ShowExclamation
        {
            get
            {
                return _showExclamation;
            }
            set
            {
                _showExclamation = value;
                OnPropertyChanged("ShowExclamation");
            }
        }

        #region Private members

        /// <summary>
        /// Leaves all texts as they are when there is no instrument, no active experiment, or the
        /// active operation's InterfaceID equals ProtocolOperation.NoOperationInterfaceID.
        /// </summary>
        void UpdateProtocolState()
        {

            if (InsData == null)
            {
                return;
            }
            if (InsData.ActiveExperiment == null)
            {
                return;
            }


            ProtocolOperation currentOperation = InsData.ActiveProtocolOperation;
            if (currentOperation?.InterfaceID == ProtocolOperation.NoOperationInterfaceID)
            {
                return;
            }

            // With an operation, its name and description become the title and instruction.
            // Without one, only the title and warning change, and the instruction keeps whatever
            // the experiment type set.
            if (currentOperation != null)
            {
                StepTitle = currentOperation?.Name;
                StepInstruction = currentOperation?.Description;

                ShowExclamation = true;
                AbortProtocolMessage = BranoTroStrings.ProtocolOperationAbortedInstructions;
            }
            else //Show Instrument Aborted page
            {
                ShowExclamation = true;
                AbortProtocolMessage = BranoTroStrings.ProtocolAbortedInstructions;
                StepTitle = BranoTroStrings.AbortedTitle;
            }
        }

        #endregion
    }
}
