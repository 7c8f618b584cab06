/*
 * Drives the instruction panel for one instrument's active run. It turns the instrument's current
 * protocol operation and step into a step title, instruction text, an instruction video with an
 * optional overlay message, heating, cooling and clamping flags, and a progress bar with remaining
 * time. UpdateProtocolState does the rebuilding, and it runs on navigation, when InsData is
 * assigned with an active experiment, and when a ProtocolChangedReturnEvent arrives for this
 * instrument. For a timed step or operation it stores a start time and duration and enables a 250
 * ms timer, whose handler recomputes percent complete and remaining time from those two fields. A
 * duration event can change the stored length mid-step, and leaving the view or losing the
 * experiment stops the timer and clears the display.
 */
using BranoTro.Common.Strings.Properties;
using BranoTro.DataModel;
using BranoTro.Experiment.UI.ViewModels;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Timers;

namespace BranoTro.UI.ViewModels.Runs.Run
{
    public class InstructionViewModel : BaseViewModel
    {

        public InstructionViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager, dialogService)
        {
            LCLog.Debug("InstructionViewModel created");
            Title = string.Empty;
            StepTitle = BranoTroStrings.ReadyLabel;
            StepInstruction = BranoTroStrings.InstrumentIdleInstruction;
            StartedByLabel = BranoTroStrings.StartedByLabel;
            ProtocolLabel = BranoTroStrings.ProtocolLabel;
            ImageModeLabel = BranoTroStrings.ImageModeLabel;
            CartridgeLabel = BranoTroStrings.CartridgeLabel;
            AgentConcentrationLabel = BranoTroStrings.AgentConcentrationLabel;
            TemperatureLabel = BranoTroStrings.TemperatureLabel;
            ExperimentNotesLabel = BranoTroStrings.ExperimentNotesLabel;


            // The timer starts disabled. Only UpdateProtocolState enables it, once a step or
            // operation supplies both a start time and a duration. The 250 ms interval gives four
            // refreshes of the progress readout per second.
            _progressTimer = new Timer();
            _progressTimer.Enabled = false;
            _progressTimer.Interval = 250;
            _progressTimer.Elapsed += _progressTimer_Elapsed;
            // Both events are delivered for every instrument. The handlers filter by InstrumentID
            // against InsData, so any event that arrives before InsData is set is ignored.
            EventAggregator.GetEvent<Common.Event.ProtocolChangedReturnEvent>().Subscribe(OnProtocolChanged);
            EventAggregator.GetEvent<Common.Event.ProtocolActiveStepDurationChangedEvent>().Subscribe(OnProtocolActiveStepDurationChanged);
        }

        /// <summary>
        /// UpdateProtocolState enables this timer when a timed step or operation begins.
        /// ClearDisplay disables it, and so does UpdateProtocolState when no protocol step is
        /// active. The timer never changes _stepStartTime or _stepDuration itself.
        /// </summary>
        private Timer _progressTimer;

        /// <summary>
        /// Derives progress purely from the wall clock and the stored start and duration, so each
        /// tick is independent of earlier ticks. Example: a 120 s step started 30 s ago gives 30000
        /// / 120000 * 100 = 25 percent and 90 s remaining, shown as 01:30. System.Timers.Timer is
        /// used without a SynchronizingObject, so this handler runs on a thread-pool thread and
        /// raises its property changes there.
        /// </summary>
        private void _progressTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var stepElapsedTime = DateTimeOffset.Now - _stepStartTime;
            var remainingTime = _stepDuration - stepElapsedTime;
            // A zero duration, the default before any step sets one, would give a non-finite
            // ratio, so the percentage is held at 0 instead. Nothing caps the value: 150 s into a
            // 120 s step it reads 125.
            if (_stepDuration.TotalMilliseconds > 0)
            {
                StepPercentComplete = (stepElapsedTime.TotalMilliseconds / _stepDuration.TotalMilliseconds) * 100.0;
            }
            else
            {
                StepPercentComplete = 0;
            }
            if (remainingTime > TimeSpan.Zero)
            {
                // Under an hour only minutes and seconds are shown, so 1 min 30 s gives 01:30.
                // From an hour on, unpadded hours are added, so 1 h 5 min gives 1:05:00.
                if (remainingTime.TotalHours < 1)
                {
                    StepRemainingTime = remainingTime.ToString(@"mm\:ss");
                }
                else
                {
                    StepRemainingTime = remainingTime.ToString(@"h\:mm\:ss");
                }

            }
            else
            {
                // At or past the end of the step the countdown stays at 00:00 while the percentage
                // keeps rising.
                StepRemainingTime = "00:00";
            }
        }
        /// <summary>
        /// Set from the ActiveExperimentVM navigation parameter on each OnNavigatedTo. Nothing else
        /// in this class reads it.
        /// </summary>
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
        /// Takes the experiment view model passed by the navigator. It then zeroes the progress
        /// readout before UpdateProtocolState runs, so a step already in progress shows 0 percent
        /// and 00:00 until the first timer tick recomputes both.
        /// </summary>
        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            ActiveExperimentVM = (BranoTro.Experiment.UI.ViewModels.ExperimentActiveRunVM)navigationContext.Parameters["ActiveExperimentVM"];
            base.OnNavigatedTo(navigationContext);
            ResetTimer();
            UpdateProtocolState();
        }

        /// <summary>
        /// Going through ClearDisplay stops the timer, so it no longer updates properties while the
        /// view is away. The next OnNavigatedTo rebuilds everything.
        /// </summary>
        public override void OnNavigatedFrom(NavigationContext navigationContext)
        {
            base.OnNavigatedFrom(navigationContext);
            ClearDisplay();
        }

        /// <summary>
        /// Prism reuses this instance only when the requested instrument has the same InstrumentID
        /// as the one it already shows. Until InsData has been assigned this returns false for
        /// every request, so the instance is never reused.
        /// </summary>
        public override bool IsNavigationTarget(NavigationContext navigationContext)
        {
            var insData = (BranoTro.DataModel.SessionInsData)navigationContext.Parameters["ActiveInstrument"];
            return (insData != null && _insData != null && insData.InstrumentID == _insData.InstrumentID);
        }


        /// <summary>
        /// Fixed caption texts, read from the string resources in the constructor. They have no
        /// setters and never change afterwards.
        /// </summary>
        public string StartedByLabel { get; }
        public string ProtocolLabel { get; }
        public string ImageModeLabel { get; }
        public string CartridgeLabel { get; }
        public string AgentConcentrationLabel { get; }
        public string TemperatureLabel { get; }
        public string ExperimentNotesLabel { get; }

        private BranoTro.DataModel.SessionInsData _insData;
        /// <summary>
        /// Assigning instrument data that carries an active experiment rebuilds the display at
        /// once. That rebuild happens before the InsData change notification is raised. The value
        /// is dereferenced without a check, so it has to be non-null.
        /// </summary>
        public BranoTro.DataModel.SessionInsData InsData
        {
            get => _insData;
            set
            {
                _insData = value;
                if (value.ActiveExperiment != null)
                {
                    UpdateProtocolState();
                }
                OnPropertyChanged(nameof(InsData));
            }
        }

        private OperationInterfaceVM _activeOperationVM;
        public OperationInterfaceVM ActiveOperationVM
        {
            get => _activeOperationVM;
            set
            {
                _activeOperationVM = value;
                OnPropertyChanged(nameof(ActiveOperationVM));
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

        private string _instructionVideoMessage;
        public string InstructionVideoMessage
        {
            get => _instructionVideoMessage;
            set
            {
                _instructionVideoMessage = value;
                OnPropertyChanged(nameof(InstructionVideoMessage));
            }
        }

        private Uri _instructionVideoSrc;
        public Uri InstructionVideoSrc
        {
            get => _instructionVideoSrc;
            set
            {
                // Unlike the other setters, this one notifies only when the Uri actually differs.
                // Uri equality compares addresses, so a freshly created Uri for the same video
                // path counts as unchanged and repeated rebuilds raise no new notification.
                if (_instructionVideoSrc != value)
                {
                    _instructionVideoSrc = value;
                    OnPropertyChanged(nameof(InstructionVideoSrc));
                }
            }
        }

        private bool _showInstructionVideoMessage;
        public bool ShowInstructionVideoMessage
        {
            get => _showInstructionVideoMessage;
            set
            {
                _showInstructionVideoMessage = value;
                OnPropertyChanged(nameof(ShowInstructionVideoMessage));
            }
        }


        private bool _showProgressBar;
        public bool ShowProgressBar
        {
            get => _showProgressBar;
            set
            {
                _showProgressBar = value;
                OnPropertyChanged(nameof(ShowProgressBar));
            }
        }

        /// <summary>
        /// IsCooling, IsHeating and IsClamping are all cleared at the start of each rebuild's
        /// switch, and then at most one of them is set by the matching case.
        /// </summary>
        private bool _isCooling;
        public bool IsCooling
        {
            get => _isCooling;
            set
            {
                _isCooling = value;
                OnPropertyChanged(nameof(IsCooling));
            }
        }

        private bool _isHeating;
        public bool IsHeating
        {
            get => _isHeating;
            set
            {
                _isHeating = value;
                OnPropertyChanged(nameof(IsHeating));
            }
        }

        private bool _isClamping;
        public bool IsClamping
        {
            get => _isClamping;
            set
            {
                _isClamping = value;
                OnPropertyChanged(nameof(IsClamping));
            }
        }

        /// <summary>
        /// Holds its initial text until ResetTimer overwrites it. OnNavigatedTo and ClearDisplay
        /// both call ResetTimer before any step is shown.
        /// </summary>
        private string _stepRemainingTime = "12:34";
        public string StepRemainingTime
        {
            get => _stepRemainingTime;
            set
            {
                _stepRemainingTime = value;
                OnPropertyChanged(nameof(StepRemainingTime));
            }
        }


        /// <summary>
        /// A value from 0 upward, written by the timer handler and set back to 0 by ResetTimer.
        /// </summary>
        private double _stepPercentComplete;
        public double StepPercentComplete
        {
            get => _stepPercentComplete;
            set
            {
                _stepPercentComplete = value;
                OnPropertyChanged(nameof(StepPercentComplete));
            }
        }

        /// <summary>
        /// Ignores events for other instruments, and every event while InsData is unset. Otherwise
        /// the whole display is rebuilt.
        /// </summary>
        protected void OnProtocolChanged(Guid instrumentGuid)
        {
            if (InsData == null || instrumentGuid != _insData.InstrumentID)
            {
                return;
            }

            UpdateProtocolState();
        }
        /// <summary>
        /// Applies a new duration to the running step without touching its start time, so the next
        /// timer tick simply measures against the new length. The double is truncated to whole
        /// seconds, so 90.9 becomes 90. The active step's own DurationSeconds is written as well,
        /// so later reads of that step see the same length.
        /// </summary>
        protected void OnProtocolActiveStepDurationChanged((Guid InstrumentId, double Duration) data)
        {
            if (InsData == null || data.InstrumentId != _insData.InstrumentID)
            {
                return;
            }

            InsData.ActiveExperiment.Protocol.GetActiveProtocolStep().DurationSeconds = (int)data.Duration;
            _stepDuration = new TimeSpan(0, 0, (int)data.Duration);
        }

        /// <summary>
        /// Written by UpdateProtocolState (start and duration) and by the duration event (duration
        /// only). The timer handler only reads them.
        /// </summary>
        private DateTimeOffset _stepStartTime;
        private TimeSpan _stepDuration;

        /// <summary>
        /// Disables the timer first and then zeroes the readout and removes the video and its
        /// overlay. StepTitle and StepInstruction are left as they are.
        /// </summary>
        private void ClearDisplay()
        {
            _progressTimer.Enabled = false;
            ResetTimer();

            InstructionVideoSrc = null;
            ShowInstructionVideoMessage = false;
        }

        /// <summary>
        /// Zeroes only the displayed values. The stored start time and duration stay, so
        /// re-enabling the timer carries on from the wall clock.
        /// </summary>
        private void ResetTimer()
        {
            StepPercentComplete = 0;
            StepRemainingTime = "00:00";
        }

        /// <summary>
        /// Rebuilds every display property from the active operation and step. With no operation,
        /// the interface ID stays IDLE and falls through to the default branch.
        /// </summary>
        private void UpdateProtocolState()
        {
            var interfaceID = "IDLE";
            // Without an active experiment there is nothing to show, so the display is cleared and
            // the timer stopped.
            if (InsData == null || InsData.ActiveExperiment == null)
            {
                ClearDisplay();
                return;
            }
            var operation = InsData.ActiveProtocolOperation;
            // An operation with the no-operation interface ID ends the rebuild before anything
            // changes. The title, video, flags and timer keep whatever the previous operation set.
            if (operation?.InterfaceID == Common.DataModel.Protocol.ProtocolOperation.NoOperationInterfaceID) return;
            // StepTitle and StepInstruction are written only here, so with no operation they keep
            // their earlier text.
            if (operation != null)
            {
                interfaceID = operation.InterfaceID;
                StepTitle = operation?.Name;
                StepInstruction = operation?.Description;
            }
            var protocolStep = InsData.ActiveProtocolStep;
            if (protocolStep != null)
            {
                // Timing comes from the protocol step when it has both a start time and a
                // duration. Only otherwise does the operation's own start and duration drive the
                // progress bar.
                if (protocolStep.StartedTime != null && protocolStep.DurationSeconds != null)
                {
                    // If the timer is already running, the readout is not zeroed. A step change
                    // then just alters the values on the next tick, with no intermediate 0 and
                    // 00:00.
                    if (!_progressTimer.Enabled)
                    {
                        ResetTimer();
                    }

                    // Start the new step

                    _stepStartTime = protocolStep.StartedTime.Value;
                    // The duration is counted in whole seconds. For example, 150 gives 00:02:30,
                    // and the handler then shows 02:30 at the very start.
                    _stepDuration = new TimeSpan(0, 0, protocolStep.DurationSeconds.Value);
                    _progressTimer.Enabled = true;
                }
                else
                {
                    // Fallback for a step that lacks a start time or a duration: the operation
                    // supplies both. If the operation lacks either one too, the timer and the
                    // stored values stay as they were.
                    if (operation!=null)
                    {
                        if (operation.StartedTime != null && operation != null)
                        {
                            if (operation.DurationSeconds != null)
                            {
                                if (!_progressTimer.Enabled)
                                {
                                    ResetTimer();
                                }

                                // Start the new step

                                _stepStartTime = operation.StartedTime.Value;
                                _stepDuration = new TimeSpan(0, 0, operation.DurationSeconds.Value);
                                _progressTimer.Enabled = true;
                            }
                        }
                    }
                    
                }
            }
            else
            {
                // With no active step, the countdown is stopped and zeroed, whatever the operation
                // is.
                _progressTimer.Enabled = false;
                ResetTimer();
            }

            // The flags are cleared before the switch, so only the chosen case can set one. A case
            // that sets none leaves all three false.
            IsClamping = false;
            IsHeating = false;
            IsCooling = false;

            // Step defaults
            switch (interfaceID)
            {
                case "RESUME_EXPERIMENT":
                    // Show confirmation message
                    InstructionVideoSrc = new Uri("Resources/Videos/InstrumentBlur.mp4", UriKind.Relative);
                    ShowInstructionVideoMessage = true;
                    ShowProgressBar = false;
                    // The overlay message is the formatted resource string with the active
                    // experiment's name inserted.
                    InstructionVideoMessage = string.Format(BranoTroStrings.ResumeExperimentConfirmation, InsData.ActiveExperiment.ExperimentName);
                    break;

                // The door and cartridge-handling cases show a dedicated video with no overlay.
                // InstructionVideoMessage keeps its earlier text; only its show flag is cleared.
                case "OPEN_DOOR_WITH_CARTRIDGE":
                    // Show video of opening deck door
                    InstructionVideoSrc = new Uri("Resources/Videos/OpeningDoorWithCartridge.mp4", UriKind.Relative);
                    ShowInstructionVideoMessage = false;
                    ShowProgressBar = false;
                    break;

                case "OPEN_DOOR_NO_CARTRIDGE":
                    // Show video of opening deck door
                    InstructionVideoSrc = new Uri("Resources/Videos/OpeningDoorWithoutCartridge.mp4", UriKind.Relative);
                    ShowInstructionVideoMessage = false;
                    ShowProgressBar = false;
                    break;

                case "CLOSE_DOOR_WITH_CARTRIDGE":
                    // Show video of closing deck door
                    InstructionVideoSrc = new Uri("Resources/Videos/ClosingDoorWithCartridge.mp4", UriKind.Relative);
                    ShowInstructionVideoMessage = false;
                    ShowProgressBar = false;
                    break;

                case "CLOSE_DOOR_NO_CARTRIDGE":
                    // Show video of closing deck door
                    InstructionVideoSrc = new Uri("Resources/Videos/ClosingDoorWithoutCartridge.mp4", UriKind.Relative);
                    ShowInstructionVideoMessage = false;
                    ShowProgressBar = false;
                    break;

                case "INSERT_CARTRIDGE":
                    // Show video of inserting dry cartridge
                    InstructionVideoSrc = new Uri("Resources/Videos/InsertCartridge.mp4", UriKind.Relative);
                    ShowInstructionVideoMessage = false;
                    ShowProgressBar = false;
                    break;

                // Both interface IDs show the same removal video.
                case "REMOVE_CARTRIDGE":
                case "REMOVE_CARTRIDGE_PROMPT":
                    // Show video of removing cartridge
                    InstructionVideoSrc = new Uri("Resources/Videos/RemoveCartridge.mp4", UriKind.Relative);
                    ShowInstructionVideoMessage = false;
                    ShowProgressBar = false;
                    break;

                // Clamping and unclamping of either the cartridge or the core all set the clamping
                // flag. Only the message differs between clamping and unclamping.
                case "CLAMP_CARTRIDGE":
                    // Show in progress message
                    InstructionVideoSrc = new Uri("Resources/Videos/InstrumentBlur.mp4", UriKind.Relative);
                    InstructionVideoMessage = BranoTroStrings.ClampingInProgressInstructionMessage;
                    ShowInstructionVideoMessage = true;
                    IsClamping = true;
                    ShowProgressBar = false;
                    break;

                case "UNCLAMP_CARTRIDGE":
                    // Show in progress message
                    InstructionVideoSrc = new Uri("Resources/Videos/InstrumentBlur.mp4", UriKind.Relative);
                    InstructionVideoMessage = BranoTroStrings.UnclampingInProgressInstructionMessage;
                    ShowInstructionVideoMessage = true;
                    IsClamping = true;
                    ShowProgressBar = false;
                    break;

                case "CLAMP_CORE":
                    // Show in progress message
                    InstructionVideoSrc = new Uri("Resources/Videos/InstrumentBlur.mp4", UriKind.Relative);
                    InstructionVideoMessage = BranoTroStrings.ClampingInProgressInstructionMessage;
                    ShowInstructionVideoMessage = true;
                    IsClamping = true;
                    ShowProgressBar = false;
                    break;

                case "UNCLAMP_CORE":
                    // Show in progress message
                    InstructionVideoSrc = new Uri("Resources/Videos/InstrumentBlur.mp4", UriKind.Relative);
                    InstructionVideoMessage = BranoTroStrings.UnclampingInProgressInstructionMessage;
                    ShowInstructionVideoMessage = true;
                    IsClamping = true;
                    ShowProgressBar = false;
                    break;

                // Shutdown shows an in-progress message but sets none of the activity flags.
                case "SHUTDOWN_INSTRUMENT":
                    // Show in progress message
                    InstructionVideoSrc = new Uri("Resources/Videos/InstrumentBlur.mp4", UriKind.Relative);
                    InstructionVideoMessage = BranoTroStrings.ShuttingDownInProgressInstructionMessage;
                    ShowInstructionVideoMessage = true;
                    ShowProgressBar = false;
                    break;

                case "WAITING_FOR_TEMPERATURE":
                    // Show in progress message
                    InstructionVideoSrc = new Uri("Resources/Videos/InstrumentBlur.mp4", UriKind.Relative);
                    // The operation's own warning, when present, takes the place of the standard
                    // progress message. Only these branches read operation, and operation is
                    // non-null here because interfaceID only leaves IDLE when an operation exists.
                    if (!string.IsNullOrWhiteSpace(operation.OperationWarning))
                    {
                        InstructionVideoMessage = operation.OperationWarning;
                    }
                    else
                    {
                        InstructionVideoMessage = BranoTroStrings.TemperatureControlInProgressInstructionMessage;
                    }
                    ShowInstructionVideoMessage = true;
                    ShowProgressBar = true;
                    break;

                // Uses the cooling message and flag, as WAITING_FOR_COOL does. An operation
                // warning takes the place of the message here too.
                case "CONDITIONING_CORE":
                    // Show in progress message
                    InstructionVideoSrc = new Uri("Resources/Videos/InstrumentBlur.mp4", UriKind.Relative);
                    if (!string.IsNullOrWhiteSpace(operation.OperationWarning))
                    {
                        InstructionVideoMessage = operation.OperationWarning;
                    }
                    else
                    {
                        InstructionVideoMessage = BranoTroStrings.CoolingInProgressInstructionMessage;
                    }
                    ShowInstructionVideoMessage = true;
                    ShowProgressBar = true;
                    IsCooling = true;
                    break;

                case "WAITING_FOR_COOL":
                    // Show in progress message
                    InstructionVideoSrc = new Uri("Resources/Videos/InstrumentBlur.mp4", UriKind.Relative);
                    if (!string.IsNullOrWhiteSpace(operation.OperationWarning))
                    {
                        InstructionVideoMessage = operation.OperationWarning;
                    }
                    else
                    {
                        InstructionVideoMessage = BranoTroStrings.CoolingInProgressInstructionMessage;
                    }
                    ShowInstructionVideoMessage = true;
                    ShowProgressBar = true;
                    IsCooling = true;
                    break;

                // This is the only case that sets IsHeating.
                case "WAITING_FOR_WARM":
                    // Show in progress message
                    InstructionVideoSrc = new Uri("Resources/Videos/InstrumentBlur.mp4", UriKind.Relative);
                    if (!string.IsNullOrWhiteSpace(operation.OperationWarning))
                    {
                        InstructionVideoMessage = operation.OperationWarning;
                    }
                    else
                    {
                        InstructionVideoMessage = BranoTroStrings.HeatingInProgressInstructionMessage;
                    }
                    ShowInstructionVideoMessage = true;
                    ShowProgressBar = true;
                    IsHeating = true;
                    break;

                // The thermal protocol and post-run heating start, stop and resume cases show a
                // fixed message without a progress bar. Their IsClamping assignment matches the
                // value already cleared before the switch.
                case "START_THERMAL_PROTOCOL":
                    InstructionVideoSrc = new Uri("Resources/Videos/InstrumentBlur.mp4", UriKind.Relative);
                    InstructionVideoMessage = BranoTroStrings.StartThermalProtocolInstructionMessage;
                    ShowInstructionVideoMessage = true;
                    IsClamping = false;
                    ShowProgressBar = false;
                    break;

                case "STOP_THERMAL_PROTOCOL":
                    InstructionVideoSrc = new Uri("Resources/Videos/InstrumentBlur.mp4", UriKind.Relative);
                    InstructionVideoMessage = BranoTroStrings.StopThermalProtocolInstructionMessage;
                    ShowInstructionVideoMessage = true;
                    IsClamping = false;
                    ShowProgressBar = false;
                    break;

                // Shows the progress bar and allows a warning override, but sets none of the
                // heating, cooling or clamping flags.
                case "PRE_COLLECTION_TEMPERATURE":
                    InstructionVideoSrc = new Uri("Resources/Videos/InstrumentBlur.mp4", UriKind.Relative);
                    if (!string.IsNullOrWhiteSpace(operation.OperationWarning))
                    {
                        InstructionVideoMessage = operation.OperationWarning;
                    }
                    else
                    {
                        InstructionVideoMessage = BranoTroStrings.PreCollectionTemperatureInProgressInstructionMessage;
                    }
                    ShowInstructionVideoMessage = true;
                    ShowProgressBar = true;
                    break;


                case "START_POSTRUN_HEATING":
                    InstructionVideoSrc = new Uri("Resources/Videos/InstrumentBlur.mp4", UriKind.Relative);
                    InstructionVideoMessage = BranoTroStrings.StartingPostRunHeatingInstructionMessage;
                    ShowInstructionVideoMessage = true;
                    IsClamping = false;
                    ShowProgressBar = false;
                    break;


                case "STOP_POSTRUN_HEATING":
                    InstructionVideoSrc = new Uri("Resources/Videos/InstrumentBlur.mp4", UriKind.Relative);
                    InstructionVideoMessage = BranoTroStrings.StoppingPostRunHeatingInstructionMessage;
                    ShowInstructionVideoMessage = true;
                    IsClamping = false;
                    ShowProgressBar = false;
                    break;


                case "RESUME_POSTRUN_HEATING":
                    InstructionVideoSrc = new Uri("Resources/Videos/InstrumentBlur.mp4", UriKind.Relative);
                    InstructionVideoMessage = BranoTroStrings.ResumingPostRunHeatingInstructionMessage;
                    ShowInstructionVideoMessage = true;
                    IsClamping = false;
                    ShowProgressBar = false;
                    break;


                // Shows the progress bar with a fixed message. There is no warning override in
                // this case.
                case "LOAD_SAMPLE_INTO_CHANNEL":
                    // Show in progress message
                    InstructionVideoSrc = new Uri("Resources/Videos/InstrumentBlur.mp4", UriKind.Relative);
                    InstructionVideoMessage = BranoTroStrings.SampleLoadingInProgressInstructionMessage;
                    ShowInstructionVideoMessage = true;
                    ShowProgressBar = true;
                    break;

                case "STOP_SCAN":
                    InstructionVideoSrc = new Uri("Resources/Videos/InstrumentBlur.mp4", UriKind.Relative);
                    InstructionVideoMessage = BranoTroStrings.CompletingChannelScans;
                    ShowInstructionVideoMessage = true;
                    ShowProgressBar = false;
                    break;

                case "SCAN_3D":
                    InstructionVideoSrc = new Uri("Resources/Videos/InstrumentBlur.mp4", UriKind.Relative);
                    InstructionVideoMessage = BranoTroStrings.PerformingChannel3DScans;
                    ShowInstructionVideoMessage = true;
                    ShowProgressBar = false;
                    break;

                // Shows the InstrumentBlur video without any overlay message.
                case "CANCEL_EXPERIMENT":
                    InstructionVideoSrc = new Uri("Resources/Videos/InstrumentBlur.mp4", UriKind.Relative);
                    ShowInstructionVideoMessage = false;
                    ShowProgressBar = false;
                    break;

                case "COMPLETING_IMAGING_ANALYSIS":
                    InstructionVideoSrc = new Uri("Resources/Videos/InstrumentBlur.mp4", UriKind.Relative);
                    ShowInstructionVideoMessage = true;
                    InstructionVideoMessage = BranoTroStrings.CompletingImageAnalysis;
                    ShowProgressBar = false;
                    break;

                case "MOVE_STAGE_TO_POSITION":
                    InstructionVideoSrc = new Uri("Resources/Videos/InstrumentBlur.mp4", UriKind.Relative);
                    ShowInstructionVideoMessage = true;
                    InstructionVideoMessage = BranoTroStrings.INSTRUCTION_MovingStageToLockingPosition;
                    ShowProgressBar = false;
                    break;

                // Defaults
                default:
                    // Any interface ID not listed, IDLE included, removes the video and hides both
                    // the overlay and the progress bar. The timer is not stopped here, so a timed
                    // step keeps counting in the background.
                    InstructionVideoSrc = null;
                    ShowInstructionVideoMessage = false;
                    ShowProgressBar = false;
                    break;
            }
        }
    }
}
