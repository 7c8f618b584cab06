// Files that import both System and BranoTro.Common would otherwise see System.Range as well; the alias wins over both imports.
global using Range = BranoTro.Common.Range;
using System;

namespace BranoTro.Common
{
    /// <summary>
    /// A closed interval [Start, End]; null stands for "no range" (callers check for it).
    /// </summary>
    [System.Serializable]
    public class Range
    {
        public Range() { }
        public Range(double start, double end)
        {
            Start = start;
            End = end;
        }
        public double Start { get; set; }
        public double End { get; set; }
        /// <summary>
        /// End minus Start.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public double Size { get { return End - Start; } }
        public Range Copy() { return new Range(Start, End); }
        /// <summary>
        /// True when value lies in the range, both ends included.
        /// </summary>
        public bool Contain(double value)
        {
            return Start <= value && value <= End;
        }
        /// <summary>
        /// True when the two closed ranges share at least one value (touching ends overlap).
        /// </summary>
        public bool Overlap(Range range)
        {
            if (range == null) return false;
            return Start <= range.End && range.Start <= End;
        }
        public override string ToString()
        {
            return String.Format("[{0}, {1}]", Start, End);
        }
    }
}
