using Prism.Events;

namespace IxraNo.Events
{
    /// <summary>
    /// Published by the experiment log controller when its list of recent runs changes.
    /// </summary>
    public class ExperimentLogChangedEvent : PubSubEvent<bool>
    {
    }
}
