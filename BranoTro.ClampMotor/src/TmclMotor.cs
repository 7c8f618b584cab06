using System;
using System.Collections.Generic;
using log4net;
using BrineTo.DataModel;
using BranoTro.CommEngine;
using BranoTro.MessagingInterfaces;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using BranoTro.ExceptionHandler;

namespace BranoTro.ClampMotor
{
  /// <summary>
  /// Drives the clamp motor with 9-byte command frames over a serial port. Every exchange goes
  /// through SendCommand, which refreshes LastValue from each valid reply.
  /// </summary>
  public class TmclMotor : IClamp, IDeviceInfo, IClampDevice
  {
    readonly ILog LCLog = LogManager.GetLogger("HdwDev");
    readonly ILog LCDataLog = LogManager.GetLogger("Data");

    private ISerialCommand _command;

    private ClampMotorControl _clampControl;

    private IInstrumentControl _insControl;

    private bool _isInitialized;

    private bool _isConnected;

    private ClampModuleData _clampData;

    /// <summary>
    /// Serializes the send-and-reply exchange so that frames from different threads never
    /// interleave on the shared port.
    /// </summary>
    private object _objLock = new object();

    /// <summary>
    /// Holds the value field of the most recent valid reply. ReadUserData, GetSensorReading and
    /// LastValue read it after a command, so no other command may run between the two.
    /// </summary>
    private int _lastValue = -1;

    /// <summary>
    /// Default reply timeout for every single command, in milliseconds.
    /// </summary>
    private const int command_response_tmout_ms = 2000; ///<-2000ms

    /// <summary>
    /// A reply status equal to this counts as success. Any other status makes the calling method
    /// return false.
    /// </summary>
    private const char StatusSuccessful = (char)100;

    private const char MotorAxis = (char)0;

    private const char ParamActualPosition = (char)1;

    private const char ParamSpeed = (char)2;

    private const char ParamClampedState = (char)10;

    private const char ParamUnclampedState = (char)11;

    private const char ParamEventMode = (char)138;

    private const char UserDataBank = (char)2;

    private const char SensorSupplyPort = (char)1;

    private const char SensorSupplyBank = (char)2;

    private const char SensorInputPort = (char)0;

    private const char SensorInputBank = (char)1;

    private bool _isSensorPowerEnabled;

    /// <summary>
    /// Returned by GetSensorReading when the read throws, so callers still get the last reading
    /// that succeeded.
    /// </summary>
    private float _lastGoodValue;

    /// <summary>
    /// Constructor of the TMCL motor API 
    /// </summary>
    /// <param name="control"></param>
    public TmclMotor(BaseCommandProcessor control)
    {
      _clampControl = (ClampMotorControl)control;

      _insControl = control.InstrumentControl;

      _isConnected = false;

      _isInitialized = false;
    }
    /// <summary>
    /// Deconstructor of the class to me sure that the command process is closed
    /// </summary>
    ~TmclMotor()
    {
      if (_isConnected)
      {
        _command.Close();

        _command.Dispose();

        _isConnected = false;
      }
    }

    public string COMPort
    {
      get
      {
        return _clampData.COMPort;
      }
      set
      {
        _clampData.COMPort = value;
      }
    }

    public bool IsInitialized
    {
      get
      {
        return _isInitialized;
      }
    }

    /// <summary>
    /// Returns false when the state cannot be determined, that is, when both flags are set or
    /// neither is.
    /// </summary>
    public bool IsClamped
    {
      get
      {
        bool isUnclamped = false, isClamped = false;

        if (CheckClampState(ref isUnclamped, ref isClamped))
        {
          return isClamped;
        }

        return false;
      }
    }

    /// <summary>
    /// Unlike IsClamped, this returns true when the state cannot be determined.
    /// </summary>
    public bool IsUnclamped
    {
      get
      {
        bool isUnclamped = false, isClamped = false;

        if (CheckClampState(ref isUnclamped, ref isClamped))
        {
          return isUnclamped;
        }

        return true;
      }
    }

    /// <summary>
    /// Reads both state flags once and reports busy when the state cannot be determined, that is,
    /// when both flags are set or neither is.
    /// </summary>
    public bool IsBusy
    {
      get
      {
        bool isUnclamped = false, isClamped = false;

        return !CheckClampState(ref isUnclamped, ref isClamped);
      }
    }



    /// <summary>
    /// Update the data member of the class for the instance of the TMCL motor Class
    /// </summary>
    /// <param name="moduleData"></param>
    public void SetupModuleData(ClampModuleData moduleData)
    {
      _clampData = moduleData;
    }


    /// <summary>
    /// To Initialize the clamp motor for TMCL motor
    /// </summary>
    /// <returns>True-the connection established; False- not connected </returns>
    public bool Initialize()
    {
      if (IsInitialized)
      {
        return true;
      }

      // Update the COM port before Initialize.
      // During machine emulation the following operation "GetAxisParameter"
      // may fail immediately with exception, so retry on the other ports.
      try
      {
        // Whether port scanning is enabled decides how errors on the configured port are handled. If
        // it is disabled, the error is rethrown at once. If enabled, the error is kept and the
        // other ports are tried.
        bool comPortScanEnabled = _insControl.ScanComPort();

        Exception scanException = null;
        try
        {
          LCLog.Debug("Initialize Default " + COMPort + " ...");
          _command = new SerialCommand(COMPort);
          _isConnected = ((SerialCommand)_command).IsOpen;

          if (_isConnected)
          {
            // A successful reply to a harmless parameter read is the proof that the motor is on
            // this port.
            _isInitialized = GetAxisParameter(ParamClampedState);
          }
        }
        catch (Exception err)
        {
          if (!comPortScanEnabled)
          {
            throw;
          }
          else
          {
            scanException = err;
          }

        }
        finally
        {
          // A port that opened but did not answer is closed again. The 200 ms pause gives it time
          // to release before the next port is opened.
          if (!_isInitialized && _isConnected)
          {
            // reset.
            _command.Close();
            Thread.Sleep(200);
          }
        }

        if (!_isInitialized && comPortScanEnabled)
        {
          // try other available ports.
          var availablePorts = _insControl.SerialPortsUsage.Where(x => x.Value == "");

          foreach (var p in availablePorts)
          {
            if (p.Key == COMPort)
            {
              // already tried.
              continue;
            }

            try
            {
              LCLog.Debug("Try other comport " + p.Key + " ...");
              _command = new SerialCommand(p.Key);
              _isConnected = ((SerialCommand)_command).IsOpen;

              if (_isConnected)
              {
                _isInitialized = GetAxisParameter(ParamClampedState);
              }
            }
            catch
            {
              // ignore error.
            }
            finally
            {
              if (!_isInitialized && _isConnected)
              {
                // reset.
                _command.Close();
                Thread.Sleep(200);
              }
            }

            if (_isInitialized)
            {
              // The port that answered becomes the configured port and is saved, so the next start
              // tries it first.
              COMPort = p.Key;

              // save system config
              _insControl.SaveSystemConfig(false, "", false);

              break;
            }
          }
        }

        if (_isInitialized)
        {
          // mark this port is used by Clamp.
          _insControl.SerialPortsUsage[COMPort] = ApiConstants.apiKeys[ParamsId.ClampPort];
        }
        else
        {
          // Scanning is enabled but no port answered. The error from the configured port is
          // reported instead of a generic failure.
          if (scanException != null)
          {
            // could not find all available com ports.
            throw scanException;
          }
        }
      }
      catch (Exception err)
      {
        _isConnected = false;
        _isInitialized = false;

        // Every failure, including one rethrown from above, ends up as HardwareNa with both flags
        // cleared.
        throw new BranoTroException(SolmetoErrorCodes.HardwareNa, "Initialize " + COMPort + " failed", err);
      }

      if (!IsInitialized)
      {
        throw new BranoTroException(SolmetoErrorCodes.HardwareNa, "Initialize " + COMPort + " failed", null);
      }


      LCLog.Debug("Clamp Motor Initialized with " + COMPort + ".");
      return IsInitialized;
    }

    /// <summary>
    /// To close the clamp motor COM port
    /// </summary>
    /// <returns>True- Successful; False- Fail </returns>
    public bool Close()
    {
      if (_isConnected)
      {
        _command.Close();

        _command.Dispose();

        _isConnected = false;

        _isInitialized = false;
      }

      return true;
    }

    public List<DeviceInfo> GetDeviceInfo()
    {
      List<DeviceInfo> devInfoList = new List<DeviceInfo>();

      DeviceInfo devInfo = new DeviceInfo("Clamp", "TMCL Motor");

      devInfoList.Add(devInfo);

      return devInfoList;
    }


    /// <summary>
    /// To run clamp motor unclamp process when Instrument is in Home status
    /// </summary>
    /// <returns></returns>
    public bool Home()
    {
      return Unclamp(true);
    }

    /// <summary>
    /// To run the clamp process of the clamp motor
    /// </summary>
    /// <returns></returns>
    public bool Clamp(bool wait_until_idle = true)
    {
      return ClampAtSpeed(_clampData.ClampingSpeed, wait_until_idle);
    }

    /// <summary>
    /// To run the unclamp process of the clamp motor
    /// </summary>
    /// <returns></returns>
    public bool Unclamp(bool wait_until_idle = true)
    {
      return UnclampAtSpeed(_clampData.UnclampingSpeed, wait_until_idle);
    }


    /// <summary>
    /// Read the current UserData register value
    /// </summary>
    /// <param name="index"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    public bool ReadUserData(int index, out int value)
    {
      RestoreGlobalParameter((char)index, UserDataBank);

      value = _lastValue;

      GetGlobalParameter((char)index, UserDataBank);

      value = _lastValue;

      return true;
    }

    /// <summary>
    /// The sensor supply output is switched on once. The flag only stays set when that command
    /// succeeded, so a failed attempt is repeated on the next call.
    /// </summary>
    public bool GetSensorReading(out float value)
    {
      bool ret = true;
      try
      {
        if (!_isSensorPowerEnabled)
        {
          ret = SetInputOutput(SensorSupplyPort, SensorSupplyBank, 1);
          _isSensorPowerEnabled = ret;
        }
        // The input value arrives through _lastValue, so it must be copied before any other
        // command is sent.
        ret &= GetInputOutput(SensorInputPort, SensorInputBank);
        value = _lastValue;
        _lastGoodValue = _lastValue;
      }
      catch (Exception err)
      {
        // On an exception, ret keeps the result of the supply step, and the cached value is
        // returned.
        LCLog.Error("Error reading sensor data: " + err.Message + ". Use last good value");
        value = _lastGoodValue;
      }

      return ret;
    }

    public int LastValue
    {
      get { return _lastValue; }
    }

    /// <summary>
    /// The move is started by setting the event mode and then writing the speed. A positive speed
    /// clamps, and UnclampAtSpeed sends the negated value. Every failure is rethrown as
    /// ClampingCmdFailed.
    /// </summary>
    public bool ClampAtSpeed(int speed, bool wait_until_idle = true)
    {
      bool ret = false;

      try
      {
        LCLog.Debug(string.Format("Clamp with velocity:{0} ...", speed));

        // Set Event state
        MotorResponse response = null;
        ret = SetAxisParameterCmd(ParamEventMode, 2, ref response);

        if (ret)
        {
          // Do the move
          ret = SetAxisParameterCmd(ParamSpeed, speed, ref response);
        }

        if (ret)
        {
          ret = response.Status == StatusSuccessful;
        }

        if (!ret)
        {
          throw new BranoTroException(SolmetoErrorCodes.ClampingCmdFailed, "Clamping command failed.", null);
        }

        if (wait_until_idle)
        {
          var startTime = DateTimeOffset.Now;

          // The timeout grows when moving slower than the configured clamping speed, and never
          // drops below the configured timeout. For example, a 10000 ms timeout at configured
          // speed 500 and requested speed 250 gives 10000*500/250 = 20000 ms. At speed 1000 it
          // stays at 10000 ms. A speed of 0 divides by zero, which ends up as ClampingCmdFailed.
          var scaledClampingTimeout = Math.Max(_clampData.ClampingTimeoutInMs,
            _clampData.ClampingTimeoutInMs * _clampData.ClampingSpeed / speed);

          var isSuccessful = WaitForEventFinished(ParamClampedState, scaledClampingTimeout);

          var durationTime = DateTimeOffset.Now - startTime;

          // A finished event alone is not enough. The clamped flag must also read back as set.
          if (!isSuccessful || (!IsClamped))
          {
            throw new BranoTroException(SolmetoErrorCodes.ClampingCmdFailed, "Can't complete clamping", null);
          }

          LCLog.Debug(string.Format("Clamp completed with velocity and duration: {0} / {1}.", speed, durationTime.TotalSeconds));

          LCDataLog.Debug(string.Format("Clamp speed and duration:\t{0}\t{1}", speed, durationTime.TotalSeconds));
        }
        else
        {
          LCLog.Debug(string.Format("Clamp with velocity:{0}.  Return immediately (no wait).", speed));
        }
      }
      catch (Exception err)
      {
        throw new BranoTroException(SolmetoErrorCodes.ClampingCmdFailed, err.Message, err);
      }

      return (ret);
    }

    public bool UnclampAtSpeed(int speed, bool wait_until_idle = true)
    {
      // Clear Event state and Clamping

      if (!_clampControl.InstrumentControl.IsMoveSafe(SafeMoveType.UnClamp, null, null))
      {
        throw new BranoTroException(SolmetoErrorCodes.UnClampingCmdFailed, "Not safe to unclamp.", null);
      }

      bool ret = false;
      try
      {
        // Set Event state
        MotorResponse response = null;
        ret = SetAxisParameterCmd(ParamEventMode, 2, ref response);

        if (ret)
        {
          // Do the move
          ret = SetAxisParameterCmd(ParamSpeed, -speed, ref response);
        }

        if (ret)
        {
          ret = response.Status == StatusSuccessful;
        }

        if (!ret)
        {
          throw new BranoTroException(SolmetoErrorCodes.UnClampingCmdFailed, "Unclamping command failed.", null);
        }

        if (wait_until_idle)
        {
          var startTime = DateTimeOffset.Now;

          // Scaled the same way as clamping, but against the configured unclamping speed.
          var scaledClampingTimeout = Math.Max(_clampData.ClampingTimeoutInMs,
            _clampData.ClampingTimeoutInMs * _clampData.UnclampingSpeed / speed);

          var isSuccessful = WaitForEventFinished(ParamUnclampedState, scaledClampingTimeout);

          var durationTime = DateTimeOffset.Now - startTime;

          if ((!isSuccessful) || (!IsUnclamped))
          {
            throw new BranoTroException(SolmetoErrorCodes.UnClampingCmdFailed, "Can't complete unclamping", null);
          }

          LCLog.Debug(string.Format("Unclamp completed with velocity and duration: {0} / {1}.", speed, durationTime.TotalSeconds));

          LCDataLog.Debug(string.Format("Unclamp speed and duration:\t{0}\t{1}", speed, durationTime.TotalSeconds));

        }
        else
        {
          LCLog.Debug(string.Format("Unclamp with velocity:{0}.  Return immediately (no wait).", speed));
        }
      }
      catch (Exception err)
      {
        throw new BranoTroException(SolmetoErrorCodes.UnClampingCmdFailed, err.Message, err);
      }

      return (ret);
    }

    /// <summary>
    /// To check the value of the Motor position value
    /// </summary>
    /// <returns>Current Motor position value</returns>
    public int? GetCurrentPosition()
    {
      MotorResponse response = null;

      int? res = null;

      if (GetAxisParameterCmd(ParamActualPosition, ref response))
      {
        res = response.Value;
      }

      return res;
    }

    /// <summary>
    /// To control the TMCL motor to rotate R direction
    /// </summary>
    /// <param name="velocity">the velocity that changes the clamping position</param>
    /// <returns>True- the response is Successful; False- not</returns>
    public bool RotateRight(int velocity)
    {
      MotorResponse response = null;

      var ret = SendCommand(new TmclCommand((char)TMCLCommands.TMCL_ROR)
      {
        Motor = MotorAxis,
        Value = velocity
      }, ref response, command_response_tmout_ms);

      if (ret)
      {
        ret = response.Status == StatusSuccessful;
      }

      return ret;
    }

    /// <summary>
    /// To control the TMCL motor to rotate L direction
    /// </summary>
    /// <param name="velocity">the velocity that changes the clamping position</param>
    /// <returns>True- the response is Successful; False- not</returns>
    public bool RotateLeft(int velocity)
    {
      MotorResponse response = null;
      var ret = SendCommand(new TmclCommand((char)TMCLCommands.TMCL_ROL)
      {
        Motor = MotorAxis,
        Value = velocity
      }, ref response, command_response_tmout_ms);

      if (ret)
      {
        ret = response.Status == StatusSuccessful;
      }

      return ret;
    }

    /// <summary>
    /// To stop the TMCL motor
    /// </summary>
    /// <returns>True- the response is Successful; False- not</returns>
    public bool StopMotor()
    {
      MotorResponse response = null;
      var ret = SendCommand(new TmclCommand((char)TMCLCommands.TMCL_ROL)
      {
        Motor = MotorAxis,
      }, ref response, command_response_tmout_ms);

      if (ret)
      {
        ret = response.Status == StatusSuccessful;
      }

      return ret;
    }

    /// <summary>
    /// To change the TMCL motor position value
    /// </summary>
    /// <param name="moveType">move type(absolute/relative/coordinate)</param>
    /// <param name="value">the value that changes the clamping position</param>
    /// <returns></returns>
    public bool MoveToPosition(char moveType, int value)
    {
      MotorResponse response = null;
      var cmd = new TmclCommand((char)TMCLCommands.TMCL_MVP)
      {
        Type = moveType,
        Value = value
      };
      var ret = SendCommand(cmd, ref response, command_response_tmout_ms);

      if (ret)
      {
        ret = response.Status == StatusSuccessful;
      }

      return ret;
    }

    /// <summary>
    /// To update the TMCL Instrumen global parameter in RAM
    /// </summary>
    /// <param name="parameterNumber">parameter type</param>
    /// <param name="motor">motor number</param>
    /// <param name="value">value</param>
    /// <returns></returns>
    public bool SetGlobalParameter(char parameterNumber, char motor, int value)
    {
      MotorResponse response = null;
      var cmd = new TmclCommand((char)TMCLCommands.TMCL_SGP)
      {
        Type = parameterNumber,
        Motor = motor,
        Value = value
      };
      var ret = SendCommand(cmd, ref response, command_response_tmout_ms);

      if (ret)
      {
        ret = response.Status == StatusSuccessful;
      }

      return ret;
    }

    /// <summary>
    /// To check the TMCL Instrumen global parameter in local acessible memory
    /// </summary>
    /// <param name="parameterNumber">parameter type</param>
    /// <param name="motor">motor number</param>
    /// <returns></returns>
    public bool GetGlobalParameter(char parameterNumber, char motor)
    {
      MotorResponse response = null;
      var cmd = new TmclCommand((char)TMCLCommands.TMCL_GGP)
      {
        Type = parameterNumber,
        Motor = motor
      };
      var ret = SendCommand(cmd, ref response, command_response_tmout_ms);

      if (ret)
      {
        ret = response.Status == StatusSuccessful;
      }

      return ret;
    }

    /// <summary>
    /// To write the value to EEPROM
    /// </summary>
    /// <param name="parameterNumber">parameter type</param>
    /// <param name="motor">motor number</param>
    /// <returns></returns>
    public bool StoreGlobalParameter(char parameterNumber, char motor)
    {
      MotorResponse response = null;
      var cmd = new TmclCommand((char)TMCLCommands.TMCL_STGP)
      {
        Type = parameterNumber,
        Motor = motor
      };
      var ret = SendCommand(cmd, ref response, command_response_tmout_ms);

      if (ret)
      {
        ret = response.Status == StatusSuccessful;
      }

      return ret;
    }

    /// <summary>
    /// To restore the TMCL instrument RAM value to EEPROM
    /// </summary>
    /// <param name="parameterNumber">parameter type</param>
    /// <param name="motor">motor number</param>
    /// <returns></returns>
    public bool RestoreGlobalParameter(char parameterNumber, char motor)
    {
      MotorResponse response = null;
      var cmd = new TmclCommand((char)TMCLCommands.TMCL_RSGP)
      {
        Type = parameterNumber,
        Motor = motor
      };
      var ret = SendCommand(cmd, ref response, command_response_tmout_ms);

      if (ret)
      {
        ret = response.Status == StatusSuccessful;
      }

      return ret;
    }

    /// <summary>
    /// To make reference search for unclamping process
    /// </summary>
    /// <param name="searchType">reference search type</param>
    /// <returns></returns>
    public bool ReferenceSearch(char searchType)
    {
      MotorResponse response = null;
      var cmd = new TmclCommand((char)TMCLCommands.TMCL_RFS)
      {
        Type = searchType
      };
      var ret = SendCommand(cmd, ref response, command_response_tmout_ms);

      if (ret)
      {
        ret = response.Status == StatusSuccessful;
      }

      return ret;
    }

    public bool SetInputOutput(char portnumber, char bank, int value)
    {
      MotorResponse response = null;

      var cmd = new TmclCommand((char)TMCLCommands.TMCL_SIO)
      {
        Type = portnumber,
        Motor = bank,
        Value = value
      };

      var ret = SendCommand(cmd, ref response, command_response_tmout_ms);

      if (ret)
      {
        ret = response.Status == StatusSuccessful;
      }

      return ret;
    }

    public bool GetInputOutput(char portnumber, char bank)
    {
      MotorResponse response = null;

      var cmd = new TmclCommand((char)TMCLCommands.TMCL_GIO)
      {
        Type = portnumber,
        Motor = bank
      };

      var ret = SendCommand(cmd, ref response, command_response_tmout_ms);

      if (ret)
      {
        ret = response.Status == StatusSuccessful;
      }

      return ret;
    }

    public bool SetCoordinate(char coord, int value)
    {
      MotorResponse response = null;

      var cmd = new TmclCommand((char)TMCLCommands.TMCL_SCO)
      {
        Type = coord,
        Value = value
      };

      var ret = SendCommand(cmd, ref response, command_response_tmout_ms);

      if (ret)
      {
        ret = response.Status == StatusSuccessful;
      }

      return ret;
    }

    public bool GetCoordinate(char coord)
    {
      MotorResponse response = null;

      var cmd = new TmclCommand((char)TMCLCommands.TMCL_GCO)
      {
        Type = coord
      };

      var ret = SendCommand(cmd, ref response, command_response_tmout_ms);

      if (ret)
      {
        ret = response.Status == StatusSuccessful;
      }

      return ret;
    }

    public bool CaptureCoordinate(char coord)
    {
      MotorResponse response = null;

      var cmd = new TmclCommand((char)TMCLCommands.TMCL_CCO)
      {
        Type = coord
      };

      var ret = SendCommand(cmd, ref response, command_response_tmout_ms);

      if (ret)
      {
        ret = response.Status == StatusSuccessful;
      }

      return ret;
    }

    public bool StoreAxisParameter(char parameterNumber)
    {
      MotorResponse response = null;

      var cmd = new TmclCommand((char)TMCLCommands.TMCL_STAP)
      {
        Type = parameterNumber
      };

      var ret = SendCommand(cmd, ref response, command_response_tmout_ms);

      if (ret)
      {
        ret = response.Status == StatusSuccessful;
      }

      return ret;
    }

    public bool RestoreAxisParameter(char parameterNumber)
    {
      MotorResponse response = null;

      var cmd = new TmclCommand((char)TMCLCommands.TMCL_RSAP)
      {
        Type = parameterNumber
      };

      var ret = SendCommand(cmd, ref response, command_response_tmout_ms);

      if (ret)
      {
        ret = response.Status == StatusSuccessful;
      }

      return ret;
    }

    /// <summary>
    /// Update the value of the TMCL instrument parameter
    /// </summary>
    /// <param name="parameterNumber">the target parameter number</param>
    /// <param name="value">the parameter value</param>
    /// <returns>True- the response is Successful; False- not</returns>
    public bool SetAxisParameter(char parameterNumber, int value)
    {
      MotorResponse response = null;

      return SetAxisParameterCmd(parameterNumber, value, ref response);
    }

    /// <summary>
    /// Check the value of TMCL Instrument Axis Parameter
    /// </summary>
    /// <param name="parameterNumber">the target parameter number</param>
    /// <returns>True- the response is Successful; False- not</returns>
    public bool GetAxisParameter(char parameterNumber)
    {
      MotorResponse response = null;

      return GetAxisParameterCmd(parameterNumber, ref response);
    }

    //SAP (Set Axis Parameter) command
    private bool SetAxisParameterCmd(char parameterNumber, int value, ref MotorResponse res)
    {
      var cmd = new TmclCommand((char)TMCLCommands.TMCL_SAP)
      {
        Type = parameterNumber,
        Value = value
      };

      var ret = SendCommand(cmd, ref res, command_response_tmout_ms);

      if (ret)
      {
        ret = res.Status == StatusSuccessful;
      }

      return ret;
    }

    //GAP (Get Axis Parameter) command
    private bool GetAxisParameterCmd(char parameterNumber, ref MotorResponse res)
    {
      var cmd = new TmclCommand((char)TMCLCommands.TMCL_GAP)
      {
        Type = parameterNumber
      };

      var ret = SendCommand(cmd, ref res, command_response_tmout_ms);

      if (ret)
      {
        ret = res.Status == StatusSuccessful;
      }

      return ret;
    }



    /// <summary>
    /// Packs the command object's fields into the raw frame sender.
    /// </summary>
    private bool SendCommand(TmclCommand tCmd, ref MotorResponse res, int timeout = command_response_tmout_ms)
    {
      return SendCommand(tCmd.Address, tCmd.Command, tCmd.Type, tCmd.Motor, tCmd.Value, ref res, timeout);
    }

    /// <summary>
    /// To send command to TMCL motor
    /// </summary>
    /// <param name="Address">Address</param>
    /// <param name="Command">Command</param>
    /// <param name="Type">Type</param>
    /// <param name="Motor">motor unit no.</param>
    /// <param name="Value">value</param>
    private bool SendCommand(char Address, char Command, char Type, char Motor, int Value, ref MotorResponse res, int timeout = command_response_tmout_ms)
    {
      if (!_isConnected)
      {
        throw new BranoTroException(SolmetoErrorCodes.HardwareNa, "Clamp COM port not opened yet.", null);
      }

      bool ret = false;
      lock (_objLock)
      {
        int Val;
        byte[] cmd = new byte[9];
        byte checksum = 0;
        byte[] response;

        try
        {
          // write address
          cmd[0] = (byte)Address;

          // write command
          cmd[1] = (byte)Command;

          //write type
          cmd[2] = (byte)Type;

          //write motor number
          cmd[3] = (byte)Motor;

          //write value
          Val = Value;
          // The arithmetic shift keeps the sign bits, and the byte cast keeps only the top byte.
          // Negative speeds therefore travel as two's complement.
          cmd[4] = (byte)(Val >> 24);
          cmd[5] = (byte)((Val >> 16) & 0xFF);
          cmd[6] = (byte)((Val >> 8) & 0xFF);
          cmd[7] = (byte)((Val & 0xFF));

          //checksum calculation
          checksum = GetChecksum(cmd);

          // packet bytes concatenated and written into byte array
          cmd[8] = checksum;

          // wait time default for set 2 sec//默认设置值
          _command.RunCommandByte(cmd, timeout, out response);

          ret = IsValidResponse(response, ref res);

          if (!ret)
          {
            LCLog.Warn(string.Format("SendCommand address={0} command={1} type={2} value={3} has invalid response.",
              Address, Command, Type, Value));
          }
        }
        catch (Exception err)
        {
          throw new BranoTroException(
            SolmetoErrorCodes.HardwareCommError,
            string.Format("SendCommand address={0} command={1} type={2} value={3} Error: {4}",
            Address, Command, Type, Value, err.Message), err);
        }
      }


      return (ret);
    }

    /// <summary>
    /// To check the response data from TMCL serial port
    /// </summary>
    /// <param name="response">the date reply from TMCL serial port</param>
    /// <returns></returns>
    private bool IsValidResponse(byte[] response, ref MotorResponse res)
    {

      bool ret = false;

      try
      {
        if (response == null)
        {
          throw new BranoTroException(SolmetoErrorCodes.HardwareCommError, "Response data is null", null);
        }

        if (response.Length < 9)
        {
          throw new BranoTroException(SolmetoErrorCodes.HardwareCommError, "Response data length less than 9", null);
        }

        if (GetChecksum(response) != response[8])
        {
          throw new BranoTroException(SolmetoErrorCodes.HardwareCommError, "Checksum wrong.", null);
        }

        char address = Convert.ToChar(response[0]);

        char status = Convert.ToChar(response[2]);

        // Rebuilds the signed 32-bit value from the big-endian bytes 4 to 7. For example, FF FF FA
        // 24 gives -1500.
        int value = (response[4] << 24 | response[5] << 16 | response[6] << 8 | response[7]);

        res = new MotorResponse(address, status, value);

        ret = true;

        _lastValue = value;
      }
      catch (BranoTroException)
      {
        throw;
      }
      catch (Exception err)
      {
        throw new BranoTroException(SolmetoErrorCodes.HardwareCommError, "IsValidResponse, error: " + err.Message, err);
      }

      return (ret);
    }

    /// <summary>
    /// To check the response message data from TMCL serial port
    /// </summary>
    /// <param name="response"></param>
    /// <returns></returns>
    private byte GetChecksum(byte[] response)
    {
      byte sum = 0;
      int length = response.Length;
      for (int i = 0; i < length - 1; i++)
      {
        sum += response[i];
      }
      return sum;
    }

    /// <summary>
    /// Poll TMCL Instrumen Axis Parameter until move is complete
    /// </summary>
    /// <param name="parameter">the command parameter</param>
    /// <param name="waitTimeout">the response time</param>
    /// <returns></returns>
    private bool WaitForEventFinished(int parameter, int waitTimeout = 30000)
    {
      bool ret = false;

      long startTime = 0;

      int value = 0;

      try
      {
        MotorResponse response = null;

        // Have time out 30s for homing/clamping/unclamping to finish:
        var waitStopwatch = Stopwatch.StartNew();

        startTime = waitStopwatch.ElapsedMilliseconds;

        if (GetAxisParameterCmd((char)parameter, ref response))
        {
          value = response.Value;
        }

        // The elapsed time is checked after each poll, so one more read happens after the timeout
        // passes before the loop exits.
        while (value == 0)
        {
          waitStopwatch.Stop();

          long currentTime = waitStopwatch.ElapsedMilliseconds;

          waitStopwatch.Start();

          GetAxisParameterCmd((char)parameter, ref response);

          // A failed poll can leave an earlier reply in response, so the loop may keep reading a
          // stale value until the time runs out.
          value = response.Value;

          if ((currentTime - startTime) > waitTimeout)
          {
            break;
          }

          Thread.Sleep(100);
        }

        if (value == 1)
        {
          ret = true;
        }
        else
        {
          LCLog.Error(string.Format("Event {0} can not finish withing {1} seconds", parameter, waitTimeout / 1000));
        }
        waitStopwatch.Stop();
      }
      catch (Exception err)
      {
        LCLog.Error("WaitForEventFinished error: " + err.Message);

        throw new BranoTroException(
          SolmetoErrorCodes.HardwareCommError, "WaitForEventFinished error: " + err.Message, null);
      }
      finally
      {
        // reset the event state.
        MotorResponse response = null;
        // Writing speed 0 clears the event state even on error or timeout, so the next clamp or
        // unclamp can be triggered.
        SetAxisParameterCmd(ParamSpeed, 0, ref response);
      }

      LCLog.Debug(string.Format("WaitForEventFinished {0} return: {1}", parameter, ret));

      return (ret);
    }



    /// <summary>
    /// Check the clamped and unclamped state parameters 
    /// to veridate the clamp motor is not  opened and closed
    /// </summary>
    /// <param name="isUnclamped">the wafer is opened=true, the wafer is on the stage =false</param>
    /// <param name="isClamped">the wafer is opened=false, the wafer is on the stage =true</param>
    /// <returns></returns>
    private bool CheckClampState(ref bool isUnclamped, ref bool isClamped)
    {
      MotorResponse response = null;

      isClamped = false;
      isUnclamped = false;

      // check clamped state
      if (GetAxisParameterCmd(ParamClampedState, ref response))
      {
        // Only a value of exactly 1 counts as reached. A failed read leaves the flag false.
        if (response.Value == 1)
        {
          isClamped = true;

          // clear action state to make clamp/unclamp can be re-triggered.
          SetAxisParameterCmd(ParamSpeed, 0, ref response);
        }
      }

      // check unclamped state
      response = null;
      if (GetAxisParameterCmd(ParamUnclampedState, ref response))
      {
        if (response.Value == 1)
        {
          isUnclamped = true;

          // clear action state to make clamp/unclamp can be re-triggered.
          SetAxisParameterCmd(ParamSpeed, 0, ref response);
        }
      }

      if (isClamped == isUnclamped)
      {
        LCLog.Warn("Clamp state error: is not opened or closed.");
      }

      return isClamped != isUnclamped;
    }




    /// <summary>
    /// Immutable view of one reply: the reply address, the status byte, and the signed 32-bit
    /// value.
    /// </summary>
    public class MotorResponse
    {

      public MotorResponse(char address, char status, int value)
      {
        Address = address;
        Status = status;
        Value = value;
      }

      public int Value { get; }
      public char Address { get; }
      public char Status { get; }
    }


  }



  public interface IClamp : IDeviceInfo
  {
    /// <summary>
    /// Obtain or set the port name for clamp module driver.
    /// </summary>
    string COMPort { get; set; }

    /// <summary>
    /// Check if this driver has been initialized or not.
    /// </summary>
    bool IsInitialized { get; }

    /// <summary>
    /// Check if the clamp is open or not.
    /// </summary>
    bool IsUnclamped { get; }

    /// <summary>
    /// Check if the clamp is closed or not.
    /// </summary>
    bool IsClamped { get; }

    /// <summary>
    /// Check if there is an unclamp/clamp in procedure or not.
    /// </summary>
    bool IsBusy { get; }

    /// <summary>
    /// Setup the module information such as com port, etc.
    /// </summary>
    /// <param name="moduleData"></param>
    void SetupModuleData(ClampModuleData moduleData);

    /// <summary>
    /// Initialize and make connection.
    /// </summary>
    /// <returns></returns>
    bool Initialize();

    /// <summary>
    /// To close the connection.
    /// </summary>
    /// <returns></returns>
    bool Close();

    /// <summary>
    /// Home the Clamp driver and move it to safe position.
    /// </summary>
    /// <returns></returns>
    bool Home();

    /// <summary>
    /// Close the clamp.
    /// </summary>
    /// <returns></returns>
    bool Clamp(bool wait_until_idle = true);

    /// <summary>
    /// Unclamp the clamp to ensure the sample can be loaded.
    /// </summary>
    /// <returns></returns>
    bool Unclamp(bool wait_until_idle = true);

    /// <summary>
    /// Returns the register's stored value through value.
    /// </summary>
    bool ReadUserData(int index, out int value);

    bool GetSensorReading(out float value);
  }

  public interface IClampDevice
  {
    /// <summary>
    /// Value field of the most recent valid device reply.
    /// </summary>
    int LastValue { get; }

    /// <summary>
    /// A positive speed is expected. With waiting on, a speed of 0 fails.
    /// </summary>
    bool ClampAtSpeed(int speed, bool wait_until_idle = true);

    bool UnclampAtSpeed(int speed, bool wait_until_idle = true);

    int? GetCurrentPosition();

    bool RotateRight(int velocity);

    bool RotateLeft(int velocity);

    bool StopMotor();

    bool MoveToPosition(char moveType, int value);

    bool SetAxisParameter(char parameterNumber, int value);

    bool GetAxisParameter(char parameterNumber);

    bool StoreAxisParameter(char parameterNumber);

    bool RestoreAxisParameter(char parameterNumber);

    bool SetGlobalParameter(char parameterNumber, char motor, int value);

    bool GetGlobalParameter(char parameterNumber, char motor);

    bool StoreGlobalParameter(char parameterNumber, char motor);

    bool RestoreGlobalParameter(char parameterNumber, char motor);

    bool ReferenceSearch(char searchType);

    bool SetInputOutput(char portnumber, char bank, int value);

    bool GetInputOutput(char portnumber, char bank);

    bool SetCoordinate(char coord, int value);

    bool GetCoordinate(char coord);

    bool CaptureCoordinate(char coord);
  }

  //TMCL command list
  public enum TMCLCommands
  {
    TMCL_ROR = 1,                           //Rotate right command
    TMCL_ROL = 2,                           //Rotate left command
    TMCL_MST = 3,                           //Motor stop command
    TMCL_MVP = 4,                           //Move to position command
    TMCL_SAP = 5,                           //Set axis parameter command
    TMCL_GAP = 6,                           //Get axis parameter command
    TMCL_STAP = 7,                          //Store axis parameter command
    TMCL_RSAP = 8,                          //Restore axis parameter command
    TMCL_SGP = 9,                           //Set global parameter command
    TMCL_GGP = 10,                          //Get global parameter command
    TMCL_STGP = 11,                         //Store global parameter command
    TMCL_RSGP = 12,                         //Restore global parameter command
    TMCL_RFS = 13,                          //Reference search command
    TMCL_SIO = 14,                          //Set input/output command
    TMCL_GIO = 15,                          //Get input/output command
    TMCL_SCO = 30,                          //Set coordiante command
    TMCL_GCO = 31,                          //Get coordiante command
    TMCL_CCO = 32,                          //Capture coordinate command
  };
}
