/*
 * Turns incoming pump command messages into calls on an IPump driver and builds a reply message
 * for each. The constructor chooses a simulated or hardware driver from the system config, passes
 * it the pump module data, then registers one handler per command type in the inherited
 * command_dictionary. Each handler reads its parameters from the message, calls the driver and
 * replies OK only when the driver calls it depends on succeed. Opening the port stores the COM
 * port and runs Initialize when the driver is not yet initialized. The other handlers do not check
 * the connection state themselves. The read and init handlers address pumps 1 and 2 by fixed ids.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using BranoTro.Common;
using BranoTro.MessagingInterfaces;
using BrineTo.DataModel;

namespace BranoTro.TecanPump
{
    /// <summary>
    /// In the read, set and aspirate handlers, an exception raised inside the try block is logged
    /// and produces an ERROR reply. The open, init, close and terminate handlers have no try block.
    /// </summary>
    public class PumpControl : BaseCommandProcessor
    {
        /// <summary>
        /// Assigned once in the constructor and shared by every handler, so all commands go to the
        /// same driver instance.
        /// </summary>
        private IPump _pump;
        /// <summary>
        /// Written by TecanPumpOpenCOMPort, which stores in it the result of either IsInitialized
        /// or Initialize.
        /// </summary>
        public bool IsConnectionOK { get; set; }
        public IPump Pump => _pump;
        public PumpControl(IInstrumentControl theCtl, InstrumentData instrumentData) : base("Pump Control", theCtl, instrumentData)
        {
            // The IsSimulated flag alone picks the implementation. Both receive this processor as
            // their constructor argument.
            if (InstrumentControl.SystemConfig.Pump.IsSimulated)
            {
                _pump = new SimulatedPump(this);
            }
            else
            {
                _pump = new XMPPump(this);
            }

            // Runs before CreateDelegates, so no handler is registered until the driver holds its
            // module data.
            _pump.SetupModuleData(InstrumentControl.SystemConfig.Pump);

            CreateDelegates();
        }

        /// <summary>
        /// Maps seven command types to handlers. Terminating all moves can also be requested
        /// through OnTecanSetPumpData with the PUMP_TERMINATE_MOVE_ALL parameter.
        /// </summary>
        public override void CreateDelegates()
        {
            command_dictionary.Add((int)CommandType.START_TECAN_PUMP_OP, OnTecanOpen);
            command_dictionary.Add((int)CommandType.START_TECAN_PUMP_INIT_PUMPS, OnTecanInitPump);
            command_dictionary.Add((int)CommandType.START_TECAN_PUMP_CLOSE_COM, OnTecanCloseCOM);
            command_dictionary.Add((int)CommandType.START_TECAN_PUMP_READ_DATA, OnTecanReadPumpData);
            command_dictionary.Add((int)CommandType.START_TECAN_PUMP_SET_DATA, OnTecanSetPumpData);
            command_dictionary.Add((int)CommandType.START_TECAN_PUMP_TERMINATE_ALL_MOVE, OnTerminateAllMove);
            command_dictionary.Add((int)CommandType.START_TECAN_PUMP_ASPIRATE_OUTLET, OnTecanAspirateOutlet);
        }
        /// <summary>
        /// Ignores the message parameters and reuses the COM port already stored on the driver.
        /// </summary>
        private CommandMessage OnTecanOpen(CommandMessage cmd)
        {
            bool success = TecanPumpOpenCOMPort(_pump.COMPort);

            return new CommandMessage(
                        (int)CommandType.START_TECAN_PUMP_OP_COMPLETED, success ? StatusCode.OK : StatusCode.ERROR
                        );
        }
        /// <summary>
        /// A PUMP_ID key that is absent counts as valid. A PUMP_ID that is present but not an
        /// integer skips every driver call and yields ERROR. Otherwise both pumps 1 and 2 get the
        /// configured mode and backlash before homing.
        /// </summary>
        private CommandMessage OnTecanInitPump(CommandMessage cmd)
        {
            bool success = false;
            StatusCode code = StatusCode.ERROR;
            int idPump;
            bool isValid = true;

            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PUMP_ID]))
            {
                isValid = int.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PUMP_ID]],
                    out idPump);
            }

            if (isValid)
            {
                // The bool results of these four calls are not checked. Only Home's result decides
                // the status code.
                _pump.SetPumpMode(1, InstrumentControl.SystemConfig.Pump.OperationMode);
                _pump.SetPumpMode(2, InstrumentControl.SystemConfig.Pump.OperationMode);
                _pump.SetBacklash(1, InstrumentControl.SystemConfig.Pump.Backlash);
                _pump.SetBacklash(2, InstrumentControl.SystemConfig.Pump.Backlash);
                success = _pump.Home();
            }

            if (success)
            {
                code = StatusCode.OK;
            }

            return new CommandMessage((int)CommandType.STOP_TECAN_PUMP_INIT_PUMPS, code);
        }
        /// <summary>
        /// Close returns void, so the reply is OK whenever Close returns without throwing.
        /// </summary>
        private CommandMessage OnTecanCloseCOM(CommandMessage cmd)
        {
            StatusCode code = StatusCode.ERROR;
            _pump.Close();

            code = StatusCode.OK;

            return new CommandMessage(
                        (int)CommandType.STOP_TECAN_PUMP_CLOSE_COM, code
                        );
        }

        /// <summary>
        /// Reads eight values for pumps 1 and 2 into a SyringePumpData and returns it as JSON. A
        /// getter that fails is logged at debug level and the loop goes on, so the reply can be OK
        /// even when some getters returned false.
        /// </summary>
        private CommandMessage OnTecanReadPumpData(CommandMessage cmd)
        {
            string dataJson = "";
            StatusCode code = StatusCode.ERROR;
            CommandMessage msgResult;
            try
            {
                SyringePumpData pumpData = new SyringePumpData();
                pumpData.Init();

                int pumpIndex;
                // Array slot i holds pump id i + 1: slot 0 is pump 1 and slot 1 is pump 2.
                for (int i = 0; i < 2; i++)
                {
                    pumpIndex = i + 1;
                    if (!_pump.GetPosition(pumpIndex, out pumpData.position[i]))
                    {
                        LCLog.Debug(string.Format("OnTecanReadPumpData at {0}, GetPosition failed.",
                            pumpIndex));
                    }
                    if (!_pump.GetPositionUL(pumpIndex, out pumpData.positionUL[i]))
                    {
                        LCLog.Debug(string.Format("OnTecanReadPumpData at {0}, GetPositionUL failed.",
                            pumpIndex));
                    }
                    if (!_pump.GetBacklash(pumpIndex, out pumpData.backlash[i]))
                    {
                        LCLog.Debug(string.Format("OnTecanReadPumpData at {0}, GetBacklash failed.",
                            pumpIndex));
                    }
                    if (!_pump.GetStartSpeed(pumpIndex, out pumpData.startSpeed[i]))
                    {
                        LCLog.Debug(string.Format("OnTecanReadPumpData at {0}, GetStartSpeed failed.",
                            pumpIndex));
                    }
                    if (!_pump.GetTopSpeed(pumpIndex, out pumpData.topSpeed[i]))
                    {
                        LCLog.Debug(string.Format("OnTecanReadPumpData at {0}, GetTopSpeed failed.",
                            pumpIndex));
                    }
                    if (!_pump.GetTopSpeedULPerMin(pumpIndex, out pumpData.topSpeedUlPerMin[i]))
                    {
                        LCLog.Debug(string.Format(
                            "OnTecanReadPumpData at {0}, GetStartSpeedULPerMin failed.", pumpIndex));
                    }
                    if (!_pump.GetCutoffSpeed(pumpIndex, out pumpData.cutoffSpeed[i]))
                    {
                        LCLog.Debug(string.Format("OnTecanReadPumpData at {0}, GetCutoffSpeed failed.",
                            pumpIndex));
                    }
                    if (!_pump.GetValvePosition(pumpIndex, out pumpData.valvePosition[i]))
                    {
                        LCLog.Debug(string.Format("OnTecanReadPumpData at {0}, GetValvePosition failed.",
                            pumpIndex));
                    }
                }


                dataJson = Serialization.ToJson(pumpData);

                // The status depends only on serialization giving a non-empty string, not on the
                // getter results.
                if (dataJson != string.Empty)
                {
                    code = StatusCode.OK;
                }
            }
            catch (Exception ex)
            {
                LCLog.Error("On OnTecanReadPumpData error.: " + ex.Message, ex);
            }

            msgResult = new CommandMessage((int)CommandType.START_TECAN_PUMP_READ_DATA_COMPLETED, code);

            // If an exception occurred, dataJson is still empty, so the ERROR reply carries no
            // JSON parameter.
            if (dataJson != string.Empty)
            {
                msgResult.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PUMP_JSON_DATA], dataJson);
            }

            return msgResult;
        }

        /// <summary>
        /// Requires PUMP_ID, then runs exactly one action: the first key found in the order
        /// backlash, position, top speed, query, top speed in µL/min, dispense, aspirate, bypass,
        /// input, output, terminate-all. Any further keys are ignored. If none of these keys is
        /// present, success stays false and the reply is ERROR. Example: {PUMP_ID: "2",
        /// PUMP_POSITION: "1500"} calls SetPosition(2, 1500), then GetPosition(2), and the reply
        /// carries the read-back position under the position key.
        /// </summary>
        private CommandMessage OnTecanSetPumpData(CommandMessage cmd)
        {
            bool success = false;
            StatusCode code = StatusCode.ERROR;
            // Sentinels: iReadBack, iValue2 and dVolume start at -1 and sQueryReply starts empty. The
            // logging and reply code below uses them to tell which branch ran.
            int idPump = 0;
            int iValue;
            int iResult = 0;
            int iReadBack = -1;
            int iValue2 = -1;
            double dVolume = -1.0;
            string sQueryReply = "";
            CommandMessage msgResult;

            try
            {
                // A missing or non-integer PUMP_ID throws. The catch below turns that into an
                // ERROR reply with no driver call.
                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PUMP_ID]))
                {
                    if (Int32.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PUMP_ID]],
                        NumberStyles.Any, CultureInfo.InvariantCulture, out iValue))
                    {
                        idPump = iValue;
                    }
                    else
                    {
                        throw new Exception("Wrong pump ID");
                    }
                }
                else
                {
                    throw new Exception("Missing pump ID");
                }
                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PUMP_BACKLASH]))
                {
                    if (Int32.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PUMP_BACKLASH]],
                        NumberStyles.Any, CultureInfo.InvariantCulture, out iValue2))
                    {
                        // The set result is overwritten by the read-back call, so the status
                        // reflects GetBacklash alone. The position and top-speed branches work the
                        // same way.
                        success = _pump.SetBacklash(idPump, iValue2);
                        success = _pump.GetBacklash(idPump, out iReadBack);
                        iResult = (int)ParamsId.PUMP_BACKLASH;
                    }
                    else
                    {
                        throw new Exception("Wrong Backlash value to set.");
                    }
                }
                else if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PUMP_POSITION]))
                {
                    if (Int32.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PUMP_POSITION]],
                        NumberStyles.Any, CultureInfo.InvariantCulture, out iValue2))
                    {
                        success = _pump.SetPosition(idPump, iValue2);
                        success = _pump.GetPosition(idPump, out iReadBack);
                        iResult = (int)ParamsId.PUMP_POSITION;
                    }
                    else
                    {
                        throw new Exception("Wrong SetPumpPosition value to set.");
                    }
                }
                else if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PUMP_TOP_SPEED]))
                {
                    if (Int32.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PUMP_TOP_SPEED]],
                        NumberStyles.Any, CultureInfo.InvariantCulture, out iValue2))
                    {
                        success = _pump.SetTopSpeed(idPump, iValue2);
                        success = _pump.GetTopSpeed(idPump, out iReadBack);
                        iResult = (int)ParamsId.PUMP_TOP_SPEED;
                    }
                    else
                    {
                        throw new Exception("Wrong SetTopSpeed value to set.");
                    }
                }
                else if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PUMP_QUERY]))
                {
                    if (Int32.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PUMP_QUERY]],
                        NumberStyles.Any, CultureInfo.InvariantCulture, out iValue2))
                    {
                        // Only this branch fills sQueryReply, which the reply then returns under
                        // the query key.
                        success = _pump.Query(idPump, iValue2, out sQueryReply);
                        iResult = (int)ParamsId.PUMP_QUERY;
                    }
                    else
                    {
                        throw new Exception("Wrong Query value to run.");
                    }
                }
                else if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PUMP_TOP_SPEED_ULPERMIN]))
                {
                    if (Double.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PUMP_TOP_SPEED_ULPERMIN]],
                        NumberStyles.Any, CultureInfo.InvariantCulture, out dVolume))
                    {
                        // No read-back follows this call, so iReadBack stays -1 and the reply adds
                        // no value for this key. The same holds for dispense and aspirate.
                        success = _pump.SetTopSpeedULPerMin(idPump, dVolume);
                        iResult = (int)ParamsId.PUMP_TOP_SPEED_ULPERMIN;
                    }
                    else
                    {
                        throw new Exception("Wrong SetTopSpeedULPerMin value to set.");
                    }
                }
                else if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PUMP_DISPENSE_UL]))
                {
                    if (Double.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PUMP_DISPENSE_UL]],
                        NumberStyles.Any, CultureInfo.InvariantCulture, out dVolume))
                    {
                        success = _pump.Dispense(idPump, dVolume);
                        iResult = (int)ParamsId.PUMP_DISPENSE_UL;
                    }
                    else
                    {
                        throw new Exception("Wrong Dispense_ul value to set.");
                    }
                }
                else if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PUMP_ASPIRATE_UL]))
                {
                    if (Double.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PUMP_ASPIRATE_UL]],
                        NumberStyles.Any, CultureInfo.InvariantCulture, out dVolume))
                    {
                        success = _pump.Aspirate(idPump, dVolume);
                        iResult = (int)ParamsId.PUMP_ASPIRATE_UL;
                    }
                    else
                    {
                        throw new Exception("Wrong Dispense_ul value to set.");
                    }
                }
                else if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PUMP_VALVE_BYPASS]))
                {
                    // For the valve and terminate keys only the key's presence matters. Its value
                    // is never parsed.
                    success = _pump.SetValvePositionBypass(idPump);
                    iResult = (int)ParamsId.PUMP_VALVE_BYPASS;
                }
                else if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PUMP_VALVE_INPUT]))
                {
                    success = _pump.SetValvePositionInput(idPump);
                    iResult = (int)ParamsId.PUMP_VALVE_INPUT;
                }
                else if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PUMP_VALVE_OUTPUT]))
                {
                    success = _pump.SetValvePositionOutput(idPump);
                    iResult = (int)ParamsId.PUMP_VALVE_OUTPUT;
                }
                else if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PUMP_TERMINATE_MOVE_ALL]))
                {
                    success = _pump.TerminateMovesOnAllPumps();
                    iResult = (int)ParamsId.PUMP_TERMINATE_MOVE_ALL;
                }

                // The log branch is chosen by the sentinels in this order. Example: a query with
                // value 3 and reply "abc" sets iValue2 to 3, so the second branch logs it and the
                // reply text is not logged. A negative parsed value such as a backlash of -3 falls
                // through to the last branch.
                if (dVolume >= 0.0)
                {
                    LCLog.Debug(string.Format(" SetPumpData at {0} for {1} with {2}, return {3}", idPump, (ParamsId)iResult, dVolume, success));
                }
                else if (iValue2 >= 0)
                {
                    LCLog.Debug(string.Format(" SetPumpData at {0} for {1} with {2}, return {3}", idPump, (ParamsId)iResult, iValue2, success));
                }
                else if (sQueryReply != string.Empty)
                {
                    LCLog.Debug(string.Format(" SetPumpData at {0} for {1} with {2}, return {3} at {4}", idPump, (ParamsId)iResult, iValue2, success, sQueryReply));
                }
                else
                {
                    LCLog.Debug(string.Format(" SetPumpData at {0} for {1}, return {2}", idPump, (ParamsId)iResult, success));
                }

                if (success)
                {
                    code = StatusCode.OK;
                }
            }
            catch (Exception ex)
            {
                LCLog.Error("OnTecanSetPumpData error: " + ex.Message, ex);
            }

            msgResult = new CommandMessage((int)CommandType.STOP_TECAN_PUMP_SET_DATA, code);
            // Echoes the caller's PUMP_ID text. A null value is replaced by an empty string.
            msgResult.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PUMP_ID], cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PUMP_ID]] ?? "");
            // At most one extra parameter is added, because each branch sets either iReadBack or
            // sQueryReply, never both. A negative read-back value is not returned.
            if (iReadBack >= 0)
            {
                msgResult.CommandParams.Add(ApiConstants.apiKeys[(ParamsId)iResult], iReadBack.ToString(CultureInfo.InvariantCulture));
            }
            else if (sQueryReply != string.Empty)
            {
                msgResult.CommandParams.Add(ApiConstants.apiKeys[(ParamsId)iResult], sQueryReply);
            }

            return msgResult;
        }
        /// <summary>
        /// Replies OK only when the driver reports that terminating moves on all pumps succeeded.
        /// </summary>
        private CommandMessage OnTerminateAllMove(CommandMessage cmd)
        {
            StatusCode code = StatusCode.ERROR;
            bool success = _pump.TerminateMovesOnAllPumps();

            if (success)
            {
                code = StatusCode.OK;
            }

            return new CommandMessage((int)CommandType.STOP_TECAN_PUMP_TERMINATE_ALL_MOVE, code);
        }

        /// <summary>
        /// On success it homes, switches the valve to bypass, sets the speed, aspirates from the
        /// outlet, then waits up to 30000 ms for all pumps to become ready.
        /// </summary>
        private CommandMessage OnTecanAspirateOutlet(CommandMessage cmd)
        {
            bool bDone = false;
            StatusCode code = StatusCode.ERROR;
            int idPump = 0;

            try
            {
                int iVolume;
                int iSpeed;
                int iOutlet;
                // All four keys must be present and parse as integers, or the steps are skipped
                // and the reply is ERROR. The value of Volume goes into iVolume,
                // which is then passed to Aspirate as the volume.
                if (Int32.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PUMP_ID]],
                        NumberStyles.Any, CultureInfo.InvariantCulture, out idPump) &&
                    Int32.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PUMP_OUTLET]],
                        NumberStyles.Any, CultureInfo.InvariantCulture, out iOutlet) &&
                    Int32.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.Volume]],
                        NumberStyles.Any, CultureInfo.InvariantCulture, out iVolume) &&
                    Int32.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PUMP_TOP_SPEED_ULPERMIN]],
                        NumberStyles.Any, CultureInfo.InvariantCulture, out iSpeed)
                    )
                {
                    // `&=` on bool does not short-circuit, so every later call still runs after an
                    // earlier failure. bDone is true only if all five calls return true.
                    bDone = _pump.Home();
                    // Called with pump id 0, not the parsed idPump.
                    bDone &= _pump.SetValvePositionBypass(0);
                    // The speed must parse as an integer and is widened to double. "250" gives
                    // 250.0, while "250.5" fails TryParse, so none of these steps run.
                    bDone &= _pump.SetTopSpeedULPerMin(idPump, iSpeed);
                    // The int values select the Aspirate(int idPump, int outlet, double volume)
                    // overload, with iVolume widened to double.
                    bDone &= _pump.Aspirate(idPump, iOutlet, iVolume);
                    
                    bDone &= _pump.WaitUntilAllReady(30000);
                }

                if (bDone)
                {
                    code = StatusCode.OK;
                }
                // Appended after any run of the try block that does not throw, including one where
                // parsing failed. In that case idPump can show 0, because a failed TryParse sets
                // its out value to 0.
                InstrumentData.LocalCmdText += string.Format("OnTecanAspirateOutlet with id: {0} statr...\n", idPump);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnTecanAspirateOutlet error: " + ex.Message, ex);
            }

            // The reply echoes the caller's PUMP_ID and PUMP_OUTLET text, with null values
            // replaced by empty strings.
            return new CommandMessage((int)CommandType.START_TECAN_PUMP_ASPIRATE_OUTLET_COMPLETED, code)
            {
                CommandParams =
                {
                    { ApiConstants.apiKeys[ParamsId.PUMP_ID], cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PUMP_ID]] ?? "" },
                    { ApiConstants.apiKeys[ParamsId.PUMP_OUTLET], cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PUMP_OUTLET]] ?? "" }
                }
            };
        }
        /// <summary>
        /// Assigns the port to the driver, then runs Initialize only when the driver is not already
        /// initialized. Either way, the outcome is stored in IsConnectionOK and returned.
        /// </summary>
        private bool TecanPumpOpenCOMPort(string comPortName)
        {
            bool bRet = false;
            _pump.COMPort = comPortName;
            IsConnectionOK = _pump.IsInitialized;
            
            if (!IsConnectionOK)
            {
                IsConnectionOK = _pump.Initialize();
            }

            if (IsConnectionOK)
            {
                bRet = true;
            }

            return bRet;
        }
    }
}
