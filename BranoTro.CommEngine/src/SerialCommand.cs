using BranoTro.ExceptionHandler;
using log4net;
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace BranoTro.CommEngine
{
    /// <summary>
    /// Wraps one serial port opened at 9600 baud, 8 data bits, no parity, one stop bit. Commands
    /// are serialized by a lock and each waits for a reply collected by the DataReceived handler
    /// into a shared buffer.
    /// </summary>
    public class SerialCommand : ISerialCommand
    {
        private readonly ILog LCLog = LogManager.GetLogger("CommDev");
        private object _objLock = new object();
        private object _objLockRead = new object();
        private bool _skipCOM1; // should be always false. to use COM1, also change arg from app to include "skip_COM1"

        #region PRIVATE FIELDS
        private SerialPort _comPort;
        private string _currentComPortName;
        private const int COMMAND_MAX_LENGTH = 1024;
        private const ushort MAX_BUFFER_SIZE = 256; // increase this if commands are ever longer than this.
        private const ushort MAX_TOPCON_BUFFER_SIZE = 4096; // Topcon printer uses a reply command that can be huge (like 2200).
        private ushort _nReadBytes;                  // number of bytes read back.
        private byte[] _cmdData = new byte[MAX_BUFFER_SIZE];          // data written to PC, stored as binary
        private byte[] _respData = new byte[MAX_TOPCON_BUFFER_SIZE]; // data read back,  stored as binary
        private const int command_response_tmout_ms = 2000; // how long to wait for a response; if there is no response it's a failure.
        private int _waitTime_ms;
        #endregion

        public byte[] GetRespons
        {
            get { return _respData; }
        }

        public bool IsOpen
        {
            get { return _comPort.IsOpen;  }
        }

        #region PRIVATE EVENT HANDLERS

        // Signalled when data has been received on the com port.
        public ManualResetEvent _oSignalEvent = new System.Threading.ManualResetEvent(false);

        // Signal for shutting down the threads
        private ManualResetEvent _stopper = new System.Threading.ManualResetEvent(false);
        #endregion

        #region CONSTRUCTORS
        public SerialCommand(string com_port_name)
        {

            // _skipCOM1 is never assigned here, so it stays false and this check never throws.
            if(_skipCOM1 && string.Compare(com_port_name, "COM1", true) ==0)
            {
                throw new Exception("Skipping COM1. To override use <skip_COM1>.");
            }

            // Open the com port for full duplex communications.
            _comPort = new SerialPort(com_port_name);
            // The handler is attached before Open so bytes arriving right after opening are still
            // collected.
            _comPort.DataReceived += ComPortDataReceived;

            _comPort.ReadTimeout        = 5000;
            _comPort.WriteTimeout       = 5000;
            _comPort.BaudRate           = 9600;
            _comPort.Parity             = Parity.None;
            _comPort.StopBits           = StopBits.One;
            _comPort.DataBits           = 8;


            try
            {
                // Open throws if the port is missing or already in use; the exception is rethrown
                // unchanged and the port name is only recorded on success.
                _comPort.Open();
                
                _currentComPortName = com_port_name;
            }
            catch
            {
                throw;
            }


            LCLog.Debug($"COM port {com_port_name} open is successful.");
        }

        #endregion


        /// <summary>
        /// Returns null in respPayload when the command is empty, nothing arrives before the wait
        /// ends, or the stopper is signalled. Any failure is rethrown as a BranoTroException.
        /// </summary>
        public void RunCommand(char[] cmdPayload, int maxWaitTime_ms, out string respPayload)
        {
            {
                respPayload = null;

                // Only one command can be in flight, because all commands share _respData,
                // _nReadBytes and the signal event.
                lock (_objLock)
                {
                    ushort nRespLen = 0;

                    try
                    {
                        // The cast truncates payloads over 65535 chars, e.g. 65536 becomes 0 and
                        // the command is treated as empty.
                        ushort nCmdLen = (ushort)cmdPayload.Length;
                        _waitTime_ms = maxWaitTime_ms;
                        // Write the command on the serial port, look for a non- zero nRespLen
                        if (WriteCommand(cmdPayload, nCmdLen, ref nRespLen))
                        {
                            // Respond with what was read in the com buffer.
                            byte[] toReturn = new byte[nRespLen];
                            // Only the first nRespLen bytes are current; the rest of _respData may
                            // hold bytes from earlier replies.
                            lock (_objLockRead)
                            {
                                System.Array.Copy(_respData, toReturn, nRespLen);
                            }
                            // Bytes above 127 decode as '?' under ASCII.
                            respPayload = System.Text.Encoding.ASCII.GetString(toReturn);
                        }

                        return;
                    }
                    catch (Exception ex)
                    {
                        throw new BranoTroException(SolmetoErrorCodes.SERIALCOM_SENT_WRONG_CMD, 
                            $"Comport {_comPort} RunCommand error: {ex.Message}", ex);
                    }
                    finally
                    {
                        // Runs after every call, including failures, so back-to-back commands are
                        // spaced at least 20 ms apart.
                        Thread.Sleep(20);// This 20 ms helps things connect properly.
                    }
                }
            }

        }

        /// <summary>
        /// Added to support a straight command pass through. Needed for kiosk mode, EZTag and Bartag.
        /// </summary>
        /// <param name="cmdPayload"></param>
        /// <param name="maxWaitTime_ms"></param>
        /// <param name="respPayload"></param>
        public void RunCommandByte(byte[] cmdPayload, int maxWaitTime_ms, out byte[] respPayload)
            
        {
            {
                respPayload = null;

                // Shares _objLock with RunCommand, so text and byte commands never overlap.
                lock (_objLock)
                {
                    ushort nRespLen = 0;

                    try
                    {
                        // Same ushort truncation as RunCommand: lengths of 65536 or more wrap.
                        ushort nCmdLen = (ushort)cmdPayload.Length;
                        _waitTime_ms = maxWaitTime_ms;
                        // Write the command on the serial port, look for a non- zero nRespLen
                        if (WriteCommandByte(cmdPayload, nCmdLen, ref nRespLen))
                        {
                            respPayload = new byte[nRespLen];
                            lock (_objLockRead)
                            {
                                System.Array.Copy(_respData, respPayload, nRespLen);
                            }
                        }
                        
                        return;
                    }
                    catch (Exception ex)
                    {
                        throw new BranoTroException(SolmetoErrorCodes.SERIALCOM_SENT_WRONG_CMD, 
                            $"Comport {_comPort} RunCommandByte error: {ex.Message}", ex);
                    }
                    finally
                    {
                        Thread.Sleep(20);// This 20 ms helps things connect properly.
                    }
                }
            }
        }

        /// <summary>
        /// Added just so it can be defined in the interface ISerialCommand while mocking.
        /// </summary>
        public void Dispose()
        {
            CloseComPort();
            // Close runs first so buffers are discarded before the port object is released.
            _comPort.Dispose();
        }

        /// <summary>
        /// Added just so it can be defined in the interface ISerialCommand while mocking.
        /// </summary>
        public void Close()
        {
            CloseComPort();

        }
        /// <summary>
        /// Errors while closing are logged and swallowed, so Close and Dispose do not throw for a
        /// port that has already failed.
        /// </summary>
        private void CloseComPort()
        {

            try
            {
                if (_comPort == null)
                    return;
                if (!_comPort.IsOpen)
                    return;

                if (_comPort.IsOpen)
                {
                    _comPort.DiscardInBuffer();
                    _comPort.DiscardOutBuffer();
                    _comPort.Close();
                }
                LCLog.Debug($"CloseComPort {_comPort.PortName} is closed.");
            }
            catch (Exception ex)
            {
                LCLog.Error("CloseComPort catch error:", ex);
            }
        }

        /// <summary>
        /// Returns true only when at least one byte arrived before the wait ended. The wait is
        /// capped at 45000 ms, and a timeout is logged rather than thrown.
        /// </summary>
        private bool WriteCommand(char[] cmdData, ushort nCmdLen, ref ushort nRespLen)
        {
            int nWaitHandle = 0;

            if (nCmdLen == 0)
                return false;

            bool bSuccess = false;

            // Issue the command and wait for a response for nRespLen bytes up to a timeout period.
            try
            {
                // wait no more than 45 seconds
                if (_waitTime_ms > 45000)
                    _waitTime_ms = 45000;

                // Cleared before sending so a count left over from a late reply to the previous
                // command is not reported as this reply.
                _nReadBytes = (ushort)0;

                _comPort.ReadExisting();
                _comPort.DiscardInBuffer();
                // Reset must come before Write; otherwise a reply that arrives quickly could set
                // the event before it is cleared and the wait would run to the timeout.
                _oSignalEvent.Reset();
                _comPort.Write(cmdData, 0, nCmdLen);

                // Index 0 is the stopper and index 1 is data received; the order matches the cases
                // below.
                nWaitHandle = WaitHandle.WaitAny(new WaitHandle[] { _stopper, _oSignalEvent }, _waitTime_ms);
                switch (nWaitHandle)
                {
                    case WaitHandle.WaitTimeout:
                        LCLog.Error($"WriteCommand timeout. Failed to read back " +
                            $"(waited {_waitTime_ms.ToString()} milliseconds, read {_nReadBytes.ToString()} bytes).");
                        break;
                    // A stop request discards whatever was read, so the caller gets no reply.
                    case 0:
                        _nReadBytes = (ushort)0;
                        LCLog.Debug("WriteCommand:  _stopper signaled.");
                        break;
                    case 1:
                        break;
                }

                // On timeout this still reports any bytes counted so far, so a partial reply can
                // count as success.
                nRespLen = _nReadBytes;
                bSuccess = true;
            }
            catch (Exception ex)
            {
                throw new BranoTroException(SolmetoErrorCodes.SERIALCOM_SENT_WRONG_CMD, 
                    $"Comport {_comPort} WriteCommand error: {ex.Message}", ex);
            }

            // The command is a failure if nRespLen is zero
            if (nRespLen == 0)
                return false;

            return bSuccess;
        }
        /// <summary>
        /// Byte-array twin of WriteCommand with the same clearing order, wait cap and zero-length
        /// failure rule.
        /// </summary>
        private bool WriteCommandByte(byte[] cmdData, ushort nCmdLen, ref ushort nRespLen)
        {
            int nWaitHandle = 0;

            if (nCmdLen == 0)
                return false;

            bool bSuccess = false;

            // Issue the command and wait for a response for nRespLen bytes up to a timeout period.
            try
            {
                // wait no more than 45 seconds
                if (_waitTime_ms > 45000)
                    _waitTime_ms = 45000;

                _nReadBytes = (ushort)0;

                _comPort.ReadExisting();
                _comPort.DiscardInBuffer();
                _oSignalEvent.Reset();
                _comPort.Write(cmdData, 0, nCmdLen);

                nWaitHandle = WaitHandle.WaitAny(new WaitHandle[] { _stopper, _oSignalEvent }, _waitTime_ms);
                switch (nWaitHandle)
                {
                    case WaitHandle.WaitTimeout:
                        LCLog.Error($"WriteCommand timeout. Failed to read back " +
                            $" waited {_waitTime_ms.ToString()} milliseconds, read {_nReadBytes.ToString()} bytes).");
                        break;
                    case 0:
                        _nReadBytes = (ushort)0;
                        LCLog.Debug("WriteCommand:  _stopper signaled.");
                        break;
                    case 1:
                        break;
                }

                nRespLen = _nReadBytes;
                bSuccess = true;
            }
            catch (Exception ex)
            {
                throw new BranoTroException(SolmetoErrorCodes.SERIALCOM_SENT_WRONG_CMD, 
                    $"Comport {_comPort} WriteCommandByte error: {ex.Message}", ex);
            }

            // The command is a failure if nRespLen is zero
            if (nRespLen == 0)
                return false;

            return bSuccess;
        }

        /// <summary>
        /// Runs on a SerialPort worker thread. It drains the port in chunks of up to 1024 bytes
        /// into _respData, keeps only the first 4096 bytes, and signals the waiting command.
        /// </summary>
        private void ComPortDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Each character gets received as one byte.
            int nReadBytesCurrent = 0;
            int bytesToRead = 0;

            // Serializes overlapping DataReceived events so two handlers do not write into
            // _respData at once.
            lock (_objLockRead)
            {
                int accumulatedLen = 0;
                int numOfBytes;
                byte[] readBuf = new byte[COMMAND_MAX_LENGTH + 10];

                try
                {
                    if (_comPort.BytesToRead == 0)
                        return;

                    // Keep looping while there is stuff to read in the buffer
                    do
                    {
                        Array.Clear(readBuf, 0, readBuf.Length);
                        numOfBytes = _comPort.BytesToRead;
                        bytesToRead = (numOfBytes < COMMAND_MAX_LENGTH) ? numOfBytes : COMMAND_MAX_LENGTH;
                        nReadBytesCurrent = _comPort.Read(readBuf, 0, bytesToRead);

                        // Fill up response buffer, keeping within its capacity
                        int room = this._respData.Length - accumulatedLen;
                        int bytesToCopy = (nReadBytesCurrent < room) ? nReadBytesCurrent : room;
                        for (int i = 0; i < bytesToCopy; i++)
                        {
                            this._respData[accumulatedLen + i] = readBuf[i];
                        }

                        // Keep track of bytes read in this loop.
                        accumulatedLen += bytesToCopy;

                        // The 30 ms pause lets the device send more bytes, so a reply split across
                        // arrivals is gathered into one count; at 9600 baud roughly 29 bytes
                        // arrive in that time.
                        Thread.Sleep(30);

                    } while (_comPort.BytesToRead > 0);

                    // Update total bytes read back.
                    _nReadBytes = (ushort)accumulatedLen;
                }
                catch (Exception ex)
                {
                    // An error here happens on the port's event thread, not on the
                    // thread that sent the command, so it is logged rather than thrown.
                    LCLog.Error($"Comport {_comPort} ComPortDataReceived error: {ex.Message}", ex);
                }
                finally
                {
                    // Let the Read loop block finish and tell it to stop when all data is read (signalEvent)
                    if (accumulatedLen > 0)
                    {
                        // Set only when bytes were stored, so an empty event does not end the wait
                        // early.
                        _nReadBytes = (ushort)accumulatedLen;
                        _oSignalEvent.Set();
                    }
                }
            }
        }
    }
}
