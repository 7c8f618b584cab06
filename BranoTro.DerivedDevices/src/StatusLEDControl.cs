/*
 * Exposes the status LED as a command processor: each incoming command type is mapped to a handler
 * that calls StatusLED and answers with the matching reply type and status. The constructor takes
 * the FTDI device from the shared FTDIControl instance, builds the StatusLED with this control as
 * its device source, and loads its color table from the system configuration. RGB requests mark
 * the LED as solid, while color-type requests clear that flag so the pulse loop started by
 * StatusLED is not cancelled by its own writes.
 */
using BrineTo.DataModel;
using BranoTro.Common.DataModel;
using BranoTro.ExceptionHandler;
using BranoTro.FTDI;
using BranoTro.MessagingInterfaces;
using System;
using System.Linq;

namespace BranoTro.DerivedDevices
{
    public class StatusLEDControl : BaseCommandProcessor
    {
        private IStatusLED _statusLed;
        private IFtdiDevice _ftdiDevice;

        public bool IsConnectionOK { get; set; }

        public IStatusLED StatusLed
        {
            get { return _statusLed; }
        }

        public IFtdiDevice FtdiDevice
        {
            get { return _ftdiDevice; }
        }

        public StatusLEDControl(IInstrumentControl theCtl,  InstrumentData instrumentData)
            : base("Status LED Control", theCtl, instrumentData)
        {
            // StatusLED reads the device back through FtdiDevice on each access, so this field is
            // what all LED register traffic uses.
            _ftdiDevice = FTDIControl.MyControl.FtdiDevice;
            _statusLed = new StatusLED(this);
            _statusLed.SetupModuleData(theCtl.SystemConfig.StatusLED);

            CreateDelegates();
        }

        public override void CreateDelegates()
        {

            command_dictionary.Add((int)CommandType.STATUS_LED_OPEN, OnStatusLedOpen);
            command_dictionary.Add((int)CommandType.STATUS_LED_CLOSE, OnClose);
            command_dictionary.Add((int)CommandType.STATUS_LED_SET_RGB_LIGHT, OnSetRgbValue);
            command_dictionary.Add((int)CommandType.STATUS_LED_SET_TYPE_COLOR, OnSetLEDColorByType);

        }

        /// <summary>
        /// Returns true only when Initialize succeeds and IsInitialized then confirms it.
        /// IsConnectionOK mirrors the outcome.
        /// </summary>
        private bool StatusLedOpenCOMPort()
        {
            bool retValue = false;
            IsConnectionOK = _statusLed.Initialize();          
            if (IsConnectionOK)
            {
                IsConnectionOK = _statusLed.IsInitialized;
                if (IsConnectionOK)
                {
                    retValue = true;
                }
            }
            return retValue;
        }
 

        private CommandMessage OnStatusLedOpen(CommandMessage cmd)
        {
            StatusCode status = StatusCode.Fail;

            // Initialize may throw BranoTroException, which is not caught here and leaves the
            // handler without a reply.
            IsConnectionOK = _statusLed.Initialize();
            if (IsConnectionOK)
            {
                status = StatusCode.OK;
            }
                

            return new CommandMessage(CommandType.STATUS_LED_OPEN_RE, status);
        }

        private CommandMessage OnClose(CommandMessage cmd)
        {
            StatusCode status = StatusCode.Fail;

            if (_statusLed.Close())
            {
                status = StatusCode.OK;
            }

            return new CommandMessage(CommandType.STATUS_LED_CLOSE_RE, status);
        }
        /// <summary>
        /// Each color key is optional and defaults to 0. Text that fails to parse under the
        /// invariant culture raises an ArgumentException instead of a Fail reply. The percentage
        /// defaults to 1.0.
        /// </summary>
        private CommandMessage OnSetRgbValue(CommandMessage cmd)
        {
            StatusCode status = StatusCode.Fail;

            int red = 0, green=0, blue =0;
            double percent = 1.0;
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.STATUS_LED_RED_VALUE]))
            {
                if (int.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.STATUS_LED_RED_VALUE]], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out int val))
                {
                    red = val;
                }
                else
                {
                    throw new ArgumentException("Wrong status LED red value.");
                }
            }
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.STATUS_LED_GREEN_VALUE]))
            {
                if (int.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.STATUS_LED_GREEN_VALUE]], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out int val))
                {
                    green = val;
                }
                else
                {
                    throw new ArgumentException("Wrong status LED green value.");
                }
            }
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.STATUS_LED_BLUE_VALUE]))
            {
                if (int.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.STATUS_LED_BLUE_VALUE]], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out int val))
                {
                    blue = val;
                }
                else
                {
                      throw new ArgumentException("Wrong status LED blue value.");
                }
            }
            if (cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.STATUS_LED_DISPLAY_PERCENTAGE]))
            {
                if (!double.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.STATUS_LED_DISPLAY_PERCENTAGE]], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out percent))
                {
                    throw new ArgumentException("Wrong status LED display percentage value.");
                }


            }

            // Marking the LED solid makes SetRGBValue cancel any pulse loop before writing these
            // values.
            _statusLed.IsSolid = true;
            // Only a percentage below 1 is applied: the values are run through a Custom
            // StatusColor and its GetModulatedColor result replaces the raw components. A value of
            // 1 or more leaves the components unchanged.
            if (percent < 1)
            {
                StatusColor color = new StatusColor(LEDColorType.Custom, red, green, blue, percent, true);
                var tempColor = color.GetModulatedColor();
                red = tempColor.R;
                green = tempColor.G;
                blue = tempColor.B;
            }
            if (_statusLed.SetRGBValue(red, green, blue))
            {
                status = StatusCode.OK;
            }
            string key = ApiConstants.apiKeys[ParamsId.STATUS_LED_DISPLAY_COLOR];           
            CommandMessage retMsg = new CommandMessage(CommandType.STATUS_LED_SET_RGB_LIGHT_RE, status);
            // The display-color parameter is echoed unchanged in the reply when present; a null
            // value is sent back as an empty string.
            if (cmd.CommandParams.ContainsKey(key))
            {
                retMsg.CommandParams.Add(key, cmd.CommandParams[key]?? "");
            }
            return retMsg;
        }

        private CommandMessage OnSetLEDColorByType(CommandMessage cmd)
        {
            StatusCode status = StatusCode.Fail;

            LEDColorType colorType = LEDColorType.Custom;
            if(cmd.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.STATUS_LED_COLOR_TYPE]))
            {
                // A missing or unparseable type leaves the status at Fail without touching the
                // LED. Enum.TryParse is case-sensitive here and also accepts numeric strings.
                if (Enum.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.STATUS_LED_COLOR_TYPE]], out colorType))
                {
                    colorType = (LEDColorType)Enum.Parse(typeof(LEDColorType), cmd.CommandParams[ApiConstants.apiKeys[ParamsId.STATUS_LED_COLOR_TYPE]]);
                    // Cleared so that the pulse loop's own SetRGBValue calls do not cancel the
                    // loop they run in.
                    _statusLed.IsSolid = false;
                    if (_statusLed.SetLEDColorByType(colorType))
                    {
                        status = StatusCode.OK;
                    }
                }
            }

       
            return new CommandMessage(CommandType.STATUS_LED_SET_TYPE_COLOR_RE, status);
        }
    }
}
