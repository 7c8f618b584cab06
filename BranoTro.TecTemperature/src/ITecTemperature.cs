/*
 * Declares the higher-level contract for controlling thermoelectric temperature devices, built on
 * the device information interface. A caller supplies module data and a power output driver, then
 * initializes with a device list. It can then switch power and control, write parameters by id, by
 * parameter object or by instance, and read parameters, temperatures and status for one device.
 */
using System;
using System.Collections.Generic;
using BranoTro.DAQmx;
using BranoTro.MessagingInterfaces;
using BrineTo.DataModel;
namespace BranoTro.TecTemperature
{
    public interface ITecTemperature : IDeviceInfo
    {
        bool IsInitialized { get; }
        string COMPort { get; set; }
        void SetModuleData(ThermalModuleData moduleData);
        void SetupPower(DigitalOutputDriver powerControl);
        bool Initialize(List<TemperatureControlDevice> temperatureControlDevices);
        /// <summary>
        /// The delay argument is optional and defaults to 0, which is the value TemperatureControl
        /// passes when the close command carries no delay.
        /// </summary>
        bool Close(int delayInSec = 0);

        bool Reset(TemperatureControlDevice device);
        bool TECPower(bool enable);

        bool EnableControl(bool enable);
        bool SetInitialParameters(TemperatureControlDevice device);

        bool SetParameter(TemperatureControlDevice device, UInt16 paramID, float val);
        bool SetParameter(TemperatureControlDevice device, ITecParam param, float val);
        bool SetParameterInstance(TemperatureControlDevice device, ITecParam param, byte instance, float val);
        /// <summary>
        /// Values come back as an array through the out argument, so whatever array the caller
        /// passed in is replaced.
        /// </summary>
        bool GetParameter(TemperatureControlDevice device, ITecParam param, out float[] parameterVals);

        double GetCurrTemperature(TemperatureControlDevice device);
        TemperatureData GetCurrentStatus(TemperatureControlDevice device);
        List<double> GetTemperaturesForAmbientDetermination(TemperatureControlDevice device);
        bool GetParameterInstance(TemperatureControlDevice device, byte instance, ITecParam param, out float paramVal);
    }
}
