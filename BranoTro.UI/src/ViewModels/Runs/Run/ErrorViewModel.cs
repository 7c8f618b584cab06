/*
 * Presents the error page for an instrument's experiment, showing the protocol's error message,
 * detail and resolution text. These texts are read from the active experiment's protocol whenever
 * InsData is assigned. They are read again whenever a ProtocolChangedReturnEvent arrives carrying
 * this instrument's ID. The title is chosen in the constructor from the experiment type, and the
 * error texts are blanked when no instrument or experiment is available.
 */
using System;
using System.Resources;
using Prism.Regions;
using Prism.Services.Dialogs;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.DataModel;
using BranoTro.Common;
using BranoTro.Experiment;
using BrineTo.DataModel;
using BranoTro.UI.Events;
using Ookii.Dialogs.Wpf;
using System.IO.Ports;
using System.Diagnostics;
using System.Reflection;
using BranoTro.Common.DataModel;
using System.Windows.Threading;
using Prism.Ioc;
using System.Runtime.CompilerServices;

using System.Windows.Interop;
using BranoTro.Reports;
using System.Windows.Documents;
using System.Timers;
using Prism.Events;
using BranoTro.Common.Strings.Properties;
using BranoTro.Experiment.UI.ViewModels;
using BranoTro.UI.ViewModels;

namespace BranoTro.UI.ViewModels.Runs.Run
{
    public class ErrorViewModel : BaseViewModel
    {
        private SessionInsData _insData;
        private string _stepTitle;
        private string _stepInstruction;
        private string _errorMessageText;
        private string _errorDetailText;
        private string _errorResolutionText;
        private ExperimentActiveRunVM _runExperimentVM;

        /// <summary>
        /// The protocol-change subscription is made once per instance, here in the constructor, and
        /// not on each navigation.
        /// </summary>
        public ErrorViewModel( IRegionManager regionManager, IDialogService dialogService ) : base( regionManager, dialogService )
        {
            LCLog.Debug("ErrorViewModel created");

            Title = string.Empty;
            if (_runExperimentVM != null && _runExperimentVM.ExperimentType != ExperimentType.Run)
            {
                StepTitle = BranoTroStrings.InstrumentProtocolErrorTitle;
            }
            else
                StepTitle = BranoTroStrings.InstrumentRunErrorTitle;
            StepInstruction = "";

            EventAggregator.GetEvent<BranoTro.Common.Event.ProtocolChangedReturnEvent>().Subscribe(OnProtocolChanged);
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

        public override void OnNavigatedTo( NavigationContext navigationContext )
        {
            ActiveExperimentVM = (ExperimentActiveRunVM)navigationContext.Parameters["ActiveExperimentVM"];
            base.OnNavigatedTo( navigationContext );
        }

        /// <summary>
        /// Reuse happens only for a matching instrument ID; null on either side means a new page.
        /// </summary>
        public override bool IsNavigationTarget( NavigationContext navigationContext )
        {
            SessionInsData insData = (SessionInsData)navigationContext.Parameters["ActiveInstrument"];
            return (insData != null && _insData != null && insData.InstrumentID == _insData.InstrumentID);
        }

        /// <summary>
        /// With no InsData there is no ID to compare against, so the event is dropped before the ID
        /// filter below.
        /// </summary>
        protected void OnProtocolChanged( Guid instrumentGuid )
        {

            if (InsData == null)
                return;

            //Event is raised for all instruments. Must make sure event is intended for THIS instrument
            if (instrumentGuid != _insData.InstrumentID)
                return;

            UpdateProtocolState();
        }

        /// <summary>
        /// Used when there is nothing to read, so errors from an earlier experiment do not stay on
        /// screen.
        /// </summary>
        void ClearDisplay()
        {
            ErrorMessageText = String.Empty;
            ErrorDetailText = String.Empty;
            ErrorResolutionText = String.Empty;
        }

        /// <summary>
        /// Copies Error, ErrorDetail and ErrorResolution from the active experiment's protocol into
        /// the bound texts. Each call reads fresh values, so calling it again after a protocol
        /// change refreshes the page.
        /// </summary>
        void UpdateProtocolState()
        {

            if( InsData == null || InsData.ActiveExperiment == null )
            {
                ClearDisplay();
                return;
            }

            ErrorMessageText = InsData.ActiveExperiment.Protocol.Error;
            ErrorDetailText = InsData.ActiveExperiment.Protocol.ErrorDetail;
            ErrorResolutionText = InsData.ActiveExperiment.Protocol.ErrorResolution;
            
        }


        public SessionInsData InsData
        {
            get
            {
                return _insData;
            }
            // The error texts are refreshed before the InsData notification is raised, so by the
            // time the instrument change is announced they already describe the new instrument.
            set
            {
                _insData = value;
                UpdateProtocolState();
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

        public string ErrorMessageText
        {
            get
            {
                return _errorMessageText;
            }
            set
            {
                // Unlike the other properties here, these three go through the base class's
                // SetProperty instead of calling OnPropertyChanged directly.
                SetProperty( ref _errorMessageText, value );
            }
        }

        public string ErrorDetailText
        {
            get
            {
                return _errorDetailText;
            }
            set
            {
                SetProperty( ref _errorDetailText, value );
            }
        }

        public string ErrorResolutionText
        {
            get
            {
                return _errorResolutionText;
            }
            set
            {
                SetProperty( ref _errorResolutionText, value );
            }
        }
    }
}
