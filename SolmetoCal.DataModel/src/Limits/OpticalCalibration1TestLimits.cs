/*
 * Stores the limits for the first optical calibration: a pixel resolution target with a percentage
 * tolerance, and a focus range. The constructor turns target and tolerance into a pixel resolution
 * range, and the display text shows only that derived range and the focus range. TestType is
 * fixed, not stored.
 */
using Newtonsoft.Json;
using System;
using System.Text;
using SolmetoCal.DataModel.Results;

namespace SolmetoCal.DataModel.Limits
{
    public class OpticalCalibration1TestLimits : TestLimitBase, ISolmetoCalLimit
    {
       
        public SolmetoCalTestType TestType => SolmetoCalTestType.OpticalCalibration1;

        public double pixelResTarget { get; set; }

        public double pixelResTolPercentage { get; set; }

        public BoundLimitDoubleSided<double> pixelResLimit { get; set; }

        public BoundLimitDoubleSided<double> FocusLimit { get; set; }

 
        public OpticalCalibration1TestLimits(double pixeltarget, double pixeltolpercentage, BoundLimitDoubleSided<double> focusLimit)
        {
            pixelResTarget = pixeltarget;
            pixelResTolPercentage = pixeltolpercentage;
            FocusLimit = focusLimit;
            // Range is target plus or minus the tolerance percentage of the target: target 0.01
            // with 5 gives [0.0095, 0.0105]. It is computed only here, so later changes to
            // pixelResTarget or pixelResTolPercentage do not update it.
            pixelResLimit =  new BoundLimitDoubleSided<double>(pixelResTarget-((pixelResTarget*pixelResTolPercentage)/100), pixelResTarget + ((pixelResTarget*pixelResTolPercentage)/100));
        }

        /// <summary>
        /// Join over one StringBuilder yields its text, ending in a newline.
        /// </summary>
        public string FormatLimitForDisplay()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"Pixel Res Range (mm): [{pixelResLimit.LowerLimit} , {pixelResLimit.UpperLimit}]");
            sb.AppendLine($"Focus Range (mm): [{FocusLimit.LowerLimit}, {FocusLimit.UpperLimit}]");
            return string.Join(Environment.NewLine, sb);
        }
    }
}
