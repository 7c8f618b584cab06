/*
 * Backs the experiment summary view, holding the run's ExperimentViewModel and raising a change
 * notification whenever it is replaced.
 */
using IxraNo.Views;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace IxraNo.ViewModels
{
    public class SummaryViewModel : ExperimentBaseViewModel
    {
        private ExperimentViewModel experimentVM;

        public SummaryViewModel(
            IRegionManager regionManager,
            IDialogService dialogService,
            ExperimentViewModel experimentVM) : base(regionManager, dialogService)
        {
            // The summary reads its run state through the instance passed in to the constructor.
            this.experimentVM = experimentVM;
            Title = BranoTro.Common.Strings.Properties.BranoTroStrings.ViewExperimentSummary;
        }

        public ExperimentViewModel ExperimentVM
        {
            get { return experimentVM; }
            set { experimentVM = value; OnPropertyChanged(nameof(ExperimentVM)); }
        }
    }
}
