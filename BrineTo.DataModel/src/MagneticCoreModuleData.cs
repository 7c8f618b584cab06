/*
 * Holds the installed magnetic core's type, serial number and configuration, its calibration
 * results, and the port and line numbers for two clamp outputs and the thermal power output. The
 * JsonIgnore properties derive thermal options and thermal availability from InstalledCoreConfig
 * on each read, so nothing derived is stored, and IsCalibrated reads only CalibrationTime. Export
 * turns one kind of calibration data, picked by its type argument, into an ordered list of label
 * and value strings. Depending on the type, it reads DetectedFiducials, DetectedMagnetNotchPairs
 * or a scan-line list passed in by the caller.
 */
using System;
using System.Collections.Generic;
using BranoTro.Common;
using BranoTro.Common.Interfaces;
using Newtonsoft.Json;

namespace BrineTo.DataModel
{
    [Serializable]
    public class MagneticCoreModuleData : ModuleData, IConfigurationExport
    {
        #region fields

        public string InstalledCoreType { get; set; }
        public string InstalledSerialNumber { get; set; }

        public CoreConfig InstalledCoreConfig { get; set; }

        public string CalibratedCoreSN { get; set; }
        public DateTimeOffset? CalibrationTime { get; set; }
        public List<DetectedFiducial> DetectedFiducials { get; set; }
        public List<DetectedMagnetNotchPair> DetectedMagnetNotchPairs { get; set; }

        // Port and Line on NI602 card to do flow clamp. Max current is 20mA
        public int ClampCondition1Port { get; set; }

        public int ClampCondition1Line { get; set; }
        public bool ClampCondition1Inverted { get; set; }

        public int ClampCondition2Port { get; set; }
        public int ClampCondition2Line { get; set; }
        public bool ClampCondition2Inverted { get; set; }

        // Line of NI6001 card to power up thermal system. Max current is 30mA for signal line
        public int ThermalPowerPort { get; set; }

        public int ThermalPowerLine { get; set; }

        /// <summary>
        /// The null-conditional access returns null, not an empty list, when the config or its
        /// thermal unit is missing.
        /// </summary>
        [JsonIgnore]
        public List<TemperatureControlParameters> GetAvailableTemperatureOptions
        {
            get
            {
                return InstalledCoreConfig?.ThermalControlUnit?.IncubationTemperatures;
            }
        }

        [JsonIgnore]
        public bool HasThermalControl
        {
            get
            {
                if (InstalledCoreConfig == null || InstalledCoreConfig.ThermalControlUnit == null) { return false; }

                // A null config or a config without a ThermalControlUnit has no thermal control.
                return InstalledCoreConfig.ThermalControlUnit.HasThermalControl;
            }
        }

        #endregion fields

        #region properties

        #endregion properties

        #region constructors

        public MagneticCoreModuleData()
        {
            ModuleName = "MagneticCoreModule";

            //2023-06-30, set default value for thermal power contact
            ThermalPowerPort = 0;
            ThermalPowerLine = 7;
        }

        /// <summary>
        /// This is true once any CalibrationTime is set, whatever the fiducial and notch lists
        /// hold.
        /// </summary>
        public bool IsCalibrated { get { return CalibrationTime.HasValue; } }

        /// <summary>
        /// Clears the config and both detection lists but leaves CalibratedCoreSN and
        /// CalibrationTime untouched, so IsCalibrated keeps its earlier answer.
        /// </summary>
        public override void InitWithDefault()
        {
            InstalledCoreType = "016";   // 所有的default都为016
            InstalledSerialNumber = "016-9080";
            InstalledCoreConfig = null;
            DetectedFiducials = null;
            DetectedMagnetNotchPairs = null;
            ClampCondition1Port = 0;
            ClampCondition1Line = 0;
            ClampCondition1Inverted = true;
            ClampCondition2Port = 0;
            ClampCondition2Line = 2;
            ClampCondition2Inverted = true;

            //2023-06-30, set default value for thermal power contact
            ThermalPowerPort = 0;
            ThermalPowerLine = 7;
        }

        /// <summary>
        /// Type 0 exports fiducials and type 1 exports magnet notch pairs; for type 1, param must
        /// be a boxed double pixel resolution, or the unboxing cast throws. Type 2 exports scan
        /// lines, and param must then be a List&lt;ScanLine4D&gt;. Any other type returns null.
        /// </summary>
        public List<Tuple<string, string>> Export(List<Tuple<string, string>> commonItems, int type = 0, object param = null)
        {
            if (DetectedFiducials == null && type == 0)
            {
                return null;
            }

            if (DetectedMagnetNotchPairs == null && type == 1)
            {
                return null;
            }

            // Type 2 exports the scan lines passed in param, yet it still returns null unless both
            // detection lists are present.
            if (DetectedFiducials == null || DetectedMagnetNotchPairs == null)
            {
                if (type == 2)
                    return null;
            }

            var saveItems = new List<Tuple<string, string>>();

            if (type == 0)
            {
                saveItems.Add(new Tuple<string, string>("Module Name", "Core Fiducial Calibration"));
            }
            else if (type == 1)
            {
                saveItems.Add(new Tuple<string, string>("Module Name", "Core Magnet Calibration"));
            }
            else if (type == 2)
            {
                saveItems.Add(new Tuple<string, string>("Module Name", "Core Scan Lines"));
            }
            else
            {
                return null;
            }

            // Rows come out in a fixed order: module name, the caller's common items, core serial
            // number, the data rows, then calibration time. commonItems must not be null, since
            // AddRange throws on null.
            saveItems.AddRange(commonItems);
            saveItems.Add(new Tuple<string, string>("Core SN", InstalledSerialNumber));

            if (type == 0)
            {
                foreach (DetectedFiducial fiducial in DetectedFiducials)
                {
                    // Keys are prefixed with the fiducial Index. Stage and focus values use three
                    // decimals, while image offsets are rounded to whole numbers by F0.
                    saveItems.Add(new Tuple<string, string>(fiducial.Index + " Stage X", fiducial.DetectedPosition.XYZ.X.ToString("F3")));
                    saveItems.Add(new Tuple<string, string>(fiducial.Index + " Stage Y", fiducial.DetectedPosition.XYZ.Y.ToString("F3")));
                    saveItems.Add(new Tuple<string, string>(fiducial.Index + " Stage Z", fiducial.DetectedPosition.XYZ.Z.ToString("F3")));
                    saveItems.Add(new Tuple<string, string>(fiducial.Index + " Focus", fiducial.DetectedPosition.Focus.ToString("F3")));
                    saveItems.Add(new Tuple<string, string>(fiducial.Index + " Image Offset X", fiducial.DetectedImagingOffset.X.ToString("F0")));
                    saveItems.Add(new Tuple<string, string>(fiducial.Index + " Image Offset Y", fiducial.DetectedImagingOffset.Y.ToString("F0")));
                }
            }
            else if (type == 1)
            {
                foreach (DetectedMagnetNotchPair magneticNotchPair in DetectedMagnetNotchPairs)
                {
                    // Offset is the lower notch height in pixels, scaled by the pixel resolution,
                    // minus the imaging offset. For example, bottom 120, top 20, resolution
                    // 0.00172 and offset 0.1 give 100 × 0.00172 − 0.1 = 0.072. Z-Diff is the upper
                    // top focus minus the lower bottom focus.
                    double pixelResolution = (double)param;
                    double diffInY = (magneticNotchPair.DetectedLowerNotchBottomInY - magneticNotchPair.DetectedLowerNotchTopInY) * pixelResolution - magneticNotchPair.DetectedLowerNotchBottomImagingPositionOffset;
                    double diffInF = magneticNotchPair.DetectedUpperNotchTopInF - magneticNotchPair.DetectedLowerNotchBottomInF;
                    saveItems.Add(new Tuple<string, string>(string.Format("M{0} Gap", magneticNotchPair.PairID), magneticNotchPair.DetectedUpperTopAndLowerBottomSpacing.ToString("F3")));
                    saveItems.Add(new Tuple<string, string>(string.Format("M{0} Offset", magneticNotchPair.PairID), diffInY.ToString("F3")));
                    saveItems.Add(new Tuple<string, string>(string.Format("M{0} Z-Diff", magneticNotchPair.PairID), diffInF.ToString("F3")));
                    saveItems.Add(new Tuple<string, string>(string.Format("M{0} Lower Focus", magneticNotchPair.PairID), magneticNotchPair.DetectedLowerNotchBottomInF.ToString("F3")));
                    saveItems.Add(new Tuple<string, string>(string.Format("M{0} Upper Focus", magneticNotchPair.PairID), magneticNotchPair.DetectedUpperNotchTopInF.ToString("F3")));
                }
            }
            else if (type == 2)
            {
                List<ScanLine4D> workLines = (List<ScanLine4D>)param;
                // Lanes are numbered from 1 in list order; A supplies the Start rows and B the End
                // rows.
                int lane = 1;
                foreach (ScanLine4D workline in workLines)
                {
                    saveItems.Add(new Tuple<string, string>(string.Format(@"Lane{0} Start X", lane), workline.A.XYZ.X.ToString("F3")));
                    saveItems.Add(new Tuple<string, string>(string.Format(@"Lane{0} Start Y", lane), workline.A.XYZ.Y.ToString("F3")));
                    saveItems.Add(new Tuple<string, string>(string.Format(@"Lane{0} Start Z", lane), workline.A.XYZ.Z.ToString("F3")));
                    saveItems.Add(new Tuple<string, string>(string.Format(@"Lane{0} Start F", lane), workline.A.Focus.ToString("F3")));
                    saveItems.Add(new Tuple<string, string>(string.Format(@"Lane{0} End X", lane), workline.B.XYZ.X.ToString("F3")));
                    saveItems.Add(new Tuple<string, string>(string.Format(@"Lane{0} End Y", lane), workline.B.XYZ.Y.ToString("F3")));
                    saveItems.Add(new Tuple<string, string>(string.Format(@"Lane{0} End Z", lane), workline.B.XYZ.Z.ToString("F3")));
                    saveItems.Add(new Tuple<string, string>(string.Format(@"Lane{0} End F", lane), workline.B.Focus.ToString("F3")));
                    lane++;
                }
            }

            // A null CalibrationTime gives a null value string rather than skipping the row; G
            // uses the current culture's general date and time format.
            saveItems.Add(new Tuple<string, string>("Calibration Time", CalibrationTime?.ToString("G")));

            return saveItems;
        }

        #endregion constructors
    }
}
