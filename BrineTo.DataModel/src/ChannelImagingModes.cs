using System.Collections.Generic;
using BranoTro.Common.DataModel;

namespace BrineTo.DataModel
{
    /// <summary>
    /// Channel-dependent imaging modes
    /// </summary>
    public class ChannelImagingModes
    {

        /// <summary>
        /// channel (also imaging range index) associated with this imaging mode
        /// </summary>
        public int Channel
        { get; set; }

        /// <summary>
        /// Sample name associated with the channel.
        /// </summary>
        public string SampleName
        { get; set; }

        /// <summary>
        /// Agent concentration used for this channel's sample.
        /// </summary>
        public double AgentConcentration
        { get; set; }

        /// <summary>
        /// Re-define Imaging mode that channel-dependent.
        /// </summary>
        public List<StainConfig> ImagingModes
        { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        public ChannelImagingModes()
        {

        }
    }
}
