/*
 * Pending-state view model. It sets the pending title as both the window title and the step title,
 * with an empty instruction, and records the experiment view model passed on navigation. Prism
 * reuses it only for the instrument stored in InsData.
 */
using BranoTro.Common.Strings.Properties;
using BranoTro.DataModel;
using BranoTro.Experiment.UI.ViewModels;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace BranoTro.UI.ViewModels.Runs.Run
{
    public class PendingViewModel : BaseViewModel
    {
        public PendingViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager, dialogService)
        {
            LCLog.Debug("PendingViewModel created");
            // The chained assignment sets StepTitle first, which raises its change notification,
            // and then Title. The next line sets StepTitle to the same value again.
            Title = StepTitle = BranoTroStrings.PendingTitle;
            StepTitle = BranoTroStrings.PendingTitle;
            StepInstruction = string.Empty;
        }

        private BranoTro.Experiment.UI.ViewModels.ExperimentActiveRunVM _runExperimentVM;
        public BranoTro.Experiment.UI.ViewModels.ExperimentActiveRunVM ActiveExperimentVM
        {
            get => _runExperimentVM;
            set
            {
                _runExperimentVM = value;
                OnPropertyChanged(nameof(ActiveExperimentVM));
            }
        }

        /// <summary>
        /// Stores the ActiveExperimentVM parameter before the base handling runs. Unlike the
        /// instruction view, no timer or step state is rebuilt here.
        /// </summary>
        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            ActiveExperimentVM = (BranoTro.Experiment.UI.ViewModels.ExperimentActiveRunVM)navigationContext.Parameters["ActiveExperimentVM"];
            base.OnNavigatedTo(navigationContext);
        }

        /// <summary>
        /// Uses the same matching rule as the other run views: both instruments must be present
        /// with equal InstrumentID. It returns false while InsData is unset.
        /// </summary>
        public override bool IsNavigationTarget(NavigationContext navigationContext)
        {
            var insData = (BranoTro.DataModel.SessionInsData)navigationContext.Parameters["ActiveInstrument"];
            return (insData != null && _insData != null && insData.InstrumentID == _insData.InstrumentID);
        }

        private BranoTro.DataModel.SessionInsData _insData;
        /// <summary>
        /// A plain notifying property. Assigning it changes neither the title nor the instruction.
        /// </summary>
        public BranoTro.DataModel.SessionInsData InsData
        {
            get => _insData;
            set
            {
                _insData = value;
                OnPropertyChanged(nameof(InsData));
            }
        }
        private string _stepTitle;
        public string StepTitle
        {
            get => _stepTitle;
            set
            {
                _stepTitle = value;
                OnPropertyChanged(nameof(StepTitle));
            }
        }
        private string _stepInstruction;
        public string StepInstruction
        {
            get => _stepInstruction;
            set
            {
                _stepInstruction = value;
                OnPropertyChanged(nameof(StepInstruction));
            }
        }
    }
}
