/*
 * Connects the housing hardware to the command messaging layer by mapping housing command IDs to
 * handlers that call a HousingLx built for the given instrument control. The constructor gives
 * that HousingLx the housing section of the system configuration and then fills the dictionaries,
 * so handlers exist as soon as the object does. Action commands and the single door query are kept
 * in separate dictionaries. Each handler turns a bool from HousingLx into a response carrying
 * StatusCode.OK or ERROR. ExceptionHandler either throws a wrapped exception or sends an error
 * response through OnReturnMessage, depending on whether anyone subscribed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BranoTro.Common.DataModel;
using BranoTro.ExceptionHandler;
using BranoTro.MessagingInterfaces;
using log4net;
using BrineTo.DataModel;

namespace BranoTro.InsControl
{
    public class HousingModule : BaseCommandProcessor
    {
        /// <summary>
        /// Created in the constructor and never replaced, so every handler acts on the same
        /// HousingLx.
        /// </summary>
        private IHousingLx _housingLx;

        // Properties
        #region Public Properties

        /************************************
        * HousingLx Property
        ************************************/
        /// <summary>
        /// HousingLx
        /// </summary>
        public IHousingLx HousingLx
        {
            get
            {
                return _housingLx;
            }
        }

        #endregion PublicProperties

        public HousingModule(
            IInstrumentControl theCtl,
            InstrumentData instrumentData) :
            base("Housing Module", theCtl, instrumentData)
        {
            // HousingLx casts theCtl to the concrete InstrumentControl, so construction fails for
            // any other implementation.
            _housingLx = new HousingLx(theCtl);

            // SystemConfig must be non-null at this point or construction throws; the housing
            // settings are handed over before any command can arrive.
            _housingLx.SetModuleData(base.InstrumentControl.SystemConfig.Housing);

            CreateDelegates();
        }

        #region Public Or Internal Methods and Message Handlers

        /************************************
         * CreateDelegates()
         ************************************/

        /// <summary>
        /// Implementation of abstract base method
        /// </summary>
        public override void CreateDelegates()
        {
            // Both dictionaries are rebuilt from scratch on each call, and Dictionary.Add throws
            // ArgumentException if two entries share a CommandType value.
            command_dictionary = new Dictionary<int, COMMAND_HANDLER>();
            command_dictionary.Add(
                (int)CommandType.INITIALIZE_HOUSING,
                new COMMAND_HANDLER(OnInitialize));
            command_dictionary.Add(
                (int)CommandType.HOME_HOUSING,
                new COMMAND_HANDLER(OnHome));
            command_dictionary.Add(
                (int)CommandType.SET_HOUSING_LED_COLOR,
                new COMMAND_HANDLER(OnSetColor));
            command_dictionary.Add(
                (int)CommandType.SET_HOUSING_FAN_ON,
                new COMMAND_HANDLER(OnTurnOnFan));
            command_dictionary.Add(
                (int)CommandType.SET_HOUSING_FAN_OFF,
                new COMMAND_HANDLER(OnTurnOffFan));
            // QUERY-ONLY COMMANDS:
            query_dictionary = new Dictionary<int, COMMAND_HANDLER>();
            // Queries are kept apart from actions; the door state is the only query this module
            // answers.
            query_dictionary.Add(
                (int)CommandType.IS_HOUSING_DOOR_OPEN,
                new COMMAND_HANDLER(OnIsDoorOpen));
        }

        /// <summary>
        /// Exception handler
        /// </summary>
        /// <param name="theCmd"></param>
        /// <param name="ex"></param>
        /// <returns></returns>
        public override CommandMessage ExceptionHandler(
            CommandMessage theCmd,
            Exception ex)
        {
            // handle based upon original request type
            if (OnReturnMessage == null)
            {
                // throw exception - caller must subscribe to return
                //   message event!
                throw new BranoTroException(
                    SolmetoErrorCodes.DeviceModuleError,
                    string.Format("Housing Action: {0} error: {1}",
                        (CommandType)theCmd.CommandID,
                        ex.Message),
                    ex);
            }

            // Reaching this line means a subscriber exists, so the error is logged and turned into
            // a response instead of being thrown.
            LCLog.Error(ex.Message, ex);

            // the default...
            CommandMessage theResponse = ProcessExceptionResult(
                    theCmd,
                    ex.Message,
                    ex.StackTrace);
            // The error response is both pushed to subscribers and returned to the caller.
            OnReturnMessage(theResponse);
            return theResponse;
        }

        #endregion Public Or Internal Methods and Message Handlers

        #region PrivateOrProtected Methods

        /************************************
         * Command Dictionary Methods
         ************************************/

        /// <summary>
        /// OnInitialize
        /// </summary>
        /// <param name="cmd">Command message.</param>
        /// <returns>Returns command response message.</returns>
        private CommandMessage OnInitialize(CommandMessage cmd)
        {
            // HousingLx.Initialize throws instead of returning false, so a failed initialization
            // reaches the caller as an exception rather than as StatusCode.ERROR.
            bool success = _housingLx.Initialize();

            return new CommandMessage(
                CommandType.RETNURN_HOUSING_INITIALIZE,
                success ? StatusCode.OK : StatusCode.ERROR);
        }

        /// <summary>
        /// OnHome
        /// </summary>
        /// <param name="cmd">Command message.</param>
        /// <returns>Returns command response message.</returns>
        private CommandMessage OnHome(CommandMessage cmd)
        {
            // HousingLx.Home always returns true, so this response always carries StatusCode.OK.
            bool success = _housingLx.Home();

            return new CommandMessage(
                CommandType.RETURN_HOUSING_HOME,
                success ? StatusCode.OK : StatusCode.ERROR);
        }

        /// <summary>
        /// OnSetColor
        /// </summary>
        /// <param name="cmd">Command message.</param>
        /// <returns>Returns command response message.</returns>
        private CommandMessage OnSetColor(CommandMessage cmd)
        {
            // SOLID_BLUE is the color used when the command carries no color parameter at all.
            LEDColorType colorType = LEDColorType.SOLID_BLUE;
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.COLOR]))
            {
                // Enum.TryParse matches names case-sensitively and also accepts numeric strings;
                // when parsing fails it sets colorType to the enum's zero value, not SOLID_BLUE,
                // and the failure is not reported.
                Enum.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.COLOR]], out colorType);
            }

            // ERROR here means HousingLx has no status LED or the LED call returned false; the
            // backlight is switched before the LED call either way.
            bool success = _housingLx.SetDisplayState(colorType);

            return new CommandMessage(
                CommandType.RETURN_HOUSING_SET_COLOR,
                success ? StatusCode.OK : StatusCode.ERROR);
        }

        /// <summary>
        /// OnIsDoorOpen
        /// </summary>
        /// <param name="cmd">Command message.</param>
        /// <returns>Returns command response message.</returns>
        private CommandMessage OnIsDoorOpen(CommandMessage cmd)
        {
            // create response and add parameters
            CommandMessage response = new CommandMessage(
                CommandType.RETURN_HOUSING_IS_DOOR_OPEN,
                StatusCode.OK);
            // The value is HousingLx.IsDoorOpen as is, true only when the door reports
            // CLOSED_AND_LATCHED, and the status is OK regardless.
            response.SetQueryValueBool(_housingLx.IsDoorOpen);

            return response;
        }

        /// <summary>
        /// OnTurnOnFan
        /// </summary>
        /// <param name="cmd">Command message.</param>
        /// <returns>Returns command response message.</returns>
        private CommandMessage OnTurnOnFan(CommandMessage cmd)
        {
            // The response status mirrors the fan's TurnOn result.
            bool success = _housingLx.TurnOnEnclosureFan();

            return new CommandMessage(
                CommandType.RETURN_HOUSING_FAN_ON,
                success ? StatusCode.OK : StatusCode.ERROR);
        }

        /// <summary>
        /// OnTurnOffFan
        /// </summary>
        /// <param name="cmd">Command message.</param>
        /// <returns>Returns command response message.</returns>
        private CommandMessage OnTurnOffFan(CommandMessage cmd)
        {
            // The response status mirrors the fan's TurnOff result.
            bool success = _housingLx.TurnOffEnclosureFan();

            return new CommandMessage(
                CommandType.RETURN_HOUSING_FAN_OFF,
                success ? StatusCode.OK : StatusCode.ERROR);
        }

        #endregion PrivateOrProtected Methods
    }
}
