/*
 * Drives a two-pump syringe unit and a magnetic core through the load, advance, flow and
 * collection steps of a sample run on a cartridge, and estimates how long each step and each
 * thermal protocol will take. The constructor takes the pump, magnetic core, digital IO driver and
 * cartridge detector from the concrete InstrumentControl. Initialize must succeed before the pump
 * steps run, and they return false otherwise. Update must supply a CartridgeConfig before any
 * step, duration or description method, because these read speeds, volumes, durations and settling
 * times from it. Each pump step sets both pump speeds, aspirates, waits with a timeout derived
 * from the step duration and then sleeps for the settling time, joining the outcomes with &=.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using log4net;
using BrineTo.DataModel;
using BranoTro.Common.DataModel;
using BranoTro.Common;
using BranoTro.ExceptionHandler;
using BranoTro.Common.Strings.Properties;
using System.Linq;

using Thread = System.Threading.Thread;

namespace BranoTro.InsControl
{
    /// <summary>
    /// Sample Processor to processing samples with custom protocol
    /// </summary>
    public class SampleProcessorLx : ISampleProcessorLx
    {
        #region Declaration
        private readonly ILog LCLog = LogManager.GetLogger("FunctModule");
        private IInstrumentControl _insControl;
        private SystemConfig _config;
        private BranoTro.DAQmx.INIDriver _nI6001Driver;
        private BranoTro.TecanPump.IPump _pump;
        private BranoTro.DerivedDevices.IMagneticCore _magneticCoreLx;
        private BranoTro.DerivedDevices.ICartridgeLx _cartridgeLx;
        /// <summary>
        /// Set only by Update and null until then. The step, duration and description methods read
        /// it without a null check.
        /// </summary>
        private CartridgeConfig _cartridgeConfig;
        #endregion

        #region Properties
        public bool IsInitialized { get; private set; }

        public bool IsBusy
        {
            get
            {
                // The null-conditional reads mean an absent pump or core counts as not busy. The
                // pump is checked first, and the core is read only when the pump is not Busy.
                if (_pump?.PumpState == PumpState.Busy) return true;
                return _magneticCoreLx?.MagneticCoreState == MagneticCoreState.Busy;
            }    
        }

        /// <summary>
        /// True if the cartridge is clamped.
        /// </summary>
        public bool IsCartridgeClamped
        {
            get { return _magneticCoreLx.IsClamped; }
        }

        /// <summary>
        /// True if the cartridge is unclamped.
        /// </summary>
        public bool IsCartridgeUnclamped
        {
            get { return _magneticCoreLx.IsUnclamped; }
        }

        /// <summary>
        /// True if the cartridge is detected in the cartridge holder.
        /// </summary>
        public bool IsCartridgePresent
        {
            // Only the Inserted state counts as present. Any other CartridgeState gives false.
            get { return _cartridgeLx.CartridgeState == CartridgeState.Inserted; }
        }

        /// <summary>
        /// True if the installed magnetic core has thermal control.
        /// </summary>
        public bool TemperatureEnabled
        {
            get { return _insControl.SystemConfig.MgCore.HasThermalControl; }
        }

        /// <summary>
        /// Thermal control unit of the installed magnetic core.
        /// </summary>
        public ThermalControl ThermalControlUnit
        {
            // Reads through the control's SystemConfig on every access rather than through the
            // _config captured in the constructor.
            get { return _insControl.SystemConfig.MgCore.InstalledCoreConfig.ThermalControlUnit; }
        }
        #endregion

        #region Initialization
        /// <summary>
        /// Process constructor
        /// </summary>
        /// <param name="control">InstrumentControl object that is used for pump control</param>
        public SampleProcessorLx(IInstrumentControl control)
        {
            _insControl = control;
            _config = _insControl.SystemConfig;

            // Each of these casts needs the concrete InstrumentControl type. Any other
            // IInstrumentControl implementation makes the constructor throw InvalidCastException.
            _pump = ((InstrumentControl)_insControl).PumpControl.Pump;
            _magneticCoreLx = ((InstrumentControl)_insControl).MagneticCoreControl.MagneticCoreLx;
            _nI6001Driver = ((InstrumentControl)_insControl).DigitalIOControl.NI6001Driver;
            _cartridgeLx = ((InstrumentControl)_insControl).CartridgeControl.CartridgeLx;

            // The devices are only captured here, not started. Pump steps stay disabled until
            // Initialize succeeds.
            IsInitialized = false;
        }

        /// <summary>
        /// Initialize the sample processor.
        /// Initialize the pump and magnetic core.
        /// cartridge presence detector.
        /// </summary>
        public bool Initialize()
        {
            bool result = false;

            LCLog.Debug("Sample Processor Initialize...");

            // The bool &= operator does not short-circuit, so the pump and cartridge detector are
            // still initialized when the magnetic core fails. The combined result is false if any
            // one of the three fails.
            result = _magneticCoreLx.Initialize();
            result &= _pump.Initialize();
            result &= _cartridgeLx.Initialize();

            IsInitialized = result;

            // A failure throws instead of returning, so callers only ever get true back from this
            // method.
            if (!IsInitialized)
            {
                throw new BranoTro.ExceptionHandler.BranoTroException(SolmetoErrorCodes.InstrumentInitializationMessage, "Module initialization failed.");
            }

            LCLog.Debug("Sample Processor Module Initialize completed");

            return result;
        }

        public bool Close()
        {
            // Calling Close on a processor that was never initialized, or that is already closed,
            // is a no-op that returns true. Only the pump and magnetic core are closed here, not
            // the cartridge detector.
            if (!IsInitialized) return true;  // Done

            _pump.Close();

            _magneticCoreLx.Close();

            IsInitialized = false;

            return true;
        }

        /// <summary>
        /// Perform homing of the motors
        /// </summary>
        public bool Home()
        {
            if (!IsInitialized) return false;

            bool result = false;

            LCLog.Debug("Sample Processor Home...");

            // The core is homed before the pump. The pump is still homed when the core fails, and
            // the result is false if either fails.
            result = _magneticCoreLx.Home();

            result &= _pump.Home();

            LCLog.Debug($"Sample Processor Home done. Result = {result}");

            return result;
        }

        public bool HomePump()
        {
            if (!IsInitialized) return false;

            bool result = false;

            LCLog.Debug("Sample Processor Home Pump...");

            // Homes the pump alone and leaves the magnetic core where it is.
            result = _pump.Home();

            LCLog.Debug($"Sample Processor Home pump done. Result = {result}");

            return result;
        }
        #endregion

        #region Update
        public bool Update(CartridgeConfig cartridgeConfig)
        {
            // A null config is stored as well, replacing any earlier one. The return value only
            // tells whether a config is now present.
            _cartridgeConfig = cartridgeConfig;
            return _cartridgeConfig != null;
        }
        #endregion

        #region Clamping functions
        /// <summary>
        /// Clamp the cartridge within the MagneticCore.
        /// </summary>
        public bool ClampCartidge()
        {          
            LCLog.Debug("Sample Processor ClampCartidge...");
            // Neither clamp method checks IsInitialized. Each passes its request straight to the
            // magnetic core.
            return _magneticCoreLx.Clamp(true);
        }

        /// <summary>
        /// Unclamp the cartridge from the MagneticCore.
        /// </summary>
        public bool UnclampCartidge()
        {
            bool result = false;
            LCLog.Debug("Sample Processor UnclampCartidge...");

            result = _magneticCoreLx.Unclamp(true);

            LCLog.Debug($"Sample Processor UnclampCartidge done. Result = {result}");

            return result;
        }
        #endregion

        #region Step duration
        public double GetSampleStepDuration(SampleStep step,
            SampleLoadModulation loadModulation, SampleFlowModulation flowModulation, int numberOfChannels = -1)
        {
            // Each factor defaults to 1 when its modulation is missing, so the "InPercent" values
            // are fractions in which 1 is the standard amount.
            double ld_pct = 1;
            if (loadModulation != null)
            {
                ld_pct = loadModulation.LoadVolumeInPercent;
            }

            double spd_pct = 1;
            if (flowModulation != null)
            {
                spd_pct = flowModulation.StandardFlowSpeedInPercent;
            }

            double vol_pct = 1;
            if (flowModulation != null)
            {
                // The modulated first part takes volume/speed of the base flow time, and the
                // remaining (1 - volume) runs at standard speed plus the extra second-part volume.
                // For example, volume 0.6, speed 0.5 and additional 0.1 give 0.6/0.5 + 0.4 + 0.1 =
                // 1.7. A speed fraction of 0 makes this double division infinite, or NaN when the
                // volume is also 0.
                vol_pct = flowModulation.StandardFlowVolumeInPercent / spd_pct
                    + (1 - flowModulation.StandardFlowVolumeInPercent)
                    + flowModulation.SecondPartAdditionalVolumeInPercent;
            }

            // A value of -1 means the config's channel count is used. Only
            // IndividualChannelFlowAndCollection reads the channel count, yet this line reads the
            // config for every step when the default is left.
            if (numberOfChannels == -1)
                numberOfChannels = _cartridgeConfig.NumberOfSeparationChannels;

            double duration = 0;
            if (step.Equals(SampleStep.Advance))
            {
                duration = _cartridgeConfig.AdvanceParamsPerPump.Duration;
            }
            else if (step.Equals(SampleStep.Load))
            {
                duration = _cartridgeConfig.LoadParamsPerPump.Duration * ld_pct;
            }
            else if (step.Equals(SampleStep.FlowAndCollection))
            {
                // Durations come in the same minutes that GetPumpTimeOutInMsFromDurationInMin
                // expects. For example, a flow of 10, vol_pct 1.7 and a collection of 2 give 17 +
                // 2 + 0.12 = 19.12.
                duration = _cartridgeConfig.FlowParamsPerPump.Duration * vol_pct
                    + _cartridgeConfig.CollectionParamsPerPump.Duration + 0.12;
            }
            else if (step.Equals(SampleStep.IndividualChannelFlowAndCollection))
            {
                // Each channel runs its own flow and collection, with 0.2 added between
                // consecutive channels. For example, 3 channels, flow 10, vol_pct 1 and collection
                // 2 give 3 × 12 + 0.4 + 0.12 = 36.52.
                duration = numberOfChannels * (
                    _cartridgeConfig.FlowParamsPerPump.Duration * vol_pct
                    + _cartridgeConfig.CollectionParamsPerPump.Duration) 
                    + 0.2*(numberOfChannels-1) + 0.12;
            }
            else if (step.Equals(SampleStep.FlowOnly))
            {
                duration = _cartridgeConfig.FlowParamsPerPump.Duration * vol_pct;
            }
            // Dispense, and any step not listed above, returns 0.
            return duration;
        }

        /// <summary>
        /// Get the estimated ideal time duration in seconds for the temperature to reached and wait ready
        /// </summary>
        /// <returns></returns>
        public double GetWaitTemperatureDuration(Temperature protocolTemperature)
        {
            // The method returns 0 when any link in this chain is null or when no protocol matches
            // protocolTemperature.
            TemperatureControlProtocol protocol = _insControl?.SystemConfig?.MgCore?.
                InstalledCoreConfig?.ThermalControlUnit?.GetControlProtocol(protocolTemperature);

            if (protocol != null)
            {
                // The estimate starts from the live ambient and object temperatures read from the
                // core. The estimation type reported through the out parameter is discarded.
                double ambientTemperature = _magneticCoreLx.GetAmbientTemperature();
                double objectTemperature = _magneticCoreLx.GetObjectTemperature();
                DurationEstimationType type;
                return protocol.GetEstimatedToReadyDuration(_insControl?.SystemConfig?.MgCore?.InstalledSerialNumber,
                    ambientTemperature, objectTemperature, out type);
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Get the conditioning duration in seconds
        /// </summary>
        /// <returns></returns>
        public double GetConditioningDuration(Temperature protocolTemperature)
        {
            Range objectRange = null;
            TemperatureControlProtocol protocol = _insControl?.SystemConfig?.MgCore?.
                InstalledCoreConfig?.ThermalControlUnit?.GetConditioningProtocol(protocolTemperature, out objectRange);

            double conditioningDuration = 0;

            if (protocol != null)
            {
                double objectTemperature = _magneticCoreLx.GetObjectTemperature();
                // A null range accepts any temperature. When the current object temperature lies
                // outside a given range, the duration stays 0 even though a protocol exists.
                if (objectRange == null || objectRange.Contain(objectTemperature))
                {
                    conditioningDuration = protocol.GetMaxTemperatureReadyDuration();
                }
                LCLog.Debug($"Check Conditioning Protocol Objective Temperature and Duration: {conditioningDuration} / {objectTemperature}");
            }

            return conditioningDuration;
        }

        /// <summary>
        /// Get the pre-collection duration in seconds
        /// </summary>
        /// <returns></returns>
        public double GetPreCollectionDuration(Temperature protocolTemperature)
        {
            TemperatureControlProtocol protocol = _insControl?.SystemConfig?.MgCore?.
                InstalledCoreConfig?.ThermalControlUnit?.GetControlProtocol(protocolTemperature);

            double duration = 0;

            if (protocol != null)
            {
                // Unlike the wait estimate, this ignores current temperatures and returns the
                // protocol's maximum pre-collection figure.
                duration = protocol.GetMaxPreCollectionTemperatureReadyDuration();
            }

            return duration;
        }

        /// <summary>
        /// Get the maximum time duration in seconds for the temperature to reached and wait ready
        /// </summary>
        /// <returns></returns>
        public double GetWaitTemperatureMaxDuration(Temperature protocolTemperature)
        {
            TemperatureControlProtocol protocol = _insControl?.SystemConfig?.MgCore?.
                InstalledCoreConfig?.ThermalControlUnit?.GetControlProtocol(protocolTemperature);

            if (protocol != null)
            {
                // This is the protocol's worst case. GetWaitTemperatureDuration gives an estimate
                // from current temperatures instead.
                return protocol.GetMaxTemperatureReadyDuration();
            }
            else
            {
                return 0;
            }
        }

        public string GetSampleStepDescription(SampleStep step, int numberOfChannels = -1)
        {
            String description = null;
            // Only the Dispense step has an instruction, formatted with the config's sample input
            // volume. Every other step returns null.
            if (step.Equals(SampleStep.Dispense))
            {
                description = string.Format(BranoTroStrings.DispenseSampleInstruction, _cartridgeConfig.SampleInputVolume);
            }
            return description;
        }
        #endregion

        #region Temperature
        public bool IsProtocolTemperatureWaitCompleted(out bool reached, out double timeToReach,
            out bool reachedWithinAllowableDeviation, out double temperatureDeviation)
        {
            // Passes all four out values through unchanged from the magnetic core.
            return _magneticCoreLx.IsProtocolTemperatureWaitCompleted(out reached, out timeToReach,
                out reachedWithinAllowableDeviation, out temperatureDeviation);
        }

        public bool IsCurrPostRunProtocolCompleted()
        {
            return _magneticCoreLx.IsCurrPostRunProtocolCompleted();
        }

        public bool RunControlProtocol(Temperature protocolTemperature)
        {
            // Any running thermal protocol is stopped first, and its executed record is discarded,
            // before the control protocol for protocolTemperature starts.
            _magneticCoreLx.StopCurrThermalProtocol();
            return _magneticCoreLx.RunThermalProtocol(protocolTemperature);
        }

        public bool RunPreCollectionProtocol(Temperature protocolTemperature)
        {
            // protocolTemperature is not used here. The core moves on to pre-collection from
            // whatever protocol it is currently running.
            return _magneticCoreLx.ContinueToPreCollection();
        }

        public bool RunConditioningProtocol(Temperature protocolTemperature)
        {
            // The same stop-then-start order as RunControlProtocol, but this starts the
            // conditioning protocol instead.
            _magneticCoreLx.StopCurrThermalProtocol();
            return _magneticCoreLx.RunConditioningProtocol(protocolTemperature);
        }

        public bool RunPostRunProtocol(Temperature protocolTemperature, bool resumeOnly, bool useSystemPostRun)
        {
            return _magneticCoreLx.RunPostRunProtocol(protocolTemperature, false, resumeOnly, useSystemPostRun);
        }

        public ExecutedTemperatureControlProtocol StopCurrThermalProtocol()
        {
            // Returns the core's record of the protocol it stopped.
            return _magneticCoreLx.StopCurrThermalProtocol();
        }
        #endregion

        #region Sample-related functions

        /// <summary>
        /// Load the samples from the microtiter plate into the cartridge sample port, with load modulation
        /// </summary>
        public bool LoadSamples(SampleLoadModulation modulation)
        {
            bool result = false;
            if (!IsInitialized)
            {
                LCLog.Debug("Sample Processor LoadSamples Error: Device not initialized.");
                return false;
            }

            LCLog.Debug("Sample Processor LoadSample start...");
            // Turns off the core's TEC internal error reporting before pumping starts. FlowSamples
            // and Levitation do the same.
            _magneticCoreLx.EnableReportTECInternalErrors(false);

            // The load fraction scales both the aspirated volume and the timeout. For example, a
            // 2-minute load at 0.5 gives 1 minute, which is 60000 + 30000 = 90000 ms.
            var ld_pct = modulation == null ? 1 : modulation.LoadVolumeInPercent;
            var flow = _cartridgeConfig.LoadParamsPerPump.Speed; // single channel speed in MicroLiters/Min

            result = _pump.SetTopSpeedULPerMin(1, _cartridgeConfig.LoadParamsPerPump.Speed); // Set Pump 1 Speed
            result &= _pump.SetTopSpeedULPerMin(2, _cartridgeConfig.LoadParamsPerPump.Speed); // Set Pump 2 Speed

            // Both pumps draw the same scaled volume, and the pump speeds stay at the unscaled
            // load speed.
            result &= _pump.Aspirate(_cartridgeConfig.LoadParamsPerPump.Volume * ld_pct,
                _cartridgeConfig.LoadParamsPerPump.Volume * ld_pct); // Load all channels.

            // The settling sleep that follows still runs when the wait fails or times out, and the
            // false result is returned afterwards.
            result &= _pump.WaitUntilAllReady(GetPumpTimeOutInMsFromDurationInMin(_cartridgeConfig.LoadParamsPerPump.Duration * ld_pct));

            Thread.Sleep(_cartridgeConfig.LoadParamsPerPump.SettlingTimeInMs);

            LCLog.Debug($"Sample Processor LoadSamples done with Result = {result}");

            return result;
        }

        public bool LoadSamples(List<int> channels, SampleLoadModulation modulation)
        {
            bool result = false;
            if (!IsInitialized)
            {
                LCLog.Debug("Sample Processor LoadSamples Error: Device not initialized.");
                return false;
            }

            LCLog.Debug("Sample Processor LoadSample start...");
            _magneticCoreLx.EnableReportTECInternalErrors(false);

            var ld_pct = modulation == null ? 1 : modulation.LoadVolumeInPercent;
            var flow = _cartridgeConfig.LoadParamsPerPump.Speed; // single channel speed in MicroLiters/Min

            result = _pump.SetTopSpeedULPerMin(1, _cartridgeConfig.LoadParamsPerPump.Speed); // Set Pump 1 Speed
            result &= _pump.SetTopSpeedULPerMin(2, _cartridgeConfig.LoadParamsPerPump.Speed); // Set Pump 2 Speed

            // Same sequence as the overload without channels, but the aspiration is limited to the
            // listed channels.
            result &= _pump.Aspirate(channels, _cartridgeConfig.LoadParamsPerPump.Volume * ld_pct,
                _cartridgeConfig.LoadParamsPerPump.Volume * ld_pct);

            result &= _pump.WaitUntilAllReady(GetPumpTimeOutInMsFromDurationInMin(_cartridgeConfig.LoadParamsPerPump.Duration * ld_pct));

            Thread.Sleep(_cartridgeConfig.LoadParamsPerPump.SettlingTimeInMs);

            LCLog.Debug($"Sample Processor LoadSamples done with Result = {result}");

            return result;
        }

        /// <summary>
        /// Perform levitation
        /// </summary>
        /// <returns></returns>
        public bool Levitation()
        {
            // Has no IsInitialized check and reports only the pump's levitate result.
            _magneticCoreLx.EnableReportTECInternalErrors(false);
            return _pump.Levitate();
        }
        /// <summary>
        /// Advance the samples into the cartridge vertical channels
        /// </summary>
        public bool AdvanceSamples()
        {
            bool result = false;

            if (!IsInitialized)
            {
                LCLog.Debug("Sample Processor AdvanceSamples Error: Device not initialized.");
                return false;
            }

            // Advance uses fixed config values with no modulation, and leaves the TEC error
            // reporting setting as it is.
            result = _pump.SetTopSpeedULPerMin(1, _cartridgeConfig.AdvanceParamsPerPump.Speed); // Set Pump 1 Speed
            result &= _pump.SetTopSpeedULPerMin(2, _cartridgeConfig.AdvanceParamsPerPump.Speed); // Set Pump 2 Speed

            result &= _pump.Aspirate(_cartridgeConfig.AdvanceParamsPerPump.Volume, _cartridgeConfig.AdvanceParamsPerPump.Volume); // Load all channels.
            
            result &= _pump.WaitUntilAllReady(GetPumpTimeOutInMsFromDurationInMin(_cartridgeConfig.AdvanceParamsPerPump.Duration));

            Thread.Sleep(_cartridgeConfig.AdvanceParamsPerPump.SettlingTimeInMs);

            LCLog.Debug($"AdvanceSamples done with Result = {result}");

            return result;
        }

        /// <summary>
        /// Advance the samples into the cartridge vertical channels
        /// </summary>
        public bool AdvanceSamples(List<int> channels)
        {
            bool result = false;

            if (!IsInitialized)
            {
                LCLog.Debug("Sample Processor AdvanceSamples Error: Device not initialized.");
                return false;
            }

            result = _pump.SetTopSpeedULPerMin(1, _cartridgeConfig.AdvanceParamsPerPump.Speed); // Set Pump 1 Speed
            result &= _pump.SetTopSpeedULPerMin(2, _cartridgeConfig.AdvanceParamsPerPump.Speed); // Set Pump 2 Speed

            // Only the listed channels are advanced. The speed, volume, timeout and settling time
            // match the overload that advances all channels.
            result &= _pump.Aspirate(channels, _cartridgeConfig.AdvanceParamsPerPump.Volume, _cartridgeConfig.AdvanceParamsPerPump.Volume); 

            result &= _pump.WaitUntilAllReady(GetPumpTimeOutInMsFromDurationInMin(_cartridgeConfig.AdvanceParamsPerPump.Duration));

            Thread.Sleep(_cartridgeConfig.AdvanceParamsPerPump.SettlingTimeInMs);

            LCLog.Debug($"AdvanceSamples done with Result = {result}");

            return result;
        }

        /// <summary>
        /// Flow the samples in the cartrdige vertical channels down into the Samples Waste well
        /// </summary>
        public bool FlowSamples(List<int> channels, double splitline, SampleFlowModulation modulation)
        {
            bool result = false;

            if (!IsInitialized)
            {
                LCLog.Debug($"FlowSamples done with Result = {result}");
                return false;
            }

            _magneticCoreLx.EnableReportTECInternalErrors(false);

            double pump1vol, pump2vol, pump1speed, pump2speed;
            // The split line divides the combined speed and volume of both pumps, twice the
            // per-pump values, into separate shares for pump 1 and pump 2.
            double totalSpeed = _cartridgeConfig.FlowParamsPerPump.Speed * 2;
            double totalVol = _cartridgeConfig.FlowParamsPerPump.Volume * 2;
            SplitLine.SplitLineToFlowRateAndVolume(splitline, totalSpeed, totalVol, out pump1speed, out pump2speed, out pump1vol, out pump2vol);

            double duration = _cartridgeConfig.FlowParamsPerPump.Duration;
            if (modulation != null)
            {
                pump1speed = pump1speed * modulation.StandardFlowSpeedInPercent;
                pump2speed = pump2speed * modulation.StandardFlowSpeedInPercent;
                pump1vol = pump1vol * modulation.StandardFlowVolumeInPercent;
                pump2vol = pump2vol * modulation.StandardFlowVolumeInPercent;
                // Speeds scale by the speed fraction and volumes by the volume fraction, and the
                // timeout duration scales by volume/speed. For example, 10 minutes at volume 0.6
                // and speed 0.5 gives 12 minutes, which is a 750000 ms timeout.
                duration = duration * modulation.StandardFlowVolumeInPercent / modulation.StandardFlowSpeedInPercent;
            }

            string channelList = Utility.ListToString(channels);

            result = _pump.SetTopSpeedULPerMin(1, pump1speed); // Set Pump 1 Speed 
            result &= _pump.SetTopSpeedULPerMin(2, pump2speed); // Set Pump 2 Speed

            result &= _pump.Aspirate(channels, pump1vol, pump2vol);

            result &= _pump.WaitUntilAllReady(GetPumpTimeOutInMsFromDurationInMin(duration));

            LCLog.Debug($"FlowSamples of channels: {channelList}; speed: ({pump1speed}, {pump2speed}); and volume ({pump1vol}, {pump2vol}) done with Result = {result}");

            // Second part, if exists:
            if (result && modulation != null && modulation.StandardFlowVolumeInPercent < 1.0)
            {
                // The second part runs only when the first part succeeded and a modulation moved
                // less than the full volume. It moves the remainder plus the extra volume, so 0.6
                // and 0.1 give volExtra = 0.5.
                double pump1vol2 = 0, pump2vol2 = 0, pump1speed2 = 0, pump2speed2 = 0;
                double volExtra = 1 - modulation.StandardFlowVolumeInPercent + modulation.SecondPartAdditionalVolumeInPercent;
                // With value 0 both pumps run. Pump 1 gets ratio r and pump 2 gets 2 - r, so their
                // combined speed stays twice the per-pump speed. For example, r = 0.7 gives pump 2
                // a ratio of 1.3.
                if (modulation.SecondPartFlowPump == 0)
                {
                    double pump1ratio = modulation.SecondPartPump1FlowSpeedInPercent;
                    double pump2ratio = (1 + (1 - modulation.SecondPartPump1FlowSpeedInPercent));

                    pump1speed2 = _cartridgeConfig.FlowParamsPerPump.Speed * pump1ratio;
                    pump1vol2 = _cartridgeConfig.FlowParamsPerPump.Volume * volExtra * pump1ratio;
                    pump2speed2 = _cartridgeConfig.FlowParamsPerPump.Speed * pump2ratio;
                    pump2vol2 = _cartridgeConfig.FlowParamsPerPump.Volume * volExtra * pump2ratio;
                }
                // Value 1 or 2 sends the whole doubled speed and volume through that one pump, and
                // the other stays at zero. Any value other than 0, 1 or 2 leaves all four values
                // at zero.
                if (modulation.SecondPartFlowPump == 1)
                {
                    pump1speed2 = _cartridgeConfig.FlowParamsPerPump.Speed * 2;
                    pump1vol2 = _cartridgeConfig.FlowParamsPerPump.Volume * volExtra * 2;
                }
                if (modulation.SecondPartFlowPump == 2)
                {
                    pump2speed2 = _cartridgeConfig.FlowParamsPerPump.Speed * 2;
                    pump2vol2 = _cartridgeConfig.FlowParamsPerPump.Volume * volExtra * 2;
                }

                result &= _pump.SetTopSpeedULPerMin(1, pump1speed2); // Set Pump 1 Speed 
                result &= _pump.SetTopSpeedULPerMin(2, pump2speed2); // Set Pump 2 Speed

                result &= _pump.Aspirate(channels, pump1vol2, pump2vol2);

                // The timeout here uses the unmodulated flow duration, whatever the second-part
                // volume is.
                result &= _pump.WaitUntilAllReady(GetPumpTimeOutInMsFromDurationInMin(_cartridgeConfig.FlowParamsPerPump.Duration));

                LCLog.Debug($"FlowSamples Part2 of channels: {channelList}; speed: ({pump1speed2}, {pump2speed2}); and volume ({pump1vol2}, {pump2vol2}) done with Result = {result}");
            }

            // The flow settling time passes even when the flow failed.
            Thread.Sleep(_cartridgeConfig.FlowParamsPerPump.SettlingTimeInMs); // Settling Time

            if (result && _cartridgeConfig.CollectionParamsPerPump.Volume > 0)
            {
                // This branch is reached only when result is true, so starting result afresh with
                // = gives the same outcome as joining with &=.
                result = _pump.SetTopSpeedULPerMin(1, _cartridgeConfig.CollectionParamsPerPump.Speed); // Set Pump 1 Speed
                result &= _pump.SetTopSpeedULPerMin(2, _cartridgeConfig.CollectionParamsPerPump.Speed); // Set Pump 2 Speed

                // Collection is skipped when the collection volume is 0 or less, or when the flow
                // part failed.
                result &= _pump.Aspirate(channels, _cartridgeConfig.CollectionParamsPerPump.Volume, _cartridgeConfig.CollectionParamsPerPump.Volume);

                result &= _pump.WaitUntilAllReady(GetPumpTimeOutInMsFromDurationInMin(_cartridgeConfig.CollectionParamsPerPump.Duration));

                Thread.Sleep(_cartridgeConfig.CollectionParamsPerPump.SettlingTimeInMs); // Settling Time

                LCLog.Debug($"FlowSamples Collection channels: {channelList}; speed: {_cartridgeConfig.CollectionParamsPerPump.Speed}; and volume {_cartridgeConfig.CollectionParamsPerPump.Volume} done with Result = {result}");
            }

            return result;
        }

        #endregion
        #region Utility functions
        public bool Abort()
        {
            // Starting at true means that, with neither pump busy, the result depends only on the
            // core's abort.
            bool result = true;

            LCLog.Debug("Abort start...");

            // Only a pump that reports busy is aborted. The magnetic core is always aborted, and
            // none of this checks IsInitialized.
            if (_pump.IsBusy(1)) result &= _pump.Abort(1);
            if (_pump.IsBusy(2)) result &= _pump.Abort(2);
            result &= _magneticCoreLx.Abort();
            
            LCLog.Debug($"Abort end with Result = {result}");

            return result;
        }

        private int GetPumpTimeOutInMsFromDurationInMin(double duration)
        {
            // Converts minutes to milliseconds and adds a 30-second margin, with the cast
            // truncating toward zero. For example, 1.5 minutes gives 90000 + 30000 = 120000 ms.
            return (int)(60000 * duration) + 30000;
        }
        #endregion
    }
}
