/*
 * Supplies the title and instruction for the page shown after a run or protocol is canceled. The
 * title depends on the experiment passed in navigation: any type other than Run gets the
 * protocol-canceled title, while a Run or a missing experiment gets the run-canceled title.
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
    public class CancelViewModel : BaseViewModel
    {
        private SessionInsData _insData;
        private string _stepTitle;
        private string _stepInstruction;
        /// <summary>
        /// The title checks read this backing field directly, not the property.
        /// </summary>
        private ExperimentActiveRunVM _runExperimentVM;

        /// <summary>
        /// Sets the default texts before any navigation; the title is chosen again in OnNavigatedTo
        /// once an experiment is known.
        /// </summary>
        public CancelViewModel( IRegionManager regionManager, IDialogService dialogService) : base(regionManager, dialogService)
        {
            LCLog.Debug( "CancelViewModel created" );

            Title = string.Empty;
            if (_runExperimentVM != null && _runExperimentVM.ExperimentType != ExperimentType.Run)
            {
                StepTitle = BranoTroStrings.ProtocolCanceledTitle;
            }
            else
                StepTitle = BranoTroStrings.RunCanceledTitle;
            StartNewExperimentButtonLabel = BranoTroStrings.StartNewExperimentButtonLabel;
            StepInstruction = BranoTroStrings.CanceledInstructions;
        }

        public string StartNewExperimentButtonLabel { get; set; }

        public ExperimentActiveRunVM ActiveExperimentVM
        {
            get
            {
                return _runExperimentVM;
            }

            // Whenever a non-null experiment is assigned, the instruction becomes an empty string
            // and replaces the canceled instructions set in the constructor; a null experiment
            // keeps them.
            set
            {
                _runExperimentVM = value;
                if(_runExperimentVM != null) 
                { 
                    if (_runExperimentVM.ExperimentType == ExperimentType.Run)
                    {
                        StepInstruction = "";
                    }
                    else
                    { 
                        StepInstruction = "";
                    }
                }
                OnPropertyChanged( "ActiveExperimentVM" );
                OnPropertyChanged( "StepInstruction" );
            }
        }

        /// <summary>
        /// The experiment must be assigned before the title check below, because that check reads
        /// the backing field the setter fills. For example, a protocol experiment yields
        /// ProtocolCanceledTitle, and a null parameter yields RunCanceledTitle.
        /// </summary>
        public override void OnNavigatedTo( NavigationContext navigationContext )
        {
            ActiveExperimentVM = (ExperimentActiveRunVM)navigationContext.Parameters["ActiveExperimentVM"];
            if (_runExperimentVM != null && _runExperimentVM.ExperimentType != ExperimentType.Run)
            {
                StepTitle = BranoTroStrings.ProtocolCanceledTitle;
            }
            else
                StepTitle = BranoTroStrings.RunCanceledTitle;

            base.OnNavigatedTo( navigationContext );
        }

        /// <summary>
        /// Reuse happens only when the instrument IDs match; null on either side means no reuse.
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
    }
}
