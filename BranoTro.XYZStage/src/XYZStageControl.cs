/*
 * Turns incoming XYZ stage command messages into calls on a stage object and builds a matching
 * response message for each one. The constructor picks a simulated or a hardware stage from the
 * system configuration and stores that one object under two interfaces: XYZStage for axis-level
 * and whole-stage work, and StageDevice for per-device and raw-string work. CreateDelegates then
 * registers each handler in the base class's command_dictionary under its CommandType code. Every
 * handler follows the same pattern: read optional parameters from CommandParams, call the stage,
 * turn a true result into SUCCESS and anything else into FAILED, and often echo the device ID and
 * a position back.
 */
using BranoTro.Common;
using BranoTro.MessagingInterfaces;
using BrineTo.DataModel;
using System;
using System.Globalization;

namespace BranoTro.XYZStage
{
    /// <summary>
    /// Command processor for the XYZ stage; the base class is given the name "XYZ Stage Control",
    /// the instrument control and the instrument data.
    /// </summary>
    public class XYZStageControl : BaseCommandProcessor
    {
        /// <summary>
        /// Both fields hold the same stage instance, set once in the constructor, so a state change
        /// made through one interface is seen through the other.
        /// </summary>
        private IXYZStage _motorManager;
        private IStageDevice _stageDevice;

        /// <summary>
        /// Read-only views of the two fields; the handlers below mostly go through these rather
        /// than the fields.
        /// </summary>
        public IXYZStage XYZStage => _motorManager;
        public IStageDevice StageDevice => _stageDevice;

        /// <summary>
        /// The order matters here: the stage must exist and have its module data before
        /// CreateDelegates, because the registered handlers dereference the stage fields.
        /// </summary>
        public XYZStageControl(IInstrumentControl theCtl, InstrumentData instrumentData) : base("XYZ Stage Control", theCtl, instrumentData)
        {
            // Only an explicit true selects the simulated stage; false builds the hardware stage.
            if(InstrumentControl.SystemConfig.XYZStage.IsSimulated == true)
            {
                // One object implements both IXYZStage and IStageDevice, so a single construction
                // fills both fields.
                SimulatedXYZStage simulatedStage = new SimulatedXYZStage(this);
                _motorManager = simulatedStage;
                _stageDevice = simulatedStage;
            }
            else
            {
                MimeliaXYZStage mimeliaStage = new MimeliaXYZStage(this);
                _motorManager = mimeliaStage;
                _stageDevice = mimeliaStage;
            }
            
            // The XYZStage section of the system configuration is passed to the stage before any
            // command can reach it.
            _motorManager.SetModuleData(InstrumentControl.SystemConfig.XYZStage);
            CreateDelegates();
        }

        #region implement BaseCommandProcessor
        /// <summary>
        /// Maps each CommandType code, cast to Int32, to its handler; the handlers here take a
        /// CommandMessage and return the response CommandMessage.
        /// </summary>
        public override void CreateDelegates()
        {
            command_dictionary.Add((Int32)CommandType.XYZ_STAGE_INITIALIZE, OnXYZStageInitialize);
            command_dictionary.Add((Int32)CommandType.XYZ_STAGE_CLOSE, OnClose);
            command_dictionary.Add((Int32)CommandType.XYZ_STAGE_HOME_ALL_DEVICES, HomeAllDevices);
            command_dictionary.Add((Int32)CommandType.XYZ_STAGE_STOP_ALL_DEVICES, StopAllDevices);
            command_dictionary.Add((Int32)CommandType.XYZ_STAGE_SEND_STRING_COMMAND, SendStringCommand);

            command_dictionary.Add((Int32)CommandType.XYZ_STAGE_GET_LIST_DEVICE, GetListDevices);
            command_dictionary.Add((Int32)CommandType.XYZ_STAGE_MOVE_TO_POSTION, MoveToPosition);
            command_dictionary.Add((Int32)CommandType.XYZ_STAGE_GET_LIST_DEVICE_POSTION, GetListDevicesPosition);
            command_dictionary.Add((Int32)CommandType.XYZ_STAGE_MOVE_TO_MIN_POSTION, MoveToMinPosition);                      
            command_dictionary.Add((Int32)CommandType.XYZ_STAGE_MOVE_TO_MAX_POSTION, MoveToMaxPosition);            
            command_dictionary.Add((Int32)CommandType.XYZ_STAGE_HOME_ONE_DEVICES, HomeOneDevice);
            command_dictionary.Add((Int32)CommandType.XYZ_STAGE_SET_VELOCITY, SetVelocity);
          
            // Registered last and on its own; this handler moves all axes together to one 3D
            // point.
            command_dictionary.Add((Int32)CommandType.XYZ_STAGE_MOVE_TO_POINT3D_POSITION, MoveToPoint3DPosition);
        }


        /// <summary>
        /// Initialize XYZstage 
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        private CommandMessage OnXYZStageInitialize(CommandMessage cmd)
        {
            // FAILED is the default, so any result other than true from Initialize, including
            // false, is reported as a failure.
            StatusCode rCode = StatusCode.FAILED;
            if (this.XYZStage.Initialize() == true)
            {
                rCode = StatusCode.SUCCESS;
            }

            CommandMessage _msg = new CommandMessage(
                    CommandType.XYZ_STAGE_INITIALIZE_RESPONSE,
                    rCode);
            return _msg;
        }

        private CommandMessage SendStringCommand(CommandMessage cmd)
        {
            StatusCode rCode = StatusCode.FAILED;
            String str = "";
            // With no command string in the request the device is never called and the response
            // carries FAILED.
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.XYZSTAGE_COMMAND]))
            {
                str = cmd.CommandParams[ApiConstants.apiKeys[ParamsId.XYZSTAGE_COMMAND]];

                // Goes through IStageDevice, so the real Mimelia stage and the SimulatedXYZStage
                // both handle the string; an exception from the device is not caught by this
                // handler.
                if(StageDevice.SendCommand(str) == true)
                {
                    rCode = StatusCode.SUCCESS;
                }
            }

            CommandMessage _msg = new CommandMessage(
                    CommandType.XYZ_STAGE_INITIALIZE_RESPONSE,
                    rCode);
            return _msg;
        }

        /// <summary>
        /// Close xyz stage
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        private CommandMessage OnClose(CommandMessage cmd)
        {
            StatusCode rCode = StatusCode.FAILED;
            if (this.XYZStage.Close() == true)
            {
                rCode = StatusCode.SUCCESS;
            }

            CommandMessage _msg = new CommandMessage(
                    CommandType.XYZ_STAGE_CLOSE_RESPONSE,
                    rCode);
            return _msg;
        }


        /// <summary>
        /// Get the summary of each device 
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        private CommandMessage GetListDevices(CommandMessage cmd)
        {
            // The device list text is sent back under XYZSTAGE_LIST_DEVICES whatever the status,
            // so a failed call still returns an empty string there.
            String strText = "";
            StatusCode rCode = StatusCode.FAILED;
            try
            {
                strText = StageDevice.GetListDevices();
                // An empty string from the device counts as failure; an exception is logged and
                // also ends as FAILED.
                if (strText != string.Empty)
                {
                    rCode = StatusCode.SUCCESS;
                }
            }
            catch (Exception ex)
            {
                LCLog.Error("On XYZ Stage GetListDevices error: " + ex.Message, ex);
                rCode = StatusCode.FAILED;
            }

            CommandMessage _msg = new CommandMessage(
                    CommandType.XYZ_STAGE_GET_LIST_DEVICE_RESPONSE,
                    rCode);
            // The list key is added to a new message's parameters, so there is exactly one list
            // entry in each response.
            _msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.XYZSTAGE_LIST_DEVICES], strText);
            return _msg;
        }


        /// <summary>
        /// Move all device to their home position
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        private CommandMessage HomeAllDevices(CommandMessage cmd)
        {
            // There is no try/catch in this handler, so an exception from Home leaves it instead
            // of producing a FAILED response.
            StatusCode rCode = StatusCode.FAILED;

            LCLog.Debug("HomeAllDevices start...");
            // Appends a line to the shared local command text on InstrumentData, with a trailing
            // newline, before homing starts.
            InstrumentData.LocalCmdText += "HomeAllDevices start...\n";

            // Homes every device through the axis-level interface in one call; no device ID is
            // read from the request.
            if (this.XYZStage.Home() == true)
            {
                rCode = StatusCode.SUCCESS;
            }                

            CommandMessage _msg = new CommandMessage(
                    CommandType.XYZ_STAGE_HOME_ALL_DEVICES_RESPONSE,
                    rCode);
            return _msg;
        }

        /// <summary>
        /// Abort every action of devices
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        private CommandMessage StopAllDevices(CommandMessage cmd)
        {
            // Like HomeAllDevices, this handler takes no parameters and does not catch exceptions
            // from StopAll.
            StatusCode rCode = StatusCode.FAILED;
            if (this.XYZStage.StopAll() == true)
            {
                rCode = StatusCode.SUCCESS;
            }

            CommandMessage _msg = new CommandMessage(
                    CommandType.XYZ_STAGE_STOP_ALL_DEVICES_RESPONSE,
                    rCode);
            return _msg;
        }

        /// <summary>
        /// Move a device ( via axis or via deviceID or  device that is linked to axis by axis switch)
        /// The position is in millimeters
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        private CommandMessage MoveToPosition(CommandMessage cmd)
        {
            // -1 is the position reported when no move happens or something throws; a real
            // position overwrites it only after a move branch runs.
            double resultPos = -1;
            StatusCode rCode = StatusCode.FAILED;

            // Defaults used when a key is missing: absolute move, no axis, no axis switch, device
            // -1 and target 0.
            MovementType movementType = MovementType.ABSOLUTE;
            InstrumentAxis axis = InstrumentAxis.NONE;
            Boolean axisSwitch = false;
            int deviceID = -1;
            double pos = 0;
            try
            {
                // Every parse sits inside the try, so an unknown enum name or bad number sends
                // back FAILED with position -1 rather than throwing out of the handler.
                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.MOVEMENT_TYPE]))
                {
                    // Enum.Parse with this overload is case-sensitive and also accepts numeric
                    // strings, so "0" parses even without a named member.
                    movementType = (MovementType)Enum.Parse(typeof(MovementType), cmd.CommandParams[ApiConstants.apiKeys[ParamsId.MOVEMENT_TYPE]]);
                }

                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.POSITION]))
                {
                    // Parsed with the invariant culture, so the decimal separator must be a dot:
                    // "12.5" works, "12,5" throws and gives FAILED.
                    pos = Double.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.POSITION]], CultureInfo.InvariantCulture);
                }

                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.AXIS_SWITCH]))
                {
                    // Boolean.Parse accepts "true" or "false" in any letter case; "1" or "yes"
                    // throws and the request fails.
                    axisSwitch = Boolean.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.AXIS_SWITCH]]);
                }

                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.DEVICE_ID]))
                {
                    deviceID = Int32.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.DEVICE_ID]], CultureInfo.InvariantCulture);
                }

                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.AXIS]))
                {
                    axis = (InstrumentAxis)Enum.Parse(typeof(InstrumentAxis), cmd.CommandParams[ApiConstants.apiKeys[ParamsId.AXIS]]);
                }

                LCLog.Debug(string.Format("MoveToPosition start...{0},{1},{2}", movementType, axis, pos));
                bool moveStatus = false;
                // Branch priority: axis with switch, then axis alone, then device ID alone.
                // Example: AXIS_SWITCH "true" with no AXIS skips the first two and uses DEVICE_ID;
                // with neither an axis nor a device ID, no move runs and FAILED comes back.
                if (InstrumentAxis.NONE != axis && axisSwitch == true)    //Use axisSwitch then use Axis to get device id and then use device id to move 
                {
                    // The configuration maps the axis to a device ID, and that value replaces any
                    // DEVICE_ID the request carried.
                    deviceID = InstrumentControl.SystemConfig.XYZStage.AxisToDeviceID(axis);
                    if (movementType == MovementType.ABSOLUTE)
                    {
                        // In this branch and the device-only branch, the third argument is true on
                        // both the absolute and the relative call.
                        moveStatus = StageDevice.MoveDevice(deviceID, pos, true);
                    }
                    else
                    {
                        moveStatus = StageDevice.MoveDeviceBy(deviceID, pos, true);
                    }
                    // The position is read even after a failed move, so a FAILED response can
                    // still carry a real position.
                    resultPos = StageDevice.GetDevicePosition(deviceID);                                    
                }
                else if (InstrumentAxis.NONE != axis)
                {
                    // Axis-only path: moves through the axis interface and blocks until it ends,
                    // then reads the axis position rather than a device position.
                    if (movementType == MovementType.ABSOLUTE)
                    {
                        moveStatus = XYZStage.Move(
                                            axis,
                                            pos,
                                            XYZStageWaitType.BLOCK);
                    }
                    else
                    {
                        moveStatus = XYZStage.MoveBy(axis, pos, XYZStageWaitType.BLOCK);
                    }
                    resultPos = XYZStage.GetAxisPosition(axis);
                }
                else if (deviceID != -1)
                {
                    // Device-only path, reached when no axis was given and DEVICE_ID parsed to
                    // something other than -1; it uses the same device calls as the axis-switch
                    // branch.
                    if (movementType == MovementType.ABSOLUTE)
                    {
                        moveStatus = StageDevice.MoveDevice(deviceID, pos, true);
                    }
                    else
                    {
                        moveStatus = StageDevice.MoveDeviceBy(deviceID, pos, true);
                    }
                    resultPos = StageDevice.GetDevicePosition(deviceID);                    
                }

                // Success depends only on the move result; if reading the position throws after a
                // good move, the catch still reports FAILED.
                if (moveStatus == true)
                {                    
                    rCode = StatusCode.SUCCESS;
                }

            }
            catch (Exception ex)
            {
                LCLog.Error("MoveToPosition error: " + ex.Message, ex);
                rCode = StatusCode.FAILED;
            }

            CommandMessage aMsg = new CommandMessage(
                   CommandType.XYZ_STAGE_MOVE_TO_POSTION_RESPONSE,
                   rCode);
            // DEVICE_ID is echoed as the request's raw string, so after an axis-switch lookup the
            // response shows the requested ID, not the mapped one.
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.DEVICE_ID]))
            {
                aMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.DEVICE_ID], cmd.CommandParams[ApiConstants.apiKeys[ParamsId.DEVICE_ID]]);
            }
            // The position is always added, in invariant format: 12.5 becomes "12.5", and -1 marks
            // the cases where no position was read.
            aMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.POSITION], resultPos.ToString(CultureInfo.InvariantCulture));
            return aMsg;
        }


        /// <summary>
        /// get position of every device
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        private CommandMessage GetListDevicesPosition(CommandMessage cmd)
        {
            String strText = "";
            StatusCode rCode = StatusCode.FAILED;
            try
            {
                strText = StageDevice.GetListDevicesPosition();
                // The same rule as GetListDevices: an empty position list is a failure and the
                // text goes back under XYZSTAGE_LIST_POSITION either way.
                if (strText != string.Empty)
                {
                    rCode = StatusCode.SUCCESS;
                }
            }
            catch (Exception ex)
            {
                LCLog.Error("GetListDevicesPosition error: " + ex.Message, ex);
                rCode = StatusCode.FAILED;
            }

            CommandMessage _msg = new CommandMessage(
                    CommandType.XYZ_STAGE_GET_LIST_DEVICE_POSTION_RESPONSE,
                    rCode);
            _msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.XYZSTAGE_LIST_POSITION], strText);
            return _msg;
        }


        /// <summary>
        /// Move device to its min position
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        private CommandMessage MoveToMinPosition(CommandMessage cmd)
        {
            StatusCode rCode = StatusCode.FAILED;
            double pos = -1;
            // Without a DEVICE_ID in the request, device 1 is used.
            Int32 deviceID = 1;  //x stage            
            try
            {
                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.DEVICE_ID]))
                {
                    deviceID = Int32.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.DEVICE_ID]], CultureInfo.InvariantCulture);
                }
                Boolean retStatus = false;
                // The position is read after the move whether or not it reported success; an
                // exception in either call leaves pos at -1.
                retStatus = StageDevice.MoveDeviceToMin(deviceID);
                pos = StageDevice.GetDevicePosition(deviceID);

                if (retStatus == true)
                {
                    rCode = StatusCode.SUCCESS;
                }
            }
            catch (Exception ex)
            {
                LCLog.Error("MoveToMinPosition error: " + ex.Message, ex);
                rCode = StatusCode.FAILED;
            }

            CommandMessage _msg = new CommandMessage(
                    CommandType.XYZ_STAGE_MOVE_TO_MIN_POSTION_RESPONSE,
                    rCode);
            // The device ID is echoed only if the request carried one, so a default-device-1
            // request gets no DEVICE_ID back.
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.DEVICE_ID]))
            {
                _msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.DEVICE_ID], cmd.CommandParams[ApiConstants.apiKeys[ParamsId.DEVICE_ID]]);
            }
            _msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.POSITION], pos.ToString(CultureInfo.InvariantCulture));
            return _msg;
        }

        /// <summary>
        /// Move device to its max posistion
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        private CommandMessage MoveToMaxPosition(CommandMessage cmd)
        {
            StatusCode rCode = StatusCode.FAILED;
            double pos = -1;
            // Defaults to device 1 when the request has no DEVICE_ID, as in MoveToMinPosition.
            Int32 deviceID = 1;  //x stage
            try
            {
                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.DEVICE_ID]))
                {
                    deviceID = Int32.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.DEVICE_ID]], CultureInfo.InvariantCulture);
                }

                // Goes through IStageDevice like MoveToMinPosition, so it works on the simulated
                // stage too. If the move throws, the catch turns it into FAILED and the position
                // stays -1.
                if (StageDevice.MoveDeviceToMax(deviceID) == true)
                {
                    rCode = StatusCode.SUCCESS;
                }
                // rCode is set before this read, so if GetDevicePosition throws, the catch resets
                // the status to FAILED and the position stays -1.
                pos = StageDevice.GetDevicePosition(deviceID);
            }
            catch (Exception ex)
            {
                LCLog.Error("MoveToMaxPosition error: " + ex.Message, ex);
                rCode = StatusCode.FAILED;
            }

            CommandMessage _msg = new CommandMessage(
                    CommandType.XYZ_STAGE_MOVE_TO_MAX_POSTION_RESPONSE,
                    rCode);
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.DEVICE_ID]))
            {
                _msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.DEVICE_ID], cmd.CommandParams[ApiConstants.apiKeys[ParamsId.DEVICE_ID]]);
            }
            _msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.POSITION], pos.ToString(CultureInfo.InvariantCulture));
            return _msg;
        }

        /// <summary>
        /// Home a device
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        private CommandMessage HomeOneDevice(CommandMessage cmd)
        {
            StatusCode rCode = StatusCode.FAILED;
            // Unlike the min and max handlers, the default here is 0, so a parse or device
            // exception reports position 0 with FAILED.
            double pos = 0;
            Int32 deviceID = 1;  //x stage
            try
            {
                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.DEVICE_ID]))
                {
                    deviceID = Int32.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.DEVICE_ID]], CultureInfo.InvariantCulture);
                }
                Boolean retStatus = false;
                retStatus = StageDevice.HomeDevice(deviceID);
                // The position is read right after homing, before the status is checked, the same
                // order as MoveToMinPosition.
                pos = StageDevice.GetDevicePosition(deviceID);
                if (retStatus == true)
                {
                    rCode = StatusCode.SUCCESS;
                }
            }
            catch (Exception ex)
            {
                LCLog.Error("HomeOneDevice error: " + ex.Message, ex);
                rCode = StatusCode.FAILED;
            }

            CommandMessage _msg = new CommandMessage(
                    CommandType.XYZ_STAGE_HOME_ONE_DEVICES_RESPONSE,
                    rCode);
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.DEVICE_ID]))
            {
                _msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.DEVICE_ID], cmd.CommandParams[ApiConstants.apiKeys[ParamsId.DEVICE_ID]]);
            }
            _msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.POSITION], pos.ToString(CultureInfo.InvariantCulture));
            return _msg;
        }


        /// <summary>
        /// set velocity of stage to a value in mm/s
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        private CommandMessage SetVelocity(CommandMessage cmd)
        {
            Boolean moveStatus = false;
            StatusCode rCode = StatusCode.FAILED;
            double pos = -1;
            // vel stays -1 when no velocity key is given, which the vel > 0 test below rejects.
            double vel = -1;

            Int32 deviceID = 1;
            try
            {
                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.DEVICE_ID]))
                {
                    deviceID = Int32.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.DEVICE_ID]], CultureInfo.InvariantCulture);
                }

                if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.XYZSTAGE_DEVICE_VELOCITY]))
                {
                    vel = Double.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.XYZSTAGE_DEVICE_VELOCITY]], CultureInfo.InvariantCulture);
                }

                // A missing, zero or negative velocity never reaches the device: moveStatus stays
                // false and the result is FAILED. Example: "0" or "-2.5" fails, "1.5" calls the
                // device.
                if(vel > 0)
                {                   
                    moveStatus = StageDevice.MoveDeviceAtVelocity(deviceID, vel);
                    pos = StageDevice.GetDevicePosition(deviceID);
                }

                if (moveStatus == true)
                {
                    rCode = StatusCode.SUCCESS;
                }

            }
            catch (Exception ex)
            {
                LCLog.Error("SetVelocity error: " + ex.Message, ex);
                rCode = StatusCode.FAILED;
            }

            CommandMessage aMsg = new CommandMessage(
                   CommandType.XYZ_STAGE_SET_VELOCITY_RESPONSE,
                   rCode);
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.DEVICE_ID]))
            {
                aMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.DEVICE_ID], cmd.CommandParams[ApiConstants.apiKeys[ParamsId.DEVICE_ID]]);
            }
            // Unlike the other move handlers, the position is added only on success, so a FAILED
            // velocity response carries no POSITION entry.
            if (rCode == StatusCode.SUCCESS)
            {
                aMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.POSITION], pos.ToString(CultureInfo.InvariantCulture));
            }
            return aMsg;
        }

        /// <summary>
        /// Move all stages to a 3D point (x, y, z) in everyday Cartesian coordinate system. 
        /// Always use for the setting and duplicating position purpose.
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        private CommandMessage MoveToPoint3DPosition(CommandMessage cmd)
        {
            StatusCode rCode = StatusCode.FAILED;

            // The point comes as JSON under POINT_POSITION; this part is not wrapped in a try, so
            // malformed JSON throws out of the handler.
            Point3D pos = null;
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.POINT_POSITION]))
            {
                pos = Serialization.FromJson<Point3D>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.POINT_POSITION]]);
            }

            Boolean isDeviceFormat = false;
            // The AXIS_SWITCH key is read here as a flag meaning the point is given in device
            // coordinates, not axis coordinates.
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.AXIS_SWITCH]))
            {
                isDeviceFormat = Boolean.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.AXIS_SWITCH]]);
            }

            Boolean safetyCheckEnabled = true;
            // The safety check defaults to on; only an explicit "false" turns it off for this one
            // move.
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.XYZ_ORIGIN_SAFETYCHECK_STATUS]))
            {
                safetyCheckEnabled = Boolean.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.XYZ_ORIGIN_SAFETYCHECK_STATUS]]);
            }

            Boolean moveStatus = false;
            // With no point in the request, the stage is not touched, the safety-check flag is
            // left alone, and the response is FAILED.
            if (pos != null)
            {
               

                // The previous safety-check state is returned and captured here so it can be put
                // back once the move is done, also when the conversion or the move throws. Nothing
                // here catches the exception, so it still leaves this handler.
                Boolean checkStatus = _motorManager.EnablePositionSafetyCheck(safetyCheckEnabled);
                try
                {
                    if (isDeviceFormat == true)
                    {
                        // The configuration converts device coordinates into axis coordinates so
                        // that the axis-level Move below gets the coordinates it takes.
                        pos = InstrumentControl.SystemConfig.XYZStage.DevicePositionToAxisPosition(pos);
                    }

                    // Moves all axes to the point in one blocking call; the safety-check setting
                    // chosen above is in force only during this call.
                    moveStatus = XYZStage.Move(pos, XYZStageWaitType.BLOCK);
                }
                finally
                {
                    _motorManager.EnablePositionSafetyCheck(checkStatus);
                }
            }
            

            // Only the move result sets the status; this response carries no position or device
            // parameters.
            if (moveStatus == true)
            {
                rCode = StatusCode.SUCCESS;
            }

            CommandMessage _msg = new CommandMessage(
                    CommandType.XYZ_STAGE_MOVE_TO_POINT3D_POSITION_RESPONSE,
                    rCode);
            return _msg;
        }

        #endregion
    }
}
