/*
 * Declares Prism pub/sub event types, each fixing by its generic argument the payload that
 * publishers send and subscribers receive through the event aggregator.
 */
using BranoTro.Common.Event;
using Prism.Events;
using System;

namespace BranoTro.Common.Event
{
    /// <summary>
    /// The tuple elements are unnamed, so subscribers read them positionally as Item1, Item2 and
    /// Item3.
    /// </summary>
    public class PostRunInformationEvent : PubSubEvent<(Guid, Temperature, string)> { }
    public class ProtocolChangedReturnEvent : PubSubEvent<Guid> { }
    public class ExperimentCompletedEvent : PubSubEvent<Guid> { }
    public class StepImageScanReturnEvent : PubSubEvent<(Guid, Guid)> { }

    public class ProtocolActiveStepDurationChangedEvent : PubSubEvent<(Guid, double)> { }
    public class ProtocolThermalRegulationEndedEvent : PubSubEvent<Guid> { }
    public class TaskAddedToScheduleEvent : PubSubEvent<string> { }
    /// <summary>
    /// This event carries no payload, so subscribers receive only the notification.
    /// </summary>
    public class ScheduledTasksToStartEvent : PubSubEvent { }
    public class ScheduledTaskStartEvent : PubSubEvent<double> { }
}
