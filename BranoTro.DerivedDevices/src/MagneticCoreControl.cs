/*
 * Routes magnetic core commands to an IMagneticCore driver and turns each driver result into a
 * reply CommandMessage of the matching return type. The constructor builds and configures the
 * driver, then registers the handlers in the inherited command dictionary so they can be looked up
 * by CommandType. Temperature is read on demand or by a timer that passes each reading to
 * ProcessResult. Thermal protocols report back through two callbacks that forward messages to the
 * instrument control's RunCallbackCommand. The start and stop poll handlers share the
 * _pollingTimer field.
 */
using BranoTro.Common;
using BranoTro.Common.DataModel;
using BranoTro.ExceptionHandler;
using BranoTro.MessagingInterfaces;
using BrineTo.DataModel;
using System;
using System.Collections.Generic;
using System.Threading;

namespace BranoTro.DerivedDevices
{
  /// <summary>
  /// Magnetic Core Control Base Command Processor.
  /// </summary>
  public class MagneticCoreControl : BaseCommandProcessor
  {

    #region Constructors

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="theCtl">Reference to Control interface</param>
    /// <param name="instrumentData">Reference to instrument data</param>
    public MagneticCoreControl(IInstrumentControl theCtl, InstrumentData instrumentData) : base("Magnetic Core Control", theCtl, instrumentData)
    {
      // The driver must exist and be configured before any handler is registered, because every
      // handler calls through _magneticCoreLx.
      _magneticCoreLx = new MagneticCoreLx(this);

      // Module data comes from the MgCore section of the system configuration, so driver settings
      // are fixed at construction.
      _magneticCoreLx.SetModuleData(InstrumentControl.SystemConfig.MgCore);

      _insControl = theCtl;

      CreateDelegates();
    }

    #endregion

    #region Delegate

    public delegate void ERROR_RETURN_HANDLER(BranoTroException lcex);

    #endregion

    #region Variables

    private IInstrumentControl _insControl;
    private IMagneticCore _magneticCoreLx;
    /// <summary>
    /// A System.Threading.Timer that is null whenever polling is stopped; the start handler treats
    /// a non-null value as polling already running.
    /// </summary>
    private Timer _pollingTimer;

    #endregion

    #region Properties

    public IMagneticCore MagneticCoreLx
    {
      get { return _magneticCoreLx; }
    }

    #endregion

    #region Events

    public ERROR_RETURN_HANDLER OnReturnError;
    #endregion Events

    #region Public Methods

    /// <summary>
    /// Each handler returns a reply whose CommandType is the Return counterpart of the request it
    /// serves.
    /// </summary>
    public override void CreateDelegates()
    {
      command_dictionary.Add(CommandType.MagneticCoreInitialize, OnInitialize);
      command_dictionary.Add(CommandType.ClampMagneticCore, OnClamp);
      command_dictionary.Add(CommandType.UnclampMagneticCore, OnUnclamp);
      command_dictionary.Add(CommandType.ReadMagneticCoreTempStatus, OnCoreTempStatus);
      command_dictionary.Add(CommandType.StartMagneticCoreTempPoll, OnCoreTemperatureStartPoll);
      command_dictionary.Add(CommandType.StopMagneticCoreTempPoll, OnCoreTemperatureStopPoll);

      command_dictionary.Add(CommandType.StartMagneticCoreTempControl, OnCoreRunThermalProtocol);
      command_dictionary.Add(CommandType.StopMagneticCoreTempControl, OnCoreStopThermalProtocol);
      command_dictionary.Add(CommandType.ResetMagneticCoreTempControl, OnCoreResetThermalControl);
    }

    #endregion Public Methods

    #region Command Process

    /// <summary>
    /// The request is ignored; the status is OK only when the driver's Initialize returns true,
    /// otherwise Failed.
    /// </summary>
    private CommandMessage OnInitialize(CommandMessage cmd)
    {
      StatusCode result = StatusCode.Failed;

      if (_magneticCoreLx.Initialize())
        result = StatusCode.OK;

      return new CommandMessage(CommandType.MagneticCoreInitializeReturn, result);
    }

    private CommandMessage OnClamp(CommandMessage cmd)
    {
      StatusCode status = StatusCode.Failed;

      // The reply status mirrors the driver's boolean result; the request message carries no
      // options.
      if (_magneticCoreLx.Clamp(true))
        status = StatusCode.OK;

      return new CommandMessage(CommandType.ClampMagneticCoreReturn, status);
    }

    private CommandMessage OnUnclamp(CommandMessage cmd)
    {
      StatusCode status = StatusCode.Failed;

      // Same pattern as OnClamp: Failed unless the driver reports success.
      if (_magneticCoreLx.Unclamp(true))
        status = StatusCode.OK;

      return new CommandMessage(CommandType.UnclampMagneticCoreReturn, status);
    }

    private CommandMessage OnCoreTempStatus(CommandMessage cmd)
    {
      return ReadCoreTempStatus();
    }

    /// <summary>
    /// Shared by the on-demand read handler and the polling timer, so both produce the same reply
    /// shape: a status from the driver's boolean and the TCMData as JSON under the MagneticCoreTemp
    /// key.
    /// </summary>
    private CommandMessage ReadCoreTempStatus()
    {
      bool success = false;
      TCMData tcmData = null;

      success = _magneticCoreLx.ReadTempStatus(out tcmData);

      // The timestamp is set here, after the read, and it is set whether or not the read reported
      // success.
      tcmData.Timestamp = DateTimeOffset.Now;

      CommandMessage coreMsg = new CommandMessage(CommandType.MagneticCoreTempReturn,
          success ? StatusCode.OK : StatusCode.Failed);
      coreMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.MagneticCoreTemp], tcmData.ToJson());

      return coreMsg;
    }

    private CommandMessage OnCoreTemperatureStartPoll(CommandMessage cmd)
    {
      StatusCode result = StatusCode.OK;

      // A repeated start returns OK and keeps the existing timer, so a new interval in the second
      // request has no effect until polling is stopped and started again.
      if (_pollingTimer != null)
      {
        return new CommandMessage(CommandType.StartMagneticCoreTempPollReturn, result);
      }

      // The interval is in milliseconds and defaults to 1000. int.Parse throws on a non-numeric
      // value, and this handler has no try block to catch it.
      int pollinInterval = 1000;
      if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.MagCorePollInterval]))
      {
        pollinInterval = int.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.MagCorePollInterval]]);
      }

      // A due time of 0 makes the first read happen at once. With an interval of 500, reads follow
      // at about 0, 500 and 1000 ms on thread pool threads, and a slow read can overlap the next
      // one.
      _pollingTimer = new Timer((o) => { TemperaturePollThreadProc(); }, null, 0, pollinInterval);
      LCLog.Debug("Initialize Temperature Poll Thread End");

      return new CommandMessage(CommandType.StartMagneticCoreTempPollReturn, result);
    }

    private CommandMessage OnCoreTemperatureStopPoll(CommandMessage cmd)
    {
      StatusCode result = StatusCode.Failed;

      try
      {
        // Dispose stops further timer callbacks. Clearing the field lets a later start create a
        // fresh timer. Stopping when no poll is running still returns OK.
        if (_pollingTimer != null)
          _pollingTimer.Dispose();

        _pollingTimer = null;

        result = StatusCode.OK;
      }
      catch (Exception ex)
      {
        LCLog.Error("Error stoping Temperature polling timer, " + ex.Message);
      }

      return new CommandMessage(CommandType.StopMagneticCoreTempPollReturn, result);
    }

    private CommandMessage OnCoreRunThermalProtocol(CommandMessage cmd)
    {
      StatusCode result = StatusCode.Failed;
      try
      {
        // Defaults to Ambient and Conditioning when the keys are absent; a value that does not parse
        // as an enum name or number lands in the catch and returns Failed.
        Temperature experimentTemperature = Temperature.Ambient;
        if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.MCTemperature]))
        {
          experimentTemperature =
              (Temperature)Enum.Parse(typeof(Temperature), cmd.CommandParams[ApiConstants.apiKeys[ParamsId.MCTemperature]]);
        }

        TemperatureProtocolType protocolType = TemperatureProtocolType.Conditioning;
        if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.MCProtocolType]))
        {
          protocolType =
              (TemperatureProtocolType)Enum.Parse(typeof(TemperatureProtocolType), cmd.CommandParams[ApiConstants.apiKeys[ParamsId.MCProtocolType]]);
        }

        TemperatureControlProtocol mcProtocol = null;
        if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.MagCoreProtocol]))
        {
          mcProtocol = Serialization.FromJson<TemperatureControlProtocol>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.MagCoreProtocol]]);
        }

        bool isThermalStepReturn = false;
        if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.MagCoreIsThermalStepReturn]))
        {
          // bool.Parse accepts only true or false, ignoring case; any other text throws and the
          // reply becomes Failed.
          isThermalStepReturn = bool.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.MagCoreIsThermalStepReturn]]);
        }

        bool validateCustomProtocol = false;
        if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.ValidateCustomProtocol]))
        {
          validateCustomProtocol = bool.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.ValidateCustomProtocol]]);
        }

        bool success;
        // Protocol type decides first: PostRun, Control and Conditioning ignore any supplied
        // custom protocol and the step-return flag, which only matter for the remaining types.
        if (protocolType == TemperatureProtocolType.PostRun)
        {
          success = _magneticCoreLx.RunPostRunProtocol(experimentTemperature, true, false, validateCustomProtocol, ThermalProtocolReturned);
        }
        else if (protocolType == TemperatureProtocolType.Control)
        {
          success = _magneticCoreLx.RunThermalProtocol(experimentTemperature, ThermalProtocolReturned);
        }
        else if (protocolType == TemperatureProtocolType.Conditioning)
        {
          success = _magneticCoreLx.RunConditioningProtocol(experimentTemperature, ThermalProtocolReturned);
        }
        else if (isThermalStepReturn)
        {
          success = _magneticCoreLx.RunCustomProtocol(mcProtocol, ThermalStepReturned, ThermalProtocolReturned);
        }
        else
        {
          // mcProtocol is still null here when the request carried no MagCoreProtocol key.
          success = _magneticCoreLx.RunCustomProtocol(mcProtocol, null, ThermalProtocolReturned);
        }

        // The reply reflects only the driver's immediate boolean; protocol results arrive
        // separately through ThermalProtocolReturned.
        result = success ? StatusCode.OK : StatusCode.Failed;
      }
      catch (Exception ex)
      {
        LCLog.Error("Error execute RunThermalProtocol command, " + ex.Message);
      }

      return new CommandMessage(CommandType.StartMagneticCoreTempControlReturn, result);
    }

    private CommandMessage OnCoreStopThermalProtocol(CommandMessage cmd)
    {
      StatusCode result = StatusCode.Failed;

      ExecutedTemperatureControlProtocol executedProtocol = null;

      CommandMessage response;
      try
      {
        // On an exception, executedProtocol stays null, so a Failed reply never carries protocol
        // data.
        executedProtocol = _magneticCoreLx.StopCurrThermalProtocol();
        result = StatusCode.OK;
      }
      catch (Exception ex)
      {
        LCLog.Error("Error execute StopThermalProtocol command, " + ex.Message);
      }

      response = new CommandMessage(CommandType.StopMagneticCoreTempControlReturn, result);

      // A successful stop may still return no executed protocol, in which case the reply holds
      // only the status.
      if (executedProtocol != null)
        response.CommandParams.Add(ApiConstants.apiKeys[ParamsId.MagCoreExecutedProtocol], executedProtocol.ToJson());

      return response;
    }

    private CommandMessage OnCoreResetThermalControl(CommandMessage cmd)
    {
      StatusCode result = StatusCode.Failed;

      try
      {
        // The status is OK whenever the reset call does not throw; the driver returns nothing to
        // check.
        _magneticCoreLx.ResetThermalControls();
        result = StatusCode.OK;
      }
      catch (Exception ex)
      {
        LCLog.Error("Error execute Reset Thermal Control command, " + ex.Message);
      }

      return new CommandMessage(CommandType.ResetMagneticCoreTempControlReturn, result);
    }
    #endregion

    #region Thread Proc

    /// <summary>
    /// Runs on a timer thread and hands ProcessResult the same message that a
    /// ReadMagneticCoreTempStatus request would receive as its reply.
    /// </summary>
    private void TemperaturePollThreadProc()
    {
      LCLog.Debug("TemperaturePollThreadProc Start...");

      ProcessResult(ReadCoreTempStatus());

      LCLog.Debug("TemperaturePollThreadProc End.");
    }

    #endregion

    #region Callbacks from Temperature Driver

    /// <summary>
    /// The status is always OK, even when completed is false; the outcome travels in the Completed
    /// parameter as True or False from bool.ToString.
    /// </summary>
    private void ThermalProtocolReturned(bool completed, ExecutedTemperatureControlProtocol executedProtocol)
    {
      CommandMessage cmd = new CommandMessage(CommandType.MCThermalProtocolReturned, StatusCode.OK);
      cmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.Completed], completed.ToString());
      // The executed protocol is attached only when the driver supplies one.
      if (executedProtocol != null)
        cmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.MagCoreExecutedProtocol], executedProtocol.ToJson());

      _insControl.RunCallbackCommand(cmd);
    }

    /// <summary>
    /// Both the single step and the step list are serialized unconditionally, so the driver must
    /// pass non-null values for both.
    /// </summary>
    private void ThermalStepReturned(bool completed, ExecutedThermalStep executedStep, List<ExecutedThermalStep> executedSteps)
    {
      CommandMessage cmd = new CommandMessage(CommandType.MCThermalStepReturned, StatusCode.OK);
      cmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.Completed], completed.ToString());
      cmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.MCThermalStep], executedStep.ToJson());
      cmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.MCThermalSteps], executedSteps.ToJson());

      // Sent through the instrument control rather than returned, because this runs on the
      // driver's schedule outside any request.
      _insControl.RunCallbackCommand(cmd);
    }

    #endregion
  }
}
