using BranoTro.Common;
using BranoTro.Common.DataModel;
using BrineTo.DataModel;
using System.Collections.Generic;
using System.Linq;

namespace BranoTro.InsControl
{
	/// <summary>
	/// Defines the parameters of each image captured in a scan
	/// </summary>
	public class ScanParameters
	{
		/// <summary>
		/// Type of scan - Subscan or BackgroundCarrier
		/// </summary>
		public ScanType ChannelScanType;

		/// <summary>
		/// ProtocolAssayStepReadBase.StepID associated with this scan
		/// </summary>
		public string StepID;

		/// <summary>
		/// Channel (out of 2) of this scan.  Number starts from 1 and ends at 2.
		/// This property is set to -1 if it is a data processing channel scan only without any image acquisition
		/// </summary>
		public int Channel;

		/// <summary>
		/// 1-based index of this subscan within its channel.
		/// This property is set to -1 if it is a data processing channel scan only without any image acquisition
		/// </summary>
		public int ChannelScanIndex;

		/// <summary>
		/// Indicates if this is the last scan of this channel
		/// </summary>
		public bool LastChannelScan;

		/// <summary>
		/// X, Y, Z and Focus position for this scan
		/// </summary>
		public ScanPoint4D ScanPosition;

		/// <summary>
		/// Number of images captured in this channel
		/// </summary>
		public int NumberOfScansPerChannel;

		/// <summary>
		/// Focus position for this scan
		/// </summary>
		public double ScanFocusPosition;

		/// <summary>
		/// Indicated the progress of the scan
		/// </summary>
		public double CartridgeScanProgress;

		/// <summary>
		/// Indicates if this is the first scan of the cartridge
		/// </summary>
		public bool FirstCartridgeScan;

		/// <summary>
		/// Indicates if this is the last scan of the cartridge
		/// </summary>
		public bool LastCartridgeScan;

		/// <summary>
		/// Indicates if the whole scan is completed
		/// </summary>
		public bool ScanCompleted;

		/// <summary>
		/// A list of ImagingModeAndExposure to be captured in this scan
		/// </summary>
		public List<ImagingModeAndExposure> ImgExps;

		/// <summary>
		/// Indicate if it is required to block xyz stage movement when completing this scan
		/// </summary>
		public XYZStageWaitType WaitType;

		/// <summary>
		/// Indicate how much settling time to wait after xyz stage position is updated.
		/// </summary>
		public int SettlingTimeInMs;

		/// <summary>
		/// Indicates if only brightfield images should be captured.
		/// </summary>
		public bool BrightFieldOnly;

		/// <summary>
		/// Number of z stack images to be captured in this scan
		/// </summary>
		public int NumberOfZStackImages;

		/// <summary>
		/// Interval between 2 z stack images in units
		/// </summary>
		public double ZStackInterval;

		/// <summary>
		/// Array of z stack positions (if non-null, this overwrites ScanPosition.XYZ.Z)
		/// </summary>
		public List<System.Tuple<string, double>> ZPositions;

		#region Public methods

		/// <summary>
		/// Constructor
		/// </summary>
		public ScanParameters()
		{
			ChannelScanType = ScanType.NotDefined;
			StepID = null;
			Channel = -1;
			ChannelScanIndex = -1;
			LastChannelScan = false;
			ScanPosition = null;
			NumberOfScansPerChannel = -1;
			ScanFocusPosition = -1;
			CartridgeScanProgress = 0.0;
			FirstCartridgeScan = false;
			LastCartridgeScan = false;
			ScanCompleted = false;
			ImgExps = null;
			WaitType = XYZStageWaitType.MoveOnly;
			SettlingTimeInMs = 0;
			BrightFieldOnly = false;
			// A single z image by default means no z stack.
			NumberOfZStackImages = 1;
			ZStackInterval = 0;
			ZPositions = null;
		}

		/// <summary>
		/// Copy this object
		/// </summary>
		/// <returns>Copy of this object</returns>
		public ScanParameters Copy()
		{
			return new ScanParameters
			{
				ChannelScanType = this.ChannelScanType,
				StepID = this.StepID,
				Channel = this.Channel,
				ChannelScanIndex = this.ChannelScanIndex,
				LastChannelScan = this.LastChannelScan,
				ScanPosition = this.ScanPosition,
				NumberOfScansPerChannel = this.NumberOfScansPerChannel,
				ScanFocusPosition = this.ScanFocusPosition,
				CartridgeScanProgress = this.CartridgeScanProgress,
				FirstCartridgeScan = this.FirstCartridgeScan,
				LastCartridgeScan = this.LastCartridgeScan,
				ScanCompleted = this.ScanCompleted,
				ImgExps = this.ImgExps,
				WaitType = this.WaitType,
				SettlingTimeInMs = this.SettlingTimeInMs,
				BrightFieldOnly = this.BrightFieldOnly,
				NumberOfZStackImages = this.NumberOfZStackImages,
				ZStackInterval = this.ZStackInterval,
				ZPositions = Serialization.FromJson<List<System.Tuple<string, double>>>(Serialization.ToJson(this.ZPositions))
			};
		}

		/// <summary>
		/// Generate the list of ScanParameters to scan all images for the cartridge
		/// </summary>
		/// <param name="stepID">ProtocolAssayStepReadBase.StepID associated with this scan</param>
		/// <param name="scanType">Type of scan - Subscan or BackgroundCarrier</param>
		/// <param name="channelImagingModes">List of ChannelImagingModes for this cartridge</param>
		/// <param name="numImagesPerChannel">Number of images to be captured in each channel scan</param>
		/// <param name="selectedChannelScanPositions">List of selected zero-based location indices to be scanned for this channel. Null means all subscans will be scanned.</param>
		/// <param name="numImagesPerLocation">Number of images to be captured at each location</param>
		/// <param name="safe_y">Hardware Y value for channel scan at safe position (only X and Z Hw values will be calculated for this position)</param>
		/// <param name="scanLines">ScanLine4D for all channels of this cartridge</param>
		/// <param name="imagingData">ImagingModuleData from MachineConfiguration corresponding to this machine</param>
		/// <param name="max_expfactor">Max exposure factor for the defined samples</param>
		/// <param name="brightfield_only">If true, only brightfield images will be captured for background carrier</param>
		/// <param name="num_z_images">number of z images to be taken for this channel</param>
		/// <param name="z_interval">Interval between 2 z images in units</param>
		/// <param name="z_positions">Array of z stack positions (if non-null, this overwrites ScanPosition.XYZ.Z)</param>
		/// <returns>ScanParameters list for this cartridge scan</returns>
		public static List<ScanParameters> GenerateScanList(string stepID, ScanType scanType, List<ChannelImagingModes> channelImagingModes, int numImagesPerChannel, List<int> selectedChannelScanPositions,
															int numImagesPerLocation, double safe_y, List<ScanLine4D> scanLines, ImagingModuleData imagingData, double max_expfactor,
															bool brightfield_only, int num_z_images, double z_interval, List<System.Tuple<string, double>> z_positions)
		{
			var scanlist = new List<ScanParameters>();
			if (channelImagingModes == null || scanLines == null)
			{
				// Null inputs return null and not an empty list, so callers must check for null.
				return null;
			}

			try
			{
				ScanParameters sparam;
				int total_num_images = 1;
				int channel_ix = 0;

				//for channel scan, first generate a scan param for channel scan at safe_y position
				foreach (ChannelImagingModes channelmode in channelImagingModes)
				{
					// ChannelImagingModes.Channel is 1-based, and scanLines is indexed by that
					// channel, not by the order in the channel list.
					int channel_imaging_ix = channelmode.Channel - 1;
					for (int i = 0; i < numImagesPerChannel; i++)
					{
						// Even-numbered channel passes walk the scan line from A to B and odd ones
						// from B to A, so consecutive channels start where the stage already is.
						// With 5 images, the second channel visits subscans 4,3,2,1,0.
						int subscan_ix = channel_ix % 2 == 0 ? i : numImagesPerChannel - 1 - i;     //scan in forward direction for first channel and reverse for second

						//make a copy of the same scan position for i number of images in this channel scan and capture all these images
						//this will minimize y motion between images
						if (selectedChannelScanPositions == null || selectedChannelScanPositions.Exists(x => x == subscan_ix))
						{
							// The safe-Y entry and the closing safe move are tied to i being 0 and
							// i being last. If the first or last slot is excluded by the
							// selection, that channel gets no opening or closing safe move.
							if (i == 0)
							{
								sparam = new ScanParameters();
								sparam.Channel = channelmode.Channel;
								// The channel number assigned just above is overwritten. Entries
								// with Channel -1 and null ImgExps are motion-only moves, and no
								// image is acquired for them.
								sparam.Channel = -1;        //set it to -1 so that DatagramBuilder will build the correct datagram
								sparam.ImgExps = null;
								// GetStagePos returns a new point whenever there is more than one
								// position. With a single position it returns a copy of A, so
								// changing Y here never alters the scan line.
								sparam.ScanPosition = GetStagePos(scanLines[channel_imaging_ix], subscan_ix, numImagesPerChannel);
								sparam.ScanPosition.XYZ.Y = safe_y;
								sparam.NumberOfScansPerChannel = numImagesPerChannel;
								sparam.WaitType = XYZStageWaitType.MoveAndReply;
								sparam.BrightFieldOnly = brightfield_only;
								sparam.NumberOfZStackImages = num_z_images;
								sparam.ZStackInterval = z_interval;
								sparam.ZPositions = z_positions;
								scanlist.Add(sparam);
							}

							//then generate a series of scan param for each image positions in this channel scan
							sparam = new ScanParameters();
							sparam.StepID = stepID;
							sparam.ChannelScanType = scanType;
							sparam.Channel = channelmode.Channel;
							sparam.ChannelScanIndex = subscan_ix + 1;
							sparam.ImgExps = GetScanImgExps(channelmode.ImagingModes, imagingData, channelmode.SampleName, channelmode.AgentConcentration, max_expfactor);
							sparam.ScanPosition = GetStagePos(scanLines[channel_imaging_ix], subscan_ix, numImagesPerChannel);
							sparam.NumberOfScansPerChannel = numImagesPerChannel;
							sparam.LastChannelScan = (i == numImagesPerChannel - 1);
							// Progress counts every slot, including subscans skipped by
							// selectedChannelScanPositions, so it still rises evenly. With 2
							// channels of 5 images, the third image of channel 2 gives 100*8/10 =
							// 80.
							sparam.CartridgeScanProgress = 100.0 * total_num_images / (numImagesPerChannel * channelImagingModes.Count);
							sparam.FirstCartridgeScan = (i == 0 && channel_ix == 0);
							sparam.LastCartridgeScan = (sparam.LastChannelScan && channel_ix == channelImagingModes.Count - 1);
							// Only the first image of a channel blocks and then settles for 100 ms
							// after the move from the safe position. Later images on the same line
							// move without waiting.
							sparam.WaitType = (i == 0) ? XYZStageWaitType.MoveAndWait : XYZStageWaitType.MoveOnly;
							// The settling time applies only after the long move from safe Y.
							// Short steps along the line use 0.
							sparam.SettlingTimeInMs = (i == 0) ? 100 : 0;
							sparam.BrightFieldOnly = brightfield_only;
							sparam.NumberOfZStackImages = num_z_images;
							sparam.ZStackInterval = z_interval;
							sparam.ZPositions = z_positions;
							scanlist.Add(sparam);

							for (int j = 1; j < numImagesPerLocation; j++)
							{
								// The same instance is added repeatedly rather than copies, so any
								// later change to one of these entries, including the
								// ScanCompleted flag, shows up in all of them.
								scanlist.Add(sparam);
							}

							if (i == numImagesPerChannel - 1)
							{
								//generate a scan param for the last position in the channel with XYZStageWaitType.MoveAndReply only
								sparam = new ScanParameters();
								sparam.Channel = channelmode.Channel;
								sparam.Channel = -1;        //set it to -1 so that DatagramBuilder will build the correct datagram
								sparam.ImgExps = null;
								// Copies the position of the final image entry instead of
								// recomputing it, so the safe move starts from the X, Z and focus
								// just imaged. Copy() is needed because Y is overwritten next and
								// the image entry must keep its own Y.
								sparam.ScanPosition = scanlist.LastOrDefault().ScanPosition.Copy();
								sparam.ScanPosition.XYZ.Y = safe_y;
								sparam.NumberOfScansPerChannel = numImagesPerChannel;
								sparam.WaitType = XYZStageWaitType.MoveAndReply;
								sparam.BrightFieldOnly = brightfield_only;
								scanlist.Add(sparam);
							}
						}
						// Incremented even when the subscan is skipped, so progress stays tied to
						// the slot index and not to the number of images actually taken.
						total_num_images++;
					}
					channel_ix++;
				}
			}
			catch
			{
				// Any exception while building, such as a channel number with no matching scan
				// line, discards the whole list and returns null instead of a partial scan.
				scanlist = null;
			}

			//mark the last ScanParameters as completing the scan
			if (scanlist != null && (scanType == ScanType.SubScan || scanType == ScanType.SubScanRecirculated || scanType == ScanType.BackgroundCarrier))
			{
				// Last() throws if nothing was generated, for example with numImagesPerChannel 0
				// or an empty channel list. For the listed scan types the final entry, which is
				// normally the closing safe move, carries the completion flag.
				scanlist.Last().ScanCompleted = true;
			}

			return scanlist;
		}

		#endregion

		#region Util methods

		/// <summary>
		/// Get absolute stage XYZ values
		/// </summary>
		/// <param name="scan_line">Scanline to be traversed for this subscan</param>
		/// <param name="chanl_pos">Zero-based channel position to get scan position for</param>
		/// <param name="num_pos">Total number of positions in this subscan</param>
		/// <returns>ScanPoint4D object containing absolute stage XYZ values</returns>
		private static ScanPoint4D GetStagePos(ScanLine4D scan_line, int chanl_pos, int num_pos)
		{
			var point = new ScanPoint4D(new Point3D(), 0);
			if (num_pos > 1)
			{
				// Linear interpolation between A and B. With 5 positions, position 2 lies halfway:
				// A + 2*(B-A)/4.
				point.XYZ.X = scan_line.A.XYZ.X + chanl_pos * (scan_line.B.XYZ.X - scan_line.A.XYZ.X) / (num_pos - 1.0);
				point.XYZ.Y = scan_line.A.XYZ.Y + chanl_pos * (scan_line.B.XYZ.Y - scan_line.A.XYZ.Y) / (num_pos - 1.0);
				point.XYZ.Z = scan_line.A.XYZ.Z + chanl_pos * (scan_line.B.XYZ.Z - scan_line.A.XYZ.Z) / (num_pos - 1.0);
				point.Focus = scan_line.A.Focus + chanl_pos * (scan_line.B.Focus - scan_line.A.Focus) / (num_pos - 1.0);
			}
			else
			{
				// With zero or one position there is nothing to interpolate, so the scan uses
				// point A as is.
				point = scan_line.A.Copy();
			}
			return point;
		}

		/// <summary>
		/// Get scan ImagingModeAndExposure lists
		/// </summary>
		/// <param name="imagingModes">List of StainConfig to be captured for this channel</param>
		/// <param name="imagingData">ImagingModuleData from MachineConfiguration corresponding to this machine</param>
		/// <param name="sampleName">Assay name</param>
		/// <param name="agentConcentration">Test drug concentration for this channel (micro molar)</param>
		/// <param name="max_expfactor">Max exposure factor for the defined samples</param>
		/// <returns>List of ImagingModeAndExposure for this channel</returns>
		private static List<ImagingModeAndExposure> GetScanImgExps(List<StainConfig> imagingModes, ImagingModuleData imagingData, string sampleName, double agentConcentration, double max_expfactor)
		{
			List<ImagingModeAndExposure> imgexps = new List<ImagingModeAndExposure>();

			string sampleDyeAgentName = AddDyeNameToSampleName(sampleName, imagingModes, imagingData, agentConcentration);
			StainConfig stainconfig;

			// Modes are added in the order Fluorescence2, Fluorescence1, then brightfield, and
			// this is the order of ImgExps for each image.
			stainconfig = imagingModes.Find(x => x.ImagingModeName == imagingData.Fluorescence2.Name);
			if (stainconfig != null)
			{
				var imgexp2 = new ImagingModeAndExposure();
				imgexp2.ImagingMode = imagingData.Fluorescence2;
				imgexp2.DyeName = stainconfig.DyeName;
				imgexp2.SampleName = sampleName;
				imgexp2.SampleDyeAndAgentName = sampleDyeAgentName;
				// Uniformity falls back to 1.0 when no flat-field data is configured. Otherwise
				// the sensitivity is scaled by 1/2 here and by 1/10 for Fluorescence1.
				double uniformity = (imagingData.Fluorescence2?.Correction?.FlatFieldCorrection?.ComponentUniformity == null)
									 ? 1.0 : imagingData.Fluorescence2.Correction.FlatFieldCorrection.ComponentUniformity.Sensitivity / 2;
				// The exposure is truncated, not rounded, to an integer.
				imgexp2.Exposure = (int)stainconfig.GetExposureTime(imagingData.Fluorescence2.NominalExposureTime, uniformity, max_expfactor);
				imgexps.Add(imgexp2);
			}

			stainconfig = imagingModes.Find(x => x.ImagingModeName == imagingData.Fluorescence1.Name);
			if (stainconfig != null)
			{
				var imgexp1 = new ImagingModeAndExposure();
				imgexp1.ImagingMode = imagingData.Fluorescence1;
				imgexp1.DyeName = stainconfig.DyeName;
				imgexp1.SampleName = sampleName;
				imgexp1.SampleDyeAndAgentName = sampleDyeAgentName;
				double uniformity = (imagingData.Fluorescence1?.Correction?.FlatFieldCorrection?.ComponentUniformity == null)
									 ? 1.0 : imagingData.Fluorescence1.Correction.FlatFieldCorrection.ComponentUniformity.Sensitivity / 10;
				imgexp1.Exposure = (int)stainconfig.GetExposureTime(imagingData.Fluorescence1.NominalExposureTime, uniformity, max_expfactor);
				imgexps.Add(imgexp1);
			}

			stainconfig = imagingModes.Find(x => x.ImagingModeName == imagingData.BrightField.Name);
			if (stainconfig != null)
			{
				var imgexpbf = new ImagingModeAndExposure();
				imgexpbf.ImagingMode = imagingData.BrightField;
				imgexpbf.DyeName = imagingData.BrightField.Name.ToString();
				imgexpbf.SampleName = sampleName;
				imgexpbf.SampleDyeAndAgentName = sampleDyeAgentName;
				// Brightfield uses the fixed configured exposure and is not scaled by uniformity
				// or max_expfactor.
				imgexpbf.Exposure = (int)imagingData.BrightField.ExposureTime;
				imgexps.Add(imgexpbf);
			}

			// A channel with no matching imaging modes gets null ImgExps, the same as motion-only
			// entries.
			if (imgexps.Count == 0)
			{
				imgexps = null;
			}

			return imgexps;
		}

		/// <summary>
		/// Add dye name to assay name
		/// </summary>
		/// <param name="sampleName">Assay name</param>
		/// <param name="imagingModes">List of StainConfig to be captured for this channel</param>
		/// <param name="imagingData">ImagingModuleData from MachineConfiguration corresponding to this machine</param>
		/// <param name="agentConcentration">Test drug concentration for this channel (micro molar)</param>
		/// <returns>Combined string of dye and sample names</returns>
		private static string AddDyeNameToSampleName(string sampleName, List<StainConfig> imagingModes, ImagingModuleData imagingData, double agentConcentration)
		{
			StainConfig modeConfig1 = imagingModes.Find(x => x.ImagingModeName == imagingData.Fluorescence1.Name);
			StainConfig modeConfig2 = imagingModes.Find(x => x.ImagingModeName == imagingData.Fluorescence2.Name);

			// Either stain config may be null when that fluorescence mode is not used in this
			// channel.
			return ChannelInfo.GetSampleDyeAgentComboName(sampleName, modeConfig1, modeConfig2, agentConcentration);
		}

		#endregion
	}
}
