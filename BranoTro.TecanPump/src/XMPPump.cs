/*
 * Drives two pumps, addressed as 1 and 2, that share one serial port. It converts microlitre
 * volumes and ul/min speeds into step counts and sends framed text commands. Initialize opens the
 * configured port, or, when port scanning is enabled, tries other free ports; InitializePump then
 * waits for both pumps, sets backlash, valve and mode, and marks PumpState Ready. Every device
 * operation goes through SendCommand, which tries up to three times and throws on failure, and
 * then SendCommand_pass_exception, which serializes exchanges with a lock and spaces them by
 * CommandInterval. IsValidResponse checks each reply frame, extracts its data and records the busy
 * bit that IsBusy and WaitUntilReady poll. SetupModuleData must run before Initialize or any
 * conversion, since port name, scaling factors and timings all come from the PumpModuleData it
 * stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Threading;
using System.Diagnostics;
using BranoTro.CommEngine;
using log4net;
using BrineTo.DataModel;
using BranoTro.ExceptionHandler;
using BranoTro.MessagingInterfaces;
using BranoTro.Common;

namespace BranoTro.TecanPump
{
    /// <summary>
    /// Valve positions are cached per pump in ValvePositionPump1/2 and used to skip repeated valve
    /// commands, so a valve moved by any other path leaves the cache stale until a different
    /// position is set through SetValvePositionWithParameter.
    /// </summary>
    public class XMPPump : IPump, IDeviceInfo
    {
        private readonly ILog LCLog = LogManager.GetLogger("HdwDev");
        
        private PumpControl _pumpControl = null;
        private IInstrumentControl _insControl = null;
        /// <summary>
        /// Created in Initialize for each port tried, and every exchange goes through it; before
        /// Initialize it is null, but sends are still stopped earlier by the _isConnected check in
        /// SendCommand_pass_exception.
        /// </summary>
        private ISerialCommand _command = null;
        /// <summary>
        /// Supplies port name, conversion factors, timings and the outlet mapping; it is null until
        /// SetupModuleData, and COMPort and every conversion read from it.
        /// </summary>
        private PumpModuleData _pumpParameter;

        private bool _isInitialized;
        private bool _isConnected;
        /// <summary>
        /// Slot 0 holds the busy bit from the most recent valid reply, whichever pump sent it;
        /// slots 1 and 2 receive copies of it in IsBusy.
        /// </summary>
        private bool[] _isBusy = new bool[3];
        /// <summary>
        /// Makes each request/response exchange atomic so two threads cannot interleave frames on
        /// the shared port; _lastCommandTime is read and written only under this lock.
        /// </summary>
        private object _objLock = new object();
        private DateTime _lastCommandTime = DateTime.Now;

        public bool IsConnected { get { return _isConnected; } }
        public bool IsInitialized { get { return _isInitialized; } }

        /// <summary>
        /// Reads and writes straight through to _pumpParameter, so when Initialize's port search
        /// succeeds on another port it updates the module data itself.
        /// </summary>
        public string COMPort
        {
            get { return _pumpParameter.COMPort; }
            set { _pumpParameter.COMPort = value; }
        }

        /// <summary>
        /// Set to Busy in the constructor and changed to Ready only when InitializePump completes
        /// every step successfully.
        /// </summary>
        public PumpState PumpState { get; set; }

        /// <summary>
        /// An empty value means the position is unknown, so the next SetValvePositionWithParameter
        /// call for that pump always sends its command; a failed set resets the value to empty.
        /// </summary>
        public string ValvePositionPump1 { get; set; } = "";
        public string ValvePositionPump2 { get; set; } = "";
        /// <summary>
        /// Hold the last top speed in ul/min that SetTopSpeedULPerMin set successfully; they are
        /// not read back from the device.
        /// </summary>
        public double TopSpeedPump1 { get; set; }
        public double TopSpeedPump2 { get; set; }
        public Int32 AccelerationRateUpPump1 { get; set; }
        public Int32 AccelerationRateUpPump2 { get; set; }
        public Int32 AccelerationRateDownPump1 { get; set; }
        public Int32 AccelerationRateDownPump2 { get; set; }

        /// <summary>
        /// Per-exchange timeout in milliseconds given to RunCommand for the commands this class
        /// sends; one SendCommand call can spend up to three of these.
        /// </summary>
        const int command_response_tmout_ms = 2000;

        /// <summary>
        /// The control must be a PumpControl, or the cast throws InvalidCastException; no port is
        /// opened here, because that waits for Initialize after SetupModuleData.
        /// </summary>
        public XMPPump(BaseCommandProcessor control)
        {
            _pumpControl = (PumpControl)control;
            _insControl = control.InstrumentControl;
            _isConnected = false;
            _isInitialized = false;

            TopSpeedPump1 = 0;
            TopSpeedPump2 = 0;
            AccelerationRateUpPump1 = 0;
            AccelerationRateUpPump2 = 0;
            AccelerationRateDownPump1 = 0;
            AccelerationRateDownPump2 = 0;
            PumpState = PumpState.Busy;
        }

        /// <summary>
        /// Releases the port if the object is collected while still connected; Close does the same
        /// and clears _isConnected, so after Close the finalizer does nothing.
        /// </summary>
        ~XMPPump()
        {
            if (_isConnected)
            {
                _command.Close();
                _command.Dispose();
                _isConnected = false;
            }
        }

        /// <summary>
        /// Must be called before Initialize, because COMPort and all volume, speed and timing
        /// values are read from the stored object.
        /// </summary>
        public void SetupModuleData(PumpModuleData pumpData)
        {
            _pumpParameter = pumpData;
        }

        /// <summary>
        /// Returns at once when already initialized. Otherwise it returns true or throws: every
        /// failure, including a pump that connects but does not initialize, ends in a
        /// BranoTroException with ErrorOperatePumpDevice, so callers never get false.
        /// </summary>
        public bool Initialize()
        {
            if(IsInitialized)
            {
                return true;
            }

            bool bInit = false;

            LCLog.Debug("Pump Initializing ...");

            try
            {
                
                // With scanning enabled, a failure on the configured port is held rather than
                // thrown so that other ports can be tried; with scanning disabled it propagates to
                // the outer catch.
                bool comPortScanEnabled = _insControl.ScanComPort();
                Exception _portInitializationException = null;
                try
                {
                    LCLog.Debug($"Initialize Default " + COMPort +" ...");
                    _command = new SerialCommand(COMPort);
                    // IsOpen is read through a cast to SerialCommand; InitializePump talks to the
                    // pumps only when the port actually opened.
                    _isConnected = ((SerialCommand)_command).IsOpen;
                    if (_isConnected)
                    {
                        _isInitialized = InitializePump();
                    }
                }
                catch (Exception ex)
                {
                    if (comPortScanEnabled)
                    {
                        _portInitializationException = ex;
                    }
                    else
                    {
                        throw;
                    }
                }
                finally
                {
                    // A port that opened but whose pumps did not initialize is closed before any
                    // other port is tried, and the 200 ms pause gives it time to be released.
                    if (!_isInitialized && _isConnected)
                    {
                        // if connection Ok, but initialization not.
                        _command.Close();
                        Thread.Sleep(200);
                    }
                }

                // Scanning starts only after the configured port failed to initialize, whether it
                // threw or simply did not open.
                if (!_isInitialized && comPortScanEnabled) //if initialization not pass and scan port enabled
                {
                    //customized comport
                    var customPorts = _insControl.SerialPortsUsage.Where(x => x.Value == "");
                    foreach (KeyValuePair<string, string> kvp_ in customPorts)
                    {
                        if (kvp_.Key == COMPort)
                        {
                            continue;
                        }
                        // Each candidate gets a new SerialCommand in _command, and any exception
                        // it raises is swallowed so the loop moves on to the next port.
                        try
                        {
                            LCLog.Debug($"Try other comport " + kvp_.Key + " ...");
                            _command = new SerialCommand(kvp_.Key);
                            _isConnected = ((SerialCommand)_command).IsOpen;
                            if (_isConnected)
                            {
                                _isInitialized = InitializePump();
                            }
                        }
                        catch
                        {
                        }
                        finally
                        {
                            if (!_isInitialized && _isConnected)
                            {
                                // if connection Ok, but initialization not.
                                _command.Close();
                                Thread.Sleep(200);
                            }
                        }

                        // The first port that initializes becomes COMPort, SaveSystemConfig is
                        // called, and the search stops.
                        if (_isInitialized)
                        {
                            COMPort = kvp_.Key;
                            _insControl.SaveSystemConfig(false, "", false);
                            break;
                        }
                    }
                }

                // On success the chosen port is claimed in SerialPortsUsage under the pump
                // module's key.
                if (_isInitialized)
                {
                    _insControl.SerialPortsUsage[COMPort] = ApiConstants.apiKeys[ParamsId.Module_Pump];
                }
                else
                {
                    // The exception held from the configured port is rethrown only when no port
                    // worked; the outer catch then wraps it.
                    if (_portInitializationException != null)
                    {
                        throw _portInitializationException;
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure is rewrapped, so callers only see BranoTroException with
                // ErrorOperatePumpDevice.
                throw new BranoTroException(SolmetoErrorCodes.ErrorOperatePumpDevice, ex.Message, ex);
            }

            // Reached when nothing threw but no port initialized, for example when the configured
            // port did not open and scanning was disabled or no candidate succeeded.
            if (!_isInitialized)
            {
                throw new BranoTroException(SolmetoErrorCodes.ErrorOperatePumpDevice, $"Pump cannot be initialized at " + COMPort, null);
            }

            LCLog.Debug($"Pump Initialized with COM Port {COMPort} return {bInit}");
            return IsInitialized;
        }

        /// <summary>
        /// Closes and disposes the port only while connected; _isInitialized stays true, so a later
        /// Initialize returns at once without reopening the port.
        /// </summary>
        public void Close()
        {
            if (_isConnected)
            {
                _command.Close();
                _command.Dispose();
                _isConnected = false;
            }
        }

        /// <summary>
        /// Builds two entries, XMPPump1 and XMPPump2, each with the firmware text from
        /// GetFirmwareVersion; because SendCommand throws when a query fails, an unreachable pump
        /// surfaces as a BranoTroException rather than an empty version.
        /// </summary>
        public List<DeviceInfo> GetDeviceInfo()
        {
            List<DeviceInfo> devicesInfo_list = new List<DeviceInfo>();

            DeviceInfo devInfo = new DeviceInfo("Pump", "XMPPump1");
            string version = "";
            GetFirmwareVersion(1, out version);
            devInfo.SoftwareVersion = version;
            devicesInfo_list.Add(devInfo);

            DeviceInfo devInfo2 = new DeviceInfo("Pump", "XMPPump2");
            string version2 = "";
            GetFirmwareVersion(2, out version2);
            devInfo2.SoftwareVersion = version2;
            devicesInfo_list.Add(devInfo2);
            return devicesInfo_list;
        }

        /// <summary>
        /// Drives both pumps to step 0 at the home speed and waits, then moves them to
        /// HomePositionUL and waits again. Id 0 switches both pumps' valves to InitializationPort
        /// in a single call.
        /// </summary>
        public bool Home()
        {
            bool res = true;

            LCLog.Info($"Pump Homing ...");
            SetValvePositionWithParameter(0, _pumpParameter.InitializationPort);
            SetTopSpeedULPerMin(1, _pumpParameter.HomeSpeedULMin);
            SetTopSpeedULPerMin(2, _pumpParameter.HomeSpeedULMin);
            Thread.Sleep(10);
            res &= SetPosition(1, 0);
            res &= SetPosition(2, 0);
            // The wait allows the time to travel a full tube at home speed plus 10 s; for example,
            // a 1000 ul tube at 5000 ul/min gives 60000*1000/5000 + 10000 = 22000 ms.
            // HomeSpeedULMin must be above zero for this to be a usable timeout.
            int waitTimeMs = (int)(60000 * _pumpParameter.TubeSizeUL / _pumpParameter.HomeSpeedULMin) + 10000;
            // The WaitUntilReady results do not feed into res; a timeout shows up only in
            // WaitUntilReady's own log.
            WaitUntilReady(1, waitTimeMs);
            WaitUntilReady(2, waitTimeMs);

            res &= SetPositionUL(1, _pumpParameter.HomePositionUL);
            res &= SetPositionUL(2, _pumpParameter.HomePositionUL);
            WaitUntilReady(1, waitTimeMs);
            WaitUntilReady(2, waitTimeMs);

            double pos1, pos2;
            // Final positions are read for the log line, and the success of each read counts
            // toward res.
            res &= GetPositionUL(1, out pos1);
            res &= GetPositionUL(2, out pos2);
            LCLog.Info($"Pump Home @ {_pumpParameter.HomePositionUL} ul return: res={res}  pump1 @{pos1}ul & pump2 @{pos2}");
            return res;
        }

        /// <summary>
        /// Switches this pump's valve to AspiratePort, waits ValveSwitchingTime, then sends P with
        /// the volume converted to a step count.
        /// </summary>
        public bool Aspirate(int idPump, double volume)
        {
            LCLog.Info($"Aspirating Pump{idPump} {volume} ...");
            SetValvePositionWithParameter(idPump, _pumpParameter.AspiratePort);
            Thread.Sleep(_pumpParameter.ValveSwitchingTime);
            // Steps = volume * TotalIncrementSteps / TubeSizeUL, truncated toward zero; with 6000
            // steps over a 1000 ul tube, 250 ul gives 1500 steps and 0.1 ul gives 0.
            int increment = (int)(volume * _pumpParameter.TotalIncrementSteps / _pumpParameter.TubeSizeUL);
            string command = string.Format("P{0}R", increment);
            string response;

            bool ret = SendCommand(idPump, command, out response, command_response_tmout_ms);

            LCLog.Info($"Aspirate Pump{idPump} {volume} return : {ret}");
            return ret;
        }

        /// <summary>
        /// Both valves are switched before one shared ValveSwitchingTime wait. A pump whose volume
        /// is zero or negative gets no P command, and if both are skipped the result stays true.
        /// </summary>
        public bool Aspirate(double volume1, double volume2)
        {
            LCLog.Info($"Aspirating both pumps {volume1} and {volume2} ...");
            SetValvePositionWithParameter(1, _pumpParameter.AspiratePort);
            SetValvePositionWithParameter(2, _pumpParameter.AspiratePort);
            Thread.Sleep(_pumpParameter.ValveSwitchingTime);
            string response;
            bool ret = true;
            if (volume1 > 0)
            {
                int increment1 = (int)(volume1 * _pumpParameter.TotalIncrementSteps / _pumpParameter.TubeSizeUL);
                string command1 = string.Format("P{0}R", increment1);
                // Pump 1's result is assigned because ret starts true, and pump 2's result is
                // ANDed in, so the method returns true only if every command sent succeeded.
                ret = SendCommand(1, command1, out response, command_response_tmout_ms);
            }

            if (volume2 > 0)
            {
                int increment2 = (int)(volume2 * _pumpParameter.TotalIncrementSteps / _pumpParameter.TubeSizeUL);
                string command2 = string.Format("P{0}R", increment2);
                ret &= SendCommand(2, command2, out response, command_response_tmout_ms);
            }
            LCLog.Info($"Aspirate both pumps {volume1} and {volume2} return : {ret}");
            return ret;
        }

        /// <summary>
        /// Instead of AspiratePort alone, the valve command is a B pattern from getIndvValveCommand
        /// that opens only this outlet's valve for this pump; the rest matches the single-pump
        /// overload.
        /// </summary>
        public bool Aspirate(int idPump, int outlet, double volume)
        {
            LCLog.Info($"Aspirating Pump{idPump} channel {outlet} {volume} ul ...");


            string icmd = getIndvValveCommand(idPump, _pumpParameter.AspiratePort, outlet);
            LCLog.Info("Individual Valve Cmd: " + icmd);
            SetValvePositionWithParameter(idPump, icmd);
            Thread.Sleep(_pumpParameter.ValveSwitchingTime);
            int increment = (int)(volume * _pumpParameter.TotalIncrementSteps / _pumpParameter.TubeSizeUL);
            string command = string.Format("P{0}R", increment);
            string response;

            bool ret = SendCommand(idPump, command, out response, command_response_tmout_ms);

            LCLog.Info($"Aspirate Pump{idPump} channel {outlet} {volume} ul return : {ret}");
            return ret;
        }

        /// <summary>
        /// A null or empty outlet list falls back to the plain AspiratePort overload; otherwise
        /// every listed outlet's valve is opened together before one P command.
        /// </summary>
        public bool Aspirate(int idPump, List<int> outlets, double volume)
        {
            if (outlets == null || outlets.Count < 1)
            {
                return Aspirate(idPump, volume);
            }
            LCLog.Info($"Aspirating Pump{idPump} channels {Utility.ListToString(outlets)} {volume} ul ...");

            string icmd = getIndvValveCommand(idPump, _pumpParameter.AspiratePort, outlets);

            SetValvePositionWithParameter(idPump, icmd);
            Thread.Sleep(_pumpParameter.ValveSwitchingTime);
            int increment = (int)(volume * _pumpParameter.TotalIncrementSteps / _pumpParameter.TubeSizeUL);
            string command = string.Format("P{0}R", increment);
            string response;

            bool ret = SendCommand(idPump, command, out response, command_response_tmout_ms);

            LCLog.Info($"Aspirate Pump{idPump} channels {Utility.ListToString(outlets)} {volume} ul return : {ret}");
            return ret;
        }
        /// <summary>
        /// The same outlet is mapped separately for each pump, because pump 1 and pump 2 use
        /// different columns of PumpOutletToSyringeMapping and can produce different B patterns.
        /// </summary>
        public bool Aspirate(int outlet, double volume1, double volume2)
        {
            LCLog.Info($"Aspirating both pumps channel {outlet} {volume1} ul and {volume2} ul ...");
            string icmd = getIndvValveCommand(1, _pumpParameter.AspiratePort, outlet);
            SetValvePositionWithParameter(1, icmd);
            icmd = getIndvValveCommand(2, _pumpParameter.AspiratePort, outlet);
            SetValvePositionWithParameter(2, icmd);
            Thread.Sleep(_pumpParameter.ValveSwitchingTime);
            string response;
            bool ret = true;
            if (volume1 > 0)
            {
                int increment1 = (int)(volume1 * _pumpParameter.TotalIncrementSteps / _pumpParameter.TubeSizeUL);
                string command1 = string.Format("P{0}R", increment1);
                ret = SendCommand(1, command1, out response, command_response_tmout_ms);
            }

            if (volume2 > 0)
            {
                int increment2 = (int)(volume2 * _pumpParameter.TotalIncrementSteps / _pumpParameter.TubeSizeUL);
                string command2 = string.Format("P{0}R", increment2);
                ret &= SendCommand(2, command2, out response, command_response_tmout_ms);
            }
            LCLog.Info($"Aspirate both pumps channel {outlet} {volume1} ul and {volume2} ul return : {ret}");
            return ret;
        }

        /// <summary>
        /// Null or empty outlets fall back to Aspirate(volume1, volume2); otherwise each pump gets
        /// its own B pattern for the list before the shared wait.
        /// </summary>
        public bool Aspirate(List<int> outlets, double volume1, double volume2)
        {
            if (outlets == null || outlets.Count < 1)
            {
                return Aspirate(volume1, volume2);
            }
            LCLog.Info($"Aspirating both pumps channels {Utility.ListToString(outlets)} {volume1} ul and {volume2} ul ...");
            string icmd = getIndvValveCommand(1, _pumpParameter.AspiratePort, outlets);
            SetValvePositionWithParameter(1, icmd);
            icmd = getIndvValveCommand(2, _pumpParameter.AspiratePort, outlets);
            SetValvePositionWithParameter(2, icmd);
            Thread.Sleep(_pumpParameter.ValveSwitchingTime);
            string response;
            bool ret = true;
            if (volume1 > 0)
            {
                int increment1 = (int)(volume1 * _pumpParameter.TotalIncrementSteps / _pumpParameter.TubeSizeUL);
                string command1 = string.Format("P{0}R", increment1);
                ret = SendCommand(1, command1, out response, command_response_tmout_ms);
            }

            if (volume2 > 0)
            {
                int increment2 = (int)(volume2 * _pumpParameter.TotalIncrementSteps / _pumpParameter.TubeSizeUL);
                string command2 = string.Format("P{0}R", increment2);
                ret &= SendCommand(2, command2, out response, command_response_tmout_ms);
            }
            LCLog.Info($"Aspirate both pumps channels {Utility.ListToString(outlets)} {volume1} ul and {volume2} ul return : {ret}");
            return ret;
        }
        /// <summary>
        /// Mirrors the single-pump Aspirate, using DispensePort and a D command with the same
        /// truncated volume-to-step conversion.
        /// </summary>
        public bool Dispense(int idPump, double volume)
        {
            LCLog.Info($"Dispensing Pump{idPump} {volume} ul ...");
            SetValvePositionWithParameter(idPump, _pumpParameter.DispensePort);
            Thread.Sleep(_pumpParameter.ValveSwitchingTime);
            int increment = (int)(volume * _pumpParameter.TotalIncrementSteps / _pumpParameter.TubeSizeUL);
            string response = null;
            string command = string.Format("D{0}R", increment);

            bool ret = SendCommand(idPump, command, out response, command_response_tmout_ms);

            LCLog.Info($"Dispense Pump{idPump} {volume} ul return : {ret}");
            return ret;
        }

        /// <summary>
        /// Id 0 moves both pumps' valves to LevitationPort. Only the valve changes, no plunger
        /// command is sent, and a pump already cached at that port is skipped.
        /// </summary>
        public bool Levitate()
        {
            bool ret_Flag = SetValvePositionWithParameter(0, _pumpParameter.LevitationPort);
            LCLog.Info($"Levitate start : {ret_Flag}");

            return ret_Flag;
        }
        /// <summary>
        /// Sends ?29 and returns true only if the query succeeded and the reply's busy bit was set.
        /// When the first reply says not busy, it asks once more after 10 ms, and that second reply
        /// decides the result.
        /// </summary>
        public bool IsBusy(int idPump)
        {
            // This copies whatever the previous reply left, possibly from the other pump; the copy
            // after the queries replaces it with the fresh value.
            _isBusy[idPump] = _isBusy[0];
            string resp;
            bool bRet = QueryText(idPump, command_response_tmout_ms, "?29", out resp);
            if(bRet && !_isBusy[0])
            {
                //在有些情况下，如完成一次Aspirate命令后，如果立刻去读取isBusy 状态，IsBusy可能不是真正true/false，需要延迟
                Thread.Sleep(10);
                bRet = QueryText(idPump, command_response_tmout_ms, "?29", out resp);
            }
            _isBusy[idPump] = _isBusy[0];
            bRet = bRet && _isBusy[0];
            return bRet;
        }

        /// <summary>
        /// Sends T only to pumps that report busy, and pump 1 is checked and stopped before pump 2
        /// is queried.
        /// </summary>
        public bool TerminateMovesOnAllPumps()
        {
            bool ret_flag = true;
            
            LCLog.Info($"TerminateMovesOnAllPumps ...");
            int idPump = 1;
            if (IsBusy(idPump))
            {
                ret_flag &= TerminateMove(idPump);
            }
            idPump = 2;
            if (IsBusy(idPump))
            {
                ret_flag &= TerminateMove(idPump);
            }
            LCLog.Info($"TerminateMovesOnAllPumps return : {ret_flag}");
            return true;
        }

        /// <summary>
        /// A pump that is not busy is left alone and the call reports true; otherwise the result is
        /// that of the T command.
        /// </summary>
        public bool Abort(int idPump)
        {
            bool ret_flag = true;

            LCLog.Info($"Aborting Pump{idPump} ...");

            if (IsBusy(idPump))
            {
                ret_flag = TerminateMove(idPump);
            }
            LCLog.Info($"Abort Pump{idPump} return : {ret_flag}");
            return ret_flag;
        }

        /// <summary>
        /// Polls ?29 every 200 ms until a valid reply shows the busy bit clear, which returns true,
        /// or until the stopwatch passes timeout_ms, which returns false. A query that still fails
        /// after SendCommand's retries throws out of the loop instead of being polled again. The
        /// timeout is checked only after each poll, so the real wait can exceed timeout_ms by one
        /// poll plus one sleep.
        /// </summary>
        public bool WaitUntilReady(int idPump, int timeout_ms = 180000)  // three minutes
        {
            bool ret_flag = false;
            string resp;
            int sleep_ms = 200;

            LCLog.Info($"WaitUntilReady Pump{idPump} start...");
            
            Stopwatch sw = Stopwatch.StartNew();

            while (true)
            {
                if (QueryText(idPump, command_response_tmout_ms, "?29", out resp) && !_isBusy[0])
                {
                    ret_flag = true;
                    break;
                }
                if (sw.ElapsedMilliseconds > timeout_ms)
                {
                    LCLog.Error($"WaitUntilReady at id {idPump} over timeout {timeout_ms}");
                    break;
                }
                else
                {
                    Thread.Sleep(sleep_ms);
                }
            }
            sw.Stop();

            LCLog.Info($"WaitUntilReady Pump{idPump} return : {ret_flag}");
            return ret_flag;
        }

        /// <summary>
        /// Waits for pump 1 and then pump 2, each with the full timeout, so the worst case is about
        /// twice timeout_ms; pump 2 is waited on even if pump 1 timed out.
        /// </summary>
        public bool WaitUntilAllReady(int timeout_ms = 180000)  // three minutes
        {
            LCLog.Info($"WaitUntilAllReady start...");
            bool ret = WaitUntilReady(1, timeout_ms);
            ret &= WaitUntilReady(2, timeout_ms);
            LCLog.Info($"WaitUntilAllReady return : {ret}");
            return ret;
        }

        /// <summary>
        /// Sends N with the mode, then a V command worth 4000 when mode is 2 and 1000 for any other
        /// mode. Because V is also what SetTopSpeed sends, this replaces any top speed set earlier,
        /// and TopSpeedPump1/2 are not updated.
        /// </summary>
        public bool SetPumpMode(int idPump, int mode)
        {
            LCLog.Info($"SetPumpMode Pump{idPump} {mode} ...");
            string value = null;
            string command = string.Format("N{0}R", mode);

            bool b = SendCommand(idPump, command, out value, command_response_tmout_ms);
            if (!b)
            {
                return false;
            }

            command = "V";
            if (mode == 2)
            {
                command += "4000";  //MaxVelocity
            }
            else
            {
                command += "1000"; //MaxVelocity
            }
            command += "R";

            b = SendCommand(idPump, command, out value, command_response_tmout_ms);

            LCLog.Info($"SetPumpMode Pump{idPump} {mode} return : {b}");
            return b;
        }
        /// <summary>
        /// Sends A with a raw step count and returns as soon as the pump answers, without waiting
        /// for the move; callers that need the move finished use WaitUntilReady.
        /// </summary>
        public bool SetPosition(int idPump, int pos)
        {
            LCLog.Debug($"SetPosition Pump{idPump} {pos} ...");
            string value = null;
            string command = string.Format("A{0}R", pos);

            bool b = SendCommand(idPump, command, out value, command_response_tmout_ms);
            LCLog.Debug($"SetPosition Pump{idPump} {pos} return : {b}");
            return b;
        }
        public bool SetPositionUL(int idPump, double pos_ul)
        {
            bool b = false;

            LCLog.Debug($"SetPosition Pump{idPump} {pos_ul} ul ...");
            
            // Same truncating conversion as Aspirate; for example, 100 ul with 6000 steps over
            // 1000 ul becomes step 600.
            int pos = (int)(pos_ul * _pumpParameter.TotalIncrementSteps / _pumpParameter.TubeSizeUL);
            b = SetPosition(idPump, pos);

            LCLog.Debug($"SetPosition Pump{idPump} {pos_ul} ul return : {b}");
            return b;
        }

        /// <summary>
        /// Reads the step count with ? and converts it back as steps * TubeSizeUL /
        /// TotalIncrementSteps, so 1500 steps with 6000 steps over 1000 ul reads as 250 ul. volume
        /// is computed even when the query fails, and is then 0.
        /// </summary>
        public bool GetPositionUL(int idPump, out double volume)
        {
            bool bRet = true;

            volume = 0;
            
            int value_int;
            bRet = QueryInt(idPump, command_response_tmout_ms, "?", out value_int);
            volume = (double)value_int * _pumpParameter.TubeSizeUL / _pumpParameter.TotalIncrementSteps;

            LCLog.Debug($"GetPositionUL Pump{idPump} return : {volume} & {bRet}");
            return bRet;
        
        }

        public bool SetTopSpeedULPerMin(int idPump, double top_speed_ul_per_min)
        {
            LCLog.Info($"SetTopSpeedULPerMin Pump{idPump} to {top_speed_ul_per_min} ul/min ...");

            bool bRet;
            // Converts ul/min to steps per second as ul/min * TotalIncrementSteps / (60 *
            // TubeSizeUL), truncated; for 6000 steps over 1000 ul, 3000 ul/min gives
            // 3000*6000/60000 = 300.
            int topSpeed_Inc = (int)(top_speed_ul_per_min * _pumpParameter.TotalIncrementSteps / (60 * _pumpParameter.TubeSizeUL));

            bRet = SetTopSpeed(idPump, topSpeed_Inc);

            // The cached TopSpeedPump value is updated only for ids 1 and 2, and only on success.
            if(bRet )
            {
                if (idPump == 1)
                {
                    TopSpeedPump1 = top_speed_ul_per_min;
                }
                else if (idPump == 2)
                {
                    TopSpeedPump2 = top_speed_ul_per_min;
                }
            }
            LCLog.Info($"SetTopSpeedULPerMin Pump{idPump} to {top_speed_ul_per_min} ul/min return : {bRet}");
            return bRet;
        }

        /// <summary>
        /// Inverse of SetTopSpeedULPerMin, computed as steps * 60 * TubeSizeUL /
        /// TotalIncrementSteps. Since the setter truncated, the value read back can be below the
        /// request: 1005 ul/min sets 100 steps and reads back as 1000 ul/min.
        /// </summary>
        public bool GetTopSpeedULPerMin(int idPump, out double top_speed_ul_per_min)
        {
            int topSpeed_Inc = 0;
            // ?1      Start speed
            // ?2      Top speed
            bool bRet = QueryInt(idPump, command_response_tmout_ms, "?2R", out topSpeed_Inc);
            top_speed_ul_per_min = (topSpeed_Inc * 60.0) * _pumpParameter.TubeSizeUL / _pumpParameter.TotalIncrementSteps;

            LCLog.Debug($"GetTopSpeedULPerMin Pump{idPump} return : {top_speed_ul_per_min} ul/min & {bRet}");
            return bRet;
        }
        /// <summary>
        /// Sends V with the raw value, then v and c with it clamped, v to 50..1000 and c to
        /// 50..2700. For topSpeed 30 both become 50; for 1500, v becomes 1000 and c stays 1500. The
        /// result is true only if all three commands succeed.
        /// </summary>
        public bool SetTopSpeed(int idPump, int topSpeed)
        {
            LCLog.Debug($"SetTopSpeed Pump{idPump} to {topSpeed} ...");
            string value = null;
            string command = string.Format("V{0}R", topSpeed);

            bool b = SendCommand(idPump, command, out value, command_response_tmout_ms);

            int s = Math.Min(1000, Math.Max(50, topSpeed));
            command = string.Format("v{0}R", s);    // to correct setting mistakes
            b &= SendCommand(idPump, command, out value, command_response_tmout_ms);

            int s1 = Math.Min(2700, Math.Max(50, topSpeed));
            command = string.Format("c{0}R", s1);    // to correct setting mistakes
            b &= SendCommand(idPump, command, out value, command_response_tmout_ms);

            LCLog.Debug($"SetTopSpeed Pump{idPump} to {topSpeed} return : {b}");
            return b;
        }

        /// <summary>
        /// This getter and the ones below return the raw integer the pump reports for their query
        /// code, with no unit conversion, and 0 when the reply has no parseable data.
        /// </summary>
        public bool GetTopSpeed(int idPump, out int speed)
        {
            // ?1      Start speed
            // ?2      Top speed
            bool bRet = QueryInt(idPump, command_response_tmout_ms, "?2R", out speed);

            LCLog.Debug($"GetTopSpeed Pump{idPump} return : {speed} & {bRet}");
            return bRet;

        }
        public bool GetStartSpeed(int idPump, out int speed)
        {
            // ?1      Start speed
            // ?2      Top speed
            bool bRet = QueryInt(idPump, command_response_tmout_ms, "?1R", out speed);

            LCLog.Debug($"GetStartSpeed Pump{idPump} return : {speed} & {bRet}");
            return bRet;
        }

        public bool GetCutoffSpeed(int idPump, out int speed)
        {
            bool bRet = QueryInt(idPump, command_response_tmout_ms, "?3R", out speed);

            LCLog.Debug($"GetCutoffSpeed Pump{idPump} return : {speed} & {bRet}");
            return bRet;
        }

        public bool GetBacklash(int idPump, out int position)
        {
            bool bRet = QueryInt(idPump, command_response_tmout_ms, "?12R", out position);

            LCLog.Debug($"GetBacklash Pump{idPump} return : {position} & {bRet}");
            return bRet;
        }

        /// <summary>
        /// The position query is sent as a bare ?, without the R that the other query codes here
        /// carry.
        /// </summary>
        public bool GetPosition(int idPump, out int position)
        {
            bool bRet = QueryInt(idPump, command_response_tmout_ms, "?", out position);

            LCLog.Debug($"GetPosition Pump{idPump} return : {position} & {bRet}");
            return bRet;
        }
    
        /// <summary>
        /// Sends K with the raw value; InitializePump applies the configured Backlash to both pumps
        /// this way.
        /// </summary>
        public bool SetBacklash(int idPump, int backlash)
        {
            LCLog.Debug($"SetBacklash Pump{idPump} to {backlash} ...");
            string resp = null;
            string command = string.Format("K{0}R", backlash);

            bool b = SendCommand(idPump, command, out resp, command_response_tmout_ms);

            LCLog.Debug($"SetBacklash Pump{idPump} to {backlash} return : {b}");
            return b;
        }


        /// <summary>
        /// These shorthands pass the fixed codes I, O and B through SetValvePositionWithParameter,
        /// so they share its cache check and its 250 ms pause.
        /// </summary>
        public bool SetValvePositionInput(int idPump)
        {
            LCLog.Info($"SetValvePositionInput Pump{idPump} ...");
            bool ret = SetValvePositionWithParameter(idPump, "I");
            LCLog.Info($"SetValvePositionInput Pump{idPump} return : {ret}");
            return ret;
        }
        public bool SetValvePositionOutput(int idPump)
        {
            LCLog.Info($"SetValvePositionOutput Pump{idPump} ...");
            bool ret = SetValvePositionWithParameter(idPump, "O");
            LCLog.Info($"SetValvePositionOutput Pump{idPump} return : {ret}");
            return ret;
        }
        public bool SetValvePositionBypass(int idPump)
        {
            LCLog.Info($"SetValvePositionBypass Pump{idPump} ...");
            bool ret = SetValvePositionWithParameter(idPump, "B");
            LCLog.Info($"SetValvePositionBypass Pump{idPump} return : {ret}");
            return ret;
        }

        /// <summary>
        /// Returns the cached code from the last successful set rather than a device reading, and
        /// always reports true; id 0 or 1 reads pump 1's cache, and any other id reads pump 2's.
        /// </summary>
        public bool GetValvePosition(int idPump, out string valvePosition)
        {
            if (idPump == 0 || idPump == 1)
            {
                valvePosition = ValvePositionPump1; //按照接口设计，将放弃0 和2. 如果使用，只有1
            }
            else
            {
                valvePosition = ValvePositionPump2; //按照接口设计，将放弃0 和1. 如果使用，只有2
            }

            LCLog.Debug($"GetValvePosition Pump{idPump} return : {valvePosition} & {true}");
            return true;
        }

        /// <summary>
        /// Sends ? followed by the decimal code, so 29 becomes ?29, and returns the reply's data
        /// text, which stays null on a status-only reply.
        /// </summary>
        public bool Query(int idPump, int iCommand, out string state)
        {
            LCLog.Debug($"Query at id {idPump} with command {iCommand}");

            string cmd = $"?{iCommand}";
            return QueryText(idPump, command_response_tmout_ms, cmd, out state);
        }

        /// <summary>
        /// Uses query code 23; the version is whatever data text the reply frame carries.
        /// </summary>
        public bool GetFirmwareVersion(int idPump, out string version) // Get firmware version
        {
            return Query(idPump, 23, out version);
        }
        // ----------- private methods ---------------------------
        private bool InitializePump()
        {
            string respData = null;

            int busyCnt_ = 0;
            
            try
            {
                LCLog.Debug("InitializePump");

                // Each pump first gets up to 600 polls of 100 ms, about 60 s plus query time, to
                // stop being busy; going over only logs a warning, and initialization continues.
                for (int id = 1; id < 3; id++)
                {
                    busyCnt_ = 0;
                    while (IsBusy(id))
                    {
                        Thread.Sleep(100);
                        ++busyCnt_;
                        if (busyCnt_ > 600)
                        {
                            LCLog.Warn($"Pump_{id} busy over 60 seconds");
                            break;
                        }
                    }
                }

                // Starts true and ANDs in each step, so any false step fails the whole
                // initialization. The order is backlash, valve to InitializationPort and then
                // N0Z0R for pump 1, followed by the same for pump 2.
                _isInitialized = true;

                _isInitialized &= SetBacklash(1, _pumpParameter.Backlash);
                _isInitialized &= SetValvePositionWithParameter(1, _pumpParameter.InitializationPort);
                _isInitialized &= SendCommand(1, "N0Z0R", out respData, command_response_tmout_ms);
                _isInitialized &= SetBacklash(2, _pumpParameter.Backlash);
                _isInitialized &= SetValvePositionWithParameter(2, _pumpParameter.InitializationPort);
                _isInitialized &= SendCommand(2, "N0Z0R", out respData, command_response_tmout_ms);

                // The second wait allows 300 polls, about 30 s, before warning and moving on.
                for (int id = 1; id < 3; id++)
                {
                    busyCnt_ = 0;
                    while (IsBusy(id))//this may take about 14 seconds
                    {
                        Thread.Sleep(100);
                        ++busyCnt_;
                        if (busyCnt_ > 300)
                        {
                            LCLog.Warn($"Pump_{id} busy over 30 seconds");
                            break;
                        }
                    }
                }
                // Mode comes from OperationMode and is set only after the wait; SetPumpMode also
                // sends V, so both pumps leave here with V at 4000 or 1000.
                _isInitialized &= SetPumpMode(1, _pumpParameter.OperationMode);
                _isInitialized &= SetPumpMode(2, _pumpParameter.OperationMode);

                // A false step becomes an exception that the first catch below handles, so this
                // method returns only true or throws.
                if (_isInitialized)
                {
                    PumpState = PumpState.Ready;
                }
                else
                {
                    throw new BranoTroException(SolmetoErrorCodes.ErrorOperatePumpDevice, "Pump is not initialized", null);
                }
            }
            catch (BranoTroException)
            {
                // A device failure closes and releases the port here, because Initialize's
                // finally block skips closing it once _isConnected is false.
                _isConnected = false;
                _isInitialized = false;
                _command.Close();
                _command.Dispose();
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception type, for example one from module data that was never set,
                // gets the same cleanup and is wrapped in a BranoTroException with
                // ErrorOperatePumpDevice.
                _isConnected = false;
                _isInitialized = false;
                _command.Close();
                _command.Dispose();
                throw new BranoTroException(SolmetoErrorCodes.ErrorOperatePumpDevice, ex.Message, ex);
            }
            LCLog.Info($"InitializePump return : {_isInitialized}");
            return _isInitialized;
        }

        /// <summary>
        /// Tries at most three times. A false result or an exception on the third try throws
        /// BranoTroException, so callers never actually see a false return from this method.
        /// </summary>
        private bool SendCommand(int idPump, string rawCommand, out string respData, int timeout = 2000)
        {
            int retryCounter = 0;
            bool bResult = false;
            do
            {
                try
                {
                    ++retryCounter;
                    bResult = SendCommand_pass_exception(idPump, rawCommand, out respData, timeout);
                    if (retryCounter > 1)
                    {
                        LCLog.Warn($"Pump command {idPump}:{rawCommand} - try #{retryCounter} with return {bResult}");
                    }
                    // A false result is retried the same way as an exception, and three false
                    // results in a row end the loop and are thrown below.
                    if(bResult || retryCounter == 3)
                    {
                        break;
                    }
                }
                catch (Exception ex)
                { 
                    // An exception on try 1 or 2 is swallowed and the loop goes round again, with
                    // no delay beyond the CommandInterval spacing applied in
                    // SendCommand_pass_exception.
                    if(retryCounter == 3)
                    {
                        throw new BranoTroException(SolmetoErrorCodes.ErrorRunSerialCommand, ex.Message, ex);
                    }
                }
            } while (true);

            if (!bResult)
            {
                throw new BranoTroException(SolmetoErrorCodes.ErrorRunSerialCommand, $"Error in sending command Pump{idPump}-{rawCommand}", null);
            }

            return bResult;
        }
        /// <summary>
        /// Performs one exchange under _objLock, framing the command as a slash, the pump id, the
        /// raw text and a carriage return; SetPosition(1, 0), for example, sends /1A0R followed by
        /// CR.
        /// </summary>
        private bool SendCommand_pass_exception(int idPump, string rawCommand, out string respData, int timeout = 2000)
        {
            bool bResult = false;
            lock (_objLock)
            {
                // Keeps a gap of at least CommandInterval ms after the previous reply: with an
                // interval of 50 and 20 ms elapsed, it sleeps 30 ms. Math.Max turns a negative
                // elapsed time from a clock change into 0, which means a full wait.
                double ellapsedFromLast = Math.Max(0, (DateTime.Now - _lastCommandTime).TotalMilliseconds);
                if (ellapsedFromLast < _pumpParameter.CommandInterval)
                {
                    Thread.Sleep((int)(_pumpParameter.CommandInterval - ellapsedFromLast));
                }

                respData = null;

                // Checked after the spacing wait, so a closed port still costs that wait;
                // SendCommand catches this exception, retries, and finally wraps it.
                if (!_isConnected)
                {
                    throw new Exception (" COM port not opened.");
                }

                string respStr;
                string cmd = string.Format("/{0}{1}\r", idPump, rawCommand);
                _command.RunCommand(cmd.ToCharArray(), timeout, out respStr);


                bResult = IsValidResponse(respStr, out respData);
                // Stamped only after a reply has been processed; if RunCommand throws, the
                // previous stamp stays.
                _lastCommandTime = DateTime.Now;
            }
            return bResult;
        }

        /// <summary>
        /// Returns false instead of throwing: each check throws internally, and the catch logs the
        /// message and clears the result. On a valid frame, a clear 0x20 bit in the status byte
        /// means busy, so '@' (0x40) marks busy and '`' (0x60) ready; a rejected frame leaves
        /// _isBusy[0] unchanged.
        /// </summary>
        private bool IsValidResponse(string response, out string data)
        {
            data = null;
            bool bResult = true;

            try
            {
                if (response == null)
                {
                    throw new Exception("Response data is null");
                }

                int responseLength = response.Length;
                // A status-only frame is 7 characters: '/', '0', status, ETX, CR, LF, '?'.
                if (responseLength < 6)
                {
                    throw new Exception("Response data length less than 6");
                }
                // must begin with /0 and end with '\r\n'+0x03+'?'  前缔0x2F, 0x30 (/0)， '\r\n' 以为CR+LF， ‘?'
                if ((response[0] != '/') || (response[1] != '0'))
                {
                    throw new Exception("Response data doesn't start 0x2F, 0x30 (/0) and end with 0x3F(?).");
                }
                if ((response[responseLength - 1] != '?') || (response[responseLength - 2] != '\n') || (response[responseLength - 3] != '\r') || (response[responseLength - 4] != 0x03))
                {
                    throw new Exception("Response data doesn't end with 0x03 0x0D 0x0A (ETX, Carriage return, Line feed,?).");
                }
                //若第3,第4位不是'@'(0x40)，正常的话，会是  @ b ` c  g字母中的某一个
                if (response[2] != '`' && response[2] != '@' && response[2] != 'b' && response[2] != 'c' && response[2] != 'g')
                {
                    throw new Exception("Response data with error " + LookupErrorCode(response[3]));
                }

                // Data lies between the status byte and ETX; for the 11-character reply /0`3000
                // ETX CR LF ?, the substring from index 3 with length 4 is 3000. A frame of
                // exactly 7 characters leaves data null.
                if (responseLength > 7)
                {
                    // Assigns the data the substring between i=3 and i<length-3
                    // the data bytes are between response[3] and response[length-3]
                    data = response.Substring(3, responseLength - 7);
                }

                // responses with pump busity
                _isBusy[0] = ((response[2] & 0x20) > 0 ? 0 : 1) != 0;
            }
            catch (Exception ex)
            {
                LCLog.Error("Pump IsValidResponse, error: " + ex.Message, ex);
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// Matching is case-sensitive: 'C' and 'c' give the same text through separate cases, and
        /// any character not listed yields Unknown error.
        /// </summary>
        private string LookupErrorCode(char c)
        {
            switch (c)
            {
                //Command-related Errors (Pump can be resent valid command):
                case 'B':   // Invalid Command
                    return "Invalid command";//The Instruction byte was invalid.
                case 'C':   // Invalid Operand
                    return "Invalid parameter";//One of the parameters was outside the acceptable range.
                case 'M':   //FRAM access error.
                    return "FRAM access error";//Requested data store register is not implemented on the current pump platform.
                case 'O':   //Command Overflow.
                    return "Command overflow";//The command queue is full.
                case 'P':
                    return "Command not implemented";
                case 'R':
                    return "Too many loops or loop comand nestiner error";// Failed to locate even loop comand, too deeply nested loop commands (>4 levels), or attempted to use QX loop comand without COMMAND parameter in L instruction.
                case 'S':   //Internal Command Errors.
                    return "Internal command execution error";//The pump encountered a valid command, but failed to properly execute the command.
                case 'c':   //Operand Error.
                    return "Invalid parameter";// One of the parameters was outside the acceptable range, or not allowed for the current command.

                //Device Errors (Pump should be reset):
                case 'A':
                    return "Initialization error";//The pump was not properly initialized.
                case 'G':   //Device not initialized
                    return "Device not yet initialized";//Device not yet initialized.
                case 'Q':   //Checksum failure.
                    return "FRAM or boot code checksum failure";//Checksum of pump firmware (boot code) or FRAM failed.
                case 'T':   //Power-on self-test fail
                    return "Power-on self test fail";//Power-on self-test has failed.
                case 'U':   //Unexpected device reset.
                    return "Watchdog reset";//Watchdog timer expired.  EEPROM configuration may have been corrupted.
                case 'V':   //Low voltage error.
                    return "Low voltage";//The pump is experiencing low voltage conditions.
                case 'W':   //Main code checksum failure.
                    return "Boot code checksum failure";//Checksum of main code failed.

                //Valve Errors (Pump should reset valve errors using the command z<n>&):
                case 'H':   // Valve error
                    return "Valve not configured";//Valve type is not properly configured, or there is a valve type conflict.
                case 'J':
                    return "Valve overload";//The valve motor is drawing an excessive amount of current.
                case 'h':
                    return "Valve move terminated";//The valve move operation was cancelled (the Terminate command was received).
                case 'i':
                    return "No valve steps detected";//No valve steps were detected when the valve moved to the next index position.
                case 'j':
                    return "Step loss detected";//Motor steps were lost when driving the valve to the next index position.
                case 'k':
                    return "Valve Index slot error";//The valve index encoder slot position was not detected.
                case 'l':   // reference voltage check failed.
                    return "Valve drive reference voltage check failure";//Current to voltage conversion for motor drive circuit failed.
                case 'm':   // diagnostics error
                    return "Valve diagnostic error";//Unable to determine encoder position when moving to the next valve position.  Encoder not detected.


                default:
                    return "Unknown error";
            }
        }
        /// <summary>
        /// Sends iR to one pump through the retrying SendCommand, so a failure throws rather than
        /// returning false.
        /// </summary>
        private bool SaveToNonVolitileMemory(int idPump)
        {
            string resp = null;
            LCLog.Debug($"save to non volitile memory at id {idPump}");
            string command = "iR";
            bool b = SendCommand(idPump, command, out resp, command_response_tmout_ms);

            LCLog.Debug($"Pump{idPump} save to non volitile memory return : {b}");
            return b;
        }

        /// <summary>
        /// Succeeds only when the reply carries data that parses as an integer in the invariant
        /// culture; a status-only reply or unparseable text gives false with value 0.
        /// NumberStyles.Any also accepts signs, group separators and surrounding whitespace.
        /// </summary>
        private bool QueryInt(int idPump, int timeout, string command, out int value)
        {
            string data = null;
            value = 0;
            int res3;
            bool b = SendCommand(idPump, command, out data, timeout);
            if (!b)
            {
                return b;
            }

            if (data != null)
            {
                if (int.TryParse(data, NumberStyles.Any, CultureInfo.InvariantCulture, out res3))
                    value = res3;
                else
                    b = false;
            }
            else
                b = false;

            return b;

        }
        /// <summary>
        /// Same rules as QueryInt, but parses the data as a double.
        /// </summary>
        private bool QueryDouble(int idPump, int timeout, string command, out double value)
        {
            string data = null;
            value = 0.0;
            double res;
            bool b = SendCommand(idPump, command, out data, timeout);
            if (!b)
            {
                return b;
            }

            if (data != null)
            {
                if (double.TryParse(data, NumberStyles.Any, CultureInfo.InvariantCulture, out res))
                    value = res;
                else
                    b = false;
            }
            else
                b = false;

            return b;
        }
        /// <summary>
        /// Returns the reply data exactly as SendCommand produced it, which is null when the frame
        /// carries no data.
        /// </summary>
        private bool QueryText(int idPump, int timeout, string command, out string data)
        {
            data = "";
            bool b = SendCommand(idPump, command, out data, timeout);

            return b;
        }

        /// <summary>
        /// Id 0 addresses both pumps and 1 or 2 a single pump; the command is the given code
        /// followed by R. A pump whose cache already equals cmdStr gets nothing sent.
        /// </summary>
        private bool SetValvePositionWithParameter(int idPump, string cmdStr)
        {
            string value = null;
            string command = cmdStr + "R";

            bool ret = true;
            bool needDelay = false;
            if (idPump == 0 || idPump == 1)
            {
                if (!ValvePositionPump1.Equals(cmdStr))
                {
                    ret &= SendCommand(1, command, out value, command_response_tmout_ms);
                    needDelay = true;
                }
            }
            if (idPump == 0 || idPump == 2)
            {
                if (!ValvePositionPump2.Equals(cmdStr))
                {
                    ret &= SendCommand(2, command, out value, command_response_tmout_ms);
                    needDelay = true;
                }
            }

            // The 250 ms pause runs once if any command was actually sent, on top of the
            // ValveSwitchingTime wait that callers add; when every addressed pump was already in
            // position, there is no pause.
            if (ret)
            {
                if (needDelay)
                {
                    Thread.Sleep(250);
                }

                if (idPump == 0 || idPump == 1)
                {
                    ValvePositionPump1 = cmdStr.ToString();
                }

                if (idPump == 0 || idPump == 2)
                {
                    ValvePositionPump2 = cmdStr.ToString();
                }
                LCLog.Debug($"SetValvePositionWithParameter Pump{idPump} with {cmdStr} successful");
            }
            else
            {
                // On failure the affected caches are cleared, so the next request for that pump
                // sends its command again.
                if (idPump == 0 || idPump == 1)
                {
                    ValvePositionPump1 = "";
                }
                if (idPump == 0 || idPump == 2)
                {
                    ValvePositionPump2 = "";
                }
                LCLog.Debug($"SetValvePositionWithParameter Pump{idPump} with {cmdStr} unsuccessful");
            }
            return ret;
        }
        /// <summary>
        /// Sends T to one pump; Abort and TerminateMovesOnAllPumps call this only while the pump
        /// reports busy.
        /// </summary>
        private bool TerminateMove(int idPump)
        {
            string value = null;
            string command = "T";

            return SendCommand(idPump, command, out value, command_response_tmout_ms);
        }

        private string getIndvValveCommand(int idPump, string port_str, int outlet)
        {
            string valveOn = "1";
            string valveOff = "0";

            if (port_str == "I")
            {
                valveOn = "0";
                valveOff = "1";
            }

            // Slots must lie in 1..NumberOfOutlets and be distinct for each pump: a slot out of
            // range throws IndexOutOfRangeException, and a slot that no row sets stays null and
            // adds nothing, which makes the string shorter.
            string[] valveArray = new string[_pumpParameter.NumberOfOutlets];
            for (int i = 0; i < _pumpParameter.NumberOfOutlets; ++i)
            {
                int valveMapped = _pumpParameter.PumpOutletToSyringeMapping[i].Item2;
                if (idPump == 2)
                {
                    valveMapped = _pumpParameter.PumpOutletToSyringeMapping[i].Item3;
                }
                if (_pumpParameter.PumpOutletToSyringeMapping[i].Item1 == outlet)//outlet is one value only
                {
                    valveArray[valveMapped-1] = valveOn;
                }
                else
                {
                    valveArray[valveMapped-1] = valveOff;
                }
            }

            string valveCommandStr = "B";
            for (int i = 0; i < _pumpParameter.NumberOfOutlets; ++i)
            {
                valveCommandStr += valveArray[i];
            }

            return valveCommandStr;
        }

        /// <summary>
        /// Same as the single-outlet version, except that every row whose outlet is in the list is
        /// switched on; outlets must not be null here, which the Aspirate overloads check before
        /// calling.
        /// </summary>
        private string getIndvValveCommand(int idPump, string port_str, List<int> outlets)
        {
            string valveOn = "1";
            string valveOff = "0";

            if (port_str == "I")
            {
                valveOn = "0";
                valveOff = "1";
            }

            string[] valveArray = new string[_pumpParameter.NumberOfOutlets];
            for (int i = 0; i < _pumpParameter.NumberOfOutlets; ++i)
            {
                int valveMapped = _pumpParameter.PumpOutletToSyringeMapping[i].Item2;
                if (idPump == 2)
                {
                    valveMapped = _pumpParameter.PumpOutletToSyringeMapping[i].Item3;
                }
                if (outlets.Contains(_pumpParameter.PumpOutletToSyringeMapping[i].Item1)) //outlet is a list
                {
                    valveArray[valveMapped-1] = valveOn;
                }
                else
                {
                    valveArray[valveMapped-1] = valveOff;
                }
            }

            string valveCommandStr = "B";
            for (int i = 0; i < _pumpParameter.NumberOfOutlets; ++i)
            {
                valveCommandStr += valveArray[i];
            }

            return valveCommandStr;
        }
    }
}
