/*
 * Drives the idle page for one instrument, whose title follows the instrument's state while the
 * page is shown. On navigation it takes the instrument from the parameters and subscribes to that
 * instrument's PropertyChanged. It also sets the title right away for the post-run states, and
 * every later property change derives the title again. A post-run message published through
 * PostRunInformationEvent for this instrument updates the title and is stored on the instrument,
 * so later updates show the same text.
 */
using System;
using Prism.Regions;
using Prism.Services.Dialogs;
using System.Resources;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.DataModel;
using BranoTro.Common;
using System.ComponentModel;
using BrineTo.DataModel;
using BranoTro.Common.Event;
using BranoTro.Common.Strings.Properties;
using BranoTro.Experiment.UI.ViewModels;
using BranoTro.UI.ViewModels;

namespace BranoTro.UI.ViewModels.Runs.Run
{
    public class IdleViewModel : BaseViewModel
    {
        private SessionInsData _insData;
        private string _stepTitle;
        private string _stepInstruction;
        private ExperimentActiveRunVM _runExperimentVM;

        /// <summary>
        /// These defaults hold until navigation supplies an instrument; the post-run event
        /// subscription is made once per instance.
        /// </summary>
        public IdleViewModel( IRegionManager regionManager, IDialogService dialogService) : base(regionManager, dialogService)
        {
            LCLog.Debug( "IdleViewModel created" );

            Title = string.Empty;
            StepTitle = BranoTroStrings.IdleStatusLabel;
            StepInstruction = BranoTroStrings.InstrumentIdleInstruction;

            EventAggregator.GetEvent<PostRunInformationEvent>().Subscribe( OnUpdatePostRunInformation );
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
        /// The handler is removed from the previous instrument before InsData is replaced, so a
        /// reused page stops reacting to the old instrument and does not subscribe twice to the
        /// same one.
        /// </summary>
        public override void OnNavigatedTo( NavigationContext navigationContext )
        {
            if(InsData != null)
            { 
                InsData.PropertyChanged -= InsData_PropertyChanged;
            }
            ActiveExperimentVM = (ExperimentActiveRunVM)navigationContext.Parameters["ActiveExperimentVM"];
            InsData = (SessionInsData)navigationContext.Parameters["ActiveInstrument"];
            if (InsData != null)
            {
                InsData.PropertyChanged += InsData_PropertyChanged;
                //Handle special case for Idle state when navigating to the view. Event handler will update subsequent occurrences
                if (InsData.InstrumentState == InstrumentState.PostRunEnvVoltageOff || InsData.InstrumentState == InstrumentState.PostRunEnvCurrentOff)
                    StepTitle = InsData.PostRunCurrentMessage;
            }

            base.OnNavigatedTo( navigationContext );
        }

        /// <summary>
        /// Any property change derives the title again, and the checks run in priority order. A
        /// disconnected instrument in PostRunEnvVoltageOff still shows the post-run message, and an
        /// instrument that is connected, not running and not in error shows the idle label.
        /// </summary>
        private void InsData_PropertyChanged( object sender, PropertyChangedEventArgs e )
        {
            if( InsData == null )
            {
                StepTitle = String.Empty;
            }
            else if( InsData.InstrumentState == InstrumentState.PostRunEnvVoltageOff )
            {
                StepTitle = InsData.PostRunCurrentMessage;
            }
            else if( InsData.InstrumentState == InstrumentState.PostRunEnvCurrentOff )
            {
                StepTitle = InsData.PostRunCurrentMessage;
            }
            else if( InsData.IsConnected == false )
            {
                StepTitle = BranoTroStrings.STATUS_NotConnected;
            }
            else if( InsData.InstrumentState == InstrumentState.Running )
            {
                StepTitle = BranoTroStrings.STATUS_In_Progress;
            }
            else if( InsData.InstrumentState == InstrumentState.Error )
            {
                StepTitle = BranoTroStrings.STATUS_Errored;
            }
            else
            {
                StepTitle = BranoTroStrings.IdleStatusLabel;
            }
        }


        /// <summary>
        /// Writing the message back to PostRunCurrentMessage keeps it available to the post-run
        /// branches of InsData_PropertyChanged and to the next OnNavigatedTo.
        /// </summary>
        protected void OnUpdatePostRunInformation( (Guid InstrumentId, BranoTro.Common.Temperature Temperature, string Message) data )
        {

            if (_insData == null)
                return;

            //Event is raised for all instruments. Must make sure event is intended for THIS instrument
            if (data.InstrumentId != _insData.InstrumentID)
                return;

            StepTitle = data.Message;
            _insData.PostRunCurrentMessage = data.Message;
        }

        /// <summary>
        /// InsData is set on navigation, so a later request with the same instrument ID reuses this
        /// page, while a different ID gets a new one.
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
