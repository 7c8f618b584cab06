/*
 * Runs a four-step experiment setup wizard, steps 0 to 3, over the shared
 * SystemData.SetupExperimentData object. The constructor starts a new setup and subscribes to that
 * object's property changes, so NextCommand re-queries CanNext whenever any setup value changes.
 * Next and Back switch the view shown in ExperimentSetupRegion. They also copy values from the
 * setup object into this view model's display properties, or clear them, and then move
 * CurrentStep, whose setter updates the Back flag and the button label. Leaving step 3 hands the
 * setup to CentralControl, closes the setup region and shows RunsView. Cancel asks for
 * confirmation before discarding the setup.
 */
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;
using BranoTro.Common.DataModel;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.Common.Extensions;
using BranoTro.Common.UI;
using BranoTro.CntControl;
using BranoTro.Experiment;
using BranoTro.Reports;
using System;
using System.Diagnostics;
using System.Linq;
using BranoTro.Common.Strings.Properties;
using BranoTro.Common;
using System.Windows;

namespace BranoTro.UI.ViewModels
{
    class SetupViewModel : BaseViewModel
    {
        #region Fields
        public DelegateCommand NextCommand { get; private set; }
        public DelegateCommand BackCommand { get; private set; }
        public DelegateCommand CancelCommand { get; private set; }

        private int _currentStep;
        private string _nextStepButtonLabel;
        private string _barcode;
        private string _protocol;
        /// <summary>
        /// Holds Invalid until Next copies in the temperature chosen at step 2; Next at step 0 and
        /// Back at step 3 put it back to Invalid.
        /// </summary>
        private Temperature _runTemperature = Temperature.Invalid;
        private string _levitationDuration;
        private string _agentConcentration;

        public string _analysisScanMode;

        private string _instrumentName;
        private string _experimentName;
        private bool _canBack;
        #endregion

        #region Ctors
        public SetupViewModel(IRegionManager regionManager, IDialogService dialogService)
            : base(regionManager, dialogService)
        {
            // Runs before the commands are created; that is possible because the setter only sets
            // CanBack and the Next label and never touches NextCommand.
            CurrentStep = 0;
            // The new setup is started before the handler is attached, so the subscription is made
            // on the setup object that is current after this call.
            SystemData.StartNewExperimentSetup();
            SystemData.SetupExperimentData.PropertyChanged += SetupExperimentData_PropertyChanged;
            // CanNext is re-evaluated only when RaiseCanExecuteChanged is called: from the
            // setup-data handler and at the end of Next and Back.
            NextCommand = new DelegateCommand(Next, CanNext);
            BackCommand = new DelegateCommand(Back);
            CancelCommand = new DelegateCommand(Cancel);
            CartridgeLabel = BranoTroStrings.CartridgeLabel;
            ProtocolLabel = BranoTroStrings.ProtocolLabel;
            ExperimentLabel = BranoTroStrings.ExperimentNameLabel;
            RunTemperatureLabel = BranoTroStrings.RunTemperatureLabel;
            LevitationTimeLabel = BranoTroStrings.LevitationTimeLabel;
            AgentConcentrationLabel = BranoTroStrings.AgentConcentrationLabel;
            InstrumentLabel = BranoTroStrings.InstrumentLabel;
            CancelButtonLabel = BranoTroStrings.CancelButtonLabel;
            BackButtonLabel = BranoTroStrings.BackButtonLabel;

            LCLog.Debug("SetupViewModel created");
        }
        #endregion

        #region Properties (Get only)
        public string CartridgeLabel { get; }
        public string ProtocolLabel { get; }
        public string ExperimentLabel { get; }
        public string RunTemperatureLabel { get; }
        public string LevitationTimeLabel { get; }
        public string AgentConcentrationLabel { get; }
        public string InstrumentLabel { get; }
        public string CancelButtonLabel { get; }
        public string BackButtonLabel { get; }

        #endregion

        public string NextStepButtonLabel
        {
            get { return _nextStepButtonLabel; }
            set { _nextStepButtonLabel = value; OnPropertyChanged("NextStepButtonLabel"); }
        }

        #region Properties (Set only)

        /// <summary>
        /// Step index: 0 barcode and cartridge, 1 parameters and instrument, 2 protocol and
        /// temperature, 3 samples. After a successful Next at step 3 it becomes 4, which no case
        /// below handles, so CanBack and the label keep their step-3 values.
        /// </summary>
        public int CurrentStep
        {
            get { return _currentStep; }
            set
            {
                SetProperty(ref _currentStep, value);

                // Only step 0 differs, by turning Back off; every step sets the same Next label.
                switch (CurrentStep)
                {
                    case 0:
                        CanBack = false;
                        NextStepButtonLabel = BranoTroStrings.NextButtonLabel;
                        break;
                    case 1:
                        CanBack = true;
                        NextStepButtonLabel = BranoTroStrings.NextButtonLabel;
                        break;
                    case 2:
                        CanBack = true;
                        NextStepButtonLabel = BranoTroStrings.NextButtonLabel;
                        break;
                    case 3:
                        CanBack = true;
                        NextStepButtonLabel = BranoTroStrings.NextButtonLabel;
                        break;
                }

            }
        }

        #endregion

        #region Properties (Get/Set)

        public string Barcode
        {
            get { return _barcode; }
            set { _barcode = value; OnPropertyChanged("Barcode"); }
        }

        public string Protocol
        {
            get { return _protocol; }
            set { _protocol = value; OnPropertyChanged("Protocol"); }
        }

        public Temperature RunTemperature
        {
            get { return _runTemperature; }
            set
            {
                _runTemperature = value;
                OnPropertyChanged("RunTemperature");
                // RunTemperatureFormatted is computed from the same field, so its binding has to
                // be told to refresh here as well.
                OnPropertyChanged("RunTemperatureFormatted");
            }
        }


        public string RunTemperatureFormatted
        {
            get
            {
                return _runTemperature.GetDisplayName();
            }
        }

        public string LevitationDuration
        {
            get { return _levitationDuration; }
            set { _levitationDuration = value; OnPropertyChanged("LevitationDuration"); }
        }

        public string AgentConcentration
        {
            get { return _agentConcentration; }
            set { _agentConcentration = value; OnPropertyChanged("AgentConcentration"); }
        }

        public string AnalysisScanMode
        {
            get { return _analysisScanMode; }
            set { _analysisScanMode = value; OnPropertyChanged("AnalysisScanMode"); }
        }

        public string InstrumentName
        {
            get { return _instrumentName; }
            set { _instrumentName = value; OnPropertyChanged("InstrumentName"); }
        }

        public string ExperimentName
        {
            get { return _experimentName; }
            set { _experimentName = value; OnPropertyChanged("ExperimentName"); }
        }

        #endregion

        #region Command Handlers

        /// <summary>
        /// Gate for NextCommand at each step; any step outside 0 to 3 returns false, which keeps
        /// Next disabled once the experiment has been started.
        /// </summary>
        public bool CanNext()
        {
            if (CurrentStep == 0)
            {
                return SystemData.SetupExperimentData.CartridgeDefinition != null;
            }
            else if (CurrentStep == 1)
            {
                // Instrument address, experiment name and user must be non-blank, and the name is
                // uppercased before the lookup in the running names; for example, entering run1 is
                // refused while RUN1 is running.
                return !string.IsNullOrWhiteSpace(SystemData.SetupExperimentData.InstrumentIPAddress) &&
                       !string.IsNullOrWhiteSpace(SystemData.SetupExperimentData.ExperimentName) &&
                       !string.IsNullOrWhiteSpace(SystemData.SetupExperimentData.User) &&
                       !SystemData.GetRunningExperimentNames().Contains(SystemData.SetupExperimentData.ExperimentName.ToUpper());
            }
            else if (CurrentStep == 2)
            {
                // Needs a chosen protocol, a levitation duration without error and a run
                // temperature other than Invalid.
                return SystemData.SetupExperimentData.Protocol != null &&
                       !SystemData.SetupExperimentData.ProtocolLevitationDurationHasError &&
                       SystemData.SetupExperimentData.RunTemperature != Common.Temperature.Invalid;
            }
            else if (CurrentStep == 3)
            {
                return SystemData.SetupExperimentData.AreAllEnabledSamplePropertyDefined();
            }

            return false;
        }

        public bool CanBack
        {
            get { return _canBack; }
            set { _canBack = value; OnPropertyChanged("CanBack"); }
        }

        /// <summary>
        /// Any property change on the setup object, whatever its name, re-queries CanNext.
        /// </summary>
        private void SetupExperimentData_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            NextCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Each case navigates to the view for the following step and copies the values settled in
        /// the step just finished. CurrentStep is incremented only after the switch, and the
        /// failure path of step 3 returns before it, so the wizard stays on step 3.
        /// </summary>
        private void Next()
        {
            switch (CurrentStep)
            {
                case 0:
                    RegionManager.RequestNavigate("ExperimentSetupRegion", "ParametersAndInstrumentView");
                    Barcode = SystemData.SetupExperimentData.Barcode;
                    // Clears the displayed temperature, because a temperature is copied in only
                    // when step 2 is left.
                    RunTemperature = Temperature.Invalid;

                    break;
                case 1:
                    RegionManager.RequestNavigate("ExperimentSetupRegion", "ProtocolAndTemperatureView");
                    // A null InstrumentInfo makes InstrumentName null rather than throwing.
                    InstrumentName = SystemData.SetupExperimentData.InstrumentInfo?.InstrumentName;
                    ExperimentName = SystemData.SetupExperimentData.ExperimentName;

                    break;
                case 2:
                    RegionManager.RequestNavigate("ExperimentSetupRegion", "SamplesView");

                    Protocol = SystemData.SetupExperimentData.Protocol?.Name;
                    RunTemperature = SystemData.SetupExperimentData.RunTemperature;

                    // A duration of 0 shows To be observed; any other value, such as 15, becomes
                    // 15 followed by a space and the abbreviated-minute label; no value clears the
                    // text.
                    if (SystemData.SetupExperimentData.ProtocolLevitationStepDurationMin.HasValue && SystemData.SetupExperimentData.ProtocolLevitationStepDurationMin == 0)
                    {
                        LevitationDuration = $"To be observed";
                    }
                    else if (SystemData.SetupExperimentData.ProtocolLevitationStepDurationMin.HasValue)
                    {
                        LevitationDuration = $"{SystemData.SetupExperimentData.ProtocolLevitationStepDurationMin} {BranoTroStrings.AbbreviatedMinuteLabel}";
                    }
                    else
                    {
                        LevitationDuration = null;
                    }
                    break;
                case 3:
                    try
                    {
                        AgentConcentration = SystemData.SetupExperimentData.AgentConcentration;
                        // Sample names are trimmed before the folder name is computed and before
                        // the setup is sent.
                        SystemData.SetupExperimentData.TrimSampleNames();
                        // Any mode other than the two listed leaves AnalysisScanMode null.
                        switch (SystemData.SetupExperimentData.AnalysisScanMode)
                        {
                            case AnalysisMode.ContinuousScan:
                                AnalysisScanMode = "Continuous Scan";
                                break;
                            case AnalysisMode.LastScan:
                                AnalysisScanMode = "Last Scan";
                                break;
                            default:
                                AnalysisScanMode = null;
                                break;
                        }

                        // The folder name is stored on the setup object before StartExperiment
                        // receives that object.
                        SystemData.SetupExperimentData.ExperimentFolderName = ExperimentDataPersistance.GetExperimentFolderName(SystemData.SetupExperimentData.ExperimentType, SystemData.SetupExperimentData.ExperimentName, SystemData.SetupExperimentData.Barcode, null);
                        OnTransmitExperimentToInstrument();

                        //Removes the experiment setup region from display once completed.
                        RegionManager.Regions["SetupRegion"].RemoveAll();

                        // Shows the runs list in the main content region once the setup views are
                        // gone.
                        RegionManager.RequestNavigate("ContentRegion", "RunsView");
                    }
                    catch
                    {
                        // Any exception in the steps above ends here with an error toast; the
                        // return skips the step increment.
                        ToastNotifications.ShowErrorToast(BranoTroStrings.ERROR_FailedToStartExperiment, false);
                        return;
                    }
                    break;
            }
            CurrentStep++;
            NextCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Mirrors Next: each case returns to the previous view and clears the display values that
        /// Next filled when leaving that earlier step, and then CurrentStep is decremented.
        /// </summary>
        private void Back()
        {
            switch (CurrentStep)
            {
                case 0:
                    // At step 0, Back behaves as Cancel and shows the confirmation dialog.
                    Cancel();
                    break;
                case 1:
                    Barcode = null;
                    RegionManager.RequestNavigate("ExperimentSetupRegion", "BarcodeView");
                    break;
                case 2:
                    InstrumentName = null;
                    ExperimentName = null;
                    RegionManager.RequestNavigate("ExperimentSetupRegion", "ParametersAndInstrumentView");
                    break;
                case 3:
                    RunTemperature = Temperature.Invalid;
                    LevitationDuration = null;
                    Protocol = null;
                    RegionManager.RequestNavigate("ExperimentSetupRegion", "ProtocolAndTemperatureView");
                    break;
            }
            CurrentStep--;
            NextCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Passes the whole shared setup object to CentralControl; an exception from this call
        /// reaches the catch in Next.
        /// </summary>
        private void OnTransmitExperimentToInstrument()
        {
            CentralControl.StartExperiment(SystemData.SetupExperimentData);
        }

        /// <summary>
        /// The view is disabled while the modal confirmation is open, and every result enables it
        /// again; only OK discards the setup.
        /// </summary>
        private void Cancel()
        {
            string title = BranoTroStrings.ConfirmCancelRunSetupDialogTitle;
            string content = BranoTroStrings.ConfirmCancelRunSetupDialogMessage;
            string noButtonLabel = BranoTroStrings.NoButtonLabel;
            string yesButtonLabel = BranoTroStrings.YesButtonLabel;
            IsViewEnabled = false;
            var res = BranoTroMessageBoxes.ShowMessageBoxOKCancel(DialogService, content, title, yesButtonLabel, noButtonLabel, Common.UI.NotificationDialogViewModel.NotificationSeverities.Information);

            if (res == ButtonResult.None)
            {
                IsViewEnabled = true;
                return; //Dialog closed without an answer (do not navigate to ContentRegion).
            }
            else if (res == ButtonResult.OK) //Positive MessageBox Response -> yes button clicked
            {
                IsViewEnabled = true;
                RegionManager.Regions["SetupRegion"].RemoveAll();
                // As the constructor does, SystemData starts a new setup after the setup views
                // have been removed.
                SystemData.StartNewExperimentSetup();
                return;
            }
            else if (res == ButtonResult.Cancel) //Negative MessageBox Response
            {
                IsViewEnabled = true;
                return; //No was clicked (do not navigate to ContentRegion).
            }

            // Reached only for results other than None, OK and Cancel.
            IsViewEnabled = true;
        }
        #endregion
    }
}
