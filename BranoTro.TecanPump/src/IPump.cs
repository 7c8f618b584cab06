/*
 * Declares the contract for a syringe pump driver: connection setup, homing, and per-pump motion,
 * valve and speed control. Most operations take a pump id and return a bool for success, and
 * getters report their value through an out argument. Close and SetupModuleData return nothing.
 */
using System.Collections.Generic;
using BrineTo.DataModel;

namespace BranoTro.TecanPump
{
    public interface IPump : IDeviceInfo
    {
        PumpState PumpState { get; }
        string COMPort { get; set; }
        bool IsConnected { get; }
        bool IsInitialized { get; }

        /// <summary>
        /// PumpControl calls this once, right after choosing an implementation and before
        /// registering any command handler, so every later call sees the configured module data.
        /// </summary>
        void SetupModuleData(PumpModuleData pumpData);

        /// <summary>
        /// PumpControl assigns COMPort first and calls this only when IsInitialized is false; its
        /// result becomes PumpControl.IsConnectionOK.
        /// </summary>
        bool Initialize();
        bool Home();
        void Close();

        bool SetBacklash(int idPump, int backlash);
        bool SetPosition(int idPump, int pos);
        bool SetPositionUL(int idPump, double pos_ul);

        bool GetPosition(int idPump, out int position);
        bool GetPositionUL(int idPump, out double volume);

        bool TerminateMovesOnAllPumps();
        bool Abort(int idPump);

        bool IsBusy(int idPump);

        bool SetPumpMode(int idPump, int mode);
        bool Aspirate(int idPump, double volume);
        bool Aspirate(double volume1, double volume2);
        bool Aspirate(int idPump, int outlet, double volume);
        /// <summary>
        /// PumpControl uses the overload with a single int outlet and passes a whole-number volume
        /// widened to double.
        /// </summary>
        bool Aspirate(int idPump,List<int> outlets, double volume);
        bool Aspirate(int outlet, double volume1, double volume2);
        bool Aspirate(List<int> outlets, double volume1, double volume2);

        //Dispensing
        bool Dispense(int idPump, double volume);
        bool Levitate();
        bool SetTopSpeed(int idPump, int topSpeed);
        bool SetTopSpeedULPerMin(int idPump, double top_speed_ul_per_min);

        bool GetTopSpeed(int idPump, out int speed);
        bool GetStartSpeed(int idPump, out int speed);
        bool GetTopSpeedULPerMin(int idPump, out double top_speed_ul_per_min);
        bool GetCutoffSpeed(int idPump, out int speed);
        bool GetBacklash(int idPump, out int position);
        bool SetValvePositionInput(int idPump);
        bool SetValvePositionOutput(int idPump);
        bool SetValvePositionBypass(int idPump);
        bool GetValvePosition(int idPump, out string valvePosition);

        bool WaitUntilReady(int idPump, int timeout_ms);
        /// <summary>
        /// PumpControl's outlet-aspirate handler waits up to 30000 ms here after its aspirate call.
        /// </summary>
        bool WaitUntilAllReady(int timeout_ms);
        bool Query(int idPump, int iCommand, out string state);
    }
}
