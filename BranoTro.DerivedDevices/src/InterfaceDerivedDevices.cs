/*
 * Declares the contracts that the derived-device layer offers for a status LED, light source, LCD
 * backlight, enclosure fan, door, cartridge and magnetic core. Most follow one life cycle:
 * configuration is handed in with SetupModuleData before Initialize, and IsInitialized reports the
 * result. All of them except ICartridgeLx also declare Close. IMagneticCore extends IDeviceInfo
 * and uses SetModuleData instead. It adds clamping, sensor reads and several thermal protocol
 * runners that report their outcome through optional completion callbacks.
 */
using BrineTo.DataModel;
using BranoTro.Common;
using BranoTro.Common.DataModel;
using System;
using System.Collections.Generic;

namespace BranoTro.DerivedDevices
{
    public interface IStatusLED
    {
        bool IsInitialized { get; }
        LEDColorType LEDColorType { get; }
        /// <summary>
        /// StatusLED reads this inside SetRGBValue: when true, a running pulse loop is cancelled
        /// before the new color is written, so a caller choosing a fixed color sets it first.
        /// </summary>
        bool IsSolid { get; set; }
        void SetupModuleData(StatusLEDModuleData moduleData);
        bool Initialize();
        bool Close();
        /// <summary>
        /// In StatusLED the three values are cast to bytes and written under one lock. The call
        /// returns true after the writes, and register failures surface only as exceptions.
        /// </summary>
        bool SetRGBValue(int red, int green, int blue);
        /// <summary>
        /// In StatusLED, asking for the color type already shown, or for Custom, returns true
        /// without touching the hardware. A type missing from the module data returns false.
        /// </summary>
        bool SetLEDColorByType(LEDColorType type);

    }

    public interface ILightSourceLx
    {
        bool IsInitialized { get; }
        LightSourceState LightSourceState { get; }
        int NumberOfLights { get; }
        void SetupModuleData(LightSourceModuleData lightsourceData);
        bool Initialize();
        bool Close();
        bool IsLightSourceNameValid(string lightsourceName);
        int GetLightWavelength(string lightsourceName);
        bool TurnOn(string lightsourceName);
        bool TurnOff(string lightsourceName);
        bool TurnAllOff();
    }

    public interface ILCDBacklight
    {
        bool IsInitialized { get; }
        void SetupModuleData(LCDModuleData moduleData);
        bool Initialize();
        bool Close();
        bool Dim();
        bool Brighten();
        bool SetBrightness(int percentage);
        int GetBrightness();
        void Idle();
        void Active();
    }

    
    public interface IEnclosureFanLx
    {
        bool IsInitialized { get; }
        bool Initialize();
        bool Close();
        void SetupModuleData(EnclosureFanModuleData fanData);

        bool TurnOn();
        bool TurnOff();
    }

    public interface IDoorLx
    {
        bool IsInitialized { get; }
        DoorState DoorState { get; }
        bool Initialize();
        bool Close();
        void SetupModuleData(DoorModuleData doorData);
    }

    public interface ICartridgeLx
    {
        bool IsInitialized { get; }
        CartridgeState CartridgeState { get; }
        bool Initialize();
        void SetupModuleData(CartridgeModuleData cartridgeData);
    }

    public interface IMagneticCore: IDeviceInfo
    {
        MagneticCoreState MagneticCoreState{ get;}
        bool IsInitialized { get; }
        bool IsClamped { get; }
        bool IsUnclamped { get; }

 
  
        double SafeYPosition { get; }
        List<Fiducial> AlignmentFiducials { get; }
        List<Line3D> OpticalPositions { get; }
        Point3D InstrumentReferencePosition { get; }
        string FiducialDetectionLightSource { get; }
        double FiducialDetectionExposureTime { get; }
        List<double> MagnetCenterPositionsInZ { get; }
        double MagnetSpacing { get; }
        string Name { get; }   //e.g. LC3 EC
        string Type { get; }    //e.g. EC
        string SN { get; set;  }
        List<string> CompatibleCatridges { get; }

        void SetModuleData(MagneticCoreModuleData moduleData);


        bool Initialize();
        bool Close();

        bool Home();
        /// <summary>
        /// reset the local values when protocol is done
        /// </summary>
        void ResetThermalControls();
        bool Clamp(bool wait_until_finish=true);
        bool Unclamp(bool wait_until_finish=true);

        bool IsBusy();
        bool RunThermalProtocol(Temperature temperature, Action<bool, ExecutedTemperatureControlProtocol> completionAction=null);
        bool ContinueToPreCollection();

        bool EnableReportTECInternalErrors(bool enable);
        bool RunConditioningProtocol(Temperature temperature, Action<bool, ExecutedTemperatureControlProtocol> completionAction =null);

        //[In] [in]:Specified temperature
        //[In] [in]: if ownOnly then execute only core and system steps
        //[In] [in]: if resumeOnly then execute core steps for temporarily suspended protocol and system steps
        //[in] [useSystemPostRun]: if false skip all system steps (ownOnly and resumeOnly are ignored)
        //[in(opt)] [in]:completion status with execution result
        bool RunPostRunProtocol(Temperature temperature, bool ownOnly,bool resumeOny, bool useSystemPostRun, Action<bool, ExecutedTemperatureControlProtocol> completionActio = null);
        /// <summary>
        /// Besides the protocol-level callback, this takes a per-step callback that receives a
        /// flag, the step just executed and a list of executed steps.
        /// </summary>
        bool RunCustomProtocol(TemperatureControlProtocol protocol, Action<bool, ExecutedThermalStep, List<ExecutedThermalStep>> completionStepActio = null,
         Action<bool, ExecutedTemperatureControlProtocol> completionActio = null);

        /// <summary>
        /// stop current thermal protocol
        /// </summary>
        /// <returns>executed protocol </returns>
        ExecutedTemperatureControlProtocol StopCurrThermalProtocol();
        bool IsProtocolTemperatureWaitCompleted(out bool reached, out double timeToReach, out bool reachedWithinAllowableDeviation, out double tempepratureDeviation);
        bool IsCurrPostRunProtocolCompleted();

    

        bool Abort();
        bool ReadTempStatus(out BrineTo.DataModel.TCMData data);
        double GetAmbientTemperature();
        double GetObjectTemperature();
        double GetSensorReading(string sensorLabel);

    }
}
