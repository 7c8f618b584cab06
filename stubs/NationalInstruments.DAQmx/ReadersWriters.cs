// Stand-in for NI-DAQmx .NET (device SDK): no hardware here; written from this repo's callers.
using System;

namespace NationalInstruments.DAQmx
{
    /// <summary>
    /// Reads digital lines. A read needs a device to sample, and there is none here, so every read
    /// fails the way DAQmx does for a missing device (the real NI driver wraps the error).
    /// </summary>
    public class DigitalSingleChannelReader
    {
        private readonly DaqStream _stream;

        public DigitalSingleChannelReader(DaqStream stream)
        {
            _stream = stream;
        }

        public bool[] ReadSingleSampleMultiLine()
        {
            throw DaqSystem.NoDevice();
        }

        public bool ReadSingleSampleSingleLine()
        {
            throw DaqSystem.NoDevice();
        }
    }

    /// <summary>
    /// Writes digital lines. With no device behind the task the samples go nowhere; the write
    /// never fails, because the simulated NI driver writes through this class.
    /// </summary>
    public class DigitalSingleChannelWriter
    {
        private readonly DaqStream _stream;

        public DigitalSingleChannelWriter(DaqStream stream)
        {
            _stream = stream;
        }

        public void WriteSingleSampleMultiLine(bool autoStart, bool[] data)
        {
        }
    }

    /// <summary>
    /// Reads one sample from each analog input channel of a task; there is no device to sample
    /// here, so the read fails.
    /// </summary>
    public class AnalogMultiChannelReader
    {
        private readonly DaqStream _stream;

        public AnalogMultiChannelReader(DaqStream stream)
        {
            _stream = stream;
        }

        public double[] ReadSingleSample()
        {
            throw DaqSystem.NoDevice();
        }
    }
}
