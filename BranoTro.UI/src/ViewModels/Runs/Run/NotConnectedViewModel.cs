/*
 * View model for an instrument that is not connected. It shows the ready title and the idle
 * instruction, both set once in the constructor. Prism reuses it only for the instrument stored in
 * InsData.
 */
using BranoTro.Common.Strings.Properties;
using BranoTro.DataModel;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace BranoTro.UI.ViewModels.Runs.Run
{
    public class NotConnectedViewModel : BaseViewModel
    {
        public NotConnectedViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager, dialogService)
        {
            LCLog.Debug("NotConnectedViewModel created");
            Title = string.Empty;
            StepTitle = BranoTroStrings.ReadyLabel;
            StepInstruction = BranoTroStrings.InstrumentIdleInstruction;
        }

        /// <summary>
        /// Adds nothing to the base navigation handling, and no navigation parameters are read.
        /// </summary>
        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);
        }

        /// <summary>
        /// Returns true only when both the requested and the stored instrument exist and share an
        /// InstrumentID. Until InsData is set, no navigation reuses this instance.
        /// </summary>
        public override bool IsNavigationTarget(NavigationContext navigationContext)
        {
            var insData = (BranoTro.DataModel.SessionInsData)navigationContext.Parameters["ActiveInstrument"];
            return (insData != null && _insData != null && insData.InstrumentID == _insData.InstrumentID);
        }

        private BranoTro.DataModel.SessionInsData _insData;
        /// <summary>
        /// A plain notifying property. Assigning it does not change the step text.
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
