/*
 * Turns incoming command messages into clamp motor actions and status replies. The constructor
 * allows only one instance through a static reference and picks a simulated or hardware device
 * from the clamp configuration. It then hands that device the clamp settings and registers the
 * handlers in the base class command dictionary. Both device fields point to the same object
 * through two interfaces: one for connection and clamped state, one for raw motor operations.
 * Handlers read optional string parameters, parse numbers with the invariant culture, call the
 * device and wrap its boolean result in a Success or Failure reply.
 */
using System;
using System.IO.Ports;
using System.Globalization;

using BrineTo.DataModel;

using BranoTro.ExceptionHandler;
using BranoTro.MessagingInterfaces;

namespace BranoTro.ClampMotor
{
    public class ClampMotorControl : BaseCommandProcessor
    {
        #region Properties
        /// <summary>
        /// After construction _clamp and _clampDevice hold the same instance. _clamp covers port,
        /// initialization and clamped state, and _clampDevice covers the motor operations and
        /// LastValue.
        /// </summary>
        private IClamp _clamp;
        private IClampDevice _clampDevice;

        /// <summary>
        /// Set by the first constructor call. No code in this class resets it, so any second
        /// construction in the process throws.
        /// </summary>
        private static ClampMotorControl _control;
        /// <summary>
        /// Rewritten by each open-port attempt; it is true only when the device reported itself
        /// initialized at the end of that attempt.
        /// </summary>
        public bool IsConnectionOK { get; set; }
        #endregion

        #region Public Static Accessors
        public IClamp Clamp
        {
            get { return _clamp; }
        }

        /// <summary>
        /// Returns null until the first instance has been constructed.
        /// </summary>
        public static ClampMotorControl MyControl
        {
            get { return _control; }
        }
        #endregion

        #region Constructor
        public ClampMotorControl(IInstrumentControl theCtl, InstrumentData instrumentData)
            : base("Clamp Motor Control", theCtl, instrumentData)
        {
            // only singleton is allowed
            if (_control != null)
            {
                // This check runs before a device is created, so a rejected second instance leaves
                // no device behind.
                throw new BranoTroException(SolmetoErrorCodes.MiscellanousError, "Clamp motor: only singleton is allowed");
            }
            else
            {
                _control = this;
            }

            // The simulated or hardware choice is made once here; the singleton check prevents
            // building a second instance with the other kind.
            if (base.InstrumentControl.SystemConfig.Clamp.IsSimulated)
            {
                SimulateClampMotor smclampdev = new SimulateClampMotor(this);
                _clamp = smclampdev;
                _clampDevice = smclampdev;
            }
            else
            {
                TmclMotor tmclmotor = new TmclMotor(this);
                _clamp = tmclmotor;
                _clampDevice = tmclmotor;
            }

            // This goes through _control, which is this instance by now, so the assignment above
            // must stay before this line. The simulator takes its COM port name from these
            // settings.
            _clamp.SetupModuleData(_control.InstrumentControl.SystemConfig.Clamp);

            // register
            CreateDelegates();
        }
        #endregion

        #region Command Mapping
        /// <summary>
        /// As written, ClampCloseCommPort runs the unclamp handler and ClampEnableCommPort runs the
        /// clamp handler. Each reply uses the Status type that matches the incoming command type.
        /// </summary>
        public override void CreateDelegates()
        {
            this.command_dictionary.Add((int)CommandType.TrinamicOpenCommPort, OnTrinmaicOpen);
            this.command_dictionary.Add((int)CommandType.ClampModuleCloseCommPort, OnClose);

            this.command_dictionary.Add((int)CommandType.TrinmaicExecuteCommand, OnTrinmaicExecuteCommand);

            this.command_dictionary.Add((int)CommandType.ClampCloseCommPort, OnOpenClamp);
            this.command_dictionary.Add((int)CommandType.ClampEnableCommPort, OnCloseClamp);

            this.command_dictionary.Add((int)CommandType.ClampIsClamped, OnIsClamped);
        }
        #endregion

        #region On Command Processing
        /// <summary>
        /// Opens with the port name the device already holds, from the configuration or an earlier
        /// assignment. The reply carries only the status.
        /// </summary>
        private CommandMessage OnTrinmaicOpen(CommandMessage cmd)
        {
            bool ret = TrinamicOpenCOMPort(_clamp.COMPort);
            return new CommandMessage(CommandType.TrinamicOpenCommPortStatus, ret ? StatusCode.Success : StatusCode.Failure);
        }
        /// <summary>
        /// Passes the device's own Close result through as the reply status.
        /// </summary>
        private CommandMessage OnClose(CommandMessage cmd)
        {
            bool ret = _clamp.Close();
            return new CommandMessage(CommandType.ClampModuleCloseCommPortStatus, ret ? StatusCode.Success : StatusCode.Failure);
        }

        /// <summary>
        /// Runs one raw motor operation selected by the command ID parameter. The ID is required
        /// and must parse as an integer. Type and motor are optional trimmed strings, and the value
        /// is optional, staying -1 when absent. An exception from parsing, from missing type info
        /// or from the device is logged and becomes a Failure reply. An ID that matches no case
        /// leaves ret false and also fails.
        /// </summary>
        private CommandMessage OnTrinmaicExecuteCommand(CommandMessage cmd)
        {
            bool ret = false;
            StatusCode stCode = StatusCode.Failure;
            int parsedValue;
            int commandId = 0;
            // -1 marks that nothing was read; the reply carries the value only when it is zero or
            // more.
            int returnIntVal = -1;
            int setVal = -1;

            string typeString = "";
            string motorString = "";

            try
            {
                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.ClampModuleCommandIdParameter]))
                {
                    // NumberStyles.Any allows surrounding spaces, a sign and group separators, so
                    // with the invariant culture " 1,000 " parses to 1000. Text that still fails
                    // to parse throws, and the catch below handles it.
                    if (int.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.ClampModuleCommandIdParameter]], NumberStyles.Any, CultureInfo.InvariantCulture, out parsedValue))
                    {
                        commandId = parsedValue;
                    }
                    else
                    {
                        throw new Exception("Wrong command ID");
                    }
                }
                else
                {
                    throw new Exception("Missing command ID");
                }

                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.ClampModuleTypeParameter]))
                {
                    // Trimming means a type of only spaces becomes empty and is treated as missing
                    // by the cases below.
                    typeString = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.ClampModuleTypeParameter]].Trim();
                }
                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.ClampModuleMotorParameter]))
                {
                    motorString = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.ClampModuleMotorParameter]].Trim();
                }

                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.ClampModuleValue]))
                {
                    if (int.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.ClampModuleValue]], NumberStyles.Any, CultureInfo.InvariantCulture, out parsedValue))
                    {
                        setVal = parsedValue;
                    }
                    else
                    {
                        throw new Exception("Wrong command value");
                    }
                }

                switch (commandId)
                {
                    case (int)ParamsId.ClampModuleRotateRightCommand:
                        ret = _clampDevice.RotateRight(setVal);
                        break;
                    case (int)ParamsId.ClampModuleRotateLeftCommand:
                        ret = _clampDevice.RotateLeft(setVal);
                        break;
                    case (int)ParamsId.ClampModuleStopMotorCommand:
                        ret = _clampDevice.StopMotor();
                        break;
                    case (int)ParamsId.ClampModuleMoveToPositionCommand:
                        if (typeString != "")
                        {
                            // Only the first character of type is used, as a small number: "3"
                            // becomes (char)3, and "12" becomes (char)1 because later characters
                            // are dropped. The motor string is converted the same way below.
                            ret = _clampDevice.MoveToPosition((char)(typeString[0] - '0'), setVal);
                        }
                        else
                        {
                            throw new Exception("MoveToPosition, missing type info.");
                        }
                        break;
                    case (int)ParamsId.ClampModuleSetAxisParameterCommand:
                        if (typeString != "")
                        {
                            ret = _clampDevice.SetAxisParameter((char)(typeString[0] - '0'), setVal);
                        }
                        else
                        {
                            throw new Exception("SetAxisParameter, missing type info.");
                        }
                        break;
                    case (int)ParamsId.ClampModuleGetAxisParameterCommand:
                        if (typeString != "")
                        {
                            ret = _clampDevice.GetAxisParameter((char)(typeString[0] - '0'));
                            if (ret) 
                            {
                                // LastValue is copied only after a successful read, so a failed
                                // read never returns a value left over from an earlier call.
                                returnIntVal = _clampDevice.LastValue;
                            }
                        }
                        else
                        {
                            throw new Exception("GetAxisParameter, missing type info.");
                        }
                        break;
                    case (int)ParamsId.ClampModuleStoreAxisParameterCommand:
                        if (typeString != "")
                        {
                            ret = _clampDevice.StoreAxisParameter((char)(typeString[0] - '0'));
                        }
                        else
                        {
                            throw new Exception("StoreAxisParameter, missing type info.");
                        }
                        break;
                    case (int)ParamsId.ClampModuleRestoreAxisParameterCommand:
                        if (typeString != "")
                        {
                            // Restoring does not return the value, so a get follows and the reply
                            // carries the restored value. A failed restore skips the get.
                            ret = _clampDevice.RestoreAxisParameter((char)(typeString[0] - '0'));
                            if (ret)
                            {
                                ret = _clampDevice.GetAxisParameter((char)(typeString[0] - '0'));
                            }
                            if (ret)
                            {
                                returnIntVal = _clampDevice.LastValue;
                            }
                        }
                        else
                        {
                            throw new Exception("RestoreAxisParameter, missing type info.");
                        }
                        break;
                    case (int)ParamsId.ClampModuleSetGlobalParameterCommand:
                        // Global parameter commands need both type and motor. If either is empty,
                        // the same missing type message is thrown.
                        if (typeString != "" && motorString != "")
                        {
                            ret = _clampDevice.SetGlobalParameter((char)(typeString[0] - '0'), (char)(motorString[0] - '0'), setVal);
                        }
                        else
                        {
                            throw new Exception("SetGlobalParameter, missing type info.");
                        }
                        break;
                    case (int)ParamsId.ClampModuleGetGlobalParameterCommand:
                        if (typeString != "" && motorString != "")
                        {
                            ret = _clampDevice.GetGlobalParameter((char)(typeString[0] - '0'), (char)(motorString[0] - '0'));
                            if (ret)
                            {
                                returnIntVal = _clampDevice.LastValue;
                            }
                        }
                        else
                        {
                            throw new Exception("GetGlobalParameter, missing type info.");
                        }
                        break;
                    case (int)ParamsId.ClampModuleStoreGlobalParameterCommand:
                        if (typeString != "" && motorString != "")
                        {
                            ret = _clampDevice.StoreGlobalParameter((char)(typeString[0] - '0'), (char)(motorString[0] - '0'));
                            if (ret)
                            {
                                // Unlike the axis store case, a successful global store also
                                // copies LastValue into the reply.
                                returnIntVal = _clampDevice.LastValue;
                            }
                        }
                        else
                        {
                            throw new Exception("StoreGlobalParameter, missing type info.");
                        }
                        break;
                    case (int)ParamsId.ClampModuleRestoreGlobalParameterCommand:
                        if (typeString != "" && motorString != "")
                        {
                            ret = _clampDevice.RestoreGlobalParameter((char)(typeString[0] - '0'), (char)(motorString[0] - '0'));
                            if (ret)
                            {
                                ret = _clampDevice.GetGlobalParameter((char)(typeString[0] - '0'), (char)(motorString[0] - '0'));
                            }
                            if (ret)
                            {
                                returnIntVal = _clampDevice.LastValue;
                            }
                        }
                        else
                        {
                            throw new Exception("RestoreGlobalParameter, missing type info.");
                        }
                        break;
                }

                // An unknown ID and a device call that returns false both leave the Failure status
                // set at the start.
                if (ret)
                {
                    stCode = StatusCode.Success;
                }
            }
            catch (Exception ex)
            {
                LCLog.Error("On Trinmaic ExecuteCommand error: " + ex.Message, ex);

                stCode = StatusCode.Failure;
            }

            CommandMessage outputCmd = new CommandMessage(CommandType.TrinmaicExecuteCommandStatus, stCode);
            // The reply echoes the command ID, and the untrimmed type string when one was sent, so
            // the caller can match the reply to its request.
            outputCmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ClampModuleCommandIdParameter], cmd.CommandParams[ApiConstants.apiKeys[ParamsId.ClampModuleCommandIdParameter]] ?? "");
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.ClampModuleTypeParameter]))
            {
                outputCmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ClampModuleTypeParameter], cmd.CommandParams[ApiConstants.apiKeys[ParamsId.ClampModuleTypeParameter]] ?? "");
            }
            if (returnIntVal >= 0)
            {
                // The read value is stored under the apiKeys entry for the command ID itself, so
                // each get or restore command has its own reply key.
                outputCmd.CommandParams.Add(ApiConstants.apiKeys[(ParamsId)commandId], returnIntVal.ToString(CultureInfo.InvariantCulture));
            }

            return outputCmd;
        }

        /// <summary>
        /// Unclamps at the configured unclamping speed unless a value parameter overrides it. This
        /// handler has no catch, so a value that fails to parse throws out of it instead of
        /// producing a Failure reply.
        /// </summary>
        private CommandMessage OnOpenClamp(CommandMessage cmd)
        {
            StatusCode stCode = StatusCode.Failure;
            int readVal = 0;
            int speed = _control.InstrumentControl.SystemConfig.Clamp.UnclampingSpeed;

            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.ClampModuleValue]))
            {
                if (int.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.ClampModuleValue]], NumberStyles.Any, CultureInfo.InvariantCulture, out readVal))
                {
                    speed = readVal;
                }
                else
                {
                    throw new BranoTroException(SolmetoErrorCodes.InvalidValueError, "Wrong open clamp velocity value");
                }
            }

            // The status is Success only when the device reports true for the move.
            if (_clampDevice.UnclampAtSpeed(speed))
            {
                stCode = StatusCode.Success;
            }

            return new CommandMessage(CommandType.ClampCloseCommPortStatus, stCode);
        }

        /// <summary>
        /// Mirrors the unclamp handler, using the configured clamping speed. An unparsable value
        /// also throws out of this handler.
        /// </summary>
        private CommandMessage OnCloseClamp(CommandMessage cmd)
        {
            StatusCode stCode = StatusCode.Failure;
            int readVal = 0;
            int speed = _control.InstrumentControl.SystemConfig.Clamp.ClampingSpeed;

            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.ClampModuleValue]))
            {
                if (int.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.ClampModuleValue]], NumberStyles.Any, CultureInfo.InvariantCulture, out readVal))
                {
                    speed = readVal;
                }
                else
                {
                    throw new BranoTroException(SolmetoErrorCodes.WrongHomingError, "Wrong close clamp velocity value"); // no better return code yet
                }
            }

            if (_clampDevice.ClampAtSpeed(speed))
            {
                stCode = StatusCode.Success;
            }


            return new CommandMessage(CommandType.ClampEnableCommPortStatus, stCode);
        }

        /// <summary>
        /// Success means the state could be read, not that the clamp is closed. The clamped flag
        /// travels separately as the query value and stays false when the read threw.
        /// </summary>
        private CommandMessage OnIsClamped(CommandMessage cmd)
        {
            bool ret = false;
            StatusCode stCode = StatusCode.Failure;

            try
            {
                ret = _clamp.IsClamped;

                stCode = StatusCode.Success;
            }
            catch (Exception ex)
            {
                LCLog.Error("OnIsClamped error: " + ex.Message, ex);

                stCode = StatusCode.Failure;
            }

            var retOutput = new CommandMessage(CommandType.ClampIsClampedStatus, stCode);
            retOutput.SetQueryValueBool(ret);

            return retOutput;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Sets the port name, then calls Initialize only when the device is not already
        /// initialized, so a repeated open on a live connection does not reinitialize it. After an
        /// Initialize that returns true, IsInitialized is checked again, and both must agree for
        /// success. IsConnectionOK ends up false on any failure.
        /// </summary>
        private bool TrinamicOpenCOMPort(string comPortName)
        {
            bool success = false;

            _clamp.COMPort = comPortName;

            IsConnectionOK = _clamp.IsInitialized;
            if (!IsConnectionOK)
            {
                IsConnectionOK = _clamp.Initialize();
            }

            if (IsConnectionOK)
            {
                IsConnectionOK = _clamp.IsInitialized;

                if (IsConnectionOK)
                {
                    success = true;
                }
            }

            return success;
        }
        #endregion
    }
}
