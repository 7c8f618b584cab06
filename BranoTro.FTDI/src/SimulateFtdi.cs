/*
 * Simulates the adapter without touching any bus. Initialize sets the state flags once, and each
 * I2C step only reports a status built from those flags: 0 when ready and 1 otherwise. SetByte and
 * GetByte check only the initialized flag, the start, stop and address steps need both flags, and
 * CheckDeviceConnected checks only the connected flag. Close only logs and leaves the flags as
 * they are, so the steps keep returning 0 after it. SetRegister returns true in every state, and
 * the three buffers are allocated but not written here.
 */
using System.Collections.Generic;
using BranoTro.Common;
using BrineTo.DataModel;
using log4net;
using Unity;

namespace BranoTro.FTDI
{
    public class SimulateFtdi : IFtdiDevice
    {
        public FtdiState FtdiState { get; set; }
        private readonly log4net.ILog LCLog = log4net.LogManager.GetLogger("HdwDev");
        private bool _isInitialized;
        private bool _isConnected;
        /// <summary>
        /// Resolved from the Unity container on every read rather than cached.
        /// </summary>
        private InstrumentData InstrumentData => (InstrumentData)UnityIoC.AppContainer.Resolve(typeof(InstrumentData));

        public bool IsInitialized => _isInitialized;

        public bool IsConnected => _isConnected;

        /// <summary>
        /// Sizes all three buffers; the public fields and the read-only properties hand out the
        /// same arrays, so callers can change their contents.
        /// </summary>
        public const int BufferLength = 500;
        public byte[] s_mpsseBuffer = new byte[BufferLength];
        public byte[] s_inputBuffer = new byte[BufferLength];   //ini the buffer
        public byte[] s_inputBuffer2 = new byte[BufferLength]; //ini the buffer

        public byte[] MpsseBuffer => s_mpsseBuffer;
        public byte[] InputBuffer => s_inputBuffer;
        public byte[] InputBuffer2 => s_inputBuffer2;
        private bool _mpsseSuccess;
        public bool mpsseSuccess => _mpsseSuccess;

        /// <summary>
        /// Starts disconnected with both flags false, so every status step returns 1 until
        /// Initialize runs.
        /// </summary>
        public SimulateFtdi()
        {
            _isInitialized = false;
            _isConnected = false;
            FtdiState = FtdiState.Disconnect;
            LCLog.Debug("SimulateFtdi SimulateFtdi.");
        }
        /// <summary>
        /// Clears only the connected flag, so after finalization CheckDeviceConnected would return
        /// 1 while SetByte and GetByte still return 0.
        /// </summary>
        ~SimulateFtdi()
        {
            _isConnected = false;
            Close();
        }
        /// <summary>
        /// A second call returns true at once without logging or resetting anything.
        /// </summary>
        public bool Initialize()
        {
            if (_isInitialized)
            {
                return true;
            }
            
            FtdiState = FtdiState.MpsseChecked;
            _isInitialized = true;
            _isConnected = true;
            _mpsseSuccess = true;
            LCLog.Debug("SimulateFtdi Initialized.");
            return true;
        }

        public bool Close()
        {
            LCLog.Debug("SimulateFtdi Close.");
            return true;
        }

        /// <summary>
        /// Builds a new one-entry list on each call, whatever the state.
        /// </summary>
        public List<DeviceInfo> GetDeviceInfo()
        {
            var list = new List<DeviceInfo>();
            var dev = new DeviceInfo("FTDI", "Simulated FTDI");
            list.Add(dev);
            return list;
        }

        /// <summary>
        /// The data byte is ignored.
        /// </summary>
        public byte SetByte(byte dataByteToSend)
        {
            LCLog.Debug("SimulateFtdi SetByte.");
            if (_isInitialized)
            {
                return 0;
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// Ack is ignored and no data is read, so the result is a status: 0 once initialized, else
        /// 1.
        /// </summary>
        public byte GetByte(bool ack)        // Read byte from I2C slave
        {
            LCLog.Debug("SimulateFtdi GetByte.");
            if (_isInitialized)
            {
                return 0;
            }
            else
            {
                return 1;
            }
        }

        public byte SetI2CStartCondition()
        {
            if (_isInitialized && _isConnected)
            {
                return 0;
            }
            else
            {
                return 1;
            }
        }

        public byte SetI2CStopCondition()
        {
            if (_isInitialized && _isConnected)
            {
                return 0;
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// Address and read flag are ignored; only the two flags decide the result.
        /// </summary>
        public byte I2C_SendDeviceAddrAndCheckACK(byte address, bool read)
        {
            if (_isInitialized && _isConnected)
            {
                return 0;
            }
            else
            {
                return 1;
            }
        }

        public byte CheckDeviceConnected(byte i2cDeviceAddress)
        {
            if (_isConnected)
                return 0;
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// Returns true even before Initialize, unlike the byte-status steps.
        /// </summary>
        public bool SetRegister(byte deviceAddress, byte registerAddress, byte writeValue)
        {
            return true;
        }
    }
}
