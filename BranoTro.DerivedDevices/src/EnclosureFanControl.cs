/*
 * Routes four enclosure-fan commands (initialize, close, on, off) to an EnclosureFanLx built from
 * the fan section of the system configuration. Each handler maps the boolean result of the
 * matching EnclosureFanLx call to NO_ERROR or ERROR in a response of the paired _RSP type.
 * Exceptions the fan object throws are not caught here.
 */
using System.Collections.Generic;

using BrineTo.DataModel;
using BranoTro.MessagingInterfaces;

namespace BranoTro.DerivedDevices
{
    /// <summary>
    /// Defines the Enclosure Fan control device object
    /// </summary>
    public class EnclosureFanControl : BaseCommandProcessor
    {
        #region Members
        /// <summary>
        /// Created once in the constructor, so all four handlers drive the same output.
        /// </summary>
        private IEnclosureFanLx _enclosureFanLx;
        public IEnclosureFanLx EnclosureFanLx
        {
            get { return _enclosureFanLx; }
        }
        #endregion

        public EnclosureFanControl(IInstrumentControl theCtl, InstrumentData instrumentData) :
            base("Enclosure Fan Control", theCtl, instrumentData)
        {
            _enclosureFanLx = new EnclosureFanLx(this);
            _enclosureFanLx.SetupModuleData(InstrumentControl.SystemConfig.EnclosureFan);

            CreateDelegates();
        }

        #region Create Command Delegates
        //// <summary>
        /// Initialize the Command Dictionary
        /// Associate the delegates with corresponding command messages
        /// </summary>
        public override void CreateDelegates()
        {
            command_dictionary.Add((int)CommandType.FAN_INITIALIZE, new COMMAND_HANDLER(OnInitialize));
            command_dictionary.Add((int)CommandType.FAN_CLOSE, new COMMAND_HANDLER(OnClose));
            command_dictionary.Add((int)CommandType.FAN_TURN_ON, new COMMAND_HANDLER(OnTurnOn));
            command_dictionary.Add((int)CommandType.FAN_TURN_OFF, new COMMAND_HANDLER(OnTurnOff));
        }
        #endregion

        #region Event Handler Helpers
        private CommandMessage OnInitialize(CommandMessage cmd)
        {
            StatusCode result = StatusCode.ERROR;
            // A successful Initialize also leaves the fan switched off.
            if (_enclosureFanLx.Initialize())
            {
                result = StatusCode.NO_ERROR;
            }
            return new CommandMessage(CommandType.FAN_INITIALIZE_RSP, result);
        }

        private CommandMessage OnClose(CommandMessage cmd)
        {
            StatusCode result = StatusCode.ERROR;
            // Close switches the fan off before releasing the output and returns true even when
            // nothing was open.
            if (_enclosureFanLx.Close())
            {
                result = StatusCode.NO_ERROR;
            }

            return new CommandMessage(CommandType.FAN_CLOSE_RSP, result);
        }

        private CommandMessage OnTurnOn(CommandMessage cmd)
        {
            StatusCode result = StatusCode.ERROR;
            // TurnOn does not check initialization; before Initialize it throws a turn-on failure
            // rather than returning false, and that exception propagates out of this handler.
            if (_enclosureFanLx.TurnOn())
            {
                result = StatusCode.NO_ERROR;
            }

            return new CommandMessage(CommandType.FAN_TURN_ON_RSP, result);
        }
        private CommandMessage OnTurnOff(CommandMessage cmd)
        {
            StatusCode result = StatusCode.ERROR;
            // TurnOff behaves the same way; Initialize also calls it to put the fan in a known off
            // state.
            if (_enclosureFanLx.TurnOff())
            {
                result = StatusCode.NO_ERROR;
            }
            return new CommandMessage(CommandType.FAN_TURN_OFF_RSP, result);
        }
        #endregion
    }

}
