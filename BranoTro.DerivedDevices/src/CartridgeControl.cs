/*
 * Routes two cartridge commands from the messaging layer to a CartridgeLx that reads a
 * cartridge-present sensor. The constructor builds the CartridgeLx, hands it the cartridge section
 * of the system configuration, and only then registers the handlers, so the sensor object is ready
 * before any command can reach it. Each handler turns the device result into a response message of
 * the matching _RSP type with a status code.
 */
using System;
using System.Collections.Generic;

using BrineTo.DataModel;
using BranoTro.MessagingInterfaces;

namespace BranoTro.DerivedDevices
{
    #region Cartridge Control
    //// <summary>
    /// Defines the cartridge control device object
    /// </summary>
    public class CartridgeControl : BaseCommandProcessor
    {
        #region Members
        /// <summary>
        /// Created once in the constructor and never replaced, so both handlers talk to the same
        /// sensor object and its stored state.
        /// </summary>
        private ICartridgeLx _cartridgeLx;
        public ICartridgeLx CartridgeLx
        {
            get { return _cartridgeLx; }
        }
        #endregion

        public CartridgeControl(IInstrumentControl theCtl, InstrumentData instrumentData) :
            base("Cartridge Control", theCtl, instrumentData)
        {
            _cartridgeLx = new CartridgeLx(this);
            _cartridgeLx.SetupModuleData(InstrumentControl.SystemConfig.Cartridge);

            CreateDelegates();
        }

        #region Create Command Delegates
        //// <summary>
        /// Initialize the Command Dictionary
        /// Associate the delegates with corresponding command messages
        /// </summary>
        public override void CreateDelegates()
        {
            // Each command type gets exactly one handler, and each handler answers with the paired
            // _RSP command type.
            command_dictionary.Add((int)CommandType.CARTR_INIT_CONNECTION,
                    new COMMAND_HANDLER(OnInitialize));
            command_dictionary.Add((int)CommandType.CARTR_GET_STATE,
                    new COMMAND_HANDLER(OnCartridgeState));
        }
        #endregion

        #region Event Handler Helpers
        private CommandMessage OnInitialize(CommandMessage cmd)
        {
            // Starts as ERROR and becomes NO_ERROR only when Initialize returns true; exceptions
            // thrown by Initialize are not caught here and propagate out of the handler.
            StatusCode result = StatusCode.ERROR;
            if (_cartridgeLx.Initialize())
            {
                result = StatusCode.NO_ERROR;
            }
            CommandMessage response = new CommandMessage(CommandType.CARTR_INIT_CONNECTION_RSP, result);
            return response;
        }

        //// <summary>
        /// Gets the state of the cartridge
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        private CommandMessage OnCartridgeState(CommandMessage cmd)
        {
            CartridgeState currentState = CartridgeState.ERROR;
            StatusCode result = StatusCode.NO_ERROR;
            CommandMessage response;

            try
            {
                // Reading the property samples the sensor again; it throws if the cartridge was
                // never initialized or the read fails.
                currentState = _cartridgeLx.CartridgeState;                
            }
            catch (Exception ex)
            {
                currentState = CartridgeState.ERROR;
                result = StatusCode.ERROR;
                LCLog.Error("OnCartridgeState error: " + ex.Message, ex);
            }
            response = new CommandMessage(CommandType.CARTR_GET_STATE_RSP, result);
            // On failure the response carries only the ERROR status with no state parameter, so
            // callers must check the status before looking for the state key.
            if (result == StatusCode.NO_ERROR)
            {
                response.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CARTR_CURRENT_STATE], currentState.ToString());
            }
            return response;
        }
        #endregion
    }
    #endregion
}
