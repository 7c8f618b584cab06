using System;
using System.Threading;
using log4net;
using BrineTo.DataModel;
using BranoTro.ExceptionHandler;
using BranoTro.FTDI;

namespace BranoTro.DerivedDevices
{
   
    /// <summary>
    /// Primary driver used to control LCD screen brightness via I2C commands to PWM chip. 
    /// </summary>
    public class PCA9633LCDBacklight : ILCDBacklight
    {

        /// <summary>
        /// Bit values for the MODE1 register. Each name matches a single bit, so values are
        /// combined with bitwise OR.
        /// </summary>
        [Flags]
        private enum Mode1 : int
        {
            AI2 = 0x80,
            AI1 = 0x40,
            AI0 = 0x20,
            SLEEP = 0x10,
            SUB1 = 0x08,
            SUB2 = 0x04,
            SUB3 = 0x02,
            ALL_CALL = 0x01
        }

        /// <summary>
        /// Bit values for the MODE2 register. OUTNE spans two bits (0x03), so it is a two-bit field
        /// rather than a single flag.
        /// </summary>
        [Flags]
        private enum Mode2 : int
        {
            DMBLINK = 0x20,
            INVRT = 0x10,
            OCH = 0x08,
            OUTDRV = 0x04,
            OUTNE = 0x03
        }

        /// <summary>
        /// Immutable triple of address, status and value. Every property is set once in the
        /// constructor.
        /// </summary>
        public class LCDResponse
        {
            public LCDResponse(char address, char status, int value)
            {
                Address = address;
                Status = status;
                Value = value;
            }

            public int Value { get; }

            public char Address { get; }

            // address, value, result
            public char Status { get; }
        }

        // All values below taken from PCA9633 data sheet

        // Mode 1 Register Bit Definitions
        private const byte MODE_1 = 0x00;

        // Mode 2 Register Bit Definitions
        private const byte MODE_2 = 0x01;

        // Name: PWM0 ..PWM4
        // Description: PWM0 Register
        // Description: 8-bit individual PWM control for LED
        // Bit 7 – 0 : Intensity control duty cycle from 0 – 255/256
        // Default value: 0x00
        private const byte PWM0 = 0x02;
        private const byte PWM1 = 0x03;
        private const byte PWM2 = 0x04;
        private const byte PWM3 = 0x05;

        // Register in datasheet but not sure what functionality it provides
        private const byte GRPPWM = 0x06;
        private const byte GRPFREQ = 0x07;

        // Name: LEDOUT
        // Description: LED Driver Output State
        // Bit 7-6     11          LDR3 (OUT3 controlled by PWM3)
        // Bit 5-4     11          LDR2 (OUT2 controlled by PWM2)
        // Bit 3-2     11          LDR1 (OUT1 controlled by PWM1)
        // Bit 1-0     11          LDR0 (OUT0 controlled by PWM0)
        private const byte LEDOUT = 0x08;

        // Name: SUBADR1,2,3
        // Description: I2C-bus subaddress 1-3
        // value: default value is E0h, E2h and E4h
        private const byte SUBADR1 = 0x09;
        private const byte SUBADR2 = 0x0A;
        private const byte SUBADR3 = 0x0B;

        // Name: ALLCALLADDR
        // Description: LED All Call I2C-bus address
        // value: default value is E0h
        private const byte ALLCALLADDR = 0x0C;

        // Name: Starting conditions
        // Description: OK
        // Value: 00000000b
        // NOTE: In the datasheet the meaning of the register is not very clear
        private byte _mode1;

        // Name: Starting conditions
        // Description: OK
        // Value: 00010100b
        // NOTE: In the datasheet the meaning of the register is not very clear
        private byte _mode2 = 0x14;

        /// <summary>
        /// Becomes true only when all three setup register writes succeed in Initialize. Close
        /// resets it, and nothing else does.
        /// </summary>
        private bool _isInitialized;

        private readonly ILog LCLog = LogManager.GetLogger("HdwDev");
        private LCDModuleData _LCDData;
        private LCDBacklightControl _lcdBacklightControl;
        private IFtdiDevice ftdiDevice => _lcdBacklightControl.FtdiDevice;

        /// <summary>
        /// 7-bit address. The FTDI layer is given it unshifted, so any read/write bit is handled
        /// below this class.
        /// </summary>
        private const byte LCDAddress = 0x15; // 0x15 is the device (7 bits). The 8th bit tells the chip if it is a read or a write command.
        private const int MaxDutyCycle = 255; // Setting of 255 means no gaps between on and off states.
        private const int MaxBrightnessPercent = 100;
        private const int MinBrightnessPercent = 0;

        /// <summary>
        /// Starts at 0 and changes only after a successful register write. SetBrightnessValue
        /// compares against it and skips the write when the value is unchanged.
        /// </summary>
        private int _currentBrightnessPercent;
        public const int DefaultBrightnessPercent = 50;
        /// <summary>
        /// Step used by Dim and Brighten. From 50%, for example, one Dim gives 40% and one Brighten
        /// gives 60%.
        /// </summary>
        public const int BrightnessPercentInterval = 10;

        private int CurrentBrightnessPercent => _currentBrightnessPercent;

        #region ILCDBrightness Members
        /// <summary>
        /// Sets up the command processor.  Called by constructor or outside code.
        /// </summary>
        /// <param name="control"></param>
        public PCA9633LCDBacklight(BaseCommandProcessor control)
        {
            // Initialize instance data
            _lcdBacklightControl = (LCDBacklightControl) control;
            _isInitialized = false;
        }

        /// <summary>
        /// Read only Initialized state.
        /// </summary>
        public bool IsInitialized => _isInitialized;

        public void SetupModuleData(LCDModuleData moduleData)
        {
            _LCDData = moduleData;
        }

        /// <summary>
        /// Initializes the driver(class) the operates the device.
        /// 
        /// Intended use: Call once during program initialization to initiate controlled communications 
        /// with actual hardware. Only then device specific commands are actually
        /// executed. Before the initialize function is called no communication with hardware is performed.
        /// </summary>
        /// <returns></returns>
        public bool Initialize()
        {
            // When the module is not operational, report success without touching hardware, so
            // callers don't have to special-case a missing backlight.
            if (!_LCDData.Operational)
            {
                return true;
            }

            if (_isInitialized)
            {
                return true;
            }

            // Runs on every call that is not yet initialized, including retries after a failed
            // attempt.
            ftdiDevice.Initialize();

            var result = false;
            var mode1 = _mode1;
            var mode2 = _mode2;
            const byte ledDriverState = 0x80; // 1000 0000 output for all to group PWM

            try
            {
                result = ftdiDevice.SetRegister(LCDAddress, MODE_1, mode1);
                // The &= means a single failed write leaves result false, but the later writes are
                // still attempted.
                result &= ftdiDevice.SetRegister(LCDAddress, MODE_2, mode2);
                result &= ftdiDevice.SetRegister(LCDAddress, LEDOUT, ledDriverState);

                _isInitialized = result;

                if (result)
                {
                    // The default brightness is written only after _isInitialized is set.
                    // Otherwise SetBrightness would call Initialize again.
                    SetBrightness(DefaultBrightnessPercent);
                }
            }
            catch (Exception ex)
            {
                throw new BranoTroException(SolmetoErrorCodes.DriverInitializeError, ex.Message, ex);
            }

            // A false result throws instead of returning false, so callers never see a false
            // return from this method.
            if (!_isInitialized)
            {
                throw new BranoTroException(SolmetoErrorCodes.DriverInitializeError, "Can't initialize LCD backlight", null);
            }
            return result;
        }


        // Nothing to do on shutdown. No connection.
        public bool Close()
        {
            // No hardware is touched. The chip keeps its last brightness, and the next
            // SetBrightness call reinitializes it.
            _isInitialized = false;

            return true;
        }

        /// <summary>
        /// Throws if not initialized, unlike SetBrightness, which initializes on demand. The result
        /// is clamped at 0% by SetBrightnessValue.
        /// </summary>
        public bool Dim()
        {
            if (!IsInitialized)
            {
                throw new BranoTroException(SolmetoErrorCodes.DriverInitializeError, "LCD backlight not initialized", null);
            }

            var currentPercent = _currentBrightnessPercent;
            // Stepping below zero is allowed here because clamping happens later. For example, 5 -
            // 10 = -5, which becomes 0.
            var newPercent = currentPercent - BrightnessPercentInterval;

            return SetBrightness(newPercent);
        }

        public bool Brighten()
        {
            if (!IsInitialized)
            {
                throw new BranoTroException(SolmetoErrorCodes.DriverInitializeError, "LCD backlight not initialized", null);
            }

            var currentPercent = _currentBrightnessPercent;
            var newPercent = currentPercent + BrightnessPercentInterval;

            return SetBrightness(newPercent);
        }

        public int GetBrightness()
        {
            return CurrentBrightnessPercent;
        }

        /// <summary>
        /// Convert percentage into value that is understood by I2C driver on LCD/BLK. Then send it.
        /// </summary>
        /// <param name="percentage">0.0 to 100.0 percent</param>
        /// <returns>true or false</returns>
        public bool SetBrightness(int percentage)
        {
            if (!_LCDData.Operational)
            {
                return true;
            }

            if (!_isInitialized)
            {
                // Initialize either succeeds or throws. Execution continues here only with the
                // chip set up, or with a non-operational module, which returned earlier.
                Initialize();
            }

            return SetBrightnessValue(percentage);
        }
        
        
        /// <summary>
        /// The fade runs on a thread-pool thread, so the caller returns immediately. Active can
        /// interrupt the fade through IsActive.
        /// </summary>
        public void Idle()
        {
            ThreadPool.QueueUserWorkItem((func) =>
            {
                FadeToIdle();
            });
        }

        public void Active()
        {
            // The lock is held during the sleep, so FadeToIdle blocks at its own lock until Active
            // releases it. The loop then sees IsActive = true and stops.
            lock (lockActive)
            {
                if (!IsActive)
                {
                    IsActive = true;

                    // Minor delay to allow the FadeToIdle code to see the state change and abort.
                    Thread.Sleep(200);
                }

                // Applied even when the display was already active. An equal value is ignored by
                // SetBrightnessValue.
                SetBrightness(_LCDData.ActiveBrightness);
            }
        }
        #endregion

        #region Supporting Methods

        /// <summary>
        /// Shared with the fade thread. Every read and write happens under lockActive.
        /// </summary>
        private bool IsActive = true;
        private object lockActive = new object();

        private int RestrictBrightnessPercentage(int percentage)
        {
            // Clamps to 0..100. For example, -5 becomes 0 and 110 becomes 100.
            return Math.Min(Math.Max(percentage, MinBrightnessPercent), MaxBrightnessPercent);
        }

        private bool SetBrightnessValue(int percentage)
        {
            // Only PWM3 is driven. The other channels stay at their chip values.
            const byte BlueRegister = PWM3;
            const byte RegisterToSet = BlueRegister;
            var result = false;

            try
            {
                percentage = RestrictBrightnessPercentage(percentage);

                if (percentage == _currentBrightnessPercent)
                {
                    return true;
                }

                // This is a conversion from 0 to 100 percent into a 0 to 255 value that has meaning to I2C registers.
                // It should be embedded in a lower level routine, not this one, because it is specific to the I2C controller being used.
                // Like you would use a translator for a foreign language.
               
                var value = (byte) ((percentage*MaxDutyCycle)/MaxBrightnessPercent);
                result = ftdiDevice.SetRegister(LCDAddress, RegisterToSet, value);

                if (result)
                {
                    _currentBrightnessPercent = percentage;
                }
                else
                {
                    // This throw is caught by the catch below and rewrapped with the same error
                    // code, so the caller receives a nested exception.
                    throw new BranoTroException(SolmetoErrorCodes.CantSetLCDBrightness, $"Failure to set LCD screen brightness to {percentage}%", null);
                }
            }
            catch (Exception ex)
            {
                throw new BranoTroException(SolmetoErrorCodes.CantSetLCDBrightness, ex.Message, ex);
            }

            return result;
        }

        private void FadeToIdle()
        {
            lock (lockActive)
            {
                IsActive = false;
            }

            try
            {
                var current = CurrentBrightnessPercent;
                // Steps down one percent per iteration. For example, fading from 50 to an idle
                // level of 10 takes 40 steps, about 4 seconds.
                while (current > _LCDData.IdleBrightness)
                {
                    // The first write equals the current value and is skipped. The idle level
                    // itself is never written by this loop.
                    SetBrightness(current);

                    // Arbitrary timing of 0.1 s per step plus execution time
                    Thread.Sleep(100);

                    current--;

                    lock (lockActive)
                    {
                        // Active sets IsActive back to true, which ends the fade early.
                        if (IsActive)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Runs on a pool thread, so exceptions are logged and swallowed. Otherwise an
                // unhandled exception there would end the process.
                LCLog.Error($"FadeToIdle Error {ex.Message}", ex);
            }
        }

        #endregion
    }

}
