/*
 * WCF callback contract from instrument to central, mirroring the other direction's
 * command-type-plus-bytes signature.
 */
using System.ServiceModel;

namespace BranoTro.MessagingInterfaces
{
    [ServiceContract(SessionMode = SessionMode.Allowed)]
    public interface IFromInstrumentToCentral
    {
        [OperationContract]
        bool CallbackToCentralPC(CommandType cmdID, byte[] payloadData);

    }
}
