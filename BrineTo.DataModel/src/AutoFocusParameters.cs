/*
 * Holds the settings for one autofocus run: the focus motor, the position range and step to scan,
 * the exposure, the region of interest, the stage coordinates, the light and the calibration type.
 * A static helper condenses the scan range and ROI into one line of log text.
 */
using BranoTro.Common;
namespace BrineTo.DataModel
{
    public class AutoFocusParameters
    {
        public FocusMotorType FocusMotorType
        { get; set; }

        public double StartPosition
        { get; set; }

        public double ExposureTime
        { get; set; }

        public double StepSize
        { get; set; }

        public double MinPosition
        { get; set; }

        public double MaxPosition
        { get; set; }

        public Box2D ROI
        { get; set; }

        public double StageX
        { get; set; }

        public double StageY
        { get; set; }

        public double StageZ
        { get; set; }

        public string LightName
        { get; set; }

        public CalibrateType CalibrateType
        { get; set; }

        public double LinePairsPerPixel
        { get; set; }

        public FocusStageWaitType WaitType { get; set; }

        /// <summary>
        /// The constructor picks the main focus motor, the "Blue" light and the rough-focus wait
        /// mode. It leaves the numeric range, step and exposure at zero, so callers must set them
        /// before a scan.
        /// </summary>
        public AutoFocusParameters()
        {
            this.FocusMotorType = FocusMotorType.Focus;
            this.LightName = "Blue";
            this.LinePairsPerPixel = 0;
            this.WaitType = FocusStageWaitType.WaitUntilCloseForRoughFocus;
            this.StageX = 0;
            this.StageY = 0;
            this.StageX = 0;
        }

        /// <summary>
        /// A null argument gives an empty string rather than an exception. Each number is written
        /// with three decimals in the current culture, so MinPosition 1.5 appears as "1.500". The
        /// ROI text comes from Box2D.ToLogString.
        /// </summary>
        public static string ToLogString(AutoFocusParameters param)
        {
            if (param == null)
                return "";
            return $"Focus RangeAndStep=({param.MinPosition.ToString("0.000")}, {param.MaxPosition.ToString("0.000")}, {param.StepSize.ToString("0.000")}) ROI={Box2D.ToLogString(param.ROI)}";
        }
    }
}
