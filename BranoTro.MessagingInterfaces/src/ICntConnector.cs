/*
 * Contract for passing a command message on toward the instrument, returning a bool.
 */
namespace BranoTro.MessagingInterfaces
{
    public interface ICntConnector
    {
        bool SendToInstrumentCommand(CommandMessage theCmd);
    }
}
