/*
 * Contract for sending one serial command and collecting its reply, as text or raw bytes.
 */
namespace BranoTro.CommEngine
{
    public interface ISerialCommand
    {
        void RunCommand(char[] cmdPayload, int maxWaitTime_ms, out string respPayload);

        void RunCommandByte(byte[] cmdPayload, int maxWaitTime_ms, out byte[] respPayload);

        void Close();

        void Dispose();
    }
}
