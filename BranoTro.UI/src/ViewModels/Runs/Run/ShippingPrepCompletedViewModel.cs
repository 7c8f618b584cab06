/*
 * Runs the final page of shipping preparation, which waits for the instrument to be disconnected
 * before the user may go on. While the page is shown, a 250 ms timer polls the connection state.
 * While the instrument is connected, each tick shows the waiting instruction and publishes
 * RunViewEnableNextButtonEvent with false; once it is disconnected, each tick shows the completion
 * text and publishes true. Leaving the page stops the timer, and if the instrument is still
 * connected then, SettingsRegion is sent to InstrumentsView with a notification that shipping
 * preparation is done.
 */
using System.Resources;
using Prism.Regions;
using Prism.Services.Dialogs;
using BranoTro.DataModel;
using BranoTro.Common;
using BrineTo.DataModel;
using System.Timers;
using BranoTro.Common.Strings.Properties;
using BranoTro.Experiment.UI.ViewModels;
using BranoTro.UI.ViewModels;

namespace BranoTro.UI.ViewModels.Runs.Run
{
    public class ShippingPrepCompletedViewModel : BaseViewModel
    {
        private SessionInsData _insData;
        private string _stepTitle;
        private string _stepInstruction;
        /// <summary>
        /// Created stopped in the constructor, and enabled only between OnNavigatedTo and
        /// OnNavigatedFrom.
        /// </summary>
        private System.Timers.Timer _watchTimer;
        private ExperimentActiveRunVM _runExperimentVM;
        private bool _showIcon;
        private string _instructionMessage;

        public ShippingPrepCompletedViewModel( IRegionManager regionManager, IDialogService dialogService) : base(regionManager, dialogService)
        {
            LCLog.Debug( "ShippingPrepCompletedViewModel created" );

            Title = string.Empty;
            StepTitle = BranoTroStrings.CompletedExperimentNoReviewTitle;
            StepInstruction = BranoTroStrings.CompletedExperimentNoReviewInstructions;

            // No SynchronizingObject is set, so Elapsed runs on a thread-pool thread, and the
            // property notifications it raises come from that thread.
            _watchTimer = new System.Timers.Timer();
            _watchTimer.Enabled = false;
            // An interval of 250 ms gives about four connection checks per second.
            _watchTimer.Interval = 250;
            _watchTimer.Elapsed += _watchTimer_Elapsed;

            InstructionMessage = BranoTroStrings.ShippingPrepWaitingForDisconnect;
            ShowIcon = false;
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
                OnPropertyChanged( "ActiveExperimentVM" );
            }
        }

        /// <summary>
        /// The Next button is disabled as soon as the page is shown instead of waiting up to 250 ms
        /// for the first tick; later ticks keep it in step with the connection state.
        /// </summary>
        public override void OnNavigatedTo( NavigationContext navigationContext )
        {
            ActiveExperimentVM = (ExperimentActiveRunVM)navigationContext.Parameters["ActiveExperimentVM"];

            base.OnNavigatedTo( navigationContext );

            _watchTimer.Enabled = true;
            EventAggregator.GetEvent<Events.RunViewEnableNextButtonEvent>().Publish((InsData.InstrumentID, false));
        }

        /// <summary>
        /// The timer is disabled first so no further tick publishes a button state after leaving.
        /// Any connection state other than Disconnected puts the instrument's name into the
        /// notification and navigates SettingsRegion; leaving after a disconnect navigates nowhere.
        /// </summary>
        public override void OnNavigatedFrom( NavigationContext navigationContext )
        {
            base.OnNavigatedFrom( navigationContext );

            _watchTimer.Enabled = false;

            if(InsData.InstrumentConnectionState != ConnectionState.Disconnected)
            {
                NavigationParameters navParam = new NavigationParameters();
                navParam.Add("NotificationMessage", string.Format(BranoTroStrings.NOTIFICATION_ShippingProtocolIsCompletedAndInstrumentMayBeRemoved, _insData.InstrumentProductInfo.InstrumentName));
                navParam.Add("BackToStartView", "");
                RegionManager.RequestNavigate("SettingsRegion", "InstrumentsView", navParam);
            }
        }

        /// <summary>
        /// A missing InsData stops the timer until the next OnNavigatedTo enables it again. Every
        /// tick publishes the button state, even when it has not changed since the last tick.
        /// </summary>
        private void _watchTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if(InsData == null)
            {
                _watchTimer.Stop();
                return;
            }

            if( InsData.InstrumentConnectionState != ConnectionState.Disconnected )
            {
                InstructionMessage = BranoTroStrings.ShippingPrepWaitingForDisconnect;
                ShowIcon = false;
                EventAggregator.GetEvent<Events.RunViewEnableNextButtonEvent>().Publish((InsData.InstrumentID, false));
            }
            else
            {
                InstructionMessage = BranoTroStrings.ShippingPrepComplete;
                ShowIcon = false;
                EventAggregator.GetEvent<Events.RunViewEnableNextButtonEvent>().Publish((InsData.InstrumentID, true));
            }
        }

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


        public bool ShowIcon
        {
            get
            {
                return _showIcon;
            }
            set
            {
                _showIcon = value;
                OnPropertyChanged("ShowIcon");
            }
        }

        public string InstructionMessage
        {
            get
            {
                return _instructionMessage;
            }
            set
            {
                _instructionMessage = value;
                OnPropertyChanged("InstructionMessage");
            }
        }

    }
}
