/*
 * Drives the light-source outputs through a digital selector built on the NI-6001 driver and keeps
 * track of a coarse light state. The constructor takes the driver from DigitalIOControl, and
 * SetupModuleData supplies the light list. Both must be in place before Initialize. Initialize
 * opens the device if needed, creates the selector from the first three configured lights and
 * switches every line off. TurnOn and TurnOff find a light by name and act on the selector by its
 * Index, wrapping any failure in BranoTroException. Close releases the selector and returns to
 * NotInitialized, so Initialize can run again.
 */
using System;
using BrineTo.DataModel;
using BranoTro.DAQmx;
using BranoTro.ExceptionHandler;
using log4net;

namespace BranoTro.DerivedDevices
{
    /// <summary>
    /// LightSourceLx manages the hardware driver for light source.
    /// </summary>
    public class LightSourceLx : ILightSourceLx
    {
        /// <summary>
        /// Set only by Initialize, to its result, and cleared by Close; it gates Close and the two
        /// name queries.
        /// </summary>
        private bool _isInitialized;
        private INIDriver _nI6001Driver;
        /// <summary>
        /// Null until Initialize succeeds, and set back to null if creating it fails; every on/off
        /// operation goes through it.
        /// </summary>
        private DigitalSelector3Driver _lightSelector;
        /// <summary>
        /// Records the last command issued (NotInitialized, ReadyToLight or Lighting as set below),
        /// not a state read back from hardware.
        /// </summary>
        private LightSourceState _lightsourceState;
        private LightSourceModuleData _lightsourceData;

        public bool IsInitialized => _isInitialized;

        public LightSourceState LightSourceState => _lightsourceState;

        /// <summary>
        /// Throws if read before SetupModuleData, since _lightsourceData is null until then.
        /// </summary>
        public int NumberOfLights => _lightsourceData.Lights.Count;

        private readonly ILog LCLog = LogManager.GetLogger("DerivedDev");

        /// <summary>
        /// Sets up the hardware driver for special hardware control task of Lightsource.
        /// </summary>
        public LightSourceLx(BaseCommandProcessor control)
        {
            _isInitialized = false;

            _nI6001Driver = DigitalIOControl.MyControl.NI6001Driver;
            _lightsourceState = LightSourceState.NotInitialized;
        }

        public void SetupModuleData(LightSourceModuleData lightsourceData)
        {
            _lightsourceData = lightsourceData;
        }

        /// <summary>
        /// Initializes the driver(class) the operates the device.
        /// 
        /// Intended use: Call once during program initialization to initiate controlled communications 
        /// with actual hardware. Only then device specific commands are actually
        /// executed. Before the initialize function is called no communication with hardware is performed.
        /// </summary>
        public bool Initialize()
        {
            // Repeated calls do no harm: once initialized, this returns true without touching
            // hardware.
            if (IsInitialized)
            {
                return true;
            }

            var result = true;

            try
            {
                LCLog.Debug("Light Source Initialize...");

                // The driver may already be connected by other code, so it is opened here only
                // when it is not.
                if (!_nI6001Driver.IsConnected)
                {
                    // Attemping to open access to NI-6001 device.
                    result = _nI6001Driver.Initialize();
                }

                // Covers both a failed open and a driver that reports as connected but not
                // initialized.
                if (!result || !_nI6001Driver.IsInitialized)
                {
                    result = false;
                }
                else
                {
                    // Builds the selector from the Port and Line of configured lights 0, 1 and 2;
                    // if creation fails, the out value is discarded.
                    if (!_nI6001Driver.CreateDigitalSelector(
                        _lightsourceData.Lights[0].Port, _lightsourceData.Lights[0].Line,
                        _lightsourceData.Lights[1].Port, _lightsourceData.Lights[1].Line,
                        _lightsourceData.Lights[2].Port, _lightsourceData.Lights[2].Line,
                        out _lightSelector))
                    {
                        _lightSelector = null;
                        result = false;
                    }
                }


                LCLog.Debug($"Light Source Initialize done. Result = {result}");

                _isInitialized = result;

                if (_isInitialized)
                {
                    // Lines are driven off before the state becomes ReadyToLight, so lighting
                    // starts from a known all-off output; the boolean from TurnAllOff does not
                    // affect the return value.
                    TurnAllOff();

                    _lightsourceState = LightSourceState.ReadyToLight;
                }
            }
            catch (BranoTroException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new BranoTroException(SolmetoErrorCodes.LightsourceInitializeFail, ex.Message, ex);
            }

            return result;
        }

        public bool Close()
        {
            // Closing a source that was never initialized succeeds without hardware access, so
            // Close may be called more than once.
            if (!IsInitialized)
            {
                return true;
            }

            // Only the selector is closed; the NI-6001 driver is left open.
            _lightSelector.Close();
            _isInitialized = false;
            _lightsourceState = LightSourceState.NotInitialized;
            return true;
        }

        /// <summary>
        /// Check if light name defined in _lightsourceData
        /// </summary>
        /// <param name="lightsourceName"></param>
        /// <returns></returns>
        public bool IsLightSourceNameValid(string lightsourceName)
        {
            // Returns false before Initialize or without module data, even when the name exists in
            // the configuration.
            var result = false;

            if (IsInitialized && _lightsourceData != null)
            {
                var lightobj = _lightsourceData.GetLightByName(lightsourceName);
                result = lightobj != null;
            }

            return result;
        }

        /// <summary>
        /// Query wavelength defined for the light.
        /// </summary>
        /// <param name="lightsourceName"></param>
        /// <returns></returns>
        public int GetLightWavelength(string lightsourceName)
        {
            // -1 means not initialized, no module data or an unknown name, and callers cannot tell
            // these cases apart.
            var result = -1;
            if (IsInitialized && _lightsourceData != null)
            {
                var lightobj = _lightsourceData.GetLightByName(lightsourceName);

                result = (lightobj == null) ? -1 : lightobj.Wavelength;
            }

            return result;
        }

        /// <summary>
        /// Turn on the light defined by the name
        /// </summary>
        /// <param name="lightsourceName"></param>
        /// <returns></returns>
        public bool TurnOn(string lightsourceName)
        {
            var result = false;
            try
            {
                LCLog.Debug("Turn on light: " + lightsourceName);
                // An unknown name yields null here, and calling before Initialize leaves the
                // selector null; either way the access throws, and the caller gets
                // LightsourceTurnOnLightFail rather than false.
                var lightobj = _lightsourceData.GetLightByName(lightsourceName);
                result = _lightSelector.LineOn(lightobj.Index);

                // The state becomes Lighting even when LineOn returns false.
                _lightsourceState = LightSourceState.Lighting;
            }
            catch (Exception ex)
            {
                throw new BranoTroException(SolmetoErrorCodes.LightsourceTurnOnLightFail, ex.Message, ex);
            }


            return result;
        }

        /// <summary>
        /// Turn off specified light source
        /// </summary>
        /// <param name="lightsourceName"></param>
        /// <returns></returns>
        public bool TurnOff(string lightsourceName)
        {
            var result = false;
            try
            {
                LCLog.Debug("Turn off light: " + lightsourceName);
                var lightobj = _lightsourceData.GetLightByName(lightsourceName);
                // An unknown name or a missing selector throws here, as in TurnOn, and surfaces as
                // LightsourceTurnOffLightFail.
                result = _lightSelector.LineOff(lightobj.Index);

                _lightsourceState = LightSourceState.Lighting;
            }
            catch (Exception ex)
            {
                throw new BranoTroException(SolmetoErrorCodes.LightsourceTurnOffLightFail, ex.Message, ex);
            }


            return result;
        }

        /// <summary>
        /// Turn off all lights
        /// </summary>
        /// <returns></returns>
        public bool TurnAllOff()
        {
            var result = false;
            try
            {
                LCLog.Debug("Turn off all lights.");

                // Also called from Initialize; the state moves to ReadyToLight whatever AllOff
                // returns, unless AllOff throws.
                result = _lightSelector.AllOff();

                _lightsourceState = LightSourceState.ReadyToLight;
            }
            catch (Exception ex)
            {
                // Uses the same error code as TurnOff, so a failed all-off looks like a
                // single-light failure to callers.
                throw new BranoTroException(SolmetoErrorCodes.LightsourceTurnOffLightFail, ex.Message, ex);
            }

            return result;
        }
    }
}
