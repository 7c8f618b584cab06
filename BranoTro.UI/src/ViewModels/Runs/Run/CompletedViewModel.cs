/*
 * Backs the completed-experiment page, which shows the no-review completion title and instruction
 * set once in the constructor. Navigation only stores the active experiment passed under the
 * ActiveExperimentVM key, and nothing here changes the texts afterwards.
 */
using System.Resources;
using Prism.Regions;
using Prism.Services.Dialogs;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.DataModel;
using BranoTro.Common;
using BrineTo.DataModel;
using BranoTro.UI.Events;
using Ookii.Dialogs.Wpf;
using System.IO.Ports;
using System.Diagnostics;
using BranoTro.Common.DataModel;
using System.Windows.Threading;
using Prism.Ioc;
using System.Runtime.CompilerServices;

using System.Windows.Interop;
using BranoTro.Reports;
using System.Windows.Documents;
using System.Timers;
using BranoTro.Common.Strings.Properties;
using BranoTro.Experiment.UI.ViewModels;
using BranoTro.UI.ViewModels;

namespace BranoTro.UI.ViewModels.Runs.Run
{
    public class CompletedViewModel : BaseViewModel
    {
        private SessionInsData _insData;
        private string _stepTitle;
        private string _stepInstruction;
        private ExperimentActiveRunVM _runExperimentVM;

        /// <summary>
        /// No other member of this class changes the title and instruction after this point.
        /// </summary>
        public CompletedViewModel( IRegionManager regionManager, IDialogService dialogService) : base(regionManager, dialogService)
        {
            LCLog.Debug( "CompletedViewModel created" );

            Title = string.Empty;
            StepTitle = BranoTroStrings.CompletedExperimentNoReviewTitle;
            StepInstruction = BranoTroStrings.CompletedExperimentNoReviewInstructions;

        }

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
            }
        }

        /// <summary>
        /// The parameter is cast directly: a missing key gives null, and a value of another type
        /// would throw InvalidCastException.
        /// </summary>
        public override void OnNavigatedTo( NavigationContext navigationContext )
        {
            ActiveExperimentVM = (ExperimentActiveRunVM)navigationContext.Parameters["ActiveExperimentVM"];

            base.OnNavigatedTo( navigationContext );
        }

        /// <summary>
        /// Returns true only when both this instance and the request carry an instrument and their
        /// InstrumentID values are equal, which lets Prism reuse this page for the same instrument.
        /// </summary>
        public override bool IsNavigationTarget( NavigationContext navigationContext )
        {
            SessionInsData insData = (SessionInsData)navigationContext.Parameters["ActiveInstrument"];
            return (insData != null && _insData != null && insData.InstrumentID == _insData.InstrumentID);
        }

        /// <summary>
        /// Assigning the instrument leaves the displayed texts unchanged; the value is used only by
        /// IsNavigationTarget.
        /// </summary>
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
