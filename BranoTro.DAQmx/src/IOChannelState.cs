/*
 * Per-line record: whether the line is an output and its last set value.
 */
namespace BranoTro.DAQmx
{
    public class IOChannelState
    {
        public bool IsOutputChannel { get; set; } = false;
        public bool OutputChannelValue { get; set; } = false;

        public IOChannelState(bool isOutput)
        {
            IsOutputChannel = isOutput;
            OutputChannelValue = false;
        }
    }
}
