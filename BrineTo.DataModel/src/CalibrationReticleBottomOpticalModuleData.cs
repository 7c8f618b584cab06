/*
 * Holds the calibration of the bottom optical path against an optical-center fiducial. Persisted
 * setup values come from InitWithDefault or from JSON, and the detected fiducial is filled in at
 * run time. Distance and position calculations combine the two, and Export reports the result once
 * it is certified.
 */
using BranoTro.Common;
using BranoTro.Common.Interfaces;
using System;
using System.Collections.Generic;

namespace BrineTo.DataModel
{
    public class CalibrationReticleBottomOpticalModuleData : ModuleData, IConfigurationExport
    {
        public CalibrationReticleBottomOpticalModuleData()
        {
            ModuleName = "CalibrationReticleBottomOptical";
        }

        /// <summary>
        /// JsonProperty lets Newtonsoft set these private setters when loading, so outside code
        /// changes them only through InitWithDefault or deserialization.
        /// </summary>
        [Newtonsoft.Json.JsonProperty]
        public Fiducial OpticalCenterFiducial { get; private set; }

        [Newtonsoft.Json.JsonProperty]
        public double DistanceToOpticalCenter { get; private set; }        

        public DetectedFiducial DetectedOpticalCenterFiducial { get; set; }

        [Newtonsoft.Json.JsonProperty]
        public string FiducialDetectionLightSource { get; private set; }

        [Newtonsoft.Json.JsonProperty]
        public double FiducialDetectionExposureTime { get; private set; }

        public bool IsCertified { get; set; }

        public DateTimeOffset? CalibrationTime { get; set; }

        /// <summary>
        /// The detected fiducial is cleared and IsCertified is set false, so both calculations and
        /// a certified Export need a new detection before they can be used.
        /// </summary>
        public override void InitWithDefault()
        {
            OpticalCenterFiducial = new Fiducial(Fiducial.FiducialImageShape.Circle,new Size2D(1.8,1.8));
            DistanceToOpticalCenter = 12.0;
            DetectedOpticalCenterFiducial = null;
            FiducialDetectionLightSource = "Blue";
            FiducialDetectionExposureTime = 200000;
            IsCertified = false;
        }
        
        /// <summary>
        /// This needs DetectedOpticalCenterFiducial to be set. With distance 12, detected focus 2
        /// and focusPos 3, true gives 12 - 2 + 3 = 13 and false gives 12 + 2 - 3 = 11.
        /// </summary>
        public double GetCalibratedOpticalCenterToFocusDistance(bool isPositiveFocusIncrementCloserToObject, double focusPos = 0.0)
        {
            return DistanceToOpticalCenter + ((isPositiveFocusIncrementCloserToObject ? -1 : 1) * DetectedOpticalCenterFiducial.DetectedPosition.Focus) + ((isPositiveFocusIncrementCloserToObject ? 1 : -1) * focusPos);
        }

        /// <summary>
        /// Image X maps to physical X and image Y maps to physical Z with its sign reversed, both
        /// scaled by pixelResolution. For example, center offset X 100, fiducial X 160 and
        /// resolution 0.002 give deltaX = -(100 - 160) * 0.002 = 0.12; center Y 50 and fiducial Y
        /// 80 give deltaZ = -0.06. Physical Y is the stage Y plus the focus-corrected distance.
        /// </summary>
        public Point3D CalculateFiducialPhysicalLocation(DetectedFiducial detectedFiducial, double pixelResolution, bool isPositiveFocusIncrementCloserToObject)
        {
            var ret = new Point3D();

            // Calc base location delta.  Object Y moved in opposite direction compared to focus.  Always consider sensor Y is up and -Y is down
            double deltaX = -(this.DetectedOpticalCenterFiducial.DetectedImagingOffset.X - detectedFiducial.DetectedImagingOffset.X) * pixelResolution;
            double deltaZ = (this.DetectedOpticalCenterFiducial.DetectedImagingOffset.Y - detectedFiducial.DetectedImagingOffset.Y) * pixelResolution;
            double deltaY = (detectedFiducial.DetectedPosition.XYZ.Y +
                    GetCalibratedOpticalCenterToFocusDistance(isPositiveFocusIncrementCloserToObject, detectedFiducial.DetectedPosition.Focus));

            ret.X = detectedFiducial.DetectedPosition.XYZ.X + deltaX;
            ret.Y = deltaY;
            ret.Z = detectedFiducial.DetectedPosition.XYZ.Z + deltaZ;

            return ret;
        }

        /// <summary>
        /// This returns null until certified. Otherwise the module name comes first, then the
        /// caller's common items, then the detected focus, offsets and time; a null CalibrationTime
        /// leaves a null value string.
        /// </summary>
        public List<Tuple<string, string>> Export(List<Tuple<string, string>> commonItems, int type = 0, object param = null)
        {
            if (!this.IsCertified)
            {
                return null; 
            }
            else
            {
                List<Tuple<string, string>> retItems = new List<Tuple<string, string>>
                {
                    new Tuple<string, string>("Module Name", "Pass-Through Optical Calibration")
                };
                retItems.AddRange(commonItems);
                retItems.Add(new Tuple<string, string>("Focus", this.DetectedOpticalCenterFiducial.DetectedPosition.Focus.ToString("F3")));
                retItems.Add(new Tuple<string, string>("Image Offset X", this.DetectedOpticalCenterFiducial.DetectedImagingOffset.X.ToString("F0")));
                retItems.Add(new Tuple<string, string>("Image Offset Y", this.DetectedOpticalCenterFiducial.DetectedImagingOffset.Y.ToString("F0")));
                retItems.Add(new Tuple<string, string>("Calibration Time", this.CalibrationTime?.ToString("G")));
                return retItems;
            }
        }
    }
}
