/*
 * Dispatches command messages to handler delegates that a subclass registers by integer command
 * ID, keeping action commands and query commands in separate tables. RunActions runs one action at
 * a time under a lock, logs its start and end, and passes any reply to OnReturnMessage. Failures
 * go through ExceptionHandler. When a callback is set, it turns them into a BAD_REQUEST reply sent
 * to that callback; when none is set, it throws. RunQuery calls query handlers directly, without
 * the lock, the logging or the callback. EnableWCFCallback and SetReturnFunc switch the callback
 * between ProcessResult, which forwards replies to the instrument control, and none.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;

using BranoTro.MessagingInterfaces;

using BranoTro.ExceptionHandler;



namespace BrineTo.DataModel
{
    /// <summary>
    /// Subclasses fill command_dictionary and query_dictionary in CreateDelegates. The constructor
    /// does not call it, so until it has run, every action takes the missing-handler path and every
    /// query throws.
    /// </summary>
    public abstract class BaseCommandProcessor
    {
        /// <summary>
        /// A handler returns the reply message, or null when it has nothing to send back.
        /// </summary>
        public delegate CommandMessage COMMAND_HANDLER(CommandMessage theCmd);
        public delegate void COMMAND_RETURN_HANDLER(CommandMessage theCmd);

        /// <summary>
        /// Shared device components, keys of <see cref="ComponentDictionary"/>.
        /// </summary>
        public enum ShareFxComponents
        {
            Focus,
        }

        /// <summary>
        /// When set, this receives every non-null action reply and every error reply. Whether it is
        /// null also decides whether ExceptionHandler returns a reply or throws.
        /// </summary>
        public COMMAND_RETURN_HANDLER OnReturnMessage;
        public readonly log4net.ILog LCLog = log4net.LogManager.GetLogger("CmdProc");

        /// <summary>
        /// Keys are CommandID values. RunActions searches only command_dictionary and RunQuery
        /// searches only query_dictionary, so an ID registered in one table is not found through
        /// the other.
        /// </summary>
        public Dictionary<int, COMMAND_HANDLER> command_dictionary;
        public Dictionary<int, COMMAND_HANDLER> query_dictionary;

 
        // Lock for thread safety
        private object _commandLocker = new object();
        public BranoTro.MessagingInterfaces.CommandType StartCommandType { get; set; }
        public BranoTro.MessagingInterfaces.CommandType EndCommandType { get; set; }

        private IInstrumentControl _insControl;
        private InstrumentData _insData;

        /// <summary>
        /// Stays in step with OnReturnMessage only when the callback is changed through
        /// SetReturnFunc or EnableWCFCallback. Assigning the public field directly leaves this flag
        /// as it was.
        /// </summary>
        private bool _enableWCFCallback;

        /// <summary>
        /// Appears in the log text so that entries from different processors can be told apart.
        /// </summary>
        private string _functionalControlName = "Unknown";


        public abstract void CreateDelegates();
        public BaseCommandProcessor(string name, IInstrumentControl theCtl, InstrumentData instrumentData)
        {
            _insData = instrumentData;
            _functionalControlName = name;
            _insControl = theCtl;
            command_dictionary = new Dictionary<int, COMMAND_HANDLER>();
            query_dictionary = new Dictionary<int, COMMAND_HANDLER>();
        }
        public IInstrumentControl InstrumentControl { get { return _insControl; } }
        protected InstrumentData InstrumentData { get { return _insData; } }

        /// <summary>
        /// The lock spans the handler call, the logging and the callback, so actions from different
        /// threads run one after another. The result is the handler's reply, null, or the error
        /// reply built by ExceptionHandler.
        /// </summary>
        public virtual CommandMessage RunActions(CommandMessage theCmd)
        {
            CommandMessage resultCmd = null;
            lock (_commandLocker)
            {
                try
                {
                   
                    // An unknown ID throws inside the try, so the general catch below sends it to
                    // ExceptionHandler like any failure raised by a handler.
                    if (command_dictionary.ContainsKey(theCmd.CommandID))
                    {
                        COMMAND_HANDLER theHandling = command_dictionary[theCmd.CommandID];
                        
                        if (theHandling != null)
                        {
                            RunActionsLog(theCmd.CommandID, theCmd.CommandName + " start (" + _functionalControlName + ")->" + theHandling.Method.Name);
                            resultCmd = theHandling(theCmd);
                            // A null reply skips the callback, and the end log then carries no
                            // status code.
                            if (resultCmd != null)
                            {
                                RunActionsLog(theCmd.CommandID, $"{theCmd.CommandName} end {resultCmd.CommandStatusCode} ({_functionalControlName})->{theHandling.Method.Name}");
                                if (OnReturnMessage != null)
                                {
                                    OnReturnMessage(resultCmd);
                                }
                            }
                            else
                                RunActionsLog(theCmd.CommandID, theCmd.CommandName + " end (" + _functionalControlName + ")->" + theHandling.Method.Name);
                           return resultCmd;
                        }
                    }
                    else
                    {
                        throw new Exception($"Cannot find handler for (comid: {(CommandType)theCmd.CommandID})");
                    }

                    // Reached only when the ID is registered with a null handler: null is returned
                    // with no log entry and no callback.
                    return resultCmd;
                }
                catch (BranoTroException ex)
                {
                    // This clause must stay ahead of the general one so that BranoTroException
                    // reaches the overload that uses its SolmetoErrorMessage.
                    resultCmd =  ExceptionHandler(theCmd, ex);
                    return resultCmd;
                }
                catch (Exception ex)
                {
                    resultCmd = ExceptionHandler(theCmd, ex);
                    return resultCmd;
                }
            }
        }
        /// <summary>
        /// On a missing or null handler, this logs a warning and throws InvalidOperationException
        /// to the caller. Only AggregateException is caught, logged and rethrown unchanged; every
        /// other exception, including that InvalidOperationException, leaves without this error
        /// log.
        /// </summary>
        public CommandMessage RunQuery(CommandMessage theCmd)
        {
            try
            {
                if (query_dictionary.ContainsKey(theCmd.CommandID))
                {
                    if (query_dictionary[theCmd.CommandID] != null)
                    {
                        return (query_dictionary[theCmd.CommandID])(theCmd);
                    }
                }

                this.LCLog.Warn($"{_functionalControlName}:RunQuery, cannot find handler for (comid= {theCmd.CommandID})");
                throw new InvalidOperationException($"{_functionalControlName}:RunQuery, cannot find handler for (comid= {theCmd.CommandID})");
            }
            catch (AggregateException ex)
            {
                LCLog.Error($"{_functionalControlName}:RunQuery, ID={theCmd.CommandID} error: {ex.Message}", ex);
                throw;
            }
        }

        /// <summary>
        /// With no callback, the exception goes to Rethrow instead of becoming a reply. With a
        /// callback, the error is logged and the reply is both sent and returned, so RunActions
        /// hands back the same message the callback saw.
        /// </summary>
        public virtual CommandMessage ExceptionHandler(CommandMessage theCmd, BranoTroException ex)
        {
            if(OnReturnMessage == null)
            {
                ex.Rethrow();
            }

            this.LCLog.Error(ex.SolmetoErrorMessage, ex);

            CommandMessage resultCmd = ProcessExceptionResult(theCmd, ex.SolmetoErrorMessage, ex.StackTrace);
            OnReturnMessage(resultCmd);
            return resultCmd;
        }

        public virtual CommandMessage ExceptionHandler(CommandMessage theCmd, Exception ex)
        {
            if (OnReturnMessage == null)
            {
               // With no callback, plain exceptions are wrapped as a command-execution failure so
               // callers only see BranoTroException.
               throw new BranoTroException(SolmetoErrorCodes.System_ExecutingCommandFailure, ex.Message, ex);
            }

            this.LCLog.Error(ex.Message, ex);

            CommandMessage resultCmd = ProcessExceptionResult(theCmd, ex.Message, ex.StackTrace);
            OnReturnMessage(resultCmd);
            return resultCmd;
        }

        /// <summary>
        /// The reply ID is the request ID plus one; for example, a request with ID 40 produces a
        /// reply typed as 41. The error text is stored under the String_2 key and the stack trace
        /// under String_3.
        /// </summary>
        public CommandMessage ProcessExceptionResult(CommandMessage theCmd, string error_msg, string stack_trace)
        {
            CommandMessage resultCmd = new CommandMessage((CommandType)(theCmd.CommandID + 1), StatusCode.BAD_REQUEST);
            resultCmd.CommandParams[ApiConstants.apiKeys[ParamsId.String_2]] = error_msg;
            resultCmd.CommandParams[ApiConstants.apiKeys[ParamsId.String_3]] = stack_trace;
            return resultCmd;
        }



        /// <summary>
        /// The three image commands are left out of the debug log but are still appended to
        /// LocalCmdText.
        /// </summary>
        public void RunActionsLog(int command_id, string msg)
        {
            if ((command_id != (int)CommandType.GET_RETICLE_IMAGE) && (command_id != (int)CommandType.GET_TRANSILLUMINATION_OPTICAL_RETICLE_IMAGE) &&
                (command_id != (int)CommandType.GET_GET_OPTICAL_PATH_VASOFILTER_AND_PATTERN_POSITION_ERROR_IMAGE))
            {
                LCLog.Debug(msg);
            }
            if (this.InstrumentData != null)
            {
                // Each message becomes one newline-terminated line appended to the running text.
                InstrumentData.LocalCmdText = InstrumentData.LocalCmdText + msg + "\n";
            }
                
        }
 

        /// <summary>
        /// Setting true routes replies through ProcessResult to the instrument control; setting
        /// false clears the callback, so errors are then thrown to callers instead.
        /// </summary>
        public bool EnableWCFCallback
        {
            get { return _enableWCFCallback; }
            set
            {
                _enableWCFCallback = value;
                if (_enableWCFCallback)
                {
                    SetReturnFunc(ProcessResult);
                }
                else
                {
                    SetReturnFunc(null);
                }
            }
        }


        public void ProcessResult(CommandMessage theResultCmd)
        {
            // With no instrument control set, the reply is dropped.
            this.InstrumentControl?.RunCallbackCommand(theResultCmd);
        }

        public void SetReturnFunc(COMMAND_RETURN_HANDLER theFunc)
        {
            // The flag is derived from the handler so that reading EnableWCFCallback matches the
            // callback actually in use.
            OnReturnMessage = theFunc;
            _enableWCFCallback = theFunc != null;

        }
    }
}
