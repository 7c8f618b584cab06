/*
 * Stores the ceilings for a background-uniformity check, an intensity value and an artifact count,
 * together with the test type. The properties have private setters marked JsonProperty, so outside
 * the constructors they are filled only by JSON deserialization. FormatLimitForDisplay renders
 * both ceilings as labeled text lines.
 */
using Newtonsoft.Json;
using System;
using System.Text;
using SolmetoCal.DataModel.Results;

namespace SolmetoCal.DataModel.Limits
{
    public class OpticalBackgroundUniformityTestLimits : TestLimitBase, ISolmetoCalLimit
    {

        [JsonProperty]
        public SolmetoCalTestType TestType { get; private set; }

        [JsonProperty]
        public double p95BackgroundIntensity { get; private set; }
        [JsonProperty]
        public double ArtifactObjectNumber { get; private set; }

        /// <summary>
        /// The parameterless form leaves the intensity as NaN, so its display line reads NaN until
        /// real limits are loaded.
        /// </summary>
        public OpticalBackgroundUniformityTestLimits()
        {
            p95BackgroundIntensity = Double.NaN; 
            ArtifactObjectNumber = 0;
            TestType = SolmetoCalTestType.Unknown;
        }

        public OpticalBackgroundUniformityTestLimits(double maxIntensity, int numArtifacts, SolmetoCalTestType testType)
        {
            p95BackgroundIntensity = maxIntensity;
            // The int count is stored in a double property.
            ArtifactObjectNumber = numArtifacts;
            TestType = testType;
        }
        public string FormatLimitForDisplay()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"Max p95 Background Intensity: {p95BackgroundIntensity}");
            sb.AppendLine($"Max Artifact Object Number: {ArtifactObjectNumber}");
            // Join gets the single StringBuilder as its only item, so the result is just its text,
            // ending with the last AppendLine newline.
            return string.Join(Environment.NewLine, sb);
        }
    }
}
