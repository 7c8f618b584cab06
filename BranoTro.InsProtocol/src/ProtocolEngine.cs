/*
 * Runs an instrument protocol, made of steps that each hold operations, on a background task, and
 * hands every operation to a handler registered for its operation type. Step preconditions are
 * checked through condition handlers. RunProtocol validates the protocol and makes it active, then
 * its task repeats GetActiveOrNextStep, RunStep, RunNextOperation and RunOperation, with step and
 * operation State values deciding what runs next. Callers on other threads steer a run through
 * shared state: the cancel, abort and reset token sources, the nextOperationEvent wait handle and
 * the gotoStepEvent flag. Handlers must be registered and ProtocolLogger assigned before
 * validation or running, since both rely on them.
 */
using BranoTro.Common;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.ExceptionHandler;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using static BranoTro.ExceptionHandler.ExceptionExtensions;

namespace BranoTro.InsProtocol
{
    public class ProtocolEngine
    {
        /// <summary>
        /// Operation handlers are called twice: once during validation with ValidateOnly true,
        /// where the return value is ignored and failure must be thrown, and once during execution,
        /// where returning false aborts the protocol.
        /// </summary>
        public delegate bool ProtocolFunctionHandler(ProtocolEngineHandlerArgs args);
        /// <summary>
        /// Returns true when the condition holds. A false result puts the condition on the unmet
        /// list, and RunStep then fails the step.
        /// </summary>
        public delegate bool ProtocolStepConditionHandler(ProtocolStepCondition stepCondition);

        /// <summary>
        /// Guards only the validation and setup in RunProtocol. The run itself continues on a task
        /// after the lock is released.
        /// </summary>
        private object _syncObj = new object();
        /// <summary>
        /// Cancelled by ApplyCancelCommand and checked between steps and operations. RunProtocol
        /// replaces it for each run, and RunStep replaces it once it has handled a cancel, so later
        /// work does not start already cancelled.
        /// </summary>
        private CancellationTokenSource _cancelSource = new CancellationTokenSource();
        /// <summary>
        /// Cancelled by AbortProtocolWithError or when an operation handler returns false. RunStep
        /// marks the step ABORTED and then replaces the source.
        /// </summary>
        private CancellationTokenSource _abortSource = new CancellationTokenSource();
        /// <summary>
        /// Cancelled by the back and step-reset commands. RunNextOperation creates a new one before
        /// every operation, so a reset affects only the operation running at that moment.
        /// </summary>
        private CancellationTokenSource _resetSource = new CancellationTokenSource();
        /// <summary>
        /// A new source is made for each RunStep and fires after the step's duration. The engine
        /// only passes its token to handlers as StepDurationCT; it never reads the token itself.
        /// </summary>
        private CancellationTokenSource _stepDurationSource = new CancellationTokenSource();
        /// <summary>
        /// Manual-reset gate for the user's Next or Goto press. RunOperation resets it before each
        /// handler call and waits on it afterwards when the operation needs the user to advance.
        /// </summary>
        private ManualResetEvent nextOperationEvent = new ManualResetEvent(false);

        /// <summary>
        /// One handler per operation type, and duplicates are refused. RunOperation also looks up
        /// the ENABLE_USER_ATTENTION and DISABLE_USER_ATTENTION entries directly.
        /// </summary>
        private Dictionary<ProtocolOperationType, ProtocolFunctionHandler> _instrumentOperations = new Dictionary<ProtocolOperationType, ProtocolFunctionHandler>();
        private Dictionary<ProtocolStepCondition, ProtocolStepConditionHandler> _instrumentConditions = new Dictionary<ProtocolStepCondition, ProtocolStepConditionHandler>();

        private InstrumentProtocol _activeProtocol;
        /// <summary>
        /// Set by ApplyOperationGotoCommand and cleared at the start of each step. RunStep reads it
        /// after the operations finish to choose StepOnGoto over StepOnSuccess.
        /// </summary>
        private bool gotoStepEvent;
        /// <summary>
        /// Set by AbortProtocolWithError. After the current handler returns, RunOperation rethrows
        /// it so the run ends ERRORED.
        /// </summary>
        private BranoTroException _moduleBackgroundExecutionException;
        private log4net.ILog _logger;

        /// <summary>
        /// True only while the background task body runs. It is set inside the task, so it can
        /// still be false just after RunProtocol returns.
        /// </summary>
        private bool _protocolRunning;

        public log4net.ILog ProtocolLogger 
        { 
            get { return _logger; }
            set { _logger = value; }
        }

        /// <summary>
        /// The step, operation and protocol events are raised on the run task. The events behind
        /// UpdateActiveStepDuration, AnnounceThermalRegulationEnded and UpdateDisplayInfo are
        /// raised on whichever thread calls those methods.
        /// </summary>
        public event EventHandler<ProtocolEngineEventArgs> ActiveStepChanged;

        public event EventHandler<ProtocolEngineEventArgs> ActiveStepDurationChanged;

        public event EventHandler<ProtocolEngineEventArgs> ActiveOperationChanged;

        public event EventHandler<ProtocolEngineEventArgs> ProtocolCompleted;

        public event EventHandler<ProtocolEngineEventArgs> ProtocolCancelled;

        public event EventHandler<ProtocolEngineEventArgs> ProtocolAborted;

        public event EventHandler<ProtocolEngineEventArgs> ProtocolChanged;

        public event EventHandler<ProtocolEngineEventArgs> ProtocolStarted;

        public event EventHandler<ProtocolEngineEventArgs> ProtocolErrored;

        public event EventHandler<ProtocolEngineEventArgs> ThermalRegulationEnded;

        public event EventHandler<(Temperature temperature, string title)> UpdateDisplayInformation;

        public InstrumentProtocol ActiveProtocol
        {
            get
            {
                return _activeProtocol;
            }
        }

        public bool ProtocolRunning
        {
            get
            {
                return _protocolRunning;
            }
        }

        /// <summary>
        /// The duplicate check runs before the null check, so registering a null handler for a type
        /// that is already taken reports "already subscribed".
        /// </summary>
        public void RegisterOperationHandler(ProtocolOperationType operation, ProtocolFunctionHandler handler)
        {
            if (_instrumentOperations.ContainsKey(operation))
            {
                throw new BranoTroException(SolmetoErrorCodes.BRANOTRO_ERROR,
                    $"{operation} handler already subscribed");
            }
            if (handler == null)
            {
                throw new BranoTroException(SolmetoErrorCodes.BRANOTRO_ERROR,
                    $"{operation} handler is null");
            }

            _instrumentOperations[operation] = handler;
        }
        
        /// <summary>
        /// Same rules as RegisterOperationHandler. A condition that is used in a step but never
        /// registered makes the dictionary indexer in CheckConditions throw KeyNotFoundException.
        /// </summary>
        public void RegisterConditionHandler(ProtocolStepCondition condition, ProtocolStepConditionHandler handler)
        {
            if (_instrumentConditions.ContainsKey(condition))
            {
                throw new BranoTroException(SolmetoErrorCodes.BRANOTRO_ERROR,
                    $"{condition} handler already subscribed");
            }
            if (handler == null)
            {
                throw new BranoTroException(SolmetoErrorCodes.BRANOTRO_ERROR,
                    $"{condition} handler is null");
            }

            _instrumentConditions[condition] = handler;
        }

        /// <summary>
        /// Every parameter the protocol returns for this name gets the same string value. When the
        /// lookup yields none, nothing changes and no error is raised.
        /// </summary>
        public void ApplyParameter(string name, string value)
        {
            ProtocolLogger.Info("Applying parameter " + name + " to value " + value);
            if (_activeProtocol == null)
            {
                throw new BranoTroException(SolmetoErrorCodes.BRANOTRO_ERROR,
                    "No active protocol set");
            }
            var pars = _activeProtocol.GetProtocolParamterByName(name);
            foreach (var p in pars)
            {
                p.Value = value;
            }
        }

        /// <summary>
        /// The GUID only has to name some operation of the active protocol that has a GotoCommand;
        /// it is not compared with the operation actually running. Setting raises the goto flag and
        /// releases the Next wait in RunOperation, and clearing undoes both. An operation without a
        /// GotoCommand leaves everything unchanged.
        /// </summary>
        public void ApplyOperationGotoCommand(Guid operationGUID, bool set = true)
        {
            ProtocolLogger.Info("Applying operation goto command");
            if (_activeProtocol == null)
            {
                throw new BranoTroException(SolmetoErrorCodes.BRANOTRO_ERROR,
                    "No active protocol set");
            }
            var op = _activeProtocol.GetOperationByGuid(operationGUID);
            if (op == null)
            {
                throw new BranoTroException(SolmetoErrorCodes.BRANOTRO_ERROR,
                    "Could not locate protocol operation");
            }
            if (op.GotoCommand != null && set)
            {
                gotoStepEvent = true;
                nextOperationEvent.Set();
            }
            else if (op.GotoCommand != null)
            {
                gotoStepEvent = false;
                nextOperationEvent.Reset();
            }
        }

        /// <summary>
        /// Works like the goto command but leaves gotoStepEvent untouched. After the wait is
        /// released, RunStep follows StepOnSuccess unless a goto was pressed earlier in the same
        /// step.
        /// </summary>
        public void ApplyOperationNextCommand(Guid operationGUID, bool set = true)
        {
            ProtocolLogger.Info("Applying operation next command");
            if (_activeProtocol == null)
            {
                throw new BranoTroException(SolmetoErrorCodes.BRANOTRO_ERROR,
                    "No active protocol set");
            }
            var op = _activeProtocol.GetOperationByGuid(operationGUID);
            if (op == null)
            {
                throw new BranoTroException(SolmetoErrorCodes.BRANOTRO_ERROR,
                    "Could not locate protocol operation");
            }
            if (op.NextCommand != null && set)
            {
                nextOperationEvent.Set();
            }
            else if (op.NextCommand != null)
            {
                nextOperationEvent.Reset();
            }
        }
        /// <summary>
        /// Cancelling the reset source breaks the Next wait and shows up in the handler's ResetCT.
        /// Once the handler returns, RunNextOperation runs the operation's back operations and
        /// rewinds the step. It has no effect when the operation has no BackCommand.
        /// </summary>
        public void ApplyOperationBackCommand(Guid operationGUID)
        {
            ProtocolLogger.Info("Applying operation back command");
            if (_activeProtocol == null)
            {
                throw new BranoTroException(SolmetoErrorCodes.BRANOTRO_ERROR,
                    "No active protocol set");
            }
            var op = _activeProtocol.GetOperationByGuid(operationGUID);
            if (op == null)
            {
                throw new BranoTroException(SolmetoErrorCodes.BRANOTRO_ERROR,
                    "Could not locate protocol operation");
            }
            if (op.BackCommand != null)
            {
                _resetSource.Cancel();
            }
        }

        /// <summary>
        /// The step lookup only confirms the GUID exists; the step it finds is not used further.
        /// The effect is the same reset of the running operation that the back command performs.
        /// </summary>
        public void ApplyStepResetCommand(Guid stepGUID)
        {
            ProtocolLogger.Info("Applying step reset command");
            if (_activeProtocol == null)
            {
                throw new BranoTroException(SolmetoErrorCodes.BRANOTRO_ERROR,
                    "No active protocol set");
            }
            var step = _activeProtocol.GetStepByGuid(stepGUID);
            if (step == null)
            {
                throw new BranoTroException(SolmetoErrorCodes.BRANOTRO_ERROR,
                    "Could not locate protocol step");
            }

            _resetSource.Cancel();
        }

        /// <summary>
        /// Allowed only while the active protocol is RUNNING. RunStep then marks the step CANCELLED
        /// and marks its StepOnCancel step NEXT, and the run ends CANCELLED because a cancelled
        /// step exists.
        /// </summary>
        public void ApplyCancelCommand()
        {
            ProtocolLogger.Info("Applying cancel command");
            if (_activeProtocol == null)
            {
                throw new BranoTroException(SolmetoErrorCodes.BRANOTRO_ERROR,
                    "No active protocol set");
            }
            if (_activeProtocol.State != ProtocolState.RUNNING)
            {
                throw new BranoTroException(SolmetoErrorCodes.BRANOTRO_ERROR,
                    "Active protocol is not running");
            }

            _cancelSource.Cancel();
        }

        /// <summary>
        /// Meant for errors raised in module threads. With no active protocol there is no run loop
        /// to report the error, so ProtocolErrored is raised here directly. Either way the
        /// exception is stored and the abort source is cancelled, so the running handler sees
        /// AbortCT and RunOperation rethrows the error once the handler returns.
        /// </summary>
        public void AbortProtocolWithError(BranoTroException e)
        {
            if (_activeProtocol == null)
            {
                ProtocolLogger.Error("protocol background thread error but no active protocol", e);
                ProtocolErrored?.Invoke(this, new ProtocolEngineEventArgs(null, null, null) { BranoTroException = e });
            }
            _moduleBackgroundExecutionException = e;
            _abortSource.Cancel();
        }

        /// <summary>
        /// Prepares an interrupted RUNNING or ERRORED protocol for another RunProtocol call. The
        /// last operation in the execution list identifies the step that was running, and that
        /// step's StepOnResume names where to restart. It returns false and changes nothing when
        /// the state does not qualify, no step matches, StepOnResume is blank, or the target ID is
        /// not found.
        /// </summary>
        public bool ResumeProtocol(InstrumentProtocol instrumentProtocol, List<ProtocolOperation> executionList)
        {

            if (instrumentProtocol.State != ProtocolState.RUNNING && instrumentProtocol.State != ProtocolState.ERRORED)
            {
                return false;
            }

            var lastOperation = executionList.LastOrDefault();
            var lastStep = instrumentProtocol.Steps.FirstOrDefault(x => x.GUID == lastOperation?.StepGUID);

            if (string.IsNullOrWhiteSpace(lastStep?.StepOnResume))
            {
                return false;
            }

            var stepOnResume = instrumentProtocol.Steps.FirstOrDefault(x => x.StepID == lastStep?.StepOnResume);
            if (stepOnResume == null)
            {
                return false;
            }

            // Started but unfinished steps either keep their progress (ResumeType CONTINUE) or are
            // reset; steps never started are left alone. In every step, any operation that started
            // but did not complete is reset, which keeps RunNextOperation's "already running"
            // check from firing.
            foreach (var step in instrumentProtocol.Steps)
            {
                if (step.State != ProtocolState.COMPLETED)
                {
                    if (step.StartedTime.HasValue)
                    {
                        if (step.ResumeType == ProtocolStepResumeType.CONTINUE)
                        {
                            step.Resume();
                        }
                        else
                        {
                            step.Reset();
                        }
                    }
                }

                foreach (var x in step.Operations)
                {
                    if (x.State != ProtocolState.COMPLETED)
                    {
                        if (x.StartedTime != null)
                        {
                            x.Reset();
                        }
                    }
                }
            }

            // The restart step is reset and marked NEXT after the loop so its state wins over
            // whatever the loop did to it. NEXT is the state RunStep itself uses to name the
            // following step.
            instrumentProtocol.Resume();
            stepOnResume.Reset();
            stepOnResume.State = ProtocolState.NEXT;

            return true;
        }

        /// <summary>
        /// Expands templates, validates each non-template step's operations, and checks that each
        /// StepOnSuccess, StepOnCancel and StepOnResume ID exists among all steps. Every problem is
        /// collected into one PROTOCOLSTEP_VALIDATE_FAIL exception, so one call reports them all.
        /// </summary>
        public void ValidateProtocol(InstrumentProtocol protocol)
        {
            protocol?.ExpandStepTemplateDefinitions();

            ProtocolLogger.Info("Validating protocol " + protocol.Name);
            var b = new StringBuilder();

            foreach (var step in protocol.Steps.Where(x => !x.IsTemplateStep))
            {
                var result = ValidateProtocolStep(protocol, step, false);
                if (result.Length > 0)
                {
                    b.Append(result);
                }

                if (!string.IsNullOrWhiteSpace(step.StepOnSuccess))
                {
                    if (!protocol.Steps.Any(x => x.StepID == step.StepOnSuccess))
                    {
                        b.Append($"Cannot locate step ID " + step.StepOnSuccess);
                    }
                }

                if (!string.IsNullOrWhiteSpace(step.StepOnCancel))
                {
                    if (!protocol.Steps.Any(x => x.StepID == step.StepOnCancel))
                    {
                        b.Append($"Cannot locate step ID " + step.StepOnCancel);
                    }
                }

                if (!string.IsNullOrWhiteSpace(step.StepOnResume))
                {
                    if (!protocol.Steps.Any(x => x.StepID == step.StepOnResume))
                    {
                        b.Append($"Cannot locate step ID " + step.StepOnResume);
                    }
                }
            }

            if (b.Length > 0)
            {
                throw new BranoTroException(SolmetoErrorCodes.PROTOCOLSTEP_VALIDATE_FAIL,
                    b.ToString());
            }
        }

        /// <summary>
        /// Returns an empty string when every operation passes, otherwise one line per failing
        /// operation. Any exception from an operation's validation is caught here and turned into
        /// text, and callers treat non-empty text as failure. RunStep passes true to log each
        /// operation.
        /// </summary>
        public string ValidateProtocolStep(InstrumentProtocol protocol, ProtocolStep protocolstep, bool logOperationValidation)
        {
            ProtocolLogger.Debug("Validating protocol step: " + protocolstep.Name);
            StringBuilder b = new StringBuilder();

            // Protocol-level parameters form the base that the step merges over, and
            // ValidateOperation merges the operation's own parameters on top.
            var protoparams = protocol.MergeParameters(null);
            var stepparams = protocolstep.MergeParameters(protoparams);

            foreach (var operation in protocolstep.Operations)
            {
                try
                {
                    ValidateOperation(protocolstep, operation, stepparams, logOperationValidation);
                }
                catch (Exception e)
                {
                    b.AppendLine(e.Message);
                }
            }

            return b.ToString();
        }

        /// <summary>
        /// Requires a registered handler for the operation type and calls it with ValidateOnly
        /// true, so the handler checks the parameters without acting. It then recurses into back
        /// operations with the step's parameters, so nested back operations are validated too.
        /// </summary>
        private void ValidateOperation(ProtocolStep step, ProtocolOperation operation, IDictionary<string, ProtocolParameter> stepParams, bool logValidation)
        {
            if (logValidation)
            {
                ProtocolLogger.Debug("Validating protocol operation: " + operation.Name);
            }
            var oppars = operation.MergeParameters(stepParams);
            var handlers = _instrumentOperations.Where(x => x.Key == operation.InstrumentOperationID);
            if (!handlers.Any())
            {
                throw new BranoTroException(SolmetoErrorCodes.PROTOCOLSTEP_VALIDATE_FAIL,
                    $"Protocol handler not registered: {operation.InstrumentOperationID}");
            }
            if (handlers.Count() > 1)
            {
                throw new BranoTroException(SolmetoErrorCodes.PROTOCOLSTEP_VALIDATE_FAIL,
                    $"More than one protocol handler registered: {operation.InstrumentOperationID}");
            }
            var handler = handlers.First().Value;
            if (handler == null)
            {
                throw new BranoTroException(SolmetoErrorCodes.PROTOCOLSTEP_VALIDATE_FAIL,
                    $"Protocol handler not registered: {operation.InstrumentOperationID}");
            }
            // The return value is ignored here; only an exception from the handler counts as a
            // validation failure.
            handler(new ProtocolEngineHandlerArgs()
            {
                Step = step,
                Operation = operation,
                Parameters = oppars,
                ValidateOnly = true
            });

            #region BackOperation Validate
            foreach (var op in operation.BackOperations)
            {
                ValidateOperation(step, op, stepParams, logValidation);
            }
            #endregion
        }

        /// <summary>
        /// Prefers a step already RUNNING, as after an interruption, and otherwise takes the next
        /// step. If that next step has no active or pending operation left, it is marked COMPLETED
        /// and the following step is taken, but only once. For example, with B next and all of B's
        /// operations done, B becomes COMPLETED and C is returned.
        /// </summary>
        private ProtocolStep GetActiveOrNextStep()
        {
            var step = _activeProtocol.GetActiveProtocolStep();

            if (step == null)
            {
                step = _activeProtocol.GetNextProtocolStep();

                if (step != null)
                {
                    var op = step.GetActiveProtocolOperation();
                    if (op == null)
                    {
                        op = step.GetNextProtocolOperation();
                    }
                    if (op == null)
                    {
                        step.State = ProtocolState.COMPLETED;
                        step = _activeProtocol.GetNextProtocolStep();
                    }
                }
            }

            return step;
        }

        /// <summary>
        /// Returns the conditions whose handlers report false, and an empty list for null input.
        /// RunStep fails the step if anything comes back.
        /// </summary>
        private IEnumerable<ProtocolStepCondition> CheckConditions(IEnumerable<ProtocolStepCondition> conditions)
        {
            List<ProtocolStepCondition> result = new List<ProtocolStepCondition>();
            if (conditions == null)
            {
                return result;
            }
            foreach (var condition in conditions)
            {
                if (!_instrumentConditions[condition].Invoke(condition))
                {
                    result.Add(condition);
                }
            }
            return result;
        }

        /// <summary>
        /// Validation happens synchronously, and a failure marks the protocol ERRORED and is
        /// rethrown to the caller. Everything after that runs on a task and is reported only
        /// through events. A null protocol clears the active protocol, raises ProtocolChanged with
        /// null, and the task returns at once.
        /// </summary>
        public void RunProtocol(InstrumentProtocol protocol)
        {
            ProtocolLogger.Info("Run protocol " + protocol?.Name);
            lock (_syncObj)
            { 
                protocol?.ExpandStepTemplateDefinitions();
                if (protocol != null)
                {
                    try
                    {
                        ValidateProtocol(protocol);
                    }
                    catch (BranoTroException e)
                    {
                        protocol.Error = e.SolmetoErrorDisplayMessage;
                        protocol.State = ProtocolState.ERRORED;
                        throw;
                    }
                    catch (Exception e)
                    {
                        protocol.Error = "Failed protocol validation: " + e.Message;
                        protocol.State = ProtocolState.ERRORED;
                        throw;
                    }
                }

                _activeProtocol = protocol;

                ProtocolChanged?.Invoke(this, new ProtocolEngineEventArgs(_activeProtocol, null, null));


                // RunProtocol returns as soon as this task is queued. Errors from here on are
                // reported through ProtocolErrored and the protocol's Error fields, not thrown to
                // the caller.
                Task.Run(() =>
                {
                    if (_activeProtocol == null)
                    {
                        return;
                    }

                    // New token sources mean a cancel, reset or abort from an earlier run cannot
                    // stop this one.
                    _activeProtocol.UpdateDurationOverrides();
                    _protocolRunning = true;
                    _cancelSource = new CancellationTokenSource();
                    _resetSource = new CancellationTokenSource();
                    _abortSource = new CancellationTokenSource();
                    _moduleBackgroundExecutionException = null; // an earlier run's background error must not fail this run's first operation
                    try
                    {
                        // Protocols that are cancelled, aborted, errored or completed are refused.
                        // Any other state, including RUNNING for an interrupted run, continues.
                        if (_activeProtocol.State == ProtocolState.CANCELLED)
                        {
                            throw new BranoTroException(SolmetoErrorCodes.BRANOTRO_ERROR,
                                "Protocol was canceled");
                        }

                        if (_activeProtocol.State == ProtocolState.ABORTED)
                        {
                            throw new BranoTroException(SolmetoErrorCodes.BRANOTRO_ERROR,
                                "Protocol was aborted");
                        }

                        if (_activeProtocol.State == ProtocolState.ERRORED)
                        {
                            throw new BranoTroException(SolmetoErrorCodes.BRANOTRO_ERROR,
                                "Protocol cannot be resumed");
                        }

                        if (_activeProtocol.State == ProtocolState.COMPLETED)
                        {
                            throw new BranoTroException(SolmetoErrorCodes.BRANOTRO_ERROR,
                                "Protocol has been completed");
                        }

                        // An existing start time is kept, so a resumed run still reports its
                        // original start.
                        if (_activeProtocol.StartedTime == null)
                        {
                            _activeProtocol.StartedTime = DateTimeOffset.Now;
                        }

                        _activeProtocol.State = ProtocolState.RUNNING;

                        ProtocolStarted?.Invoke(this, new ProtocolEngineEventArgs(_activeProtocol, null, null));

                        ProtocolStep step = GetActiveOrNextStep();

                        // When no step is running or marked next, execution starts from the first
                        // step.
                        if (step == null)
                        {
                            step = _activeProtocol.GetFirstProtocolStep();
                        }

                        // The loop ends when RunStep returns false (no follow-up step chosen, or a
                        // cancel was pending on entry) or when no further step is found.
                        while (step != null)
                        {
                            if (!RunStep(step))
                            {
                                break;
                            }

                            step = GetActiveOrNextStep();
                        }

                        // The result comes from the step states. Any CANCELLED step makes the
                        // protocol CANCELLED before ABORTED is considered; otherwise the protocol
                        // is COMPLETED, even if the loop stopped early. CancelledTime is used for
                        // both cancel and abort.
                        if (protocol.Steps.Any(x => x.State == ProtocolState.CANCELLED))
                        {
                            _activeProtocol.State = ProtocolState.CANCELLED;
                            _activeProtocol.CancelledTime = DateTimeOffset.Now;

                            ProtocolLogger.Info("Protocol canceled");

                            ProtocolCancelled?.Invoke(this, new ProtocolEngineEventArgs(_activeProtocol, null, null));
                        }
                        else if (protocol.Steps.Any(x => x.State == ProtocolState.ABORTED))
                        {
                            _activeProtocol.State = ProtocolState.ABORTED;
                            _activeProtocol.CancelledTime = DateTimeOffset.Now;

                            ProtocolLogger.Info("Protocol aborted");

                            ProtocolAborted?.Invoke(this, new ProtocolEngineEventArgs(_activeProtocol, null, null));
                        }
                        else
                        {
                            _activeProtocol.State = ProtocolState.COMPLETED;
                            _activeProtocol.CompletedTime = DateTimeOffset.Now;

                            ProtocolLogger.Info("Protocol completed");

                            ProtocolCompleted?.Invoke(this, new ProtocolEngineEventArgs(_activeProtocol, null, null));
                        }
                    }
                    catch (Exception e)
                    {
                        // Non-BranoTro exceptions are wrapped as UNKNOWN_ERROR so all Error fields
                        // can be filled the same way. Exceptions from handlers already come
                        // wrapped by RunOperation.
                        BranoTroException branoTroException = e as BranoTroException
                            ?? new BranoTroException(SolmetoErrorCodes.UNKNOWN_ERROR, e.Message, e);

                        _activeProtocol.Error = branoTroException.SolmetoErrorDisplayMessage;
                        _activeProtocol.ErrorDetail = branoTroException.SolmetoErrorMessage;
                        _activeProtocol.ErrorSeverity = branoTroException.SolmetoError.Severity;
                        _activeProtocol.ErrorResolution = branoTroException.SolmetoErrorResolution;

                        _activeProtocol.State = ProtocolState.ERRORED;

                        ProtocolLogger.Error(branoTroException.SolmetoError, branoTroException);

                        ProtocolErrored?.Invoke(this, new ProtocolEngineEventArgs(_activeProtocol, null, null)
                        {
                            BranoTroException = branoTroException
                        });
                    }
                    finally
                    {
                        // Cleared whether the run completed, was cancelled or errored.
                        _protocolRunning = false;
                    }
                });
            }
        }

        /// <summary>
        /// Lets modules raise ActiveStepDurationChanged on the calling thread, for example after
        /// changing a duration.
        /// </summary>
        public void UpdateActiveStepDuration()
        {
            ActiveStepDurationChanged?.Invoke(this, new ProtocolEngineEventArgs(_activeProtocol, null, null));
        }

        /// <summary>
        /// Lets a module raise ThermalRegulationEnded for the active protocol on the calling
        /// thread.
        /// </summary>
        public void AnnounceThermalRegulationEnded()
        {
            ThermalRegulationEnded?.Invoke(this, new ProtocolEngineEventArgs(_activeProtocol, null, null));
        }

        /// <summary>
        /// Passes the temperature and title through to UpdateDisplayInformation subscribers without
        /// keeping them.
        /// </summary>
        public void UpdateDisplayInfo(Temperature temperature, string title)
        {
            UpdateDisplayInformation?.Invoke(this, (temperature, title));
        }

        /// <summary>
        /// Returns true when the run loop should look for another step (after a cancel, an abort, a
        /// success target or a goto) and false to end the run. A step already COMPLETED is refused
        /// with a circular-reference error. Any failure marks the step ERRORED and is rethrown.
        /// </summary>
        private bool RunStep(ProtocolStep activeStep)
        {
            ProtocolLogger.Info("Run step " + activeStep?.Name);
            if (_cancelSource.IsCancellationRequested)
            {
                return false;
            }

            if (activeStep == null)
            {
                return false;
            }

            if (activeStep.State == ProtocolState.COMPLETED)
            {
                throw new BranoTroException(SolmetoErrorCodes.BRANOTRO_ERROR,
                    "Circular protocol reference: " + activeStep.StepID);
            }

            try
            {
                // A step already RUNNING, as after a resume, skips validation, duration override,
                // preconditions and ActiveStepChanged, and goes straight to its operations.
                if (activeStep.State != ProtocolState.RUNNING) 
                {
                    var validateResult = ValidateProtocolStep(_activeProtocol, activeStep, true);
                    if (validateResult.Length > 0)
                    {
                        throw new BranoTroException(SolmetoErrorCodes.PROTOCOLSTEP_VALIDATE_FAIL,
                            "Protocol step validation failed: " + validateResult);
                    }
                    if (!string.IsNullOrWhiteSpace(activeStep.DurationKey))
                    {
                        if (_activeProtocol.DurationOverrides.ContainsKey(activeStep.DurationKey))
                        {
                            activeStep.DurationSeconds = _activeProtocol.DurationOverrides[activeStep.DurationKey];
                        }
                    }

                    var conditions = CheckConditions(activeStep.PreConditions);

                    if (conditions.Any())
                    {
                        throw new BranoTroException(SolmetoErrorCodes.BRANOTRO_ERROR,
                            "Protocol condition not met: " + string.Join(",", conditions));
                    }

                    activeStep.State = ProtocolState.RUNNING;
                    // A CONTINUE step keeps its earlier start time so the remaining duration below
                    // is measured from the original start.
                    if (activeStep.ResumeType != ProtocolStepResumeType.CONTINUE || activeStep.StartedTime == null)
                    {
                        activeStep.StartedTime = DateTimeOffset.Now;
                    }

                    ActiveStepChanged?.Invoke(this, new ProtocolEngineEventArgs(_activeProtocol, activeStep, null));
                }


                // Cleared per step so a goto pressed in an earlier step cannot redirect this one.
                gotoStepEvent = false;
                

                // With no DurationSeconds the timer never fires. Example for a CONTINUE step: 600
                // s duration, started 450.9 s ago, gives 600 - 450 = 150 s, so
                // CancelAfter(150000). If 700 s have passed, Math.Max keeps the timer at 1 s
                // instead of a negative delay.
                _stepDurationSource = new CancellationTokenSource();
                if (activeStep.DurationSeconds != null && activeStep.DurationSeconds.HasValue)
                {
                    if (activeStep.ResumeType == ProtocolStepResumeType.CONTINUE)
                    {
                        if (activeStep.StartedTime.HasValue)
                        {
                            var timeDuration = DateTimeOffset.Now - activeStep.StartedTime.Value;
                            _stepDurationSource.CancelAfter(Math.Max(activeStep.DurationSeconds.Value - (int)timeDuration.TotalSeconds, 1) * 1000);
                        }
                        else
                        {
                            _stepDurationSource.CancelAfter(activeStep.DurationSeconds.Value * 1000);
                        }
                    }
                    else
                    {
                        _stepDurationSource.CancelAfter(activeStep.DurationSeconds.Value * 1000);                        
                    }
                }
                // Runs operations until none are left or a cancel or abort stops them. A reset
                // returns true, so the rewound operations run again inside this same loop.
                while (RunNextOperation(activeStep, _stepDurationSource.Token))
                {
                };

                // Cancel is checked before abort, so cancel wins when both are pending. The source
                // is replaced at once so the StepOnCancel step can run. The method returns true
                // even when no StepOnCancel step exists.
                if (_cancelSource.IsCancellationRequested)
                {
                    _cancelSource = new CancellationTokenSource();
                    activeStep.State = ProtocolState.CANCELLED;
                    activeStep.CancelledTime = DateTimeOffset.Now;

                    if (activeStep.StepOnCancel != null)
                    {
                        var onCancelProtocolStep = _activeProtocol.Steps.FirstOrDefault(x => x.StepID == activeStep.StepOnCancel);
                        if (onCancelProtocolStep != null)
                        {
                            onCancelProtocolStep.State = ProtocolState.NEXT;
                        }
                    }

                    return true;
                }
                else if (_abortSource.IsCancellationRequested)
                {
                    _abortSource = new CancellationTokenSource();
                    activeStep.State = ProtocolState.ABORTED;
                    activeStep.CancelledTime = DateTimeOffset.Now;

                    if (activeStep.StepOnCancel != null)
                    {
                        var onCancelProtocolStep = _activeProtocol.Steps.FirstOrDefault(x => x.StepID == activeStep.StepOnCancel);
                        if (onCancelProtocolStep != null)
                        {
                            onCancelProtocolStep.State = ProtocolState.NEXT;
                        }
                    }

                    return true;

                }

                // StepOnSuccess applies only when no goto was pressed; its target becomes NEXT and
                // the StepOnGoto target is marked COMPLETED. Example: success "S2" and goto "G"
                // without a goto press make S2 NEXT and G COMPLETED; with a goto press, G becomes
                // NEXT and S2 is untouched. If neither branch applies, the run ends.
                activeStep.State = ProtocolState.COMPLETED;
                activeStep.CompletedTime = DateTimeOffset.Now;

                if (activeStep.StepOnSuccess != null && !gotoStepEvent)
                {
                    var onSuccessProtocolStep = _activeProtocol.Steps.FirstOrDefault(x => x.StepID == activeStep.StepOnSuccess);
                    if (onSuccessProtocolStep != null)
                    {
                        onSuccessProtocolStep.State = ProtocolState.NEXT;
                    }

                    var gotoProtocolStep = _activeProtocol.Steps.FirstOrDefault(x => x.StepID == activeStep.StepOnGoto);
                    if (gotoProtocolStep != null)
                    {
                        gotoProtocolStep.CompletedTime = DateTimeOffset.Now;
                        gotoProtocolStep.State = ProtocolState.COMPLETED;
                    }

                    return true;
                }
                else if (activeStep.StepOnGoto != null && gotoStepEvent)
                {
                    var onGotoProtocolStep = _activeProtocol.Steps.FirstOrDefault(x => x.StepID == activeStep.StepOnGoto);
                    if (onGotoProtocolStep != null)
                    {
                        onGotoProtocolStep.State = ProtocolState.NEXT;
                    }

                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (BranoTroException e)
            {
                activeStep.Error = e.SolmetoErrorDisplayMessage;
                activeStep.State = ProtocolState.ERRORED;
                throw;
            }
            catch (Exception e)
            {
                activeStep.Error = e.Message;
                activeStep.State = ProtocolState.ERRORED;
                throw;
            }
        }

        /// <summary>
        /// Runs one pending operation of the step. It returns false when none is left or after a
        /// cancel or abort, and true after a normal completion or a reset. A new reset source is
        /// made first so only resets requested during this operation count.
        /// </summary>
        private bool RunNextOperation(ProtocolStep step, CancellationToken stepDurationToken)
        {
            _resetSource = new CancellationTokenSource();

            var operation = step.GetActiveProtocolOperation();
            if (operation != null)
            {
                throw new BranoTroException(SolmetoErrorCodes.BRANOTRO_ERROR,
                    "Error: Active operation already running");
            }

            operation = step.GetNextProtocolOperation();
            if (operation == null)
            {
                return false;
            }

            try
            {
                // Errors mark the operation ERRORED and propagate to RunStep, which marks the step
                // ERRORED as well.
                RunOperation(step, operation, stepDurationToken);
            }
            catch (BranoTroException e)
            {
                operation.State = ProtocolState.ERRORED;
                operation.Error = e.SolmetoErrorDisplayMessage;
                throw;
            }
            catch (Exception e)
            {
                operation.State = ProtocolState.ERRORED;
                operation.Error = e.Message;
                throw;
            }

            if (_cancelSource.Token.IsCancellationRequested)
            {
                operation.State = ProtocolState.CANCELLED;
                return false;
            }
            if (_abortSource.Token.IsCancellationRequested)
            {
                operation.State = ProtocolState.ABORTED;
                return false;
            }
            // On reset, each back operation runs in order, and any failure is recorded on the
            // original operation. The step is then rewound from BackOperationID if one is given,
            // otherwise from this operation's own OperationID.
            if (_resetSource.Token.IsCancellationRequested)
            {
                foreach (var backOperation in operation.BackOperations)
                {
                    try
                    {
                        RunOperation(step, backOperation, stepDurationToken);
                    }
                    catch (BranoTroException e)
                    {
                        operation.State = ProtocolState.ERRORED;
                        operation.Error = e.SolmetoErrorDisplayMessage;
                        throw;
                    }
                    catch (Exception e)
                    {
                        operation.State = ProtocolState.ERRORED;
                        operation.Error = e.Message;
                        throw;
                    }
                }

                var lastOperationGUID = operation.OperationID;
                if (!string.IsNullOrWhiteSpace(operation.BackOperationID))
                {
                    lastOperationGUID = operation.BackOperationID;
                }

                step.ResetProtocolOperationStates(lastOperationGUID);

                return true;
            }

            // Reached on normal completion, and also for no-op operations, which RunOperation
            // returns from without calling a handler.
            operation.CompletedTime = DateTimeOffset.Now;
            operation.State = ProtocolState.COMPLETED;
            return true;
        }

        /// <summary>
        /// Merges parameters protocol, then step, then operation, and calls the handler
        /// synchronously. The engine cannot interrupt a handler; it only checks the cancel, abort
        /// and timeout states after the handler returns. It then waits for a user Next when
        /// required and finally calls DISABLE_USER_ATTENTION.
        /// </summary>
        private void RunOperation(ProtocolStep step, ProtocolOperation operation, CancellationToken stepDurationToken)
        {           
            ProtocolLogger.Info("Run operation:  " + operation?.Name);
            var protopar = _activeProtocol.MergeParameters(null);
            var steppar = step.MergeParameters(protopar);
            var oppars = operation.MergeParameters(steppar);

            // Resetting here means a Next press from an earlier operation cannot skip this
            // operation's wait. A press made while the handler runs still counts.
            nextOperationEvent.Reset();

            operation.StartedTime = DateTimeOffset.Now;
            operation.State = ProtocolState.RUNNING;
            // A no-op operation is marked RUNNING with a start time and returns at once, with no
            // event, handler call or user-attention call.
            if (operation.IsNoOpForThisRun)
            {
                return;
            }
            ActiveOperationChanged?.Invoke(this, new ProtocolEngineEventArgs(_activeProtocol, step, operation));

            // ValidateOperation reports a missing handler for this type ahead of time when the
            // step is validated.
            var handler = _instrumentOperations[operation.InstrumentOperationID];
            try
            {

                // The attention handler is called with null arguments, so it has to work without
                // step or operation data.
                if (operation.NeedUserAttention)
                {
                    _instrumentOperations[ProtocolOperationType.ENABLE_USER_ATTENTION](null);
                }

                // A new source per operation carries only this operation's timeout and is disposed
                // when the operation ends.
                using (CancellationTokenSource tokenSource = new CancellationTokenSource())
                {
                    using (ProtocolEngineCancelTokens operationCancelTokens = new ProtocolEngineCancelTokens()
                    {
                        CancelCT = _cancelSource.Token,
                        ResetCT = _resetSource.Token,
                        TimeoutTokenCT = tokenSource.Token,
                        StepDurationCT = stepDurationToken,
                        AbortCT = _abortSource.Token
                    })
                    {
                        #region Check Operation Timeout
                        // A TimeoutOverrides entry for TimeoutKey replaces TimeoutSeconds. A value
                        // of 0 or less means no timeout; 30 gives CancelAfter(30000).
                        if (!string.IsNullOrWhiteSpace(operation.TimeoutKey))
                        {
                            if (_activeProtocol.TimeoutOverrides.ContainsKey(operation.TimeoutKey))
                            {
                                operation.TimeoutSeconds = _activeProtocol.TimeoutOverrides[operation.TimeoutKey];
                            }
                        }

                        if (operation.TimeoutSeconds != null && operation.TimeoutSeconds.HasValue)
                        {
                            if (operation.TimeoutSeconds.Value > 0)
                            {
                                tokenSource.CancelAfter(operation.TimeoutSeconds.Value * 1000);
                            }
                        }
                        #endregion

                        #region Operation Execution
                        var result = handler(new ProtocolEngineHandlerArgs()
                        {
                            Step = step,
                            Operation = operation,
                            Parameters = oppars,
                            ValidateOnly = false,
                            CancelTokens = operationCancelTokens
                        });

                        // A module error stored by AbortProtocolWithError during the handler call
                        // takes precedence over the handler's result.
                        if (_moduleBackgroundExecutionException != null)
                        {
                            _moduleBackgroundExecutionException.Rethrow();
                        }

                        ProtocolLogger.Info($"Operation Result {result} ({operation?.Name})");

                        // A false result, or an abort raised while the handler ran, cancels the
                        // abort source so RunNextOperation and RunStep treat the step as aborted.
                        // The second ActiveOperationChanged lets listeners show the ABORTED state.
                        if (!result || _abortSource.IsCancellationRequested)
                        {
                            _abortSource.Cancel();
                            operation.AdvanceType = ProtocolAdvance.NEXT;
                            operation.State = ProtocolState.ABORTED;
                            operation.Error = "Operation aborted";

                            //Signal protocol engine to terminate after UI receives state change
                            ActiveOperationChanged?.Invoke(this, new ProtocolEngineEventArgs(_activeProtocol, step, operation));
                        } 
                        #endregion
                    }

                    // A cancel returns early, skipping both the Next wait and the
                    // DISABLE_USER_ATTENTION call.
                    if (_cancelSource.IsCancellationRequested)
                    {
                        _logger.Debug("Operation was canceled");
                        return;
                    }

                    // The timeout is checked only after the handler returns. A handler that
                    // finishes after 31 s against a 30 s timeout still fails, even with a true
                    // result.
                    if (tokenSource.IsCancellationRequested)
                    {
                        _logger.Debug($"The operation {operation.Name} has timed out before completion");
                        throw new BranoTroException(
                            SolmetoErrorCodes.PROTOCOLSTEP_RUN_FAIL,
                            $"The operation {operation.Name} has timed out before completion");
                    }
                }
            }
            catch (BranoTroException)
            {
                throw;
            }
            catch (AggregateException e)
            {
                throw new BranoTroException(SolmetoErrorCodes.BRANOTRO_ERROR,
                    $"Handler exception", e.InnerException);
            }
            catch (Exception e)
            {
                throw new BranoTroException(SolmetoErrorCodes.BRANOTRO_ERROR,
                    $"Handler exception", e);
            }

            #region User Advance/Goto Step Command Events
            // Waits for the user when the operation advances by NEXT and has a Next command whose
            // Value is false. If the commands are disabled it enables them (Goto only when the
            // step has StepOnGoto), and it disables them afterwards. The wait polls every 100 ms
            // and ends on Next or Goto, a cancel or a reset.
            if (operation.AdvanceType == ProtocolAdvance.NEXT && operation.NextCommand != null && !operation.NextCommand.Value)
            {
                bool wasUnset = false;
                if (!operation.NextCommand.Enabled)
                {
                    operation.NextCommand.Enabled = true;
                    if (!string.IsNullOrWhiteSpace(step.StepOnGoto) && operation.GotoCommand != null)
                    {
                        operation.GotoCommand.Enabled = true;
                    }
                    ActiveOperationChanged?.Invoke(this, new ProtocolEngineEventArgs(_activeProtocol, step, operation));
                    wasUnset = true;
                }
                while (!nextOperationEvent.WaitOne(100))
                {
                    if (_cancelSource.Token.IsCancellationRequested
                        || _resetSource.Token.IsCancellationRequested)
                    {
                        break;
                    }
                }
                if (wasUnset)
                {
                    operation.NextCommand.Enabled = false;
                    if (!string.IsNullOrWhiteSpace(step.StepOnGoto) && operation.GotoCommand != null)
                    {
                        operation.GotoCommand.Enabled = false;
                    }
                }
            }
            #endregion

            // Called on every path that reaches here, whether or not attention was enabled. A
            // missing DISABLE_USER_ATTENTION handler throws KeyNotFoundException from the indexer,
            // which is wrapped as "Disable user attention error".
            try
            {
                _instrumentOperations[ProtocolOperationType.DISABLE_USER_ATTENTION](null);
            }
            catch (BranoTroException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new BranoTroException(SolmetoErrorCodes.BRANOTRO_ERROR,
                    $"Disable user attention error", e);
            }
        }
    }
}
