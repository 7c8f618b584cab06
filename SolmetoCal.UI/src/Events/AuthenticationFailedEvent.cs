/*
 * Prism pub-sub event that carries a single string payload to its subscribers.
 */
using Prism.Events;

namespace SolmetoCal.UI.Events
{
    public  class AuthenticationFailedEvent: PubSubEvent<string>
    {
    }
}
