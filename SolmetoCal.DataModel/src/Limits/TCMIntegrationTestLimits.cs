/*
 * Holds the limits for the temperature-control integration test and turns them into a block of
 * display text. The constructor copies each argument into its property. FormatLimitForDisplay
 * reads the properties stage by stage and writes one line per limit. Double-sided bounds print as
 * [lower, upper], the integer flags print as Low or High, and all other values print as stored,
 * except SetupFanTolerance, which is scaled by 100.
 */
using Newtonsoft.Json;
using System;
using System.Text;
using SolmetoCal.DataModel.Results;

namespace SolmetoCal.DataModel.Limits
{
    /// <summary>
    /// Limits for the temperature-control integration test, stage by stage: ambient, setup,
    /// cooling, holding, heating and resetting. Times are in minutes and temperatures in ℃.
    /// </summary>
    public class TCMIntegrationTestLimits : TestLimitBase, ISolmetoCalLimit
    {
        /// <summary>
        /// Fixed to the integration test type, whatever limit values the instance holds.
        /// </summary>
        public SolmetoCalTestType TestType => SolmetoCalTestType.TCMIntegrationTest;

        /// <summary>
        /// Printed as [LowerLimit, UpperLimit], so a bound of 18 to 28 shows as [18, 28].
        /// </summary>
        public BoundLimitDoubleSided<double> AmbientTemp { get; set; }

        /// <summary>
        /// Printed unscaled, so it holds a percent such as 60, not a fraction like
        /// SetupFanTolerance.
        /// </summary>
        public double AmbientRHMax { get; set; }

        /// <summary>
        /// Whole minutes, with no unit conversion when printed.
        /// </summary>
        public int SetupAirconObjectTimeToTempMax { get; set; }

        /// <summary>
        /// Stored as a fraction and multiplied by 100 for display.
        /// </summary>
        public double SetupFanTolerance { get; set; }

        public int CoolingObjectTimeToTempMax { get; set; }

        public BoundLimitDoubleSided<double> CoolingHeatSinkTemp { get; set; }

        public BoundLimitDoubleSided<double> CoolingACOutputTemp { get; set; }

        /// <summary>
        /// The RH and moisture values are treated as flags: 0 means Low and any other value means
        /// High.
        /// </summary>
        public int CoolingACOutputRH { get; set; }

        public BoundLimitDoubleSided<double> HoldingACOutputTemp { get; set; }

        public int HoldingACOutputRH { get; set; }

        public BoundLimitDoubleSided<double> HoldingTSCTemp { get; set; }

        /// <summary>
        /// Shown in ℃, as the spread of TSC readings within one lane. HoldingTSCInterLaneVarMax
        /// below covers the spread between lanes.
        /// </summary>
        public double HoldingTSCWithinLaneVarMax { get; set; }

        public double HoldingTSCInterLaneVarMax { get; set; }

        /// <summary>
        /// Printed in watts under the label Max Holding Power.
        /// </summary>
        public double HoldingTotalPowerMax { get; set; }

        /// <summary>
        /// Heating has only this upper limit, with no lower bound.
        /// </summary>
        public double HeatingHeatSinkTempMax { get; set; }

        public int ResettingMoisture { get; set; }

        /// <summary>
        /// Arguments are stored in order without checks, and every double-sided bound must be
        /// non-null for FormatLimitForDisplay.
        /// </summary>
        public TCMIntegrationTestLimits(BoundLimitDoubleSided<double> ambientTemp,
                                        double ambientRHMax,
                                        int setupAirconObjectTimeToTempMax,
                                        double setupFanTolerance,
                                        int coolingObjectTimeToTempMax,
                                        BoundLimitDoubleSided<double> coolingHeatSinkTemp,
                                        BoundLimitDoubleSided<double> coolingACOutputTemp,
                                        int coolingACOutputRH,
                                        BoundLimitDoubleSided<double> holdingACOutputTemp,
                                        int holdingACOutputRH,
                                        BoundLimitDoubleSided<double> holdingTSCTemp,
                                        double holdingTSCWithinLaneVarMax,
                                        double holdingTSCInterLaneVarMax,
                                        double holdingTotalPowerMax,
                                        double heatingHeatSinkTempMax,
                                        int resettingMoisture)
        {
            // Properties are assigned directly, so the instance refers to the caller's bound
            // objects and does not copy them.
            AmbientTemp = ambientTemp;
            AmbientRHMax = ambientRHMax;
            SetupAirconObjectTimeToTempMax = setupAirconObjectTimeToTempMax;
            SetupFanTolerance = setupFanTolerance;
            CoolingObjectTimeToTempMax = coolingObjectTimeToTempMax;
            CoolingHeatSinkTemp = coolingHeatSinkTemp;
            CoolingACOutputTemp = coolingACOutputTemp;
            CoolingACOutputRH = coolingACOutputRH;
            HoldingACOutputTemp = holdingACOutputTemp;
            HoldingACOutputRH = holdingACOutputRH;
            HoldingTSCTemp = holdingTSCTemp;
            HoldingTSCWithinLaneVarMax = holdingTSCWithinLaneVarMax;
            HoldingTSCInterLaneVarMax = holdingTSCInterLaneVarMax;
            HoldingTotalPowerMax = holdingTotalPowerMax;
            HeatingHeatSinkTempMax = heatingHeatSinkTempMax;
            ResettingMoisture = resettingMoisture;
        }

        /// <summary>
        /// Builds the text line by line with AppendLine. Each line ends in Environment.NewLine, so
        /// the result ends with a newline.
        /// </summary>
        public string FormatLimitForDisplay()
        {
            StringBuilder sb = new StringBuilder();
            // Interpolation formats numbers with the current culture, so 2.5 may print as 2,5 on
            // some systems.
            sb.AppendLine($"Ambient Temp (℃): [{AmbientTemp.LowerLimit}, {AmbientTemp.UpperLimit}]");
            // The "\n" adds a blank line after the ambient section.
            sb.AppendLine($"Max Ambient RH (%): {AmbientRHMax}\n");
            sb.AppendLine($"Max Setup AC time to temp (mins): {SetupAirconObjectTimeToTempMax}");
            // SetupFanTolerance is a fraction shown as a percent, so 0.05 prints 5.
            sb.AppendLine($"Max Setup Fan Speed Tolerance (%): {SetupFanTolerance * 100}");
            sb.AppendLine($"Max Cooling Main time to temp (mins): {CoolingObjectTimeToTempMax}");
            sb.AppendLine($"Cooling Heatsink temp (℃): [{CoolingHeatSinkTemp.LowerLimit}, {CoolingHeatSinkTemp.UpperLimit}]");
            sb.AppendLine($"Cooling AC Output Temp (℃): [{CoolingACOutputTemp.LowerLimit}, {CoolingACOutputTemp.UpperLimit}]");
            // Only exactly 0 prints Low. Values 1, 2 or -1 all print High.
            sb.AppendLine("Cooling AC Output RH: " + (CoolingACOutputRH == 0 ? "Low" : "High"));
            sb.AppendLine($"Holding AC Output Temp (℃): [{HoldingACOutputTemp.LowerLimit}, {HoldingACOutputTemp.UpperLimit}]");
            sb.AppendLine("Holding AC Output RH : " + (HoldingACOutputRH == 0 ? "Low" : "High"));
            sb.AppendLine($"Holding TSC Temp (℃): [{HoldingTSCTemp.LowerLimit}, {HoldingTSCTemp.UpperLimit}]");
            // Within-lane and inter-lane values print on separate lines, both as plain maxima.
            sb.AppendLine($"Max Holding TSC Within-lane Variability (℃): {HoldingTSCWithinLaneVarMax}");
            sb.AppendLine($"Max Holding TSC Inter-Lane Variability (℃): {HoldingTSCInterLaneVarMax}");
            sb.AppendLine($"Max Holding Power (W): {HoldingTotalPowerMax}");
            sb.AppendLine($"Max Heating Heatsink Temp (℃): {HeatingHeatSinkTempMax}");
            sb.AppendLine("Resetting Moisture: " + (ResettingMoisture == 0 ? "Low" : "High"));
            // string.Join gets the StringBuilder as its only object, so no separator is added and
            // the result is just the builder's text.
            return string.Join(Environment.NewLine, sb);
        }
    }
}
