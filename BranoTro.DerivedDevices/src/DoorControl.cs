/*
 * Routes two door commands to a DoorLx that reads a door sensor, building the DoorLx with the door
 * configuration before registering the handlers. The initialize handler reports the outcome of
 * DoorLx.Initialize as a status code, and the state handler reads the door state and returns it as
 * a string parameter.
 */
using System;
using System.Collections.Generic;

using BrineTo.DataModel;
using BranoTro.MessagingInterfaces;

namespace BranoTro.DerivedDevices
{
    //// <summary>
    /// Defines the Door control device object
    /// </summary>
    public class DoorControl : BaseCommandProcessor
    {
        #region Members
        private IDoorLx _doorLx;
        public IDoorLx DoorLx
        {
            get { return _doorLx; }
        }
        #endregion

        public DoorControl(IInstrumentControl theCtl, InstrumentData instrumentData) :
            base("Door Control", theCtl, instrumentData)
        {
            // DoorLx casts this argument to DoorControl, so it must be given this object.
            _doorLx = new DoorLx(this);
            _doorLx.SetupModuleData(InstrumentControl.SystemConfig.Door);

            CreateDelegates();
        }

        #region Create Command Delegates
        //// <summary>
        /// Initialize the Command Dictionary
        /// Associate the delegates with corresponding command messages
        /// </summary>
        public override void CreateDelegates()
        {
            command_dictionary.Add((int)CommandType.DOOR_INIT_CONNECTION,
                    new COMMAND_HANDLER(OnInitialize));
            command_dictionary.Add((int)CommandType.DOOR_GET_STATE,
                    new COMMAND_HANDLER(OnDoorState));
        }
        #endregion

        #region Event Handler Helpers
        private CommandMessage OnInitialize(CommandMessage cmd)
        {
            StatusCode result = StatusCode.ERROR;
            // ERROR is reported only for a false return; exceptions thrown by Initialize are not
            // caught and propagate out of the handler.
            if (_doorLx.Initialize())
            {
                result = StatusCode.NO_ERROR;
            }
            CommandMessage response = new CommandMessage(CommandType.DOOR_INIT_CONNECTION_RSP, result);
            return response;
        }

        //// <summary>
        /// Gets the state of the door
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        private CommandMessage OnDoorState(CommandMessage cmd)
        {
            DoorState currentState = DoorState.ERROR;
            StatusCode result = StatusCode.NO_ERROR;
            CommandMessage response;

            try
            {
                // The property samples the sensor again and throws if the door was never
                // initialized or the read fails.
                currentState = _doorLx.DoorState;
            }
            catch (Exception ex)
            {
                currentState = DoorState.ERROR;
                result = StatusCode.ERROR;
                LCLog.Error("Door OnDoorState error: " + ex.Message, ex);
            }
            response = new CommandMessage(CommandType.DOOR_GET_STATE_RSP, result);
            // Added even on failure, where it carries the text of DoorState.ERROR alongside the
            // ERROR status.
            response.CommandParams.Add(ApiConstants.apiKeys[ParamsId.DOOR_CURRENT_STATE], currentState.ToString());

            return response;
        }
        #endregion
    }
}
