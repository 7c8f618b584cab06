/*
 * WCF contract for central-to-instrument calls carrying a command type and raw bytes, with
 * sessions optional.
 */
using System.ServiceModel;

namespace BranoTro.MessagingInterfaces
{
    [ServiceContract(SessionMode = SessionMode.Allowed)]
    public interface IFromCentralToInstrument
    {
        [OperationContract]
        bool RunAction(CommandType cmdID, byte[] payloadData);
    }
}
