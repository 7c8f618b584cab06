/*
 * Central-side contract: runs callbacks for a command message, or inserts typed byte-payload
 * commands.
 */
namespace BranoTro.MessagingInterfaces
{
    public interface ICentralControl
    {
        bool RunCallbackActions(CommandMessage theCmd);
        bool InsertCommand(CommandType cmdID, byte[] byteArrayP);
    }
}
