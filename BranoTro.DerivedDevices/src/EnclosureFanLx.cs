/*
 * Drives the enclosure fan through one digital output on the shared data-acquisition driver.
 * SetupModuleData supplies the port and line. Initialize brings up the shared driver if it is not
 * connected, creates the output and switches the fan off, and TurnOn, TurnOff and Close then act
 * on that output. Errors are raised as BranoTroException with fan error codes, so every method
 * that returns reports true.
 */
using System;
using System.IO.Ports;

using BrineTo.DataModel;
using BranoTro.ExceptionHandler;
using BranoTro.DAQmx;
using log4net;

namespace BranoTro.DerivedDevices
{
    public class EnclosureFanLx : IEnclosureFanLx
    {
        #region Constants
        #endregion
        #region Private Members
        /// <summary>
        /// Set only by a successful Initialize and cleared by Close; TurnOn and TurnOff do not
        /// consult it.
        /// </summary>
        bool _isInitialized;

        private INIDriver _nI6001Driver;
        /// <summary>
        /// Null until Initialize creates it, and again after a failed creation.
        /// </summary>
        private DigitalOutputDriver _fanControl;
        private EnclosureFanModuleData _fanData;

        #endregion

        #region Public Methods/Properties
        public bool IsInitialized { get { return _isInitialized; } }

        #endregion
        #region Constructors
        private readonly ILog LCLog = log4net.LogManager.GetLogger("DerivedDev");

        public EnclosureFanLx(BaseCommandProcessor control)
        {
            _isInitialized = false;
            // Shared through DigitalIOControl, so other device objects may have connected it
            // already.
            _nI6001Driver = DigitalIOControl.MyControl.NI6001Driver;
        }

        /// <summary>
        /// Must be called before Initialize, which reads the port and line from it.
        /// </summary>
        public void SetupModuleData(EnclosureFanModuleData fanData)
        {
            _fanData = fanData;
        }


        #endregion

        #region Methods
        //// <summary>
        /// Establish the connection to the Enclosure Fan control hardware
        /// </summary>
        /// <returns></returns>
        public bool Initialize()
        {
            if (IsInitialized)
                return true;

            bool success = true;
            try
            {
                LCLog.Debug("Enclosure Fan Initialize...");
                // IsConnected decides whether to initialize the driver, but IsInitialized below
                // decides whether to go on, so the output is created only when the driver reports
                // itself initialized.
                if (!_nI6001Driver.IsConnected)
                {
                    success = _nI6001Driver.Initialize();
                }
                if (!success || !_nI6001Driver.IsInitialized)
                {
                    success = false;
                }
                else if (!_nI6001Driver.CreateDigitalOutputDevice(_fanData.Port, _fanData.Line, out _fanControl))
                {
                    _fanControl = null;
                    success = false;
                }
                LCLog.Debug(string.Format("Enclosure Fan Initialize done. Result = {0}", success));

                _isInitialized = success;
            }
            catch (Exception Ex)
            {
                // Every exception, a BranoTroException from the driver included, is rewrapped here
                // as an enclosure fan initialization failure.
                throw new BranoTroException(SolmetoErrorCodes.ENCLOSURE_FAN_INITIALIZATION_FAILURE, Ex.Message, Ex);
            }

            // Runs outside the try, so a failure to switch the fan off raises the turn-off error
            // code rather than the initialization one.
            if (_isInitialized)
            {
                TurnOff();
            }
            else
            {
                throw new BranoTroException(SolmetoErrorCodes.ENCLOSURE_FAN_INITIALIZATION_FAILURE,
                                "Cannot initialize the enclosure fan", null);
            }
            // Always true here, since every failure has already thrown.
            return success;
        }

        //// <summary>
        /// Close the Enclosure Fan hardware
        /// </summary>
        /// <returns></returns>
        public bool Close()
        {
            if (!IsInitialized)
                return true;

            // Switches the fan off before releasing the output, so Close does not leave it
            // running.
            _fanControl.Off();
            _fanControl.Close();
            _isInitialized = false;
            return true;
        }


        //// <summary>
        /// Turn On Fan
        /// </summary>
        /// <returns></returns>
        public bool TurnOn()
        {
            // There is no initialization check: before Initialize, _fanControl is null and the
            // resulting NullReferenceException becomes ENCLOSURE_FAN_TURN_ON_FAILURE.
            bool result = false;
            try
            {
                LCLog.Debug("Turn on enclosure fan.");
                _fanControl.On();
                result = true;
            }
            catch (Exception ex)
            {
                throw new BranoTroException(SolmetoErrorCodes.ENCLOSURE_FAN_TURN_ON_FAILURE, ex.Message, ex);
            }
            return result;
        }

        //// <summary>
        /// Turn Off Fan
        /// </summary>
        /// <returns></returns>
        public bool TurnOff()
        {
            // Mirrors TurnOn with the turn-off error code; Initialize calls this right after
            // creating the output.
            bool result = false;
            try
            {
                LCLog.Debug("Turn off enclosure fan.");
                _fanControl.Off();
                result = true;
            }
            catch (Exception ex)
            {
                throw new BranoTroException(SolmetoErrorCodes.ENCLOSURE_FAN_TURN_OFF_FAILURE, ex.Message, ex);
            }
            return result;
        }
        #endregion
        #region Private Helpers/Properties
        //////////////////////////////////////////////////////////////
        //// Private Helpers
        #endregion
    }
}
