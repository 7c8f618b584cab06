/*
 * Wraps the housing hardware of one instrument: the door, enclosure fan, status LED and LCD
 * backlight, all taken from the concrete InstrumentControl at construction. Initialize starts the
 * devices in a fixed order and shows the initialization LED color as soon as the LED is up. It
 * throws if any device reports failure. Close releases only the door and fan. SetDisplayState
 * keeps the backlight in step with the LED color. IsInitialized is the shared state that lets
 * Close skip work when nothing was started.
 */
using BranoTro.Common.DataModel;
using BranoTro.DAQmx;
using BranoTro.ExceptionHandler;
using log4net;
using BranoTro.DerivedDevices;
using BrineTo.DataModel;

namespace BranoTro.InsControl
{
    public class HousingLx : IHousingLx
    {
        #region Private Fields

        private IInstrumentControl _insControl;
        private DoorControl _doorCntr;
        private IDoorLx _doorLx;
        private IEnclosureFanLx _enclosureFanLx;
        private HousingModuleData _housingData;
        private INIDriver _nI6001Driver;
        private IStatusLED _statusLED;
        private ILCDBacklight _LCDBacklight;
        private readonly ILog LCLog = LogManager.GetLogger("FunctModule");

        #endregion Private Fields

        // Properties
        #region Public Properties

        /************************************
        * IsInitialized Property
        *************************************/
        /// <summary>
        /// IsInitialized
        /// </summary>
        public bool IsInitialized { get; private set; }

        /************************************
        * IsDoorOpen Property
        *************************************/
        /// <summary>
        /// IsDoorOpen
        /// </summary>
        public bool IsDoorOpen
        {
            get
            {
                // True only when a door object exists and its state is exactly CLOSED_AND_LATCHED;
                // the null-conditional makes a missing door compare as false instead of throwing.
                return _doorLx?.DoorState == DoorState.CLOSED_AND_LATCHED;
            }
        }

        #endregion PublicProperties

        // Methods
        #region Constructors
        /// <summary>
        /// HousingLx
        /// </summary>
        public HousingLx(IInstrumentControl control)
        {
            _insControl = control;
            // The casts require the passed control to be the concrete InstrumentControl, so any
            // other IInstrumentControl implementation throws InvalidCastException here; each
            // device reference is read once and kept in a field.
            _doorCntr = ((InstrumentControl)_insControl).DoorControl;
            _doorLx = _doorCntr.DoorLx;

            _enclosureFanLx = ((InstrumentControl)_insControl).EnclosureFanControl.EnclosureFanLx;

            _nI6001Driver = ((InstrumentControl)_insControl).DigitalIOControl.NI6001Driver;

            _statusLED = ((InstrumentControl)_insControl).StatusLEDControl.StatusLed;
            _LCDBacklight = ((InstrumentControl)_insControl).LCDBacklightControl.LCDBacklight;
            // Stays false until Initialize succeeds, which lets Close return early on a housing
            // that was never initialized.
            IsInitialized = false;
        }
        #endregion Constructors

        #region IHousingLx Implementation
        /// <summary>
        /// SetModuleData
        /// </summary>
        /// <param name="moduleData">The module data.</param>
        public void SetModuleData(HousingModuleData moduleData)
        {
            _housingData = moduleData;
        }

        /// <summary>
        /// Initialize
        /// </summary>
        /// <returns>Returns flag that indicates if the operation was successful or not.</returns>
        public bool Initialize()
        {
            bool success = false;

            // The LED starts first so that the initialization color can be shown while the
            // remaining devices start.
            success = _statusLED.Initialize();

            // Test underway
            SetDisplayState(LEDColorType.Initialization);

            // define LCDBacklight
            success &= _LCDBacklight.Initialize();

            // &= is the non-short-circuit bool AND, so every later device's Initialize still runs
            // after an earlier failure; success ends true only if all four calls returned true.
            success &= _doorLx.Initialize();
            success &= _enclosureFanLx.Initialize();

            IsInitialized = success;

            // A failure surfaces as an exception, so whenever this method returns normally it
            // returns true.
            if (!IsInitialized)
            {
                throw new BranoTroException(SolmetoErrorCodes.DeviceModuleError,
                    "Module initialization failed.");
            }

            LCLog.Debug("Housing Module Initialize completed");

            return success;
        }

        /// <summary>
        /// Close
        /// </summary>
        /// <returns>Returns flag that indicates if the operation was successful or not.</returns>
        public bool Close()
        {
            // Calling Close a second time, or before Initialize, does nothing and still reports
            // success.
            if (!IsInitialized)
            {
                return true;
            }

            // Only the door and fan are closed; the status LED and backlight are left as they are.
            _doorLx.Close();
            _enclosureFanLx.Close();

            IsInitialized = false;

            return true;
        }

        /// <summary>
        /// Home
        /// </summary>
        /// <returns>Returns flag that indicates if the operation was successful or not.</returns>
        public bool Home()
        {
            // The fan's TurnOn result is discarded, so Home reports success whatever the fan
            // returns.
            _enclosureFanLx.TurnOn();
            
            return true;
        }

        /// <summary>
        /// SetDisplayState
        /// </summary>
        /// <param name="colorType">LEDColorType</param>
        /// <returns> success</returns>
        public bool SetDisplayState(LEDColorType colorType)
        {
            // Without a status LED nothing changes, not even the backlight.
            if (_statusLED == null)
            {
                return false;
            }

            // Only the Idle color puts the backlight into idle mode; every other color, including
            // Initialization, makes it active before the LED color is applied.
            if (colorType == LEDColorType.Idle)
            {
                _LCDBacklight.Idle();
            }
            else
            {
                _LCDBacklight.Active();
            }
            return  _statusLED.SetLEDColorByType(colorType);
        }

        /// <summary>
        /// Both fan methods pass the fan's own result through unchanged.
        /// </summary>
        public bool TurnOnEnclosureFan()
        {
            return _enclosureFanLx.TurnOn();
        }

        public bool TurnOffEnclosureFan()
        {
            return _enclosureFanLx.TurnOff();
        }
        #endregion IHousingLx Implementation
    }
}
