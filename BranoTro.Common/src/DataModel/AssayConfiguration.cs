/*
 * Defines value types for chart points and for sample flow and load scaling, plus ScanLineConfig,
 * which stores per-channel scan lines as JSON. Saving writes the same object twice: first to a
 * current file named from the core serial and cartridge parameter type, then to a new backup file
 * whose name adds the calibration time and, if that name is taken, a counter. Loading the
 * calibrated file returns it only when the serial, parameter type and calibration time all match
 * the caller's values. The manually generated file holds a bare list, which is wrapped in a config
 * with no metadata. The load and save methods catch every exception and report failure as null or
 * false.
 */
using BranoTro.Common.OS;
using static BranoTro.Common.Utility;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace BranoTro.Common.DataModel
{
    /// <summary>
    /// Configuration of the line chart such as X axis, Y Y axis and the series name
    /// </summary>
    public class LineChartData
    {
        /// <summary>
        /// Series, X and Y are fixed at construction; the three styling values below can still be
        /// changed afterwards.
        /// </summary>
        public string Series { get; } // which series to plot
        public double X { get; } // x
        public double Y { get; } // y
        public Color? LineColor { get; set; } // line color
        public LineChartMarkerShape? MarkerShape { get; set; }
        public int? MarkerSize { get; set; }

        public LineChartData(string series, double x, double y)
        {
            Series = series;
            LineColor = null;
            MarkerShape = null;
            MarkerSize = null;
            X = x;
            Y = y;
        }

        /// <summary>
        /// Unlike in the three-argument form, the shape and size here are non-nullable, so both
        /// always end up set; only the color can stay null.
        /// </summary>
        public LineChartData(string series, double x, double y, Color? clr, LineChartMarkerShape shape, int size)
        {
            Series = series;
            LineColor = clr;
            MarkerShape = shape;
            MarkerSize = size;
            X = x;
            Y = y;
        }
    }

    public class SampleFlowModulation
    {
        public double StandardFlowVolumeInPercent { get; private set; } // portion of Standard Flow volume, 1 means 100%
        public double SecondPartAdditionalVolumeInPercent { get; private set; } // additional portion of the sample flow volume added after standard flow, 1 means 100%
        public double StandardFlowSpeedInPercent { get; private set; } // Speed to run standard flow, 1means 100%
        public double SecondPartPump1FlowSpeedInPercent { get; private set; } = 1;
        /// <summary>
        /// 1 - run Pump 1;
        /// 2 - run pump 2;
        /// 3 - run pump 3;
        /// </summary>
        public int SecondPartFlowPump { get; private set; }
        /// <summary>
        /// The arguments are not in property order; for example, (1, 0.5, 0.2, 2, 1) gives the full
        /// standard volume at half speed, then 20% more volume on pump 2, with pump 1 speed at
        /// 100%.
        /// </summary>
        public SampleFlowModulation(double standardVol, double standardSpeed, double additionalPercentVol, int whichPump, double pump1SpeedPercent)
        {
            StandardFlowVolumeInPercent = standardVol;
            StandardFlowSpeedInPercent = standardSpeed;
            SecondPartAdditionalVolumeInPercent = additionalPercentVol;
            SecondPartFlowPump = whichPump;
            SecondPartPump1FlowSpeedInPercent = pump1SpeedPercent;
        }
    }

    public class SampleLoadModulation
    {
        public double LoadVolumeInPercent { get; private set; } // the cumulative Load portion, 1 means 100%

        public SampleLoadModulation(double loadVol)
        {
            LoadVolumeInPercent = loadVol;
        }
    }

    public class ScanLineConfig
    {
        [JsonProperty]
        public string CoreSN { get; private set; } = null;

        [JsonProperty]
        public DateTimeOffset? CoreCalibrationTime { get; private set; } = null;

        [JsonProperty]
        public string CartridgeParameterType { get; private set; } = null;

        [JsonProperty]
        public DateTimeOffset? CreatedTime { get; private set; } = null;

        [JsonProperty]
        public string SoftwareVersion { get; private set; } = null;

        [JsonProperty]
        public List<ScanLine4D> ChannelScanLines { get; private set; } = null;

        /// <summary>
        /// Newtonsoft uses this parameterless constructor, then fills each property through its
        /// [JsonProperty] private setter.
        /// </summary>
        public ScanLineConfig()
        {
            CoreSN = null;
            CartridgeParameterType = null;
            CreatedTime = null;
            CoreCalibrationTime = null;
            ChannelScanLines = null;
            SoftwareVersion = null;
        }

        /// <summary>
        /// CreatedTime is stamped here with the current local time rather than passed in, so a
        /// reloaded file keeps the time it was first built.
        /// </summary>
        public ScanLineConfig(string coreSN, DateTimeOffset? coreCalibrationTime, string cartridgeParameterType, string softwareVersion, List<ScanLine4D> scanLines)
        {
            CoreSN = coreSN;
            CoreCalibrationTime = coreCalibrationTime;
            CartridgeParameterType = cartridgeParameterType;
            ChannelScanLines = scanLines;
            CreatedTime = DateTimeOffset.Now;
            SoftwareVersion = softwareVersion;
        }

        /// <summary>
        /// Returns false if either write throws; the current file may already have been written
        /// when the backup step fails.
        /// </summary>
        public bool SaveScanLines()
        {
            bool rst = true;
            try
            {
                string filename = GetCalibratedScanLineFilename(CoreSN, CartridgeParameterType);
                Serialization.ToJsonFile<ScanLineConfig>(filename, this);

                // A null CoreCalibrationTime makes the backup name's .Value throw, so the result
                // is false after the current file has been written.
                string backfilename = GetBackupScanLineFilename(CoreSN, CartridgeParameterType, CoreCalibrationTime);
                Serialization.ToJsonFile<ScanLineConfig>(backfilename, this);
            }
            catch (Exception)
            {
                rst = false;
            }
            return rst;
        }

        /// <summary>
        /// Load this test's scanline locations if such file exists and calibration time is matched; there are both core SN and cartridge SN into consideration.
        /// If file is not found, null is returned.
        /// </summary>
        public static ScanLineConfig LoadCalibratedScanLines(string coreSN, DateTimeOffset? coreCalibrationTime, string cartridgeParameterType)
        {
            ScanLineConfig rst = null;
            try
            {
                string filename = GetCalibratedScanLineFilename(coreSN, cartridgeParameterType);
                if (File.Exists(filename))
                {
                    rst = Serialization.FromJsonFile<ScanLineConfig>(filename);

                    // A file saved for another calibration time is treated the same as a missing
                    // one. A file whose JSON is null makes rst null, and this dereference throws
                    // into the catch, which also returns null.
                    if (rst.CoreSN != coreSN
                        || rst.CartridgeParameterType != cartridgeParameterType
                        || rst.CoreCalibrationTime != coreCalibrationTime)
                        rst = null;
                }
            }
            catch (Exception)
            {
                rst = null;
            }
            return rst;
        }

        /// <summary>
        /// Load the manually generated scanline locations if such file exists.
        /// If file is not found, null is returned.
        /// </summary>
        public static ScanLineConfig LoadManuallyGeneratedScanLines(bool isSimulated)
        {
            ScanLineConfig rst = null;
            try
            {
                string filename = GetManuallyGeneratedScanLineFilename(isSimulated);
                List<ScanLine4D> scanLine4 = null;
                if (File.Exists(filename))
                {
                    scanLine4 = Serialization.FromJsonFile<List<ScanLine4D>>(filename);
                }
                // An empty list in the file still gives a config; only a missing file, a null
                // result or a read error gives null.
                if (scanLine4 != null)
                    rst = new ScanLineConfig(null, null, null, null, scanLine4);
            }
            catch (Exception)
            {
                rst = null;
            }
            return rst;
        }

        private static string GetCalibratedScanLineFilename(string coreSN, string cartridgeParameterType)
        {
            // For serial "S1" and type "T2" this gives "S1_T2_ScanLines.json"; a null serial
            // concatenates as empty, giving "_T2_ScanLines.json".
            string filename = coreSN + "_" + cartridgeParameterType + "_ScanLines.json";
            return BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.AppDataConfiguration, filename);
        }

        private static string GetManuallyGeneratedScanLineFilename(bool isSimulated)
        {
            string filename = "channel_scanLines.json";
            if (isSimulated)
                filename = "simulated_channel_scanLines.json";
            return BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.AppDataConfiguration, filename);
        }

        private static string GetBackupScanLineFilename(string coreSN, string cartridgeParameterType, DateTimeOffset? cal_time)
        {
            // The backup folder is created on demand, so a first save works on a fresh install.
            string backFilePath = BranoTroEnvironment.GetApplicationPath(BranoTroPath.AppDataBackup);
            if (!Directory.Exists(backFilePath))
            {
                Directory.CreateDirectory(backFilePath);
            }

            int index = 1;
            // The base name is the calibrated file name with the calibration time, converted by
            // DateTimeToFileName, replacing the .json extension.
            string back_path = Path.Combine(backFilePath, coreSN + "_" + cartridgeParameterType + "_ScanLines." + cal_time.Value.DateTimeToFileName(false));
            string backfile = back_path + ".bak";
            // Tries base.bak, then base_1.bak, base_2.bak and so on, returning the first free
            // name; if base.bak and base_1.bak exist, base_2.bak is returned, so earlier backups
            // are never overwritten.
            while (true)
            {
                if (!(File.Exists(backfile)))
                {
                    break;
                }
                else
                {
                    backfile = back_path + string.Format("_{0}.bak", index);
                    index++;
                }
            }
            return backfile;
        }
    }
}
