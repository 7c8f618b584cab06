/*
 * Defines Prism pub-sub event types for scheduled tasks finishing or being cleared, and for
 * temperature protocols starting, completing and updating step display. The two scheduled-task
 * events carry no payload; the others carry the protocol, a tuple of the model and executed
 * protocol, or a tuple of the current step and its display info.
 */
using Prism.Events;
using BranoTro.Common.DataModel;

namespace BranoTro.Common.Event
{
    public class ScheduledTasksCompletionEvent : PubSubEvent
    {
        public ScheduledTasksCompletionEvent()
            : base()
        { }
    }

    public class ScheduledTasksClearedEvent : PubSubEvent
    {
        public ScheduledTasksClearedEvent()
            : base()
        { }
    }

    public class TemperatureProtocolStarted : PubSubEvent<TemperatureControlProtocol>
    {
        public TemperatureProtocolStarted()
            : base()
        { }
    }

    public class TemperatureProtocolCompletion : PubSubEvent<(TemperatureControlProtocol protocol, ExecutedTemperatureControlProtocol executedProtocol)>
    {
        public TemperatureProtocolCompletion()
            : base()
        { }
    }

    public class TemperatureProtocolStepDisplayInfoUpdate : PubSubEvent<(ThermalStep currentStep, StepDisplayInfo displayInfo)>
    {
        public TemperatureProtocolStepDisplayInfoUpdate()
            : base()
        { }
    }
}
