using System.Collections.Generic;
using System.Threading;
using log4net;
using BrineTo.DataModel;
using BranoTro.ExceptionHandler;
using BranoTro.MessagingInterfaces;
using System;

namespace BranoTro.FTDI {
    /// <summary>
    /// Drives one FT_DEVICE_4232H adapter as an I2C master through batches of MPSSE commands. All
    /// transfers share s_mpsseBuffer and s_inputBuffer2, so calls must not overlap, and only
    /// SetRegister takes the lock.
    /// </summary>
    public class FtdiDevice : IFtdiDevice, IDeviceInfo {
        /// <summary>
        /// This is 500 bytes. The largest batch built here is the start condition at 57 bytes, so
        /// every command sequence fits.
        /// </summary>
        public const int BufferLength = 0x1f4;

        const byte I2CDirSdAinScLin = 0x00;
        const byte I2CDirSdAinScLout = 0x01;
        const byte I2CDirSdAoutScLout = 0x03;
        const byte I2CDirSdAoutScLin = 0x02;
        const byte I2CDataSdAhiScLhi = 0x03;
        const byte I2CDataSdAloScLhi = 0x01;
        const byte I2CDataSdAloScLlo = 0x00;
        const byte I2CDataSdAhiScLlo = 0x02;

        const byte MsbFallingEdgeClockByteIn = 0x24;
        const byte MsbRisingEdgeClockByteIn = 0x20;
        const byte MsbFallingEdgeClockByteOut = 0x11;
        const byte MsbDownEdgeClockBitIn = 0x26;
        const byte MsbUpEdgeClockByteIn = 0x20;
        const byte MsbUpEdgeClockByteOut = 0x10;
        const byte MsbRisingEdgeClockBitIn = 0x22;
        const byte MsbFallingEdgeClockBitOut = 0x13;

        /// <summary>
        /// Holds only while command 0x8A is in effect in ConfigureMpsseMode. With divide-by-5 left
        /// on, the same divisor gives a fifth of the rate. Divisor 49 is sent as low byte 49 and
        /// high byte 0.
        /// </summary>
        const uint ClockDivisor = 49;  /* Value of clock divisor, SCL Frequency = 60/((1+49)*2) (MHz) = 400kHz */

        bool _isInitialized;
        bool _isConnected;
        bool _mpsseSuccess;

        public bool mpsseSuccess { get { return _mpsseSuccess; } }

        public bool IsInitialized { get { return _isInitialized; } }

        readonly ILog LCLog = LogManager.GetLogger("HdwDev");
        byte[] s_mpsseBuffer = new byte[BufferLength];
        byte[] s_inputBuffer = new byte[BufferLength];
        byte[] s_inputBuffer2 = new byte[BufferLength];

        public byte[] MpsseBuffer { get { return s_mpsseBuffer; } }
        public byte[] InputBuffer { get { return s_inputBuffer; } }
        public byte[] InputBuffer2 { get { return s_inputBuffer2; } }

        I2CDevice _myI2CDevice = new I2CDevice();
        I2CDevice.FT_DEVICE _targetDeviceType = I2CDevice.FT_DEVICE.FT_DEVICE_4232H;

        object lock_registry = new object();

        public bool IsConnected { get { return _isConnected; } }

        IInstrumentControl _insControl;

        FtdiState _ftdiState;
        public FtdiState FtdiState { get { return _ftdiState; } }

        public FtdiDevice(BaseCommandProcessor control) {
            _isInitialized = false;
            _insControl = control.InstrumentControl;
            _ftdiState = FtdiState.Closed;
        }

        ~FtdiDevice() {
            Close();
        }

        /// <summary>
        /// Does nothing more once it has succeeded. Throws BranoTroException, rather than returning
        /// false, when no matching adapter can be put into MPSSE mode.
        /// </summary>
        public bool Initialize() {
            if (_isInitialized) return true;

            LCLog.Debug("Initializing FtdiDevice ...");
            CreateI2CDevice();

            if (!_isInitialized)
                throw new BranoTroException(SolmetoErrorCodes.FTDI_CannotInitialized,"Can't initialize FTDI Device", null);

            LCLog.Debug("FtdiDevice Initializd.");
            return true;
        }

        /// <summary>
        /// On failure the state becomes Fail and IsConnected keeps its old value.
        /// </summary>
        public bool Close() {
            I2CDevice.FT_STATUS ftStatus;
            ftStatus = _myI2CDevice.Close();
            if (ftStatus == I2CDevice.FT_STATUS.FT_OK) {
                _isConnected = false;
                return true;
            }
            else
                _ftdiState = FtdiState.Fail;
            return false;
        }

        public List<DeviceInfo> GetDeviceInfo() {
            List<DeviceInfo> devInfoList = new List<DeviceInfo>();
            DeviceInfo di = new DeviceInfo("FTDI", "FTDI");
            uint driverVersion = 0, libraryVersion = 0;
            _myI2CDevice.GetDriverVersion(ref driverVersion);
            _myI2CDevice.GetLibraryVersion(ref libraryVersion);
            di.SoftwareVersion = "Driver Ver: " + driverVersion.ToString() + " Library Ver: " + libraryVersion.ToString();
            devInfoList.Add(di);
            return devInfoList;
        }

        /// <summary>
        /// Sends a start, then the address with the write bit, and leaves the bus mid-transaction,
        /// so the caller must send the stop. Returns 0 on ACK and 1 on any failure.
        /// </summary>
        public byte CheckDeviceConnected(byte i2cDeviceAddress) {
            byte returnValue;
            SetI2CStartCondition();
            Thread.Sleep(10);
            returnValue = I2C_SendDeviceAddrAndCheckACK(i2cDeviceAddress, false);
            return returnValue;
        }

        /// <summary>
        /// Returns 0 only when the target acknowledges. Send errors, read errors and NACK all
        /// return 1 and cannot be told apart.
        /// </summary>
        public byte I2C_SendDeviceAddrAndCheckACK(byte address, bool read) {
            byte pinDirections;
            byte pinValues;
            uint NumBytesToSend = 0;

            // Takes a 7-bit address and puts the R/W flag in bit 0, so 0x50 becomes 0xA0 for a
            // write and 0xA1 for a read. Bit 7 of the argument is shifted out.
            address = (byte)(address << 1);

            if (read)
                address |= 1;

            // The OR with (0x00 & 0xf8) sets the upper five pins of the low byte to 0 in every pin
            // command in this file.
            pinDirections = (byte)((I2CDirSdAinScLin << 0) | (0x00 & 0xf8));
            pinValues = (byte)((I2CDataSdAhiScLhi << 0) | (0x00 & 0xf8));
            s_mpsseBuffer[NumBytesToSend++] = 0x80; /* Command to set directions of lower 8 pins and force value on bits set as output */
            s_mpsseBuffer[NumBytesToSend++] = pinDirections; /* SDA=input, SCL=input */
            s_mpsseBuffer[NumBytesToSend++] = pinValues;  /* SDA=High, SCL=High */

            s_mpsseBuffer[NumBytesToSend++] = MsbFallingEdgeClockByteOut; /* Command to clock data out MSB on -ve clock edge */
            s_mpsseBuffer[NumBytesToSend++] = 0x00; /* Data length of 0x0000 means 1 byte data to clock out */
            s_mpsseBuffer[NumBytesToSend++] = 0x00;
            s_mpsseBuffer[NumBytesToSend++] = address;

            pinDirections = (byte)((I2CDirSdAinScLin << 0) | (0x00 & 0xf8));
            pinValues = (byte)((I2CDataSdAloScLhi << 0) | (0x00 & 0xf8));

            s_mpsseBuffer[NumBytesToSend++] = 0x80; /* Command to set directions of lower 8 pins and force value on bits set as output */
            s_mpsseBuffer[NumBytesToSend++] = pinDirections; /* SDA=input, SCL=input */
            s_mpsseBuffer[NumBytesToSend++] = pinValues; /* SDA=low, SCL=high */
            // The ninth clock reads back the acknowledge bit. The batch yields exactly one byte,
            // which Receive_Data(1) waits for.
            s_mpsseBuffer[NumBytesToSend++] = MsbRisingEdgeClockBitIn; /* Command to clock in bits on -ve clock MSB first */
            s_mpsseBuffer[NumBytesToSend++] = 0x00; /* Length of 1 bit to clock in */
            s_mpsseBuffer[NumBytesToSend++] = 0x87;

            if (Send_Data(NumBytesToSend) != 0) {
                return (0x01);
            }

            if (Receive_Data(1) != 0) {
                return (0x01);
            }

            // Only bit 0 of the returned byte carries the sampled SDA level, and 1 there means
            // NACK.
            if ((s_inputBuffer2[0] & 0x01) != 0) {  /*Check ACK bit 0 on data byte read out */
                return (0x01);  /* No device connected */
            }
            return (0x00);
        }

        /// <summary>
        /// Uses the same framing as the address byte but sends the value unchanged. It is valid
        /// only after a start and an acknowledged address.
        /// </summary>
        public byte SetByte(byte dataByteToSend) {
            byte pinDirections;
            byte pinValues;
            uint NumBytesToSend = 0;

            pinDirections = (byte)((I2CDirSdAinScLin << 0) | (0x00 & 0xf8));
            pinValues = (byte)((I2CDataSdAhiScLhi << 0) | (0x00 & 0xf8));

            s_mpsseBuffer[NumBytesToSend++] = 0x80; /* Command to set directions of lower 8 pins and force value on bits set as output */
            s_mpsseBuffer[NumBytesToSend++] = pinDirections; /* SDA=input, SCL=input */
            s_mpsseBuffer[NumBytesToSend++] = pinValues; /* SDA=High, SCL=High */

            s_mpsseBuffer[NumBytesToSend++] = MsbFallingEdgeClockByteOut; /* Command to clock data out MSB on -ve clock edge */
            s_mpsseBuffer[NumBytesToSend++] = 0x00; /* Data length of 0x0000 means 1 byte data to clock out */
            s_mpsseBuffer[NumBytesToSend++] = 0x00;
            s_mpsseBuffer[NumBytesToSend++] = dataByteToSend;

            pinDirections = (byte)((I2CDirSdAinScLin << 0) | (0x00 & 0xf8));
            pinValues = (byte)((I2CDataSdAloScLhi << 0) | (0x00 & 0xf8));

            s_mpsseBuffer[NumBytesToSend++] = 0x80; /* Command to set directions of lower 8 pins and force value on bits set as output */
            s_mpsseBuffer[NumBytesToSend++] = pinDirections; /* SDA=input, SCL=input */
            s_mpsseBuffer[NumBytesToSend++] = pinValues; /* SDA=low, SCL=high */
            s_mpsseBuffer[NumBytesToSend++] = MsbRisingEdgeClockBitIn; /* Command to clock in bits on -ve clock MSB first */
            s_mpsseBuffer[NumBytesToSend++] = 0x00; /* Length of 1 bit to clock in */
            s_mpsseBuffer[NumBytesToSend++] = 0x87;

            if (Send_Data(NumBytesToSend) != 0) {
                return (0x01);
            }

            if (Receive_Data(1) != 0) {
                return (0x01);
            }

            if ((s_inputBuffer2[0] & 0x01) != 0) {  /*Check ACK bit 0 on data byte read out */
                return (0x01);  /* No device connected */
            }
            return (0x00);
        }

        /// <summary>
        /// Clocks in one byte, then sends ACK when ack is true or NACK when it is false, so pass
        /// false on the last byte of a read. The byte lands in InputBuffer2[0], and the return
        /// value is only a 0 or 1 status.
        /// </summary>
        public byte GetByte(bool ack) {
            byte pinDirections;
            byte pinValues;
            uint NumBytesToSend = 0;

            pinDirections = (byte)((I2CDirSdAinScLin << 0) | (0x00 & 0xf8));
            pinValues = (byte)((I2CDataSdAloScLhi << 0) | (0x00 & 0xf8));

            s_mpsseBuffer[NumBytesToSend++] = 0x80; /* Command to set directions of lower 8 pins and force value on bits set as output */
            s_mpsseBuffer[NumBytesToSend++] = pinDirections; /* SDA=input, SCL=Input */
            s_mpsseBuffer[NumBytesToSend++] = pinValues; /* SDA=low, SCL=High */
            s_mpsseBuffer[NumBytesToSend++] = MsbUpEdgeClockByteIn; /* Command to clock data byte in MSB on -ve clock edge */
            s_mpsseBuffer[NumBytesToSend++] = 0x00; /* Data length of 0x0000 means 1 byte data to clock in */
            s_mpsseBuffer[NumBytesToSend++] = 0x00;

            pinDirections = (byte)((I2CDirSdAinScLin << 0) | (0x00 & 0xf8));
            pinValues = (byte)((I2CDataSdAhiScLhi << 0) | (0x00 & 0xf8));

            s_mpsseBuffer[NumBytesToSend++] = 0x80; /* Command to set directions of lower 8 pins and force value on bits set as output */
            s_mpsseBuffer[NumBytesToSend++] = pinDirections; /* SDA=input, SCL=input */
            s_mpsseBuffer[NumBytesToSend++] = pinValues; /* SDA=high, SCL=high */
            s_mpsseBuffer[NumBytesToSend++] = MsbFallingEdgeClockBitOut; /* Command to clock out bits MSB first on clock falling edge */
            s_mpsseBuffer[NumBytesToSend++] = 0x00;
            // A single bit is clocked out from the MSB, so 0x00 drives SDA low for ACK and 0xFF
            // leaves it high for NACK.
            if (ack)
                s_mpsseBuffer[NumBytesToSend++] = 0x00; /* ACK bit */
            else
                s_mpsseBuffer[NumBytesToSend++] = 0xFF; /* NACK bit */
            pinDirections = (byte)((I2CDirSdAinScLin << 0) | (0x00 & 0xf8));
            pinValues = (byte)((I2CDataSdAloScLhi << 0) | (0x00 & 0xf8));

            s_mpsseBuffer[NumBytesToSend++] = 0x80; /* Command to set directions of lower 8 pins and force value on bits set as output */
            s_mpsseBuffer[NumBytesToSend++] = pinDirections; /* SDA=input, SCL=input */
            s_mpsseBuffer[NumBytesToSend++] = pinValues; /* SDA=low, SCL=high */
            s_mpsseBuffer[NumBytesToSend++] = 0x87;
            if (Send_Data(NumBytesToSend) != 0) {
                return (0x01);
            }

            if (Receive_Data(1) != 0) {
                return (0x01);
            }
            return (0x00);
        }

        /// <summary>
        /// The lock keeps the whole start, address, register, value and stop sequence from
        /// interleaving with another SetRegister. Every path ends with a stop, so the bus is
        /// released even after a NACK. Returns true only if all three bytes were acknowledged.
        /// </summary>
        public bool SetRegister(byte deviceAddress, byte registerAddress, byte writeValue) {
            byte returnValue;
            lock (lock_registry) {
                returnValue = CheckDeviceConnected(deviceAddress);
                if (returnValue != 0x00) {
                    SetI2CStopCondition();
                    return false;
                }
                returnValue = SetByte(registerAddress);
                if (returnValue != 0x00) {
                    SetI2CStopCondition();
                    return false;
                }
                returnValue = SetByte(writeValue);
                // The stop is sent whatever the last ACK was, and its own status is ignored.
                SetI2CStopCondition();
            }
            return (returnValue == 0x00);
        }

        /// <summary>
        /// Each level is written six times so it stays on the pins for several command periods.
        /// Fewer repeats shorten the time between edges.
        /// </summary>
        public byte SetI2CStartCondition() {
            byte pinDirections;
            byte pinValues;
            byte I;
            uint NumBytesToSend = 0;

            pinDirections = (byte)((I2CDirSdAinScLin << 0) | (0x00 & 0xf8));
            pinValues = (byte)((I2CDataSdAloScLlo << 0) | (0x00 & 0xf8));

            for (I = 0; I < 6; I++) {
                s_mpsseBuffer[NumBytesToSend++] = 0x80; /* Command to set directions of lower 8 pins and force value on bits set as output */
                s_mpsseBuffer[NumBytesToSend++] = pinDirections; /* SDA=in, SCL=in */
                s_mpsseBuffer[NumBytesToSend++] = pinValues; /* SDA=low, SCL=low*/
            }

            pinDirections = (byte)((I2CDirSdAinScLin << 0) | (0x00 & 0xf8));
            pinValues = (byte)((I2CDataSdAhiScLlo << 0) | (0x00 & 0xf8));

            for (I = 0; I < 6; I++) {
                s_mpsseBuffer[NumBytesToSend++] = 0x80; /* Command to set directions of lower 8 pins and force value on bits set as output */
                s_mpsseBuffer[NumBytesToSend++] = pinDirections; /* SDA=in, SCL=in */
                s_mpsseBuffer[NumBytesToSend++] = pinValues; /* SDA=high, SCL=low*/
            }

            pinDirections = (byte)((I2CDirSdAinScLin << 0) | (0x00 & 0xf8));
            pinValues = (byte)((I2CDataSdAhiScLhi << 0) | (0x00 & 0xf8));

            for (I = 0; I < 6; I++) {
                s_mpsseBuffer[NumBytesToSend++] = 0x80; /* Command to set directions of lower 8 pins and force value on bits set as output */
                s_mpsseBuffer[NumBytesToSend++] = pinDirections; /* SDA=in, SCL=in */
                s_mpsseBuffer[NumBytesToSend++] = pinValues; /* SDA=high, SCL=high*/
            }

            pinDirections = (byte)((I2CDirSdAinScLin << 0) | (0x00 & 0xf8));
            // SDA falling while SCL is high is the start edge. It relies on the SDA-high, SCL-high
            // state written just before.
            pinValues = (byte)((I2CDataSdAloScLhi << 0) | (0x00 & 0xf8));
            s_mpsseBuffer[NumBytesToSend++] = 0x80; /* Command to set directions of lower 8 pins and force value on bits set as output */
            s_mpsseBuffer[NumBytesToSend++] = pinDirections; /* SDA=in, SCL=in */
            s_mpsseBuffer[NumBytesToSend++] = pinValues; /* SDA=low, SCL=high */

            if (Send_Data(NumBytesToSend) != 0) {
                return (0x01);
            }
            return (0x00);
        }
        /// <summary>
        /// Uses the same six-fold repetition as the start, and the sequence ends with both lines
        /// written low. Returns only a 0 or 1 status.
        /// </summary>
        public byte SetI2CStopCondition() {
            byte pinDirections;
            byte pinValues;
            byte I;
            uint NumBytesToSend = 0;

            pinDirections = (byte)((I2CDirSdAinScLin << 0) | (0x00 & 0xf8));
            pinValues = (byte)((I2CDataSdAhiScLhi << 0) | (0x00 & 0xf8));

            for (I = 0; I < 6; I++) {
                s_mpsseBuffer[NumBytesToSend++] = 0x80; /* Command to set directions of lower 8 pins and force value on bits set as output */
                s_mpsseBuffer[NumBytesToSend++] = pinDirections; /* SDA=in, SCL=in */
                s_mpsseBuffer[NumBytesToSend++] = pinValues; /* SDA=high, SCL=high*/
            }

            pinDirections = (byte)((I2CDirSdAinScLin << 0) | (0x00 & 0xf8));
            pinValues = (byte)((I2CDataSdAhiScLlo << 0) | (0x00 & 0xf8));

            for (I = 0; I < 6; I++) {
                s_mpsseBuffer[NumBytesToSend++] = 0x80; /* Command to set directions of lower 8 pins and force value on bits set as output */
                s_mpsseBuffer[NumBytesToSend++] = pinDirections; /* SDA=in, SCL=in */
                s_mpsseBuffer[NumBytesToSend++] = pinValues; /* SDA=high, SCL=low*/
            }

            pinDirections = (byte)((I2CDirSdAinScLin << 0) | (0x00 & 0xf8));
            pinValues = (byte)((I2CDataSdAloScLlo << 0) | (0x00 & 0xf8));

            for (I = 0; I < 6; I++) {
                s_mpsseBuffer[NumBytesToSend++] = 0x80; /* Command to set directions of lower 8 pins and force value on bits set as output */
                s_mpsseBuffer[NumBytesToSend++] = pinDirections; /* SDA=in, SCL=in */
                s_mpsseBuffer[NumBytesToSend++] = pinValues; /* SDA=low, SCL=low*/
            }

            if (Send_Data(NumBytesToSend) != 0) {
                return (0x01);
            }
            return (0x00);
        }

        /// <summary>
        /// Makes two passes over all adapters. The first records the COM port of every matching
        /// adapter in SerialPortsUsage, including ones not opened afterwards. The second keeps open
        /// the first matching adapter that enters MPSSE mode.
        /// </summary>
        bool CreateI2CDevice() {
            uint numDevs = 0;
            _myI2CDevice.GetNumberOfDevices(ref numDevs);
            I2CDevice.FT_DEVICE actualDevice = I2CDevice.FT_DEVICE.FT_DEVICE_UNKNOWN;
            for (uint i = 0; i < numDevs; i++) {
                _myI2CDevice.OpenByIndex(i);
                _myI2CDevice.GetDeviceType(ref actualDevice);
                if (actualDevice == _targetDeviceType) {
                    string comPort = "";
                    _myI2CDevice.GetCOMPort(out comPort);
                    _insControl.SerialPortsUsage[comPort] = ApiConstants.apiKeys[ParamsId.FTDI];
                    LCLog.Debug($"Device {i} comport {comPort} is logged.");
                }
                // Each device is closed after inspection so the second pass can reopen it by
                // index.
                _myI2CDevice.Close();
            }

            for (uint i = 0; i < numDevs; i++) {
                _myI2CDevice.OpenByIndex(i);
                _myI2CDevice.GetDeviceType(ref actualDevice);
                LCLog.Debug($"CreateI2cDevice : {actualDevice}");
                if (actualDevice != _targetDeviceType) {
                    // Not the device that we want.
                    _myI2CDevice.Close();
                } else {
                    // Reset so that an exception in ConfigureMpsseMode leaves it false instead of
                    // holding an earlier adapter's result.
                    _mpsseSuccess = false;
                    try {
                        // An FT_EXCEPTION counts as a failed configuration, and the loop moves on
                        // to the next matching adapter.
                        _mpsseSuccess = ConfigureMpsseMode();
                    } catch (I2CDevice.FT_EXCEPTION) {
                        LCLog.Warn($"Error configuring MPSSE mode for device {i}.");
                    }

                    if (!_mpsseSuccess) {
                        LCLog.Warn($"Error configuring MPSSE mode for device {i}.");
                    }
                    if (_mpsseSuccess) {
                        _ftdiState = FtdiState.Open;
                        _isInitialized = true;
                        _isConnected = true;

                        string comPort = "";
                        _myI2CDevice.GetCOMPort(out comPort);
                        LCLog.Debug($"Device {i} is successfully initialized at comport {comPort}.");

                        // Returns with the device still open, and all later transfers use this
                        // handle.
                        return true;
                    } else {
                        _myI2CDevice.Close();
                    }
                }
            }
            // Reached when no adapter matched or none could be configured, and Initialize then
            // throws.
            _ftdiState = FtdiState.Fail;
            return false;
        }

        /// <summary>
        /// The order matters: reset the bit mode before entering MPSSE, flush stale bytes before
        /// the sync check, and send the I2C configuration only after the echo is confirmed.
        /// </summary>
        bool ConfigureMpsseMode() {
            // Sets the read and write timeouts in milliseconds for the FT2232H
            if (_myI2CDevice.SetTimeouts(5000, 5000) != I2CDevice.FT_STATUS.FT_OK) {
                Console.WriteLine("Initialization error 1: error setting timeouts.");
                return false;
            }
            // Set the latency timer
            if (_myI2CDevice.SetLatency(16) != I2CDevice.FT_STATUS.FT_OK) {
                Console.WriteLine("Initialization error 2: error setting latency.");
                return false;
            }
            // Set flow control
            if (_myI2CDevice.SetFlowControl(0x0100, 0x0, 0x0) != I2CDevice.FT_STATUS.FT_OK) {
                LCLog.Warn("Initialization error 3: error setting flow control.");
                return false;
            }

            // Turn on the bit mode to reset the FT2232H
            if (_myI2CDevice.SetBitMode(0x0, 0x00) != I2CDevice.FT_STATUS.FT_OK) {
                LCLog.Warn("Initialization error 4: reset error.");
                return false;
            }
            // Turn off bit mode - enter MPSSE Mode
            if (_myI2CDevice.SetBitMode(0x0, 0x02) != I2CDevice.FT_STATUS.FT_OK) {
                LCLog.Warn("Initialization error 5: MPSSE configuration mode error.");
                return false;
            }

            // Flush the read buffer
            FlushBuffer();
            ////////////////////////////////////////////////////////////////
            // Synchronize the MPSSE interface by sending bad command 0xAA
            ////////////////////////////////////////////////////////////////
            uint numBytesToSend = 0;
            // Any leftover bytes in the receive queue would be read as the reply to this byte,
            // which is why the flush comes first.
            s_mpsseBuffer[numBytesToSend++] = 0xAA;

            if (Send_Data(numBytesToSend) != 0) {
                LCLog.Warn("Synchronization error.");
                return false;
            }

            if (Receive_Data(2) != 0) {
                LCLog.Warn("Synchronization error.");
                return false;
            }

            // A working MPSSE answers an unknown command with 0xFA followed by the rejected byte,
            // here 0xAA.
            if (s_inputBuffer2[0] != 0xFA || s_inputBuffer2[1] != 0xAA) {
                LCLog.Warn("No response to bad command.");
                return false;
            }
            ////////////////////////////////////////////////////////////////
            // Configure the MPSSE for I2C communications
            ////////////////////////////////////////////////////////////////
            byte pinDirections;
            byte pinValues;

            numBytesToSend = 0;
            s_mpsseBuffer[numBytesToSend++] = (byte)0x8A; /* Ensure disable clock divide by 5 for 60Mhz master clock */
            s_mpsseBuffer[numBytesToSend++] = (byte)0x97; /* Ensure turn off adaptive clocking */
            s_mpsseBuffer[numBytesToSend++] = (byte)0x8C; /* Enable 3 phase data clock, used by I2C to allow data on both clock edges */
            s_mpsseBuffer[numBytesToSend++] = (byte)0x86; /* Command to set clock divisor */
            s_mpsseBuffer[numBytesToSend++] = (byte)(ClockDivisor & 0xff); /* Set 0xValueL of clock divisor */
            s_mpsseBuffer[numBytesToSend++] = (byte)((ClockDivisor >> 8) & 0xff); /* Set 0xValueH of clock divisor */
            s_mpsseBuffer[numBytesToSend++] = (byte)0x85; /* Ensure loopback off */

            pinDirections = (byte)((I2CDirSdAinScLin << 0) | (0x00 & 0xf8));
            // Leaves both lines written low at the end of configuration.
            pinValues = (byte)((I2CDataSdAloScLlo << 0) | (0x00 & 0xf8));
            s_mpsseBuffer[numBytesToSend++] = 0x80; /* Command to set directions of lower 8 pins and force value on bits set as output */
            s_mpsseBuffer[numBytesToSend++] = pinDirections; /* SDA=in, SCL=in */
            s_mpsseBuffer[numBytesToSend++] = pinValues; /* SDA=low, SCL=low*/

            if (Send_Data(numBytesToSend) != 0) {
                LCLog.Warn("MPSSE Configuration error.");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Discards whatever the chip has queued. The bytes go into s_inputBuffer and are not used.
        /// </summary>
        bool FlushBuffer() {
            uint numBytes = 0;
            uint numBytesRead = 0;

            ////////////////////////////////////////////////////////////////
            // Read any data from the FT2232H receive buffer
            ////////////////////////////////////////////////////////////////
            if (_myI2CDevice.GetRxBytesAvailable(ref numBytes) != I2CDevice.FT_STATUS.FT_OK) {
                return false;
            }

            if (numBytes > 0) {
                if (_myI2CDevice.Read(s_inputBuffer, numBytes, ref numBytesRead) != I2CDevice.FT_STATUS.FT_OK) {
                    return false;
                }
                return true;
            }
            return true;
        }
        /// <summary>
        /// Returns 1 unless the driver reports FT_OK and accepted every byte. A short write counts
        /// as a failure and is not retried.
        /// </summary>
        byte Send_Data(uint bytesToSend) {
            I2CDevice.FT_STATUS ftStatus;
            uint myBytesToSend = bytesToSend;
            uint myBytesWritten = 0;

            // Send off the BYTEs in our buffer
            ftStatus = _myI2CDevice.Write(s_mpsseBuffer, myBytesToSend, ref myBytesWritten);
            if ((myBytesWritten != myBytesToSend) || (ftStatus != I2CDevice.FT_STATUS.FT_OK)) {
                return 1;
            }
            return 0;
        }
        /// <summary>
        /// Collects bytes into s_inputBuffer2 from index 0, overwriting earlier results. It copies
        /// everything the chip has queued, so more than bytesToRead bytes may land there.
        /// </summary>
        byte Receive_Data(uint bytesToRead) {
            I2CDevice.FT_STATUS ftStatus;
            uint numBytes = 0;
            uint numDataReadCalls = 0;
            uint numBytesRead = 0;
            uint inputCount = 0;
            uint inputLength = 0;
            bool fTimeout = false;
            uint myInputLength = 0;

            while ((inputLength < bytesToRead) && !fTimeout) {
                ftStatus = _myI2CDevice.GetRxBytesAvailable(ref numBytes);
                ////////////////////////////////////////////////////////////
                // Check to see if there are bytes available to read
                ////////////////////////////////////////////////////////////
                if ((numBytes > 0) && (ftStatus == I2CDevice.FT_STATUS.FT_OK)) {
                    ftStatus = _myI2CDevice.Read(s_inputBuffer, numBytes, ref myInputLength);
                    ////////////////////////////////////////////////////////
                    // At least one byte is available so read it
                    ////////////////////////////////////////////////////////
                    if ((numBytes == myInputLength) && (ftStatus == I2CDevice.FT_STATUS.FT_OK)) {
                        inputCount = 0;
                        while (inputCount < myInputLength) {
                            s_inputBuffer2[numBytesRead] = s_inputBuffer[inputCount];
                            inputCount++;
                            numBytesRead++;
                        }
                        inputLength += myInputLength;
                    } else {
                        return 0x01;
                    }
                    ////////////////////////////////////////////////////////
                    //  To prevent an endless loop
                    ////////////////////////////////////////////////////////
                    numDataReadCalls++;
                    // After 5000 polls, with or without data, the loop ends with status 1.
                    if (numDataReadCalls == 5000) {
                        fTimeout = true;
                    } else {
                        // Yields the rest of the time slice between reads.
                        Thread.Sleep(0);
                    }
                } else if (ftStatus != I2CDevice.FT_STATUS.FT_OK) {
                    return 0x01;
                } else {
                    numDataReadCalls++;
                    if (numDataReadCalls == 5000) {
                        fTimeout = true;
                    } else {
                        Thread.Sleep(1);
                    }
                }
            }
            if (fTimeout) {
                return (0x01);
            }
            return (0x00);
        }
    }
}
