/*
 * Wraps one digital input on the shared data-acquisition driver as a cartridge-present sensor. The
 * caller constructs it, supplies the port, line and inversion setting through SetupModuleData, and
 * then calls Initialize, which brings up the shared driver if needed, creates the input and takes
 * a first reading. After that, every read of CartridgeState samples the input again and maps it to
 * INSTALLED or REMOVED. Failures surface as BranoTroException with an error code rather than as
 * false return values.
 */
using System;
using System.IO.Ports;

using BrineTo.DataModel;
using BranoTro.ExceptionHandler;
using BranoTro.DAQmx;

using log4net;

namespace BranoTro.DerivedDevices
{
    public class CartridgeLx : ICartridgeLx
    {
        #region Readonly and Constants
        #endregion
        #region Private Members
        private bool _isInitialized;
        private INIDriver _nI6001Driver;
        private DigitalInput1Driver _cartridgePresentReader;
        /// <summary>
        /// Starts as NOT_INITIALIZED and changes only when a sensor read succeeds; a read that
        /// reports failure keeps the previous value.
        /// </summary>
        private CartridgeState _cartridgeState;
        private CartridgeModuleData _cartridgeData;

        #endregion

        #region Public Methods/Properties
        /// <summary>
        /// Checks if hardware/software is initialized and ready to use.
        /// </summary>
        public bool IsInitialized { get { return _isInitialized; } }
        /// <summary>
        /// Each get samples the hardware again. Every exception inside, the not-initialized one
        /// included, is rewrapped as CARTRIDGE_READ_STATE_ERROR with the original as inner
        /// exception, so callers see a single error code.
        /// </summary>
        public CartridgeState CartridgeState
        {
            get
            {
                try
                {
                    // NOT_INITIALIZED holds until the first successful sensor read, which
                    // Initialize makes before it sets the flag.
                    if (_cartridgeState == CartridgeState.NOT_INITIALIZED)
                    {
                        throw new BranoTroException(SolmetoErrorCodes.CARTRIDGE_INIT_FAILURE,
                                "Cartridge must be initialized befoe reading state.", null);
                    }
                    CheckCartridgeState();
                }
                catch (Exception ex)
                {
                    throw new BranoTroException(SolmetoErrorCodes.CARTRIDGE_READ_STATE_ERROR, ex.Message, ex);
                }
                // If GetStatus reports failure without throwing, CheckCartridgeState returns false
                // and this returns the last successful reading.
                return _cartridgeState;

            }
        }

        #endregion

        #region Constructors
        private readonly ILog LCLog = log4net.LogManager.GetLogger("DerivedDev");
        public CartridgeLx(BaseCommandProcessor control)
        {
            _isInitialized = false;
            // The driver instance comes from the shared DigitalIOControl, so another device object
            // may already have initialized it; Initialize checks this before initializing it.
            _nI6001Driver = DigitalIOControl.MyControl.NI6001Driver;
            _cartridgeState = CartridgeState.NOT_INITIALIZED;
        }

        /// <summary>
        /// Must be called before Initialize, which dereferences the stored data; a null here makes
        /// Initialize throw CARTRIDGE_INIT_FAILURE wrapping the NullReferenceException.
        /// </summary>
        public void SetupModuleData(CartridgeModuleData cartridgeData)
        {
            _cartridgeData = cartridgeData;
        }

        #endregion

        #region Methods
        //////////////////////////////////////////////////////////////
        //// Public Method

        //////////////////////////////////////////////////////////////
        //// <summary>
        /// Establish the connection to the cartridge control hardware
        /// </summary>
        /// <returns></returns>
        public bool Initialize()
        {
            // Repeat calls after a success return at once without touching the hardware.
            if (IsInitialized)
            {
                return true;
            }

            // Initialize
            bool success = true;
            try
            {
                LCLog.Debug("Cartridge Initialize...");
                if (! _nI6001Driver.IsInitialized)
                {
                    success = _nI6001Driver.Initialize();
                }
                // The input is created only when the driver came up; on failure the reader is
                // cleared so no half-made reader is kept.
                if (success &&
                    !_nI6001Driver.CreateDigitalInputDevice(_cartridgeData.Port, _cartridgeData.Line,
                        _cartridgeData.Inverted, out _cartridgePresentReader))
                {
                    _cartridgePresentReader = null;
                    success = false;
                }
                LCLog.Debug(string.Format("Cartridge Initialize done. Result = {0}", success));

                if (success)
                {
                    // The first read both proves the input responds and moves the state off
                    // NOT_INITIALIZED, which the CartridgeState getter requires.
                    success = CheckCartridgeState();
                }
                _isInitialized = success;
                if (!_isInitialized)
                {
                    throw new BranoTroException(SolmetoErrorCodes.CARTRIDGE_INIT_FAILURE,
                                "Cartridge is not initialized", null);
                }
            }
            catch (BranoTroException)
            {
                // BranoTroExceptions pass through unchanged so that their specific error codes
                // survive; any other exception becomes an init failure.
                throw;
            }
            catch (Exception ex)
            {
                throw new BranoTroException(SolmetoErrorCodes.CARTRIDGE_INIT_FAILURE, ex.Message, ex);
            }
            // Reaching this line means success is true, so Initialize reports failure only by
            // throwing.
            return success;
        }
        #endregion
        #region Private Helpers/Properties
        //////////////////////////////////////////////////////////////
        //// Private Helpers
        private bool CheckCartridgeState()
        {
            // Stops any read when no reader was created, before the hardware is touched.
            if (_cartridgePresentReader == null)
            {
                throw new BranoTroException(SolmetoErrorCodes.DOOR_INIT_FAILURE,
                            "Cartridge Present reader is not initialized", null);
            }
            bool value = false;
            try
            {
                if (_cartridgePresentReader != null && _cartridgePresentReader.GetStatus(out value))
                {
                    // A true input level maps to INSTALLED and false to REMOVED; the Inverted
                    // setting was handed to the driver when the reader was created, so the level
                    // is used as is here.
                    _cartridgeState = (value == true) ? CartridgeState.INSTALLED : CartridgeState.REMOVED;
                    return true;
                }
            }
            catch (BranoTroException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new BranoTroException(SolmetoErrorCodes.CARTRIDGE_READ_STATE_ERROR, ex.Message, ex);
            }
            // Reached when GetStatus returns false; the stored state is left unchanged.
            return false;
        }
        #endregion
    }
}
