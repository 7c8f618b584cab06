/*
 * Sends callback or connection-request messages, the latter with a logging flag, and accepts an
 * updated IP address string.
 */
namespace BranoTro.MessagingInterfaces
{
    public interface IRmConnector
    {
        bool SendCallbackCommand(CommandMessage theCmd);

        bool SendConnectionRequestCommand(CommandMessage theCmd, bool logMessages);

        void UpdateIPAddress(string ipaddress);
    }
}
