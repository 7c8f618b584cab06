/*
 * Exposes one digital input on the shared data-acquisition driver as a door sensor with open and
 * closed states. SetupModuleData supplies port, line and inversion; Initialize brings up the
 * shared driver if needed, creates the input and takes a first reading; each later DoorState read
 * samples the input again. Close releases the input and clears the initialized flag, so a later
 * Initialize rebuilds it. Failures are reported by throwing BranoTroException with a door error
 * code.
 */
using System;
using System.IO.Ports;

using BrineTo.DataModel;
using BranoTro.ExceptionHandler;
using BranoTro.DAQmx;

using log4net;

namespace BranoTro.DerivedDevices
{
    public class DoorLx : IDoorLx
    {
        #region Readonly and Constants
        #endregion
        #region Private Members
        private bool _isInitialized;
        /// <summary>
        /// Set by casting the constructor argument, so passing any other BaseCommandProcessor
        /// causes an InvalidCastException at construction.
        /// </summary>
        private DoorControl _doorControl;
        private INIDriver _nI6001Driver;
        /// <summary>
        /// Holds the most recent successful reading, NOT_INITIALIZED until the first one, or CLOSED
        /// after Close.
        /// </summary>
        private DoorState _doorState;
        private DoorModuleData _doorData;

        private DigitalInput1Driver _doorStatusReader;

        #endregion

        #region Public Methods/Properties
        /// <summary>
        /// Checks if hardware/software is initialized and ready to use.
        /// </summary>
        public bool IsInitialized { get { return _isInitialized; } }
        /// <summary>
        /// Refuses to read before the first successful sample, then samples again; every exception,
        /// the guard's included, is rewrapped as DOOR_READ_STATE_ERROR with the original as inner
        /// exception.
        /// </summary>
        public DoorState DoorState
        {
            get
            {
                try
                {
                    if (_doorState == DoorState.NOT_INITIALIZED)
                    {
                        throw new BranoTroException(SolmetoErrorCodes.DOOR_INIT_FAILURE,
                                "Door must be initialized before reading state.", null);
                    }

                    CheckDoorState();
                }
                catch (Exception ex)
                {
                    throw new BranoTroException(SolmetoErrorCodes.DOOR_READ_STATE_ERROR, ex.Message, ex);
                }
                // When GetStatus returns false without throwing, the previous state is returned.
                return _doorState;

            }
        }
        #endregion

        #region Constructors
        private readonly ILog LCLog = log4net.LogManager.GetLogger("DerivedDev");
        public DoorLx(BaseCommandProcessor control)
        {
            _isInitialized = false;
            _doorControl = (DoorControl)control;
            // The driver is shared through DigitalIOControl, so another device object may already
            // have initialized it.
            _nI6001Driver = DigitalIOControl.MyControl.NI6001Driver;
            _doorState = DoorState.NOT_INITIALIZED;
        }

        /// <summary>
        /// Must precede Initialize, which reads port, line and inversion from this data.
        /// </summary>
        public void SetupModuleData(DoorModuleData doorData)
        {
            _doorData = doorData;
        }

        #endregion

        #region Methods
        //////////////////////////////////////////////////////////////
        //// Public Method

        //////////////////////////////////////////////////////////////
        //// <summary>
        /// Establish the connection to the Door control hardware
        /// </summary>
        /// <returns></returns>
        public bool Initialize()
        {
            if (_isInitialized)
            {
                return true;
            }
            bool success = true;
            try
            {
                LCLog.Debug("Initialize Door...");
                if (!_nI6001Driver.IsInitialized)
                {
                    success = _nI6001Driver.Initialize();
                }
                // The driver's own flag is checked again instead of trusting the Initialize return
                // value alone, so a driver that is still not initialized stops the setup here.
                if (! _nI6001Driver.IsInitialized)
                {
                    success = false;
                }
                else if (!_nI6001Driver.CreateDigitalInputDevice(_doorData.Port, _doorData.Line, 
                            _doorData.Inverted, out _doorStatusReader))
                {
                    // Clears the out value on failure so CheckDoorState finds no reader.
                    _doorStatusReader = null;
                    success = false;
                }

                LCLog.Debug(string.Format("Door Initialize done. Result = {0}", success));
                if (success)
                {
                    // The first read confirms the input responds and moves the state off
                    // NOT_INITIALIZED, which the DoorState getter needs.
                    success = CheckDoorState();
                }
                _isInitialized = success;
                if (!_isInitialized)
                {
                    throw new BranoTroException(SolmetoErrorCodes.DOOR_INIT_FAILURE, "Door initialization failed.", null);
                }
            }
            catch (BranoTroException)
            {
                // Door error codes raised inside, including the one just above, pass through
                // unchanged; any other exception becomes DOOR_INIT_FAILURE.
                throw;
            }
            catch (Exception ex)
            {
                throw new BranoTroException(SolmetoErrorCodes.DOOR_INIT_FAILURE, ex.Message, ex);
            }
            // Only reached with success true, so failure is always reported by throwing.
            return success;
        }

        //////////////////////////////////////////////////////////////
        //// <summary>
        /// Close the Door hardware
        /// </summary>
        /// <returns></returns>
        public bool Close()
        {
            // Closing an object that is not initialized does nothing and still reports true.
            if (!IsInitialized)
            {
                return true;
            }

            _doorStatusReader.Close();
            _isInitialized = false;
            _doorState = DoorState.CLOSED;
            return true;
        }
        #endregion
        #region Private Helpers/Properties
        //////////////////////////////////////////////////////////////
        //// Private Helpers
        private bool CheckDoorState()
        {
            // Throws DOOR_INIT_FAILURE when no reader exists, before any hardware access.
            if (_doorStatusReader == null)
            {
                throw new BranoTroException(SolmetoErrorCodes.DOOR_INIT_FAILURE,
                            "Door reader is not initialized", null);
            }
            bool value = false;
            try
            {
                if (_doorStatusReader != null && _doorStatusReader.GetStatus(out value))
                {
                    // A true input level maps to CLOSED and false to OPEN; the Inverted setting
                    // was handed to the driver when the reader was created.
                    _doorState = (value == true) ? DoorState.CLOSED : DoorState.OPEN;
                    return true;
                }
            }
            catch (BranoTroException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new BranoTroException(SolmetoErrorCodes.DOOR_READ_STATE_ERROR, ex.Message, ex);
            }
            // Reached when GetStatus returns false; the state stays as it was.
            return false;
        }
        #endregion
    }
}
