/*
 * Handles TEC commands for the instrument through one process-wide instance that picks a simulated
 * or a hardware TEC implementation from the thermal configuration. The constructor registers a
 * handler for each TEC command type. Each handler reads string parameters from CommandParams or
 * objects from CommandParamObjects, calls the chosen ITecTemperature, and answers with the
 * matching response type and an OK or ERROR status. Device descriptions arrive as JSON strings and
 * are deserialized in each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BranoTro.MessagingInterfaces;
using BrineTo.DataModel;
using BranoTro.Common;
using System.Globalization;
using BranoTro.DAQmx;
using Unity;
using Unity.Resolution;
/// Commands for temperature control
namespace BranoTro.TecTemperature
{
    public class TemperatureControl : BaseCommandProcessor
    {
        /// <summary>
        /// Set once in the constructor, and every handler calls into it.
        /// </summary>
        private ITecTemperature _tecThermal = null;
        /// <summary>
        /// Set by the first constructor call; nothing here resets it, so MyControl keeps returning
        /// that instance.
        /// </summary>
        private static TemperatureControl _control = null;
        public ITecTemperature TecTemperature { get { return _tecThermal; } }
        public static TemperatureControl MyControl { get { return _control; } }
                
        public TemperatureControl(IInstrumentControl theCtl, InstrumentData instrumentData) :
            base("Temperature Control", theCtl, instrumentData)
        {
            // A second construction throws before any state is touched, so the first instance
            // stays registered.
            if (_control != null)
                throw new Exception("Temperature Control: only singleton is allowed");
            _control = this;
            // With IsSimulated set, SimulatedTecTemperature is used; otherwise the hardware class
            // is built. Both get this processor as their owner.
            if (this.InstrumentControl.SystemConfig.Thermal.IsSimulated)
            {
                _tecThermal = new SimulatedTecTemperature(this);
            }
            else
            {
                _tecThermal = new Tec1123HV(this);
            }
            // Module data is handed over before the handlers are registered, so no command can
            // reach the implementation without it.
            _tecThermal.SetModuleData(this.InstrumentControl.SystemConfig.Thermal);
            CreateDelegates();
        }

        /// <summary>
        /// Maps seven command types to their handlers; the base class dispatches incoming commands
        /// through this dictionary.
        /// </summary>
        public override void CreateDelegates()
        {
            command_dictionary.Add(CommandType.TEC_OPEN, OnTecOpen);
            command_dictionary.Add(CommandType.TEC_CLOSE, OnTecClose);
            command_dictionary.Add(CommandType.TEC_CONTROL_DISABLE, OnTecDisable);
            command_dictionary.Add(CommandType.TEC_RESET, OnTecReset);
            command_dictionary.Add(CommandType.TEC_WRITE_PARAM, OnTecWriteParam);
            command_dictionary.Add(CommandType.TEC_READ_PARAM, OnTecReadParameters);
            command_dictionary.Add(CommandType.TEC_SET_OUTPUT_STAGE, OnTecSetOutputStage);
        }

        #region Command Handlers

        #region Advanced commands
        /// <summary>
        /// Power is switched on first. Initialization still runs if powering fails, and the
        /// response status depends only on the power result, not on what Initialize returns.
        /// </summary>
        private CommandMessage OnTecOpen(CommandMessage cmd)
        {
            bool success = _tecThermal.TECPower(true);
            String resp = "";
            if (!success)
                resp = "Couldn't power the TEC";
            if (!(_tecThermal.IsInitialized))
            {
                // On the first open the device list is mandatory and its absence throws. Once the
                // implementation is initialized, later opens skip this block and need no list.
                if (!cmd.CommandParamObjects.ContainsKey(ApiConstants.apiKeys[ParamsId.TEMPERATUREDEVICES]))
                {
                    throw new Exception("OnTecStartPoll: List of devices not provided.");
                }
                // The object must be a List of TemperatureControlDevice, or the cast throws
                // InvalidCastException.
                var temperature_devices = (List<TemperatureControlDevice>)cmd.CommandParamObjects[ApiConstants.apiKeys[ParamsId.TEMPERATUREDEVICES]];
                _tecThermal.Initialize(temperature_devices);
            }
            // resp is set only when powering failed, so only that failure is logged.
            if (!String.IsNullOrEmpty(resp))
            {
                LCLog.Error(resp);
            }
            return new CommandMessage(CommandType.TEC_OPEN_RESP, success ? StatusCode.OK : StatusCode.ERROR, resp);
        }

        private CommandMessage OnTecClose(CommandMessage cmd)
        {
            var delay = 0;
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.DELAY_IN_SEC]))
            {
                // int.Parse uses the current culture and throws on non-integer text instead of
                // falling back to 0.
                delay = int.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.DELAY_IN_SEC]]);
            }
            var success = _tecThermal.Close(delay);

            return new CommandMessage(CommandType.TEC_CLOSE_RESP, (success == true ? StatusCode.OK : StatusCode.ERROR));
        }
        
        private CommandMessage OnTecDisable(CommandMessage cmd)
        {
            // Only turns regulation off; power and port state are left to the close command.
            var success = _tecThermal.EnableControl(false);
            return new CommandMessage(CommandType.TEC_CONTROL_DISABLE_RESP, (success == true) ? StatusCode.OK : StatusCode.ERROR);
        }


        private CommandMessage OnTecReset(CommandMessage cmd)
        {
            var success = false;
            // Without a device parameter no reset is attempted and the reply is ERROR.
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.TEMPERATUREDEVICE]))
            {
                TemperatureControlDevice temp_dev = Serialization.FromJson<TemperatureControlDevice>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.TEMPERATUREDEVICE]]);
                success = _tecThermal.Reset(temp_dev);
            }
            return new CommandMessage(CommandType.TEC_RESET_RESP, (success == true) ? StatusCode.OK : StatusCode.ERROR);
        }
        #endregion Advanced commands

        #region parameter commands
        private CommandMessage OnTecWriteParam(CommandMessage cmd)
        {
            StatusCode code = StatusCode.ERROR;
            // All three keys must be present, with the parameter taken from the object map and the
            // value and device from the string map. Otherwise the code stays ERROR.
            if (cmd.CommandParamObjects.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM]) &&
                                cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAMVAL]) &&
                                cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.TEMPERATUREDEVICE]))
            {
                var param = (ITecParam)cmd.CommandParamObjects[ApiConstants.apiKeys[ParamsId.PARAM]];
                var temp_dev = Serialization.FromJson<TemperatureControlDevice>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.TEMPERATUREDEVICE]]);
                float val;
                // The value is parsed with NumberStyles.Any and the invariant culture, so "25.5"
                // gives 25.5 and "1,000.5" gives 1000.5. Text that fails to parse leaves the code
                // at ERROR.
                if (float.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.PARAMVAL]], NumberStyles.Any, CultureInfo.InvariantCulture, out val))
                {
                    if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.INSTANCE]))
                    {
                        // The instance is optional. byte.Parse throws for text outside 0 to 255,
                        // for example "256".
                        var instance = byte.Parse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.INSTANCE]]);
                        code = _tecThermal.SetParameterInstance(temp_dev, param, instance, val) ? StatusCode.OK : StatusCode.ERROR;
                    }
                    else
                    {
                        code = _tecThermal.SetParameter(temp_dev, param, val) ? StatusCode.OK : StatusCode.ERROR;
                    }
                }
            }
            return new CommandMessage(CommandType.TEC_WRITE_PARAM_RESP, code);
        }

        /// <summary>
        /// A single parameter, a parameter list or both can be read for one device. When a list is
        /// given, its loop resets success to true, so the list result alone decides the status even
        /// if the single read failed.
        /// </summary>
        private CommandMessage OnTecReadParameters(CommandMessage cmd)
        {
            TemperatureControlDevice temp_dev = null;
            ITecParam param = null;
            List<ITecParam> paramList = null;
            var success = false;

            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.TEMPERATUREDEVICE]))
            {
                temp_dev = Serialization.FromJson<TemperatureControlDevice>(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.TEMPERATUREDEVICE]]);
            }

            if (cmd.CommandParamObjects.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAM]))
            {
                param = (ITecParam)cmd.CommandParamObjects[ApiConstants.apiKeys[ParamsId.PARAM]];
            }

            if (cmd.CommandParamObjects.ContainsKey(ApiConstants.apiKeys[ParamsId.PARAMLIST]))
            {
                paramList = (List<ITecParam>)cmd.CommandParamObjects[ApiConstants.apiKeys[ParamsId.PARAMLIST]];
            }

            Tuple<ITecParam, float[]> parameterVals = null;
            List<Tuple<ITecParam, float[]>> parameterVals2 = null;
            if ((temp_dev != null) && (param != null))
            {
                // The out call must assign its own array, so this preallocated array is replaced.
                var paramValue = new float[2];
                success = _tecThermal.GetParameter(temp_dev, param, out paramValue);
                parameterVals = new Tuple<ITecParam, float[]>(param, paramValue);
            }

            if ((temp_dev != null) && (paramList != null))
            {
                success = true;
                parameterVals2 = new List<Tuple<ITecParam, float[]>>();
                foreach (var item in paramList)
                {
                    var paramValue = new float[2];
                    // &= keeps reading every item after a failure but turns the overall result
                    // false. An empty list reads nothing and gives OK.
                    success &= _tecThermal.GetParameter(temp_dev, item, out paramValue);
                    parameterVals2.Add(new Tuple<ITecParam, float[]>(item, paramValue));
                }
            }

            var response = new CommandMessage(CommandType.TEC_READ_PARAM_RESP, (success == true ? StatusCode.OK : StatusCode.ERROR));
            if (success)
            {
                // The original device JSON is echoed back. success can only be true when the
                // device key was present, so this lookup finds it.
                response.CommandParams.Add(ApiConstants.apiKeys[ParamsId.TEMPERATUREDEVICE], cmd.CommandParams[ApiConstants.apiKeys[ParamsId.TEMPERATUREDEVICE]]);
                if (parameterVals != null)
                    response.CommandParamObjects.Add(ApiConstants.apiKeys[ParamsId.PARAMVAL], parameterVals);
                if (parameterVals2 != null)
                    response.CommandParamObjects.Add(ApiConstants.apiKeys[ParamsId.PARAMLISTVAL], parameterVals2);
                // The response is stamped with local time, including its offset.
                response.CommandParamObjects.Add(ApiConstants.apiKeys[ParamsId.TIME], DateTimeOffset.Now);
            }
            return response;
        }

        #endregion parameter commands

        /// <summary>
        /// Always answers OK. When a value is missing or fails to parse, TryParse leaves 0 and
        /// nothing fails.
        /// </summary>
        private CommandMessage OnTecSetOutputStage(CommandMessage cmd)
        {
            int setTemperature;
            int thermalOutput = 0;
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.TEC_SETTEMPERATURE]))
            {
                int.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.TEC_SETTEMPERATURE]], NumberStyles.Any, CultureInfo.InvariantCulture, out setTemperature);
            }
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.TEC_READOUTPUTPOWER]))
            {
                int.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.TEC_READOUTPUTPOWER]], NumberStyles.Any, CultureInfo.InvariantCulture, out thermalOutput);
            }

            BranoTro.MessagingInterfaces.StatusCode statusCode = StatusCode.OK;
            return new CommandMessage(CommandType.TEC_SET_OUTPUT_STAGE_RESP, statusCode);
        }
        #endregion Command Handlers

        // Celsius = Kelvin - 273
        private decimal Kelvin2Celsius(decimal kelvin)
        {
            // Uses an offset of 273 rather than 273.15, so 300 K gives 27 °C.
            return kelvin - (decimal)273.0;
        }

        // Kelvin = Celsius + 273
        private decimal Celsius2Kelvin(decimal celsius)
        {
            // Same 273 offset as the reverse conversion, so 25 °C gives 298 K and a round trip
            // returns the input exactly.
            return celsius + (decimal)273.0;
        }


        // Celsius = 5 * (Fahrenheit - 32) / 9
        private decimal Fahrenheit2Celsius(decimal fahrenheit)
        {
            // The subtraction and multiplication happen before the division in decimal. For
            // example, 212 °F gives 5 × 180 / 9 = 100 °C, and 100 °F gives 340 / 9 ≈ 37.78 °C.
            return (decimal)5.0 * (fahrenheit - (decimal)32.0) / (decimal)9.0;
        }

        // Fahrenheit = Celsius * 9 / 5 + 32
        private decimal Celsius2Fahrenheit(decimal celsius)
        {
            // For example, 100 °C gives 100 × 9 / 5 + 32 = 212 °F.
            return celsius * (decimal)9.0 / (decimal)5.0 + (decimal)32;
        }
    }
}
