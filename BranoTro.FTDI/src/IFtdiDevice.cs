/*
 * Declares the contract for an FTDI adapter that drives an I2C bus: set-up and shutdown, state
 * flags, byte buffers, and byte-level bus steps (start and stop conditions, address with
 * read/write bit, single-byte write and read, device probe), most of which return a byte status.
 */
using BrineTo.DataModel;

namespace BranoTro.FTDI
{
    public interface IFtdiDevice : IDeviceInfo
    {
        FtdiState FtdiState { get; }
        bool IsInitialized { get; }

        bool IsConnected { get; }

        bool mpsseSuccess { get; }

        byte[] MpsseBuffer { get; }
        byte[] InputBuffer { get; }
        byte[] InputBuffer2 { get; }

        bool Initialize();

        bool Close();

        bool SetRegister(byte deviceAddress, byte registerAddress, byte writeValue);

        byte SetByte(byte dataByteToSend); //I2C Write 1 byte

        byte GetByte(bool ack); //I2C Read 1 byte

        byte SetI2CStartCondition();

        byte SetI2CStopCondition();

        byte I2C_SendDeviceAddrAndCheckACK(byte address, bool read); // send device addr, followed by R/W bit.

        byte CheckDeviceConnected(byte i2cAddress);
    }
}
