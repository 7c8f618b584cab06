/*
 * Drives the RGB status LED through LED driver chips on an FTDI-attached register bus, reached
 * through the owning StatusLEDControl. Initialize configures the first driver, probes a second
 * address, and switches to four-driver mode when the extra drivers answer. Colors are written
 * channel by channel to every present driver under a static lock. A color type is either written
 * once or animated by a thread-pool loop that sweeps brightness until the shared
 * CancellationTokenSource is cancelled. SetLEDColorByType and SetRGBValue cancel that source and
 * wait 500 ms so the loop stops before new values are written.
 */
using BrineTo.DataModel;
using BranoTro.Common.DataModel;
using BranoTro.ExceptionHandler;
using log4net;
using System;
using System.Drawing;
using System.Threading;

namespace BranoTro.DerivedDevices
{
    /// <summary>
    /// StatusLEDControl creates one instance per control and hands itself in as the source of the
    /// FTDI device.
    /// </summary>
    public class StatusLED : IStatusLED
    {
        private StatusLEDControl _statusLEDControl;
        private bool _isInitialized;
        private bool _isConnected;
        private StatusLEDModuleData _statusLEDModuleData;
        // how long will I wait for a command response without timing out
        private const int cmd_response_timeout_ms = 2000;
        /// <summary>
        /// Shared with the pulse loop, which copies the token when it starts. Cancelling it is the
        /// only way that loop ends short of an exception.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Set only by ConfigureLED. It decides whether channel writes go to all four driver
        /// addresses and how the middle red and blue channels are mapped.
        /// </summary>
        private bool _fourLEDDrivers = false;
        private readonly ILog LCLog = LogManager.GetLogger("HdwDev");
        private LEDColorType _ledColorType = LEDColorType.Off;
        // i2c addresses for status LED
        public const byte LEDAddress = 0x32;
        public const byte LEDAddress2 = 0x34;
        public const byte LEDAddress3 = 0x33;
        public const byte LEDAddress4 = 0x35;

        public const byte ChipEnableRegister = 0x00;
        public const byte ChipEnableValue = 0x40;       // normal operation

        public const byte ChipResetRegister = 0X3D;
        public const byte ChipResetValue = 0X00;

        public const byte ChargePumpRegister = 0x36;
        public const byte ChargePumpValue = 0x4B;       // charge pump is on

        public const byte D9OutRegister = 0x04;
        public const byte D9OutValue = 0xFF;            // 00=sink, ff = no sink

        public const byte OutputsRegister = 0x05;
        public const byte OutputsValue = 0xFF;

        // PWM channel numbers
        public readonly byte[] m_redChannels = { 0x16, 0x19, 0x1C };
        public readonly byte[] m_greenChannels = { 0x17, 0x1A, 0x1D };
        public readonly byte[] m_blueChannels = { 0x18, 0x1B, 0x1E };

        /// <summary>
        /// Resolved on each access through the owning control, so the device must be set on the
        /// control before Initialize or any color write runs.
        /// </summary>
        private BranoTro.FTDI.IFtdiDevice ftdiDevice
        {
            get {  return _statusLEDControl.FtdiDevice; }
        }
        public bool IsInitialized { get { return _isInitialized; } }

        public LEDColorType LEDColorType { get { return _ledColorType; } }

        public bool IsSolid { get; set; }


        /// <summary>
        /// The cast requires a StatusLEDControl; any other command processor fails here with an
        /// InvalidCastException.
        /// </summary>
        public StatusLED(BaseCommandProcessor control)
        {
            _statusLEDControl = (StatusLEDControl)control;
            _isConnected = false;
            _isInitialized = false;
            _cts = new CancellationTokenSource();
        }
        ~StatusLED()
        {
            if (_isConnected)
            {
                _isConnected = false;
            }
            _cts.Cancel();
            _cts.Dispose();

        }
        public void SetupModuleData(StatusLEDModuleData moduleData)
        {
            _statusLEDModuleData = moduleData;
        }
        public bool Initialize()
        {
            if (_isInitialized)
            {
                return true;
            }

            // If the FTDI device does not report MPSSE success, the method returns false without
            // throwing and the LED stays uninitialized. Configuration errors and a false
            // configuration result are both raised as CannotInitializeStatusLed.
            ftdiDevice.Initialize();
            // if successful, proceed to additional checks
            if (ftdiDevice.mpsseSuccess)
            {
                try
                {
                    _isInitialized = ConfigureLED();               
                }
                catch (Exception ex)
                {
                    throw new BranoTroException(SolmetoErrorCodes.CannotInitializeStatusLed, ex.Message, ex);

                }
                if (!_isInitialized)
                {
                    throw new BranoTroException(SolmetoErrorCodes.CannotInitializeStatusLed, "Status LED cannot be initialized due to error");
                }
            }
            return _isInitialized;
        }
        public bool Close()
        {
            _isInitialized = false;
            return true;
        }

        /// <summary>
        /// When IsSolid is set, any pulse loop is cancelled and given 500 ms to notice before the
        /// fixed color is written. The int arguments are narrowed to bytes, so in an unchecked
        /// context 300 becomes 44.
        /// </summary>
        public bool SetRGBValue(int red, int green, int blue)
        {
            if (IsSolid)
            {
                _ledColorType = LEDColorType.Custom;
                _cts.Cancel();
                Thread.Sleep(500);
            }
            // The lock object is static, so red, green and blue writes from any instance or from
            // the pulse thread are never interleaved.
            lock (_setColorObject)
            {
                WriteRed((byte)red);
                WriteGreen((byte)green);
                WriteBlue((byte)blue);
            }
            return true;
        }

        public bool SetLEDColorByType(LEDColorType colorType)
        {
            bool ret = false;
            if (!_isInitialized)
            {
                Initialize();
            }
            // Custom returns early because custom colors are set directly through SetRGBValue, not
            // looked up in the module data.
            if (colorType == _ledColorType || colorType == LEDColorType.Custom)
            {
                return true;
            }
            var displayColor = _statusLEDModuleData.StatusLEDTypeAndColors.Find(x => x.DisplayType == colorType);
            if (displayColor == null)
            {
                return false;
            }

            // Stops any running pulse loop and waits 500 ms, giving it time to see the cancelled
            // token before its colors are replaced.
            _cts.Cancel();
            Thread.Sleep(500);
            // Set before the pulse loop is queued, because DoColorWaving looks up its StatusColor
            // by the current LEDColorType.
            _ledColorType = colorType;


            Color mColor = displayColor.GetModulatedColor();

            if (displayColor.IsSolid)
            {
              
                ret = SetRGBValue(mColor.R, mColor.G, mColor.B);
              
            }
            else
            {
                // A fresh token source is needed because the previous one stays cancelled; the
                // loop takes its token from _cts when it starts.
                _cts = new CancellationTokenSource();
                ThreadPool.QueueUserWorkItem(new WaitCallback((object func) => DoColorWaving(this)));
                ret = true;
            }

            LCLog.Info($"SetLEDColorByType: {colorType} / ({mColor.R}, {mColor.G}, {mColor.B}) with result {ret}");
            return ret;           
        }
        /*==== private helpers ===*/
        private bool ConfigureLEDRegisters(byte addr)
        {            
            // The non-short-circuit & makes all five register writes run even when an earlier one
            // fails; the result is true only if all succeed.
            return ftdiDevice.SetRegister(addr, ChipEnableRegister, ChipEnableValue) &
                ftdiDevice.SetRegister(addr, ChipResetRegister, ChipResetValue) &
                ftdiDevice.SetRegister(addr, ChargePumpRegister, ChargePumpValue) &
                ftdiDevice.SetRegister(addr, D9OutRegister, D9OutValue) &
                ftdiDevice.SetRegister(addr, OutputsRegister, OutputsValue);
        }

        /// <summary>
        /// The second address acts as a probe: if it fails, only the first driver's result counts.
        /// If it answers but the third or fourth fails, the result is false, Initialize throws, and
        /// four-driver mode stays off.
        /// </summary>
        private bool ConfigureLED()
        {
            bool ledOk1 = ConfigureLEDRegisters(LEDAddress);
            if (ConfigureLEDRegisters(LEDAddress2))
            {
                // if the two extra LED drivers are present, configure them also
                ledOk1 &= ConfigureLEDRegisters(LEDAddress3);
                ledOk1 &= ConfigureLEDRegisters(LEDAddress4);
                if (ledOk1) 
                {
                    _fourLEDDrivers = true;
                }
            }
            return ledOk1;
        }

        private void WriteRed(byte intensity)
        {
            WriteOneColor(m_redChannels[0], intensity);
            // With a single driver, the middle red and blue channels are swapped: red is written
            // to 0x1B and blue to 0x19. With four drivers each color keeps its own channel.
            if (_fourLEDDrivers)
                WriteOneColor(m_redChannels[1], intensity);
            else
                WriteOneColor(m_blueChannels[1], intensity);
            WriteOneColor(m_redChannels[2], intensity);
        }
        private void WriteGreen(byte intensity)
        {
            WriteOneColor(m_greenChannels[0], intensity);
            WriteOneColor(m_greenChannels[1], intensity);
            WriteOneColor(m_greenChannels[2], intensity);
        }
        private void WriteBlue(byte intensity)
        {
            WriteOneColor(m_blueChannels[0], intensity);
            if (_fourLEDDrivers)
                WriteOneColor(m_blueChannels[1], intensity);
            else
                WriteOneColor(m_redChannels[1], intensity);
            WriteOneColor(m_blueChannels[2], intensity);
        }
        /// <summary>
        /// The same channel register is written on each present driver address. SetRegister return
        /// values are not checked here; only exceptions count as failures.
        /// </summary>
        private void WriteOneColor(byte colorChannel, byte intensity)
        {
            try
            {
                // Failures are wrapped as StatusLedDeviceFailure; in a pulse loop the exception
                // is logged and ends the loop.
                ftdiDevice.SetRegister(LEDAddress, colorChannel, intensity);
                if (this._fourLEDDrivers)
                {
                    ftdiDevice.SetRegister(LEDAddress2, colorChannel, intensity);
                    ftdiDevice.SetRegister(LEDAddress3, colorChannel, intensity);
                    ftdiDevice.SetRegister(LEDAddress4, colorChannel, intensity);
                }          
            }
            catch (Exception ex)
            {
                throw new BranoTroException(SolmetoErrorCodes.StatusLedDeviceFailure, ex.Message, ex);
            }
        }
        static private void DoColorWaving(object led)
        {
            StatusLED sLed = (StatusLED)led;
            try
            {
            CancellationToken token = sLed._cts.Token;
            StatusColor sColor =    sLed._statusLEDModuleData.StatusLEDTypeAndColors.Find(x => x.DisplayType == sLed.LEDColorType);
            double minDisplayValue = sColor.MinDisplayValue;
            double maxDisplayValue = sColor.MaxDisplayValue;
            // Thirty points are spaced evenly in log scale from the minimum to the maximum display
            // value, so both values must be positive. For example, 0.1 to 1.0 gives slopes[0]=0.1,
            // slopes[29]=1.0, and each step is about 1.083 times the last.
            int steps = 30;
            int waveTime = 0;
            // exponentially spaced points between the minimum and the maximum display value
            double[] slopes = new double[steps];
            for (int ix = 0; ix < steps; ix++)
            {
                double t = Math.Log(minDisplayValue) + (Math.Log(maxDisplayValue) - Math.Log(minDisplayValue)) * ix / (steps - 1);
                slopes[ix] = Math.Exp(t);
            }
            // Starting at index 0, the first pass moves straight to 1. The index then climbs to
            // 29, reverses and falls to 0, so the displayed order is 1…29, 28…0, 1…, and the ends
            // are shown once per sweep.
            int which = 0;
            int direction = 1;
            // move back and forth through the slopes array with zero wait time between "frames"
            while (!token.IsCancellationRequested)
            {
                // move to next point based on where we are in the wave
                if (which < (slopes.Length - 1) && which > 0)
                {
                    if (direction == 1)
                        which++;
                    else
                        which--;
                }
                else if (which == 0)
                {
                    direction = 1;
                    which++;
                }
                else if (which == slopes.Length - 1)
                {
                    direction = -1;
                    which--;
                }

                Color showColor = sColor.GetModulatedColor(slopes[which]);
                sLed.SetRGBValue(showColor.R, showColor.G, showColor.B);
                // With waveTime at 0, this only yields the thread, so the sweep speed is set by
                // the register write time.
                Thread.Sleep(waveTime);

            }
            }
            catch (Exception ex)
            {
                sLed.LCLog.Error($"DoColorWaving: pulse loop stopped: {ex.Message}", ex);
            }

        }
        /// <summary>
        /// Static, so every StatusLED instance and pulse thread in the process serializes on this
        /// one object.
        /// </summary>
        static private object _setColorObject = new object();
    }
}
