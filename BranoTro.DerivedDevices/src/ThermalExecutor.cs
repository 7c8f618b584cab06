/*
 * Runs a temperature-control protocol on a worker thread as a list of thermal steps repeated over
 * a number of cycles. It drives the device through ITecTemperature parameter reads and writes and
 * records each action as a ThermalStepEvent on an ExecutedTemperatureControlProtocol.
 * RunThermalProtocols starts ExecuteProtocol through Task.Run. For each step, ExecuteProtocol
 * works out set-points and ready ranges, applies ramp rate, set-point and fan, then calls the wait
 * methods in a fixed order (object temperature, fan, heat sink, agreement) before a regulated or
 * plain hold. Public query methods read instance fields that the worker keeps updating, such as
 * the temperature-reached flags, the deviation and the remaining-time estimate. The
 * CancellationTokenSource field doubles as the running flag: cancelling it, or setting the
 * pre-collection flag through ContinueToPreCollection, makes the wait and hold loops exit at their
 * next check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.IO;

using Unity;
using Prism.Events;
using log4net;

using BranoTro.ExceptionHandler;
using BranoTro.Common;
using BranoTro.Common.DataModel;
using BranoTro.Common.Extensions;
using BranoTro.TecTemperature;

using BrineTo.DataModel;
using BranoTro.Common.OS;
using BranoTro.Common.Event;

namespace BranoTro.DerivedDevices
{
    public class ThermalExecutor
    {
        /// <summary>
        /// Resolved from the application container on every access rather than once in the
        /// constructor, so each publish goes through whatever aggregator the container returns at
        /// that moment.
        /// </summary>
        private IEventAggregator EventAggregator => 
            (IEventAggregator)UnityContainerExtensions.Resolve(UnityIoC.AppContainer, typeof(IEventAggregator));
        
        /// <summary>
        /// General progress messages go to the FunctModule logger, while step and remaining-time
        /// details go to the static Data logger, which all instances share.
        /// </summary>
        private readonly ILog LCLog = LogManager.GetLogger("FunctModule");
        static private readonly ILog LCDataLog = LogManager.GetLogger("Data");
        /// <summary>
        /// When false, a non-zero TEC error code found after a step is ignored instead of stopping
        /// the run with a system error. RunThermalProtocols sets it back to true at the start of
        /// every run, so a call to EnableReportTECInternalErrors only lasts until the next run
        /// begins.
        /// </summary>
        private bool _reportInternalErrors = true;

        // number of ms between polls when waiting for a threshold event
        private const int _updateInterval = 1000;
        /// <summary>
        /// During incubation holds the wait is split into _incubationUpdateInterval /
        /// _updateInterval = 10 sleeps of one second, so the hold condition is checked every ten
        /// seconds. The pre-collection flag is still checked every second.
        /// </summary>
        private const int _incubationUpdateInterval = 10000;
        // number of ms between log records when waiting for a threshold event
        private const int _logInterval = 60000;

        // last temp status
        static private TCMData _lastTCData = null;
        // last time that the temp status was recorded, discard if too old (1 second) when asked
        static private DateTimeOffset _lastRecordedTime = DateTimeOffset.Now;

        // resource passed in by constructor
        private MagneticCoreControl _coreControl;
        /// <summary>
        /// Used for ambient, object and instrument readings, the status snapshot behind
        /// GetThermalStatus, the serial number used for duration estimates, and
        /// ResetThermalControls after a run.
        /// </summary>
        private MagneticCoreLx _coreLx;
        // private member resource
        private ITecTemperature _temperatureLx;
        /// <summary>
        /// Keyed by device ID; each step's DeviceID, and the key "Main" used by CurrTemperature,
        /// must be present or the dictionary indexer throws.
        /// </summary>
        private Dictionary<string, TemperatureControlDevice> _temperatureControlDevices;
        /// <summary>
        /// Parameter descriptors looked up by ParamID with FirstOrDefault each time a TEC value is
        /// read or written.
        /// </summary>
        private List<ITecParam> _tecParams;

        // status to communicate back
        bool _isTempepratureReached;
        /// <summary>
        /// Set only at the end of a step that has ThermalReadyWhenStepComplete and a protocol
        /// temperature needing control, from that step's AllowableDeviationRanges; otherwise it
        /// keeps the value false that RunThermalProtocols gave it.
        /// </summary>
        bool _protocolInDeviationRange;
        /// <summary>
        /// Tells pollers that the ready step has finished (whether or not it succeeded). It is set
        /// true when the ready step ends, cleared by ContinueToPreCollection, and forced true at
        /// the end of ExecuteProtocol so that waiters never hang after the protocol finishes.
        /// </summary>
        bool _isTempepratureReadyStepCompleted;
        /// <summary>
        /// Set from outside by ContinueToPreCollection and read by every wait and hold loop of the
        /// worker. It makes them return early, marks the current step as not completed without
        /// counting it as an error, and selects the next pre-collection step as the next step.
        /// </summary>
        bool _continueToPreCollection;
        /// <summary>
        /// Largest absolute difference over the one or two channels between measured object
        /// temperature and set-point, updated while waiting on a ready step and again when it
        /// completes.
        /// </summary>
        double _temperatureDeviation;
        /// <summary>
        /// Seconds left until ready, counted from _remainingDurationStartingTime; the pair is
        /// always rewritten together so GetTimeToReadyTemperature can subtract elapsed time.
        /// </summary>
        double _remainingDuration;
        /// <summary>
        /// Ready-time estimate for the step after the current one. The wait loops use it to stretch
        /// the countdown instead of letting it run out while the current step is still waiting.
        /// </summary>
        double _nextStepRemainingDuration;
        /// <summary>
        /// Remaining hold duration from the next step onward, used to pad the countdown when the
        /// estimate type is neither ByStepAnalysis nor ByMaxStepParams.
        /// </summary>
        double _nextStepRemainingHoldDuration;
        DateTimeOffset _remainingDurationStartingTime;

        // run control
        TemperatureControlProtocol _currentThermalProtocol = null;
        /// <summary>
        /// Step currently being run; ContinueToPreCollection uses it as the starting point to find
        /// the next pre-collection step.
        /// </summary>
        ThermalStep _currentThermalStep = null;
        /// <summary>
        /// Record of the run in progress, or of the last run, which StopCurrProtocols returns after
        /// cancelling.
        /// </summary>
        ExecutedTemperatureControlProtocol _executedThermalProtocol = null;
        /// <summary>
        /// Non-null only while a run is active: created first thing in RunThermalProtocols and
        /// disposed and cleared after ExecuteProtocol returns, which is why IsProtocolInProgress
        /// simply tests it for null.
        /// </summary>
        CancellationTokenSource _protocolCancelTokenSource;

        /// <summary>
        /// Only stores the collaborators; nothing is read from the device until a protocol runs or
        /// a query method is called.
        /// </summary>
        public ThermalExecutor(MagneticCoreControl coreControl,
            MagneticCoreLx coreLx,
            ITecTemperature temperatureLx, 
            Dictionary<string, TemperatureControlDevice> temperatureControlDevices,
            List<ITecParam> tecParams)
        {
            _coreControl = coreControl;
            _coreLx = coreLx;
            _temperatureLx = temperatureLx;
            _temperatureControlDevices = temperatureControlDevices;
            _tecParams = tecParams;
        }

        /// <summary>
        /// Fire-and-forget entry point: resets the status flags, runs ExecuteProtocol on the thread
        /// pool and, once it returns, clears the token source, invokes completionAction, then
        /// resets thermal controls. Because the method is async void, callers learn of the end only
        /// through completionAction, IsProtocolRunning or the published completion event.
        /// completionStepAction is called on the worker thread after each step.
        /// </summary>
        public async void RunThermalProtocols(TemperatureControlProtocol protocol, 
            Action<bool, ExecutedThermalStep, List<ExecutedThermalStep>> completionStepAction = null, 
            Action<bool, ExecutedTemperatureControlProtocol> completionAction = null)
        {
            // Created before the worker starts so that IsProtocolInProgress already reports true
            // and IsCancelled reports false once the worker begins polling.
            _protocolCancelTokenSource = new CancellationTokenSource();

            ExecutedTemperatureControlProtocol executedProtocol = null;

            // Cleared before each run so that pollers do not see the previous run's ready state
            // while the new one heads toward temperature.
            _isTempepratureReached = false;
            _isTempepratureReadyStepCompleted = false;
            _protocolInDeviationRange = false;
            _continueToPreCollection = false;
            _reportInternalErrors = true;

            // task started on thread pool, value of result stored in flag
            bool result = await Task.Run(() => 
                { return ExecuteProtocol(protocol, completionStepAction, out executedProtocol); });
            
            // All protocol steps are finished, clean up
            //
            _protocolCancelTokenSource.Dispose();
            // Clearing the field is what ends IsProtocolInProgress, so StopCurrProtocols with
            // waitUntilComplete returns only after this line has run.
            _protocolCancelTokenSource = null;

            // Called after the token source is cleared, so a completion handler that checks
            // IsProtocolRunning sees false and may start another run.
            completionAction?.Invoke(result, executedProtocol);

            // A null executedProtocol (protocol passed as null) makes the lifted comparison false,
            // so controls are reset only for a run that actually executed without a system error.
            // After a system error the device is left as the error path set it.
            if (executedProtocol?.SystemErrored == false)
            {
                _coreLx.ResetThermalControls();
            }
        }

        /// <summary>
        /// True from the start of RunThermalProtocols until just before completionAction runs,
        /// including while a cancelled run is winding down.
        /// </summary>
        public bool IsProtocolRunning()
        {
            return (IsProtocolInProgress());
        }

        /// <summary>
        /// Asks the running protocol to abandon the current step and jump to the next
        /// pre-collection step. It returns false when no run is active or when no pre-collection
        /// step follows the current one, and then nothing changes.
        /// </summary>
        public bool ContinueToPreCollection()
        {
            if (_executedThermalProtocol == null || !IsProtocolInProgress())
                return false;
   
            // Looked up here only to check that one exists; ExecuteProtocol looks it up again from
            // the current step when it switches.
            ThermalStep nPreCollStep = _currentThermalProtocol.GetNextPreCollectionStep(_currentThermalStep);
            if (nPreCollStep == null) 
                return false;

            // Cleared so that pollers wait for the pre-collection branch to reach its own ready
            // step rather than acting on the earlier one.
            _isTempepratureReadyStepCompleted = false;
            // Set last, after the ready flag is cleared, because the worker loops may act on it at
            // once.
            _continueToPreCollection = true;

            return true;
        }

        /// <summary>
        /// The value only lasts until the next RunThermalProtocols call, which resets it to true.
        /// </summary>
        public void EnableReportTECInternalErrors(bool enable)
        {
            _reportInternalErrors = enable;
        }

        /// <summary>
        /// Requests cancellation and, by default, blocks in 100 ms polls until RunThermalProtocols
        /// has cleared the token source. It returns the current run's record, which may still be
        /// updating when waitUntilComplete is false. With no run in progress it returns the last
        /// run's record without doing anything else.
        /// </summary>
        public ExecutedTemperatureControlProtocol StopCurrProtocols(bool waitUntilComplete = true)
        {
            if (IsProtocolInProgress())
            {
                _protocolCancelTokenSource.Cancel();
                // Loops until the worker has left ExecuteProtocol and the continuation has nulled
                // the token source, which can take up to an incubation polling period of about ten
                // seconds.
                while (waitUntilComplete && IsProtocolInProgress())
                {
                    Thread.Sleep(100);
                }
            }

            return _executedThermalProtocol;
        }

        public bool isTemperatureReached()
        {
            return _isTempepratureReached;
        }

        /// <summary>
        /// Becomes true at the end of a ready step and at the end of every run, even one cancelled
        /// before reaching the ready step.
        /// </summary>
        public bool isTemperatureReadyStepCompleted()
        {
            return _isTempepratureReadyStepCompleted;
        }

        /// <summary>
        /// Seconds left until ready, as the last estimate minus the time since it was set. For
        /// example, an estimate of 600 s set 200 s ago gives 400. The value can go negative, and it
        /// jumps upward whenever a wait loop or JustHold resets the estimate.
        /// </summary>
        public double GetTimeToReadyTemperature()
        {
            return _remainingDuration - (DateTimeOffset.Now - _remainingDurationStartingTime).TotalSeconds;
        }

        /// <summary>
        /// Returns values computed at the end of the last ready step; both stay at their reset or
        /// earlier values until such a step completes.
        /// </summary>
        public bool IsWithinAllowableDeviationRange(out double temperatureDeviation)
        {
            temperatureDeviation = _temperatureDeviation;

            return _protocolInDeviationRange;
        }

        /// <summary>
        /// Reads channel-level temperature from the "Main" device through the temperature interface
        /// when it is initialized; otherwise returns the fixed value 25.0 without touching the
        /// device.
        /// </summary>
        public double CurrTemperature()
        {
            double result = 25.0;
            if (_temperatureLx.IsInitialized)
            { 
                result = _temperatureLx.GetCurrTemperature(_temperatureControlDevices["Main"]);
            }

            return result;
        }

        /// <summary>
        /// Worker body: builds the executed record, then for each cycle walks the step chain, and
        /// for each step sets up the device, waits for its ready conditions in sequence, holds, and
        /// records results. It returns false when the run was cancelled or stopped;
        /// executedProtocol is null only for a null protocol, which counts as success. Any
        /// stop_protocol break leaves the step loop, and the check after each cycle ends the cycle
        /// loop.
        /// </summary>
        private bool ExecuteProtocol(TemperatureControlProtocol protocol,
            Action<bool, ExecutedThermalStep, List<ExecutedThermalStep>> completionStepAction,
            out ExecutedTemperatureControlProtocol executedProtocol)
        {
            executedProtocol = null;
            if (protocol == null) 
                return true;

            LCLog.Debug($"******  Thermal Protocol {protocol.Name} Start  ******");
            LCDataLog.Debug($"******  Thermal Protocol {protocol.Name} Start  ******");

            // Ambient and starting object temperatures are captured before any set-point is
            // written; they feed the ready-duration estimate here, the per-step re-estimates and
            // the history record saved later.
            executedProtocol = new ExecutedTemperatureControlProtocol(protocol);
            executedProtocol.AmbientTemperature = _coreLx.GetAmbientTemperature();
            executedProtocol.StartObjectTemperature = _coreLx.GetObjectTemperature();
            executedProtocol.EstimatedToReadyDuration = protocol.GetEstimatedToReadyDuration(_coreLx.SN,
                executedProtocol.AmbientTemperature, executedProtocol.StartObjectTemperature, 
                out DurationEstimationType durEstimation);
            executedProtocol.ToReadyDurationEstimationType = durEstimation;
            // The estimate type chosen by the protocol decides later whether the countdown is
            // recomputed at each step (ByMaxStepParams, ByStepAnalysis) or only padded by the wait
            // loops.
            _remainingDuration = executedProtocol.EstimatedToReadyDuration;
            _remainingDurationStartingTime = DateTimeOffset.Now;
            LCDataLog.Debug($"Protocol Reach-To-Ready-Duration (estimated by {durEstimation}): {_remainingDuration:F0}.");

            // Published to fields before the start event, so ContinueToPreCollection and
            // StopCurrProtocols can act as soon as listeners react to the start.
            _executedThermalProtocol = executedProtocol;
            _currentThermalProtocol = protocol;
            _currentThermalStep = null;

            EventAggregator.GetEvent<TemperatureProtocolStarted>().Publish(protocol);

            // result tracks whether the whole run finished without cancel or stop; noError
            // additionally goes false when any normally completed step failed, even if the run
            // continued.
            bool result = true;                        // flag for entire protocol looping
            bool noError = true;                       // set to false if a step errored out or can't reach desired temperature
            bool stop_protocol = false;

            // Each cycle restarts from the first step; a NumberOfCycles of zero or less runs no
            // steps.
            for (int i = 0; i < protocol.NumberOfCycles; i++)
            {
                // The step chain is followed through GetNextStep or GetNextPreCollectionStep
                // rather than by index, so a pre-collection jump can skip steps inside the same
                // cycle.
                ThermalStep step = protocol.ThermalSteps.FirstOrDefault();
                while (step != null)
                {
                    // Only have effacts in first cycle if execute once is true
                    if (step.ExecutedOnlyOnce && i > 0)
                    {
                        step = protocol.GetNextStep(step);
                        continue;
                    }

                    // Make sure the step supports the BranoTro installed
                    if (!step.IsActive)
                    {
                        step = protocol.GetNextStep(step);
                        continue;
                    }

                    // Flag for single step progressing
                    bool stepResult = true;

                    // used to track the time information and monitor data for step
                    DateTime startTime = DateTime.Now;

                    // Stored before any waiting so a concurrent ContinueToPreCollection call
                    // searches from this step.
                    _currentThermalStep = step;

                    // construct empty data record with start time and cycle index
                    ExecutedThermalStep executedStep = new ExecutedThermalStep(step);
                    executedStep.StartTime = startTime;
                    executedStep.CycleIndex = i + 1;
                    // Added before any device action so that a later break still leaves the step
                    // in the list; it is this list's first and last entries that the
                    // protocol-level summaries read.
                    executedProtocol.ExecutedThermalSteps.Add(executedStep);

                    LCLog.Debug($"******  Thermal Step {step.Name} Start  ******");
                    LCDataLog.Debug($"******  Thermal Step {step.Name}  ******");

                    // update remaining time
                    if (executedProtocol.ToReadyDurationEstimationType == DurationEstimationType.ByMaxStepParams)
                    {
                        // Recomputed per step from step parameters; for example, a value of 900
                        // here means the countdown restarts at 900 s from now, replacing whatever
                        // the wait loops had extended it to.
                        _remainingDuration = protocol.GetMaxRemainingTemperatureReadyDuration(step);
                        _nextStepRemainingDuration = protocol.GetMaxRemainingTemperatureReadyDuration(protocol.GetNextStep(step));
                        _remainingDurationStartingTime = DateTimeOffset.Now;
                        LCDataLog.Debug($"remaining time {_remainingDuration:F0}" +
                            $" at the beginning of step {step.Name} by MaxStepParams.");
                    }
                    else if (executedProtocol.ToReadyDurationEstimationType == DurationEstimationType.ByStepAnalysis)
                    {
                        _remainingDuration = protocol.GetReadyDurationFromSteps(executedProtocol.AmbientTemperature,
                                executedProtocol.StartObjectTemperature, step);
                        _nextStepRemainingDuration = protocol.GetReadyDurationFromSteps(executedProtocol.AmbientTemperature,
                                executedProtocol.StartObjectTemperature, protocol.GetNextStep(step));
                        _remainingDurationStartingTime = DateTimeOffset.Now;
                        LCDataLog.Debug($"remaining time {_remainingDuration:F0}" +
                            $" at the beginning of step {step.Name} by ByStepAnalysis.");
                    }

                    // Computed for every estimate type and used by the wait loops only when the
                    // type is neither ByStepAnalysis nor ByMaxStepParams.
                    _nextStepRemainingHoldDuration = protocol.GetRemainingHoldDuration(protocol.GetNextStep(step));

                    // event : step start
                    executedStep.Events.Add(new ThermalStepEvent(step.Name, ThermalStepEventType.StepStarted, startTime, true, 
                        GetThermalStatus(false)));

                    // DeviceID must be a key of the device dictionary; all reads and writes for
                    // this step go to this device and to the step's ControlChannels.
                    TemperatureControlDevice device = _temperatureControlDevices[step.DeviceID];

                    // determine all the information for the step that will be used internally for this step
                    // ie temperatures and ready ranges are relative to agreed temps and thresholds were derived

                    // Publish info about the step to the UI
                    PublishStepDisplayInfo(step, device);

                    // Ramp Rate
                    SetRampRate(step, device, executedStep);

                    // Get Temperature and Ranges
                    double[] controlTemps;
                    Range[] readyRanges;

                    // The last event is the StepStarted event just added, whose monitoring
                    // snapshot supplies the instrument temperature for the instrument-relative
                    // mode.
                    if (!GetControlTemperaturesAndReadyRanges(step, device, executedStep.Events.LastOrDefault(),
                        out controlTemps, out readyRanges, out string err_msg))
                    {
                        executedProtocol.SystemErrored = true;
                        stop_protocol = true;
                        // On failure the run is marked as stopped and the step is left before
                        // any set-point is applied.
                        _coreControl.OnReturnError(new BranoTroException(SolmetoErrorCodes.LC_GENERAL_FAILURE, err_msg));
                        // The break leaves the step loop with stop_protocol set, so the cycle
                        // check right after ends the whole run with result false.
                        break;
                    }

                    // Set Control Temperature Channels
                    SetControlTemperature(step, device, controlTemps, executedStep, false);

                    // either turn on by default here if needed in not pid wait, or it is used during the wait
                    if (step.FanOnSchedule == FanOnWhen.Immediately)
                    {
                        // Fan turns on now at the step's speed; for IfMeetTemperature it is
                        // switched off here and turned on by WaitForTemperature once the ready
                        // range is met.
                        SetFanSpeed(step, device, step.FanSpeed, executedStep, false);
                    }
                    else if (step.FanOnSchedule != FanOnWhen.IfMeetHeatSinkTemperature && step.FanOnSchedule != FanOnWhen.IfMeetAgreedTemperature)
                    {
                        // Any schedule other than Immediately, IfMeetHeatSinkTemperature and
                        // IfMeetAgreedTemperature switches the fan off at step start; the two
                        // heat-sink and agreement schedules leave it as the previous step left it.
                        SetFanSpeed(step, device, 0.0, executedStep, false);
                    }

                    // The four waits run strictly in this order and each returns true at once when
                    // its range or threshold is not configured, so a step without ranges passes
                    // straight to the hold.
                    stepResult &= WaitForTemperature(step, controlTemps, readyRanges, executedStep, device, out stop_protocol);
                    if (stop_protocol) 
                        break;

                    stepResult &= WaitForFan(step, executedStep, device, out stop_protocol);
                    if (stop_protocol)
                        break;

                    // Kept separately because the regulated hold below needs to know whether the
                    // heat-sink wait switched the fan on.
                    bool heatsinkReady = WaitForHeatSink(step, executedStep, device, out stop_protocol);
                    stepResult &= heatsinkReady;
                    if (stop_protocol) 
                        break;

                    stepResult &= WaitForControlAndHeatSinkToAgree(step, executedStep, device, out stop_protocol);
                    if (stop_protocol) 
                        break;

                    // If a fan regulation is present, do it        
                    bool stepRegulation = step.FanRegulationParams != null && step.HoldDurationAfterReady > 0 && !IsCancelled();
                    // A positive hold duration leads to exactly one of the two holds: a regulated
                    // hold when fan regulation parameters exist, a plain one otherwise; a cancel
                    // before this point skips both.
                    bool stepHold = step.FanRegulationParams == null && step.HoldDurationAfterReady > 0 && !IsCancelled();

                    if (stepRegulation)
                    {
                        // For regulation, the fan speed starts from the value measured now; when
                        // the heat-sink wait has just set the configured speed, that speed is used
                        // instead of a reading that may still be ramping.
                        double currFanSpeed = 0.0;
                        ReadFanSpeed(step, device, ref currFanSpeed);
                        if (heatsinkReady && step.FanOnSchedule == FanOnWhen.IfMeetHeatSinkTemperature)
                        {
                            // if fan is on during wait for temperature, then use its quavery speed as
                            // new starting point
                            currFanSpeed = step.FanSpeed;
                        }
                        RegulatedHold(step, currFanSpeed, executedStep, device);
                    }
                    else if (stepHold)
                    {
                        // just hold for the required time
                        JustHold(step, executedStep, device);
                    }

                    // A cancelled step counts as failed unless the step is marked
                    // IsCompletedIfCanceled.
                    stepResult &= (!IsCancelled() || step.IsCompletedIfCanceled);

                    // A step abandoned for pre-collection is excluded from noError, then reported
                    // as not completed so callers and the completion event see it as cut short.
                    if (!_continueToPreCollection)
                        noError &= stepResult;
                    if (_continueToPreCollection)
                        stepResult = false;

                    // The end time is recorded before the ready bookkeeping, so a slow deviation
                    // read does not count toward the step's duration.
                    executedStep.EndTime = DateTime.Now;
                    executedStep.Completed = stepResult;

                    // Save Temperature Reached Ready state
                    if (step.ThermalReadyWhenStepComplete && !protocol.ProtocolTemperature.GetRequireControl())
                    {
                        // When the protocol temperature needs no control, reaching the ready step
                        // simply reports its result, with no deviation check and no history entry.
                        _isTempepratureReached = stepResult;
                        _isTempepratureReadyStepCompleted = true;
                    }
                    else if (step.ThermalReadyWhenStepComplete && !_continueToPreCollection)
                    {
                        // only call TemperatureReady when Incubation is using different tem than main incu and test who is not using TemperatureReady type
                        double[] currTemperatures = new double[step.ControlTemperatures.Length];
                        // Reads as many channels as the step's static ControlTemperatures has, and
                        // compares against those static values, not against any relative
                        // set-points derived for this step.
                        ReadObjectTemperature(step, device, ref currTemperatures);

                        // Example: set-points 37.0 and 37.0 with readings 36.7 and 37.2 give
                        // deviations 0.3 and 0.2, so 0.3 is stored.
                        _temperatureDeviation = Math.Abs(currTemperatures[0] - step.ControlTemperatures[0]);
                        if (currTemperatures.Length == 2)
                        {
                            _temperatureDeviation = Math.Max(_temperatureDeviation, 
                                Math.Abs(currTemperatures[1] - step.ControlTemperatures[1]));
                        }
                        // Without AllowableDeviationRanges the in-range flag keeps its earlier
                        // value; with one range only channel 0 is checked, with two both must be
                        // inside.
                        if (step.AllowableDeviationRanges != null)
                        {
                            _protocolInDeviationRange = step.AllowableDeviationRanges[0].Contain(currTemperatures[0]);

                            if (step.AllowableDeviationRanges.Length == 2)
                                _protocolInDeviationRange &= step.AllowableDeviationRanges[1].Contain(currTemperatures[1]);
                        }

                        _isTempepratureReached = stepResult;
                        _isTempepratureReadyStepCompleted = true;

                        // The duration history is written only for a ready step that succeeded;
                        // the returned task is not awaited, so the file write runs on the thread
                        // pool while the run continues.
                        if (stepResult)
                        {
                            //Save Essential Information
                            SaveReadyDurationToHistory(executedProtocol);
                        }
                    }

                    // Uses cached status (up to one second old) because many events are logged in
                    // quick succession around a step's end.
                    executedStep.Events.Add(new ThermalStepEvent(step.Name, ThermalStepEventType.IsStepCompleted, startTime,
                        stepResult, GetThermalStatus(true)));

                    // Make a callback that the step is complete
                    completionStepAction?.Invoke(stepResult, executedStep, executedProtocol.ExecutedThermalSteps);

                    // Check if to stop if the step fails
                    if (step.StopProtocolIfStepFailed && !stepResult && !_continueToPreCollection)
                    {
                        // StopProtocolIfStepFailed is checked before SystemErrorIfStepFailed, so a
                        // step with both set stops quietly without raising a system error.
                        stop_protocol = true;
                        break;
                    }
                    else if (step.SystemErrorIfStepFailed && !stepResult && !IsCancelled() && !_continueToPreCollection)
                    {
                        // A failed step configured as a system error marks the run errored, turns
                        // control off and reports the step's message; a cancel-caused failure does
                        // not trigger this branch.
                        executedProtocol.SystemErrored = true;
                        stop_protocol = true;

                        // The cast to int[] picks the event constructor that takes an integer
                        // array, passing null as its data.
                        executedStep.Events.Add(new ThermalStepEvent(step.Name, ThermalStepEventType.Errored, startTime, (int[])null, GetThermalStatus(false)));
                        _temperatureLx.EnableControl(false);
                        _coreControl.OnReturnError(new 
                            BranoTroException(SolmetoErrorCodes.LC_GENERAL_FAILURE, step.SystemErrorMessage));

                        break;
                    }

                    // The code is read from the last event's monitoring snapshot, which is the
                    // completion event just added above.
                    int ecode = ExecutionErrorCode(executedStep);
                    if (ecode != 0 && _reportInternalErrors)
                    {
                        executedProtocol.SystemErrored = true;
                        stop_protocol = true;

                        executedStep.Events.Add(new ThermalStepEvent(step.Name, ThermalStepEventType.Errored, startTime, ecode, GetThermalStatus(false)));
                        _temperatureLx.EnableControl(false);
                        _coreControl.OnReturnError(new 
                            BranoTroException(SolmetoErrorCodes.LC_GENERAL_FAILURE, $"TEC internal error code: {ecode}."));

                        break;
                    }

                    // Checked after the error checks so that a cancelled step is still recorded
                    // and reported before leaving the step loop.
                    if (IsCancelled())
                        break;

                    // The pre-collection request is consumed here: the flag is cleared and the
                    // next step becomes the following pre-collection step instead of the next step
                    // in sequence.
                    if (_continueToPreCollection)
                    {
                        _continueToPreCollection = false;
                        step = protocol.GetNextPreCollectionStep(step);
                    }
                    else
                    {
                        step = protocol.GetNextStep(step);
                    }
                }

                //If need to stop the protocol, break from Cycle For
                if (IsCancelled() | stop_protocol)
                {
                    // The non-short-circuit OR still gives the same result; either condition ends
                    // all remaining cycles and marks the run as not completed.
                    result = false;
                    break;
                }
            }

            // The protocol-completed event is attached to the last executed step rather than to
            // the protocol record, using that record's own start time.
            executedProtocol.ExecutedThermalSteps.LastOrDefault().Events.Add(new ThermalStepEvent(protocol.Name, ThermalStepEventType.IsProtocolCompleted, executedProtocol.StartTime, result, GetThermalStatus(true)));

            // Update protocol status
            executedProtocol.EndTime = DateTime.Now;
            // IsCompleted means the run was not cancelled or stopped; NoError additionally
            // requires every normally completed step to have succeeded.
            executedProtocol.IsCompleted = result;
            executedProtocol.NoError = noError;
            LCLog.Debug($"******  Thermal Protocol {protocol.Name} End  ******");
            LCDataLog.Debug($"******  Thermal Protocol {protocol.Name} End  ******");

            // Both summaries compare the first incubation step's recorded object temperatures with
            // the first ready step's static set-points and give 0 when either step or the
            // set-points are missing.
            executedProtocol.InitialRunTemperatureDeviation = GetInitialDeviation(executedProtocol);
            executedProtocol.TemperatureDeviationDuringIncubation = GetDeviation(executedProtocol);

            // Forced true so that code waiting for the ready step is released even when the run
            // ended before reaching it.
            _isTempepratureReadyStepCompleted = true;

            EventAggregator.GetEvent<TemperatureProtocolCompletion>().Publish((protocol, executedProtocol));

            return (result);
        }

        /// <summary>
        /// Publishes at most one display entry for the step: the first one with no temperature
        /// range, or the first whose range contains the current average object temperature, checked
        /// in list order. Nothing is published when no entry matches.
        /// </summary>
        private void PublishStepDisplayInfo(ThermalStep step, TemperatureControlDevice device)
        {
            if (step.DisplayInfos == null)
                return;

            foreach (StepDisplayInfo sDispInfo in step.DisplayInfos)
            {
                bool useThisDisplayInfo = sDispInfo.ObjectTemperatureRange == null;
                if (sDispInfo.ObjectTemperatureRange != null)
                {
                    // The device is read again for each range-bound entry, so entries later in the
                    // list see slightly later readings.
                    double[] currTemperatures = new double[step.ControlChannels.Length];
                    ReadObjectTemperature(step, device, ref currTemperatures);
                    useThisDisplayInfo = sDispInfo.ObjectTemperatureRange.Contain(currTemperatures.Average());
                }

                if (useThisDisplayInfo)
                {
                    EventAggregator.GetEvent<TemperatureProtocolStepDisplayInfoUpdate>().Publish((step, sDispInfo));
                    break;
                }
            }
        }

        /// <summary>
        /// Polls object temperature every second until all configured ready ranges contain the
        /// readings, the step's maximum wait passes, the run is cancelled or pre-collection is
        /// requested. It also keeps the remaining-time countdown from running out while waiting.
        /// With readyRanges null it returns true at once. stop_protocol is set only for a failed
        /// wait on a step configured to stop on failure.
        /// </summary>
        private bool WaitForTemperature(ThermalStep step, double[] controlTemps, Range[] readyRanges, ExecutedThermalStep executedStep, TemperatureControlDevice device, out bool stop_protocol)
        {
            DateTime startWaitTime = DateTime.Now;
            DateTime startingLogTime = DateTime.Now;
            // No ready ranges means nothing to wait for, so the result starts true and the loop
            // below never runs.
            bool meetTemperature = readyRanges == null;
            stop_protocol = false;

            while (readyRanges != null)
            {
                if (IsCancelled())
                {
                    executedStep.Events.Add(new ThermalStepEvent(step.Name, ThermalStepEventType.ProtocolCanceled,
                        executedStep.StartTime.Value, (int[])null, GetThermalStatus(false)));
                    break;
                }
                if (_continueToPreCollection)
                {
                    break;
                }

                // poll a single temp value, will only be in the range if it is stable
                double[] currTemperatures = new double[step.ControlChannels.Length];
                ReadObjectTemperature(step, device, ref currTemperatures);

                // The deviation is tracked only for the ready step and only when a set-point
                // exists, so GetTimeToReadyTemperature callers can also show how far off the
                // temperature is.
                if (step.ThermalReadyWhenStepComplete && controlTemps != null)
                {
                    _temperatureDeviation = Math.Abs(currTemperatures[0] - controlTemps[0]);
                    if (currTemperatures.Length == 2)
                        _temperatureDeviation = Math.Max(_temperatureDeviation, Math.Abs(currTemperatures[1] - controlTemps[1]));
                }

                // Example: a ready range of 36.5 to 37.5 on channel 0 and a reading of 36.8 meets
                // the range; with two ranges both channels must be inside.
                meetTemperature = readyRanges[0].Contain(currTemperatures[0]);
                if (readyRanges.Length == 2)
                    meetTemperature &= readyRanges[1].Contain(currTemperatures[1]);
                if (meetTemperature)
                {
                    // passed all PID specs, record time, send event and return
                    // Save data
                    if (controlTemps != null)
                        executedStep.Events.Add(new ThermalStepEvent(step.Name, ThermalStepEventType.ControlTemperatureReached, executedStep.StartTime.Value, controlTemps, GetThermalStatus(false)));

                    // turn on the fan at the desired speed and break out
                    if (step.FanOnSchedule == FanOnWhen.IfMeetTemperature)
                    {                      
                        // The IfMeetTemperature fan schedule is served here; ExecuteProtocol
                        // switched the fan off earlier for this schedule.
                        SetFanSpeed(step, device, step.FanSpeed, executedStep, false);
                    }

                    break;
                }
                else
                {
                    // not in range, update time-elapsed so we can bail out if wait is too long
                    if ((DateTime.Now - startWaitTime).TotalSeconds >= step.MaximumWaitForReadyDuration)
                    {
                        // Save the existing data
                        executedStep.Events.Add(new ThermalStepEvent(step.Name, ThermalStepEventType.ExceedMaxWaitControlTemperationDurationAndStopWaiting, executedStep.StartTime.Value, step.MaximumWaitForReadyDuration, GetThermalStatus(false)));

                        break;
                    }
                    
                    // A progress event is recorded at most once a minute while the temperature is
                    // still outside the range.
                    if ((DateTime.Now - startingLogTime).TotalMilliseconds > _logInterval)
                    {
                        startingLogTime = DateTime.Now;
                        executedStep.Events.Add(new ThermalStepEvent(step.Name, ThermalStepEventType.WaitForReachingObjectTemperatureLog, executedStep.StartTime.Value, currTemperatures, GetThermalStatus(false)));
                    }

                    // if step heat ready, update duration so it does not stop too early
                    double elapsedTime = (DateTimeOffset.Now - _remainingDurationStartingTime).TotalSeconds;
                    if (step.ThermalReadyWhenStepComplete)
                    {
                        // If the countdown has dropped below the hold time while still waiting, it
                        // is reset to the hold time plus a margin: for example, hold 120 s gives
                        // 150 (130 under ByCoefficientModel). The clock restarts, so the shown
                        // time stays between about the hold time and the hold time plus the margin
                        // until the temperature is met.
                        if (elapsedTime > _remainingDuration - step.HoldDurationAfterReady)
                        {
                            if (_executedThermalProtocol.ToReadyDurationEstimationType == DurationEstimationType.ByCoefficientModel)
                                _remainingDuration = step.HoldDurationAfterReady + 10.0;
                            else
                                _remainingDuration = step.HoldDurationAfterReady + 30.0;

                            _remainingDurationStartingTime = DateTimeOffset.Now;
                            LCDataLog.Debug($"Increment remaining time during wait for temperature: {_remainingDuration:F0}");
                        }
                    }
                    else
                    {
                        if (_executedThermalProtocol.ToReadyDurationEstimationType == DurationEstimationType.ByStepAnalysis ||
                            _executedThermalProtocol.ToReadyDurationEstimationType == DurationEstimationType.ByMaxStepParams)
                        {
                            if (_nextStepRemainingDuration > 0)
                            {
                                // For steps that are not the ready step, the countdown is kept
                                // above the next step's own estimate: with next estimate 300, once
                                // fewer than 300 s remain it resets to 360 s from now.
                                if (elapsedTime > _remainingDuration - _nextStepRemainingDuration)
                                {
                                    _remainingDuration = _nextStepRemainingDuration + 60;
                                    _remainingDurationStartingTime = DateTimeOffset.Now;
                                    LCDataLog.Debug($"Increment remaining time by 60 secs during wait for temperature: {_remainingDuration:F0}");
                                }
                            }
                        }
                        else if (_nextStepRemainingHoldDuration > 0)
                        {
                            if (elapsedTime > _remainingDuration - _nextStepRemainingHoldDuration)
                            {
                                _remainingDuration = _nextStepRemainingHoldDuration + 60;
                                _remainingDurationStartingTime = DateTimeOffset.Now;
                                LCDataLog.Debug($"Increment remaining time by 60 secs during wait for temperature: {_remainingDuration:F0}");
                            }
                        }
                    }

                    // Sleep happens only on the not-yet-ready path; reaching the range or timing
                    // out leaves the loop without sleeping.
                    Thread.Sleep(_updateInterval);
                }
            }

            // A pre-collection request is not a failure, so it never stops the protocol even
            // though meetTemperature may still be false.
            if (step.StopProtocolIfStepFailed && !meetTemperature && !_continueToPreCollection)
            {
                executedStep.Events.Add(new ThermalStepEvent(step.Name, ThermalStepEventType.ProtocolAbortedAsSpecified, executedStep.StartTime.Value, (int[])null, GetThermalStatus(false)));
                stop_protocol = true;
            }

            return meetTemperature;
        }

        /// <summary>
        /// Waits, polling channel 0 fan speed every second, until the speed falls inside
        /// FanReadyRange, the fan wait limit passes, the run is cancelled or pre-collection is
        /// requested. A null range gives true at once. The timeout is checked after each reading,
        /// so a limit of zero still allows one reading.
        /// </summary>
        private bool WaitForFan(ThermalStep step, ExecutedThermalStep executedStep, TemperatureControlDevice device, out bool stop_protocol)
        {
            DateTime startWaitTime = DateTime.Now;
            bool fanReady = step.FanReadyRange == null;
            stop_protocol = false;

            while (step.FanReadyRange != null)
            {
                if (IsCancelled())
                {
                    executedStep.Events.Add(new ThermalStepEvent(step.Name, ThermalStepEventType.ProtocolCanceled, executedStep.StartTime.Value, (int[])null, GetThermalStatus(false)));
                    break;
                }
                if (_continueToPreCollection)
                {
                    break;
                }

                // fanReady can only be false here, since a true value leaves the loop straight
                // away; the check keeps reads from happening after success.
                if (!fanReady)
                {
                    double currFanSpeed = 0.0;
                    ReadFanSpeed(step, device, ref currFanSpeed);

                    fanReady = step.FanReadyRange.Contain(currFanSpeed);
                    if (fanReady)
                    {
                        executedStep.Events.Add(new ThermalStepEvent(step.Name, ThermalStepEventType.FanSpeedReached, executedStep.StartTime.Value, currFanSpeed, GetThermalStatus(false)));
                        break;
                    }
                }

                if ((DateTime.Now - startWaitTime).TotalSeconds >= step.MaximumWaitForFanReadyDuration)
                {
                    // Save the existing data
                    executedStep.Events.Add(new ThermalStepEvent(step.Name, ThermalStepEventType.ExceedMaxWaitFanSpeedAndStopWaiting, executedStep.StartTime.Value, step.MaximumWaitForFanReadyDuration, GetThermalStatus(false)));
                    break;
                }

                Thread.Sleep(_updateInterval);
            }

            if (step.StopProtocolIfStepFailed && !fanReady && !_continueToPreCollection)
            {
                executedStep.Events.Add(new ThermalStepEvent(step.Name, ThermalStepEventType.ProtocolAbortedAsSpecified, executedStep.StartTime.Value, (int[])null, GetThermalStatus(false)));
                stop_protocol = true;
            }

            return fanReady;
        }

        /// <summary>
        /// Polls heat-sink temperature each second until the configured heat-sink ranges are met,
        /// the heat-sink wait limit passes, the run is cancelled or pre-collection is requested. On
        /// success it also switches the fan on for the IfMeetHeatSinkTemperature schedule. It
        /// stretches the countdown in the same way as the object-temperature wait, with a fixed 30
        /// s margin for the ready step.
        /// </summary>
        private bool WaitForHeatSink(ThermalStep step, ExecutedThermalStep executedStep, TemperatureControlDevice device, out bool stop_protocol)
        {
            DateTime startWaitTime = DateTime.Now;
            DateTime startingLogTime = DateTime.Now;
            bool heatSinkReady = step.HeatSinkReadyRanges == null;
            // A cancel already requested skips the loop; heatSinkReady then stays false when
            // ranges exist, which can still set stop_protocol below.
            bool heatsinkWait = (step.HeatSinkReadyRanges != null && !IsCancelled());
            stop_protocol = false;

            while (heatsinkWait)
            {
                if (_continueToPreCollection)
                {
                    break;
                }

                if (IsCancelled())
                {
                    executedStep.Events.Add(new ThermalStepEvent(step.Name, ThermalStepEventType.ProtocolCanceled, executedStep.StartTime.Value, (int[])null, GetThermalStatus(false)));
                    break;
                }

                // The number of channels read follows the number of heat-sink ranges, not the
                // step's control-channel count.
                double[] currHeatSinkTemps = new double[step.HeatSinkReadyRanges.Length];
                ReadHeatSinkTemperature(step, device, ref currHeatSinkTemps);

                heatSinkReady = step.HeatSinkReadyRanges[0].Contain(currHeatSinkTemps[0]);
                if (currHeatSinkTemps.Length == 2)
                    heatSinkReady &= step.HeatSinkReadyRanges[1].Contain(currHeatSinkTemps[1]);
                if (heatSinkReady)
                {
                    executedStep.Events.Add(new ThermalStepEvent(step.Name, ThermalStepEventType.HeatSinkTemperatureReached, executedStep.StartTime.Value, currHeatSinkTemps, GetThermalStatus(false)));
                    
                    if (step.FanOnSchedule == FanOnWhen.IfMeetHeatSinkTemperature)
                    {
                        SetFanSpeed(step, device, step.FanSpeed, executedStep, false);
                    }

                    break;
                }
                else
                {
                    // not in range, update time-elapsed so we can bail out if wait is too long
                    double elapsedTime = (DateTime.Now - startWaitTime).TotalSeconds;
                    if (!heatSinkReady && elapsedTime >= step.MaximumWaitForHeatSinkReadyDuration)
                    {
                        // Save the existing data
                        executedStep.Events.Add(new ThermalStepEvent(step.Name, ThermalStepEventType.ExceedMaxWaitHeatSinkTemperationDurationAndStopWaiting, executedStep.StartTime.Value, step.MaximumWaitForHeatSinkReadyDuration, GetThermalStatus(false)));
                        break;
                    }

                    if ((DateTime.Now - startingLogTime).TotalMilliseconds > _logInterval)
                    {
                        startingLogTime = DateTime.Now;
                        executedStep.Events.Add(new ThermalStepEvent(step.Name, ThermalStepEventType.WaitForReachingHeatsinkTemperatureLog, executedStep.StartTime.Value, currHeatSinkTemps, GetThermalStatus(false)));
                    }

                    // if step heat ready, update duration so it does not stop too early
                    double stepElaspedTime = (DateTimeOffset.Now - _remainingDurationStartingTime).TotalSeconds;
                    if (step.ThermalReadyWhenStepComplete)
                    {
                        if (stepElaspedTime > _remainingDuration - step.HoldDurationAfterReady)
                        {
                            // Unlike the object-temperature wait, the margin here is always 30 s
                            // regardless of estimate type: hold 120 s resets the countdown to 150
                            // s.
                            _remainingDuration = step.HoldDurationAfterReady + 30.0;
                            _remainingDurationStartingTime = DateTimeOffset.Now;
                            LCDataLog.Debug($"Increment remaining time by 30 secs during wait for temperature: {_remainingDuration:F0}");
                        }
                    }
                    else
                    {
                        if (_executedThermalProtocol.ToReadyDurationEstimationType == DurationEstimationType.ByStepAnalysis ||
                            _executedThermalProtocol.ToReadyDurationEstimationType == DurationEstimationType.ByMaxStepParams)
                        {
                            if (_nextStepRemainingDuration > 0)
                            {
                                if (stepElaspedTime > _remainingDuration - _nextStepRemainingDuration)
                                {
                                    _remainingDuration = _nextStepRemainingDuration + 60;
                                    _remainingDurationStartingTime = DateTimeOffset.Now;
                                    LCDataLog.Debug($"Increment remaining time by 60 secs during wait for heatsink temperature:" +
                                        $" {_remainingDuration:F0}");
                                }
                            }
                        }
                        else if (_nextStepRemainingHoldDuration > 0)
                        {
                            if (stepElaspedTime > _remainingDuration - _nextStepRemainingHoldDuration)
                            {
                                _remainingDuration = _nextStepRemainingHoldDuration + 60;
                                _remainingDurationStartingTime = DateTimeOffset.Now;
                                LCDataLog.Debug($"Increment remaining time by 60 secs during wait for temperature: {_remainingDuration:F0}");
                            }
                        }
                    }

                    Thread.Sleep(_updateInterval);
                }
            }

            if (step.StopProtocolIfStepFailed && !heatSinkReady && !_continueToPreCollection)
            {
                executedStep.Events.Add(new ThermalStepEvent(step.Name, ThermalStepEventType.ProtocolAbortedAsSpecified, executedStep.StartTime.Value, (int[])null, GetThermalStatus(false)));
                stop_protocol = true;
            }

            return heatSinkReady;
        }

        /// <summary>
        /// Waits until object temperatures, heat-sink temperatures and, optionally, the instrument
        /// temperature lie within the agreement threshold of each other, or until the agreement
        /// wait limit passes. A null threshold returns true at once. On success it records the
        /// agreed temperature and the spread in a ControlHeatSinkTemperatureAgreed event.
        /// </summary>
        private bool WaitForControlAndHeatSinkToAgree(ThermalStep step, ExecutedThermalStep executedStep, TemperatureControlDevice device, out bool stop_protocol)
        {
            DateTimeOffset startWaitTime = DateTime.Now;
            bool agreed = step.ControlAndHeatSinkTemperatureAgreeThreshold == null;
            bool agreementWait = (step.ControlAndHeatSinkTemperatureAgreeThreshold != null && !IsCancelled());
            stop_protocol = false;

            while (agreementWait)
            {
                if (IsCancelled())
                {
                    executedStep.Events.Add(new ThermalStepEvent(step.Name, ThermalStepEventType.ProtocolCanceled, executedStep.StartTime.Value, (int[])null, GetThermalStatus(false)));
                    break;
                }
                if (_continueToPreCollection)
                {
                    break;
                }

                // get the current object and heatsink temps
                double[] currObjectTemps = new double[step.ControlChannels.Length];
                ReadObjectTemperature(step, device, ref currObjectTemps);

                double[] currHeatSinkTemps = new double[step.ControlChannels.Length];
                ReadHeatSinkTemperature(step, device, ref currHeatSinkTemps);

                // get the max difference between any temperatures
                double maxTemp = Math.Max(currObjectTemps.Max(), currHeatSinkTemps.Max());
                double minTemp = Math.Min(currObjectTemps.Min(), currHeatSinkTemps.Min());

                if (step.IncludeInstrumentTemperatureForAgreementCalculation)
                {
                    double instrumentTemp = double.NaN;
                    ReadInstrumentTemperature(ref instrumentTemp);

                    // An instrument reading of NaN is left out, so the agreement then depends only
                    // on object and heat-sink readings.
                    if (!double.IsNaN(instrumentTemp))
                    {
                        maxTemp = Math.Max(instrumentTemp, maxTemp);
                        minTemp = Math.Min(instrumentTemp, minTemp);
                    }
                }

                double tempDeviation = maxTemp - minTemp;

                // The threshold is a nullable value but is non-null inside this loop, so the
                // lifted comparison behaves as a normal one.
                agreed = (tempDeviation <= step.ControlAndHeatSinkTemperatureAgreeThreshold);
                if (agreed)
                {
                    // and record this is as the agreed temperature
                    double[] agreedTemps = new double[] { (currObjectTemps.Average() + currHeatSinkTemps.Average()) / 2.0, tempDeviation };
                    executedStep.Events.Add(new ThermalStepEvent(step.Name, ThermalStepEventType.ControlHeatSinkTemperatureAgreed, executedStep.StartTime.Value, agreedTemps, GetThermalStatus(false)));
                    
                    break;
                }
                else
                {
                    // update elapsed time and check timeout
                    double elapsedTime = (DateTime.Now - startWaitTime).TotalSeconds;
                    if (!agreed && elapsedTime >= step.MaximumWaitForControlAndHeatSinkTemperatureToAgree)
                    {
                        // Save the existing data
                        executedStep.Events.Add(new ThermalStepEvent(step.Name, ThermalStepEventType.ExceedMaxWaitControlHeatSinkTemperatureToAgreeAndStopWaiting, executedStep.StartTime.Value, step.MaximumWaitForControlAndHeatSinkTemperatureToAgree, GetThermalStatus(false)));
                        break;
                    }

                    Thread.Sleep(_updateInterval);
                }
            }

            if (step.StopProtocolIfStepFailed && !agreed && !_continueToPreCollection)
            {
                executedStep.Events.Add(new ThermalStepEvent(step.Name, ThermalStepEventType.ProtocolAbortedAsSpecified, executedStep.StartTime.Value, (int[])null, GetThermalStatus(false)));
                stop_protocol = true;
            }

            return agreed;
        }

        /// <summary>
        /// Holds for HoldDurationAfterReady seconds while raising fan speed in steps when any
        /// heat-sink channel goes above its threshold. It also raises the set-point when the object
        /// runs more than 0.5 above it. Each step of fan adjustment raises the thresholds too, so
        /// the fan climbs only as the heat sink keeps warming. Ends on time, cancel or
        /// pre-collection request.
        /// </summary>
        private void RegulatedHold(ThermalStep step, double startingFanSpeed, ExecutedThermalStep executedStep, TemperatureControlDevice device)
        {
            DateTimeOffset startDateTime = DateTime.Now;
            DateTime startingLogTime = DateTime.Now;

            double[] controlSPTemps = new double[step.ControlChannels.Length];
            // The starting set-point is read back from the device, so ChangeSetPointTemperature
            // compares against what the controller actually holds.
            ReadSetPointTemperature(step, device, ref controlSPTemps);

            FanRegulationParameters currRegulation = step.FanRegulationParams;
            double[] heatsinkTempThreshold = new double[currRegulation.HeatSinkTemperatureThreshold.Length];
            // Thresholds are copied because AdjustFanAndHeatSinkParams raises them in place;
            // without the copy the step's configured thresholds would grow across cycles and runs.
            Array.Copy(currRegulation.HeatSinkTemperatureThreshold, heatsinkTempThreshold, heatsinkTempThreshold.Length);

            double[] heatsinkTemps = new double[currRegulation.HeatSinkTemperatureThreshold.Length];
            double fanSpeed = startingFanSpeed;

            while (true)
            {
                if (_continueToPreCollection)
                {
                    break;
                }

                if (IsCancelled())
                {
                    executedStep.Events.Add(new ThermalStepEvent(step.Name, ThermalStepEventType.ProtocolCanceled, executedStep.StartTime.Value, (int[])null, GetThermalStatus(false)));
                    break;
                }

                // check heatsink condition to see if fans should be increased
                ReadHeatSinkTemperature(step, device, ref heatsinkTemps);
                if (IsHeatSinkExceedThreshold(heatsinkTemps, heatsinkTempThreshold))
                {
                    if (AdjustFanAndHeatSinkParams(currRegulation, ref fanSpeed, ref heatsinkTempThreshold))
                    {
                        SetFanSpeed(step, device, fanSpeed, executedStep, true);
                    }
                    // The periodic hold log is postponed after each heat-sink trigger, even when
                    // the fan was already at maximum and nothing changed.
                    startingLogTime = DateTime.Now;
                }

                // Stop Hold Step
                if ((DateTime.Now - startDateTime).TotalSeconds >= step.HoldDurationAfterReady)
                {
                    executedStep.Events.Add(new ThermalStepEvent(step.Name, ThermalStepEventType.HoldTimeCompleted, executedStep.StartTime.Value, step.HoldDurationAfterReady, GetThermalStatus(false)));
                    break;
                }

                if (ChangeSetPointTemperature(step, device, ref controlSPTemps, executedStep))
                {
                    startingLogTime = DateTime.Now;
                }

                if (step.IsIncubationStep)
                {
                    // Ten one-second sleeps that check only the pre-collection flag; a cancel is
                    // noticed on the next outer pass, up to about ten seconds later.
                    for (int i = 0; i < (_incubationUpdateInterval / _updateInterval); i++)
                    {                     
                        if (_continueToPreCollection)
                        {
                            break;
                        }
                        Thread.Sleep(_updateInterval);
                    }
                }
                else
                {
                    Thread.Sleep(_updateInterval);
                }

                if ((DateTime.Now - startingLogTime).TotalMilliseconds > _logInterval)
                {
                    startingLogTime = DateTime.Now;
                    executedStep.Events.Add(new ThermalStepEvent(step.Name, ThermalStepEventType.HoldTemperatureLog, executedStep.StartTime.Value, (int[])null, GetThermalStatus(false)));
                }
            }
        }

        /// <summary>
        /// Holds for HoldDurationAfterReady seconds with no device changes, logging a hold event
        /// about once a minute. It ends on time, cancel or pre-collection request. For the ready
        /// step the countdown is restarted at the hold duration, so GetTimeToReadyTemperature
        /// counts down exactly this hold.
        /// </summary>
        private void JustHold(ThermalStep step, ExecutedThermalStep executedStep, TemperatureControlDevice device)
        {
            DateTimeOffset startDateTime = DateTime.Now;
            DateTime startingLogTime = DateTime.Now;

            double[] currSetPointTemps = new double[step.ControlChannels.Length];
            // The set-points read here are not used later in this method.
            ReadSetPointTemperature(step, device, ref currSetPointTemps);

            if (step.ThermalReadyWhenStepComplete)
            {
                _remainingDuration = step.HoldDurationAfterReady;
                _remainingDurationStartingTime = DateTimeOffset.Now;
            }

            while (true)
            {
                if (_continueToPreCollection)
                {
                    break;
                }

                if (IsCancelled())
                {
                    executedStep.Events.Add(new ThermalStepEvent(step.Name, ThermalStepEventType
                        .ProtocolCanceled, executedStep.StartTime.Value, (int[])null, GetThermalStatus(false)));
                    break;
                }

                // Stop Hold Step
                if ((DateTime.Now - startDateTime).TotalSeconds >= step.HoldDurationAfterReady)
                {
                    executedStep.Events.Add(new ThermalStepEvent(step.Name, ThermalStepEventType.HoldTimeCompleted,
                        executedStep.StartTime.Value, step.HoldDurationAfterReady, GetThermalStatus(false)));
                    break;
                }

                if (step.IsIncubationStep)
                {
                    for (int i = 0; i < (_incubationUpdateInterval / _updateInterval); i++)
                    {
                        if (_continueToPreCollection)
                        {
                            break;
                        }
                        Thread.Sleep(_updateInterval);
                    }
                }
                else
                {
                    Thread.Sleep(_updateInterval);
                }

                if ((DateTime.Now - startingLogTime).TotalMilliseconds > _logInterval)
                {
                    startingLogTime = DateTime.Now;
                    executedStep.Events.Add(new ThermalStepEvent(step.Name, ThermalStepEventType.HoldTemperatureLog, executedStep.StartTime.Value, (int[])null, GetThermalStatus(false)));
                }
            }
        }

        /// <summary>
        /// Works out the step's set-points and ready ranges. Static values are the default; the
        /// first configured relative mode replaces them, in this priority: relative to current
        /// object temperature, per-channel or single offset from the object/heat-sink average,
        /// relative to heat-sink average, then relative to instrument temperature. Relative modes
        /// shift the ready ranges by the same base. Returns false with a message when a max or min
        /// mode is combined with ready ranges.
        /// </summary>
        private bool GetControlTemperaturesAndReadyRanges(ThermalStep step, TemperatureControlDevice device, ThermalStepEvent data, out double[] controlTemps, out Range[] readyRanges, out string err_msg)
        {
            err_msg = "";

            // use the static control temperature by default
            controlTemps = (double[])step.ControlTemperatures?.Clone();
            readyRanges = step.ReadyRanges;

            if (step.RelativeControlTemperatures != null)
            {
                // calculate control temperatures based off relative temperatures
                controlTemps = new double[step.RelativeControlTemperatures.Length];
                double[] currTemps = new double[step.RelativeControlTemperatures.Length];
                ReadObjectTemperature(step, device, ref currTemps);
                // Example: current reading 30.0 and relative offset +5.0 give a set-point of 35.0;
                // a ready range of 4.5 to 5.5 becomes 34.5 to 35.5, since the ranges are offsets
                // from the same reading.
                controlTemps[0] = currTemps[0] + step.RelativeControlTemperatures[0];
                if (controlTemps.Length == 2)
                    controlTemps[1] = currTemps[1] + step.RelativeControlTemperatures[1];

                // shift readyranges if needed
                if (step.ReadyRanges != null)
                {
                    readyRanges = new Range[step.ReadyRanges.Length];
                    readyRanges[0] = new Range(currTemps[0] + step.ReadyRanges[0].Start, currTemps[0] + step.ReadyRanges[0].End);
                    if (readyRanges.Length == 2)
                        readyRanges[1] = new Range(currTemps[1] + step.ReadyRanges[1].Start, currTemps[1] + step.ReadyRanges[1].End);
                }
            }
            else if (step.RelativeControlTemperaturesToControlAndHeatSinkAgreedTemperature != null)
            {
                // calculate based on current average heatsink and object temperature
                double[] currTemps = new double[step.ControlChannels.Length];
                double[] heatSinkTemps = new double[step.ControlChannels.Length];
                ReadObjectTemperature(step, device, ref currTemps);
                ReadHeatSinkTemperature(step, device, ref heatSinkTemps);

                // estimate avg temp during wait for agreed temperature
                double avgAgreedTemp = (currTemps.Average() + heatSinkTemps.Average()) / 2.0;

                controlTemps = new double[step.ControlChannels.Length];
                controlTemps[0] = avgAgreedTemp + step.RelativeControlTemperaturesToControlAndHeatSinkAgreedTemperature[0];
                if (controlTemps.Length > 1)
                    controlTemps[1] = avgAgreedTemp + step.RelativeControlTemperaturesToControlAndHeatSinkAgreedTemperature[1];

                // shift readyranges if needed
                if (step.ReadyRanges != null)
                {
                    readyRanges = new Range[step.ReadyRanges.Length];
                    readyRanges[0] = new Range(avgAgreedTemp + step.ReadyRanges[0].Start, avgAgreedTemp + step.ReadyRanges[0].End);
                    if (readyRanges.Length == 2)
                        readyRanges[1] = new Range(avgAgreedTemp + step.ReadyRanges[1].Start, avgAgreedTemp + step.ReadyRanges[1].End);
                }
            }
            else if (step.RelativeControlTemperatureToControlAndHeatSinkAgreedTemperature != null)
            {
                // calculate based on current average heatsink and object temperature
                double[] currTemps = new double[step.ControlChannels.Length];
                double[] heatSinkTemps = new double[step.ControlChannels.Length];
                ReadObjectTemperature(step, device, ref currTemps);
                ReadHeatSinkTemperature(step, device, ref heatSinkTemps);

                // estimate avg temp during wait for agreed temperature
                double avgAgreedTemp = (currTemps.Average() + heatSinkTemps.Average()) / 2.0;

                controlTemps = new double[step.ControlChannels.Length];
                // A single offset applies to both channels, unlike the per-channel array in the
                // previous branch.
                controlTemps[0] = avgAgreedTemp + (double)step.RelativeControlTemperatureToControlAndHeatSinkAgreedTemperature;
                if (controlTemps.Length > 1)
                    controlTemps[1] = avgAgreedTemp + (double)step.RelativeControlTemperatureToControlAndHeatSinkAgreedTemperature;

                // shift readyranges if needed
                if (step.ReadyRanges != null)
                {
                    readyRanges = new Range[step.ReadyRanges.Length];
                    readyRanges[0] = new Range(avgAgreedTemp + step.ReadyRanges[0].Start, avgAgreedTemp + step.ReadyRanges[0].End);
                    if (readyRanges.Length == 2)
                        readyRanges[1] = new Range(avgAgreedTemp + step.ReadyRanges[1].Start, avgAgreedTemp + step.ReadyRanges[1].End);
                }
            }
            else if (step.RelativeControlTemperaturesToAverageHeatSinkTemperature != null)
            {
                // calculate based on current average heatsink temperature
                double[] heatSinkTemps = new double[step.ControlChannels.Length];
                ReadHeatSinkTemperature(step, device, ref heatSinkTemps);
                double avgHeatSinkTemp = heatSinkTemps.Average();

                controlTemps = new double[step.ControlChannels.Length];
                controlTemps[0] = avgHeatSinkTemp + step.RelativeControlTemperaturesToAverageHeatSinkTemperature[0];
                if (controlTemps.Length > 1)
                    controlTemps[1] = avgHeatSinkTemp + step.RelativeControlTemperaturesToAverageHeatSinkTemperature[1];

                // shift readyranges if needed
                if (step.ReadyRanges != null)
                {
                    readyRanges = new Range[step.ReadyRanges.Length];
                    readyRanges[0] = new Range(avgHeatSinkTemp + step.ReadyRanges[0].Start, avgHeatSinkTemp + step.ReadyRanges[0].End);
                    if (readyRanges.Length == 2)
                        readyRanges[1] = new Range(avgHeatSinkTemp + step.ReadyRanges[1].Start, avgHeatSinkTemp + step.ReadyRanges[1].End);
                }
            }
            else if (step.RelativeControlTemperaturesToInstrumentTemperature != null)
            {
                // calculate based on the last recorded instrument temperature
                double instTemp = data.MonitoringData[TCMDataLabels.InstrumentTemperature];

                controlTemps = new double[step.ControlChannels.Length];
                controlTemps[0] = instTemp + step.RelativeControlTemperaturesToInstrumentTemperature[0];
                if (controlTemps.Length > 1)
                    controlTemps[1] = instTemp + step.RelativeControlTemperaturesToInstrumentTemperature[1];

                // shift readyranges if needed
                if (step.ReadyRanges != null)
                {
                    readyRanges = new Range[step.ReadyRanges.Length];
                    readyRanges[0] = new Range(instTemp + step.ReadyRanges[0].Start, instTemp + step.ReadyRanges[0].End);
                    if (readyRanges.Length == 2)
                        readyRanges[1] = new Range(instTemp + step.ReadyRanges[1].Start, instTemp + step.ReadyRanges[1].End);
                }
            }

            // max temp compares static/relatively set temp to what the actual
            // measured object is and chooses to reach to the greatest value
            if (step.MaxObjectTemperatureAndSetTemperature == true && controlTemps != null)
            {
                double[] currTemps = new double[step.ControlChannels.Length];
                ReadObjectTemperature(step, device, ref currTemps);

                controlTemps[0] = Math.Max(currTemps[0], controlTemps[0]);
                if (controlTemps.Length == 2)
                    controlTemps[1] = Math.Max(currTemps[1], controlTemps[1]);

                if (readyRanges != null)
                {
                    err_msg = "MaxObjectTemperatureAndSetTemperature does not support readyrange";
                    return false;
                }
            }
            // same as above but min
            else if (step.MinObjectTemperatureAndSetTemperature == true && controlTemps != null)
            {
                double[] currTemps = new double[step.ControlChannels.Length];
                ReadObjectTemperature(step, device, ref currTemps);

                controlTemps[0] = Math.Min(currTemps[0], controlTemps[0]);
                if (controlTemps.Length == 2)
                    controlTemps[1] = Math.Min(currTemps[1], controlTemps[1]);

                if (readyRanges != null)
                {
                    err_msg = "MinObjectTemperatureAndSetTemperature does not support readyrange";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Writes one or two channel set-points: a NaN temperature puts that channel's OpMode to 0,
        /// any other value sets OpMode 1 and writes the temperature. A null array changes nothing
        /// and records no event. The event type tells an initial set-point from a later adjustment.
        /// </summary>
        private void SetControlTemperature(ThermalStep step, TemperatureControlDevice device, double[] controlTemperatures, ExecutedThermalStep executedStep, bool adjusting)
        {
            // the NaN|NaN trick is used by DropBox to do a dummy developer protocol that
            // will run without asking the tec for anything since it doesnt have a tec (of course).
            if (controlTemperatures != null && Double.IsNaN(controlTemperatures[0]))
            {
                _temperatureLx.SetParameterInstance(device, _tecParams.FirstOrDefault(x => x.ParamID == TemperatureParams.OpMode), (byte)step.ControlChannels[0], 0);
            }
            else if (controlTemperatures != null)
            {
                _temperatureLx.SetParameterInstance(device, _tecParams.FirstOrDefault(x => x.ParamID == TemperatureParams.OpMode), (byte)step.ControlChannels[0], 1);
                _temperatureLx.SetParameterInstance(device, _tecParams.FirstOrDefault(x => x.ParamID == TemperatureParams.ControlTemperature), (byte)step.ControlChannels[0], (float)controlTemperatures[0]);
            }

            if (controlTemperatures != null && step.ControlChannels.Length == 2)
            {
                // Channel 1 is handled on its own, so one channel can be controlled while the
                // other is switched off.
                if (Double.IsNaN(controlTemperatures[1]))
                {
                    _temperatureLx.SetParameterInstance(device, _tecParams.FirstOrDefault(x => x.ParamID == TemperatureParams.OpMode), (byte)step.ControlChannels[1], 0);
                }
                else
                {
                    _temperatureLx.SetParameterInstance(device, _tecParams.FirstOrDefault(x => x.ParamID == TemperatureParams.OpMode), (byte)step.ControlChannels[1], 1);
                    _temperatureLx.SetParameterInstance(device, _tecParams.FirstOrDefault(x => x.ParamID == TemperatureParams.ControlTemperature), (byte)step.ControlChannels[1], (float)controlTemperatures[1]);
                }
            }            

            // event : control temperature set or adjusted
            if (controlTemperatures != null)
            {
                ThermalStepEventType type = adjusting ? ThermalStepEventType.AdjustControlTemperature : ThermalStepEventType.SetControlTemperature;
                executedStep.Events.Add(new ThermalStepEvent(step.Name, type, executedStep.StartTime.Value, controlTemperatures, GetThermalStatus(false)));
            }
        }

        /// <summary>
        /// Builds an all-NaN array so SetControlTemperature sets every step channel's OpMode to 0,
        /// recorded as an adjustment event.
        /// </summary>
        private void DisableTemperatureControl(ThermalStep step, TemperatureControlDevice device, ExecutedThermalStep executedStep)
        {
            double[] nanTemps = new double[step.ControlChannels.Length];
            nanTemps[0] = Double.NaN;
            if (nanTemps.Length == 2)
                nanTemps[1] = Double.NaN;

            SetControlTemperature(step, device, nanTemps, executedStep, true);
        }

        /// <summary>
        /// Reads one or two channel temperatures into the caller's array; the array length, not the
        /// step, decides whether channel 1 is read, so callers size it to the channels they need.
        /// </summary>
        private void ReadObjectTemperature(ThermalStep step, TemperatureControlDevice device, ref double[] objectTemps)
        {
            float result;
            _temperatureLx.GetParameterInstance(device, (byte)step.ControlChannels[0], _tecParams.FirstOrDefault(x => x.ParamID == TemperatureParams.Temperature), out result);
            objectTemps[0] = result;

            if (objectTemps.Length == 2)
            {
                _temperatureLx.GetParameterInstance(device, (byte)step.ControlChannels[1], _tecParams.FirstOrDefault(x => x.ParamID == TemperatureParams.Temperature), out result);
                objectTemps[1] = result;
            }
        }

        /// <summary>
        /// Reads the set-points the controller currently holds; unlike the object read, the step's
        /// channel count decides whether channel 1 is read.
        /// </summary>
        private void ReadSetPointTemperature(ThermalStep step, TemperatureControlDevice device, ref double[] setPointTemps)
        {
            float result;
            _temperatureLx.GetParameterInstance(device, (byte)step.ControlChannels[0], _tecParams.FirstOrDefault(x => x.ParamID == TemperatureParams.ControlTemperature), out result);
            setPointTemps[0] = result;

            if (step.ControlChannels.Length == 2)
            {
                _temperatureLx.GetParameterInstance(device, (byte)step.ControlChannels[1], _tecParams.FirstOrDefault(x => x.ParamID == TemperatureParams.ControlTemperature), out result);
                setPointTemps[1] = result;
            }
        }

        /// <summary>
        /// Applies the first ramp-rate value to channel 0 and, for a two-channel step, to channel 1
        /// too, then records the full ramp-rate array in the event. A null ramp rate leaves the
        /// controller as it was and records nothing.
        /// </summary>
        private void SetRampRate(ThermalStep step, TemperatureControlDevice device, ExecutedThermalStep executedStep)
        {
            if (step.RampRate == null)
                return;

            _temperatureLx.SetParameterInstance(device, _tecParams.FirstOrDefault(x => x.ParamID == TemperatureParams.RampRate), (byte)step.ControlChannels[0], (float)step.RampRate[0]);

            if (step.ControlChannels.Length == 2)
            {
                _temperatureLx.SetParameterInstance(device, _tecParams.FirstOrDefault(x => x.ParamID == TemperatureParams.RampRate), (byte)step.ControlChannels[1], (float)step.RampRate[0]);
            }

            // event : ramp rate set
            executedStep.Events.Add(new ThermalStepEvent(step.Name, ThermalStepEventType.SetRampRate, executedStep.StartTime.Value, step.RampRate, GetThermalStatus(false)));
        }

        /// <summary>
        /// Channel count follows the array length, so callers may read one heat-sink channel even
        /// for a two-channel step.
        /// </summary>
        private void ReadHeatSinkTemperature(ThermalStep step, TemperatureControlDevice device, ref double[] heatsinkTemps)
        {
            ITecParam param = _tecParams.FirstOrDefault(x => x.ParamID == TemperatureParams.HeatSink);
            float result;
            _temperatureLx.GetParameterInstance(device, (byte)step.ControlChannels[0], param, out result);
            heatsinkTemps[0] = result;

            if (heatsinkTemps.Length == 2)
            {
                _temperatureLx.GetParameterInstance(device, (byte)step.ControlChannels[1], param, out result);
                heatsinkTemps[1] = result;
            }
        }

        /// <summary>
        /// Controls the fan of channel 0 only. Zero or negative speed sets fan mode 0; a positive
        /// speed sets fan mode 1 and writes the speed as both the minimum and maximum RPM, which
        /// pins the fan to that one speed. Every call records an event, including fan-off calls.
        /// </summary>
        private void SetFanSpeed(ThermalStep step, TemperatureControlDevice device, double speed, ExecutedThermalStep executedStep, bool adjusting)
        {
            // turn off fan if need be, otherwise adjust it relatively to the max setting
            if (speed <= 0.0)
            {
                _temperatureLx.SetParameterInstance(device, _tecParams.FirstOrDefault(x => x.ParamID == TemperatureParams.FanMode), (byte)step.ControlChannels[0], 0);
            }
            else
            {
                _temperatureLx.SetParameterInstance(device, _tecParams.FirstOrDefault(x => x.ParamID == TemperatureParams.FanMode), (byte)step.ControlChannels[0], 1);
                _temperatureLx.SetParameterInstance(device, _tecParams.FirstOrDefault(x => x.ParamID == TemperatureParams.FanMinRpm), (byte)step.ControlChannels[0], (float)speed);
                _temperatureLx.SetParameterInstance(device, _tecParams.FirstOrDefault(x => x.ParamID == TemperatureParams.FanstMaxRpm), (byte)step.ControlChannels[0], (float)speed);
            }

            // event : fan set or adjusted
            ThermalStepEventType type = adjusting ? ThermalStepEventType.AdjustFanSpeed : ThermalStepEventType.SetFanSpeed;
            executedStep.Events.Add(new ThermalStepEvent(step.Name, type, executedStep.StartTime.Value, new double[] { speed }, GetThermalStatus(false)));
        }

        private void ReadFanSpeed(ThermalStep step, TemperatureControlDevice device, ref double fanSpeed)
        {
            ITecParam currSpeedParam = _tecParams.FirstOrDefault(x => x.ParamID == TemperatureParams.FanCurrentRpm);
            float result;
            _temperatureLx.GetParameterInstance(device, (byte)step.ControlChannels[0], currSpeedParam, out result);

            fanSpeed = result;
        }

        /// <summary>
        /// True when any channel is strictly above its threshold; a reading equal to the threshold
        /// does not count. The reading array's length decides whether channel 1 is checked.
        /// </summary>
        private bool IsHeatSinkExceedThreshold(double[] currHeatSinkTemp, double[] HeatSinkTempThre)
        {
            bool result = currHeatSinkTemp[0] > HeatSinkTempThre[0];
            if (currHeatSinkTemp.Length == 2)
            {
                result |= currHeatSinkTemp[1] > HeatSinkTempThre[1];
            }

            return result;
        }

        /// <summary>
        /// Raises the fan speed by one increment, capped at the maximum, and raises every threshold
        /// by the threshold increment. Example: speed 2000, increment 500, max 2200 gives 2200; at
        /// 2200 the next call returns false and changes nothing, so the fan is not set again.
        /// </summary>
        private bool AdjustFanAndHeatSinkParams(FanRegulationParameters fanParams, ref double currFanSpeed, ref double[] currHeatSinkTemperatureThre)
        {
            bool result = currFanSpeed < fanParams.MaxFanSpeed;
            if (result)
            {
                currFanSpeed = Math.Min(currFanSpeed + fanParams.FanSpeedIncrement, fanParams.MaxFanSpeed);
                currHeatSinkTemperatureThre[0] += fanParams.HeatSinkTemperatureThresholdIncrement;
                if (currHeatSinkTemperatureThre.Length == 2)
                {
                    currHeatSinkTemperatureThre[1] += fanParams.HeatSinkTemperatureThresholdIncrement;
                }
            }

            return result;
        }

        /// <summary>
        /// Raises the set-point when the object is more than 0.5 above it, to the reading rounded
        /// to one decimal plus 0.1. Example: set-point 37.0 and reading 37.64 become 37.6 + 0.1 =
        /// 37.7. It updates the caller's array and writes all channels when either channel changes.
        /// It never lowers the set-point.
        /// </summary>
        private bool ChangeSetPointTemperature(ThermalStep step, TemperatureControlDevice device, ref double[] currSetPointTemps, ExecutedThermalStep estep)
        {
            double[] objectTemps = new double[step.ControlChannels.Length];
            ReadObjectTemperature(step, device, ref objectTemps);

            bool result = false;
            if (objectTemps[0] > currSetPointTemps[0] + 0.5)
            {
                currSetPointTemps[0] = Math.Round(objectTemps[0], 1) + 0.1;
                result =  true;
            }

            if (step.ControlChannels.Length == 2 && objectTemps[1] > currSetPointTemps[1] + 0.5)
            {
                currSetPointTemps[1] = Math.Round(objectTemps[1], 1) + 0.1;
                result = true;
            }

            if (result)
            {
                SetControlTemperature(step, device, currSetPointTemps, estep, true);
            }

            return result;
        }
        /// <summary>
        /// The reading comes from the core's sensor reading for the instrument label; callers treat
        /// NaN as no reading.
        /// </summary>
        private void ReadInstrumentTemperature(ref double instTemps)
        {
            instTemps = _coreLx.GetSensorReading(TCMDataLabels.InstrumentTemperature);
        }
        /// <summary>
        /// Returns the device monitoring data as a label-to-value dictionary, or null when the
        /// status read fails. With useLastResults, a snapshot taken within the last second is
        /// reused. The cache is static, so all instances share it, and a fresh read always
        /// refreshes it.
        /// </summary>
        private Dictionary<string, double> GetThermalStatus(bool useLastResults = false)
        {
            // speed optimization, use the last data if its new enough (sometimes multiple events are
            // recorded in a short amount of time and this saves on temp queries)
            if (useLastResults && _lastTCData != null)
            {
                // if its within a second, use it
                if ((DateTimeOffset.Now - _lastRecordedTime).TotalSeconds <= 1)
                    return _lastTCData.GetAllDataDict();
            }

            TCMData data = null;
            if (!_coreLx.ReadTempStatus(out data))
            {
                return null;
            }

            _lastTCData = data;
            _lastRecordedTime = DateTimeOffset.Now;
            return data.GetAllDataDict();
        }

        /// <summary>
        /// With no token source, which means no run is active, it reports cancelled, so any wait
        /// loop reached outside a run exits at once.
        /// </summary>
        private bool IsCancelled()
        {
            bool result = true; //true if not initlized

            if (_protocolCancelTokenSource != null)
            {
                result = _protocolCancelTokenSource.Token.IsCancellationRequested;
            }

            return result;
        }

        /// <summary>
        /// The token source is the only in-progress marker, set by RunThermalProtocols before the
        /// worker starts and cleared after it ends.
        /// </summary>
        private bool IsProtocolInProgress()
        {
            if (_protocolCancelTokenSource != null)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        // Write Protocol Duration to the History-Duration-File
        // and the file will be utilized as a reference to inform 
        // users how long it will take for protocol to reach ready temperature
        private Task SaveReadyDurationToHistory(ExecutedTemperatureControlProtocol exe_protocol)
        {
            return Task.Run(() =>
            {
                // only care about the analysis protocol whose protocol temperature is not none
                if (exe_protocol.Type != TemperatureProtocolType.Analysis)
                {
                    return;
                }

                if (!exe_protocol.ProtocolTemperature.GetRequireControl())
                {
                    return;
                }

                if (Double.IsNaN(exe_protocol.AmbientTemperature))
                {
                    return;
                }

                try
                {
                    // Read History Item From File
                    string readyDurationFilename = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath
                        .ApplicationData, "ProtocolToReadyDuration.json");

                    List<ReadyDurationItem> readyDurations = ReadyDurationItem.ReadHistory(readyDurationFilename);

                    // Add the current Protocol Item
                    double duration = (DateTimeOffset.Now - exe_protocol.StartTime).TotalSeconds;
                    readyDurations.Add(new ReadyDurationItem(exe_protocol.GetProtocolKey(),
                        exe_protocol.AmbientTemperature, exe_protocol.StartObjectTemperature,
                        duration, _coreLx.SN, DateTimeOffset.Now));

                    // Save the updated Items
                    Serialization.ToJsonFile(readyDurationFilename, readyDurations);
                }
                catch (Exception e)
                {
                    LCLog.Error($"Save Protocol Duration Error: {e.Message}");
                }
            });
        }

        /// <summary>
        /// Signed difference between the first incubation step's starting object temperature and
        /// the ready step's static set-point average. Example: start 36.6 with set-point 37.0 gives
        /// -0.4. Returns 0 when either step or the set-points are missing.
        /// </summary>
        private double GetInitialDeviation(ExecutedTemperatureControlProtocol execProtocol)
        {
            if (execProtocol == null)
            {
                return 0;
            }

            ExecutedThermalStep readyStep = execProtocol.ExecutedThermalSteps.FirstOrDefault(x => x.ModelStep.ThermalReadyWhenStepComplete);
            ExecutedThermalStep incubationStep = execProtocol.ExecutedThermalSteps.FirstOrDefault(x => x.ModelStep.IsIncubationStep);

            if (readyStep == null || incubationStep == null)
            {
                return 0;
            }

            double[] ctemps = readyStep.ModelStep.ControlTemperatures;
            if (ctemps == null)
            {
                return 0;
            }

            // Channel data is taken from the Main labels when the incubation step's device is
            // "Main", otherwise from the single AC label.
            GetStartingTemps(incubationStep.Events, incubationStep.ModelStep.DeviceID == "Main", ctemps.Length, out double[] startTemps);

            return startTemps.Average() - ctemps.Average();
        }

        /// <summary>
        /// Returns whichever of the lowest and highest incubation readings lies furthest from the
        /// set-point average, keeping its sign. Example: set-point 37.0, readings from 36.5 to 37.4
        /// give -0.5 and +0.4, so -0.5 is returned.
        /// </summary>
        private double GetDeviation(ExecutedTemperatureControlProtocol execProtocol)
        {
            if (execProtocol == null)
            {
                return 0;
            }

            ExecutedThermalStep readyStep = execProtocol.ExecutedThermalSteps.FirstOrDefault(x => x.ModelStep.ThermalReadyWhenStepComplete);
            ExecutedThermalStep incubationStep = execProtocol.ExecutedThermalSteps.FirstOrDefault(x => x.ModelStep.IsIncubationStep);

            if (readyStep == null || incubationStep == null)
            {
                return 0;
            }

            double[] ctemps = readyStep.ModelStep.ControlTemperatures;
            if (ctemps == null)
            {
                return 0;
            }

            GetMinMaxTemps(incubationStep.Events, incubationStep.ModelStep.DeviceID == "Main", ctemps.Length, out double[] minTemps, out double[] maxTemps);

            double deviationMax = maxTemps.Average() - ctemps.Average();
            double deviationMin = minTemps.Average() - ctemps.Average();

            return Math.Abs(deviationMin) > Math.Abs(deviationMax) ? deviationMin : deviationMax;
        }

        /// <summary>
        /// Uses the first event of the step, which ExecuteProtocol always adds as the StepStarted
        /// event, so the temperatures are those at the step's start. For a non-Main device only one
        /// channel is filled, and a two-channel array keeps Double.MaxValue in its second slot.
        /// </summary>
        private void GetStartingTemps(List<ThermalStepEvent> events, bool isMain, int chanlNum, out double[] startTemps)
        {
            startTemps = chanlNum == 2 ? new double[] { Double.MaxValue, Double.MaxValue } : new double[] { Double.MaxValue };

            ThermalStepEvent startEvent = events[0];

            if (isMain)
            {
                startTemps[0] = startEvent.MonitoringData[TCMDataLabels.MainObjectCH1];
                if (chanlNum == 2)
                {
                    startTemps[1] = startEvent.MonitoringData[TCMDataLabels.MainObjectCH2];
                }
            }
            else
            {
                startTemps[0] = startEvent.MonitoringData[TCMDataLabels.ACObject];
            }
        }

        /// <summary>
        /// Scans every event of the step for the lowest and highest object temperature per channel;
        /// minimums start at Double.MaxValue and maximums at Double.MinValue so that the first
        /// event sets both.
        /// </summary>
        private void GetMinMaxTemps(List<ThermalStepEvent> events, bool isMain, int chanlNum, out double[] minTemps, out double[] maxTemps)
        {
            minTemps = chanlNum == 2 ? new double[] { Double.MaxValue, Double.MaxValue } : new double[] { Double.MaxValue };
            // Initialize the Max as the minimum Value
            maxTemps = chanlNum == 2 ? new double[] { Double.MinValue, Double.MinValue } : new double[] { Double.MinValue };

            foreach (ThermalStepEvent e in events)
            {
                double temp;

                if (isMain)
                {
                    temp = e.MonitoringData[TCMDataLabels.MainObjectCH1];
                    maxTemps[0] = Math.Max(temp, maxTemps[0]);
                    minTemps[0] = Math.Min(temp, minTemps[0]);

                    if (chanlNum == 2)
                    {
                        temp = e.MonitoringData[TCMDataLabels.MainObjectCH2];
                        maxTemps[1] = Math.Max(temp, maxTemps[1]);
                        minTemps[1] = Math.Min(temp, minTemps[1]);
                    }
                }
                else
                {
                    temp = e.MonitoringData[TCMDataLabels.ACObject];
                    maxTemps[0] = Math.Max(temp, maxTemps[0]);
                    minTemps[0] = Math.Min(temp, minTemps[0]);
                }
            }
        }

        /// <summary>
        /// Takes the error code from the step's last event, checking the AC error label first and
        /// using the Main error label only when the AC code is missing or zero; 0 means no error.
        /// </summary>
        private int ExecutionErrorCode(ExecutedThermalStep estep)
        {
            Dictionary<string, double> dataDict = estep.Events.LastOrDefault().MonitoringData;
            int ecode = 0;
            if (dataDict.ContainsKey(TCMDataLabels.ACErrorCode))
            {
                ecode = (int)dataDict[TCMDataLabels.ACErrorCode];
            }
            if (ecode == 0 && dataDict.ContainsKey(TCMDataLabels.MainErrorCode))
            {
                ecode = (int)dataDict[TCMDataLabels.MainErrorCode];
            }

            return ecode;
        }
    }
}
