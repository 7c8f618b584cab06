using BranoTro.Common.OS;
using static BranoTro.Common.Utility;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;

namespace BranoTro.Common.DataModel
{
    public class CartridgeConfig
    {
        /// <summary>
        /// Used as part of the scan-line file names.
        /// </summary>
        public string CartridgeParameterType { get; set; } = "EOS-4";

        public string CartridgeType { get; set; }
        public string BarcodeFormat { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string ParameterFilename { get; set; }

        public bool CartridgeReuse { get; set; }
        public bool LaneReuse { get; set; }

        public Point3D CoreReferencePosition { get; set; } = new Point3D();
        [JsonIgnore]
        public int NumberOfSeparationChannels => SeparationChannels.Count;
        public IList<SeparationChannelConfig> SeparationChannels { get; set; } = new List<SeparationChannelConfig>();

        public class SeparationChannelConfig
        {
            /// <summary>
            /// Each separation channel index.
            /// </summary>
            public int Channel { get; set; }

            /// <summary>
            /// Distance between sample input and the center of the separation channel.
            /// </summary>
            public double DistanceB2C { get; set; }

            public double SplitterLength { get; set; }


            /// <summary>
            /// Indicates whether this is an empty lane
            /// </summary>
            [JsonIgnore]
            public bool IsEmpty { get; set; }

            /// <summary>
            /// Imaging Center Line
            /// </summary>
            public Line3D ImagingCenterLine = new Line3D();

            /// <summary>
            /// Separation Channel
            /// </summary>
            public Box3D SeparationChannel = new Box3D();

            /// <summary>
            /// Amount of error the cartridge has in how well flow switches over
            /// </summary>
            public double FocusCorrectionOffset = 0;

            /// <summary>
            /// Starting Position for Cell Finding Analysis
            /// </summary>
            public double AnalysisStartX = 0.2;

            /// <summary>
            /// Starting Position for Scan Line Detection
            /// </summary>
            public double AlignmentStartX = 0.2;

            public double PreviewHeightMargin = 0;

            /// <summary>
            /// X Range where lane should not be used to compute lane location.
            /// </summary>
            public Range NonImagingRangeX = new Range();

            /// <summary>
            /// X Range where lane should not be used for alignment.
            /// </summary>
            public Range NonAlignmentRangeX = new Range();

            /// <summary>
            ///  X Range which should be plotted in UI.
            /// </summary>
            public Range DisplayRangeX = new Range();

            /// <summary>
            /// Y Range where cell detection should be done.
            /// </summary>
            public Range AlignmentRangeY = new Range(-1.172, 1.172);
        }

        public double GetFlowDistancePerSec()
        {
            // Pump speed times 2 gives the flow per minute; dividing by 60 gives per second.
            double flowRatePermin = FlowParamsPerPump.Speed * 2;//Number of steps moved in 1 sec
            float flowRatemmsec = (float)flowRatePermin / 60;//flowRatemlsec in mm/sec
            // Divides by the cross-section of channel 0 (YSize·ZSize) to get a linear speed;
            // throws if there are no channels.
            double distPerSec = flowRatemmsec / (SeparationChannels[0].SeparationChannel.YSize * SeparationChannels[0].SeparationChannel.ZSize);
            return (distPerSec);
        }


        public PumpRunParameters LoadParamsPerPump { get; set; } = new PumpRunParameters();
        public PumpRunParameters FlowParamsPerPump { get; set; } = new PumpRunParameters();
        public PumpRunParameters CollectionParamsPerPump { get; set; } = new PumpRunParameters();
        public PumpRunParameters AdvanceParamsPerPump { get; set; } = new PumpRunParameters();
        public double SampleInputVolume { get; set; } = 0;
        public ScanLineConfig ScanLineConfig { get; set; } = null;

        public static CartridgeConfig Load(string filename)
        {
            CartridgeConfig config = Serialization.FromJsonFile<CartridgeConfig>(filename);
            // Without ParameterFilename the file is already the full config.
            if (config.ParameterFilename == null)
                return config;
            string currentPath = Path.GetDirectoryName(filename);
            string path = Path.Combine(currentPath, config.ParameterFilename);
            // The parameter file is resolved relative to the directory of the first file, and
            // supplies everything except the identity fields copied below.
            CartridgeConfig parameters = Serialization.FromJsonFile<CartridgeConfig>(path);
            parameters.Name = config.Name;
            parameters.Description = config.Description;
            parameters.CartridgeType = config.CartridgeType;
            parameters.BarcodeFormat = config.BarcodeFormat;
            parameters.CartridgeReuse = config.CartridgeReuse;
            parameters.LaneReuse = config.LaneReuse;
            return parameters;
        }

    }
}
