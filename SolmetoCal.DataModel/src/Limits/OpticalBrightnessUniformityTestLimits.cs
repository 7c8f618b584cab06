/*
 * Stores the limits for a brightness-uniformity check: ranges for the X and Y position, a ratio
 * ceiling and a sensitivity range, plus the test type. Private JsonProperty setters mean values
 * come only from a constructor or from JSON. The parameterless constructor chains to the full one
 * with new default ranges, a ratio of 0 and an Unknown type, so every range property is non-null.
 * FormatLimitForDisplay prints each limit as one labeled line.
 */
using Newtonsoft.Json;
using System;
using System.Text;
using SolmetoCal.DataModel.Results;

namespace SolmetoCal.DataModel.Limits
{
    public class OpticalBrightnessUniformityTestLimits : TestLimitBase, ISolmetoCalLimit
    {
        public OpticalBrightnessUniformityTestLimits()
            : this(new BoundLimitDoubleSided<double>(), new BoundLimitDoubleSided<double>(), 0, new BoundLimitDoubleSided<double>(), SolmetoCalTestType.Unknown)
        {

        }

        public OpticalBrightnessUniformityTestLimits(BoundLimitDoubleSided<double> xpos, BoundLimitDoubleSided<double> ypos, double uniformityMax, BoundLimitDoubleSided<double> sensitivity, SolmetoCalTestType testType)
        {
            xPos = xpos;
            yPos = ypos;
            UniformityMax = uniformityMax;
            Sensitivity = sensitivity;
            TestType = testType;
        }
        [JsonProperty]
        public SolmetoCalTestType TestType { get; private set; }

        [JsonProperty]
        public BoundLimitDoubleSided<double> xPos { get; private set; }
        [JsonProperty]
        public BoundLimitDoubleSided<double> yPos { get; private set; }
        [JsonProperty]
        public double UniformityMax { get; private set; }
        [JsonProperty]
        public BoundLimitDoubleSided<double> Sensitivity { get; private set; }
        public string FormatLimitForDisplay()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"MaxPos X Range: [{xPos.LowerLimit}, {xPos.UpperLimit}]");
            sb.AppendLine($"MaxPos Y Range: [{yPos.LowerLimit}, {yPos.UpperLimit}]");
            // The ratio is stored as a fraction and shown as a percentage: 0.8 displays as "80%".
            sb.AppendLine($"MinMaxRatio: {UniformityMax * 100}%");
            sb.AppendLine($"Sensitivity Range: [{Sensitivity.LowerLimit}, {Sensitivity.UpperLimit}]");
            // Join wraps one StringBuilder, so this returns its text with a trailing newline.
            return string.Join(Environment.NewLine, sb);
        }
    }
}
