/*
 * Keeps the instrument screen's bindable display state in step with the shared InstrumentData and
 * the ProtocolEngine. The constructor fills a table of display presets keyed by operation
 * interface ID, starts on the IDLE preset, subscribes to engine events and InstrumentData changes,
 * and sets up a 250 ms progress timer. Engine events funnel into UpdateProtocolState. It picks a
 * preset from the protocol and operation state, copies the preset's flags into the view properties
 * and records the step's start and length. The timer turns that start and length into
 * PercentageComplete and StepRemainingTime, and a scheduled-task event can also start it.
 */
using BranoTro.Common;
using BranoTro.Experiment;
using BranoTro.InsControl;
using BranoTro.InsProtocol;
using System;
using System.Collections.Generic;
using BranoTro.Common.Event;
using System.ComponentModel;
using BranoTro.Common.DataModel.Protocol;
using System.Xml.Serialization;
using System.Timers;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using BrineTo.DataModel;
using Prism.Events;
using Prism.Regions;
using BrineTo.Views;
using BranoTro.Common.Strings.Properties;
using static System.Net.Mime.MediaTypeNames;
using Unity;

namespace BrineTo.ViewModels
{
    public class InstrumentViewModel : BaseViewModel
    {
        #region Constructors

        /// <summary>
        /// Order matters here: CreateViewStates must fill the preset table before the IDLE lookup
        /// on the next line, or the dictionary indexer throws KeyNotFoundException.
        /// </summary>
        public InstrumentViewModel(IRegionManager regionManager) : base(regionManager)
        {
            _regionManager = regionManager;
            IsConnected = false;
            LCLog.Debug("InstrumentViewModel created");
            CreateViewStates();
            _activeOperationVM = operationInterfaceVMs["IDLE"];
            ConfigureProtocolEngine();
            InstrumentData.PropertyChanged += InstrumentData_PropertyChanged;
            _progressTimer = new Timer();
            _progressTimer.Enabled = false;
            // 1000 / 4 is integer division, giving a 250 ms interval; the timer stays disabled
            // until UpdateProtocolState or StartTimerForScheduledTask sets Enabled.
            _progressTimer.Interval = 1000 / 4;  // Update progress at 4 times a second.
            _progressTimer.Elapsed += _progressTimer_Elapsed;
            // The scheduled-task event passes a duration in seconds, which
            // StartTimerForScheduledTask turns into the same countdown and percentage display used
            // for protocol steps.
            EventAggregator.GetEvent<ScheduledTaskStartEvent>().Subscribe(StartTimerForScheduledTask);
        }

        #endregion

        #region Local Variables and Resources
        public static readonly log4net.ILog LCLog = log4net.LogManager.GetLogger("UI");
        private readonly IRegionManager _regionManager;
        /// <summary>
        /// Resolved from the Unity container on every access rather than stored, so the container's
        /// registration decides which aggregator instance is used each time.
        /// </summary>
        private IEventAggregator EventAggregator => UnityIoC.AppContainer.Resolve<IEventAggregator>();

        /// <summary>
        /// The constructor's PropertyChanged subscription and the handler's later reads each
        /// resolve through these getters, so they act on the same object only if the container
        /// returns the same instance on every call.
        /// </summary>
        public InstrumentData InstrumentData => UnityIoC.AppContainer.Resolve<InstrumentData>();
        public IInstrumentControl InstrumentControl => UnityIoC.AppContainer.Resolve<InstrumentControl>();
        public ProtocolEngine ProtocolEngine => UnityIoC.AppContainer.Resolve<ProtocolEngine>();

        bool _isConnected;
        OperationInterfaceVM _activeOperationVM;
        string _overlayMessage;
        string _errorMessageText;
        string _errorDetailText;
        string _errorResolutionText;
        bool _showErrorMessages;
        bool _showProgressRing;
        bool _showInstructionVideo;
        Uri _instructionVideoSrc;
        string _messageText;
        double _percentageComplete;
        Timer _progressTimer;
        /// <summary>
        /// The step start and length are written by UpdateProtocolState, the step-duration handler
        /// and StartTimerForScheduledTask, and read on every timer tick; until one of those runs
        /// they hold the DateTimeOffset default and TimeSpan.Zero.
        /// </summary>
        DateTimeOffset _stepStartTime = new DateTimeOffset();
        TimeSpan _stepDuration = new TimeSpan();
        bool _showOverlayMessage;
        /// <summary>
        /// Maps operation interface IDs and a few outcome keys (IDLE, COMPLETE, ERRORED, ABORTED)
        /// to display presets; UpdateProtocolState switches presets only for keys found here, so an
        /// unknown interface ID leaves the current preset showing.
        /// </summary>
        Dictionary<string, OperationInterfaceVM> operationInterfaceVMs = new Dictionary<string, OperationInterfaceVM>();

        /// <summary>
        /// Text shown before the first timer tick; after that each tick writes an mm:ss or h:mm:ss
        /// countdown, or a plus-prefixed overrun.
        /// </summary>
        string _stepRemainingTime = "00:00";
        List<string> _sampleNames = null;
        bool _isChannel1Checked;
        bool _isChannel2Checked;
        bool _isChannel3Checked;
        bool _isChannel4Checked;
        /// <summary>
        /// When true, time past the step's end is shown as a growing '+mm:ss' instead of stopping
        /// at 00:00; it is taken from the active step's AllowDurationOverrun and cleared when
        /// InstrumentData enters Pending.
        /// </summary>
        private bool _showTimerOverrun;

        #endregion

        #region Private Methods

        /// <summary>
        /// Builds every preset in one pass. Dictionary.Add throws ArgumentException on a repeated
        /// key, so each key must be unique and this must run only once per instance. Each preset
        /// sets only the flags it needs; the rest keep whatever OperationInterfaceVM initializes
        /// them to.
        /// </summary>
        private void CreateViewStates()
        {
            operationInterfaceVMs.Add("WAIT", new OperationInterfaceVM());
            // Door and cartridge-handling presets play an instruction video from a relative path
            // with the overlay text turned off.
            operationInterfaceVMs.Add("OPEN_DOOR_WITH_CARTRIDGE", new OperationInterfaceVM()
            {
                ShowInstructionVideo = true,
                ShowInstructionVideoMessage = false,
                InstructionVideoSrc = new Uri("Resources/Videos/OpeningDoorWithCartridge.mp4", UriKind.Relative)
            });

            operationInterfaceVMs.Add("OPEN_DOOR_NO_CARTRIDGE", new OperationInterfaceVM()
            {
                ShowInstructionVideo = true,
                ShowInstructionVideoMessage = false,
                InstructionVideoSrc = new Uri("Resources/Videos/OpeningDoorWithoutCartridge.mp4", UriKind.Relative)

            });

            operationInterfaceVMs.Add("CLOSE_DOOR_WITH_CARTRIDGE", new OperationInterfaceVM()
            {
                ShowInstructionVideo = true,
                ShowInstructionVideoMessage = false,
                InstructionVideoSrc = new Uri("Resources/Videos/ClosingDoorWithCartridge.mp4", UriKind.Relative)
            });

            operationInterfaceVMs.Add("CLOSE_DOOR_NO_CARTRIDGE", new OperationInterfaceVM()
            {
                ShowInstructionVideo = true,
                ShowInstructionVideoMessage = false,
                InstructionVideoSrc = new Uri("Resources/Videos/ClosingDoorWithoutCartridge.mp4", UriKind.Relative)

            });

            operationInterfaceVMs.Add("INSERT_CARTRIDGE", new OperationInterfaceVM()
            {
                ShowInstructionVideo = true,
                ShowInstructionVideoMessage = false,
                InstructionVideoSrc = new Uri("Resources/Videos/InsertCartridge.mp4", UriKind.Relative)

            });

            operationInterfaceVMs.Add("REMOVE_CARTRIDGE", new OperationInterfaceVM()
            {
                ShowInstructionVideo = true,
                ShowInstructionVideoMessage = false,
                InstructionVideoSrc = new Uri("Resources/Videos/RemoveCartridge.mp4", UriKind.Relative)
            });

            // The prompt uses the same video as REMOVE_CARTRIDGE but is kept under its own key so
            // an operation can select it by that ID.
            operationInterfaceVMs.Add("REMOVE_CARTRIDGE_PROMPT", new OperationInterfaceVM()
            {
                ShowInstructionVideo = true,
                ShowInstructionVideoMessage = false,
                InstructionVideoSrc = new Uri("Resources/Videos/RemoveCartridge.mp4", UriKind.Relative)
            });

            // The clamp, unclamp and shutdown presets play the same background video with an
            // overlay message and run details. The unclamp presets also set IsClamping true; only
            // the message text differs from the clamp presets.
            operationInterfaceVMs.Add("CLAMP_CARTRIDGE", new OperationInterfaceVM()
            {
                ShowInstructionVideo = true,
                ShowInstructionVideoMessage = true,
                InstructionVideoSrc = new Uri("Resources/Videos/InstrumentBlur.mp4", UriKind.Relative),
                InstructionVideoMessage = BranoTroStrings.ClampingInProgressInstructionMessage,
                IsClamping = true,
                IsCooling = false,
                IsHeating = false,
                ShowRunDetails = true,
            });

            operationInterfaceVMs.Add("UNCLAMP_CARTRIDGE", new OperationInterfaceVM()
            {
                ShowInstructionVideo = true,
                ShowInstructionVideoMessage = true,
                InstructionVideoSrc = new Uri("Resources/Videos/InstrumentBlur.mp4", UriKind.Relative),
                InstructionVideoMessage = BranoTroStrings.UnclampingInProgressInstructionMessage,
                IsClamping = true,
                IsCooling = false,
                IsHeating = false,
                ShowRunDetails = true,
            });

            operationInterfaceVMs.Add("CLAMP_CORE", new OperationInterfaceVM()
            {
                ShowInstructionVideo = true,
                ShowInstructionVideoMessage = true,
                InstructionVideoSrc = new Uri("Resources/Videos/InstrumentBlur.mp4", UriKind.Relative),
                InstructionVideoMessage = BranoTroStrings.ClampingInProgressInstructionMessage,
                IsClamping = true,
                IsCooling = false,
                IsHeating = false,
                ShowRunDetails = true,
            });

            operationInterfaceVMs.Add("UNCLAMP_CORE", new OperationInterfaceVM()
            {
                ShowInstructionVideo = true,
                ShowInstructionVideoMessage = true,
                InstructionVideoSrc = new Uri("Resources/Videos/InstrumentBlur.mp4", UriKind.Relative),
                InstructionVideoMessage = BranoTroStrings.UnclampingInProgressInstructionMessage,
                IsClamping = true,
                IsCooling = false,
                IsHeating = false,
                ShowRunDetails = true,
            });

            operationInterfaceVMs.Add("SHUTDOWN_INSTRUMENT", new OperationInterfaceVM()
            {
                ShowInstructionVideo = true,
                ShowInstructionVideoMessage = true,
                InstructionVideoSrc = new Uri("Resources/Videos/InstrumentBlur.mp4", UriKind.Relative),
                InstructionVideoMessage = BranoTroStrings.ShuttingDownInProgressInstructionMessage,
                IsClamping = false,
                IsCooling = false,
                IsHeating = false,
                ShowRunDetails = true
            });

            // Temperature-wait presets show the progress ring and relabel the next button to
            // Continue; the cooling and warming variants add IsCooling or IsHeating.
            operationInterfaceVMs.Add("WAITING_FOR_TEMPERATURE", new OperationInterfaceVM()
            {
                NextButtonLabel = BranoTroStrings.ContinueButtonLabel,
                ShowProgressRing = true,
            });

            operationInterfaceVMs.Add("CONDITIONING_CORE", new OperationInterfaceVM()
            {
                NextButtonLabel = BranoTroStrings.ContinueButtonLabel,
                IsCooling = true,
                ShowProgressRing = true,
            });

            operationInterfaceVMs.Add("WAITING_FOR_COOL", new OperationInterfaceVM()
            {
                NextButtonLabel = BranoTroStrings.ContinueButtonLabel,
                IsCooling = true,
                ShowProgressRing = true,
            });

            operationInterfaceVMs.Add("WAITING_FOR_WARM", new OperationInterfaceVM()
            {
                NextButtonLabel = BranoTroStrings.ContinueButtonLabel,
                IsHeating = true,
                ShowProgressRing = true
            });

            operationInterfaceVMs.Add("PRE_COLLECTION_TEMPERATURE", new OperationInterfaceVM()
            {
                NextButtonLabel = BranoTroStrings.ContinueButtonLabel,
                ShowProgressRing = true
            });

            // The thermal-protocol and post-run heating start, stop and resume presets only force
            // the progress ring off.
            operationInterfaceVMs.Add("START_THERMAL_PROTOCOL", new OperationInterfaceVM()
            {
                ShowProgressRing = false,
            });

            operationInterfaceVMs.Add("STOP_THERMAL_PROTOCOL", new OperationInterfaceVM()
            {
                ShowProgressRing = false,
            });

            // Cancelling shows the background video but sets no overlay message and hides the
            // ring.
            operationInterfaceVMs.Add("CANCEL_EXPERIMENT", new OperationInterfaceVM()
            {
                ShowInstructionVideo = true,
                InstructionVideoSrc = new Uri("Resources/Videos/InstrumentBlur.mp4", UriKind.Relative),
                ShowProgressRing = false
            });

            operationInterfaceVMs.Add("START_POSTRUN_HEATING", new OperationInterfaceVM()
            {
                ShowProgressRing = false,
            });

            operationInterfaceVMs.Add("STOP_POSTRUN_HEATING", new OperationInterfaceVM()
            {
                ShowProgressRing = false,
            });

            operationInterfaceVMs.Add("RESUME_POSTRUN_HEATING", new OperationInterfaceVM()
            {
                ShowProgressRing = false,
            });

            // Dispensing shows the video together with the pipette-samples view.
            operationInterfaceVMs.Add("DISPENSE_SAMPLES", new OperationInterfaceVM()
            {
                ShowInstructionVideo = true,
                ShowPipetteSamples = true,
            });

            operationInterfaceVMs.Add("LOAD_SAMPLE_INTO_CHANNEL", new OperationInterfaceVM()
            {
                ShowProgressRing = true
            });

            operationInterfaceVMs.Add("ADVANCE_SAMPLE_IN_CHANNEL", new OperationInterfaceVM()
            {
                ShowProgressRing = true
            });

            // Imaging and scan presets set IsRunning; the quick image, full scan, reset and flow
            // presets also keep the progress ring visible.
            operationInterfaceVMs.Add("INIT_LEVITATION", new OperationInterfaceVM()
            {
                ShowProgressRing = false,
                IsRunning = true
            });

            operationInterfaceVMs.Add("QUICK_IMAGE", new OperationInterfaceVM()
            {
                ShowProgressRing = true,
                IsRunning = true
            });

            operationInterfaceVMs.Add("FULL_SCAN", new OperationInterfaceVM()
            {
                ShowProgressRing = true,
                IsRunning = true
            });

            // The scan-completion and 3D-scan presets overlay a progress message on the background
            // video and show run details.
            operationInterfaceVMs.Add("STOP_SCAN", new OperationInterfaceVM()
            {
                ShowInstructionVideo = true,
                ShowInstructionVideoMessage = true,
                InstructionVideoSrc = new Uri("Resources/Videos/InstrumentBlur.mp4", UriKind.Relative),
                InstructionVideoMessage = BranoTroStrings.CompletingChannelScans,
                ShowRunDetails = true
            });

            operationInterfaceVMs.Add("SCAN_3D", new OperationInterfaceVM()
            {
                ShowInstructionVideo = true,
                ShowInstructionVideoMessage = true,
                InstructionVideoSrc = new Uri("Resources/Videos/InstrumentBlur.mp4", UriKind.Relative),
                InstructionVideoMessage = BranoTroStrings.PerformingChannel3DScans,
                ShowRunDetails = true
            });

            // The prescan, resume-scan and detection presets play the background video without
            // overlay text, with IsRunning set and the ring hidden.
            operationInterfaceVMs.Add("PRESCAN_CARTRIDGE", new OperationInterfaceVM()
            {
                ShowInstructionVideo = true,
                InstructionVideoSrc = new Uri("Resources/Videos/InstrumentBlur.mp4", UriKind.Relative),
                ShowProgressRing = false,
                IsRunning = true
            });

            operationInterfaceVMs.Add("RESUME_SCAN_CARTRIDGE", new OperationInterfaceVM()
            {
                ShowInstructionVideo = true,
                InstructionVideoSrc = new Uri("Resources/Videos/InstrumentBlur.mp4", UriKind.Relative),
                ShowProgressRing = false,
                IsRunning = true
            });


            operationInterfaceVMs.Add("DETECT_CORE_FIDUCIALS", new OperationInterfaceVM()
            {
                ShowInstructionVideo = true,
                InstructionVideoSrc = new Uri("Resources/Videos/InstrumentBlur.mp4", UriKind.Relative),
                ShowProgressRing = false,
                IsRunning = true
            });

            operationInterfaceVMs.Add("DETECT_CORE_MAGNETS", new OperationInterfaceVM()
            {
                ShowInstructionVideo = true,
                InstructionVideoSrc = new Uri("Resources/Videos/InstrumentBlur.mp4", UriKind.Relative),
                ShowProgressRing = false,
                IsRunning = true
            });

            operationInterfaceVMs.Add("RESET_SCAN", new OperationInterfaceVM()
            {
                ShowProgressRing = true,
                IsRunning = true
            });

            operationInterfaceVMs.Add("FLOW_SAMPLES", new OperationInterfaceVM()
            {
                ShowProgressRing = true,
                IsRunning = true
            });

            // IDLE is UpdateProtocolState's default key and the constructor's starting preset. A
            // protocol in the PENDING state maps to IDLE rather than to the PENDING key.
            operationInterfaceVMs.Add("IDLE", new OperationInterfaceVM());

            operationInterfaceVMs.Add("PENDING", new OperationInterfaceVM());

            // Outcome presets relabel the next button to Done; UpdateProtocolState selects ERRORED
            // and ABORTED directly from the protocol state.
            operationInterfaceVMs.Add("CANCELLED", new OperationInterfaceVM()
            {
                NextButtonLabel = BranoTroStrings.DoneButtonLabel
            });

            operationInterfaceVMs.Add("ABORTED", new OperationInterfaceVM()
            {
                NextButtonLabel = BranoTroStrings.DoneButtonLabel
            });

            operationInterfaceVMs.Add("ERRORED", new OperationInterfaceVM()
            {
                NextButtonLabel = BranoTroStrings.DoneButtonLabel
            });

            // Selected when the protocol reaches COMPLETED; it keeps run details visible.
            operationInterfaceVMs.Add("COMPLETE", new OperationInterfaceVM() { ShowRunDetails = true});

            operationInterfaceVMs.Add("COMPLETING_IMAGING_ANALYSIS", new OperationInterfaceVM() { ShowInstructionVideo = true, ShowInstructionVideoMessage = true, InstructionVideoSrc = new Uri("Resources/Videos/InstrumentBlur.mp4", UriKind.Relative), InstructionVideoMessage = BranoTroStrings.CompletingImageAnalysis, ShowRunDetails = true });
        }

        /// <summary>
        /// Reacts to two InstrumentData properties by name. InstrumentState drives the message,
        /// overlay, video and error fields, and ActiveExperiment rebuilds the per-channel sample
        /// names and channel flags. Any other property name is ignored.
        /// </summary>
        private void InstrumentData_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "InstrumentState")
            {
                // Cleared first so that only the Error branch below turns the error panel back on;
                // every other state change hides it.
                ShowErrorMessages = false;

                // Each branch compares against one state; a state not matched below leaves
                // everything except ShowErrorMessages as it was.
                if (InstrumentData.InstrumentState == DataModel.InstrumentState.RefillRequested)
                {
                    MessageText = BranoTroStrings.SystemUnlockedMessage;
                    OverlayMessage = BranoTroStrings.SystemIfNotUnlockedMessage;
                    ShowInstructionVideo = true;
                    ShowOverlayMessage = true;
                }
                else if (InstrumentData.InstrumentState == DataModel.InstrumentState.Initializing)
                {
                    MessageText = "";
                    OverlayMessage = "";
                    ShowInstructionVideo = false;
                    ShowOverlayMessage = false;
                }
                else if (InstrumentData.InstrumentState == DataModel.InstrumentState.Warning)
                {
                    // Warning keeps the current MessageText and only hides the overlay and the
                    // video.
                    OverlayMessage = "";
                    ShowInstructionVideo = false;
                    ShowOverlayMessage = false;
                }
                else if (InstrumentData.InstrumentState == DataModel.InstrumentState.Pending)
                {
                    // Pending shows the pending title with the progress ring in place of the video
                    // and overlay.
                    OverlayMessage = "";
                    MessageText = BranoTroStrings.PendingTitle;
                    ShowInstructionVideo = false;
                    ShowOverlayMessage = false;
                    ShowProgressRing = true;
                    // With overrun turned off, any tick after the step ends shows 100% and 00:00
                    // rather than a '+' count.
                    _showTimerOverrun = false;
                }
                else if (InstrumentData.InstrumentState == DataModel.InstrumentState.Error)
                {
                    // The three error texts are copied from InstrumentData only at this moment; a
                    // later change to them alone does not reach the view until InstrumentState
                    // changes again.
                    ShowErrorMessages = true;
                    ErrorMessageText = InstrumentData.ErrorText;
                    ErrorDetailText = InstrumentData.ErrorDetailedText;
                    ErrorResolutionText = InstrumentData.ErrorResolutionText;
                    MessageText = "";
                    OverlayMessage = "";
                    ShowInstructionVideo = false;
                    ShowOverlayMessage = false;
                }
                else if (InstrumentData.InstrumentState == DataModel.InstrumentState.Idle)
                {
                    MessageText = "";
                    OverlayMessage = "";
                    ShowInstructionVideo = false;
                    ShowOverlayMessage = false;
                }
                else if (InstrumentData.InstrumentState == DataModel.InstrumentState.Running)
                {
                    // Running re-derives the display from the active experiment's protocol. A null
                    // experiment passes null, which takes UpdateProtocolState's idle-message path.
                    // The ring is then forced off, overriding whatever the preset chose.
                    UpdateProtocolState(InstrumentData.ActiveExperiment?.Protocol);
                    ShowProgressRing = false;
                }
            }

            if (e.PropertyName == "ActiveExperiment")
            {
                if (InstrumentData.ActiveExperiment != null)
                {
                    // A null sample list leaves SampleNames and all channel flags untouched.
                    if (InstrumentData.ActiveExperiment.Samples != null)
                    {
                        var sampleNames = new List<string>();

                        // Example: samples [named 'A', null, enabled with an empty name, disabled]
                        // give names ['A', 'Not used', 'Untitled', 'Not used'] and channel flags
                        // true, false, true, false.
                        for (int i = 0; i < InstrumentData.ActiveExperiment.Samples.Count; i++)
                        {
                            // Used for configuring UI
                            var checkForUse = true;

                            if (InstrumentData.ActiveExperiment.Samples[i] == null ||
                                InstrumentData.ActiveExperiment.Samples[i].Enabled == false)
                            {
                                sampleNames.Add("Not used");
                                checkForUse = false;
                            }
                            else if (string.IsNullOrEmpty(InstrumentData.ActiveExperiment.Samples[i].Name))
                            {
                                sampleNames.Add("Untitled");
                            }
                            else
                            {
                                sampleNames.Add(InstrumentData.ActiveExperiment.Samples[i].Name);
                            }

                            // Only indexes 0 to 3 map to channel flags. Extra samples still get
                            // names, and with fewer than four samples the remaining flags keep
                            // their earlier values.
                            switch (i)
                            {
                                case 0:
                                    IsChannel1Checked = checkForUse;
                                    break;

                                case 1:
                                    IsChannel2Checked = checkForUse;
                                    break;

                                case 2:
                                    IsChannel3Checked = checkForUse;
                                    break;

                                case 3:
                                    IsChannel4Checked = checkForUse;
                                    break;
                            }
                        }

                        // Published once after the loop, so the view receives the complete list in
                        // a single assignment.
                        SampleNames = sampleNames;
                    }
                }
            }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Set only from the preset table, in the constructor and in UpdateProtocolState.
        /// UpdateProtocolState then copies the preset's video, overlay and ring settings into this
        /// view model's own properties.
        /// </summary>
        public OperationInterfaceVM ActiveOperationVM
        {
            get
            {
                return _activeOperationVM;
            }
            set
            {
                SetProperty(ref _activeOperationVM, value);
            }
        }
        public string OverlayMessage
        {
            get
            {
                return _overlayMessage;
            }
            set
            {
                SetProperty(ref _overlayMessage, value);
            }
        }
        public bool ShowProgressRing
        {
            get
            {
                return _showProgressRing;
            }
            set
            {
                SetProperty(ref _showProgressRing, value);
            }
        }

        public bool ShowErrorMessages
        {
            get
            {
                return _showErrorMessages;
            }
            set
            {
                SetProperty(ref _showErrorMessages, value);
            }
        }

        public bool ShowInstructionVideo
        {
            get
            {
                return _showInstructionVideo;
            }
            set
            {
                SetProperty(ref _showInstructionVideo, value);
            }
        }

        public bool ShowOverlayMessage
        {
            get
            {
                return _showOverlayMessage;
            }
            set
            {
                SetProperty(ref _showOverlayMessage, value);
            }
        }
        /// <summary>
        /// Uri's equality operator compares URIs by value, so assigning an equivalent Uri, or null
        /// over null, raises no notification.
        /// </summary>
        public Uri InstructionVideoSrc
        {
            get
            {
                return _instructionVideoSrc;
            }
            set
            {
                if (_instructionVideoSrc != value)
                {
                    _instructionVideoSrc = value;
                    OnPropertyChanged("InstructionVideoSrc");                    
                }
            }
        }
        /// <summary>
        /// Written on each timer tick with a countdown, a fixed 00:00 or a plus-prefixed overrun
        /// string.
        /// </summary>
        public string StepRemainingTime
        {
            get
            {
                return _stepRemainingTime;
            }
            set
            {
                SetProperty(ref _stepRemainingTime, value);
                OnPropertyChanged("StepRemainingTime");
            }
        }

        /// <summary>
        /// Runs every 250 ms while enabled. Remaining time is the step length minus the time since
        /// the recorded start. Example: a 120 s step started 30 s ago leaves 90 s, so
        /// PercentageComplete is 100 − 90/120×100 = 25 and StepRemainingTime is '01:30'.
        /// </summary>
        private void _progressTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var timeRemaining = _stepDuration - (DateTimeOffset.Now - _stepStartTime);

            if (timeRemaining > TimeSpan.Zero)
            {
                PercentageComplete = 100 - timeRemaining.TotalSeconds / _stepDuration.TotalSeconds * 100;

                // Below one hour the hours field is dropped; 1 h 5 min remaining shows as
                // '1:05:00'.
                if (timeRemaining.TotalHours < 1)
                {
                    StepRemainingTime = timeRemaining.ToString(@"mm\:ss");
                }
                else
                {
                    StepRemainingTime = timeRemaining.ToString(@"h\:mm\:ss");
                }
            }
            else
            {
                // Remaining time is zero or negative here. Custom TimeSpan formats omit the sign,
                // so 75 s past the end shows as '+01:15', and 1 h 2 min 3 s past shows as
                // '+1:02:03'. Exactly zero with overrun on shows '+00:00'.
                if (_showTimerOverrun)
                {
                    PercentageComplete = 100;

                    if (timeRemaining.TotalHours > -1)
                    {
                        StepRemainingTime = $"+{timeRemaining.ToString(@"mm\:ss")}";
                    }
                    else
                    {
                        StepRemainingTime = $"+{timeRemaining.ToString(@"h\:mm\:ss")}";
                    }
                }
                else
                {
                    // Without overrun the display holds at 100% and 00:00, and each later tick
                    // writes the same values again.
                    PercentageComplete = 100;
                    StepRemainingTime = "00:00";
                }
            }
        }
        /// <summary>
        /// Operation, step and every lifecycle event share one handler, so each of them recomputes
        /// the full display from the protocol. Only step-duration changes and display-information
        /// messages take separate routes.
        /// </summary>
        private void ConfigureProtocolEngine()
        {
            ProtocolEngine.ActiveOperationChanged += ProtocolEngine_ProtocolUpdated;
            ProtocolEngine.ActiveStepChanged += ProtocolEngine_ProtocolUpdated;
            ProtocolEngine.ActiveStepDurationChanged += ProtocolEngine_ProtocolStepDurationUpdated;

            ProtocolEngine.ProtocolStarted += ProtocolEngine_ProtocolUpdated;
            ProtocolEngine.ProtocolCompleted += ProtocolEngine_ProtocolUpdated;
            ProtocolEngine.ProtocolCancelled += ProtocolEngine_ProtocolUpdated;
            ProtocolEngine.ProtocolAborted += ProtocolEngine_ProtocolUpdated;
            ProtocolEngine.ProtocolErrored += ProtocolEngine_ProtocolUpdated;
            ProtocolEngine.ProtocolChanged += ProtocolEngine_ProtocolUpdated;
            ProtocolEngine.UpdateDisplayInformation += ProtocolEngine_UpdateDisplayInformation;
        }
        /// <summary>
        /// Derives the protocol display in three phases. It chooses a preset key from the protocol
        /// and operation state, setting MessageText and step timing along the way. It then switches
        /// ActiveOperationVM to that preset. Finally it copies overlay, video and ring settings
        /// from the preset unless an operation warning or an abort overrides them. Called from
        /// every protocol engine event it handles and from the Running instrument state.
        /// </summary>
        private void UpdateProtocolState(InstrumentProtocol protocol)
        {

            // With no protocol, only the Running state resets progress and shows the idle message;
            // all other fields, including the active preset, stay as they were.
            if (protocol == null)
            {
                //NOTE:  Default to idle protocol.
                if (InstrumentData.InstrumentState == DataModel.InstrumentState.Running)
                {
                    PercentageComplete = 0;
                    MessageText = BranoTroStrings.ProtocolRunningStateIdle;
                }

                return;

            }

            var activeProtocolOperation = protocol.GetActiveProtocolOperation();
            string vmKey = "IDLE";

            // In the Warning or Pending instrument states the protocol state is not examined, so
            // the key stays IDLE and MessageText is left as it is.
            if (InstrumentData.InstrumentState != DataModel.InstrumentState.Warning &&
                InstrumentData.InstrumentState != DataModel.InstrumentState.Pending)
            {
                if (protocol.State==(ProtocolState.PENDING))
                {
                    vmKey = "IDLE";
                    MessageText = BranoTroStrings.ProtocolRunningStateIdle;
                }
                else if (protocol.State == (ProtocolState.COMPLETED))
                {
                    vmKey = "COMPLETE";

                    if (ConfigurationProtocolNames.IsConfigurationProtocol(protocol.Name))
                    {
                        MessageText = BranoTroStrings.ProtocolComplete;
                    }
                    else
                    {
                        MessageText = BranoTroStrings.RunComplete;
                    }
                }
                else if (protocol.State == (ProtocolState.ERRORED))
                {
                    MessageText = protocol.Error;
                    vmKey = "ERRORED";
                }
                else if (protocol.State == (ProtocolState.ABORTED))
                {
                    vmKey = "ABORTED";
                    MessageText = BranoTroStrings.ProtocolRunningStateAborted;
                }
                else if (protocol.State == (ProtocolState.CANCELLED))
                {
                    // The cancelled branch sets only the message; vmKey stays IDLE, so the IDLE
                    // preset is selected.
                    if (ConfigurationProtocolNames.IsConfigurationProtocol(protocol.Name))
                    {
                        MessageText = BranoTroStrings.ProtocolCanceledTitle;
                    }
                    else
                    {
                        MessageText = BranoTroStrings.RunCanceledTitle;
                    }

                }
                else if (protocol.State == (ProtocolState.RUNNING))
                {
                    //NOTE:  If the operation is NO_OPERATION then ignore it
                    if (activeProtocolOperation == null || activeProtocolOperation?.InterfaceID == ProtocolOperation.NoOperationInterfaceID)
                    {
                        // Returning here keeps the previous preset, message and overlay in place
                        // while no real operation is active.
                        return;
                    }

                    // The operation's interface ID doubles as the preset key. Example: an
                    // operation with InterfaceID 'QUICK_IMAGE' selects the preset that shows the
                    // ring with IsRunning set.
                    vmKey = activeProtocolOperation.InterfaceID;
                    MessageText = activeProtocolOperation.Name;
                    var activeStep = protocol.GetActiveProtocolStep();

                    if (activeStep != null)
                    {
                        if (activeStep.StartedTime.HasValue)
                        {
                            // A step without StartedTime keeps the start recorded earlier, so the
                            // countdown is measured from that earlier start.
                            _stepStartTime = activeStep.StartedTime.Value;
                        }
                    }

                    if (activeStep != null)
                    {
                        if (activeStep.DurationSeconds.HasValue)
                        {
                            // Duration arrives in whole seconds, and the timer is enabled only for
                            // steps that report one. AllowDurationOverrun must be exactly true;
                            // null or false leaves overrun off.
                            _stepDuration = new TimeSpan(0, 0, activeStep.DurationSeconds.Value);
                            _showTimerOverrun = activeStep.AllowDurationOverrun == true;
                            _progressTimer.Enabled = true;
                        }
                    }
                }
                else
                {
                    // Any other protocol state clears the message and keeps the IDLE key.
                    MessageText = string.Empty;
                }
            }

            //NOTE:  Since default is IDLE lets check if it exists before setting it.
            if (vmKey != null)
            {
                // A key missing from the table leaves ActiveOperationVM unchanged instead of
                // throwing.
                if (operationInterfaceVMs.ContainsKey(vmKey))
                {
                    ActiveOperationVM = operationInterfaceVMs[vmKey];
                }
            }

            // Copied before the override checks so the video source follows the selected preset
            // even when the warning branch below returns early.
            InstructionVideoSrc = ActiveOperationVM?.InstructionVideoSrc;
            if (!string.IsNullOrWhiteSpace(activeProtocolOperation?.OperationWarning))
            {
                // A warning shows only while the operation's next command is enabled, and a null
                // command counts as disabled. The warning then replaces the preset's overlay,
                // hides the ring, forces the video on and skips the preset copy below.
                if (activeProtocolOperation.NextCommand?.Enabled??false)
                {
                    OverlayMessage = activeProtocolOperation.OperationWarning;
                    ShowOverlayMessage = true;
                    ShowProgressRing = false;
                    ShowInstructionVideo = true;
                    return;
                }
            }

            // An aborted operation puts abort instructions in the overlay but leaves the ring and
            // video flags as they were.
            if (activeProtocolOperation?.State == (ProtocolState.ABORTED))
            {
                ShowOverlayMessage = true;
                OverlayMessage = BranoTroStrings.ProtocolAbortedInstructions;
            }
            else
            {
                // Otherwise the preset alone sets ring, overlay text and video visibility; a
                // missing preset makes the flags false.
                ShowProgressRing = ActiveOperationVM?.ShowProgressRing ?? false;
                OverlayMessage = ActiveOperationVM?.InstructionVideoMessage;
                ShowOverlayMessage = ActiveOperationVM?.ShowInstructionVideoMessage ?? false;
                ShowInstructionVideo = ActiveOperationVM?.ShowInstructionVideo ?? false;
            }
        }

        /// <summary>
        /// Only the message part of the tuple is used; the temperature setting is not read.
        /// </summary>
        private void ProtocolEngine_UpdateDisplayInformation(object sender, (Temperature temperatureSetting, string message) data)
        {
            MessageText = data.message;
        }

        private void ProtocolEngine_ProtocolUpdated(object sender, ProtocolEngineEventArgs e)
        {
            UpdateProtocolState(e.InstrumentProtocol);
        }

        /// <summary>
        /// Changes only the length, not the start time, so the next tick recomputes progress
        /// against the new length. Example: a 60 s step extended to 90 s at 30 s elapsed drops from
        /// 50% to about 33%.
        /// </summary>
        private void ProtocolEngine_ProtocolStepDurationUpdated(object sender, ProtocolEngineEventArgs e)
        {
            var activeStep = e.InstrumentProtocol.GetActiveProtocolStep();

            if (activeStep.DurationSeconds.HasValue)
            {
                _stepDuration = new TimeSpan(0, 0, activeStep.DurationSeconds.Value);
            }
        }

        /// <summary>
        /// Times from now rather than from a protocol step. The cast truncates, so 12.9 gives a 12
        /// s countdown, and overrun display keeps whatever _showTimerOverrun last held.
        /// </summary>
        private void StartTimerForScheduledTask(double duration)
        {
            _stepStartTime = DateTimeOffset.Now;
            _stepDuration = new TimeSpan(0, 0, (int)duration);
            _progressTimer.Enabled = true;
        }

        /// <summary>
        /// One display name per experiment sample in sample order; null until an ActiveExperiment
        /// with a non-null sample list has been seen.
        /// </summary>
        public List<string> SampleNames
        {
            get { return _sampleNames; }
            set
            {

                SetProperty(ref _sampleNames, value);
                OnPropertyChanged("SampleNames");
            }
        }

        /// <summary>
        /// Each channel flag is true when the matching sample exists and is enabled; the flags are
        /// set only from the ActiveExperiment handler.
        /// </summary>
        public bool IsChannel1Checked
        {
            get { return _isChannel1Checked; }
            set
            {
                SetProperty(ref _isChannel1Checked, value);
                OnPropertyChanged("IsChannel1Checked");
            }
        }

        public bool IsChannel2Checked
        {
            get { return _isChannel2Checked; }
            set
            {

                SetProperty(ref _isChannel2Checked, value);
                OnPropertyChanged("IsChannel2Checked");
            }
        }

        public bool IsChannel3Checked
        {
            get { return _isChannel3Checked; }
            set
            {

                SetProperty(ref _isChannel3Checked, value);
                OnPropertyChanged("IsChannel3Checked");
            }
        }

        public bool IsChannel4Checked
        {
            get { return _isChannel4Checked; }
            set
            {

                SetProperty(ref _isChannel4Checked, value);
                OnPropertyChanged("IsChannel4Checked");
            }
        }

        /// <summary>
        /// Set false in the constructor; nothing in this class changes it afterwards.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return _isConnected;
            }
            set
            {
                SetProperty(ref _isConnected, value);
            }
        }
        /// <summary>
        /// Main status line, written by instrument state changes, UpdateProtocolState and the
        /// engine's display-information event; whichever runs last decides the text.
        /// </summary>
        public string MessageText
        {
            get
            {
                return _messageText;
            }
            set
            {
                SetProperty(ref _messageText, value);
            }
        }
        /// <summary>
        /// Refreshed only when InstrumentState becomes Error, together with the detail and
        /// resolution texts.
        /// </summary>
        public string ErrorMessageText
        {
            get
            {
                return _errorMessageText;
            }
            set
            {
                SetProperty(ref _errorMessageText, value);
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
                SetProperty(ref _errorDetailText, value);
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
                SetProperty(ref _errorResolutionText, value);
            }
        }

        /// <summary>
        /// Written by the timer handler, held at 100 once the step ends, and reset to 0 on
        /// UpdateProtocolState's null-protocol path while Running.
        /// </summary>
        public double PercentageComplete
        {
            get
            {
                return _percentageComplete;
            }
            set
            {
                SetProperty(ref _percentageComplete, value);
                OnPropertyChanged("PercentageComplete");
            }
        }
        #endregion
    }

}
