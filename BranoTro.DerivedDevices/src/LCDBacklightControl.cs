/*
 * Routes LCD backlight commands to a PCA9633LCDBacklight and also runs a front-panel button test.
 * The constructor takes the shared FTDI device, builds the backlight object with this control and
 * the LCD configuration, then registers seven handlers. The dim, brighten and get handlers report
 * the level read back from the device. The button test blocks the calling thread while it polls
 * flags in InstrumentData.
 */
using System.Collections.Generic;

using BrineTo.DataModel;
using BranoTro.Common;
using BranoTro.MessagingInterfaces;

namespace BranoTro.DerivedDevices
{
    ////////////////////////////////////////////////////////////////////////////
    //// <summary>
    /// Defines the LCD Backlight device object
    /// </summary>
    public class LCDBacklightControl : BaseCommandProcessor
    {
        #region Members
        private ILCDBacklight _LCDDevice;
        /// <summary>
        /// Taken from the shared FTDIControl in the constructor and exposed through FtdiDevice.
        /// </summary>
        private BranoTro.FTDI.IFtdiDevice _ftdiDevice;
        #endregion

        public ILCDBacklight LCDBacklight
        {
            get { return _LCDDevice; }
        }
        public BranoTro.FTDI.IFtdiDevice FtdiDevice
        {
            get { return _ftdiDevice; }
        }
        public bool IsConnectionOK { get; set; }

        public LCDBacklightControl(IInstrumentControl theCtl, InstrumentData instrumentData) : 
            base("LCD Backlight Control", theCtl, instrumentData )
        {
            // Assigned before the backlight object is created with this, so FtdiDevice already
            // returns the shared device while that object is being set up.
            _ftdiDevice = FTDI.FTDIControl.MyControl.FtdiDevice; 
            _LCDDevice = new PCA9633LCDBacklight(this);
            _LCDDevice.SetupModuleData(theCtl.SystemConfig.LCD);

            CreateDelegates();
        }

        #region Create Command Delegates
        //// <summary>
        /// Initialize the Command Dictionary
        /// Associate the delegates with corresponding command messages
        /// </summary>
        public override void CreateDelegates()
        {
            // Each command maps to one handler; LCD_INITIALIZE is served by OnOpen.
            command_dictionary.Add((int)CommandType.LCD_INITIALIZE, new COMMAND_HANDLER(OnOpen));
            command_dictionary.Add((int)CommandType.LCD_CLOSE, new COMMAND_HANDLER(OnClose));
            command_dictionary.Add((int)CommandType.LCD_DIM, new COMMAND_HANDLER(OnDimCommand));
            command_dictionary.Add((int)CommandType.LCD_BRIGHTEN, new COMMAND_HANDLER(OnBrightenCommand));
            command_dictionary.Add((int)CommandType.LCD_SET_BRIGHTNESS, new COMMAND_HANDLER(OnSetBrightnessCommand));
            command_dictionary.Add((int)CommandType.LCD_GET_BRIGHTNESS, new COMMAND_HANDLER(OnGetBrightnessCommand));
            command_dictionary.Add((int)CommandType.LCD_TEST_BUTTON, new COMMAND_HANDLER(OnTestResponsivenessCommand));
        }
        #endregion

        #region Event Handler Helpers
        private CommandMessage OnOpen(CommandMessage cmd)
        {
            StatusCode result = StatusCode.ERROR;
            if (_LCDDevice.Initialize())
            {
                result = StatusCode.NO_ERROR;
            }

            return new CommandMessage(CommandType.LCD_INITIALIZE_RSP, result);
        }

        private CommandMessage OnClose(CommandMessage cmd)
        {
            StatusCode result = StatusCode.ERROR;
            if (_LCDDevice.Close())
            {
                result = StatusCode.NO_ERROR;
            }

            return new CommandMessage(CommandType.LCD_CLOSE_RSP, result);
        }

        private CommandMessage OnDimCommand(CommandMessage cmd)
        {
            StatusCode result = StatusCode.ERROR;
            if (_LCDDevice.Dim())
            {
                result = StatusCode.NO_ERROR ;
            }

            // The brightness is read after Dim whatever its outcome, so even a failed dim reports
            // the current level.
            CommandMessage response = new CommandMessage(CommandType.LCD_DIM_RSP, result);
            int brightness = _LCDDevice.GetBrightness();
            response.CommandParams.Add(ApiConstants.apiKeys[ParamsId.LCD_BRIGHTNESS], brightness.ToString());

            return response;
        }

        private CommandMessage OnBrightenCommand(CommandMessage cmd)
        {
            StatusCode result = StatusCode.ERROR;
            if (_LCDDevice.Brighten())
            {
                result = StatusCode.NO_ERROR;
            }

            // As with dimming, the reported level is read back after the attempt, whether or not
            // it succeeded.
            CommandMessage response = new CommandMessage(CommandType.LCD_BRIGHTEN_RSP, result);
            int brightness = _LCDDevice.GetBrightness();
            response.CommandParams.Add(ApiConstants.apiKeys[ParamsId.LCD_BRIGHTNESS], brightness.ToString());

            return response;
        }

        private CommandMessage OnSetBrightnessCommand(CommandMessage cmd)
        {
            StatusCode result = StatusCode.ERROR;
            int level = 0;
            // A value that is not an integer leaves the status at ERROR without calling the device
            // or logging; a parsed level is passed on without any range check here.
            if (int.TryParse(cmd.CommandParams[ApiConstants.apiKeys[ParamsId.LCD_BRIGHTNESS]], out level))
            {
                if (_LCDDevice.SetBrightness(level))
                {
                    result = StatusCode.NO_ERROR;
                }
                // Logged whenever the value parses, even when SetBrightness returns false.
                LCLog.Info(string.Format("Set LCD Brightness to {0}.", level));
            }

            CommandMessage response = new CommandMessage(CommandType.LCD_SET_BRIGHTNESS_RSP, result);
            return response;
        }

        private CommandMessage OnGetBrightnessCommand(CommandMessage cmd)
        {
            StatusCode result = StatusCode.ERROR;
            int brightness = _LCDDevice.GetBrightness();
            // A negative reading counts as a failed read but is still sent, so a reading of -1
            // yields status ERROR with the parameter text -1.
            if (brightness >= 0)
            {
                result = StatusCode.NO_ERROR;
            }

            CommandMessage response = new CommandMessage(CommandType.LCD_GET_BRIGHTNESS_RSP, result);
            response.CommandParams.Add(ApiConstants.apiKeys[ParamsId.LCD_BRIGHTNESS], brightness.ToString());
            return response;
        }
        //// <summary>
        /// This command waits for a certain period of
        /// time (30 sec ) between the button test operation and then checks
        /// to see if a button event has been sent by the instrument. If
        /// so, then it returns infromation back to the caller. If button
        /// event has not been sent within the time-out period, it returns
        /// button down as false.
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        private CommandMessage OnTestResponsivenessCommand(CommandMessage cmd)
        {
            // In milliseconds; with 100 ms sleeps the loop makes 30000 / 100 = 300 polls, so a
            // press is seen within about 100 ms and the wait ends after roughly 30 s at most.
            int timeOutPeriod = 30000;
            StatusCode result = StatusCode.ERROR;
            bool buttonDown = false;

            //Tell driver to send out next button status as test
            InstrumentData.TestButton = true; 
            //Wait for specified period checking to see if
            //Button pressed. When timed out, return results.
            for (int counter = 0; counter < (timeOutPeriod / 100); counter++)
            {
                System.Threading.Thread.Sleep(100);
                // A press stops polling at once with NO_ERROR; if none comes, the result is still
                // ERROR after the last poll.
                if (InstrumentData.TestButtonPressed)
                {
                    result = StatusCode.NO_ERROR ;
                    buttonDown = true;
                    break;
                }
            }

            //Tell driver to stop sending test button status
            InstrumentData.TestButton = false;

            //Return response
            CommandMessage response = new CommandMessage(CommandType.LCD_TEST_BUTTON_RSP, result);
            // bool.ToString gives "True" or "False", which is the text the caller receives.
            response.CommandParams.Add(ApiConstants.apiKeys[ParamsId.TEST_BUTTON_PRESSED],
                                                            buttonDown.ToString());
            //Set status flag to false
            InstrumentData.TestButtonPressed = false;
            // Because the pressed flag is cleared after the reply is built, a press from this test
            // does not carry over into the next one.
            return response;
        }
        #endregion
    }
}
