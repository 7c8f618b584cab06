/*
 * Holds the settings and result of the system origin calibration: the stored fiducial definition,
 * light source, exposure and allowed deviation, plus the detected fiducial, certification flag and
 * time from a run. InitWithDefault fills in the origin fiducial and detection settings. Export
 * turns a certified result into label/value rows that follow the caller's common rows.
 */
using BranoTro.Common;
using BranoTro.Common.Interfaces;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace BrineTo.DataModel
{
    public class CalibrationReticleSystemOriginModuleData : ModuleData, IConfigurationExport
    {
        /// <summary>
        /// Private setters marked JsonProperty let Json.NET fill these from stored configuration,
        /// while other code can only read them.
        /// </summary>
        [JsonProperty]
        public Fiducial OriginFiducial { get; private set; }

        [JsonProperty]
        public string FiducialDetectionLightSource { get; private set; }

        [JsonProperty]
        public double FiducialDetectionExposureTime { get; private set; }            // in us

        [JsonProperty]
        public Point3D AllowableDeviation { get; private set; }

        /// <summary>
        /// These three are publicly settable and carry the outcome of a calibration run; Export
        /// reads all three.
        /// </summary>
        public DetectedFiducial DetectedOriginFiducial { get; set; }
        public bool IsCertified { get; set; }
        public DateTimeOffset? CalibrationTime { get; set; }

        public CalibrationReticleSystemOriginModuleData()
        {
            ModuleName = "CalibrationReticleSystemOrigin";
            AllowableDeviation = new Point3D(0.25, 0.50, 0.25);
        }

        public override void InitWithDefault()
        {
            OriginFiducial = new Fiducial(Fiducial.FiducialImageShape.Rectangular,
                                          new Size2D(1.8, 1.8),
                                          new Point3D(41.0, 13.0, 71.0),
                                          Fiducial.FiducialIndex.Origin);
            // Clearing the detected fiducial and IsCertified together keeps Export returning null
            // until a new result is recorded.
            DetectedOriginFiducial = null;
            FiducialDetectionLightSource = "Blue";
            FiducialDetectionExposureTime = 200000;
            IsCertified = false;
            AllowableDeviation = new Point3D(0.25, 0.50, 0.25);
        }

        /// <summary>
        /// Returns null for an uncertified result. Otherwise it returns one row naming the module,
        /// then commonItems in their order, then stage X, Y, Z and focus to three decimals, the
        /// image offsets as whole numbers, and the calibration time in general format, or a null
        /// value if unset. type and param are not read.
        /// </summary>
        public List<Tuple<string, string>> Export(List<Tuple<string, string>> commonItems, int type = 0, object param = null)
        {
            if (!IsCertified) return null;

            List<Tuple<string, string>> list = new List<Tuple<string, string>>()
            {
                new Tuple<string, string>("Module Name", "System Origin Calibration"),
            };

            list.AddRange(commonItems);

            list.Add(new Tuple<string, string>("Stage X", this.DetectedOriginFiducial.DetectedPosition.XYZ.X.ToString("F3")));
            list.Add(new Tuple<string, string>("Stage Y", this.DetectedOriginFiducial.DetectedPosition.XYZ.Y.ToString("F3")));
            list.Add(new Tuple<string, string>("Stage Z", this.DetectedOriginFiducial.DetectedPosition.XYZ.Z.ToString("F3")));
            list.Add(new Tuple<string, string>("Focus", this.DetectedOriginFiducial.DetectedPosition.Focus.ToString("F3")));
            // F0 rounds the offset to a whole number, e.g. 12.6 becomes "13".
            list.Add(new Tuple<string, string>("Image Offset X", this.DetectedOriginFiducial.DetectedImagingOffset.X.ToString("F0")));
            list.Add(new Tuple<string, string>("Image Offset Y", this.DetectedOriginFiducial.DetectedImagingOffset.Y.ToString("F0")));
            list.Add(new Tuple<string, string>("Calibration Time", this.CalibrationTime?.ToString("G")));

            return list;
        }
    }
}
