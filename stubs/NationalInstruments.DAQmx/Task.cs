// Stand-in for NI-DAQmx .NET (device SDK): no hardware here; written from this repo's callers.
using System;

namespace NationalInstruments.DAQmx
{
    /// <summary>
    /// A DAQmx task: the channels it owns and the stream its readers and writers use. Creating,
    /// configuring and disposing a task touches no hardware, so it never fails here (the
    /// simulated NI driver goes through these calls).
    /// </summary>
    public class Task : IDisposable
    {
        public Task()
        {
            DIChannels = new DIChannelCollection();
            DOChannels = new DOChannelCollection();
            AIChannels = new AIChannelCollection();
            Stream = new DaqStream(this);
        }

        public DIChannelCollection DIChannels { get; }

        public DOChannelCollection DOChannels { get; }

        public AIChannelCollection AIChannels { get; }

        public DaqStream Stream { get; }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The data stream of a task.
    /// </summary>
    public class DaqStream
    {
        internal DaqStream(Task task)
        {
        }
    }

    public enum ChannelLineGrouping
    {
        OneChannelForAllLines
    }

    public enum AITerminalConfiguration
    {
        Rse
    }

    public enum AIVoltageUnits
    {
        Volts
    }

    /// <summary>A digital input channel of a task.</summary>
    public class DIChannel
    {
        internal DIChannel()
        {
        }
    }

    /// <summary>A digital output channel of a task.</summary>
    public class DOChannel
    {
        internal DOChannel()
        {
        }
    }

    /// <summary>An analog input channel of a task.</summary>
    public class AIChannel
    {
        internal AIChannel()
        {
        }
    }

    public class DIChannelCollection
    {
        internal DIChannelCollection()
        {
        }

        public DIChannel CreateChannel(string lines, string nameToAssignToLines, ChannelLineGrouping lineGrouping)
        {
            return new DIChannel();
        }
    }

    public class DOChannelCollection
    {
        internal DOChannelCollection()
        {
        }

        public DOChannel CreateChannel(string lines, string nameToAssignToLines, ChannelLineGrouping lineGrouping)
        {
            return new DOChannel();
        }
    }

    public class AIChannelCollection
    {
        internal AIChannelCollection()
        {
        }

        public AIChannel CreateVoltageChannel(string physicalChannelName, string nameToAssignChannel,
            AITerminalConfiguration terminalConfiguration, double minimumValue, double maximumValue, AIVoltageUnits units)
        {
            return new AIChannel();
        }
    }
}
