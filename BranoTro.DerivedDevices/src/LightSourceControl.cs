/*
 * Routes light-source commands to a LightSourceLx driver and answers each with a completion
 * message. The constructor creates the driver and gives it the light-source section of the system
 * configuration. Only then does it register the four handlers in the base class's command
 * dictionary. Every handler maps the driver's boolean result to StatusCompleted or StatusFail
 * under the matching ...Completed command type. Exceptions thrown by the driver are not caught
 * here.
 */
using BrineTo.DataModel;
using BranoTro.Common;
using BranoTro.DAQmx;
using BranoTro.ExceptionHandler;
using BranoTro.MessagingInterfaces;
using log4net;

namespace BranoTro.DerivedDevices
{
    /// <summary>
    /// LightSourceControl manages the device driver used for light source hardware actions.
    /// </summary>
    public class LightSourceControl : BaseCommandProcessor
    {
        /// <summary>
        /// Created once in the constructor and never replaced; the handlers and outside callers
        /// using LightSourceLx share this one instance.
        /// </summary>
        private ILightSourceLx _lightSourceLx;

        public ILightSourceLx LightSourceLx => _lightSourceLx;

        /// <summary>
        /// Sets up the command processor. 
        /// </summary>
        /// <param name="instrumentData"></param>
        /// <param name="theCtl"></param>
        public LightSourceControl(IInstrumentControl theCtl, InstrumentData instrumentData)
            : base("Light Source Control", theCtl, instrumentData)
        {
            _lightSourceLx = new LightSourceLx(this);

            // Must come before any Initialize call, because the driver reads its light list from
            // this data when it builds the selector and when it resolves names.
            _lightSourceLx.SetupModuleData(InstrumentControl.SystemConfig.LightSource);

            CreateDelegates();
        }


        /// <summary>
        /// Map of CommandType -> Method
        /// </summary>
        public override void CreateDelegates()
        {
            // One handler per command type; CreateDelegates runs once, from the constructor, after
            // the driver is configured.
            command_dictionary.Add(CommandType.LightSourceInitialize, OnInitialize);
            command_dictionary.Add(CommandType.LightSourceClose, OnClose);
            command_dictionary.Add(CommandType.LightSourceTurnOn, OnTurnOn);
            command_dictionary.Add(CommandType.LightSourceTurnAllOff, OnTurnAllOff);
        }

        #region Map of Methods

        /// <summary>
        /// OnInitialize
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        private CommandMessage OnInitialize(CommandMessage cmd)
        {
            // Starts as failure, so any false from the driver yields StatusFail without a separate
            // branch.
            var resultCode = StatusCode.StatusFail;

            if (_lightSourceLx.Initialize())
            {
                resultCode = StatusCode.StatusCompleted;
            }

            var evt = new CommandMessage(CommandType.LightSourceInitializeCompleted, resultCode);
            return evt;
        }

        /// <summary>
        /// OnClose
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        private CommandMessage OnClose(CommandMessage cmd)
        {
            var resultCode = StatusCode.StatusFail;

            if (_lightSourceLx.Close())
            {
                resultCode = StatusCode.StatusCompleted;
            }

            var evt = new CommandMessage(CommandType.LightSourceCloseCompleted, resultCode);
            return evt;
        }

        /// <summary>
        /// OnTurnOn
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        private CommandMessage OnTurnOn(CommandMessage cmd)
        {
            var result = false;
            var statusCode = StatusCode.StatusFail;

            // A TurnOn command without a light parameter leaves result false and is answered with
            // StatusFail instead of throwing.
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.light]))
            {
                // Only the Name of the deserialized Light is used; the driver looks up the port,
                // line and index from its own configuration by that name.
                var lightObj = Serialization
                    .FromJson<Light>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.light]]);
                result = _lightSourceLx.TurnOn(lightObj.Name);
            }

            if (result)
            {
                statusCode = StatusCode.StatusCompleted;
            }

            // The reply carries only the status code, not the light that was requested.
            var evt = new CommandMessage(CommandType.LightSourceTurnOnCompleted, statusCode);

            return evt;
        }

        /// <summary>
        /// OnTurnAllOff
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        private CommandMessage OnTurnAllOff(CommandMessage cmd)
        {
            var resultCode = StatusCode.StatusFail;

            if (_lightSourceLx.TurnAllOff())
            {
                resultCode = StatusCode.StatusCompleted;
            }

            var evt = new CommandMessage(CommandType.LightSourceTurnAllOffCompleted, resultCode);
            return evt;
        }

        #endregion
    }
}
