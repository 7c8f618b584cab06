/*
 * Holds the periscope optical calibration: persisted reticle geometry and a default grid of MTF
 * test targets, plus run-time detection results and certification flags. The distance helpers
 * combine the persisted distance with the detected fiducial focus. Export produces either the
 * calibration report or, from MTFResults, a focus-uniformity report with each target's best
 * positions relative to the mean. Certification has two stages: clearing center certification also
 * clears full certification.
 */
using BranoTro.Common;
using BranoTro.Common.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrineTo.DataModel
{
    public class CalibrationReticlePeriScopeOpticalModuleData : ModuleData, IConfigurationExport
    {
        public CalibrationReticlePeriScopeOpticalModuleData()
        {
            ModuleName = "CalibrationReticlePeriScopeOptical";
        }

        private bool _isCenterCertified = false;
        private bool _isCertified = false;

        [Newtonsoft.Json.JsonProperty]
        public Fiducial OpticalCenterFiducial { get; private set; }

        [Newtonsoft.Json.JsonProperty]
        public double DistanceToOpticalCenter { get; private set; }

        [Newtonsoft.Json.JsonProperty]
        public double OpticalCenterFiducialLineThinkness { get; private set; }

        [Newtonsoft.Json.JsonProperty]
        public double DefaultPixelResolution { get; private set; }

        [Newtonsoft.Json.JsonProperty]
        public double[] HorizontalResolutionMarkerLengths { get; private set; }

        [Newtonsoft.Json.JsonProperty]
        public double HorizontalResolutionMarkerTickLength { get; private set; }

        [Newtonsoft.Json.JsonProperty]
        public double[] VerticalResolutionMarkerLengths { get; private set; }

        [Newtonsoft.Json.JsonProperty]
        public double VerticalResolutionMarkerTickLength { get; private set; }

        [Newtonsoft.Json.JsonProperty]
        public List<MTFTarget> MTFTargets { get; private set; }


        public double PixelResolution { get; set; }

        public ResolutionMarkerPositions PixelResolutionMarkers { get; set; }

        public DetectedFiducial DetectedOpticalCenterFiducial { get; set; }

        [Newtonsoft.Json.JsonProperty]
        public string FiducialDetectionLightSource { get; private set; }

        [Newtonsoft.Json.JsonProperty]
        public double FiducialDetectionExposureTime { get; private set; }

        /// <summary>
        /// Setting false also clears IsCertified; setting true leaves IsCertified unchanged, so
        /// full certification has to be set separately afterwards.
        /// </summary>
        public bool IsCenterCertified
        {
            get => _isCenterCertified;
            set
            {
                _isCenterCertified = value;
                if (!value)
                {
                    _isCertified = false;   // If not center certification, clear certification flag
                } 
            }
        }
        
        public bool IsCertified
        {
            get => _isCertified;
            set
            {
                _isCertified = value;
            }
        }
        public DateTimeOffset? CenterCalibrationTime { get; set; }
        public DateTimeOffset? CalibrationTime { get; set; }
    
        public List<MTFTargetResult> MTFResults { get; set; }
        public DateTimeOffset? FocusTestTime { get; set; }
        /// <summary>
        /// This has the same sign rule as the bottom-module version and needs
        /// DetectedOpticalCenterFiducial to be set.
        /// </summary>
        public double GetCalibratedOpticalCenterToFocusDistance(bool isPositiveFocusIncrementCloserToObject, double focusPos = 0.0)
        {
            return DistanceToOpticalCenter + ((isPositiveFocusIncrementCloserToObject ? -1 : 1) * DetectedOpticalCenterFiducial.DetectedPosition.Focus) + ((isPositiveFocusIncrementCloserToObject ? 1 : -1) * focusPos);
        }

        /// <summary>
        /// The cartridge offset is added without the sign flip applied to the detected focus. For
        /// example, distance 12, detected focus 2, offset 0.5 and true give 12 - 2 + 0.5 = 10.5.
        /// </summary>
        public double GetCalibratedOpticalCenterToCartridgeFocusDistance(bool isPositiveFocusIncrementCloserToObject, double cartridge_focus_offset)
        {
            return DistanceToOpticalCenter + ((isPositiveFocusIncrementCloserToObject ? -1 : 1) * DetectedOpticalCenterFiducial.DetectedPosition.Focus) + cartridge_focus_offset;
        }

        /// <summary>
        /// This rebuilds all persisted geometry and the target list, and resets run-time results
        /// and both certification flags.
        /// </summary>
        public override void InitWithDefault()
        {
            OpticalCenterFiducial = new Fiducial(Fiducial.FiducialImageShape.Square,new Size2D(5.5,3));
            DistanceToOpticalCenter = 12.0;
            OpticalCenterFiducialLineThinkness = 0.010;
            DefaultPixelResolution = 0.0017;

            HorizontalResolutionMarkerLengths = new double[3] { 2.500, 3.500, 5.500 };
            HorizontalResolutionMarkerTickLength = 0.250;

            VerticalResolutionMarkerLengths = new double[2] { 1.500, 3.000 };
            VerticalResolutionMarkerTickLength = 0.250;

            // The grid has ten column X positions and four row Y positions.
            double[] xpos = new double[10] { -3.300, -2.700, -2.050, -1.300, -0.700, 0.200, 0.800, 1.550, 2.200, 2.800 };
            double[] ypos = new double[4] { 1.550, 0.700, -0.200, -1.050 };

            // Each cell selects a target kind: "v" vertical, "h" horizontal, "c" circular, and
            // empty for none. The four rows hold 8, 5, 5 and 8 targets, 26 in all: 10 vertical, 10
            // horizontal and 6 circular.
            string[,] targetMatrix = new string[4, 10] { { "v", "h", "c", "", "v", "h", "", "c", "h", "v" }, { "h", "", "", "h", "v", "c", "", "", "", "h" }, { "v", "", "", "c", "", "v", "h", "", "", "v" }, { "v", "h", "c", "", "v", "h", "", "c", "h", "v" } };

            double width = 0.500;
            double numberLinePairs = 100.0;
            // Circular targets take this value where the line-pair targets take numberLinePairs.
            double circularNumber = 45.836623610465862868908907738921;
            MTFTargets = new List<MTFTarget>();
            // The targets store the grid column j and row i as Xpos and Ypos, and each gets a
            // 0.5-wide box at (xpos[j], ypos[i]).
            for (int i = 0; i < 4; ++i)
            {
                for(int j=0;j<10;++j)
                {                    
                    if(targetMatrix[i,j] == "v")
                    {                        
                        MTFTargets.Add(new MTFTarget(j, i, MTFOrientation.Vertical, numberLinePairs, new Box2D(new Point2D(xpos[j], ypos[i]), width, width)));
                    }   
                    else if(targetMatrix[i, j] == "h")
                    {
                        MTFTargets.Add(new MTFTarget(j, i, MTFOrientation.Horizontal, numberLinePairs, new Box2D(new Point2D(xpos[j], ypos[i]), width, width)));
                    }
                    if (targetMatrix[i, j] == "c")
                    {
                        MTFTargets.Add(new MTFTarget(j, i, MTFOrientation.Circular, circularNumber, new Box2D(new Point2D(xpos[j], ypos[i]), width, width)));
                    }
                }
            }

            FiducialDetectionLightSource = "Green";
            FiducialDetectionExposureTime = 100;

            PixelResolution = 0.0;
            DetectedOpticalCenterFiducial = null;
            MTFResults = null;
            IsCenterCertified = false;
            IsCertified = false;
        }

        /// <summary>
        /// Type 0 is the calibration report and any other type is the focus-uniformity report. Both
        /// return null when not certified, and the non-zero types also return null when MTFResults
        /// is null.
        /// </summary>
        public List<Tuple<string, string>> Export(List<Tuple<string, string>> commonItems, int type = 0, object param = null)
        {
            if (!this.IsCertified) return null;

            if(type !=0 && MTFResults == null) return null;

            List<Tuple<string, string>> retItems = new List<Tuple<string, string>>();
            retItems.Add(new Tuple<string, string>("Module Name", type == 0 ? "Periscope Optical Calibration" : "Focus Uniformity"));
            retItems.AddRange(commonItems);

            if(type == 0)
            {
                retItems.Add(new Tuple<string, string>("Resolution", this.PixelResolution.ToString("F5")));
                retItems.Add(new Tuple<string, string>("Focus", this.DetectedOpticalCenterFiducial.DetectedPosition.Focus.ToString("F3")));
                retItems.Add(new Tuple<string, string>("Image Offset X", this.DetectedOpticalCenterFiducial.DetectedImagingOffset.X.ToString("F0")));
                retItems.Add(new Tuple<string, string>("Image Offset Y", this.DetectedOpticalCenterFiducial.DetectedImagingOffset.Y.ToString("F0")));
                retItems.Add(new Tuple<string, string>("Calibration Time", this.CalibrationTime?.ToString("G")));
            }
            else
            {
                // The means cover only horizontal and vertical results; circular ones are left
                // out. If none exist, LINQ Average throws InvalidOperationException, and one NaN
                // value, the initial state of a result, makes the mean NaN.
                double meanMRPosition = this.MTFResults.Where(r => r.MTFOrientation == MTFOrientation.Horizontal || r.MTFOrientation == MTFOrientation.Vertical).Average(r => r.MRPosition);
                double meanFocusScorePosition = this.MTFResults.Where(r => r.MTFOrientation == MTFOrientation.Horizontal || r.MTFOrientation == MTFOrientation.Vertical).Average(r => r.FocusScorePosition);
                foreach (MTFTargetResult r in this.MTFResults)
                {
                    if(r.MTFOrientation == MTFOrientation.Horizontal || r.MTFOrientation == MTFOrientation.Vertical)
                    {
                            // Labels are 1-based: the target in grid column 2, row 0 is reported
                            // as "Target 3-1". Positions are relative to the mean; for example,
                            // MRPositions 1.0, 1.2 and 1.4 give -0.200, 0.000 and 0.200.
                            retItems.Add(new Tuple<string, string>($"Target {r.Xpos + 1}-{r.Ypos + 1} Orientation", r.MTFOrientation.ToString()));
                            retItems.Add(new Tuple<string, string>($"Target {r.Xpos + 1}-{r.Ypos + 1} MR", r.ModulationRatio.ToString("F3")));
                            retItems.Add(new Tuple<string, string>($"Target {r.Xpos + 1}-{r.Ypos + 1} Best MR Relative Pos", (r.MRPosition - meanMRPosition).ToString("F3")));
                            retItems.Add(new Tuple<string, string>($"Target {r.Xpos + 1}-{r.Ypos + 1} Best Relative Focus Score Pos", (r.FocusScorePosition - meanFocusScorePosition).ToString("F3")));
                    }
                }
            }

 
            return retItems;
        }
    }
}
