/*
 * Finds the image file a simulated camera should return for a given channel, scan and imaging
 * mode. When SimulationImages holds entries, the lookup works over that in-memory list and joins
 * the match to SimulationImageParentFolder. Otherwise it reads a tab-separated info file chosen by
 * scan type. The file's header gives a version, the total scans and the scans per channel,
 * followed by one line per image. The folder and image list are JsonIgnore, so they must be set at
 * run time, while the three info file paths are serialized.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using BranoTro.Common;
using Newtonsoft.Json;

namespace BrineTo.DataModel
{
    [Serializable]
    public class SimulatedCameraImage
    {
        public string PreScanInfoFilename { get; set; }
        public string FullScanInfoFilename { get; set; }
        public string SampleFlowScanInfoFilename { get; set; }

        [JsonIgnore]
        public string SimulationImageParentFolder { get; set; }

        [JsonIgnore]
        public List<LxImage> SimulationImages { get; set; }

        /// <summary>
        /// Returns a path, an empty string when no info file applies, or null when the in-memory
        /// list has no match. A null channelInfo stands for channel 1 and the first prescan
        /// identification scan. A null imaging mode stands for non-fluorescence brightfield.
        /// </summary>
        public string GetSimulatedImageFilename(ChannelInfo channelInfo, ImagingModeEx imagingMode)
        {
            if (channelInfo == null)
            {
                // this is for a manual ready call
                channelInfo = new ChannelInfo();
                channelInfo.Channel = 1;
                channelInfo.ChannelScanType = ScanType.PrescanIdentification;
                channelInfo.CartridgeScanIndex = 1;
                channelInfo.ChannelScanIndex = 1;
                channelInfo.NumberOfScansPerChannel = 1;
            }

            ImagingModeName? imagingModeName = imagingMode?.Name ?? ImagingModeName.Brightfield;
            bool isFluorescence = imagingMode?.IsFluorescence ?? false;

            // The in-memory list takes precedence; the info files are not consulted at all while
            // it has entries.
            if (SimulationImages != null && SimulationImages.Count > 0)
            {
                return GetImagePath(channelInfo, imagingModeName);
            }

            string simulatedImageFilename = "";   // can be full path
            string si_filename = "";

            if (channelInfo.ChannelScanType == ScanType.FullScan1 || channelInfo.ChannelScanType == ScanType.FullScan2)
            {
                si_filename = this.FullScanInfoFilename;
            }

            else if (channelInfo.ChannelScanType == ScanType.PreScan || channelInfo.ChannelScanType == ScanType.PrescanIdentification)
            {
                // A prescan falls back to the full scan info file when no prescan file exists on
                // disk.
                si_filename = this.PreScanInfoFilename;
                if (!File.Exists(si_filename))
                {
                    si_filename = this.FullScanInfoFilename;
                }
            }
            else if (channelInfo.ChannelScanType == ScanType.SampleFlow)
            {
                si_filename = this.SampleFlowScanInfoFilename;
            }

            // Scan types not handled above leave the name empty, File.Exists fails for it, and the
            // method returns an empty string.
            if (!File.Exists(si_filename)) return "";

            simulatedImageFilename = GetImageFileName(   si_filename,
                                                         channelInfo.Channel,
                                                         channelInfo.ChannelScanIndex,
                                                         channelInfo.NumberOfScansPerChannel,
                                                         channelInfo.CartridgeScanIndex,
                                                         imagingModeName,
                                                         isFluorescence);

            return simulatedImageFilename;
        }

        /// <summary>
        /// With the in-memory list, this counts its prescan identification entries for channel 1
        /// across all imaging modes and cartridge scan indexes. Otherwise it reads the per-channel
        /// scan count from the prescan info file. Any read or parse failure yields 0.
        /// </summary>
        public int GetNumberOfImagesPerChannel()
        {
            if (SimulationImages != null && SimulationImages.Count > 0)
            {
                return SimulationImages.Where(x => x.ChannelInfo.ChannelScanType == ScanType.PrescanIdentification && x.ChannelInfo.Channel == 1).ToList().Count;
            }

            int numberOfScansPerChannel = 0;
            StreamReader sr = null;
            try
            {
                sr = new StreamReader(this.PreScanInfoFilename);
                String line;

                line = sr.ReadLine();  // scan type and version
                line = sr.ReadLine();  // number of total scans
                // The count is the second tab-separated field of the third line; e.g. a third line
                // whose second field is 5 gives 5.
                line = sr.ReadLine(); // number of scans per channel
                char[] delimiterChars = { '\t' };
                string[] str_array = line.Split(delimiterChars);
                numberOfScansPerChannel = Convert.ToInt32(str_array[1]);
            }
            catch
            {
                numberOfScansPerChannel = 0;
            }
            finally
            {
                if (sr != null)
                    sr.Close();
            }
            return numberOfScansPerChannel;
        }

        /// <summary>
        /// Scans the info file for image lines whose channel, logical scan index and mode match. It
        /// returns the path of the cartridgeScanIndex-th match, or of the last match when there are
        /// fewer. Any failure, including an unknown version, is swallowed and the method returns
        /// what it found before that, which is an empty string if nothing matched yet.
        /// </summary>
        private string GetImageFileName(string si_filename, int channel, int channelScanIndex, int numberOfScansPerChannel, int cartridgeScanIndex, ImagingModeName? imaging_mode_name, bool isFluorescence)
        {
            string simulatedImageFilename = "";   // can be full path
            string afFolderName = Path.GetDirectoryName(si_filename);

            // read out the si file
            StreamReader sr = null;
            try
            {
                sr = new StreamReader(si_filename);

                // read out the version
                String line;
                bool isVersionV1, isVersionV2;
                line = sr.ReadLine();
                var str_array = line.Split('\t');
                // The version is the second field of the first line. Only v1, v1.0, v2 and v2.0
                // are accepted; the exception for any other version is caught below, so the method
                // returns an empty string.
                isVersionV1 = (str_array[1] == "v1" || str_array[1] == "v1.0");
                isVersionV2 = (str_array[1] == "v2" || str_array[1] == "v2.0");
                if (!isVersionV1 && !isVersionV2)
                {
                    throw (new Exception("Wrong info file."));
                }

                line = sr.ReadLine();  // number of total scans
                str_array = line.Split('\t');
                int numberOfTotalScans = Convert.ToInt32(str_array[1]);

                line = sr.ReadLine(); // number of scans per channel
                str_array = line.Split('\t');
                int numberOfScansPerChannelInFile = Convert.ToInt32(str_array[1]);

                // logical channel scan index
                int logicalChannelScanIndex = 1;
                if (numberOfScansPerChannel > 1)
                {
                    // Maps the requested scan index onto the file's scan count with rounding, so
                    // the first and last scans line up. E.g. 3 requested scans over 5 in the file:
                    // index 1 gives 1, index 2 gives (int)(0.5 + 1*4/2) + 1 = 3, and index 3 gives
                    // (int)(0.5 + 2*4/2) + 1 = 5. With a single requested scan the index stays 1.
                    logicalChannelScanIndex = (int)(0.5 + ((double)(channelScanIndex - 1) * (numberOfScansPerChannelInFile - 1)) / ((double)(numberOfScansPerChannel - 1))) + 1;
                }

                // Skips the column header, so the loop starts on the first image line read next.
                line = sr.ReadLine(); // Line that looks like: <Channel>  <Local Scan Index>  <Mode> <Filename> <(Fluo. Mode) Preferred File Name>
                line = sr.ReadLine(); // Line that looks like: 1	1	BF	290426_1_0000_BF1.007	290426_1_0000_BrightField1_007.tiff
                int count = 0;

                while (line != null)
                {
                    str_array = line.Split('\t');
                    int ch = Convert.ToInt32(str_array[0]);
                    int index = Convert.ToInt32(str_array[1]);

                    // For v1 this compares the requested mode with itself, so v1 lines match on
                    // channel and index alone; for v2 the mode text comes from the fourth column.
                    string filename_imaging_mode_name = imaging_mode_name.ToString();

                    if (isVersionV2)
                    {
                        // Filename is preferred file name for v2.0
                        filename_imaging_mode_name = str_array[3];
                    }

                    // Mode names are compared by their first three characters, ignoring case; a
                    // name shorter than three characters is compared whole.
                    if (ch == channel && index == logicalChannelScanIndex && filename_imaging_mode_name.Substring(0, Math.Min(3, filename_imaging_mode_name.Length)).ToLower() == imaging_mode_name.ToString().Substring(0, Math.Min(3, imaging_mode_name.ToString().Length)).ToLower())
                    {
                        // v1 takes the image name from the fourth column and v2 from the fifth,
                        // both relative to the info file's folder.
                        if (isVersionV1)
                        {
                            simulatedImageFilename = afFolderName + "\\" + str_array[3];
                        }
                        else if (isVersionV2)
                        {
                            simulatedImageFilename = afFolderName + "\\" + str_array[4];
                        }

                        count++;
                        // Each match overwrites the result, so stopping here keeps the
                        // cartridgeScanIndex-th match; if this count is never reached, the last
                        // match is returned.
                        if (count == cartridgeScanIndex)
                        {
                            break;
                        }
                    }

                    line = sr.ReadLine();
                }
            }
            catch
            {
            }
            finally
            {
                if (sr != null)
                    sr.Close();
            }

            return simulatedImageFilename;
        }

        /// <summary>
        /// Keeps the last list entry with the same channel, scan type, scan index and mode whose
        /// cartridge scan index does not exceed the requested one. A prescan with no such entry
        /// retries against prescan identification entries. Returns null when neither pass finds
        /// one.
        /// </summary>
        private string GetImagePath(ChannelInfo channelInfo, ImagingModeName? imagingModeName)
        {
            LxImage lxImage = null;

            foreach (var x in this.SimulationImages)
            {
                if (x.ChannelInfo.Channel == channelInfo.Channel &&
                    x.ChannelInfo.ChannelScanType == channelInfo.ChannelScanType &&
                    x.ChannelInfo.ChannelScanIndex == channelInfo.ChannelScanIndex &&
                    x.ChannelInfo.CartridgeScanIndex <= channelInfo.CartridgeScanIndex &&
                    x.CaptureMode.Name == imagingModeName)
                {
                    lxImage = x;
                }
            }

            if (lxImage == null && channelInfo.ChannelScanType == ScanType.PreScan)
            {
                foreach (var x in this.SimulationImages)
                {
                    if (x.ChannelInfo.Channel == channelInfo.Channel &&
                        x.ChannelInfo.ChannelScanType == ScanType.PrescanIdentification &&
                        x.ChannelInfo.ChannelScanIndex == channelInfo.ChannelScanIndex &&
                        x.ChannelInfo.CartridgeScanIndex <= channelInfo.CartridgeScanIndex &&
                        x.CaptureMode.Name == imagingModeName)
                    {
                        lxImage = x;
                    }
                }
            }

            if (lxImage == null) return null;

            // Path.Combine joins the image name to the parent folder; if ImageFilename is rooted,
            // it is returned unchanged.
            return System.IO.Path.Combine(this.SimulationImageParentFolder, lxImage.ImageFilename);
        }
    }
}
